// Command line entry of the stand-in for every server the app calls:
//   dotnet run --project stubs/ServiceStandIn -- --port 5080 --seed stubs/ServiceStandIn/seed.json
using ServiceStandIn;

int port = 5080;
string seed = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--seed") seed = args[i + 1];
}

using var server = new StandInServer();
server.Start(port, seed);
Console.WriteLine($"ServiceStandIn listening on {server.BaseUrl} (Ctrl+C stops it)");

var stopped = new ManualResetEventSlim();
Console.CancelKeyPress += (sender, e) =>
{
    e.Cancel = true;
    stopped.Set();
};
AppDomain.CurrentDomain.ProcessExit += (sender, e) => stopped.Set();
stopped.Wait();
