/*
 * Shared numeric and string constants used across the tray application: the device path and IOCTL
 * parts that DriverCommunicator packs into control codes, the command bytes sent as driver input,
 * Win32 message and key codes, and display orientation values. None of them is computed at run
 * time, so a changed value here changes every request or comparison that uses it.
 */
namespace VersaPadSysTray
{
    internal class Constant
    {
        /// <summary>
        /// The C# literal yields the Win32 device path \\.\IEVP; DriverCommunicator.SendIoctl opens
        /// it with CreateFile and share mode 0 for every request.
        /// </summary>
        public const string DeviceName = "\\\\.\\IEVP";
        public const string DriverName = "IEVP";
        /// <summary>
        /// GetIoctlCode places the device type at bit 16, access at bit 14, the function at bit 2
        /// and the method in the low bits; the hardware and rotation requests both use
        /// FUNCTION_SEND_HARDWARE.
        /// </summary>
        public const int DEVICETYPE_IEVPIO_TYPE = 40001;
        public const int FUNCTION_SEND_HARDWARE = 2305;
        public const int FUNCTION_READ_HSCROLL = 2308;
        public const int FUNCTION_SEND_USER_CHANGED = 2309;
        public const int FILE_ANY_ACCESS = 0;
        public const int OutputBuffSize = 1024;

        // Digitizer settings: Main Config 
        public const int CFG_VERSAOPTIONS = 0;
        /// <summary>
        /// SendIoctlHw sends the bytes [CFG_VERSAOPTIONS, CFG_SENDCONFIG], that is [0, 255];
        /// SendIoctlEnableDisable reuses the same layout with 0 or 1 as the second byte.
        /// </summary>
        public const int CFG_SENDCONFIG = 255;

        // Digitizer settings: HScroll Config 
        public const int MaxHiveName = 256;

        /// <summary>
        /// Inclusive ranges of 32 codes each (32..63, then 64..95), with the three swipe codes
        /// directly after at 96..98.
        /// </summary>
        public const int HSCROLL_START = 32;
        public const int HSCROLL_END = 63;
        public const int ZOOM_START = 64;
        public const int ZOOM_END = 95;
        public const int TOP_SWIPE = 96;
        public const int RIGHT_SWIPE = 97;
        public const int LEFT_SWIPE = 98;
        
        public const int HScrollOutputBuffSize = 256;

        public const int WM_HOTKEY = 786; /* = 0x0312 */

        //---------------------------------------------------------
		// win32 message codes (winuser.h)
		//---------------------------------------------------------
		public const int
			WM_HSCROLL			= 0x0114,
			WM_MOUSEHWHEEL		= 0x020E;

		
		//---------------------------------------------------------
		// win32 mouse wheel definitions
		//---------------------------------------------------------
		public const int WHEEL_DELTA 	= 0x0078;
		// WM_HSCROLL wParam values
		public const int SB_LINELEFT	= 0;
		public const int SB_LINERIGHT	= 1;
		public const int SB_ENDSCROLL	= 8;

		//---------------------------------------------------------
		// win32 keyboard message codes (winuser.h)
		//---------------------------------------------------------
		public const int
			WM_KEYDOWN		= 0x0100,
			WM_KEYUP		= 0x0101;

		//---------------------------------------------------------
		// win32 virtual key codes (winuser.h)
		//---------------------------------------------------------
		public const int
			VK_LEFT		= 0x0025,
			VK_RIGHT	= 0x0027;
            
        public const int
			WM_USER		= 0x0400, //(Windows Messages)
            WM_APP      = 0x8000;

		/// <summary>
		/// App-defined messages start above WM_APP, so WM_TOGGLE_ICON is 0x8001 and WM_VPAD_ENABLE
		/// is 0x8002.
		/// </summary>
		public const int 
			WM_TOGGLE_ICON = WM_APP + 1;
        
        public const int										
			WM_VPAD_ENABLE = WM_APP + 2;


        // ioctl constants
        public const int ConfigDataOutputBuffSize = 1;
        /// <summary>
        /// Rotation sends [CFG_ROTATION, orientation] with a ConfigDataOutputBuffSize (1 byte)
        /// output buffer.
        /// </summary>
        public const int CFG_ROTATION = 2;
        
        //IOCD Status code
        // Status Code
        public const int STATUS_HSCROLL_SUCCESS = 0;
        public const int STATUS_HSCROLL_FAILURE = 1;

        //pinvoke defines
        public const int ENUM_CURRENT_SETTINGS = -1;


        /// <summary>
        /// These are the DEVMODE dmDisplayOrientation values; both Rotation readers return
        /// DMDO_DEFAULT when they fail.
        /// </summary>
        public const int DMDO_DEFAULT = 0;
        public const int DMDO_90 = 1;
        public const int DMDO_180 = 2;
        public const int DMDO_270 = 3;

       
    }    
}
