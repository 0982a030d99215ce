// Stand-in for the IO devices that ElmeTro searches for, which can't be had here.
// `DeviceStub <address> <device>...` listens on UDP port 25000 at the address and answers each
// "req_search:sn=N" datagram, to the address and port it came from, with one datagram
// "rsp_search:sn=N," + device for each device given, e.g. mac=00:11:22:33:44:55,ver=1.2,cap=io8.
// Anything else it receives gets no answer. It runs until it is stopped.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStub
{
    public class Responder : IDisposable
    {
        const string Request = "req_search:sn=";
        readonly UdpClient m_udp;
        readonly string[] m_devices;
        volatile bool m_closed;

        public Responder(string address, params string[] devices)
        {
            m_devices = devices;
            m_udp = new UdpClient(new IPEndPoint(IPAddress.Parse(address), 25000));
            new Thread(Answer) { IsBackground = true }.Start();
        }

        void Answer()
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    string ask = Encoding.ASCII.GetString(m_udp.Receive(ref from));
                    if (!ask.StartsWith(Request, StringComparison.Ordinal))
                        continue;

                    // A device on a network answers after a moment; DeviceManager rebinds its port
                    // before it listens, so an answer sent at once over loopback would be lost.
                    Thread.Sleep(20);
                    foreach (string device in m_devices)
                    {
                        byte[] reply = Encoding.ASCII.GetBytes("rsp_search:sn=" + ask.Substring(Request.Length) + "," + device);
                        m_udp.Send(reply, reply.Length, from);
                    }
                }
            }
            catch (Exception) when (m_closed)
            {
                // Disposed: the socket was closed under the pending receive.
            }
        }

        public void Dispose()
        {
            m_closed = true;
            m_udp.Close();
        }

        static void Main(string[] args)
        {
            new Responder(args[0], args[1..]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
