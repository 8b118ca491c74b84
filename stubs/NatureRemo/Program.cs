// Starts the Nature Remo stand-in (see NatureRemoDevice.cs):
//   dotnet run --project stubs/NatureRemo -- <port> [signal.json]
using NatureRemo;

if (args.Length < 1 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: NatureRemo <port> [signal.json]");
    return 2;
}

using var device = new NatureRemoDevice(port, args.Length > 1 ? args[1] : null);
Console.WriteLine($"Nature Remo stand-in listening on http://127.0.0.1:{port}/messages");
await Task.Delay(Timeout.Infinite);
return 0;
