/*
 * Finds devices on the local network by broadcasting a UDP search request from each IPv4 address
 * of the host and parsing the replies. The DeviceManager constructor drives the whole process: it
 * sends the request, then listens on the port it sent from. Each reply goes through
 * onDiscoverResponse, which splits it with the two string-cutting helpers and, if all the fields
 * are present, records the device in the static m_devices table through DeviceUpdateDiscover.
 */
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
        /// <summary>
        /// Sequence number sent as the sn field of each search request. After each construction it
        /// advances through 1 to 254 and then wraps back to 1.
        /// </summary>
        static int m_sn = 1;
        /// <summary>
        /// Shared by all instances and keyed by MAC address; entries are added or replaced, never removed.
        /// </summary>
        public static Dictionary<string, SeanyDeviceData> m_devices = new Dictionary<string, SeanyDeviceData>();

        /// <summary>
        /// One discovered device. cap is stored but not shown by ToString.
        /// </summary>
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

        /// <summary>
        /// Always stores a new object, so a device that replies again replaces its old entry, and
        /// its hasReport goes back to 0.
        /// </summary>
        private void DeviceUpdateDiscover(string mac, string ip, string ver, string cap)
        {
            SeanyDeviceData found = new SeanyDeviceData();

            found.mac = mac;
            found.ip = ip;
            found.ver = ver;
            found.cap = cap;
            found.hasReport = 0;
            m_devices[found.mac] = found;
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
        /// Splits at the first divid and skips only one character after it, so divid must be a
        /// single character. For example, with divid ":", "rsp_search:sn=1" gives key "rsp_search"
        /// and left "sn=1". Without the divider, key is the whole string and left is empty.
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
        /// Cuts off the first divid-separated item and then splits that item at its first equal
        /// sign. For example, "mac=AA,ver=2" gives key "mac", value "AA" and left "ver=2". Because
        /// only the first sign splits, "a=b=c" gives value "b=c". Both separators are assumed to be
        /// one character.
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

        /// <summary>
        /// Accepts a reply of the form rsp_search:[sn=..,]mac=..,ver=..,cap=.. only when the fields
        /// appear in that order. sn may be left out and its value is not checked. A missing or
        /// misplaced field means the reply is dropped. Anything after cap is ignored.
        /// </summary>
        private void onDiscoverResponse(string ip, string strRecv)
        {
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
        /// Runs discovery synchronously, so constructing this object blocks, for each IPv4 address
        /// of the host, until no reply has come for 100 ms.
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

                    // Port 0 lets the system choose a free port, which is read back after the
                    // send.
                    IPEndPoint bindEp = new IPEndPoint(ip, 0);
                    sendSocket.Bind(bindEp);

                    // Parse throws if ELMETRO_BROADCAST is set to something that is not an IP
                    // address.
                    IPAddress broadcast = IPAddress.Parse(Environment.GetEnvironmentVariable("ELMETRO_BROADCAST") ?? "255.255.255.255");
                    string ask = string.Format("req_search:sn={0:D}", m_sn);

                    byte[] sendbuf = Encoding.ASCII.GetBytes(ask);
                    IPEndPoint ep = new IPEndPoint(broadcast, 25000);

                    sendSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                    sendSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);

                    sendSocket.ReceiveTimeout = 100;
                    sendSocket.SendTo(sendbuf, ep);

                    // This is the port the request left from. The listener below reuses it so that
                    // datagrams sent back to that port are received.
                    int port = ((IPEndPoint)sendSocket.LocalEndPoint).Port;

                    // The send socket must be closed first, or the UdpClient could not bind to the
                    // same address and port.
                    sendSocket.Close();

                    // Make New Listen Port.
                    // remote endpoint doesn't need to be initialized.
                    // It will have real remote address after reception.
                    UdpClient udpc;
                    IPEndPoint localep = new IPEndPoint(ip, port);
                    udpc = new UdpClient(localep);
                    udpc.Client.ReceiveTimeout = 100;
                    // Reads replies until none comes within the 100 ms receive timeout, which throws
                    // and ends the loop; each reply is parsed, and the client is closed in every case.
                    // The receive is synchronous: a callback-based wait can miss replies while the
                    // thread pool is busy.
                    try
                    {
                        while (true)
                        {
                            IPEndPoint remoteep = null;
                            byte[] Rbuffer = udpc.Receive(ref remoteep);
                            int bytes = Rbuffer.Length;

                            // An empty datagram skips parsing, and the next reply is read.
                            if (bytes == 0)
                                continue;

                            // Datagrams are decoded with the system default encoding, while the
                            // request was encoded as ASCII.
                            string strRecv = Encoding.Default.GetString(Rbuffer, 0, bytes);
                            Console.WriteLine("recv = " + strRecv);

                            Console.WriteLine("Found Device " +
                                remoteep.Address + " on port number " + remoteep.Port);
                            onDiscoverResponse(remoteep.Address.ToString(), strRecv);
                        }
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

            // Runs once per construction, not once per interface, so every interface in one
            // discovery sends the same sn. From 254, the remainder is 0, and the check below turns
            // it into 1.
            m_sn = (m_sn + 1) % 255;
            if (m_sn == 0)
            {
                m_sn = 1;
            }
        }
    }
}
