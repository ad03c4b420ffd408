// Replaces the agent's backend on this machine; see AgentServer.cs.
ValleTra.Stubs.AgentServer.Create(args).Run();
