/*
 * Tests WINUSBConnection by calling each Begin method and then its End method on the test thread,
 * with a FIFO made by mkfifo as the device path. They cover an empty connect string, use before
 * connect and after disconnect, a send and receive round trip, buffer offsets, argument checks,
 * and connecting again after a failed connect. xUnit creates a new instance for each test, so each
 * test gets its own temp directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using RALMEDEX.DASLib.Connection;
using Xunit;

namespace RALMEDEX.DASLib.Tests
{
    /// <summary>
    /// WINUSBConnection against the stand-in WinUSB device of stubs/winusb.c, whose device path is
    /// a FIFO that echoes what is sent. Each test calls the End methods itself.
    /// </summary>
    public class WINUSBConnectionTests : IDisposable
    {
        private static readonly AsyncCallback Nothing = ar => { };
        /// <summary>
        /// A random name per instance keeps the FIFOs of different tests apart.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public WINUSBConnectionTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Environment variables are process-wide, so this clears the value
            // RoundTripThenDisconnect may set before other tests run.
            Environment.SetEnvironmentVariable("WINUSB_STUB_INTERRUPT_OUT", null);
            Directory.Delete(_dir, true);
        }

        private string MakeFifo()
        {
            string path = Path.Combine(_dir, "device");
            // Waiting for mkfifo to exit ensures the FIFO exists before Create receives its path.
            // Every call uses the same name, so a test can make only one FIFO.
            Process.Start("mkfifo", path).WaitForExit();
            return path;
        }

        private static void Connect(WINUSBConnection connection)
        {
            connection.EndConnect(connection.BeginConnect(Nothing, null));
        }

        [Fact]
        public void ConnectWithEmptyConnectStringThrowsArgumentException()
        {
            using (var connection = new WINUSBConnection())
            {
                connection.Create("");
                var ar = connection.BeginConnect(Nothing, null);
                // The failure comes from EndConnect, not BeginConnect, because Begin only queues
                // the work.
                Assert.Throws<ArgumentException>(() => connection.EndConnect(ar));
            }
        }

        [Fact]
        public void SendBeforeConnectIsRefused()
        {
            using (var connection = new WINUSBConnection())
            {
                // The refusal is thrown by BeginSend itself, with no Create or connect beforehand.
                Assert.Throws<NotConnectedException>(() => connection.BeginSend(new byte[4], 0, 4, Nothing, null));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RoundTripThenDisconnect(bool interruptOut)
        {
            // The true case runs the same round trip with WINUSB_STUB_INTERRUPT_OUT set to "1".
            if (interruptOut)
                Environment.SetEnvironmentVariable("WINUSB_STUB_INTERRUPT_OUT", "1");
            using (var connection = new WINUSBConnection())
            {
                connection.Create(MakeFifo());
                Connect(connection);
                Assert.True(connection.Connected);

                byte[] sent = Encoding.ASCII.GetBytes("hello device");
                Assert.Equal(sent.Length, connection.EndSend(connection.BeginSend(sent, 0, sent.Length, Nothing, null)));
                byte[] received = new byte[64];
                int n = connection.EndReceive(connection.BeginReceive(received, 0, received.Length, Nothing, null));
                // Take(n) compares only the bytes received, so all 12 bytes of "hello device" must
                // arrive in one receive.
                Assert.Equal(sent, received.Take(n));

                connection.EndDisconnect(connection.BeginDisconnect(false, Nothing, null));
                Assert.False(connection.Connected);
                Assert.Throws<NotConnectedException>(() => connection.BeginSend(sent, 0, sent.Length, Nothing, null));
            }
        }

        [Fact]
        public void SendAndReceiveUseTheOffsets()
        {
            using (var connection = new WINUSBConnection())
            {
                connection.Create(MakeFifo());
                Connect(connection);

                byte[] sent = Encoding.ASCII.GetBytes("xxxxpayload");
                // Offset 4 skips "xxxx", so only the 7 bytes "payload" are sent.
                connection.EndSend(connection.BeginSend(sent, 4, 7, Nothing, null));
                byte[] received = Encoding.ASCII.GetBytes("abc.......");
                // Receiving 7 bytes at offset 3 keeps "abc" and overwrites the 7 dots, which gives
                // "abcpayload".
                int n = connection.EndReceive(connection.BeginReceive(received, 3, 7, Nothing, null));
                Assert.Equal(7, n);
                Assert.Equal("abcpayload", Encoding.ASCII.GetString(received));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FailedConnectAllowsAnotherConnect(bool pathExists)
        {
            using (var connection = new WINUSBConnection())
            {
                // A missing path fails in GetDeviceHandle, a plain file in InitializeDevice.
                string path = Path.Combine(_dir, "not-a-device");
                if (pathExists)
                    File.WriteAllText(path, "");
                connection.Create(path);
                var ar = connection.BeginConnect(Nothing, null);
                Assert.Throws<NotConnectedException>(() => connection.EndConnect(ar));
                Assert.False(connection.Connected);
                // The failed result's wait handle is already signalled, so nothing is left pending
                // after the exception.
                Assert.True(ar.AsyncWaitHandle.WaitOne(0));

                connection.Create(MakeFifo());
                Connect(connection);
                Assert.True(connection.Connected);
                // Once connected, another BeginConnect is refused with the same exception type.
                Assert.Throws<NotConnectedException>(() => connection.BeginConnect(Nothing, null));
            }
        }

        [Fact]
        public void SendWithBadOffsetOrSizeIsRefused()
        {
            using (var connection = new WINUSBConnection())
            {
                connection.Create(MakeFifo());
                Connect(connection);
                byte[] buffer = new byte[8];
                Assert.Throws<ArgumentException>(() => connection.BeginSend(buffer, -1, 4, Nothing, null));
                // Offset 6 plus size 4 ends at 10, past the end of the 8-byte buffer, so this is
                // refused like the negative offset and size around it.
                Assert.Throws<ArgumentException>(() => connection.BeginSend(buffer, 6, 4, Nothing, null));
                Assert.Throws<ArgumentException>(() => connection.BeginSend(buffer, 0, -1, Nothing, null));
            }
        }
    }
}
