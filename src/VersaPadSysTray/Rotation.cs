/*
 * Detects a change in display rotation and reports it to the driver. ProcessDisplayNotification
 * compares the live orientation from EnumDisplaySettings with the Rotation value stored in the
 * registry. If the two differ, it sends the two-byte rotation command and then the
 * send-configuration command. A static flag guarded by a lock lets only one notification run at a
 * time; overlapping calls return immediately instead of waiting. Both orientation readers return
 * DMDO_DEFAULT on failure, so a failed read looks the same as an unrotated display.
 */
using System;
using System.Runtime.InteropServices; 
using System.Diagnostics;
using Microsoft.Win32; 
using System.Timers; 

namespace VersaPadSysTray
{
    class Rotation 
    {
        private static ILogger m_logger = new Logger(typeof(Rotation));
        public static bool FlagEventInProcess = false; 
        /// <summary>
        /// gives the rotation info in display order
        /// </summary>
        /// <returns></returns>
        public static int GetDisplayOrientationRegValue()
        {
            try
            {
                // A missing key makes OpenSubKey return null, and a missing or non-numeric value
                // makes the parse throw; each case ends in the catch and yields DMDO_DEFAULT (0).
                using (RegistryKey rkVersaPadOptions = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Garvoria Electronics\VersaPad"))
                {
                    /*
                     * DMDO_DEFAULT  0 PORTRAIT
                     * DMDO_90       1 Right
                     * DMDO_180      2 FLIP
                     * DMDO_270      3 Left 
                     */

                    return Convert.ToInt32(rkVersaPadOptions.GetValue("Rotation").ToString());
                }
            }
            catch (Exception exception)
            {
                m_logger.Debug("could not read Rotation", exception);
                return Constant.DMDO_DEFAULT;
            }
        }

        /// <summary>
        /// gives the actual rotation information returns the display order rotation
        /// </summary>
        /// <returns>display rotation order</returns>
        public static int GetDisplayOrientation()
        {
            DEVMODE mode = new DEVMODE();
            mode.dmDeviceName = new String(new char[32]);
            mode.dmFormName = new String(new char[32]);
            // EnumDisplaySettings reads dmSize to know the structure size, so it must be set
            // before the call.
            mode.dmSize = (short)Marshal.SizeOf(mode);

            // A null device name selects the current display, and ENUM_CURRENT_SETTINGS asks for
            // the active mode rather than an enumerated one.
            int success = DLLImports.EnumDisplaySettings(null, Constant.ENUM_CURRENT_SETTINGS, ref mode);
            if (0 != success)
            {
                m_logger.Debug("display orientation is : {0}", mode.dmDisplayOrientation);
                return mode.dmDisplayOrientation;
            }
            m_logger.Debug("Error getting display settings : {0}", success);
            return Constant.DMDO_DEFAULT;
        }

        /// <summary>
        /// calls driver to send the rotation register entry
        /// </summary>
        public static void ProcessDisplayNotification()
        {
            GCHandle gcHandleInput = new GCHandle();
            GCHandle gcHandleOutput = new GCHandle();
            // This records whether this call set the flag, so the finally block clears it only for
            // the call that claimed it; a call that returns because another is busy leaves the
            // flag alone.
            bool ownsFlag = false;
            try
            {
                lock (m_RotaSyncObject)
                {
                    // If already someone is in process, exit back 
                    if (FlagEventInProcess)
                        return;

                    // The flag is set inside the lock, so two callers cannot both see it false.
                    FlagEventInProcess = true;
                    ownsFlag = true;
                }
                m_logger.Debug("************************************* Display changed");

                int actualRotation = GetDisplayOrientation();
                int regRotation = GetDisplayOrientationRegValue();

                // Equal values send nothing; the finally block still clears the flag.
                if (actualRotation == regRotation)
                {
                    m_logger.Debug("Rotation has not occured"); 
                    return; 
                }

                m_logger.Debug("Notify driver of Rotation event"); 
                 
                int ioctlCode = DriverCommunicator.GetIoctlCode(Constant.DEVICETYPE_IEVPIO_TYPE,
                                                                     Constant.FUNCTION_SEND_HARDWARE, (int)EMethod.Buffered, Constant.FILE_ANY_ACCESS);

    
                // there is no data to pass out, but driver and kernel are expecting buffers to be..so we will send those
                byte[] inputBytes = new byte[2];
                gcHandleInput = GCHandle.Alloc(inputBytes, GCHandleType.Pinned);
                

                // The output buffer is one byte, and numBytesReturned starts at that size because
                // SendIoctl passes it as the output length and overwrites it with the bytes
                // returned.
                byte[] outputBytes = new byte[Constant.ConfigDataOutputBuffSize];
                gcHandleOutput = GCHandle.Alloc(outputBytes, GCHandleType.Pinned);

                int numBytesReturned = Constant.ConfigDataOutputBuffSize;
                IntPtr ptrOutputBuffer = gcHandleOutput.AddrOfPinnedObject();

                inputBytes[0] = (byte)Constant.CFG_ROTATION;
                // For example, a display turned 90 degrees gives the input bytes [2, 1].
                inputBytes[1] = (byte)actualRotation;

                if (DriverCommunicator.SendIoctl(ioctlCode, gcHandleInput.AddrOfPinnedObject(), inputBytes.Length,
                    ref ptrOutputBuffer, ref numBytesReturned))
                {
                    // The configuration command goes out only after the rotation command succeeds,
                    // and it opens the device a second time.
                    if (!DriverCommunicator.SendIoctlHw())
                    {
                        m_logger.Debug("Rotation.SendIoctl failed returned 0");                    
                    } 
                }
                else
                    m_logger.Debug("Rotation.SendIoctl failed returned 0");
                
            }
            catch (Exception exception)
            {
                // SendIoctl rethrows its exceptions; this catch logs them so notification never
                // propagates an exception.
                m_logger.Error(exception.ToString());
            }
            finally
            {
                // The handles are unallocated on early returns, so IsAllocated prevents freeing a
                // handle that was never pinned.
                if (gcHandleInput.IsAllocated)
                    gcHandleInput.Free();
                if (gcHandleOutput.IsAllocated)
                    gcHandleOutput.Free();
                
                if (ownsFlag)
                {
                    lock (m_RotaSyncObject)
                    {
                        FlagEventInProcess = false ;
                    }
                }
            }
        }
        /// <summary>
        /// This is a static field initializer, so it is set before any static method of the class
        /// runs, even though it is declared last.
        /// </summary>
        private static object m_RotaSyncObject = new object(); 
    }
}
