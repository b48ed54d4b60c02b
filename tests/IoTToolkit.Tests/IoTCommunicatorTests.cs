/*
 * Drives IoTCommunicator over loopback TCP. Most tests connect to an IoTGateway on a free port,
 * while the timeout and error tests listen themselves and write the gateway's lines by hand to
 * control what arrives and when. Events are collected into BlockingCollections and taken through
 * Next, so a missing event fails a test rather than hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Devices;
using IoTToolkit;
using Xunit;

namespace IoTToolkit.Tests
{
    /// <summary>
    /// IoTCommunicator as IoTToolkitVM calls it, against the gateway stand-in or a listener of the test's own
    /// </summary>
    public class IoTCommunicatorTests
    {
        static IoTCommunicator Connect(int port, int timeout = 1000)
        {
            // timeout becomes DefaultTimeout, the wait of each ReadParameter and WriteParameter.
            var communicator = new IoTCommunicator(new SocketConfig { Port = port }) { DefaultTimeout = timeout };
            communicator.Connect();
            return communicator;
        }

        static T Next<T>(BlockingCollection<T> received)
        {
            // TryTake waits at most 3000 milliseconds and returns false on expiry, which fails the
            // assertion.
            Assert.True(received.TryTake(out var item, 3000));
            return item;
        }

        [Fact]
        public void WrittenParameterIsAnsweredAndReadBack()
        {
            // The gateway is built with stations 1 to 4, each with 3 belts.
            var communicator = Connect(new IoTGateway(0).Port);
            var parameter = communicator.ReadParameter(2);
            parameter.ConveyorBeltParaList[1].SecondSpeedTarget = 250;

            // The gateway answers WriteParameter by echoing the written parameter, so the answer
            // differs from it in nothing.
            Assert.Empty(communicator.WriteParameter(parameter).CompareDifferent(parameter));
            var read = communicator.ReadParameter(2);
            // A fresh ReadParameter shows the write was stored: belt index 1 now has
            // SecondSpeedTarget 250.
            Assert.Equal(250, read.ConveyorBeltParaList[1].SecondSpeedTarget);
            Assert.Empty(read.CompareDifferent(parameter));

            read.UpStreamNo = 9;
            read.ConveyorBeltParaList[2].StopDelayTime = 5;
            // The expected names show that CompareDifferent reports belt index 2 as 皮带3, numbering
            // the belts from 1.
            Assert.Equal(new[] { "UpStreamNo", "皮带3.StopDelayTime" }, read.CompareDifferent(parameter));
        }

        [Fact]
        public void StationWithoutModuleTimesOut()
        {
            var communicator = Connect(new IoTGateway(0).Port, 300);
            var watch = Stopwatch.StartNew();
            // Station 9 has no entry in the gateway, so Answer returns null, no reply is written
            // and the 300 millisecond wait runs out.
            Assert.Throws<TimeoutException>(() => communicator.ReadParameter(9));
            // The range allows for scheduling delays around the 300 millisecond timeout.
            Assert.InRange(watch.ElapsedMilliseconds, 250, 2000);

            // 超时后才到的回复不算作下一个请求的回复
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            communicator = Connect(((IPEndPoint)listener.LocalEndpoint).Port, 300);
            using var module = listener.AcceptTcpClient();
            var reader = new StreamReader(module.GetStream());
            var writer = new StreamWriter(module.GetStream()) { AutoFlush = true };
            // The test does not answer this request, so it times out and leaves reply set for
            // station 1.
            Assert.Throws<TimeoutException>(() => communicator.ReadParameter(1));
            var read = Task.Run(() => communicator.ReadParameter(2));
            // Both request lines are read, so the request for station 2 is on the wire before any
            // reply is written.
            reader.ReadLine();
            reader.ReadLine();
            // The late reply for station 1 goes first and must be ignored, since the pending
            // source now waits for station 2.
            foreach (ushort no in new ushort[] { 1, 2 })
                writer.WriteLine(new IoTMessage { Cmd = "Parameter", Parameter = new IoTParameter { StationNo = no } });
            Assert.Equal(2, read.Result.StationNo);

            // 两个线程同时请求，各得各站的回复
            var reads = new ushort[] { 3, 4 }.Select(no => Task.Factory.StartNew(() => communicator.ReadParameter(no), TaskCreationOptions.LongRunning)).ToArray();
            for (int i = 0; i < 2; i++)
            {
                var asked = IoTMessage.Parse(reader.ReadLine());
                // The pause gives the other thread time to queue on the lock; its request is sent
                // only after this reply releases it.
                Thread.Sleep(100);
                writer.WriteLine(new IoTMessage { Cmd = "Parameter", Parameter = new IoTParameter { StationNo = (ushort)asked.StationNo } });
            }
            // Sorted, because which thread gets the lock first is not fixed.
            Assert.Equal(new[] { 3, 4 }, reads.Select(r => (int)r.Result.StationNo).Order());
        }

        [Fact]
        public void StartStopReportsStatesAndEStopHoldsUntilReset()
        {
            var communicator = Connect(new IoTGateway(0).Port);
            var states = new BlockingCollection<IoTState>();
            communicator.StateReceived += (sender, e) => states.Add(e.State);

            communicator.StartStop(2, true, SpeedType.High);
            // The gateway reports only the stations a StartStop touched, here station 2 alone with
            // its 3 belts.
            var item = Assert.Single(Next(states).Items);
            Assert.Equal(2, item.StationNo);
            Assert.All(item.ConveyorIOTStateList, c => Assert.True(c.Running && c.Speed == SpeedType.High));

            communicator.StartStop(null, true, SpeedType.Sleep);
            var all = Next(states).Items.SelectMany(i => i.ConveyorIOTStateList).ToList();
            // A null station reaches all 4 stations: 4 × 3 = 12 belts.
            Assert.Equal(12, all.Count);
            Assert.All(all, c => Assert.True(c.Running && c.Speed == SpeedType.Sleep));

            communicator.EStop();
            Assert.All(Next(states).Items.SelectMany(i => i.ConveyorIOTStateList), c => Assert.False(c.Running));
            communicator.StartStop(1, true, SpeedType.Five);
            communicator.Reset();
            communicator.StartStop(1, true, SpeedType.Low);
            Assert.All(Assert.Single(Next(states).Items).ConveyorIOTStateList, c => Assert.True(c.Running && c.Speed == SpeedType.Low));
        }

        [Fact]
        public void BlockDisableReachesGateway()
        {
            var gateway = new IoTGateway(0);
            var communicator = Connect(gateway.Port);
            communicator.BlockDisableChanged(true);
            // BlockDisable has no reply; the gateway handles one connection's lines in order, so
            // once this reply arrives the flag is already set.
            communicator.ReadParameter(1);
            Assert.True(gateway.BlockDisable);
        }

        [Fact]
        public void BadLinesAndLostConnectionRaiseErrorsButDisconnectDoesNot()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var communicator = Connect(port);
            var errors = new BlockingCollection<ErrorOccurredEventArgs>();
            var states = new BlockingCollection<IoTState>();
            communicator.ErrorOccurred += (sender, e) => errors.Add(e);
            communicator.StateReceived += (sender, e) => states.Add(e.State);

            var server = listener.AcceptTcpClient();
            var writer = new StreamWriter(server.GetStream()) { AutoFlush = true };
            // Not JSON: the error message carries the line text.
            writer.WriteLine("no message");
            // Valid JSON with an unknown Cmd gives an InvalidDataException.
            writer.WriteLine("{\"Cmd\":\"Unknown\"}");
            writer.WriteLine(new IoTMessage { Cmd = "State", State = new IoTState() });
            Assert.Contains("no message", Next(errors).Message);
            Assert.IsType<InvalidDataException>(Next(errors).Exception);
            // A State line after the bad ones still arrives, showing that the errors did not stop
            // reading.
            Next(states);

            server.Close();
            // Closing the server side makes ReadLine return null, and the connection is still
            // current, so the disconnect error is raised.
            Assert.Equal("与IoT网关的连接已断开", Next(errors).Message);

            communicator = Connect(port);
            communicator.ErrorOccurred += (sender, e) => errors.Add(e);
            using var second = listener.AcceptTcpClient();
            communicator.Disconnect();
            // After Disconnect the receive thread finds client replaced and raises nothing within
            // 500 milliseconds.
            Assert.False(errors.TryTake(out _, 500));
        }

        [Fact]
        public void ConfigIsCreatedWithDefaultsAndSavedValuesAreReadBack()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // With true the constructor creates the missing file with default values, as the next
            // two assertions check.
            var config = new IoTToolkitConfig(file, true);
            Assert.True(File.Exists(file));
            Assert.Equal(("127.0.0.1", 8000, 8001, 1000), (config.SocketConfig.IP, config.SocketConfig.Port, config.PLCSocketConfig.Port, config.DefaultTimeout));

            var changed = new BlockingCollection<string>();
            config.Automation.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            foreach (var key in config.Automation.ConfigNodes.Keys.Where(k => k.Name.StartsWith("Set")))
                config.Automation.SetValue(key, true);
            // Six Automation keys begin with Set, and setting each one is expected to raise one
            // PropertyChanged.
            Assert.Equal(6, changed.Count);
            config.Automation.IDRelations = "1,2,3";
            config.Save();

            // With false the file is only read, so the saved IDRelations and switch values must
            // come back from disk.
            var read = new IoTToolkitConfig(file, false);
            Assert.Equal("1,2,3", read.Automation.IDRelations);
            Assert.True(read.Automation.SetFunctionSwitch && read.Automation.SetDormancyCheckTime);
            File.Delete(file);
        }
    }
}
