using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using RALMEDEX.DASLib.Connection;
using Xunit;

namespace RALMEDEX.DASLib.Tests
{
    /// <summary>
    /// CDCUSBConnection against a socat pseudo-terminal pair: the library opens one end as its COM
    /// port, and the test plays the device on the other. The run needs MONO_REGISTRY_PATH and the
    /// LD_PRELOAD of stubs/modemlines.c, as `make test` sets them.
    /// </summary>
    public class CDCUSBConnectionTests : IClassFixture<CDCUSBConnectionTests.Device>
    {
        public const string Instance = "TSR2TEST01";
        public const string DevicePath = @"\\?\usb#vid_1cb9&pid_001a#tsr2test01#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";
        private static readonly AsyncCallback Nothing = ar => { };
        private readonly Device _device;

        /// <summary>
        /// Starts socat and records the instance key that Windows would write when the device is
        /// plugged in, before anything reads CDCUSBConnection.RegKeys.
        /// </summary>
        public class Device : IDisposable
        {
            public readonly string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            public readonly Process Socat;

            public string Port { get { return Path.Combine(Dir, "port"); } }

            public string End { get { return Path.Combine(Dir, "device"); } }

            public Device()
            {
                Directory.CreateDirectory(Dir);
                Socat = Process.Start("socat", "PTY,link=" + Port + ",raw,echo=0 PTY,link=" + End + ",raw,echo=0");
                for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(End)); i++)
                    Thread.Sleep(50);
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(
                    @"SYSTEM\CurrentControlSet\Enum\USB\VID_1CB9&PID_001A\" + Instance + @"\Device Parameters"))
                {
                    key.SetValue("PortName", Port);
                }
            }

            public void Dispose()
            {
                Socat.Kill();
                Socat.WaitForExit();
                Directory.Delete(Dir, true);
            }
        }

        public CDCUSBConnectionTests(Device device)
        {
            _device = device;
        }

        [Fact]
        public void CreateFindsThePortOfTheRecordedInstance()
        {
            // Mono's registry keeps key names in lower case.
            Assert.Contains(CDCUSBConnection.RegKeys, key => key.Equals(Instance, StringComparison.OrdinalIgnoreCase));
            using (var connection = new CDCUSBConnection())
            {
                connection.Create(DevicePath);
                Assert.Equal(_device.Port, connection.PortName);
                Assert.Equal(DevicePath, connection.ConnectString);
            }
        }

        [Fact]
        public void ConnectSendReceiveDisconnect()
        {
            using (var connection = new CDCUSBConnection())
            // One stream for each direction: Mono's FileStream writes read bytes back out when a
            // stream that has read is then written to.
            using (var device = new FileStream(_device.End, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var deviceOut = new FileStream(_device.End, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                connection.Create(DevicePath);
                connection.EndConnect(connection.BeginConnect(Nothing, null));
                Assert.True(connection.Connected);

                byte[] sent = Encoding.ASCII.GetBytes("xxping");
                Assert.Equal(4, connection.EndSend(connection.BeginSend(sent, 2, 4, Nothing, null)));
                byte[] arrived = new byte[4];
                for (int n = 0; n < arrived.Length; )
                    n += device.Read(arrived, n, arrived.Length - n);
                Assert.Equal("ping", Encoding.ASCII.GetString(arrived));

                deviceOut.Write(Encoding.ASCII.GetBytes("pong"), 0, 4);
                deviceOut.Flush();
                byte[] received = Encoding.ASCII.GetBytes("ab....");
                int got = 0;
                while (got < 4)
                    got += connection.EndReceive(connection.BeginReceive(received, 2 + got, 4 - got, Nothing, null));
                Assert.Equal("abpong", Encoding.ASCII.GetString(received));

                connection.EndDisconnect(connection.BeginDisconnect(false, Nothing, null));
                Assert.False(connection.Connected);
            }
        }

        [Fact]
        public void UnknownDeviceLeavesPortUnsetAndConnectFails()
        {
            using (var connection = new CDCUSBConnection())
            {
                connection.Create(@"\\?\usb#vid_1cb9&pid_001a#other#{a5dcbf10-6530-11d2-901f-00c04fb951ed}");
                Assert.Null(connection.PortName);
                connection.EndConnect(connection.BeginConnect(Nothing, null));
                Assert.False(connection.Connected);
            }
        }
    }
}
