// Stand-in (stubs/): starts the local RFC 3161 time-stamp server for XmlSigner's XAdES-T.
// Usage: dotnet run --project stubs/TsaStub -- http://127.0.0.1:8318/
using TsaStub;

string url = args.Length > 0 ? args[0] : "http://127.0.0.1:8318/";
var server = new TsaServer(url);
server.Start();
Console.WriteLine($"TSA stub sluša na {url} — upišite taj URL u polje URL TSA servera (XAdES-T). Ctrl+C za kraj.");

using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
server.Stop();
