/*
 * Runs a background loop that reads event bytes from the device driver through an I/O control and
 * turns each byte into horizontal scrolling, Ctrl+wheel zoom or a swipe shortcut, delivered as
 * synthetic input or window messages. Init starts the thread, which loops in GetScrollByte until
 * the driver call fails more than ten times in a row or an exception is thrown. While
 * FlagHScrollLoopOff is set, which is read under m_HScrollLoopSyncObject, each pass first waits on
 * the interactive-session semaphore. Scrolling targets the focused window and tries four delivery
 * methods in turn, from WM_MOUSEHWHEEL to scroll-bar messages, remembering in static fields which
 * method worked for that window so that later bytes start there.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using System.Text;
using VersaPadSysTray;
using Microsoft.Win32.SafeHandles;

namespace VersaPadSysTray
{
    class HScroll
    {
        private static ILogger m_logger              = new Logger(typeof(VersaPadSysTray.HScroll));
        /// <summary>
        /// The step (1 to 4) of DoHScroll's fallback chain that last scrolled CachedWindowToScroll;
        /// 0 means none is known and the chain starts from the top.
        /// </summary>
        private static int CachedAlgoStep            = 0;
        private static Thread HScrollLoopThread      = null;
        /// <summary>
        /// Focus window whose working step is cached; DoHScroll resets it to zero whenever the
        /// focus moves to another window.
        /// </summary>
        private static IntPtr CachedWindowToScroll   = IntPtr.Zero;
        /// <summary>
        /// Focus window for the current scroll event, set by DoHScroll and read by every Try*
        /// method.
        /// </summary>
        private static IntPtr WindowToScroll         = IntPtr.Zero;
        /// <summary>
        /// Scroll-bar control and its parent found by EnumForPeersChildCallBack;
        /// TryEnumChildWindows posts to them directly on later events until the focus window
        /// changes.
        /// </summary>
        private static IntPtr CachedScrollWindow     = IntPtr.Zero;
        private static IntPtr CachedParentWindow     = IntPtr.Zero;
        /// <summary>
        /// Parent of WindowToScroll, used by TryEnumChildWindows for its second enumeration.
        /// </summary>
        private static IntPtr ParentWindow           = IntPtr.Zero;
        /// <summary>
        /// Hold the current byte, read as signed, and its index while GetScrollByte walks the
        /// output buffer.
        /// </summary>
        private static sbyte i                       = 0;
        private static int j                                = 0;
        /// <summary>
        /// Its low word is used as WM_HSCROLL's request code (SB_LINELEFT or SB_LINERIGHT) and is
        /// passed as the enumeration lParam; DoHScroll sets it before any Try* method runs.
        /// </summary>
        private static int wScrollNotify                    = 0xFFFF;
        /// <summary>
        /// Signed wheel delta for the current event, plus or minus WHEEL_DELTA; its sign also picks
        /// the direction in TryGetScrollInfo.
        /// </summary>
        private static int dwScrollDelta                    = 0;
        /// <summary>
        /// Set by EnumForPeersChildCallBack when it has posted to a horizontal scroll bar;
        /// TryEnumChildWindows clears it before each enumeration and reads it afterwards.
        /// </summary>
        private static bool HScrollFound             = false;
        /// <summary>
        /// GetScrollByte reads this only while holding m_HScrollLoopSyncObject.
        /// </summary>
        public static bool FlagHScrollLoopOff       = false;
        public static object m_HScrollLoopSyncObject = new object();

        /// <summary>
        /// Starts the read loop on a new thread; the loop ends only when GetScrollByte returns.
        /// </summary>
        public static void Init() {
            HScrollLoopThread = new Thread(ThreadFunc);
            HScrollLoopThread.Start();
        }
        public static void ThreadFunc() {
            m_logger.Debug(" =-=-=-=-=-=- ThreadFunc started");            GetScrollByte();
        }

        /// <summary>
        /// Sends one Ctrl+wheel notch, forward for +1 and backward for -1; Ctrl is pressed before
        /// the wheel event and released after it, so the target sees the wheel with Ctrl held.
        /// Other values do nothing.
        /// </summary>
        private static void DoZoom(sbyte i) {
            m_logger.Debug(" DoZoom recieved : ", i);
            switch(i)
            {
                case 1:
                    SendKeyDown(0x11);  // Ctrl
                    SendMouseWheel(true, 1);
                    SendKeyUp(0x11);  // Ctrl
                    break;
                case -1:
                    SendKeyDown(0x11);  // Ctrl
                    SendMouseWheel(false, 1);
                    SendKeyUp(0x11);  // Ctrl
                    break;
                default:
                    break;
            }
        }
        public static void SendKeyDown(ushort VKCode) {
            SendKeyUpOrDown(VKCode, true);
        }
        public static void SendKeyUp(ushort VKCode) {
            SendKeyUpOrDown(VKCode, false);
        }
        /// <summary>
        /// Injects a single key event with a virtual-key code and no scan code; flag 0 is a press
        /// and KEYEVENTF_KEYUP is a release.
        /// </summary>
        public static void SendKeyUpOrDown(ushort VKCode, bool Down) {
            var Inputs = new INPUT[]{new INPUT()};
            Inputs [0].Type = 1; // keyboard input
            Inputs [0].Data.Keyboard = new KEYBDINPUT{KeyCode=VKCode, Scan=0,
                Flags=(uint)(Down ? 0x0000 : 0x0002), // KEYEVENTF_KEYUP is Hex 0x0002
                Time=0, ExtraInfo=IntPtr.Zero};
            // cbSize is the marshalled size of one INPUT; SendInput checks it against its own
            // structure size and fails on a mismatch.
            uint RetVal = VersaPadSysTray.DLLImports.SendInput(1, Inputs, System.Runtime.InteropServices.Marshal.SizeOf(Inputs[0]));
            if (RetVal < 1) {
                m_logger.Debug("SendKeyUpOrDown SendInput failed RetVal :  LastError : \n", RetVal, System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }
        }
        /// <summary>
        /// The wheel amount is WHEEL_DELTA times Ticks, signed for direction; a negative product
        /// cast to uint keeps its two's-complement bits, which SendInput reads back as a signed
        /// delta. 0x0800 is MOUSEEVENTF_WHEEL, so X and Y are not used for movement.
        /// </summary>
        public static void SendMouseWheel(bool Forward, int Ticks) {
            SendMouseCmd(0, 0, (uint)(DLLImports.WHEEL_DELTA * Ticks * (Forward ? 1 : -1)), 0x0800);               
        }
        /// <summary>
        /// Injects one mouse event with the given data and flags; a failure is logged and is not
        /// raised.
        /// </summary>
        public static void SendMouseCmd(int in_X, int in_Y, uint in_MouseData, uint in_Flags)
        {
            var Inputs = new INPUT[] { new INPUT() };
            Inputs[0].Type = 0; // mouse input
            Inputs[0].Data.Mouse = new MOUSEINPUT { X = in_X, Y = in_Y, MouseData=in_MouseData,
                Flags = in_Flags,
                Time = 0, ExtraInfo = IntPtr.Zero };
            uint RetVal = VersaPadSysTray.DLLImports.SendInput(1, Inputs, System.Runtime.InteropServices.Marshal.SizeOf(Inputs[0]));
            if (RetVal < 1) {
                m_logger.Debug("SendMouseCmd SendInput failed RetVal :  LastError : \n", RetVal, System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }

        }
        /// <summary>
        /// Maps a swipe code to a keyboard shortcut or a shell action; it does nothing on Windows
        /// versions before 6.2 or for codes other than the three swipe constants.
        /// </summary>
        private static void DoSwipe(sbyte i) {
            m_logger.Debug(" DoSwipe recieved : ", i);
            if ( !(System.Environment.OSVersion.Version >= new Version(6, 2)) ) {
                m_logger.Debug(" DoSwipe OS version mismatch ");
                return;
            }

            switch(i)
            {
                // Each shortcut presses the Windows key, taps the letter, then releases the keys
                // in reverse order, so the letter is seen while the Windows key is held.
                case Constant.TOP_SWIPE:
                    SendKeyDown(0x5B);  // left Windows key
                    SendKeyDown(0x5A);  // ASCII Z
                    SendKeyUp(0x5A); // ASCII Z
                    SendKeyUp(0x5B);  // left Windows key
                    break;
                case Constant.RIGHT_SWIPE:
                    SendKeyDown(0x5B);  // left Windows key
                    SendKeyDown(0x43);  // ASCII C
                    SendKeyUp(0x43); // ASCII C
                    SendKeyUp(0x5B);  // left Windows key
                    break;
                case Constant.LEFT_SWIPE:
                    // Opens a shell item, waits, then sends Enter to whatever window has focus at
                    // that point.
                    Process.Start("shell:::{3080f90E-D7AD-11D9-BD98-0000947B0257}");
                    Thread.Sleep(100); // Need a small delay prompt to come up
                    SendKeyDown(0x0D);  // Enter
                    SendKeyUp(0x0D);  // Enter
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Step 1: sends WM_MOUSEHWHEEL directly to the focus window and returns 0 when the window
        /// returns nonzero. On a zero result it checks the parent's class name and still returns 0
        /// if the name contains "immersivelauncher", so no later step is tried; otherwise it
        /// returns 1 and DoHScroll falls through to step 2.
        /// </summary>
        private static unsafe int TryHWheelMsg() {
            int Success = 0;
            // The low 16 bits of dwScrollDelta are shifted into the high word of wParam: a delta
            // of 120 gives 0x00780000, and -120 gives 0xFF880000, the 16-bit two's-complement form
            // of -120.
            Success = VersaPadSysTray.DLLImports.SendMessage(WindowToScroll, VersaPadSysTray.DLLImports.WM_MOUSEHWHEEL,
                            new IntPtr((dwScrollDelta & 0xFFFF) << 16), IntPtr.Zero);

            if (0 != Success) {
                m_logger.Debug("SendMessage WM_MOUSEHWHEEL done RetVal :  LastError : \n", Success,
                               System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                return (0);
            }

            m_logger.Debug("Error in SendMessage WM_MOUSEHWHEEL: {0} \n" ,
                    Marshal.GetLastWin32Error());

            StringBuilder tmp = new StringBuilder(256);
            IntPtr parentHandle = VersaPadSysTray.DLLImports.GetAncestor(WindowToScroll, (uint) GetAncestor_Flags.GetParent);
            m_logger.Debug("GetAncestor returned {0}\n", parentHandle.ToString("X"));
            Success = VersaPadSysTray.DLLImports.GetClassName( parentHandle, tmp, tmp.Capacity);
            if (0 == Success) {
                m_logger.Debug("Error in GetClassName getlasterror : {0}\n" ,
                    Marshal.GetLastWin32Error());
            } else {
                m_logger.Debug("Success in GetClassName returned : {0} name : {1} \n", Success, tmp.ToString());       
                if (tmp.ToString().ToLower().Contains("immersivelauncher")) {
                    return (0);
                }
            }
            return (1);
        }

        /// <summary>
        /// Step 2: reads the horizontal scroll bar of the focus window (bar 0 is SB_HORZ) and
        /// returns 1 if the read fails. On OS major versions above 5 it moves the thumb itself and
        /// sends SB_THUMBTRACK; otherwise it posts a line step followed by SB_ENDSCROLL.
        /// </summary>
        private static int TryGetScrollInfo() {
            bool Success = false;
            int RetVal = 0;
            SCROLLINFO si;

            si = new SCROLLINFO();
            si.cbSize = (UInt32)System.Runtime.InteropServices.Marshal.SizeOf(si);
            // Only nTrackPos is requested; it is the thumb position, including any drag in
            // progress.
            si.fMask = 0x0010; // SIF_TRACKPOS

            Success = VersaPadSysTray.DLLImports.GetScrollInfo(WindowToScroll, 0, ref si);

            if (!Success) {
                m_logger.Debug("Error in GetScrollInfo : {0} \n", Marshal.GetLastWin32Error());
                return(1);
            }

            if (System.Environment.OSVersion.Version.Major > 5) {
                m_logger.Debug("Success in GetScrollInfo returned : {0} \n" , Success);
                si.fMask = 0x0004; // SIF_POS
                // Moves 10 units in the delta's direction from the track position: 25 becomes 35
                // with a positive delta and 15 with a negative one.
                si.nPos = si.nTrackPos + (Math.Sign(dwScrollDelta) * 10);

                if (si.nPos < 0) {
                    //A step left from near the start goes below 0:
                    //Seek 0 from where SendMessage should work
                    si.nPos = 0;
                }

                // SetScrollInfo with SIF_POS moves and redraws the thumb, but the window's content
                // only follows when it handles the WM_HSCROLL sent next; the returned position is
                // only logged.
                RetVal = VersaPadSysTray.DLLImports.SetScrollInfo(WindowToScroll, 0, ref si,
                                                true);

                m_logger.Debug("SetScrollInfo returned : {0} getlaserror : {1} \n" ,
                                RetVal, Marshal.GetLastWin32Error());

                // Shift binds tighter than |, so the position goes to the high word and
                // SB_THUMBTRACK (5) to the low word: nPos 35 gives 0x00230005. The uint then long
                // casts keep a set high bit from being sign-extended into a 64-bit IntPtr.
                IntPtr wParam = (IntPtr) (long) (uint) (DLLImports.SB_THUMBTRACK | (si.nPos & 0xffff) << 16);

                m_logger.Debug("a :{0}\n",
                                wParam.ToString("X"));

                RetVal = VersaPadSysTray.DLLImports.SendMessage(WindowToScroll, VersaPadSysTray.DLLImports.WM_HSCROLL, wParam, IntPtr.Zero);

                // A window that handles WM_HSCROLL returns 0, so any other value counts as failure
                // and lets DoHScroll try step 3.
                if (0 != RetVal) {
                    m_logger.Debug("Error in SendMessage WM_HSCROLL SB_THUMBTRACK returned : {0} getlasterror : {1} \n" ,
                            RetVal, Marshal.GetLastWin32Error());
                    return(1);
                }

                m_logger.Debug("SendMessage WM_HSCROLL SB_THUMBTRACK done returned : {0} \n" ,
                                RetVal);
                return (0);
            }
            
            // On older systems the queued message carries only the request code, and an lParam of
            // zero refers to the window's own standard scroll bar.
            Success = VersaPadSysTray.DLLImports.PostMessage(WindowToScroll, VersaPadSysTray.DLLImports.WM_HSCROLL,
                                (IntPtr)(0xFFFF   & wScrollNotify),            IntPtr.Zero);
            if (!Success) {
                m_logger.Debug("Error in PostMessage WM_HSCROLL LINELEFT/RIGHT getlasterror : {0} \n" ,
                        Marshal.GetLastWin32Error());
                return(1);
            }

            // SB_ENDSCROLL follows so that the window sees the scroll operation as finished.
            Success = VersaPadSysTray.DLLImports.PostMessage(WindowToScroll, VersaPadSysTray.DLLImports.WM_HSCROLL,
                                (IntPtr)(DLLImports.SB_ENDSCROLL          ),            IntPtr.Zero);
            if (!Success) {
                m_logger.Debug("Error in PostMessage WM_HSCROLL ENDSCROLL getlasterror : {0} \n" ,
                        Marshal.GetLastWin32Error());
                return(1);
            }            
            return (0);
        }
    
        /// <summary>
        /// Step 3: for windows whose scrolling lives in a separate scroll-bar control. If a control
        /// is cached from an earlier success, it posts straight to that control's parent; otherwise
        /// it enumerates the focus window's descendants and, if none matches, those of its parent,
        /// letting EnumForPeersChildCallBack post the message and set HScrollFound. Returns 0 on
        /// success and 1 otherwise.
        /// </summary>
        private static int TryEnumChildWindows() {
            bool Success = false;
            int RetVal = 0;
            StringBuilder tmp = new StringBuilder(256);
            // The cached pair is set only after a post has succeeded, and DoHScroll clears it when
            // the focus window changes.
            if (IntPtr.Zero != CachedParentWindow) {
                Success = VersaPadSysTray.DLLImports.PostMessage(CachedParentWindow, VersaPadSysTray.DLLImports.WM_HSCROLL,
                                        (IntPtr)(0xFFFF & wScrollNotify),
                                        CachedScrollWindow);
                if (!Success) {
                    m_logger.Debug("Error in PostMessage WM_HSCROLL LINELEFT/RIGHT getlasterror : {0} \n" ,
                            Marshal.GetLastWin32Error());
                } else {
                    HScrollFound = true;
                    return (0);
                }
            }
            HScrollFound = false;
            // wScrollNotify travels in the enumeration lParam so that the callback can use it as
            // the request code.
            Success = VersaPadSysTray.DLLImports.EnumChildWindows(WindowToScroll, myCallBack, wScrollNotify);
            m_logger.Debug("EnumChildWindows returned : {0}", Success);

            if (HScrollFound) {
                m_logger.Debug("HScrollFound true");
                return (0);
            }
            ParentWindow = VersaPadSysTray.DLLImports.GetAncestor(WindowToScroll, (uint) GetAncestor_Flags.GetParent);
            m_logger.Debug("GetAncestor returned {0}\n", ParentWindow.ToString("X"));
            RetVal = VersaPadSysTray.DLLImports.GetClassName( ParentWindow, tmp, tmp.Capacity);
            if (0 == RetVal) {
                m_logger.Debug("Error in GetClassName getlasterror : {0}\n" ,
                    Marshal.GetLastWin32Error());
                return (1);
            }

            m_logger.Debug("Success in GetClassName returned : {0} name : {1} \n", RetVal, tmp.ToString());       
            // A parent whose class name contains "#32769" is not enumerated; the step fails
            // instead.
            if (tmp.ToString().ToLower().Contains("#32769")) {
                m_logger.Debug("GetClassName contains keyword '#32769' \n");
                return (1);
            }

            HScrollFound = false;
            Success = VersaPadSysTray.DLLImports.EnumChildWindows(ParentWindow, myCallBack, wScrollNotify);
            m_logger.Debug("2nd EnumChildWindows returned : {0}", Success);

            if (HScrollFound) {
                return (0);
            }
            return (1);
        }

        /// <summary>
        /// Called by EnumChildWindows for each descendant. It skips windows whose class name lacks
        /// "scroll" (compared in lower case) and windows with any bit set in the low word of their
        /// style; for the first remaining window it posts WM_HSCROLL to that window's parent, with
        /// the scroll bar as lParam. It returns false to stop the enumeration once a post succeeds;
        /// every other path returns true, so the search goes on.
        /// </summary>
        public static bool EnumForPeersChildCallBack(IntPtr hwnd, int lParam)
        {   
            int Success = 0;
            bool CBRetVal = false;
            IntPtr parentHandle = IntPtr.Zero;

            StringBuilder tmp = new StringBuilder(256);
            Success = VersaPadSysTray.DLLImports.GetClassName( hwnd, tmp, tmp.Capacity);
            if (0 == Success) {
                m_logger.Debug("Error in GetClassName getlasterror : {0}\n" ,
                    Marshal.GetLastWin32Error());
                return (true);
            }

            m_logger.Debug("Success in GetClassName returned : {0} name : {1} \n", Success, tmp.ToString());       
            if (!tmp.ToString().ToLower().Contains("scroll")) {
                return (true);
            }
            m_logger.Debug("ClassName contains keyword 'scroll' \n");

            var Info = new WINDOWINFO();
            Info.cbSize = (UInt32)Marshal.SizeOf(Info);
            CBRetVal = VersaPadSysTray.DLLImports.GetWindowInfo(hwnd, ref Info);
            if (!CBRetVal) {
                m_logger.Debug("Error in GetWindowInfo getlasterror : {0}\n" ,
                    Marshal.GetLastWin32Error());
                return (true);
            }

            m_logger.Debug("Success in GetWindowInfo returned : {0} style : {1} \n", Success, Info.dwStyle.ToString("X"));       
            // SBS_HORZ is 0, so a horizontal bar is recognised by a clear low style word; any SBS_
            // flag, such as vertical or size-box, makes it nonzero and the control is skipped.
            if (0 == (0xFFFF & Info.dwStyle)) {
                m_logger.Debug(" class contains SBS_HORZ \n");

                parentHandle = VersaPadSysTray.DLLImports.GetAncestor(hwnd, (uint)(GetAncestor_Flags.GetParent));
                m_logger.Debug("GetAncestor for postmessage returned {0}\n", parentHandle.ToString("X"));

                // Only the low 16 bits of lParam, the request code from wScrollNotify, become
                // wParam; the scroll-bar handle goes in lParam, as WM_HSCROLL expects for
                // scroll-bar controls.
                CBRetVal = VersaPadSysTray.DLLImports.PostMessage(parentHandle, VersaPadSysTray.DLLImports.WM_HSCROLL,
                                        (IntPtr)(0xFFFF & lParam), hwnd);
                if (!CBRetVal) {
                    m_logger.Debug("Error in PostMessage WM_HSCROLL LINELEFT/RIGHT getlasterror : {0} \n" ,
                            Marshal.GetLastWin32Error());
                } else {
                    // Caching the pair lets the next event for the same focus window skip the
                    // enumeration.
                    CachedParentWindow = parentHandle;
                    CachedScrollWindow = hwnd;
                    HScrollFound = true;
                    return (false);
                }
            }
            else {
                    m_logger.Debug("No SBS_HORZ \n");
            }
            return (true);
        }
        /// <summary>
        /// Step 4, the last fallback: sends the line step and then SB_ENDSCROLL synchronously to
        /// the focus window, and fails if either call returns nonzero.
        /// </summary>
        private static int TryHScrollMsg() {
            int Success = 0;

            Success = VersaPadSysTray.DLLImports.SendMessage(WindowToScroll, VersaPadSysTray.DLLImports.WM_HSCROLL,
                        (IntPtr)(0xFFFF   & wScrollNotify),            IntPtr.Zero);
            if (0 != Success) {
                m_logger.Debug("Error in SendMessage WM_HSCROLL LINELEFT/RIGHT returned : {0} getlasterror : {1} \n" ,
                        Success, Marshal.GetLastWin32Error());
                return(1);
            }

            m_logger.Debug("SendMessage WM_HSCROLL LINELEFT/RIGHT done returned : {0} \n" , Success);

            Success = VersaPadSysTray.DLLImports.SendMessage(WindowToScroll, VersaPadSysTray.DLLImports.WM_HSCROLL,
                        (IntPtr)(DLLImports.SB_ENDSCROLL          ),            IntPtr.Zero);
            if (0 != Success) {
                m_logger.Debug("Error in SendMessage WM_HSCROLL SB_ENDSCROLL returned : {0} getlasterror : {1} \n" ,
                        Success, Marshal.GetLastWin32Error());
                return(1);
            }
            m_logger.Debug( "SendMessage WM_HSCROLL SB_ENDSCROLL done returned : {0} \n" , Success);
            return (0);
        }

        /// <summary>
        /// Builds a buffered read control code and pins the output array so that its address stays
        /// fixed for the native call. It then repeatedly asks the driver for event bytes and
        /// dispatches each byte by hardware version. The loop ends after 11 failed calls in a row
        /// (a success resets the count) or on any exception, which is logged; the finally block
        /// unpins the buffer on every exit path.
        /// </summary>
        private static unsafe void GetScrollByte() {
            GCHandle Handle = new GCHandle ();
            try {
                var ioctlCode = DriverCommunicator.GetIoctlCode(Constant.DEVICETYPE_IEVPIO_TYPE, Constant.FUNCTION_READ_HSCROLL, (int)EMethod.Buffered, Constant.FILE_ANY_ACCESS);
                byte[] barrOutput = new byte[Constant.HScrollOutputBuffSize];
                Handle = GCHandle.Alloc(barrOutput, GCHandleType.Pinned);

                int cbOutput = Constant.HScrollOutputBuffSize;

                IntPtr pOutput = Handle.AddrOfPinnedObject();
                bool isInteractiveAccessGranted = false;
                bool isInteractiveAccessReleased = false;
                int RetryCount = 0;
                while (true) {
                    if (RetryCount > 10) {
                        break;
                    }

                    lock (m_HScrollLoopSyncObject) {
                        isInteractiveAccessReleased = FlagHScrollLoopOff;
                    }
                    // When paused, WaitOne blocks until InteractiveSession can be taken, and the
                    // slot is given back at once, so the loop only waits and never holds it; an
                    // exception from Release is logged and the loop carries on.
                    if (isInteractiveAccessReleased) {
                        m_logger.Debug("FlagHScrollLoopOff is true\n");
                        isInteractiveAccessGranted = VersaPadSysTray.SysTrayApplicationContext.InteractiveSession.WaitOne();
                        m_logger.Debug("acquired semaphore\n");
                        try { 
                            m_logger.Debug("trying to release semaphore\n");
                            VersaPadSysTray.SysTrayApplicationContext.InteractiveSession.Release();
                            m_logger.Debug("released semaphore work continues\n");
                        } catch (Exception e) {
                            m_logger.Debug("sempahore full exception\n" + e.ToString());
                        }
                    }

                    // cbOutput is reset because SendIoctl takes it by ref and leaves the byte
                    // count it received, which bounds the dispatch loop below.
                    cbOutput = Constant.HScrollOutputBuffSize;
                    bool retVal = DriverCommunicator.SendIoctl(ioctlCode, IntPtr.Zero, 0, ref pOutput, ref cbOutput);
                    if (!retVal) {
                        // A failed call counts toward the limit and is retried on the next pass.
                        RetryCount++;
                        m_logger.Debug("DriverCommunicator.SendIoctl returned 0");
                    }
                    else { 
                        RetryCount = 0;
                        for (j = 0; j <  cbOutput; j++) {
                            // Each byte is reinterpreted as signed, so 0xFF reads as -1 and values
                            // from 0x80 up are negative; the sign carries the direction.
                            i = (sbyte) barrOutput[j];
                            m_logger.Debug("barrOutput[j] {0} i {1}", barrOutput[j], i);
                            switch(SysTrayApplicationContext.HWVersion)
                            {
                                // Version 2 hardware: every byte is one scroll step, positive to
                                // the right and zero or negative to the left.
                                case 2:
                                    HScroll.DoHScroll(i);
                                    break;
                                case 3:
                                {
                                    // Version 3 hardware: the magnitude picks the action and the
                                    // sign the direction, and the distance into a range sets the
                                    // repeat count: HSCROLL_START gives one step and HSCROLL_START
                                    // + 2 gives three.
                                    int absi = Math.Abs(i);
                                    m_logger.Debug("Absi: ", absi);

                                    if ((Constant.HSCROLL_START <= absi) && (Constant.HSCROLL_END >= absi)) {
                                        for (var k = absi - Constant.HSCROLL_START; k >= 0; k--) { 
                                            HScroll.DoHScroll((sbyte)(i / absi));
                                        }
                                    } else if ((Constant.ZOOM_START <= absi) && (Constant.ZOOM_END >= absi)) {
                                        for (var k = absi - Constant.ZOOM_START; k >= 0; k--) { 
                                            HScroll.DoZoom((sbyte)(i / absi));
                                        }
                                    } else if ((Constant.TOP_SWIPE <= absi) && (Constant.LEFT_SWIPE >= absi)) {
                                        HScroll.DoSwipe(i);
                                    }
                                    break;
                                }
                                default:
                                    m_logger.Debug("SysTrayApplicationContext.HWVersion : ", SysTrayApplicationContext.HWVersion);
                                    break;
                            }

                        }
                    }
                }
            } catch(Exception ex) {
                m_logger.Error(ex.ToString());
            } finally {
                if (Handle.IsAllocated) Handle.Free();
            }
        }
        /// <summary>
        /// Scrolls the focus window one step: the sign of i sets the delta and the line request,
        /// with zero counting as left, then the chain of four methods runs from the step cached for
        /// this window, falling through to later steps on failure. The step that succeeds is cached
        /// with the window; if every step fails, nothing is cached for a new window, so its next
        /// event starts from step 1 again.
        /// </summary>
        private static void DoHScroll(int i) {
            int Success = 0;
            int Step = 0;

            if (i > 0) {
                dwScrollDelta = DLLImports.WHEEL_DELTA;
                wScrollNotify = DLLImports.SB_LINERIGHT;
            } else {
                dwScrollDelta = -DLLImports.WHEEL_DELTA;
                wScrollNotify = DLLImports.SB_LINELEFT;
            }
            m_logger.Debug("wScrollNotify is {0} dwScrollDelta is {1}",
                wScrollNotify, dwScrollDelta);

            WindowToScroll = UnmanagedAPI.GetFocusWindow();
            if (IntPtr.Zero == WindowToScroll) {
                m_logger.Debug("Focus window not available, cannot scroll\n");
                return;
            }

            // A matching window resumes at its cached step, skipping earlier steps; a different
            // window clears every cache, including the scroll-bar pair from step 3.
            if (WindowToScroll == CachedWindowToScroll) {
                m_logger.Debug("Found CachedWindowToScroll, CachedParentWindow, CachedAlgoStep \n");
                Step = CachedAlgoStep;
            } else {
                m_logger.Debug("Clearing cache \n");
                CachedWindowToScroll  = IntPtr.Zero;
                CachedParentWindow    = IntPtr.Zero;
                CachedScrollWindow    = IntPtr.Zero;
                CachedAlgoStep        = 0;
                Step = 0;
            }

            // Each case falls into the next with goto, so Step 0 runs steps 1, 2, 3 and 4 in order
            // until one returns 0; with Step 3 cached, steps 1 and 2 are not tried.
            switch (Step) {
                case 0:
                    m_logger.Debug("in step 0 \n");
                    m_logger.Debug("Going to step 1 \n");
                    goto case 1;
                case 1:
                    m_logger.Debug("in step 1 \n");
                    Success = TryHWheelMsg();
                    if (0 == Success) {
                        m_logger.Debug("Scroll Done\n");
                        CachedWindowToScroll  = WindowToScroll;
                        CachedAlgoStep        = 1;
                        break;
                    }
                    m_logger.Debug("Going to step 2 \n");
                    goto case 2;
                case 2:
                    m_logger.Debug("in step 2 \n");
                    Success = TryGetScrollInfo();
                    if (0 == Success) {
                        m_logger.Debug("Scroll Done\n");
                        CachedWindowToScroll  = WindowToScroll;
                        CachedAlgoStep        = 2;
                        break;
                    }
                    m_logger.Debug("Going to step 3 \n");
                    goto case 3;
                case 3:
                    m_logger.Debug("in step 3 \n");
                    Success = TryEnumChildWindows();
                    if (0 == Success) {
                        m_logger.Debug("Scroll Done\n");
                        CachedWindowToScroll  = WindowToScroll;
                        CachedAlgoStep        = 3;
                        break;
                    }
                    m_logger.Debug("Going to step 4 \n");
                    goto case 4;
                case 4:
                    m_logger.Debug("in step 4 \n");
                    Success = TryHScrollMsg();
                    if (0 == Success) {
                        m_logger.Debug("Scroll Done\n");
                        CachedWindowToScroll  = WindowToScroll;
                        CachedAlgoStep        = 4;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Kept in a static field so that one delegate instance is passed to every EnumChildWindows
        /// call and stays referenced while native code calls back into it.
        /// </summary>
        public static DLLImports.Win32Callback myCallBack = new DLLImports.Win32Callback(EnumForPeersChildCallBack);
    }
}
