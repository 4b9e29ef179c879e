// A stand-in for the account server, which can't be had: an ASP.NET Core minimal API holding
// everything in memory, seeded from seed.json beside it. See the README.
StayFocus.Stubs.StubServer.Build(args).Run();
