/*
 * Wraps two Win32 queries: turning an account name into its SID string, and finding the window
 * with keyboard focus in the foreground thread. Both report failure through their return value
 * (null or IntPtr.Zero) instead of throwing.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace VersaPadSysTray
{
    internal class UnmanagedAPI
    {
        private const int NO_ERROR = 0;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const int ERROR_INVALID_FLAGS = 1004;

        public static string GetUserHive(string userName)
        {
            byte[] sid = null;
            uint cbSid = 0;
            StringBuilder domainName = new StringBuilder();
            uint cbDomainName = (uint)domainName.Capacity;
            SID_NAME_USE use;

            // The first call passes a null buffer and zero size, so it fails and writes the
            // required SID and domain sizes into cbSid and cbDomainName.
            bool success = DLLImports.LookupAccountName(null, userName, sid, ref cbSid, domainName,
				ref cbDomainName, out use);
			int rc = Marshal.GetLastWin32Error();
			if ((rc == ERROR_INSUFFICIENT_BUFFER) || (rc == ERROR_INVALID_FLAGS)) {
				sid = new byte[cbSid];
                domainName.EnsureCapacity((int)cbDomainName);
                // Cleared so that a successful second call reaches the conversion below. Any other
                // error from the first call leaves rc nonzero, and the method returns null.
                rc = 0;
                success = DLLImports.LookupAccountName(null, userName, sid, ref cbSid, domainName,
					ref cbDomainName, out use);
				if (!success) rc = Marshal.GetLastWin32Error();
			}
			if (rc == 0) {
                IntPtr ptrSid;
                success = DLLImports.ConvertSidToStringSid(sid, out ptrSid);
                if (!success) {
					rc = Marshal.GetLastWin32Error();
					Console.WriteLine("Could not convert sid to string. Error : {0}", rc);
				}
                else
                {
					string sSID = Marshal.PtrToStringAuto(ptrSid);
					// ConvertSidToStringSid allocates the string with LocalAlloc, so it is freed
					// here once it has been copied into a managed string.
					DLLImports.LocalFree(ptrSid);				
					Console.WriteLine("Found sid {0} : {1}",use, sSID);
					return sSID;
				}
			}
		    return null;
		}
		
        public static IntPtr GetFocusWindow()
        {
			GUITHREADINFO gti = new GUITHREADINFO();
			// GetGUIThreadInfo requires cbSize to hold the structure size before the call.
			gti.cbSize = Marshal.SizeOf(gti);
			
			Debug.Print("gti.cbSize {0}", gti.cbSize);
			
			// Thread id 0 asks for the foreground thread's GUI information.
			if (!DLLImports.GetGUIThreadInfo(0, ref gti))
            {
				int rc = Marshal.GetLastWin32Error();
				Debug.Print("DLLImports.GetGUIThreadInfo returned : {0}", rc);
				Debug.Print("gti.hwndFocus {0}", gti.hwndFocus);
				return IntPtr.Zero;
			}

            Debug.Print("gti.hwndFocus : {0}", gti.hwndFocus);
            return gti.hwndFocus;
        }

    }
}
