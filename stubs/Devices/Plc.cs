// Stand-in for the conveyor line's PLC (a device, not rebuilt): each UDP datagram "<device> <name>=<value>"
// sets that value; it is printed and answered with the same text (loopback only).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Devices
{
    public class Plc
    {
        readonly UdpClient udp;

        /// <summary>
        /// The values set, keyed by "<device> <name>"
        /// </summary>
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();
        public int Port => ((IPEndPoint)udp.Client.LocalEndPoint).Port;

        /// <param name="port">0: any free port, see Port</param>
        public Plc(int port)
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            new Thread(() =>
            {
                while (true)
                {
                    IPEndPoint from = null;
                    var data = udp.Receive(ref from);
                    var text = Encoding.UTF8.GetString(data);
                    Console.WriteLine("PLC <- " + text);
                    var parts = text.Split('=', 2);
                    if (parts.Length == 2)
                        lock (Values)
                            Values[parts[0]] = parts[1];
                    udp.Send(data, data.Length, from);
                }
            }) { IsBackground = true }.Start();
        }
    }
}
