// Stand-in for the maker's Utilities library (not served here): a UDP client raising an event for each datagram.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Utilities.Network
{
    public class SocketMessageEventArgs(byte[] data) : EventArgs
    {
        public byte[] Data { get; } = data;
    }

    public class SocketClient(string ip, int port)
    {
        readonly UdpClient client = new UdpClient();

        public event EventHandler<SocketMessageEventArgs> MessageReceived;

        public void Connect()
        {
            client.Connect(ip, port);
            new Thread(Receive) { IsBackground = true }.Start();
        }

        public void Send(byte[] data) => client.Send(data, data.Length);

        void Receive()
        {
            IPEndPoint from = null;
            while (true)
            {
                try
                {
                    MessageReceived?.Invoke(this, new SocketMessageEventArgs(client.Receive(ref from)));
                }
                catch (SocketException)
                {
                    // 对方端口未打开时系统报告的错误，继续接收
                }
            }
        }
    }
}
