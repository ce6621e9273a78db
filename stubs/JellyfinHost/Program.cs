// Stand-in for the Jellyfin server's entry point: starts the host with the Access Log plugin.
await JellyfinHost.JellyfinServer.Build(args).RunAsync();
