// Starts the relay stand-in: dotnet run --project stubs/Relay -- PORT DATA-FILE CODE [CODE ...]
if (args.Length < 3) { Console.Error.WriteLine("Usage: Relay PORT DATA-FILE CODE [CODE ...]"); return 2; }
await using var relay = await RelayStandIn.Start(int.Parse(args[0]), args[1], args[2..]);
Console.WriteLine($"Relay stand-in on http://127.0.0.1:{args[0]}, writing {args[1]}");
await relay.WaitForShutdownAsync();
return 0;
