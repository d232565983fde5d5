// Backend stand-in for the BrireVo client: a plain in-memory replacement of the real backend
// server, which can't be had here. It serves the paths of shared/backend-api.md on
// http://localhost:3000 (where the client's appsettings.json points). Tests start it in-process
// through BackendServer.StartAsync on a free 127.0.0.1 port.
using BackendStub;

BackendServer server = await BackendServer.StartAsync(args.FirstOrDefault() ?? "http://localhost:3000");
Console.WriteLine($"Backend stand-in listening on {server.Url}");
await server.WaitForShutdownAsync();
