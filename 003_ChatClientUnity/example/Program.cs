/*
 * Runs one guest session against a chat server given as HOST PORT. The config carries the login
 * data and two callbacks, ChatService.Start is called, and each later step makes a request and
 * pumps engine frames until its result or callback arrives. Frames throws TimeoutException 10
 * seconds after each call, so a step with no answer ends the run. The received counter orders the
 * steps: one delivery must arrive before the history query, and the history is the second.
 */
using System;
using System.Threading;
using ChatClientUnity;
using ChatShared;
using UnityEngine;

// Plays the game's part on the engine stand-in: a guest logs in, talks in a channel, and stops.
// Usage: example HOST PORT
static class Program
{
	static void Frames (Func<bool> until)
	{
		DateTime end = DateTime.Now.AddSeconds (10);
		while (!until ()){
			if (DateTime.Now > end){
				throw new TimeoutException ("no answer from the chat server");
			}
			EngineHost.RunFrame ();
			Thread.Sleep (10);
		}
	}

	static void Main (string[] args)
	{
		ChatServiceStatus? status = null;
		int received = 0;
		ChatServiceConfig config = new ChatServiceConfig ();
		config.serverIp = args[0];
		config.serverPort = int.Parse (args[1]);
		config.SetGuestLoginData ("guest-1", "Guest One");
		config.onServiceStatusChange = s => {
			status = s;
			Console.WriteLine ("Status: " + s);
		};
		config.onReceiveChatMessage = (target, id, messages) => {
			foreach (ChatMessage m in messages){
				Console.WriteLine ("Received on " + target + " " + id + ": [" + m.timestamp + "] user " + m.sender + ": " + m.text);
			}
			received++;
		};

		ChatService.Start (config);
		Frames (() => status != null);
		if (status != ChatServiceStatus.Connected){
			return;
		}
		Console.WriteLine ("Logged in as user " + ChatService.userid);

		GetChannelAsyncResult channel = ChatService.GetNamedChannel ("lobby");
		Frames (() => channel.done);
		Console.WriteLine ("Channel lobby: " + channel.result + ", id " + channel.channelId);

		Console.WriteLine ("Join: " + ChatService.JoinChannel (channel.channelId).result);

		ChatMessage msg = new ChatMessage ();
		msg.text = "Hello, lobby!";
		SendChatMessageAsyncResult sent = ChatService.SendChatMessage (ChatMessageTarget.Channel, channel.channelId, msg);
		// Waits for both the send reply and the first delivered batch, so received is 1 before the
		// history step waits for 2.
		Frames (() => sent.done && received == 1);
		Console.WriteLine ("Send: " + sent.result);

		Console.WriteLine ("History:");
		// No result object is kept here: the history arrives through onReceiveChatMessage, and the
		// next wait is on received reaching 2.
		ChatService.QueryHistory (null, ChatMessageTarget.Channel, channel.channelId, 10);
		Frames (() => received == 2);

		QueryUserAsyncResult user = ChatService.QueryUser ("guest-1");
		Frames (() => user.done);
		Console.WriteLine ("QueryUser guest-1: " + user.result + ", user " + user.userid);

		PingAsyncResult ping = ChatService.Ping ();
		Frames (() => ping.done);
		Console.WriteLine ("Ping: " + ping.result);

		ChatService.Stop ();
		Console.WriteLine ("Stopped");
	}
}
