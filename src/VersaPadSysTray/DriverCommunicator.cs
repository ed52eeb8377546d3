using System;
using System.Diagnostics; 
using System.Runtime.InteropServices; 
using Microsoft.Win32.SafeHandles; 

namespace VersaPadSysTray
{
    /// <summary>
    /// Static wrappers around CreateFile and DeviceIoControl. Every request opens the device, sends
    /// one IOCTL and closes it again.
    /// </summary>
    class DriverCommunicator
    {
        

        private static ILogger m_logger = new Logger(typeof(DriverCommunicator)); 
        /// <summary>
        /// Only 0 and 1 are accepted. Any other value returns false without opening the device.
        /// </summary>
        public  static bool SendIoctlEnableDisable(int EnDisFlag)
        {
            if ((EnDisFlag > 1 || EnDisFlag < 0))
            {				
                return false;
            }
            return SendIoctlHwToDriver(EnDisFlag);
        }
        /// <summary>
        /// Uses the same IOCTL as enable and disable, but with CFG_SENDCONFIG as the function byte.
        /// </summary>
        public  static bool SendIoctlHw()
        {
            return SendIoctlHwToDriver(Constant.CFG_SENDCONFIG);
        }
        /// <summary>
        /// Sends a two-byte input: CFG_VERSAOPTIONS, then FuncCode. Both buffers are pinned so the
        /// GC cannot move them while the driver holds their addresses. Exceptions are logged and
        /// rethrown.
        /// </summary>
        public  static bool SendIoctlHwToDriver(int FuncCode)
        {
            // A default GCHandle is unallocated, so the finally block can test IsAllocated even if
            // Alloc was never reached.
            GCHandle gcHandleInput = new GCHandle();
            GCHandle gcHandleOutput = new GCHandle();
            try
            {
                //----Create the control code for sending the hardware configuration----
                int ioctlCode = GetIoctlCode(Constant.DEVICETYPE_IEVPIO_TYPE, 
                                                       Constant.FUNCTION_SEND_HARDWARE, (int)EMethod.Buffered, Constant.FILE_ANY_ACCESS );
               

                // there is no data to pass out, but driver and kernel are expecting buffers to be..so we will send those
                byte[] inputBytes = new byte[2];
                inputBytes[0] = (byte)Constant.CFG_VERSAOPTIONS;
                inputBytes[1] = (byte)FuncCode;
                gcHandleInput = GCHandle.Alloc(inputBytes, GCHandleType.Pinned);

                byte[] outputBytes = new byte[Constant.OutputBuffSize];
                
                gcHandleOutput = GCHandle.Alloc(outputBytes, GCHandleType.Pinned);

                int numBytesReturned = 0;
                IntPtr ptrOutputBuffer = gcHandleOutput.AddrOfPinnedObject();
                if (SendIoctl(ioctlCode, gcHandleInput.AddrOfPinnedObject(), inputBytes.Length,
                    ref ptrOutputBuffer, ref numBytesReturned))
                {
                    return true; 
                }
                m_logger.Error("IOCTL_HW Failed"); 
                return false; 
            }
            catch (Exception)
            {
                m_logger.Error("IOCTL_HW  Failed, threw exception");
                throw; 
            }
            finally
            {
                if (gcHandleInput.IsAllocated)
                    gcHandleInput.Free();
                if (gcHandleOutput.IsAllocated)
                    gcHandleOutput.Free(); 
            }
        }

        /// <summary>
        /// outputSize is the output capacity on entry and the byte count returned on exit; it is
        /// set to 0 when the open fails. Share mode 0 makes the open fail while any other handle to
        /// the device is held.
        /// </summary>
        public static bool SendIoctl(int ioctlCode, IntPtr inputBuffer, int inputSize, ref IntPtr outputBuff, ref int outputSize)
        {
            try
            {
                //--------------------------------------------------------------------------
                // Open the device for synchronous access.
                // The IEVP reserves exclusive access to the device.
                //--------------------------------------------------------------------------
                SafeFileHandle hDevice = DLLImports.CreateFile(Constant.DeviceName,
                                                               DLLImports.GENERIC_READ | DLLImports.GENERIC_WRITE,
                                                               0,
                                                               (IntPtr)0,
                                                               DLLImports.OPEN_EXISTING,
                                                               DLLImports.FILE_ATTRIBUTE_NORMAL,
                                                               (IntPtr)0);
                
                // Ensure the driver opened ok or not.
                if (hDevice.DangerousGetHandle() == (IntPtr)0 || (int)hDevice.DangerousGetHandle() < 0)
                {
                    int error = Marshal.GetLastWin32Error();
                    m_logger.Error("Error Opening device", error); 
                    outputSize = 0;
                    return false;
                }
                m_logger.Debug(hDevice.DangerousGetHandle().ToString()); 
                // Make a synchronous request to the device ,the call will block till its finished 
                bool fSuccess = DLLImports.DeviceIoControl(hDevice, ioctlCode, inputBuffer, inputSize, outputBuff, outputSize,
                                                           ref outputSize, IntPtr.Zero);
                // Closing after every request lets the next exclusive open succeed.
                hDevice.Close();

                return fSuccess;
            }
            catch (Exception e)
            {
                m_logger.Error(e.Message); 
                throw; 
            }
        }

        /// <summary>
        /// creates the control code for the driver from deviceType, function number ,method &access
        /// follows the Microsoft convention for ioctl codes
        /// </summary>
        /// <param name="deviceType">device type</param>
        /// <param name="function">function no</param>
        /// <param name="method">method</param>
        /// <param name="access">access</param>
        /// <returns>int as ioctl code</returns>
        public static int GetIoctlCode(int deviceType, int function, int method, int access)
        {
            // Bit layout: device type from bit 16, access in bits 14-15, function in bits 2-13,
            // method in bits 0-1. Nothing is masked, so an oversized field spills into its
            // neighbour. Example: type 0x22, access 0, function 0x800, method 0 gives 0x220000 |
            // 0x2000 = 0x222000.
            return (deviceType << 16) | (access << 14) | (function << 2) | method;
        }
    }
}
