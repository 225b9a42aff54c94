// Stand-in for the vendor's shop API (see StandInServer.cs): dotnet run -- [--port N] [--news news.json]
using LicenseServer;

string? newsFile = null;
var port = 5088;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--news") newsFile = args[i + 1];
}

using var server = new StandInServer(newsFile, port);
Console.WriteLine($"Shop API stand-in on {server.BaseAddress} (licences and trials are refused).");
Console.WriteLine($"Set VELTELIO_NEWS_API_URL to {server.BaseAddress} for the news; only the licence tests point the shop clients here. Ctrl+C ends.");
await Task.Delay(Timeout.Infinite);
