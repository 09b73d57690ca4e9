// STAND-IN for the Ixterel community backend, started for a run:
//   dotnet run --project stubs/Backend -- [port] [seed folder]
// then point the program at it with IXTEREL_API_URL=http://127.0.0.1:<port>/. IXTEREL_ADMIN_KEY sets
// the key the community review calls must send.
using IxterelBackend;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var seed = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "seed");
using var server = BackendStandIn.Start(port, Directory.Exists(seed) ? seed : null);
server.AdminKey = Environment.GetEnvironmentVariable("IXTEREL_ADMIN_KEY");
Console.WriteLine($"Ixterel backend stand-in on {server.BaseUri} (IXTEREL_API_URL={server.BaseUri}); Ctrl+C to stop");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
