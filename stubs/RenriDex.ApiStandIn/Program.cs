// Stand-in for the product's API server, run from the command line:
//   dotnet run --project stubs/RenriDex.ApiStandIn -- --urls http://127.0.0.1:5080
using RenriDex.ApiStandIn;

await using var server = await StandInServer.StartAsync(args);
await server.WaitForShutdownAsync();
