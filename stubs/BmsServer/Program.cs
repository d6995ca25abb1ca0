// Stand-in for the BMS server (not part of these sources): starts BmsServer.cs on 127.0.0.1 and prints
// the address and a one-time enrollment code. Usage: dotnet run --project stubs/BmsServer [-- PORT]
// Each line typed afterwards prints a fresh code for a device of the profile id given on that line
// (an empty line: a device without profile). Ctrl+C stops it; all state is in memory.
using BmsServer;

await using var server = await BmsStandIn.StartAsync(args.Length > 0 ? int.Parse(args[0]) : 0);
Console.WriteLine($"BMS-Stand-in läuft: {server.Url}");
Console.WriteLine($"Zertifikat (SHA-256): {server.Fingerprint}");
Console.WriteLine("Verbindungscode (Administrator, einmal gültig):");
Console.WriteLine(server.NewCode());
Console.WriteLine("Profilkennung + Enter: ein Code für ein Gerät dieses Profils. Strg+C beendet.");
_ = Task.Run(() =>
{
    while (Console.ReadLine() is { } line)
        Console.WriteLine(server.NewCode(line.Trim() is { Length: > 0 } p ? p : null));
});
await server.WaitForShutdownAsync();
