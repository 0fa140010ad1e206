// dotnet run --project example -- 127.0.0.1:9000 plain:127.0.0.1:9001
// Each argument is a target; "plain:" marks one that is sent to once, with no cache. Each line of
// standard input is sent to every target.
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using Lorlatro.DataTransfer.Client;
using Lorlatro.DataTransfer.Stubs;

var endPoints = args.Select(a => IPEndPoint.Parse(a.StartsWith("plain:") ? a.Substring(6) : a)).ToArray();
var caches = args.Select(a => a.StartsWith("plain:") ? null : new MemoryMessageCache()).ToArray();

var client = new MultipleTargetsDataClient(endPoints, caches);

void print(object? sender, string text) => Console.WriteLine($"[{((IDataClient)sender!).ClientId}] {text}");
client.ErrorOccured += (s, e) => print(s, $"错误: {e.ErrorTitle} ({e.ErrorDetail})");
client.RuntimeInfoUpdated += (s, e) => print(s, e.RuntimeInfo);
client.MessageRecievingConfirm += (s, e) => print(s, $"已确认: id {e.MsgId}");
client.NetworkConnectedEvent += (s, e) => print(s, $"网络正常: {e.Details}");
client.NetworkProblemEvent += (s, e) => print(s, $"网络故障: {e.Details}");

client.Start();

string? line;
while ((line = Console.ReadLine()) != null)
{
    client.Append(line);
}

client.Stop();

// Waits for the confirmations, 15 seconds at most.
var clock = Stopwatch.StartNew();
while (caches.Any(c => c != null && c.Count() > 0) && clock.Elapsed < TimeSpan.FromSeconds(15))
{
    Thread.Sleep(100);
}

client.Close();
