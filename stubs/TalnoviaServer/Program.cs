// Starts the stand-in Talnovia server (see TalnoviaServer.cs): dotnet run -- [port] [update version]
using AutoZapret.Stubs;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
using var server = new TalnoviaServer(port, args.Length > 1 ? args[1] : "4.5.13");
server.Start();
Console.WriteLine($"Talnovia stand-in server: {server.BaseAddress} (Ctrl+C stops it)");
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, eventArgs) =>
{
    eventArgs.Cancel = true;
    stop.Cancel();
};
try { await Task.Delay(Timeout.Infinite, stop.Token); }
catch (OperationCanceledException) { }
