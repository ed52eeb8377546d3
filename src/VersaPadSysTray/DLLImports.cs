/*
 * Declares the Win32 enums, structs and P/Invoke signatures that the tray app uses to inject
 * keyboard and mouse input, query and drive window scroll bars, register hotkeys, read display
 * modes, open a device and send it control codes, and resolve account SIDs. The structs use
 * sequential layout, or an explicit union for INPUT's payload, so that their managed layout
 * matches what user32, kernel32 and advapi32 read. Structs that carry a cbSize field need it set
 * from Marshal.SizeOf before the call that reads them. The constants in DLLImports either forward
 * to Constant or are fixed here.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Drawing.Drawing2D;
using System.Diagnostics.Contracts;
using Microsoft.Win32.SafeHandles;

namespace VersaPadSysTray
{
    /// <summary>
    /// Transfer types for the method bits of a device I/O control code; HScroll passes Buffered to
    /// DriverCommunicator.GetIoctlCode, so input and output go through a system buffer and are not
    /// mapped directly.
    /// </summary>
    [Flags]
    public enum EMethod : uint
    {
        Buffered                = 0,
        InDirect                = 1,
        OutDirect               = 2,
        Neither                 = 3
    };

    /// <summary>
    /// Values for GetAncestor's gaFlags argument; callers cast them to uint because the import
    /// takes a uint.
    /// </summary>
    public enum GetAncestor_Flags : int {
            GetParent               = 1,    //  Retrieves the parent window. This does not include the owner, as it does with the GetParent function.
            GetRoot                 = 2,    //  Retrieves the root window by walking the chain of parent windows.
            GetRootOwner            = 3     //  Retrieves the owned root window by walking the chain of parent and owner windows returned by GetParent.
    };

    /// <summary>
    /// Access-mask bits for CreateFile's dwDesiredAccess: generic bits sit in the top nibble,
    /// standard rights in bits 16 to 20 and object-specific rights in the low 16 bits, so bits from
    /// different groups can be OR-ed without overlap.
    /// </summary>
    [Flags]
    public enum EFileAccess : uint
    {
        //
        // Standart Section
        //

        AccessSystemSecurity    = 0x1000000,   // AccessSystemAcl access type
        MaximumAllowed          = 0x2000000,   // MaximumAllowed access type

        Delete                  = 0x10000,
        ReadControl             = 0x20000,
        WriteDAC                = 0x40000,
        WriteOwner              = 0x80000,
        Synchronize             = 0x100000,
        /// <summary>
        /// StandardRightsRequired (0xF0000) is Delete|ReadControl|WriteDAC|WriteOwner; adding
        /// Synchronize gives StandardRightsAll (0x1F0000).
        /// </summary>
        StandardRightsRequired  = 0xF0000,
        StandardRightsRead      = ReadControl,
        StandardRightsWrite     = ReadControl,
        StandardRightsExecute   = ReadControl,
        StandardRightsAll       = 0x1F0000,
        SpecificRightsAll       = 0xFFFF,

        //
        // Generic Section
        //

        GenericRead             = 0x80000000,
        GenericWrite            = 0x40000000,
        GenericExecute          = 0x20000000,
        GenericAll              = 0x10000000
    }

    /// <summary>
    /// Share-mode bits for CreateFile; None (0) refuses other opens of the same file or device
    /// while the handle is open.
    /// </summary>
    [Flags]
    public enum EFileShare : uint
    {
        None    = 0x00000000,
        Read    = 0x00000001,
        Write   = 0x00000002,
        Delete  = 0x00000004
    }

    /// <summary>
    /// Values for dwCreationDisposition; they are sequential, not flags, so only one is passed per
    /// call. DLLImports.OPEN_EXISTING is OpenExisting (3).
    /// </summary>
    public enum ECreationDisposition : uint
    {
        New             = 1,
        CreateAlways    = 2,
        OpenExisting    = 3,
        OpenAlways      = 4,
        TruncateExisting= 5
    }

    /// <summary>
    /// Modifier bits for RegisterHotKey's fsModifiers, OR-ed together; Control|Shift, for example,
    /// is 6.
    /// </summary>
    [Flags]
    public enum KeyModifier
    {
        None    = 0,
        Alt     = 1,
        Control = 2,
        Shift   = 4,
        Win     = 8
    }

    /// <summary>
    /// Account type written by LookupAccountName; members count up from SidTypeUser = 1, so
    /// SidTypeComputer is 9.
    /// </summary>
    public enum SID_NAME_USE
    {
        SidTypeUser = 1,
        SidTypeGroup,
        SidTypeDomain,
        SidTypeAlias,
        SidTypeWellKnownGroup,
        SidTypeDeletedAccount,
        SidTypeInvalid,
        SidTypeUnknown,
        SidTypeComputer
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort KeyCode;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    /// <summary>
    /// Explicit layout places both payloads at offset 0, so the union is as large as its larger
    /// member, MOUSEINPUT, and INPUT.Type says which view is valid.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct MOUSEKEYBDINPUT
    {
        [FieldOffset(0)] public MOUSEINPUT Mouse;
        [FieldOffset(0)] public KEYBDINPUT Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        /// <summary>
        /// HScroll sets 0 to select Data.Mouse and 1 to select Data.Keyboard.
        /// </summary>
        public uint Type;
        public MOUSEKEYBDINPUT Data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// fMask selects which fields GetScrollInfo fills or SetScrollInfo applies; HScroll reads with
    /// SIF_TRACKPOS and writes with SIF_POS.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SCROLLINFO
    {
        public uint cbSize;
        public uint fMask;
        public int nMin;
        public int nMax;
        public uint nPage;
        public int nPos;
        public int nTrackPos;
    }

    /// <summary>
    /// HScroll reads only dwStyle from this struct, and checks only its low word.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWINFO
    {
        public uint cbSize;
        public RECT rcWindow;
        public RECT rcClient;
        public uint dwStyle;
        public uint dwExStyle;
        public uint dwWindowStatus;
        public uint cxWindowBorders;
        public uint cyWindowBorders;
        public ushort atomWindowType;
        public ushort wCreatorVersion;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GUITHREADINFO
    {
        public int cbSize;
        public int flags;
        public IntPtr hwndActive;
        public IntPtr hwndFocus;
        public IntPtr hwndCapture;
        public IntPtr hwndMenuOwner;
        public IntPtr hwndMoveSize;
        public IntPtr hwndCaret;
        public RECT rcCaret;
    }

    /// <summary>
    /// Ansi layout with 32-character fixed buffers for the two names; the fields after dmFields
    /// take the display form of the native union (position, orientation, fixed output) in place of
    /// the printer fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }

    public class DLLImports
    {
        public const int WM_MOUSEHWHEEL         = Constant.WM_MOUSEHWHEEL;
        public const int WM_HSCROLL             = Constant.WM_HSCROLL;
        public const int SB_LINELEFT            = Constant.SB_LINELEFT;
        public const int SB_LINERIGHT           = Constant.SB_LINERIGHT;
        /// <summary>
        /// TryGetScrollInfo ORs this into the low word of WM_HSCROLL's wParam, with the thumb
        /// position in the high word.
        /// </summary>
        public const int SB_THUMBTRACK          = 5;
        public const int SB_ENDSCROLL           = Constant.SB_ENDSCROLL;
        public const int WHEEL_DELTA            = Constant.WHEEL_DELTA;
        /// <summary>
        /// These are cast from the enums so that they can be passed straight to CreateFile's uint
        /// parameters.
        /// </summary>
        public const uint GENERIC_READ          = (uint)EFileAccess.GenericRead;
        public const uint GENERIC_WRITE         = (uint)EFileAccess.GenericWrite;
        public const uint OPEN_EXISTING         = (uint)ECreationDisposition.OpenExisting;
        public const uint FILE_ATTRIBUTE_NORMAL = 0x80;

        /// <summary>
        /// Callback for EnumChildWindows: receives each child handle and the lParam given to the
        /// enumeration; returning false stops the enumeration.
        /// </summary>
        public delegate bool Win32Callback(IntPtr hwnd, int lParam);

        /// <summary>
        /// Returns the number of events inserted; zero means the input was blocked or failed, and
        /// the reason is in GetLastWin32Error because SetLastError is on.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

        /// <summary>
        /// Blocks until the target window has processed the message and returns its result; HScroll
        /// treats 0 as handled for WM_HSCROLL and a nonzero value as handled for WM_MOUSEHWHEEL.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Queues the message and returns at once, so true only means the message was queued, not
        /// that the window acted on it.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

        /// <summary>
        /// Returns the count of characters copied into lpClassName, limited by nMaxCount including
        /// the terminator, or 0 on failure.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetScrollInfo(IntPtr hwnd, int fnBar, ref SCROLLINFO lpsi);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int SetScrollInfo(IntPtr hwnd, int fnBar, ref SCROLLINFO lpsi, bool fRedraw);

        /// <summary>
        /// Calls lpEnumFunc for each descendant window and passes lParam through unchanged; it
        /// returns only after the enumeration ends or the callback returns false.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool EnumChildWindows(IntPtr hWndParent, Win32Callback lpEnumFunc, int lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetWindowInfo(IntPtr hwnd, ref WINDOWINFO pwi);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO lpgui);

        /// <summary>
        /// fsModifiers takes KeyModifier bits; the same hWnd and id identify the hotkey to
        /// UnregisterHotKey.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vk);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        public static extern int EnumDisplaySettings(string lpszDeviceName, int iModeNum, ref DEVMODE lpDevMode);

        /// <summary>
        /// Returning SafeFileHandle lets the runtime close the handle when it is disposed or
        /// finalized; a failed open shows up through IsInvalid and does not raise an exception.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// lpBytesReturned receives the number of bytes the driver wrote into lpOutBuffer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DeviceIoControl(SafeFileHandle hDevice, int dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize,
            IntPtr lpOutBuffer, int nOutBufferSize, ref int lpBytesReturned, IntPtr lpOverlapped);

        /// <summary>
        /// Frees memory that the system allocated for the caller, such as the string that
        /// ConvertSidToStringSid returns in ptrSid.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// cbSid and cchReferencedDomainName are in/out sizes: when a buffer is too small the call
        /// fails and writes the needed sizes back, so a caller can retry with larger buffers.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool LookupAccountName(string lpSystemName, string lpAccountName, byte[] Sid, ref uint cbSid,
            StringBuilder ReferencedDomainName, ref uint cchReferencedDomainName, out SID_NAME_USE peUse);

        /// <summary>
        /// ptrSid receives a native string pointer, read through Marshal and released with
        /// LocalFree.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool ConvertSidToStringSid(byte[] pSID, out IntPtr ptrSid);
    }
}
