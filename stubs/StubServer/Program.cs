// Stand-in server for the outside hosts the program talks to (Naver search-ad API, search results,
// the program's own backend). Not the real services: see stubs/StubServer/StubHost.cs.
StubServer.StubHost.Build(args).Run();
