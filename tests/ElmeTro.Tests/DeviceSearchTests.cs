/*
 * Checks the device search by running a Responder on loopback UDP port 25000, constructing a
 * DeviceManager, and reading the static m_devices table that its answers fill, keyed by MAC. The
 * constructor aims the search at loopback and empties the table before each test.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DeviceStub;
using Xunit;

namespace ElmeTro.Tests
{
    // The tests share UDP port 25000 and the static device list, so they stay in one class, which
    // xunit runs one test at a time.
    public class DeviceSearchTests
    {
        public DeviceSearchTests()
        {
            Environment.SetEnvironmentVariable("ELMETRO_BROADCAST", "127.0.0.1");
            // The table is static, so entries from an earlier test would otherwise remain.
            DeviceManager.m_devices.Clear();
        }

        static void Search(params string[] devices)
        {
            // The asserts rely on the search finishing inside the constructor, before disposal
            // frees port 25000.
            using (new Responder("127.0.0.1", devices))
                new DeviceManager();
        }

        [Fact]
        public void SearchRecordsEachDeviceThatAnswers()
        {
            Search("mac=00:11:22:33:44:55,ver=1.2,cap=io8", "mac=00:11:22:33:44:66,ver=2.0,cap=io16");

            DeviceManager.SeanyDeviceData first = DeviceManager.m_devices["00:11:22:33:44:55"];
            DeviceManager.SeanyDeviceData second = DeviceManager.m_devices["00:11:22:33:44:66"];
            Assert.Equal(new[] { "127.0.0.1", "1.2", "io8" }, new[] { first.ip, first.ver, first.cap });
            Assert.Equal(new[] { "127.0.0.1", "2.0", "io16" }, new[] { second.ip, second.ver, second.cap });
        }

        [Fact]
        public void SearchThatNoDeviceAnswersFreesItsPort()
        {
            using (UdpClient device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 25000)))
            {
                // If no search datagram arrives within a second, Receive throws and the test
                // fails.
                device.Client.ReceiveTimeout = 1000;
                new DeviceManager();

                IPEndPoint from = null;
                device.Receive(ref from);
                // Binding to the port the search came from succeeds only once DeviceManager has
                // released it.
                new UdpClient(from).Close();
            }
        }

        [Fact]
        public void LaterSearchReplacesTheRecordOfAKnownDevice()
        {
            Search("mac=00:11:22:33:44:55,ver=1.2,cap=io8");
            Search("mac=00:11:22:33:44:55,ver=1.3,cap=io16");

            DeviceManager.SeanyDeviceData device = DeviceManager.m_devices["00:11:22:33:44:55"];
            Assert.Equal(new[] { "1.3", "io16" }, new[] { device.ver, device.cap });
        }

        [Fact]
        public void ReplyWithFieldsOutOfOrderIsIgnored()
        {
            // The second reply starts with ver= rather than mac=, so only the first and third are
            // recorded.
            Search("mac=00:00:00:00:00:01,ver=1.0,cap=io8", "ver=1.0,mac=00:00:00:00:00:02,cap=io8",
                "mac=00:00:00:00:00:03,ver=1.0,cap=io8");

            Assert.Equal(new[] { "00:00:00:00:00:01", "00:00:00:00:00:03" }, DeviceManager.m_devices.Keys.OrderBy(mac => mac));
        }
    }
}
