// Stand-in for the MiteDex server (not in this repository): start with the server folder as argument.
MiteDex.Server.StandIn.Build(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory()).Run();
