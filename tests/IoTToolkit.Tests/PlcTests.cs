/*
 * Checks the e-stop count path over loopback UDP: SetProperty sends its text line, Plc stores the
 * value and sends the same bytes back, and a background receive passes that echo to
 * OnMessageReveived, which completes the wait.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Devices;
using ScadaCommunicator;
using Xunit;

namespace IoTToolkit.Tests
{
    /// <summary>
    /// The e-stop button count as IoTToolkitVM.SetPLCESButtonNumCmdEx sends it, over UDP to the PLC stand-in
    /// </summary>
    public class PlcTests
    {
        [Fact]
        public void ESButtonCountIsSetAndAnswered()
        {
            var plc = new Plc(0);
            using var udp = new UdpClient();
            udp.Connect(IPAddress.Loopback, plc.Port);
            var communicator = new UpperCommunicator(data => udp.Send(data, data.Length));
            // Only one datagram is received, which is enough for the single SetProperty that
            // expects an answer.
            new Thread(() => { IPEndPoint from = null; communicator.OnMessageReveived(udp.Receive(ref from)); }) { IsBackground = true }.Start();

            communicator.SetProperty(new CascadingDevice(9, 0), "ESTPN", 3, 1000);
            // The key is the device's ToString "9,0", a space and the property name.
            Assert.Equal("3", plc.Values["9,0 ESTPN"]);

            // This send drops every message, so no echo comes and the 200 millisecond wait throws.
            var unanswered = new UpperCommunicator(data => { });
            Assert.Throws<TimeoutException>(() => unanswered.SetProperty(new CascadingDevice(9, 0), "ESTPN", 3, 200));
        }
    }
}
