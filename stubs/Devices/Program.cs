// Starts the device stand-ins on loopback: the IoT gateway (TCP) and the PLC (UDP).
// dotnet run --project stubs/Devices -- [iotPort] [plcPort]
using System;
using System.Threading;
using Devices;

var gateway = new IoTGateway(args.Length > 0 ? int.Parse(args[0]) : 8000);
var plc = new Plc(args.Length > 1 ? int.Parse(args[1]) : 8001);
Console.WriteLine($"IoT网关替身：127.0.0.1:{gateway.Port}，PLC替身：127.0.0.1:{plc.Port}");
Thread.Sleep(Timeout.Infinite);
