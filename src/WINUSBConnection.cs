// ReSharper disable SuspiciousTypeConversion.Global
// ReSharper disable InvertIf

using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Threading;
using RALMEDEX.DASLib.Connection.USBFramework;
using RALMEDEX.Utilities.Logging;
using System.Windows.Forms;

namespace RALMEDEX.DASLib.Connection
{
    /// <summary>
    /// Adapts a WinUSB device to the socket-style IConnection interface. Each Begin method only
    /// checks its arguments and queues the caller's callback on the thread pool. The USB work
    /// itself runs synchronously inside the matching End method, which the callback is expected to
    /// call. So a caller should call Create, then BeginConnect, and make its callback call
    /// EndConnect before any send or receive.
    /// </summary>
    public class WINUSBConnection : IConnection, IDisposable
    {
        /// <summary>
        /// Device management helper created in the constructor; it is only used here when
        /// Dispose(true) releases it.
        /// </summary>
        private readonly RALMEDEX.DASLib.Connection.USBFramework.DeviceManagement wusbDeviceManagement;
        /// <summary>
        /// The open device. It is non-null from the moment EndConnect creates it until
        /// DisposeSliceDev releases it, and BeginConnect and EndConnect refuse to connect while it
        /// is set.
        /// </summary>
        private WinUsbDevice SLICEDev;
        /// <summary>
        /// Device path stored by Create and exposed as ConnectString. EndConnect refuses to connect
        /// while it is null or empty.
        /// </summary>
        private string SLICEDevicePathname;
        private bool _Connected;
        /// <summary>
        /// Marked volatile so a value set by the finalizer or another thread is seen without
        /// caching.
        /// </summary>
        protected volatile bool disposed;
        /// <summary>
        /// 0 until the first Dispose call swaps it to 1 atomically, which lets only one caller run
        /// the cleanup.
        /// </summary>
        protected int m_nDisposing;
        /// <summary>
        /// A named Windows mutex is shared by every process in the session that opens the same
        /// name. It therefore serializes device creation and release across all instances of this
        /// class, not just this one.
        /// </summary>
        private readonly Mutex _usbConnectionMutex = new Mutex(false, "USBConnection");

        /// <summary>
        /// Always returns an empty string; the device path is available through ConnectString
        /// instead.
        /// </summary>
        public string GetConnectionData()
        {
            return ("");
        }

        public event EventHandler OnDisconnected;

        /// <summary>
        /// No transfer statistics are kept, so both rate getters always return 0.
        /// </summary>
        public double GetCurrentUploadRate()
        {
            return 0;
        }

        public double GetCurrentDownloadRate()
        {
            return 0;
        }

        public bool Connected
        {
            get { return _Connected; }
            private set { _Connected = value; }
        }

        public string ConnectString
        {
            get
            {
                return SLICEDevicePathname;
            }
        }

        public SocketFlags Flags { get; set; }

        /// <summary>
        /// Starts unconnected with an empty path, so Create must supply the path before EndConnect
        /// can succeed.
        /// </summary>
        public WINUSBConnection()
        {
            disposed = false;
            SLICEDevicePathname = string.Empty;
            Connected = false;
            wusbDeviceManagement = new DeviceManagement();
            SLICEDev = null;
        }

        /// <summary>
        /// Runs only when Dispose was never called, because Dispose suppresses finalization. With
        /// false, only the flags are set and the device objects are left alone. The log call is
        /// wrapped so that an exception cannot escape the finalizer thread.
        /// </summary>
        ~WINUSBConnection()
        {
            Dispose(false);
            try
            {
                APILogger.Log("failed to dispose WINUSBConnection - finalizer is disposing now.");
            }
            catch
            {
            }
        }

        #region Implementation of IDisposable
        /// <summary>
        /// Closes connection and release resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Implementation of IDisposable
        /// <summary>
        /// Closes connection and release resources
        /// </summary>
        /// <param name="disposing">True when called from Dispose, false when called from the finalizer.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Interlocked.Exchange writes 1 and returns the old value. If two threads call Dispose
            // at once, one sees 0 and proceeds, and the other sees 1 and returns at once.
            if (Interlocked.Exchange(ref m_nDisposing, 1) != 0)
                return;
            if (disposed)
                return;
            // Only an explicit Dispose touches the device objects; the finalizer path skips them
            // because they may already be finalized.
            if (disposing)
            {
                // Failures while releasing are swallowed so that Dispose never throws and the
                // flags below are still set.
                try
                {
                    if(wusbDeviceManagement != null)
                        wusbDeviceManagement.Dispose();
                    DisposeSliceDev();
                }
                catch
                {
                    // ignored
                }
            }
            Connected = false;
            disposed = true;
        }

        #endregion

        /// <summary>
        /// Only records the device path; nothing is opened until EndConnect.
        /// </summary>
        public void Create(string ConnectString)
        {
            SLICEDevicePathname = ConnectString;
        }

        /// <summary>
        /// Clears Connected at once, so further sends and receives are rejected even before the
        /// callback runs. The device itself is released later, in EndDisconnect.
        /// </summary>
        public IAsyncResult BeginDisconnect(bool reuseSocket, AsyncCallback cb, object state)
        {
            if (SLICEDev == null)
                throw new NotConnectedException("WINUSBConnection is null");
            if (cb == null)
                throw new ArgumentException("WINUSBConnection.BeginDisconnect: callback is null");

            Connected = false;

            var asyncResult = new WINUSBRecAsyncResult(state);
            // QueueUserWorkItem returns false when the work item cannot be queued, and the call
            // then fails instead of returning a result whose callback never runs.
            if (!ThreadPool.QueueUserWorkItem(NetCallbackFix, new AUSBRecFix(cb, asyncResult)))
                throw new Exception(RALMEDEX.DASLib.DASResource.Strings.WINUSBConnection_BeginDisconnect_Err1);
            return asyncResult;
        }

        /// <summary>
        /// Releases the device and signals the wait handle. Because DisposeSliceDev sets SLICEDev
        /// to null, a second EndDisconnect throws NotConnectedException.
        /// </summary>
        public void EndDisconnect(IAsyncResult asyncResult)
        {
            if (SLICEDev == null)
                throw new NotConnectedException("WINUSBConnection is null");
            var res = asyncResult as WINUSBRecAsyncResult;
            if (!(asyncResult is WINUSBRecAsyncResult))
                throw new ArgumentException("WINUSBConnection.EndDisconnect: argument is not a WINUSBRecAsyncResult");

            DisposeSliceDev();
            ((ManualResetEvent)res.AsyncWaitHandle).Set();
        }

        /// <summary>
        /// Shared release path for disconnect, dispose and failed connects. The null check makes
        /// repeated calls harmless.
        /// </summary>
        private void DisposeSliceDev()
        {
            // After one second the device is released even if the mutex was not acquired.
            bool ownsMutex = _usbConnectionMutex.WaitOne(1000);
            try
            {
                if (SLICEDev != null)
                {
                    SLICEDev.Dispose();
                    SLICEDev = null;
                }
            }
            catch (Exception e)
            {
                APILogger.Log("could not release USB handle ", e);
            }
            finally
            {
                // When acquired, the mutex is released on every path through the try, including
                // when Dispose itself throws.
                if (ownsMutex)
                    _usbConnectionMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// This connection only acts as a client: accept, listen and bind all throw
        /// NotSupportedException.
        /// </summary>
        public IAsyncResult BeginAccept(AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        public IConnection EndAccept(IAsyncResult asyncResult)
        {
            throw new NotSupportedException();
        }

        public void Listen(int backlog)
        {
            throw new NotSupportedException();
        }

        public void Bind(int port)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Opens nothing itself. The device is created and opened in EndConnect, which the queued
        /// callback must call.
        /// </summary>
        public IAsyncResult BeginConnect(AsyncCallback cb, object state)
        {
            // A second connect is refused while a device object exists.
            if (SLICEDev != null || Connected)
                throw new NotConnectedException("WINUSBConnection.BeginConnect: already connected");
            if (cb == null)
                throw new ArgumentException("WINUSBConnection.BeginConnect: callback is null");

            var asyncResult = new WINUSBRecAsyncResult(state);
            if (!ThreadPool.QueueUserWorkItem(NetCallbackFix, new AUSBRecFix(cb, asyncResult)))
                throw new Exception(RALMEDEX.DASLib.DASResource.Strings.WINUSBConnection_BeginConnect_Err1);
            return asyncResult;
        }

        /// <summary>
        /// Runs on a thread-pool thread and invokes the caller's callback, so exceptions thrown by
        /// End methods called from it land here. Catching them keeps an unhandled exception from
        /// ending the process. MessageBox.Show is modal and blocks this pool thread until the box
        /// is closed, after which the response is logged.
        /// </summary>
        private void NetCallbackFix(object obj)
        {
            try
            {
                // Every queued item comes from a Begin method of this class, so obj is an
                // AUSBRecFix.
                var ausbRecFix = obj as AUSBRecFix;
                ausbRecFix.cb(ausbRecFix.res);
            }
            catch (Exception ee)
            {
                var response = MessageBox.Show(RALMEDEX.DASLib.DASResource.Strings.Communication_WinUSBConnectionCallbackFailed + ee.Message);
                APILogger.Log("MessageBox", RALMEDEX.DASLib.DASResource.Strings.Communication_WinUSBConnectionCallbackFailed, ee, response);
            }
        }

        /// <summary>
        /// Bundles the callback and its result into one object, because QueueUserWorkItem passes
        /// only a single state argument.
        /// </summary>
        private class AUSBRecFix
        {
            public AsyncCallback cb { get; set; }
            public WINUSBRecAsyncResult res { get; set; }

            public AUSBRecFix(AsyncCallback _cb, WINUSBRecAsyncResult _res)
            {
                cb = _cb;
                res = _res;
            }
        }

        /// <summary>
        /// The named mutex is waited on without a timeout and held only while the state is checked
        /// and the device object is created. Opening the handle and initializing the device happen
        /// after it is released. Connected becomes true only on full success; every failure path
        /// releases the device, signals the wait handle and throws.
        /// </summary>
        public void EndConnect(IAsyncResult ar)
        {
            _usbConnectionMutex.WaitOne();
            WINUSBRecAsyncResult res = ar as WINUSBRecAsyncResult;
            try
            {
                // Checked again under the mutex, since two queued connect callbacks can both pass
                // the check in BeginConnect.
                if (SLICEDev != null || Connected)
                    throw new NotConnectedException("WINUSBConnection.EndConnect: already connected");
                if (res == null)
                    throw new ArgumentException("WINUSBConnection.EndConnect: argument is not a WINUSBRecAsyncResult");
                if (string.IsNullOrEmpty(ConnectString))
                    throw new ArgumentException("WINUSBConnection.EndConnect: ConnectString is invalid");
                SLICEDev = new WinUsbDevice();
            }
            catch (Exception e)
            {
                APILogger.Log("exception in connecting USB", e);
                // The exception is logged and rethrown; the finally block still releases the mutex
                // first.
                throw e;
            }
            finally
            {
                _usbConnectionMutex.ReleaseMutex();    
            }

            // Opens the path given to Create. On failure the half-made device object is released,
            // so a later connect is not refused as already connected.
            if (!SLICEDev.GetDeviceHandle(ConnectString))
            {
                Connected = false;
                DisposeSliceDev();
                ((ManualResetEvent)res.AsyncWaitHandle).Set();
                throw new NotConnectedException("WINUSBConnection.EndConnect: connect failed");
            }
            if (SLICEDev.InitializeDevice())
            {
                Connected = true;
            }
            else
            {
                // The error code is read right after InitializeDevice fails, before any other call
                // can overwrite it. As when no handle opens, the device object is released and
                // the wait handle is set.
                int lastError = DeviceManagementDeclarations.GetLastError();
                try
                {
                    // The message is built only for the log, and its failure is ignored so that
                    // the connect error below still reaches the caller.
                    var win32Exception = new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    APILogger.Log("WINUSBConnection.EndConnect: connect failed: ", win32Exception.Message);
                }
                catch
                {
                    // ignored
                }
                DisposeSliceDev();
                ((ManualResetEvent)res.AsyncWaitHandle).Set();
                throw new NotConnectedException("WINUSBConnection.EndConnect: connect failed (" + lastError + ")");
            }
            ((ManualResetEvent)res.AsyncWaitHandle).Set();
        }

        public IAsyncResult BeginSend(byte[] buffer, int offset, int size, AsyncCallback cb, object state)
        {
            if (!Connected || SLICEDev == null)
                throw new NotConnectedException("WINUSBConnection is not connected");

            // The range must lie inside the buffer. For example, with length 16, offset 4 and size
            // 12 passes (4+12=16), while size 13 is rejected. Size 0 is allowed.
            if (
                    (buffer == null
                    || buffer.Length == 0)
                || offset < 0 || size < 0
                || (offset + size) > buffer.Length
                || cb == null)
                throw new ArgumentException("WINUSBConnection.EndConnect: invalid parameters");

            // Only the buffer reference is stored here. The bytes are read in EndSend, so any
            // change the caller makes before then is what gets sent.
            var asyncResult = new WINUSBRecAsyncResult(state);
            asyncResult.buffer = buffer;
            asyncResult.offset = offset;
            asyncResult.size = size;

            if (!ThreadPool.QueueUserWorkItem(NetCallbackFix, new AUSBRecFix(cb, asyncResult)))
                throw new Exception(RALMEDEX.DASLib.DASResource.Strings.WINUSBConnection_BeginSend_Err1);
            return asyncResult;
        }

        /// <summary>
        /// Sends synchronously over either an interrupt or a bulk transfer, chosen by the device's
        /// UseHybridBulkIntMode. The send calls report only success or failure, so the requested
        /// size is returned as the count sent.
        /// </summary>
        public int EndSend(IAsyncResult ar)
        {
            if (!Connected || SLICEDev == null)
                throw new NotConnectedException("WINUSBConnection is not connected");

            var res = ar as WINUSBRecAsyncResult;
            if (res == null)
                throw new ArgumentException("WINUSBConnection.EndSend: argument is not a WINUSBRecAsyncResult");

            var sendArray = new byte[res.size];
            // Copies from res.offset of the caller's buffer. For example, offset 4 and size 10
            // sends buffer[4..13].
            System.Buffer.BlockCopy(res.buffer, res.offset, sendArray, 0, res.size);

            if (SLICEDev.myDevInfo.UseHybridBulkIntMode)
            {
                if (!SLICEDev.SendViaInterruptTransfer(ref sendArray, (uint)res.size))
                {
                    // A failed transfer clears Connected, so later Begin and End calls throw
                    // NotConnectedException. The wait handle is set before the exception so
                    // waiters are not left blocked.
                    Connected = false;
                    ((ManualResetEvent)res.AsyncWaitHandle).Set();
                    throw new Exception(RALMEDEX.DASLib.DASResource.Strings.WINUSBConnection_EndSend_Err1);
                }
            }
            else
            {
                if (!SLICEDev.SendViaBulkTransfer(ref sendArray, (uint)res.size))
                {
                    Connected = false;
                    ((ManualResetEvent)res.AsyncWaitHandle).Set();
                    throw new Exception(RALMEDEX.DASLib.DASResource.Strings.WINUSBConnection_EndSend_Err1);
                }
            }
            ((ManualResetEvent)res.AsyncWaitHandle).Set();
            return res.size;
        }

        /// <summary>
        /// Same checks as BeginSend. The buffer, offset and size are kept so that EndReceive can
        /// write into the caller's buffer.
        /// </summary>
        public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, AsyncCallback cb, object state)
        {
            if (!Connected || SLICEDev == null)
                throw new NotConnectedException("WINUSBConnection is not connected");

            if (
                (buffer == null
                || buffer.Length == 0)
                || offset < 0 || size < 0
                || (offset + size) > buffer.Length
                || cb == null)
                throw new ArgumentException("WINUSBConnection.EndConnect: invalid parameters");

            var asyncResult = new WINUSBRecAsyncResult(state);
            asyncResult.buffer = buffer;
            asyncResult.offset = offset;
            asyncResult.size = size;

            if (!ThreadPool.QueueUserWorkItem(NetCallbackFix, new AUSBRecFix(cb, asyncResult)))
                throw new Exception(RALMEDEX.DASLib.DASResource.Strings.WINUSBConnection_BeginReceive_Err1);
            return asyncResult;
        }

        /// <summary>
        /// Polls the bulk-in pipe until a read returns bytes or reports failure, sleeping 1 ms
        /// after each empty read. It blocks for as long as the device keeps returning zero bytes
        /// with success.
        /// </summary>
        public int EndReceive(IAsyncResult ar)
        {
            if (!Connected || SLICEDev == null)
                throw new NotConnectedException("WINUSBConnection is not connected");

            var res = ar as WINUSBRecAsyncResult;
            if (res == null)
                throw new ArgumentException("WINUSBConnection.EndReceive: argument is not a WINUSBRecAsyncResult");
            try
            {
                uint cbJustRead = 0;
                // A fresh array starting at index 0 holds the read, and its data is then copied to
                // the caller's offset.
                var tempBuffer = new byte[res.size];
                bool wrCompletionStatus = true;
                while (wrCompletionStatus && cbJustRead == 0)
                {
                    SLICEDev.ReadViaBulkTransfer(SLICEDev.myDevInfo.bulkInPipe, (uint)res.size,
                       ref tempBuffer, ref cbJustRead, ref wrCompletionStatus);
                    if (cbJustRead == 0)
                        Thread.Sleep(1);
                }
                if (wrCompletionStatus)
                {
                    // Writes into res.buffer from the offset given to BeginReceive. cbJustRead is
                    // at most res.size, so it fits in the caller's buffer.
                    System.Buffer.BlockCopy(tempBuffer, 0, res.buffer, res.offset, (int)cbJustRead);
                    // Returns the bytes actually read, not the bytes asked for. For example,
                    // asking for 64 and getting 20 returns 20.
                    res.size = (int)cbJustRead;
                    ((ManualResetEvent)res.AsyncWaitHandle).Set();
                    return res.size;
                }
                // A failed read ends the connection and returns 0 instead of throwing.
                Connected = false;
                ((ManualResetEvent)res.AsyncWaitHandle).Set();
                return 0;
            }
            catch (Exception ex)
            {
                // An exception also ends in a 0 return and Connected=false, and sets the wait handle.
                Connected = false;
                ((ManualResetEvent)res.AsyncWaitHandle).Set();
                APILogger.LogString("WINUSBConnection.EndReceive: Exception caught");
                APILogger.LogException(ex);
                return 0;
            }
        }

        /// <summary>
        /// Carries the Begin arguments to the End call and signals completion. The End methods cast
        /// AsyncWaitHandle to ManualResetEvent, so it must keep that type. It starts unsignaled and
        /// is set once by the End method.
        /// </summary>
        public class WINUSBRecAsyncResult : IAsyncResult
        {
            public object AsyncState { get; set; }
            public WaitHandle AsyncWaitHandle { get; set; }
            public bool CompletedSynchronously { get; set; }
            public bool IsCompleted { get; set; }

            public byte[] buffer { get; set; }
            public int offset { get; set; }
            /// <summary>
            /// For a receive, EndReceive overwrites this with the number of bytes actually read.
            /// </summary>
            public int size { get; set; }

            public WINUSBRecAsyncResult(object state)
            {
                AsyncState = state;
                AsyncWaitHandle = new ManualResetEvent(false);
                CompletedSynchronously = false;
                IsCompleted = false;

                buffer = null;
                offset = 0;
                size = 0;
            }
        }
    }
}
