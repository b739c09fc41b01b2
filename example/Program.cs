/*
 * Runs one exchange with a device from the command line. It builds a CDC or WinUSB connection from
 * the first argument and calls Create with the device path. It then connects, sends the text as
 * UTF-8, reads back up to as many bytes as were sent, and disconnects. Each Begin call is passed
 * straight to its End call, so the steps run in order on this thread. A failed connect is reported
 * either as a NotConnectedException or as a connection that stays unconnected.
 */
using System;
using System.Text;
using RALMEDEX.DASLib.Connection;

namespace RALMEDEX.DASLib.Example
{
    /// <summary>
    /// Usage: Example.exe cdc|winusb DEVICE-PATH TEXT
    /// Connects to the device, sends TEXT, prints the answer and disconnects. The End methods are
    /// called here, on the example's own thread, so the callbacks do nothing.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Any first argument other than "cdc" selects WINUSBConnection.
            IConnection connection = args[0] == "cdc" ? (IConnection)new CDCUSBConnection() : new WINUSBConnection();
            AsyncCallback nothing = ar => { };
            // IConnection does not extend IDisposable, so the cast is what lets the using block
            // dispose the connection.
            using ((IDisposable)connection)
            {
                if (args[0] == "cdc")
                    Console.WriteLine("instances: " + string.Join(", ", CDCUSBConnection.RegKeys));
                connection.Create(args[1]);
                if (args[0] == "cdc")
                    Console.WriteLine("port: " + ((CDCUSBConnection)connection).PortName);
                try
                {
                    connection.EndConnect(connection.BeginConnect(nothing, null));
                }
                catch (NotConnectedException e)
                {
                    Console.WriteLine("connect failed: " + e.Message);
                    return 1;
                }
                // EndConnect can return without throwing and still leave the connection closed, so
                // Connected is checked as well.
                if (!connection.Connected)
                {
                    Console.WriteLine("connect failed: no open port for " + args[1]);
                    return 1;
                }

                byte[] sent = Encoding.UTF8.GetBytes(args[2]);
                connection.EndSend(connection.BeginSend(sent, 0, sent.Length, nothing, null));
                byte[] answer = new byte[sent.Length];
                int received = 0, n = 1;
                // The loop stops when the buffer is full or a receive returns 0. For example, with
                // 3 bytes sent and a first receive that returns 2, the next call asks for 1 byte
                // at offset 2.
                while (received < answer.Length && n > 0)
                {
                    n = connection.EndReceive(connection.BeginReceive(answer, received, answer.Length - received, nothing, null));
                    received += n;
                }
                Console.WriteLine("received: " + Encoding.UTF8.GetString(answer, 0, received));
                connection.EndDisconnect(connection.BeginDisconnect(false, nothing, null));
            }
            return 0;
        }
    }
}
