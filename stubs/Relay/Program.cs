/*
 * Stand-in for the relay and licensing server, for running and testing on this machine only:
 * dotnet run --project stubs/Relay -- --urls http://127.0.0.1:5080
 */
GalleLio.Stubs.RelayApp.Create(args).Run();
