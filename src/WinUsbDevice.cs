/*
 * Wraps a WinUSB interface on a device opened by path. GetDeviceHandle opens the file handle,
 * InitializeDevice binds WinUSB to it and records bulk and interrupt pipe IDs, and the send, read
 * and control-transfer methods then call WinUSB synchronously through the handles kept in
 * myDevInfo. Calls must follow that order, since every transfer passes myDevInfo.winUsbHandle,
 * which stays zero until InitializeDevice succeeds. Failures mostly come back as a false return
 * plus a log line built from the last Win32 error. Dispose, or the finalizer if Dispose was
 * skipped, frees the WinUSB handle and then the file handle.
 */
using System;
using RALMEDEX.DASLib.Connection.USBFramework;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.ComponentModel;
using System.Net.Sockets;
using System.Threading;
using RALMEDEX.Utilities.Logging;

namespace RALMEDEX.DASLib.Connection
{
    /// <summary>
    /// Holds native handles inside the myDevInfo struct field. The field is changed in place and
    /// passed by ref to native calls, so it must not be copied to a local before updating it.
    /// </summary>
    sealed class WinUsbDevice : IDisposable
    {
        /// <summary>
        /// Volatile so the finalizer thread sees a Dispose made on another thread; it is set before
        /// cleanup so a repeat call does nothing.
        /// </summary>
        private volatile bool m_bDisposed;

        /// <summary>
        /// A mutable struct: methods write its members directly on this field, and
        /// WinUsb_Initialize writes winUsbHandle through a ref into it.
        /// </summary>
        internal devInfo myDevInfo;

        private const long ERROR_GEN_FAILURE = 31;

        private const long ERROR_LOCK_VIOLATION = 33;

        private const long ERROR_INVALID_HANDLE = 6;

        private const long ERROR_IO_PENDING = 997;

        private const long ERROR_NOT_ENOUGH_MEMORY = 8;

        private const long ERROR_SEM_TIMEOUT = 121;

        /// <summary>
        /// SetLastError = true makes each native call save its Win32 error, which the failure logs
        /// below read with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_ControlTransfer(IntPtr InterfaceHandle, WINUSB_SETUP_PACKET SetupPacket, byte[] Buffer, uint BufferLength, ref uint LengthTransferred, IntPtr Overlapped);

        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_Free(IntPtr InterfaceHandle);

        /// <summary>
        /// Takes the open file handle and writes the new interface handle through the ref argument.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_Initialize(SafeFileHandle DeviceHandle, ref IntPtr InterfaceHandle);

        /// <summary>
        /// Passing ref buf[0] gives the native side the address of the first array element, so it
        /// can write up to BufferLength bytes there.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_QueryDeviceInformation(IntPtr InterfaceHandle, uint InformationType, ref uint BufferLength, ref byte Buffer);

        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_QueryInterfaceSettings(IntPtr InterfaceHandle, byte AlternateInterfaceNumber, ref USB_INTERFACE_DESCRIPTOR UsbAltInterfaceDescriptor);

        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_QueryPipe(IntPtr InterfaceHandle, byte AlternateInterfaceNumber, byte PipeIndex, ref WINUSB_PIPE_INFORMATION PipeInformation);

        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_ReadPipe(IntPtr InterfaceHandle, byte PipeID, byte[] Buffer, uint BufferLength, ref uint LengthTransferred, IntPtr Overlapped);

        /// <summary>
        /// Two bindings for one native entry point, one sending a one-byte value and one a
        /// four-byte uint; each SetPipePolicy overload pairs one of them with the matching
        /// ValueLength.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_SetPipePolicy(IntPtr InterfaceHandle, byte PipeID, uint PolicyType, uint ValueLength, ref byte Value);

        [DllImport("winusb.dll", SetLastError = true, EntryPoint = "WinUsb_SetPipePolicy")]
        internal static extern bool WinUsb_SetPipePolicy1(IntPtr InterfaceHandle, byte PipeID, uint PolicyType, uint ValueLength, ref uint Value);

        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_WritePipe(IntPtr InterfaceHandle, byte PipeID, byte[] Buffer, uint BufferLength, ref uint LengthTransferred, IntPtr Overlapped);

        /// <summary>
        /// Numbering starts at 1 and each member is one higher, so PIPE_TRANSFER_TIMEOUT is 3 and
        /// IGNORE_SHORT_PACKETS is 4 when passed as the policy type.
        /// </summary>
        internal enum POLICY_TYPE
        {
            SHORT_PACKET_TERMINATE = 0x01,
            AUTO_CLEAR_STALL,
            PIPE_TRANSFER_TIMEOUT,
            IGNORE_SHORT_PACKETS,
            ALLOW_PARTIAL_READS,
            AUTO_FLUSH,
            RAW_IO,
        }

        /// <summary>
        /// Values 0 to 3 in declaration order; InitializeDevice acts only on Bulk (2) and Interrupt
        /// (3) pipes reported by WinUsb_QueryPipe.
        /// </summary>
        internal enum USBD_PIPE_TYPE
        {
            UsbdPipeTypeControl,
            UsbdPipeTypeIsochronous,
            UsbdPipeTypeBulk,
            UsbdPipeTypeInterrupt
        }

        internal struct USB_CONFIGURATION_DESCRIPTOR
        {
            internal byte bLength;
            internal byte bDescriptorType;
            internal ushort wTotalLength;
            internal byte bNumInterfaces;
            internal byte bConfigurationValue;
            internal byte iConfiguration;
            internal byte bmAttributes;
            internal byte MaxPower;
        }

        internal enum USB_DEVICE_SPEED
        {
            UsbLowSpeed = 1,
            UsbFullSpeed = 2,
            UsbHighSpeed = 3
        }

        /// <summary>
        /// Filled by WinUsb_QueryInterfaceSettings; InitializeDevice uses only bNumEndpoints, to
        /// bound its pipe loop. Every field is a byte, so the sequential layout has no padding.
        /// </summary>
        internal struct USB_INTERFACE_DESCRIPTOR
        {
            internal byte bLength;
            internal byte bDescriptorType;
            internal byte bInterfaceNumber;
            internal byte bAlternateSetting;
            internal byte bNumEndpoints;
            internal byte bInterfaceClass;
            internal byte bInterfaceSubClass;
            internal byte bInterfaceProtocol;
            internal byte iInterface;
        }

        /// <summary>
        /// Filled by WinUsb_QueryPipe; PipeType is an int-backed enum and so occupies four bytes in
        /// the marshalled struct.
        /// </summary>
        internal struct WINUSB_PIPE_INFORMATION
        {
            internal WinUsbDevice.USBD_PIPE_TYPE PipeType;
            internal byte PipeId;
            internal ushort MaximumPacketSize;
            internal byte Interval;
        }

        /// <summary>
        /// Fields of 1+1+2+2+2 bytes with Pack = 1 give an 8-byte layout with no padding between
        /// them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct WINUSB_SETUP_PACKET
        {
            internal byte RequestType;
            internal byte Request;
            internal ushort Value;
            internal ushort Index;
            internal ushort Length;
        }

        /// <summary>
        /// Per-device state shared by all methods: the two handles plus the pipe IDs that
        /// InitializeDevice finds. A pipe ID stays 0 when no endpoint of that kind is present.
        /// </summary>
        internal struct devInfo
        {
            internal SafeFileHandle deviceHandle;

            internal IntPtr winUsbHandle;

            internal byte bulkInPipe;

            internal byte bulkOutPipe;

            internal byte interruptInPipe;

            internal byte interruptOutPipe;

            /// <summary>
            /// Holds the byte read by QueryDeviceSpeed; stays 0 until that call succeeds.
            /// </summary>
            internal uint devicespeed;

            /// <summary>
            /// Set by InitializeDevice only when an interrupt OUT endpoint is found.
            /// </summary>
            internal bool UseHybridBulkIntMode;
        }

        /// <summary>
        /// Used twice in QueryDeviceSpeed: as the information type requested and as the one-byte
        /// buffer length.
        /// </summary>
        internal const uint DEVICE_SPEED = 1u;

        internal const byte USB_ENDPOINT_DIRECTION_MASK = 0x80;

        /// <summary>
        /// Dispose never calls GC.SuppressFinalize, so this runs for every instance; the
        /// m_bDisposed check makes it do nothing after an explicit Dispose.
        /// </summary>
        ~WinUsbDevice()
        {
            // If this instance has been finalized because a user forgot to call
            // Dispose, log the error.
            if ( !m_bDisposed ) {
                // NOTE: Never allow an exception to escape the finalizer.
                // Doing so will tear down the process.
                try{
                    APILogger.Log("WinUSBDevice not disposed before finalizer.  Disposing now");
                } catch { }
                Dispose();
            }
        }

        public void Dispose() {
            // Allow multiple calls, but don't repeat work.
            if ( !m_bDisposed ) {
                m_bDisposed = true;
                CloseDeviceHandle();
            }
        }

        /// <summary>
        /// Frees the WinUSB handle before disposing the file handle it was initialized from. Each
        /// handle is zeroed or nulled after release so a later call skips it. Around WinUsb_Free
        /// only AccessViolationException is caught; any exception from disposing the file handle is
        /// swallowed.
        /// </summary>
        internal void CloseDeviceHandle()
        {
            try
            {
                if (myDevInfo.winUsbHandle != System.IntPtr.Zero)
                {
                    WinUsbDevice.WinUsb_Free(myDevInfo.winUsbHandle);
                    myDevInfo.winUsbHandle = System.IntPtr.Zero;
                }
            }
            catch (AccessViolationException)
            {
                // Do nothing.  What we are trying to do, is already done.
            }
            try
            {
                if (myDevInfo.deviceHandle != null && !myDevInfo.deviceHandle.IsInvalid)
                {
                    myDevInfo.deviceHandle.Dispose();
                    myDevInfo.deviceHandle = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Issues one control transfer that fills dataStage from the device, requesting
        /// dataStage.Length bytes with Value and Index 0. Only the native success flag is returned;
        /// the transferred count is dropped. Arrays over 65535 bytes make Convert.ToUInt16 throw
        /// OverflowException, which the catch rethrows.
        /// </summary>
        internal bool Do_Control_Read_Transfer(ref byte[] dataStage)
        {
            try
            {
                const byte CONTROL_READ_REQUEST_TYPE = 0xC1;
                const byte CONTROL_READ_REQUEST = 0x02;

                WinUsbDevice.WINUSB_SETUP_PACKET SetupPacket;
                SetupPacket.RequestType = CONTROL_READ_REQUEST_TYPE;
                SetupPacket.Request = CONTROL_READ_REQUEST;
                SetupPacket.Index = 0;
                SetupPacket.Length = System.Convert.ToUInt16(dataStage.Length);
                SetupPacket.Value = 0;

                bool success;
                uint lengthTransferred = 0; //Number of bytes actually transferred during the 
                // control read transfer. 

                success = WinUsbDevice.WinUsb_ControlTransfer
                    (myDevInfo.winUsbHandle, SetupPacket, dataStage, System.Convert.ToUInt16(dataStage.Length), ref lengthTransferred, System.IntPtr.Zero);

                return success;
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same layout as the control read but with the write request type and request 1, sending
        /// dataStage to the device; only the success flag is returned.
        /// </summary>
        internal bool Do_Control_Write_Transfer(byte[] dataStage)
        {
            try
            {
                WinUsbDevice.WINUSB_SETUP_PACKET SetupPacket;
                SetupPacket.RequestType = 0x41;
                SetupPacket.Request = 1;
                SetupPacket.Index = 0;
                SetupPacket.Length = System.Convert.ToUInt16(dataStage.Length);
                SetupPacket.Value = 0;
                bool success;
                uint LengthTransferred = 0;
                success = WinUsbDevice.WinUsb_ControlTransfer(myDevInfo.winUsbHandle, SetupPacket, dataStage, System.Convert.ToUInt16(dataStage.Length), ref LengthTransferred, System.IntPtr.Zero);
                return success;
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Opens the device path for shared read and write with the overlapped flag, storing the
        /// handle in myDevInfo. Returns true on a valid handle; on failure it logs the Win32 error,
        /// clears the handle and returns false.
        /// </summary>
        internal bool GetDeviceHandle(string devicePathName)
        {
            try
            {
                FileIO.SECURITY_ATTRIBUTES mySec = new FileIO.SECURITY_ATTRIBUTES();
                mySec.lpSecurityDescriptor = System.IntPtr.Zero;
                // A value of 1 makes the handle inheritable by child processes.
                mySec.bInheritHandle = System.Convert.ToInt32(true);
                // nLength must carry the struct's own size, which Marshal.SizeOf supplies.
                mySec.nLength = Marshal.SizeOf(mySec);

                // Generically, you want:
                // GENERIC_READ | GENERIC_WRITE
                const uint GenericRead = 0x80000000;
                const uint GenericWrite = 0x40000000;
                const int FileShareRead = 1;
                const int FileShareWrite = 2;
                const int OpenExisting = 3;
                const int FileFlagOverlapped = 0x40000000;
                const int FileAttributeNormal = 0x80;

                // Checks that any previous handle was closed before this call replaces it;
                // Trace.Assert reports the failure but does not throw.
                System.Diagnostics.Trace.Assert(myDevInfo.deviceHandle == null || myDevInfo.deviceHandle.IsClosed);

                myDevInfo.deviceHandle = FileIO.CreateFile(devicePathName, GenericRead | GenericWrite,
                    FileShareRead | FileShareWrite,
                    ref mySec, OpenExisting, FileFlagOverlapped | FileAttributeNormal, 0);

                if (!myDevInfo.deviceHandle.IsInvalid)
                {
                    return true;
                }
                else
                {
                    FileIODeclarations.GetLastError();
                    try
                    {
                        Win32Exception e = new Win32Exception(Marshal.GetLastWin32Error());
                        APILogger.Log("GetDeviceHandle(", devicePathName, ") - error - " + e.Message);
                    }
                    catch { };
                    // The invalid handle is closed and cleared, so the device can be opened again.
                    myDevInfo.deviceHandle.Dispose();
                    myDevInfo.deviceHandle = null;
                    return false;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Binds WinUSB to the open file handle, reads alternate setting 0 of the interface and
        /// walks its endpoints by index. Each endpoint is sorted by type and direction into one of
        /// four pipe slots, with short-packet ignoring turned off and the transfer timeout set to
        /// 0. Only the results of WinUsb_Initialize and the interface query decide the return
        /// value.
        /// </summary>
        internal bool InitializeDevice()
        {
            try
            {
                USB_INTERFACE_DESCRIPTOR ifaceDescriptor = new USB_INTERFACE_DESCRIPTOR();
                ifaceDescriptor.bLength = 0;
                ifaceDescriptor.bDescriptorType = 0;
                ifaceDescriptor.bInterfaceNumber = 0;
                ifaceDescriptor.bAlternateSetting = 0;
                ifaceDescriptor.bNumEndpoints = 0;
                ifaceDescriptor.bInterfaceClass = 0;
                ifaceDescriptor.bInterfaceSubClass = 0;
                ifaceDescriptor.bInterfaceProtocol = 0;
                ifaceDescriptor.iInterface = 0;

                WinUsbDevice.WINUSB_PIPE_INFORMATION pipeInfo;
                pipeInfo.PipeType = WinUsbDevice.USBD_PIPE_TYPE.UsbdPipeTypeControl;
                pipeInfo.PipeId = 0;
                pipeInfo.MaximumPacketSize = 0;
                pipeInfo.Interval = 0;

                // Reset before the scan so a device without an interrupt OUT pipe reports false.
                myDevInfo.UseHybridBulkIntMode = false;

                bool result = WinUsbDevice.WinUsb_Initialize(myDevInfo.deviceHandle, ref myDevInfo.winUsbHandle);
                // The interface query runs only after a successful initialize, since it needs the
                // interface handle that call writes.
                if (result) result = WinUsbDevice.WinUsb_QueryInterfaceSettings(myDevInfo.winUsbHandle, 0, ref ifaceDescriptor);

                if (result)
                {
                    // no delay on reads or writes
                    uint NO_REST_TIME = 0;

                    // With bNumEndpoints 0 the bound is -1 and the body never runs. If two
                    // endpoints share a type and direction, the later index overwrites the earlier
                    // pipe ID.
                    for (int i = 0; i <= ifaceDescriptor.bNumEndpoints - 1; i++)
                    {
                        WinUsbDevice.WinUsb_QueryPipe(myDevInfo.winUsbHandle, 0, System.Convert.ToByte(i), ref pipeInfo);
                        if ((pipeInfo.PipeType == WinUsbDevice.USBD_PIPE_TYPE.UsbdPipeTypeBulk) && (UsbEndpointDirectionIn(pipeInfo.PipeId)))
                        {
                            myDevInfo.bulkInPipe = pipeInfo.PipeId;
                            // Convert.ToByte(false) is 0, so the byte overload sends a one-byte 0
                            // that turns IGNORE_SHORT_PACKETS off.
                            SetPipePolicy(myDevInfo.bulkInPipe, System.Convert.ToUInt32(WinUsbDevice.POLICY_TYPE.IGNORE_SHORT_PACKETS), System.Convert.ToByte(false));
                            // NO_REST_TIME is a uint, so the four-byte overload is chosen; WinUSB
                            // treats a PIPE_TRANSFER_TIMEOUT of 0 as no timeout, so transfers on
                            // this pipe wait until they complete.
                            SetPipePolicy(myDevInfo.bulkInPipe, System.Convert.ToUInt32(WinUsbDevice.POLICY_TYPE.PIPE_TRANSFER_TIMEOUT), NO_REST_TIME);
                        }
                        else if ((pipeInfo.PipeType == WinUsbDevice.USBD_PIPE_TYPE.UsbdPipeTypeBulk) && (UsbEndpointDirectionOut(pipeInfo.PipeId)))
                        {
                            myDevInfo.bulkOutPipe = pipeInfo.PipeId;
                            SetPipePolicy(myDevInfo.bulkOutPipe, System.Convert.ToUInt32(WinUsbDevice.POLICY_TYPE.IGNORE_SHORT_PACKETS), System.Convert.ToByte(false));
                            SetPipePolicy(myDevInfo.bulkOutPipe, System.Convert.ToUInt32(WinUsbDevice.POLICY_TYPE.PIPE_TRANSFER_TIMEOUT), NO_REST_TIME);
                        }
                        else if ((pipeInfo.PipeType == WinUsbDevice.USBD_PIPE_TYPE.UsbdPipeTypeInterrupt) && (UsbEndpointDirectionIn(pipeInfo.PipeId)))
                        {
                            myDevInfo.interruptInPipe = pipeInfo.PipeId;
                            SetPipePolicy(myDevInfo.interruptInPipe, System.Convert.ToUInt32(WinUsbDevice.POLICY_TYPE.IGNORE_SHORT_PACKETS), System.Convert.ToByte(false));
                            SetPipePolicy(myDevInfo.interruptInPipe, System.Convert.ToUInt32(WinUsbDevice.POLICY_TYPE.PIPE_TRANSFER_TIMEOUT), NO_REST_TIME);
                        }
                        else if ((pipeInfo.PipeType == WinUsbDevice.USBD_PIPE_TYPE.UsbdPipeTypeInterrupt) && (UsbEndpointDirectionOut(pipeInfo.PipeId)))
                        {
                            myDevInfo.interruptOutPipe = pipeInfo.PipeId;
                            SetPipePolicy(myDevInfo.interruptOutPipe, System.Convert.ToUInt32(WinUsbDevice.POLICY_TYPE.IGNORE_SHORT_PACKETS), System.Convert.ToByte(false));
                            SetPipePolicy(myDevInfo.interruptOutPipe, System.Convert.ToUInt32(WinUsbDevice.POLICY_TYPE.PIPE_TRANSFER_TIMEOUT), NO_REST_TIME);

                            // Only an interrupt OUT endpoint sets hybrid mode; an interrupt IN
                            // endpoint alone does not.
                            myDevInfo.UseHybridBulkIntMode = true;
                        }
                    }
                }
                else
                {
                    result = false;
                }
                return result;
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Compares the reported OS version with 5.1: a version of 6.1 returns true and 5.0 returns
        /// false.
        /// </summary>
        internal bool IsWindowsXpOrLater()
        {
            try
            {
                // Get OS version information.
                System.OperatingSystem OSInfo = System.Environment.OSVersion;
                // Windows XP is version 5.1.
                Version WindowsXP = new Version(5, 1);
                if (OSInfo.Version >= WindowsXP)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Asks WinUSB for one byte of information of type DEVICE_SPEED into buf[0]. devicespeed
        /// changes only on success, so a failure keeps the previous value.
        /// </summary>
        internal bool QueryDeviceSpeed()
        {
            uint buflen = DEVICE_SPEED;
            byte[] buf = new byte[1];

            bool result = WinUsbDevice.WinUsb_QueryDeviceInformation(myDevInfo.winUsbHandle, DEVICE_SPEED, ref buflen, ref buf[0]);

            if (result)
            {
                myDevInfo.devicespeed = buf[0];
            }
            return result;
        }

        /// <summary>
        /// Synchronous read of up to bytesToRead bytes from the given pipe into buffer, reporting
        /// through the ref parameters. bytesRead is set even on failure, to whatever count the
        /// native call left. An exception from the native call is logged with the last Win32 error
        /// and thrown again.
        /// </summary>
        internal void ReadViaBulkTransfer(byte pipeID, uint bytesToRead, ref byte[] buffer, ref uint bytesRead, ref bool success)
        {
            try
            {
                uint numberOfBytesRead = 0;

                success = WinUsbDevice.WinUsb_ReadPipe(myDevInfo.winUsbHandle, pipeID, buffer, bytesToRead, ref numberOfBytesRead, System.IntPtr.Zero);

                if (!success)
                {
                    try
                    {
                        Win32Exception e = new Win32Exception(Marshal.GetLastWin32Error());
                        APILogger.Log("ReadViaBulkTransfer failed " + e.Message);
                    }
                    catch { };
                }
                bytesRead = numberOfBytesRead;
            }
            catch (Exception ex)
            {
                // Some unbelievable error
                try
                {
                    Win32Exception e = new Win32Exception(Marshal.GetLastWin32Error());
                    APILogger.Log("ReadViaBulkTranser - error " + ex.Message + " - " + e.Message);
                }
                catch{};
                throw ex;
            }
        }

        /// <summary>
        /// Same as the bulk read, except that bytesRead goes straight to the native call by ref and
        /// the logging in the catch is not wrapped in its own try.
        /// </summary>
        internal void ReadViaInterruptTransfer(byte pipeID, uint bytesToRead, ref byte[] buffer, ref uint bytesRead, ref bool success)
        {
            try
            {
                success = WinUsbDevice.WinUsb_ReadPipe(myDevInfo.winUsbHandle, pipeID, buffer, bytesToRead, ref bytesRead, System.IntPtr.Zero);

                if (!success)
                {
                    try
                    {
                        Win32Exception e = new Win32Exception(Marshal.GetLastWin32Error());
                        APILogger.Log("ReadViaInterruptTransfer failed, " + e.Message);
                    }
                    catch{};
                }
            }
            catch (Exception ex)
            {
                Win32Exception e = new Win32Exception(Marshal.GetLastWin32Error());
                APILogger.Log("ReadViaInterruptTransfer failed, " + ex.Message + " - " + e.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Writes bytesToWrite bytes from buffer to the bulk OUT pipe after a fixed 5 ms pause, so
        /// 100 back-to-back sends spend at least 500 ms sleeping. Returns only the native success
        /// flag; bytesWritten is not checked.
        /// </summary>
        internal bool SendViaBulkTransfer(ref byte[] buffer, uint bytesToWrite)
        {
            // Empty variable
            uint bytesWritten = 0;

            try
            {
                // Add a delay to slow down the transfers, and avoid USB overload
                Thread.Sleep(5);

                bool success = WinUsbDevice.WinUsb_WritePipe(myDevInfo.winUsbHandle, myDevInfo.bulkOutPipe, buffer, bytesToWrite, ref bytesWritten, System.IntPtr.Zero);
                if (!success)
                {
                    try
                    {
                        Win32Exception e = new Win32Exception(Marshal.GetLastWin32Error());
                        // BitConverter.ToString renders the bytes as dash-separated hex pairs, for
                        // example { 0x01, 0xAB } becomes 01-AB; if bytesToWrite exceeds the array
                        // length it throws, and the empty catch drops the log line.
                        APILogger.Log("WritePipe failed, buffer[" + BitConverter.ToString(buffer, 0, System.Convert.ToInt32(bytesToWrite)) + "], bytes: " + bytesToWrite + ", " + e.Message);
                    }
                    catch { }
                }
                return success;
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same as the bulk send but on interruptOutPipe and without the pause; that pipe ID stays
        /// 0 unless InitializeDevice found an interrupt OUT endpoint.
        /// </summary>
        internal bool SendViaInterruptTransfer(ref byte[] buffer, uint bytesToWrite)
        {
            // Empty variable
            uint bytesWritten = 0;

            try
            {
                bool success = WinUsbDevice.WinUsb_WritePipe(myDevInfo.winUsbHandle, myDevInfo.interruptOutPipe, buffer, bytesToWrite, ref bytesWritten, System.IntPtr.Zero);
                if (!success)
                {
                    try
                    {
                        Win32Exception e = new Win32Exception(Marshal.GetLastWin32Error());
                        APILogger.Log("SendViaInterruptTransfer failed - bytes[" + BitConverter.ToString(buffer, 0, Convert.ToInt32(bytesToWrite)) + "] - " + e.Message);
                    }
                    catch { }
                }
                return success;
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sends a one-byte policy value with ValueLength 1. The uint overload below sends four
        /// bytes with ValueLength 4; the compiler picks between them by the value's static type, so
        /// a value has to be typed as byte or uint to reach the intended one.
        /// </summary>
        private bool SetPipePolicy(byte pipeId, uint policyType, byte value)
        {
            try
            {
                return WinUsbDevice.WinUsb_SetPipePolicy(myDevInfo.winUsbHandle, pipeId, policyType, 1, ref value);
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        private bool SetPipePolicy(byte pipeId, uint policyType, uint value)
        {
            try
            {
                return WinUsbDevice.WinUsb_SetPipePolicy1(myDevInfo.winUsbHandle, pipeId, policyType, 4, ref value);
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Only bit 7 of the address is tested: 0x81 &amp; 0x80 is 0x80, so true; 0x02 &amp; 0x80
        /// is 0, so false.
        /// </summary>
        private bool UsbEndpointDirectionIn(int addr)
        {
            try
            {
                if (((addr & USB_ENDPOINT_DIRECTION_MASK) == USB_ENDPOINT_DIRECTION_MASK))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The exact complement of UsbEndpointDirectionIn for any address, for example 0x02 gives
        /// true and 0x81 gives false.
        /// </summary>
        private bool UsbEndpointDirectionOut(int addr)
        {
            try
            {
                if (((addr & USB_ENDPOINT_DIRECTION_MASK) == 0x0))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (System.Exception)
            {
                throw;
            }
        }
    }
}
