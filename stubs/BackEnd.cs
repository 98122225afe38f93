// Stand-in for the back-end driver service, which can't be had here. It listens on a loopback
// UDP port and answers the bridge's get and set requests from the values and link ids its caller
// puts in.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace zenbetec.bridge
{
    public class BackEnd
    {
        /// <summary>
        /// Values by (ch, p), each an int or a string.
        /// </summary>
        public Dictionary<(int, int), object> values = new Dictionary<(int, int), object>();
        public List<int> links = new List<int>();
        UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        public int port => ((IPEndPoint)udp.Client.LocalEndPoint).Port;

        public BackEnd()
        {
            new Thread(serve) { IsBackground = true }.Start();
        }

        void serve()
        {
            try
            {
                for (;;)
                {
                    IPEndPoint from = null;
                    byte[] req = udp.Receive(ref from);
                    (int, int) key = (req[5], req[6]);
                    if (req[4] == 1) values[key] = BinaryPrimitives.ReadInt32BigEndian(req.AsSpan(12));
                    byte[] answer;
                    if (req[6] == 4)
                    {
                        answer = message(1, links.Count * 8, 4 + links.Count * 8);
                        for (int cnt = 0; cnt < links.Count; cnt++)
                            BinaryPrimitives.WriteInt32BigEndian(answer.AsSpan(16 + cnt * 8), links[cnt]);
                    }
                    else if (!values.TryGetValue(key, out object val)) continue;
                    else if (val is int i)
                    {
                        answer = message(1, 4, 4);
                        BinaryPrimitives.WriteInt32BigEndian(answer.AsSpan(12), i);
                    }
                    else
                    {
                        byte[] text = Encoding.ASCII.GetBytes((string)val);
                        answer = message(2, text.Length, text.Length);
                        text.CopyTo(answer, 12);
                    }
                    Array.Copy(req, 5, answer, 5, 3);
                    udp.Send(answer, answer.Length, from);
                }
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>
        /// An answer of len value bytes after the 8-byte header and the big-endian size field, with cmd set.
        /// </summary>
        static byte[] message(int cmd, int size, int len)
        {
            byte[] msg = new byte[12 + len];
            msg[4] = (byte)cmd;
            BinaryPrimitives.WriteInt32BigEndian(msg.AsSpan(8), size);
            return msg;
        }
    }
}
