// Runs the management server's stand-in until stopped: dotnet run -- <prefix> <folder> <token>
using Stubs;

using var server = new ConfigServer(args[0], args[1], args[2]);
server.Start();
Console.WriteLine($"Serving {args[1]} at {args[0]}");
await Task.Delay(Timeout.Infinite);
