/*
 * Sets the registry values the tray reads at start, creates the driver's named pipe with mkfifo,
 * and only then builds the application context, so the context starts with that state. Tests feed
 * gesture bytes through the pipe, call private handlers by reflection, send messages to the hidden
 * window and read back the call log through the clearing and polling helpers. Dispose removes the
 * pipe and waits for the gesture loop thread to end. Parallel runs are turned off for the assembly
 * because the fixture, registry and log are shared.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VersaPadSysTray.Tests
{
    /// <summary>
    /// The tray program as Program.Main starts it, for a user whose VersaPad is enabled, with the
    /// driver's pipe in place. What the stand-ins in stubs/ were called with is read from their log.
    /// </summary>
    public class Tray : IDisposable
    {
        static readonly string StubLog = Environment.GetEnvironmentVariable("VERSAPAD_STUB_LOG");
        public static readonly string DriverPipe = Environment.GetEnvironmentVariable("VERSAPAD_DRIVER_PIPE");
        internal readonly SysTrayApplicationContext Context;
        readonly FileStream driver;

        public Tray()
        {
            // The registry values are set before the context is built, so it starts visible,
            // enabled and at hardware version 3.
            SetUser("Show systray icon", "1");
            SetUser("VersaPad Enable", "1");
            SetMachine(Constants.VersapadRegKey, "HWVersion", 3);
            Process.Start("mkfifo", DriverPipe).WaitForExit();
            // Opening the FIFO for both reading and writing keeps the open from waiting for
            // another end.
            driver = new FileStream(DriverPipe, FileMode.Open, FileAccess.ReadWrite);
            Context = new SysTrayApplicationContext();
        }

        public void Dispose()
        {
            // without its driver the gesture loop ends after its retries
            File.Delete(DriverPipe);
            // A write after the delete wakes the loop so it moves on to its failed reopens. Join
            // then waits on its private thread before the stream is closed.
            Write(0);
            ((Thread)typeof(HScroll).GetField("HScrollLoopThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Join();
            driver.Dispose();
        }

        public void Write(params byte[] bytes)
        {
            driver.Write(bytes, 0, bytes.Length);
            // Flushes so the bytes reach the pipe before the caller starts waiting for calls.
            driver.Flush();
        }

        /// <summary>Writes gesture bytes to the driver and gives what the gesture loop did with them.</summary>
        public string[] Gesture(params byte[] bytes)
        {
            ClearCalls();
            Write(bytes);
            // The bytes count as handled once a CreateFile appears after a READ_HSCROLL line. Only
            // input and window calls are kept, in log order.
            string[] calls = WaitForCalls(c => c.SkipWhile(l => !l.StartsWith("DeviceIoControl READ_HSCROLL")).Any(l => l.StartsWith("CreateFile")));
            return calls.Where(l => new[] { "SendMessage", "PostMessage", "GetScrollInfo", "EnumChildWindows", "SendInput", "WindowSwitcher" }
                .Any(l.StartsWith)).ToArray();
        }

        internal void Raise(string handler, object e)
        {
            // Handlers are private instance methods taking a sender and args; the sender is passed
            // as null.
            typeof(SysTrayApplicationContext).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Context, new[] { null, e });
        }

        public static string[] Calls()
        {
            // Returns empty when the log file does not exist yet.
            return File.Exists(StubLog) ? File.ReadAllLines(StubLog) : new string[0];
        }

        public static void ClearCalls()
        {
            File.WriteAllText(StubLog, "");
        }

        public static string[] WaitForCalls(Func<string[], bool> done)
        {
            // Polls every 100 ms for up to 100 tries (about 10 s). It returns the calls even if
            // done never held, so the caller's assertion shows what was logged.
            for (int i = 0; i < 100 && !done(Calls()); i++)
                Thread.Sleep(100);
            return Calls();
        }

        public static void SetUser(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\TordaVo\VersaPad"))
                key.SetValue(name, value);
        }

        public static void SetMachine(string keyName, string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                // A null value deletes the name, with no error if it is already absent.
                if (value == null)
                    key.DeleteValue(name, false);
                else
                    key.SetValue(name, value);
            }
        }

        public static Color Colour(Icon icon)
        {
            // Icons are compared by the colour of the pixel at (16, 16) of their bitmaps.
            return icon.ToBitmap().GetPixel(16, 16);
        }
    }

    /// <summary>
    /// Gives every class marked with the "tray" collection the same single Tray.
    /// </summary>
    [CollectionDefinition("tray")]
    public class TrayCollection : ICollectionFixture<Tray>
    {
    }

    /// <summary>The tray's hidden window, to which messages come from outside.</summary>
    public class AboutWindow : About
    {
        public void Receive(int msg, int wParam, int lParam = 0)
        {
            // Calls WndProc directly, so the message is handled synchronously on this thread;
            // reading Handle creates the window if it does not exist yet.
            Message m = Message.Create(Handle, msg, (IntPtr)wParam, (IntPtr)lParam);
            WndProc(ref m);
        }
    }
}
