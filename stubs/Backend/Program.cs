// STAND-IN for the Ixterel community backend, started for a run:
//   dotnet run --project stubs/Backend -- [port] [seed folder] [admin key]
// then point the program at it with IXTEREL_API_URL=http://127.0.0.1:<port>/
using IxterelBackend;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var seed = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "seed");
using var server = BackendStandIn.Start(port, Directory.Exists(seed) ? seed : null);
server.AdminKey = args.Length > 2 ? args[2] : Environment.GetEnvironmentVariable("IXTEREL_ADMIN_KEY");
Console.WriteLine($"Ixterel backend stand-in on {server.BaseUri} (IXTEREL_API_URL={server.BaseUri}); Ctrl+C to stop");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
