// Stand-in for the conveyor line's IoT gateway and its modules (a device, not rebuilt): stations 1-4 with
// 3 belts each, speaking the program's wire (one JSON IoTMessage a line over TCP, loopback only).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IoTToolkit;

namespace Devices
{
    public class IoTGateway
    {
        readonly TcpListener listener;
        readonly Dictionary<int, IoTParameter> stations = new Dictionary<int, IoTParameter>();
        readonly Dictionary<int, List<ConveyorIOTState>> states = new Dictionary<int, List<ConveyorIOTState>>();
        bool eStopped;

        public bool BlockDisable { get; private set; }
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <param name="port">0: any free port, see Port</param>
        public IoTGateway(int port)
        {
            for (ushort no = 1; no <= 4; no++)
                Store(new IoTParameter
                {
                    StationNo = no, UpStreamNo = (ushort)(no - 1), DownStreamNo = (ushort)(no + 1), ConveyorBeltNum = 3,
                    ConveyorBeltParaList = Enumerable.Range(0, 3).Select(_ => new ConveyorBeltPara { FuncSelectSwitch = 1, FirstSpeedTarget = 100 }).ToList()
                });
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() => { while (true) Serve(listener.AcceptTcpClient()); }) { IsBackground = true }.Start();
        }

        void Store(IoTParameter parameter)
        {
            var old = states.GetValueOrDefault(parameter.StationNo) ?? new List<ConveyorIOTState>();
            stations[parameter.StationNo] = parameter;
            states[parameter.StationNo] = Enumerable.Range(1, parameter.ConveyorBeltNum).Select(no =>
                old.FirstOrDefault(s => s.ConveyorNo == no) ?? new ConveyorIOTState { StationNo = parameter.StationNo, ConveyorNo = no }).ToList();
        }

        void Serve(TcpClient client) => new Thread(() =>
        {
            using (client)
            {
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                try
                {
                    for (string line; (line = reader.ReadLine()) != null;)
                    {
                        Console.WriteLine("IoT <- " + line);
                        lock (stations)
                        {
                            var answer = Answer(IoTMessage.Parse(line));
                            if (answer != null)
                                writer.WriteLine(answer);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("IoT连接结束：" + ex.Message);
                }
            }
        }) { IsBackground = true }.Start();

        IoTMessage Answer(IoTMessage message)
        {
            IEnumerable<int> changed;
            switch (message.Cmd)
            {
                case "ReadParameter" when stations.TryGetValue(message.StationNo ?? 0, out var parameter):
                    return new IoTMessage { Cmd = "Parameter", Parameter = parameter };
                case "WriteParameter" when stations.ContainsKey(message.Parameter.StationNo):
                    Store(message.Parameter);
                    return new IoTMessage { Cmd = "Parameter", Parameter = message.Parameter };
                case "StartStop" when !(message.Start == true && eStopped):
                    changed = states.Keys.Where(no => message.StationNo == null || no == message.StationNo).ToList();
                    foreach (var state in changed.SelectMany(no => states[no]))
                        (state.Running, state.Speed) = (message.Start.Value, message.Speed.Value);
                    break;
                case "EStop":
                    eStopped = true;
                    changed = states.Keys.ToList();
                    foreach (var state in states.Values.SelectMany(s => s))
                        state.Running = false;
                    break;
                case "Reset":
                    eStopped = false;
                    return null;
                case "BlockDisable":
                    BlockDisable = message.Disable.Value;
                    return null;
                default:
                    return null;
            }
            return new IoTMessage
            {
                Cmd = "State",
                State = new IoTState { Items = changed.Select(no => new IoTStateItem { StationNo = (ushort)no, ConveyorIOTStateList = states[no] }).ToList() }
            };
        }
    }
}
