using System;
using System.Net.Sockets;

namespace RALMEDEX.DASLib.Connection
{
    /// <summary>
    /// A transport to a device, used in the Begin/End async pattern. Each Begin method queues the
    /// caller's callback, and the matching End method does the work.
    /// </summary>
    public interface IConnection
    {
        string GetConnectionData();

        event EventHandler OnDisconnected;

        double GetCurrentUploadRate();

        double GetCurrentDownloadRate();

        bool Connected { get; }

        string ConnectString { get; }

        SocketFlags Flags { get; set; }

        void Create(string ConnectString);

        IAsyncResult BeginConnect(AsyncCallback cb, object state);

        void EndConnect(IAsyncResult ar);

        IAsyncResult BeginSend(byte[] buffer, int offset, int size, AsyncCallback cb, object state);

        int EndSend(IAsyncResult ar);

        IAsyncResult BeginReceive(byte[] buffer, int offset, int size, AsyncCallback cb, object state);

        int EndReceive(IAsyncResult ar);

        IAsyncResult BeginDisconnect(bool reuseSocket, AsyncCallback cb, object state);

        void EndDisconnect(IAsyncResult ar);

        IAsyncResult BeginAccept(AsyncCallback callback, object state);

        IConnection EndAccept(IAsyncResult asyncResult);

        void Listen(int backlog);

        void Bind(int port);
    }
}
