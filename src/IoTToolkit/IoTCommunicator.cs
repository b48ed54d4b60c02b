/*
 * Sends commands to the IoT gateway over TCP, one JSON IoTMessage per line, and reads its lines on
 * a background thread started by Connect. Send writes through the shared writer under a lock.
 * Request also sets the shared reply source and blocks until Handle completes it with a Parameter
 * line for the same station. State lines and all failures are raised as events, posted to the
 * SynchronizationContext captured at construction when there is one. Disconnect clears client
 * first, so the receive thread of the closed connection ends without an error event.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace IoTToolkit
{
    /// <summary>
    /// 与IoT网关之间的一条消息：每行一个JSON对象
    /// </summary>
    public class IoTMessage
    {
        /// <summary>
        /// Null properties are left out when writing, so each command carries only what it sets;
        /// Reset, for example, becomes {"Cmd":"Reset"}.
        /// </summary>
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        public string Cmd { get; set; }
        public int? StationNo { get; set; }
        public bool? Start { get; set; }
        public SpeedType? Speed { get; set; }
        public bool? Disable { get; set; }
        public IoTParameter Parameter { get; set; }
        public IoTState State { get; set; }

        /// <summary>
        /// Send relies on this, because StreamWriter.WriteLine(object) writes the object's
        /// ToString, which here is the JSON line.
        /// </summary>
        public override string ToString() => JsonSerializer.Serialize(this, options);
        /// <summary>
        /// A line of just null deserializes to null and becomes InvalidDataException here;
        /// malformed JSON throws JsonException instead, and Handle reports both.
        /// </summary>
        public static IoTMessage Parse(string line) =>
            JsonSerializer.Deserialize<IoTMessage>(line, options) ?? throw new InvalidDataException("消息为空");
    }

    /// <summary>
    /// 通过TCP与IoT网关通讯
    /// </summary>
    public class IoTCommunicator
    {
        readonly SocketConfig config;
        /// <summary>
        /// Captured on the constructing thread; when it is null, events run on the receive thread
        /// itself.
        /// </summary>
        readonly SynchronizationContext context = SynchronizationContext.Current;
        TcpClient client;
        StreamWriter writer;
        readonly object requestLock = new object();
        /// <summary>
        /// The pending request, with the awaited station number as its AsyncState; each Request
        /// replaces it, and after a timeout it stays set until the next one.
        /// </summary>
        TaskCompletionSource<IoTParameter> reply;

        public int DefaultTimeout { get; set; } = 1000;
        public event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;
        public event EventHandler<StateReceivedEventArgs> StateReceived;

        public IoTCommunicator(SocketConfig config) => this.config = config;

        public void Connect()
        {
            var own = client = new TcpClient();
            client.Connect(config.IP, config.Port);
            writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            var reader = new StreamReader(client.GetStream());
            new Thread(() => Receive(own, reader)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Clearing client before Close matters: the read failure caused by Close then finds client
        /// != own and raises no ErrorOccurred, and a later Send throws InvalidOperationException.
        /// </summary>
        public void Disconnect()
        {
            var own = client;
            client = null;
            writer = null;
            own?.Close();
        }

        /// <summary>
        /// The station number is stored boxed as a ushort, so Handle's Equals matches only a reply
        /// whose StationNo boxes to the same type and value.
        /// </summary>
        public IoTParameter ReadParameter(ushort stationNo) => Request(new IoTMessage { Cmd = "ReadParameter", StationNo = stationNo }, stationNo);
        public IoTParameter WriteParameter(IoTParameter parameter) => Request(new IoTMessage { Cmd = "WriteParameter", Parameter = parameter }, parameter.StationNo);
        /// <summary>
        /// A null stationNo is omitted from the JSON; no reply is awaited, and any states arrive
        /// through StateReceived.
        /// </summary>
        public void StartStop(int? stationNo, bool start, SpeedType speed) =>
            Send(new IoTMessage { Cmd = "StartStop", StationNo = stationNo, Start = start, Speed = speed });
        public void Reset() => Send(new IoTMessage { Cmd = "Reset" });
        public void EStop() => Send(new IoTMessage { Cmd = "EStop" });
        public void BlockDisableChanged(bool disable) => Send(new IoTMessage { Cmd = "BlockDisable", Disable = disable });

        /// <summary>
        /// 一次只等一个回复；只收所请求站号（AsyncState）的回复，超时后才到的别站回复不会被当成本次的
        /// </summary>
        IoTParameter Request(IoTMessage message, ushort stationNo)
        {
            // Only one request waits at a time; concurrent callers queue on this lock, each for up
            // to DefaultTimeout milliseconds.
            lock (requestLock)
            {
                // The local waiting keeps this request's source even after a later Request
                // replaces reply.
                var waiting = reply = new TaskCompletionSource<IoTParameter>(stationNo, TaskCreationOptions.RunContinuationsAsynchronously);
                Send(message);
                // Example: a request for station 1 times out and one for station 2 follows; a late
                // reply for station 1 then meets AsyncState 2 and is ignored.
                if (!waiting.Task.Wait(DefaultTimeout))
                    throw new TimeoutException($"等待IoT模块的回复超时（{DefaultTimeout}毫秒）");
                // The source is only ever completed with TrySetResult, never faulted, so Result
                // returns the parameter.
                return waiting.Task.Result;
            }
        }

        void Send(IoTMessage message)
        {
            // writer is read once, so a Disconnect running concurrently cannot null it between the
            // check and the write.
            var current = writer ?? throw new InvalidOperationException("未连接IoT网关");
            // Locking the writer keeps lines from callers on different threads from interleaving;
            // AutoFlush sends each line at once.
            lock (current)
                current.WriteLine(message);
        }

        void Receive(TcpClient own, StreamReader reader)
        {
            Exception error;
            try
            {
                // ReadLine returns null when the gateway closes the connection and throws when the
                // socket is closed or reset.
                for (string line; (line = reader.ReadLine()) != null;)
                    Handle(line);
                error = new IOException("IoT网关关闭了连接");
            }
            catch (Exception ex)
            {
                error = ex;
            }
            // After Disconnect client is null, and after a new Connect it is a different object;
            // either way the end of this old connection stays silent.
            if (client == own)
                Raise(ErrorOccurred, new ErrorOccurredEventArgs("与IoT网关的连接已断开", error));
        }

        /// <summary>
        /// Each bad line is reported with its text and reading goes on, so one malformed message
        /// does not end the connection.
        /// </summary>
        void Handle(string line)
        {
            try
            {
                var message = IoTMessage.Parse(line);
                if (message.Cmd == "Parameter")
                {
                    var waiting = reply;
                    // A reply with no waiting request, no Parameter or a different station is
                    // dropped without an error.
                    if (Equals(waiting?.Task.AsyncState, message.Parameter?.StationNo))
                        waiting.TrySetResult(message.Parameter);
                }
                else if (message.Cmd == "State")
                    Raise(StateReceived, new StateReceivedEventArgs(message.State));
                else
                    throw new InvalidDataException("未知的命令：" + message.Cmd);
            }
            catch (Exception ex)
            {
                Raise(ErrorOccurred, new ErrorOccurredEventArgs("无法处理IoT模块的消息：" + line, ex));
            }
        }

        /// <summary>
        /// The handler is passed in as its value at raise time; Post is asynchronous, so the
        /// receive thread does not wait for the subscribers.
        /// </summary>
        void Raise<T>(EventHandler<T> handler, T args)
        {
            if (context == null)
                handler?.Invoke(this, args);
            else
                context.Post(_ => handler?.Invoke(this, args), null);
        }
    }
}
