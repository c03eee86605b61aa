// Stand-in for the GALVITEC central server (not the real one): see CentralServerApp.cs.
CentralServer.CentralServerApp.Build(args).Run();
