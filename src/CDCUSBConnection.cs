/*
 * Adapts a USB device that shows up as a serial COM port to the socket-style IConnection
 * interface. Create matches the connect string against device instance names cached from one fixed
 * vendor/product registry key, and reads that instance's PortName. EndConnect then opens that port
 * at 9600 baud, 8 data bits, one stop bit and the default parity. Each Begin method only packs its
 * arguments into a UsbRecAsyncResult and queues the caller's callback on the thread pool. The real
 * work runs synchronously in the matching End method, which that callback is expected to call and
 * which sets the result's wait handle when it finishes.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections;
using System.Diagnostics;
using System.IO.Ports;
using System.Windows.Forms;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.Utilities.Logging;
#endregion

namespace RALMEDEX.DASLib.Connection
{
    #region UsbRecAsyncResult
    /// <summary>
    /// Settable IAsyncResult that also carries the buffer window of a pending send or receive;
    /// Begin methods fill it and End methods read the window back and set its wait handle.
    /// </summary>
    public class UsbRecAsyncResult : IAsyncResult
    {
        #region Implementation of IAsyncResult
        public object AsyncState { get; set; }

        public System.Threading.WaitHandle AsyncWaitHandle { get; set; }

        public bool CompletedSynchronously { get; set; }

        public bool IsCompleted { get; set; }
        #endregion
        /// <summary>
        /// Null and zero for connect and disconnect; for send and receive these hold the caller's
        /// array, start index and length unchanged until the End call.
        /// </summary>
        public byte[] buffer { get; set; }

        public int offset { get; set; }

        public int size { get; set; }
    }

    #endregion UsbRecAsyncResult

    public class CDCUSBConnection : IConnection, IDisposable
    {
        /// <summary>
        /// Pairs the caller's callback with its result so both fit through the single object
        /// argument that ThreadPool.QueueUserWorkItem passes to NetCallbackFix.
        /// </summary>
        private class AUSBRecFix
        {
            public System.AsyncCallback cb;
            public UsbRecAsyncResult res;

            public AUSBRecFix(System.AsyncCallback _cb, UsbRecAsyncResult _res)
            {
                this.cb = _cb;
                this.res = _res;
            }
        }

        // Microsoft says: Vendor IDs are 16-bit unsigned integer numbers in hexadecimal
        // format. The four-digit vendor ID is prefixed with "VID_". For example, a
        // vendor ID of 0x045E equals 1118 in the decimal system, and the VID_045E string.
        // (https://msdn.microsoft.com/en-us/library/windows/hardware/ff539128.aspx)
        public const int RALMEDEX_VENDOR_ID = 0x1CB9; // RALMEDEX
        /// <summary>
        /// Joined with the product ID string to form the registry key name that
        /// ReadOurNameRegistryKey opens.
        /// </summary>
        public const string RALMEDEX_VENDOR_ID_STR = "VID_1CB9";


        // Microsoft says: device product IDs are 16-bit unsigned integer numbers in the
        // range: 0x0000 to 0xFFFF. The four-digit product ID is hexadecimal and
        // always prefixed with "PID_".
        // (https://msdn.microsoft.com/en-us/library/windows/hardware/dn613948(v=vs.85).aspx)
        private const string RALMEDEX_TSR2_CDCUSB_PRODUCT_ID_STR = "PID_001A";

        /// <summary>
        /// Line settings applied to the port on every EndConnect; _parity is never assigned, so it
        /// keeps the default Parity value, None.
        /// </summary>
        private readonly int _baudRate = 9600;

        private readonly StopBits _stopBits = StopBits.One;
        private readonly int _dataBits = 8;
        private readonly Parity _parity;
        /// <summary>
        /// One SerialPort for the object's whole life; connect, send, receive, disconnect and
        /// Dispose all act on this instance.
        /// </summary>
        private readonly SerialPort _comPort = new SerialPort();

        public string PortName { get; set; }

        /// <summary>
        /// Set by Create to the full connect string and returned by ConnectString; null before
        /// Create runs.
        /// </summary>
        private string DevicePathname;

        protected bool _Connected = false;

        /// <summary>
        /// Volatile because NetCallbackFix reads _disposed on thread-pool threads; once it is set,
        /// queued callbacks are skipped.
        /// </summary>
        protected volatile bool _disposed = false;

        protected volatile bool _disposing = false;

        private DateTime _lastHeartbeat;

        /// <summary>
        /// Process-wide cache of device instance subkey names, filled on the first RegKeys access
        /// under _keyLock and never refreshed afterwards.
        /// </summary>
        static private List<string> _RegKeys = null;
        static private object _keyLock = new object();

        public string GetConnectionData() { return ""; }



        #region standard IConnection functions
        /// <summary>
        /// The nested call from ReadTSR2CDCUSBRegKeys back into this getter works because a C# lock
        /// is re-entrant on the same thread and _RegKeys is already non-null, so the inner get just
        /// returns the list. If the registry key is absent the list stays empty and is not read
        /// again.
        /// </summary>
        public static IList<string> RegKeys
        {
            get
            {
                lock (_keyLock)
                {
                    if (_RegKeys == null)
                    {
                        _RegKeys = new List<string>();
                        ReadTSR2CDCUSBRegKeys();
                    }
                }
                return _RegKeys;
            }
        }

        // USB\VID_1CB9&PID_001A
        internal static void ReadTSR2CDCUSBRegKeys()
        {
            // OpenSubKey gives null when the vendor/product key does not exist, and then the cache
            // stays empty.
            Microsoft.Win32.RegistryKey ourKey = ReadOurNameRegistryKey();
            if (ourKey == null)
            {
                return;
            }
            foreach (string subKeyName in ourKey.GetSubKeyNames())
            {
                // Each subkey name is one device instance under the vendor/product key; Create
                // later looks for its lowercase form inside the connect string.
                RegKeys.Add(subKeyName);
            }
        }

        //"SYSTEM\CurrentControlSet\Enum\USB\VID_1CB9&PID_001A"
        internal static Microsoft.Win32.RegistryKey ReadOurNameRegistryKey()
        {
            Microsoft.Win32.RegistryKey local = Microsoft.Win32.Registry.LocalMachine;
            string keyname = @"SYSTEM\CurrentControlSet\Enum\USB\" + RALMEDEX_VENDOR_ID_STR + "&" + RALMEDEX_TSR2_CDCUSB_PRODUCT_ID_STR;
            // OpenSubKey with only a name opens the key read-only and returns null if it is
            // missing.
            return local.OpenSubKey(keyname);
        }

        public event System.EventHandler OnDisconnected;

        public bool Connected
        {
            get { return _Connected; }
        }

        /// <summary>
        /// Returns the device path stored by Create, not the COM port name.
        /// </summary>
        public string ConnectString
        {
            get { return DevicePathname; }
        }

        public System.Net.Sockets.SocketFlags Flags { get; set; }

        public CDCUSBConnection()
        {
            _disposed = false;
            _disposing = false;
            _Connected = false;
        }

        ~CDCUSBConnection()
        {
            Dispose(false);
        }

        #region helpers
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A second call returns at once. The port is closed if open, and _disposing is true only
        /// while an explicit Dispose call is running.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                _disposing = true;
            }
            if (_comPort.IsOpen)
            {
                _comPort.Close();
                _Connected = false;
            }
            _disposed = true;
            _disposing = false;
        }
        #endregion helpers
        /// <summary>
        /// Both rate getters always return zero.
        /// </summary>
        public double GetCurrentUploadRate()
        {
            return 0.0;
        }

        public double GetCurrentDownloadRate()
        {
            return 0.0;
        }

        //Creates a usb connection
        public void Create(string ConnectString)
        {
            // Takes the first cached instance name whose lowercase form occurs in ConnectString.
            // String.Contains is case-sensitive, so a key named ABC12 matches only if
            // ConnectString contains abc12. If nothing matches, PortName keeps its previous value.
            foreach (string key in RegKeys)
            {
                if (ConnectString.Contains(key.ToLower()))
                {
                    // If the instance or Device Parameters subkey is missing, OpenSubKey returns
                    // null and the chained call throws NullReferenceException; a missing PortName
                    // value leaves PortName null.
                    PortName = (string)ReadOurNameRegistryKey().OpenSubKey(key).OpenSubKey("Device Parameters").GetValue("PortName");
                    break;
                }
            }

            DevicePathname = ConnectString;
        }

        #region Connect and related async methods

        /// <summary>
        /// Begins an async disconnect.
        /// </summary>
        /// <param name="cb"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public System.IAsyncResult BeginDisconnect(bool reuseSocket, System.AsyncCallback cb, object state)
        {
            // The ManualResetEvent starts unsignalled and only EndDisconnect sets it; reuseSocket
            // is not used.
            UsbRecAsyncResult res = new UsbRecAsyncResult();
            res.AsyncState = state;
            res.AsyncWaitHandle = new ManualResetEvent(false);
            res.CompletedSynchronously = false;
            res.IsCompleted = false;
            res.buffer = null;
            res.offset = 0;
            res.size = 0;
            // If the work item cannot be queued, the exception is thrown here and the callback
            // never runs.
            if (!ThreadPool.QueueUserWorkItem(new WaitCallback(this.NetCallbackFix),
                new AUSBRecFix(cb, res)))
            {
                throw new Exception(RALMEDEX.DASLib.DASResource.Strings.CDCUSBConnection_BeginDisconnect_Err1);
            }
            return res;
        }


        /// <summary>
        /// Ends and async disconnect.
        /// </summary>
        /// <param name="ar"></param>
        public void EndDisconnect(System.IAsyncResult ar)
        {
            // Closes the port, clears _Connected and disposes the SerialPort only when it is open;
            // the wait handle is set in either case. A result of another type makes res null, and
            // the Set line then throws.
            UsbRecAsyncResult res = ar as UsbRecAsyncResult;

            if (_comPort.IsOpen)
            {
                _comPort.Close();
                _Connected = false;
                _comPort.Dispose();
            }

            ((ManualResetEvent)res.AsyncWaitHandle).Set();
        }

        /// <summary>
        /// Begins an async accept connection on the socket.
        /// </summary>
        /// <param name="callback"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public IAsyncResult BeginAccept(AsyncCallback callback, object state)
        {
            // A serial port has no server side here, so every accept, listen and bind call throws
            // NotSupportedException.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Ends an async accept on a connection.
        /// </summary>
        /// <param name="asyncResult"></param>
        /// <returns></returns>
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
        /// Begins an async connect on the socket.
        /// </summary>
        /// <param name="cb"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public System.IAsyncResult BeginConnect(System.AsyncCallback cb, object state)
        {
            // Nothing is opened here; opening is deferred to EndConnect, which the queued callback
            // has to call.
            UsbRecAsyncResult res = new UsbRecAsyncResult();
            res.AsyncState = state;
            res.AsyncWaitHandle = new ManualResetEvent(false);
            res.CompletedSynchronously = false;
            res.IsCompleted = false;
            res.buffer = null;
            res.offset = 0;
            res.size = 0;
            if (!ThreadPool.QueueUserWorkItem(new WaitCallback(this.NetCallbackFix),
                new AUSBRecFix(cb, res)))
            {
                throw new Exception(RALMEDEX.DASLib.DASResource.Strings.CDCUSBConnection_BeginConnect_Err1);
            }
            return res;
        }

        /// <summary>
        /// Runs on a thread-pool thread and hands the result to the caller's callback. If the
        /// object was disposed before the work item ran, the callback is skipped and that result's
        /// wait handle is never set. Any exception from the callback, including one from an End
        /// method it calls, is caught and shown in a message box rather than left to escape a pool
        /// thread, where it would end the process.
        /// </summary>
        private void NetCallbackFix(object obj)
        {
            try
            {
                if (!this._disposed)
                {
                    AUSBRecFix rf = obj as AUSBRecFix;
                    rf.cb(rf.res);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("PcanUsbConnection.NetCallbackFix: Exception " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// End an async connect.
        /// </summary>
        /// <param name="ar"></param>
        public void EndConnect(System.IAsyncResult ar)
        {
            // Closing first is needed because SerialPort rejects a new PortName while the port is
            // open.
            UsbRecAsyncResult res = ar as UsbRecAsyncResult;
            if (_comPort.IsOpen)
            {
                _comPort.Close();
                _Connected = false;
            }

            _comPort.BaudRate = _baudRate;
            _comPort.DataBits = _dataBits;
            _comPort.StopBits = _stopBits;
            _comPort.Parity = _parity;

            // Any open failure, such as a null PortName or a port that is missing or in use, is
            // swallowed and shows only as Connected being false; the wait handle is still set.
            try
            {
                _comPort.PortName = PortName;
                _comPort.Open();
                _Connected = true;
            }
            catch (Exception)
            {
                _Connected = false;
            }
            ((ManualResetEvent)res.AsyncWaitHandle).Set();
        }

        #endregion

        #region send/recv and related async methods

        /// <summary>
        /// Begins an async send.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        /// <param name="cb"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public System.IAsyncResult BeginSend(byte[] buffer, int offset, int size, System.AsyncCallback cb, object state)
        {
            UsbRecAsyncResult res = new UsbRecAsyncResult();
            res.AsyncState = state;
            res.AsyncWaitHandle = new ManualResetEvent(false);
            res.CompletedSynchronously = false;
            res.IsCompleted = false;
            res.buffer = buffer;
            res.offset = offset;
            res.size = size;
            if (!ThreadPool.QueueUserWorkItem(new WaitCallback(this.NetCallbackFix),
                new AUSBRecFix(cb, res)))
            {
                throw new Exception(RALMEDEX.DASLib.DASResource.Strings.CDCUSBConnection_BeginSend_Err1);
            }
            return res;

        }

        /// <summary>
        /// End an async send.
        /// </summary>
        /// <param name="ar"></param>
        /// <returns></returns>
        public int EndSend(System.IAsyncResult ar)
        {
            UsbRecAsyncResult res = ar as UsbRecAsyncResult;
            // Writes res.size bytes from res.offset and reports res.size as sent. SerialPort.Write
            // gives no partial count.
            _comPort.Write(res.buffer, res.offset, res.size);
            ((ManualResetEvent)res.AsyncWaitHandle).Set();
            // If Write throws, for example on a closed port or a write timeout, the exception
            // leaves before Set and the wait handle stays unsignalled.
            return res.size;
        }

        /// <summary>
        /// Begins an async rec for the specified size buffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        /// <param name="cb"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public System.IAsyncResult BeginReceive(byte[] buffer, int offset, int size, System.AsyncCallback cb, object state)
        {
            UsbRecAsyncResult res = new UsbRecAsyncResult();
            res.AsyncState = state;
            res.AsyncWaitHandle = new ManualResetEvent(false);
            res.CompletedSynchronously = false;
            res.IsCompleted = false;
            res.buffer = buffer;
            res.offset = offset;
            res.size = size;
            if (!ThreadPool.QueueUserWorkItem(new WaitCallback(this.NetCallbackFix),
                new AUSBRecFix(cb, res)))
            {
                throw new Exception(RALMEDEX.DASLib.DASResource.Strings.CDCUSBConnection_BeginReceive_Err1);
            }
            return res;
        }

        /// <summary>
        /// End an async rec.
        /// </summary>
        /// <param name="ar"></param>
        /// <returns></returns>
        public int EndReceive(System.IAsyncResult ar)
        {
            // A read timeout or closed port throws out of the loop, and the wait handle is then
            // not set.
            UsbRecAsyncResult res = ar as UsbRecAsyncResult;
            int result = 0;
            // Keep trying until we read something
            do
            {
                // Reads into res.offset and returns between 1 and res.size bytes. One call can
                // return only part of a message, so callers must loop, advancing the offset, to
                // collect a full one.
                result = _comPort.Read(res.buffer, res.offset, res.size);
                // The 1 ms sleep keeps the retry from spinning a core while nothing arrives.
                if (result == 0)
                {
                    // Did not receive anything...
                    Thread.Sleep(1);
                }
            }
            while (result == 0);
            ((ManualResetEvent)res.AsyncWaitHandle).Set();
            // Always at least 1 here; the data starts at res.offset in the caller's buffer.
            return result;
        }
        #endregion send/recv
        #endregion standard IConnection functions
    }
}
