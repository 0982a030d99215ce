using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ElmeTro
{
    class DeviceManager
    {
        static int m_sn = 1;
        /// <summary>
        /// Shared by all instances and keyed by MAC address; entries are only ever added.
        /// </summary>
        public static Dictionary<string, SeanyDeviceData> m_devices = new Dictionary<string, SeanyDeviceData>();

        public class SeanyDeviceData
        {
            public string mac;
            public string ip;
            public string ver;
            public string cap;
            public int hasReport;

            internal SeanyDeviceData()
            {
                mac = "";
                ip = "";
                ver = "";
                cap = "";
            }

            public override string ToString()
            {
                return "MAC: " + mac + ", IP: " + ip + ", Ver: " + ver;
            }
        }

        private void DeviceUpdateDiscover(string mac, string ip, string ver, string cap)
        {
            SeanyDeviceData found = new SeanyDeviceData();

            found.mac = mac;
            found.ip = ip;
            found.ver = ver;
            found.cap = cap;
            found.hasReport = 0;
            // Dictionary.Add throws on a duplicate MAC, so a device already recorded makes this
            // call fail; in the constructor that exception is swallowed by the empty catch.
            m_devices.Add(found.mac, found);
        }

        private class StrRet
        {
            internal string key;
            internal string left;
            internal string value;

            internal StrRet()
            {
                key = "";
                value = "";
                left = "";
            }
        }

        /// <summary>
        /// Splits at the first occurrence of divid; the remainder starts one character past it, so
        /// divid is assumed to be a single character.
        /// </summary>
        private StrRet StrGetHeadAndCut(string content, string divid)
        {
            StrRet res = new StrRet();
            int i = content.IndexOf(divid, System.StringComparison.Ordinal);
            if (i < 0)
            {
                res.left = "";
                res.key = content;
            }
            else
            {
                res.key = content.Substring(0, i);
                res.left = content.Substring(i + 1);
            }

            return res;
        }

        /// <summary>
        /// Cuts off the first divid-separated field, then splits it at its first equal sign; a
        /// field without an equal sign yields the whole field as key and an empty value.
        /// </summary>
        private StrRet StrGetKeyValueAndCut(string content, string equal, string divid)
        {
            StrRet res = new StrRet();
            int i = content.IndexOf(divid, System.StringComparison.Ordinal);
            if (i < 0)
            {
                res.left = "";
            }
            else
            {
                res.left = content.Substring(i + 1);
                content = content.Substring(0, i);
            }

            i = content.IndexOf(equal, System.StringComparison.Ordinal);
            if (i < 0)
            {
                res.key = content;
                res.value = "";
            }
            else
            {
                res.value = content.Substring(i + 1);
                res.key = content.Substring(0, i);
            }

            return res;
        }

        private void onDiscoverResponse(string ip, string strRecv)
        {
            // Expected reply form is "rsp_search:sn=N,mac=M,ver=V,cap=C"; the sn field is
            // optional, but mac, ver and cap must appear in that order or the reply is ignored.
            StrRet sr = StrGetHeadAndCut(strRecv, ":");
            if (sr.key.Equals("rsp_search"))
            {
                sr = StrGetKeyValueAndCut(sr.left, "=", ",");
                if (sr.key.Equals("sn"))
                    sr = StrGetKeyValueAndCut(sr.left, "=", ",");
                if (sr.key.Equals("mac"))
                {
                    string mac = sr.value;
                    sr = StrGetKeyValueAndCut(sr.left, "=", ",");
                    if (sr.key.Equals("ver"))
                    {
                        string ver = sr.value;
                        sr = StrGetKeyValueAndCut(sr.left, "=", ",");
                        if (sr.key.Equals("cap"))
                        {
                            DeviceUpdateDiscover(mac, ip, ver, sr.value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs discovery synchronously, so constructing this object blocks for up to about 100 ms
        /// per IPv4 address of the host.
        /// </summary>
        public DeviceManager()
        {
            // Discover IO Devices on all network interfaces.
            foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                Socket sendSocket;
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    sendSocket = new
                            Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                    IPEndPoint bindEp = new IPEndPoint(ip, 0);
                    sendSocket.Bind(bindEp);

                    IPAddress broadcast = IPAddress.Parse("255.255.255.255");
                    string ask = string.Format("req_search:sn={0:D}", Convert.ToInt32(m_sn));

                    byte[] sendbuf = Encoding.ASCII.GetBytes(ask);
                    IPEndPoint ep = new IPEndPoint(broadcast, 25000);

                    sendSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                    sendSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);

                    sendSocket.ReceiveTimeout = 100;
                    sendSocket.SendTo(sendbuf, ep);

                    // The port was chosen by the system at bind time because port 0 was requested.
                    int port = ((IPEndPoint)sendSocket.LocalEndPoint).Port;

                    sendSocket.Close();

                    // Make New Listen Port.
                    // remote endpoint doesn't need to be initialized.
                    // It will have real remote address after reception.
                    UdpClient udpc;
                    // Listens on the same local address and port the request was sent from, so a
                    // reply addressed back to the sender's source port arrives here; the send
                    // socket must be closed first or this bind would conflict.
                    IPEndPoint localep = new IPEndPoint(ip, port);
                    udpc = new UdpClient(localep);
                    udpc.Client.ReceiveTimeout = 100;
                    IAsyncResult result = udpc.BeginReceive(null, null);
                    // Waits at most 100 ms for one reply per interface; only the first datagram
                    // received is parsed, and any later replies are not read before the client is
                    // closed.
                    result.AsyncWaitHandle.WaitOne(100);
                    if (result.IsCompleted)
                    {
                        try
                        {
                            IPEndPoint remoteep = null;
                            byte[] Rbuffer = udpc.EndReceive(result, ref remoteep);
                            int bytes = Rbuffer.Length;

                            // An empty datagram skips parsing, but the finally block still closes
                            // the client before the loop moves to the next address.
                            if (bytes == 0)
                                continue;

                            string strRecv = Encoding.Default.GetString(Rbuffer, 0, bytes);
                            Console.WriteLine("recv = " + strRecv);

                            IPEndPoint recvep = remoteep;
                            Console.WriteLine("Found Device " +
                                recvep.Address + " on port number " + recvep.Port);
                            onDiscoverResponse(recvep.Address.ToString(), strRecv);
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            udpc.Close();
                        }
                    }
                }
            }

            // Advances the search number for the next discovery, wrapping within 1..254 and
            // skipping 0; for example 254 becomes 255 % 255 = 0, which is then reset to 1.
            m_sn = (m_sn + 1) % 255;
            if (m_sn == 0)
            {
                m_sn = 1;
            }
        }
    }
}
