/*
 * Checks single rules against the shared tray fixture: the layout of the I/O control code, input
 * checks made before any driver call, the hot key with an unreadable enable value, the gesture
 * loop's retry limit without a driver, and the log line format. Each test that changes the
 * registry or an environment variable restores it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace VersaPadSysTray.Tests
{
    [Collection("tray")]
    public class RuleTests
    {
        [Fact]
        public void IoctlCodeFollowsTheWindowsLayout()
        {
            Assert.Equal(unchecked((int)0x9C412410), DriverCommunicator.GetIoctlCode(Constant.DEVICETYPE_IEVPIO_TYPE, Constant.FUNCTION_READ_HSCROLL, 0, 0));
            // Worked layout: 0x22 << 16 = 0x220000, the fourth argument 2 << 14 = 0x8000, the
            // second 2 << 2 = 0x8, and the third argument 3 in the low bits together give
            // 0x22800B.
            Assert.Equal(0x22800B, DriverCommunicator.GetIoctlCode(0x22, 2, 3, 2));
        }

        [Fact]
        public void EnableDisableRefusesOtherFlagsWithoutReachingTheDriver()
        {
            Tray.ClearCalls();
            // Only flags 0 and 1 are accepted; 2 and -1 return false, and the call log stays
            // empty.
            Assert.False(DriverCommunicator.SendIoctlEnableDisable(2));
            Assert.False(DriverCommunicator.SendIoctlEnableDisable(-1));
            Assert.Empty(Tray.Calls());
        }

        [Fact]
        public void HotKeyWithoutAStoredStateSendsNothing()
        {
            using (AboutWindow about = new AboutWindow())
            {
                try
                {
                    // "x" is neither 0 nor 1, so the hot key has no state to invert and makes no
                    // driver call.
                    Tray.SetUser("VersaPad Enable", "x");
                    Tray.ClearCalls();
                    about.Receive(Constant.WM_HOTKEY, 0, 0x560007);
                    Assert.Empty(Tray.Calls());
                }
                finally
                {
                    Tray.SetUser("VersaPad Enable", "1");
                }
            }
        }

        [Fact]
        public void GestureLoopEndsAfterItsRetriesWithoutTheDriver()
        {
            try
            {
                // Points the pipe path at a file that does not exist, then runs the loop on this
                // thread. It returns after 11 failed opens, each logged as ending in "-> -1".
                Environment.SetEnvironmentVariable("VERSAPAD_DRIVER_PIPE", Tray.DriverPipe + ".absent");
                Tray.ClearCalls();
                HScroll.ThreadFunc();
                Assert.Equal(11, Tray.Calls().Count(l => l.StartsWith("CreateFile") && l.EndsWith("-> -1")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("VERSAPAD_DRIVER_PIPE", Tray.DriverPipe);
            }
        }

        [Fact]
        public void LoggerWritesDateTypeClassMethodAndItems()
        {
            // Expected line: date, time, level, full class name and calling method, then every
            // item followed by a comma, with null written as nothing, giving "...,a,,3,".
            new Logger(typeof(RuleTests)).Error("a", null, 3);
            string log = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Versapad\log.txt";
            Assert.Matches(new Regex(@"^\d{1,2}/\d{1,2}/\d\d, \d\d:\d\d:\d\d,ERROR,VersaPadSysTray\.Tests\.RuleTests,LoggerWritesDateTypeClassMethodAndItems,a,,3,$"),
                File.ReadLines(log).Last());
        }
    }
}
