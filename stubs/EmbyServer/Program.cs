// Stand-in for the Emby server program: starts the plug-in with the seed's data until Ctrl+C.
using System.Runtime.InteropServices;
using EmbyServer;

string? Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

var data = Option("--data");
var seed = Option("--seed");
if (data is null || seed is null)
{
    Console.Error.WriteLine("Aufruf: dotnet run --project stubs/EmbyServer -- --data <Ordner> --seed <seed.json> [--dashboard-port 8096]");
    return 2;
}

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
using (StandInHost.Start(data, seed, int.Parse(Option("--dashboard-port") ?? "8096")))
{
    stop.Wait();
}
return 0;
