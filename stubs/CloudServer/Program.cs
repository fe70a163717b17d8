// Stand-in for the program's upload and update server, which can't be had.
// Usage: CloudServer [prefix] [upload folder] [update folder]
using KShot.Stubs;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
var uploads = args.Length > 1 ? args[1] : "uploads";
var updates = args.Length > 2 ? args[2] : "update";

using var server = new CloudServer(prefix, uploads, updates);
server.Start();
Console.WriteLine($"Listening on {prefix} (uploads: {Path.GetFullPath(uploads)}, updates: {Path.GetFullPath(updates)}); Ctrl+C stops");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
