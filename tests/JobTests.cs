/*
 * Drives the running tray program through its private event handlers, its hidden window and the
 * driver pipe, then checks the calls recorded in the log, the icon state set from the registry,
 * and static flags. Every test shares the single Tray fixture of the "tray" collection. Each test
 * that changes a registry value, environment variable or static field therefore puts it back in a
 * finally block. Expected call lines are built by the small static helpers and compared in order
 * against what Tray.Gesture or Tray.Calls returns.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using VersaPadSysTray.Properties;
using Xunit;

namespace VersaPadSysTray.Tests
{
    /// <summary>
    /// Joins the collection whose fixture is one Tray, built once and handed to the constructor.
    /// </summary>
    [Collection("tray")]
    public class JobTests
    {
        static readonly string[] Enter = { "SendInput keyboard vk=0xD down", "SendInput keyboard vk=0xD up" };
        readonly Tray tray;

        public JobTests(Tray tray)
        {
            this.tray = tray;
        }

        /// <summary>
        /// Expected pair for one scroll step: a message carrying sbLine in wParam, then one
        /// carrying 0x8, both to the same window.
        /// </summary>
        static string[] Scroll(int sbLine)
        {
            return new[] { $"SendMessage hwnd=0x20020 msg=0x114 wParam=0x{sbLine:X} lParam=0x0", "SendMessage hwnd=0x20020 msg=0x114 wParam=0x8 lParam=0x0" };
        }

        /// <summary>
        /// Expected read of the scroll bar, then a message whose wParam holds the position in the
        /// high word and 5 in the low word; Thumb(10) gives 10 &lt;&lt; 16 | 5 = 0xA0005.
        /// </summary>
        static string[] Thumb(int pos)
        {
            return new[] { "GetScrollInfo hwnd=0x20020 bar=0", $"SendMessage hwnd=0x20020 msg=0x114 wParam=0x{pos << 16 | 5:X} lParam=0x0" };
        }

        /// <summary>
        /// Clears HScroll's private static cached window through reflection, so the next gesture
        /// goes through its first-try sequence again.
        /// </summary>
        static void ForgetTheScrolledWindow()
        {
            typeof(HScroll).GetField("CachedWindowToScroll", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, IntPtr.Zero);
        }

        /// <summary>
        /// Expected input for one zoom step: key 0x11 held around a mouse input with flags 0x800
        /// and the given wheel amount.
        /// </summary>
        static string[] Zoom(int mouseData)
        {
            return new[] { "SendInput keyboard vk=0x11 down", $"SendInput mouse flags=0x800 mouseData={mouseData}", "SendInput keyboard vk=0x11 up" };
        }

        /// <summary>
        /// Expected chord: key 0x5B pressed, then vk pressed and released, then 0x5B released, so
        /// the outer key wraps the inner one.
        /// </summary>
        static string[] Keys(int vk)
        {
            return new[] { "SendInput keyboard vk=0x5B down", $"SendInput keyboard vk=0x{vk:X} down", $"SendInput keyboard vk=0x{vk:X} up", "SendInput keyboard vk=0x5B up" };
        }

        /// <summary>
        /// The fixture's settings show and enable the icon. Switching both off must hide it and
        /// show the disabled image, with icons compared through Tray.Colour.
        /// </summary>
        [Fact]
        public void StartSetsTheIconFromTheUsersSettings()
        {
            Assert.True(SysTrayApplicationContext.notifyIcon.Visible);
            Assert.Equal(Tray.Colour(Resources.IE_logo_SIX_DOTS), Tray.Colour(SysTrayApplicationContext.notifyIcon.Icon));
            try
            {
                SetIconSettings("0", "0");
                Assert.False(SysTrayApplicationContext.notifyIcon.Visible);
                Assert.Equal(Tray.Colour(Resources.Disabled_Touchpad_Icon_48x48), Tray.Colour(SysTrayApplicationContext.notifyIcon.Icon));
            }
            finally
            {
                // Restores the values the fixture started with, even when an assertion fails.
                SetIconSettings("1", "1");
            }
        }

        /// <summary>
        /// Writes both user values, then calls SetIconVisibility so the icon reflects them at once.
        /// </summary>
        static void SetIconSettings(string show, string enable)
        {
            Tray.SetUser("Show systray icon", show);
            Tray.SetUser("VersaPad Enable", enable);
            SysTrayApplicationContext.SetIconVisibility();
        }

        /// <summary>
        /// A right click, then the left click and double click that make up a double click, must
        /// together open exactly one control panel window.
        /// </summary>
        [Fact]
        public void ClickOnTheIconStartsTheControlPanel()
        {
            tray.Raise("notifyIcon_MouseClick", new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0));
            // a double click comes as a click and then a double click
            tray.Raise("notifyIcon_MouseClick", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            tray.Raise("notifyIcon_DoubleClick", EventArgs.Empty);
            string[] windows = ControlPanelWindows();
            // The windows are closed before the assertion, so a wrong count does not leave them
            // open for later tests.
            foreach (string window in windows)
                Process.Start("xdotool", "windowkill " + window).WaitForExit();
            Assert.Single(windows);
        }

        /// <summary>
        /// Polls xdotool for a window with the exact title every 100 ms for up to 300 tries (30 s).
        /// It then waits 2 s more before reading the ids, one per output line.
        /// </summary>
        static string[] ControlPanelWindows()
        {
            ProcessStartInfo search = new ProcessStartInfo("xdotool", "search --name \"^VersaPad Control Panel$\"") { RedirectStandardOutput = true, UseShellExecute = false };
            for (int i = 0; i < 300 && Process.Start(search).StandardOutput.ReadToEnd().Length == 0; i++)
                Thread.Sleep(100);
            Thread.Sleep(2000); // time for a second one to open
            return Process.Start(search).StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void GestureBytesBecomeScrollZoomAndSwipeInputsByHWVersion()
        {
            ForgetTheScrolledWindow();
            string[] firstTries = { "SendMessage hwnd=0x20020 msg=0x20E wParam=0x780000 lParam=0x0", "GetScrollInfo hwnd=0x20020 bar=0", "EnumChildWindows hwnd=0x20020 lParam=1" };
            // With no cached window, the first gesture tries a message with 0x780000 in wParam,
            // reads the scroll info and enumerates child windows before scrolling. Byte 0x22 then
            // yields three Scroll(1) steps.
            Assert.Equal(firstTries.Concat(Scroll(1)).Concat(Scroll(1)).Concat(Scroll(1)), tray.Gesture(0x22));
            // 0xDE is the two's-complement negative of 0x22 and yields three Scroll(0) steps; the
            // window is cached now, so there are no first tries.
            Assert.Equal(Scroll(0).Concat(Scroll(0)).Concat(Scroll(0)), tray.Gesture(0xDE));
            // 0x41 and its negative 0xBF give two zoom steps each, with wheel amounts +120 and
            // -120.
            Assert.Equal(Zoom(120).Concat(Zoom(120)), tray.Gesture(0x41));
            Assert.Equal(Zoom(-120).Concat(Zoom(-120)), tray.Gesture(0xBF));
            // Bytes 0x60 and 0x61 each give one chord, with vk 0x5A and 0x43.
            Assert.Equal(Keys(0x5A), tray.Gesture(0x60));
            Assert.Equal(Keys(0x43), tray.Gesture(0x61));
            // 0x62 gives Enter among its SendInput calls; its WindowSwitcher line is awaited with
            // WaitForCalls rather than read from Gesture's result.
            Assert.Equal(Enter, tray.Gesture(0x62).Where(l => l.StartsWith("SendInput")));
            Assert.Contains("WindowSwitcher opened", Tray.WaitForCalls(c => c.Contains("WindowSwitcher opened")));
            try
            {
                // HWVersion is a shared static. Under version 2 the two bytes 0x05 and 0xFB give
                // one step each way, and the finally block puts back the fixture's version 3.
                SysTrayApplicationContext.HWVersion = 2;
                Assert.Equal(Scroll(1).Concat(Scroll(0)), tray.Gesture(0x05, 0xFB));
            }
            finally
            {
                SysTrayApplicationContext.HWVersion = 3;
            }

            // a window with a scroll bar moves its thumb a step each way, and scrolls on when the bar is gone
            ForgetTheScrolledWindow();
            try
            {
                Environment.SetEnvironmentVariable("VERSAPAD_SCROLL_BAR", "1");
                // With VERSAPAD_SCROLL_BAR set, the first message is followed by thumb moves to
                // 10, 20 and back to 10 for bytes 0x21 and 0xE0.
                Assert.Equal(firstTries.Take(1).Concat(Thumb(10)).Concat(Thumb(20)).Concat(Thumb(10)), tray.Gesture(0x21, 0xE0));
            }
            finally
            {
                Environment.SetEnvironmentVariable("VERSAPAD_SCROLL_BAR", null);
            }
            // Without the variable, the window is tried again from the scroll-info read, skipping
            // the first message, and byte 0x20 gives one Scroll(1).
            Assert.Equal(firstTries.Skip(1).Concat(Scroll(1)), tray.Gesture(0x20));
        }

        /// <summary>
        /// The hot key sends the driver 0 while the stored enable value is "1", and 1 while it is
        /// "0". With no HotKey machine value, registration uses modifiers 7 and vk 0x56.
        /// </summary>
        [Fact]
        public void HotKeySendsTheDriverTheOppositeOfTheEnableState()
        {
            Tray.ClearCalls();
            using (AboutWindow about = new AboutWindow())
            {
                // Reading Handle creates the window, and that is when the hot key shows up as
                // registered.
                long hwnd = about.Handle.ToInt64();
                Assert.Contains($"RegisterHotKey hwnd=0x{hwnd:X} id=0 modifiers=7 vk=0x56", Tray.Calls());
                // lParam 0x560007 holds modifiers 7 in the low word and vk 0x56 in the high word,
                // matching the registration.
                about.Receive(Constant.WM_HOTKEY, 0, 0x560007);
                Tray.SetUser("VersaPad Enable", "0");
                about.Receive(Constant.WM_HOTKEY, 0, 0x560007);
                Tray.SetUser("VersaPad Enable", "1");
                Assert.Equal(new[] { "DeviceIoControl SEND_HARDWARE 0 0", "DeviceIoControl SEND_HARDWARE 0 1" },
                    Tray.Calls().Where(l => l.StartsWith("DeviceIoControl")));
                about.Close();
                Assert.Contains($"UnregisterHotKey hwnd=0x{hwnd:X} id=0", Tray.Calls());
            }
            try
            {
                // HotKey packs vk in the high word and modifiers in the low word: (0x42 << 16) | 3
                // registers modifiers 3 with vk 0x42.
                Tray.SetMachine(Constants.VersapadRegKey, "HotKey", ((int)System.Windows.Forms.Keys.B << 16) | 3);
                using (AboutWindow about = new AboutWindow())
                    Assert.Contains($"RegisterHotKey hwnd=0x{about.Handle.ToInt64():X} id=0 modifiers=3 vk=0x42", Tray.Calls());
            }
            finally
            {
                Tray.SetMachine(Constants.VersapadRegKey, "HotKey", null);
            }
        }

        /// <summary>
        /// WM_TOGGLE_ICON's wParam sets the icon's visibility, and WM_VPAD_ENABLE's wParam picks
        /// the enabled or disabled image.
        /// </summary>
        [Fact]
        public void ToggleMessagesChangeTheIconsVisibilityAndIcon()
        {
            using (AboutWindow about = new AboutWindow())
            {
                about.Receive(Constants.WM_TOGGLE_ICON, 0);
                Assert.False(SysTrayApplicationContext.notifyIcon.Visible);
                about.Receive(Constants.WM_TOGGLE_ICON, 1);
                Assert.True(SysTrayApplicationContext.notifyIcon.Visible);
                about.Receive(Constant.WM_VPAD_ENABLE, 0);
                Assert.Equal(Tray.Colour(Resources.Disabled_Touchpad_Icon_48x48), Tray.Colour(SysTrayApplicationContext.notifyIcon.Icon));
                about.Receive(Constant.WM_VPAD_ENABLE, 1);
                Assert.Equal(Tray.Colour(Resources.IE_logo_SIX_DOTS), Tray.Colour(SysTrayApplicationContext.notifyIcon.Icon));
            }
        }

        /// <summary>
        /// A 90-degree rotation in the machine key makes the handler send two driver commands; the
        /// default rotation sends none.
        /// </summary>
        [Fact]
        public void DisplayChangeTellsTheDriverTheNewOrientation()
        {
            const string rotationKey = @"SOFTWARE\Garvoria Electronics\VersaPad";
            try
            {
                Tray.SetMachine(rotationKey, "Rotation", Constant.DMDO_90);
                Tray.ClearCalls();
                tray.Raise("SystemEvents_DisplaySettingsChanged", EventArgs.Empty);
                Assert.Equal(new[] { "DeviceIoControl SEND_HARDWARE 2 0", "DeviceIoControl SEND_HARDWARE 0 255" },
                    Tray.Calls().Where(l => l.StartsWith("DeviceIoControl")));

                Tray.SetMachine(rotationKey, "Rotation", Constant.DMDO_DEFAULT);
                Tray.ClearCalls();
                tray.Raise("SystemEvents_DisplaySettingsChanged", EventArgs.Empty);
                Assert.DoesNotContain(Tray.Calls(), l => l.StartsWith("DeviceIoControl"));
            }
            finally
            {
                Tray.SetMachine(rotationKey, "Rotation", null);
            }
        }

        /// <summary>
        /// While locked, the gesture loop still reads the pipe but does not reopen the driver;
        /// unlock brings CreateFile back. A console disconnect before the unlock leaves
        /// FlagHScrollLoopOff set.
        /// </summary>
        [Fact]
        public void LockPausesTheGestureLoopAndUnlockResumesIt()
        {
            try
            {
                Tray.ClearCalls();
                tray.Raise("SystemEvents_SessionSwitch", new SessionSwitchEventArgs(SessionSwitchReason.SessionLock));
                tray.Write(0x21);
                Tray.WaitForCalls(c => c.Any(l => l.StartsWith("DeviceIoControl READ_HSCROLL")));
                // Gives the loop a second in which a CreateFile would have appeared had it not
                // been paused.
                Thread.Sleep(1000);
                Assert.DoesNotContain(Tray.Calls(), l => l.StartsWith("CreateFile"));

                tray.Raise("SystemEvents_SessionSwitch", new SessionSwitchEventArgs(SessionSwitchReason.SessionUnlock));
                Assert.Contains(Tray.WaitForCalls(c => c.Any(l => l.StartsWith("CreateFile"))), l => l.StartsWith("CreateFile"));

                tray.Raise("SystemEvents_SessionSwitch", new SessionSwitchEventArgs(SessionSwitchReason.ConsoleDisconnect));
                tray.Raise("SystemEvents_SessionSwitch", new SessionSwitchEventArgs(SessionSwitchReason.SessionUnlock));
                Assert.True(HScroll.FlagHScrollLoopOff);
            }
            finally
            {
                // Raised even when an assertion fails, as the counterpart of the ConsoleDisconnect
                // above.
                tray.Raise("SystemEvents_SessionSwitch", new SessionSwitchEventArgs(SessionSwitchReason.ConsoleConnect));
            }
        }

        /// <summary>
        /// After a shutdown is signalled, a display change with a rotation that otherwise sends two
        /// commands sends none.
        /// </summary>
        [Fact]
        public void ShutdownStopsDisplayNotifications()
        {
            try
            {
                Tray.SetMachine(@"SOFTWARE\Garvoria Electronics\VersaPad", "Rotation", Constant.DMDO_90);
                tray.Raise("SystemEvents_SessionEnded", new SessionEndedEventArgs(SessionEndReasons.SystemShutdown));
                Tray.ClearCalls();
                tray.Raise("SystemEvents_DisplaySettingsChanged", EventArgs.Empty);
                Assert.DoesNotContain(Tray.Calls(), l => l.StartsWith("DeviceIoControl"));
            }
            finally
            {
                // The shutdown left this static set; it is cleared directly so later
                // display-change tests reach the driver.
                SysTrayApplicationContext.FlagShutDownStarted = false;
                Tray.SetMachine(@"SOFTWARE\Garvoria Electronics\VersaPad", "Rotation", null);
            }
        }
    }
}
