// Runs the licence server stand-in by hand: dotnet run --project stubs/license-server [port]
var port = args.Length > 0 ? int.Parse(args[0]) : 47210;
using var server = PanotourStudio.Stubs.LicenseServerStandIn.Start(port);
Console.WriteLine($"授权服务器替身 http://localhost:{port}/ ：一律拒绝。按 Ctrl+C 停止。");
// It listens until it is stopped, also when started in the background with no terminal.
await Task.Delay(Timeout.Infinite);
