// Stand-in for the game's chat server: `ChatServer HOST PORT`, run on loopback (127.0.0.1).
using System;
using System.Net;
using System.Threading;

static class Program
{
	static int Main (string[] args)
	{
		if (args.Length != 2){
			Console.Error.WriteLine ("usage: ChatServer HOST PORT");
			return 2;
		}
		ChatServer server = new ChatServer (IPAddress.Parse (args[0]), int.Parse (args[1]));
		server.Start ();
		Console.WriteLine ("Chat server listening on " + args[0] + ":" + server.Port);
		Thread.Sleep (Timeout.Infinite);
		return 0;
	}
}
