// Stand-in for the EvnoNo server, which is not part of this repository (see README.md):
// dotnet run --project stubs/EvnoNo.Server -- --urls http://localhost:5000

EvnoNo.Server.StandInServer.Build(args).Run();
