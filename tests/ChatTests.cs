/*
 * Tests the chat client's ChatService end to end, against a real ChatServer on loopback and
 * against a FakeServer socket that the test writes raw frames to. The constructor gives each test
 * a fresh server, and StartService records every status change in statuses and every delivered
 * message in received. Tests wait on results with RunUntil from EngineLoop. Guest and FakeServer
 * use ChatFrame directly, so a test can see what other members receive, or feed the client merged,
 * split or malformed frames. Dispose stops the service, then the server, then closes everything
 * listed in open.
 */
using System.Net;
using System.Net.Sockets;
using ChatClientUnity;
using ChatShared;
using ChatShared.MiscUtil.Conversion;
using ChatShared.Packets;
using UnityEngine;
using Xunit;
using static EngineLoop;

public class ChatTests : IDisposable
{
    /// <summary>
    /// Not readonly because DroppedConnectionFailsPendingAndLogsInAgain swaps in a new server on
    /// the same port. Port 0 means the actual number must be read back through server.Port.
    /// </summary>
    ChatServer server = new ChatServer(IPAddress.Loopback, 0);
    /// <summary>
    /// Filled in order by onServiceStatusChange. Tests compare the whole list, so an extra or
    /// repeated status fails them.
    /// </summary>
    readonly List<ChatServiceStatus> statuses = new List<ChatServiceStatus>();
    /// <summary>
    /// One entry per message: each batch handed to onReceiveChatMessage is flattened here, tagged
    /// with the target kind and id it came for.
    /// </summary>
    readonly List<(ChatMessageTarget target, long id, ChatMessage message)> received = new List<(ChatMessageTarget, long, ChatMessage)>();
    /// <summary>
    /// Guests and fake servers, closed in Dispose even when a test fails before closing them.
    /// </summary>
    readonly List<IDisposable> open = new List<IDisposable>();

    public ChatTests()
    {
        server.Start();
    }

    public void Dispose()
    {
        // ChatService is static, so it must be stopped here or one test's session would carry into
        // the next.
        ChatService.Stop();
        server.Stop();
        open.ForEach(o => o.Dispose());
    }

    ChatServiceConfig StartService(string identifier, int port)
    {
        var config = new ChatServiceConfig();
        config.serverIp = "127.0.0.1";
        config.serverPort = port;
        config.SetGuestLoginData(identifier, identifier + " nick");
        config.onServiceStatusChange = s => statuses.Add(s);
        config.onReceiveChatMessage = (target, id, messages) =>
        {
            foreach (var m in messages)
                received.Add((target, id, m));
        };
        ChatService.Start(config);
        return config;
    }

    /// <summary>
    /// Waits only for the first status and requires it to be Connected. Later statuses append after
    /// index 0.
    /// </summary>
    ChatServiceConfig Login(string identifier)
    {
        var config = StartService(identifier, server.Port);
        RunUntil(() => statuses.Count > 0);
        Assert.Equal(ChatServiceStatus.Connected, statuses[0]);
        return config;
    }

    /// <summary>
    /// Hands back the same object once done is set, so a call can be wrapped inline, as in
    /// Wait(ChatService.Ping()).result.
    /// </summary>
    static T Wait<T>(T result) where T : ChatServiceAsyncResultBase
    {
        RunUntil(() => result.done);
        return result;
    }

    long Channel(string name)
    {
        return Wait(ChatService.GetNamedChannel(name)).channelId;
    }

    static ChatMessage Text(string text)
    {
        return new ChatMessage { text = text };
    }

    /// <summary>
    /// A second guest that speaks the protocol from the test.
    /// </summary>
    class Guest : IDisposable
    {
        readonly TcpClient tcp;
        public long userid;

        /// <summary>
        /// Logs in as a guest, using identifier for both login values, then blocks for the
        /// LoginReply. The 5-second ReceiveTimeout makes a missing reply fail the test instead of
        /// hanging it.
        /// </summary>
        public Guest(int port, string identifier)
        {
            tcp = new TcpClient("127.0.0.1", port);
            tcp.ReceiveTimeout = 5000;
            var login = new LoginPacket();
            login.WriteGuestMethodBody(identifier, identifier);
            Send(ChatOpcode.Login, login);
            userid = Expect<LoginReplyPacket>(ChatOpcode.LoginReply).userid;
        }

        public void Send(ChatOpcode opcode, PacketBase packet)
        {
            ChatFrame.Write(tcp.GetStream(), opcode, packet);
        }

        /// <summary>
        /// Reads exactly one frame and fails if its opcode differs, so frames must be expected in
        /// the order they were sent.
        /// </summary>
        public T Expect<T>(ChatOpcode expected) where T : PacketBase, new()
        {
            Assert.True(ChatFrame.Read(tcp.GetStream(), out var opcode, out var body));
            Assert.Equal(expected, opcode);
            return ChatFrame.Read<T>(body);
        }

        // Requests are handled in order: once the Pong is back, the server has done the rest.
        public void Sync()
        {
            Send(ChatOpcode.Ping, new PingPacket { requestId = 7 });
            Assert.Equal(7, Expect<PongPacket>(ChatOpcode.Pong).requestId);
        }

        /// <summary>
        /// Sync expects Pong as the very next frame. So after the join, no other frame may reach
        /// this guest before the Pong, and the join is done before the caller goes on.
        /// </summary>
        public long Join(string name)
        {
            Send(ChatOpcode.GetChannel, new GetChannelPacket { requestId = 1, name = name });
            long id = Expect<GetChannelReplyPacket>(ChatOpcode.GetChannelReply).channelId;
            Send(ChatOpcode.JoinChannel, new JoinChannelPacket { channel = id });
            Sync();
            return id;
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }

    /// <summary>
    /// Listing the guest in open lets Dispose close its socket even when an assertion fails first.
    /// </summary>
    Guest NewGuest(string identifier)
    {
        var guest = new Guest(server.Port, identifier);
        open.Add(guest);
        return guest;
    }

    [Fact]
    public void LoginGivesConnectedAndUserId()
    {
        Login("alice");

        Assert.True(ChatService.userid > 0);
    }

    [Fact]
    public void StartAgainWithTheSameConfigReportsAgain()
    {
        var config = Login("alice");

        // Starting again with a config that is already running must still add a second Connected
        // status, not be skipped.
        ChatService.Start(config);
        RunUntil(() => statuses.Count == 2);

        Assert.Equal(ChatServiceStatus.Connected, statuses[1]);
    }

    [Fact]
    public void EmptyIdentifierGivesLoginError()
    {
        // An empty identifier gives LoginError as the only status, with no Connected before it.
        StartService("", server.Port);
        RunUntil(() => statuses.Count > 0);

        Assert.Equal(new[] { ChatServiceStatus.LoginError }, statuses);
    }

    [Fact]
    public void SameNameGivesSameChannelAnonymousOnesDiffer()
    {
        Login("alice");

        long lobby = Channel("lobby");
        // Each anonymous request gives a fresh channel, different from the other anonymous one and
        // from the named lobby.
        var anonymous1 = Wait(ChatService.GetAnonymousChannel());
        var anonymous2 = Wait(ChatService.GetAnonymousChannel());

        Assert.Equal(lobby, Channel("lobby"));
        Assert.Equal(ChatErrorCode.None, anonymous1.result);
        Assert.NotEqual(anonymous1.channelId, anonymous2.channelId);
        Assert.NotEqual(lobby, anonymous1.channelId);
    }

    [Fact]
    public void ChannelMessageIsConfirmedAndReachesMembersAndHistory()
    {
        Login("alice");
        var bob = NewGuest("bob");
        // Bob joins first so that he is a member when alice sends. Alice then resolves the same
        // name and must get the same id.
        long room = bob.Join("room");
        Assert.Equal(room, Channel("room"));
        ChatService.JoinChannel(room);

        // Waiting on each send in turn fixes the order "hello" then "again", which both the
        // received and history checks rely on.
        var first = Wait(ChatService.SendChatMessage(ChatMessageTarget.Channel, room, Text("hello")));
        Wait(ChatService.SendChatMessage(ChatMessageTarget.Channel, room, Text("again")));

        Assert.Equal(ChatErrorCode.None, first.result);
        // Only the first frame is read from bob; "again" stays unread on his socket.
        var atBob = bob.Expect<ReceiveChatMessagePacket>(ChatOpcode.ReceiveChatMessage);
        Assert.Equal(room, atBob.targetIdentifier);
        Assert.Equal(ChatService.userid, atBob.chatMessage[0].sender);
        Assert.Equal("hello", atBob.chatMessage[0].text);
        // The sender also gets its own channel messages back through onReceiveChatMessage.
        Assert.Equal(new[] { "hello", "again" }, received.Select(r => r.message.text));

        received.Clear();
        // History arrives through the same callback, not through a result object. That is why
        // received is cleared first and then waited on by count.
        ChatService.QueryHistory(null, ChatMessageTarget.Channel, room, 10);
        RunUntil(() => received.Count == 2);
        Assert.Equal(new[] { "hello", "again" }, received.Select(r => r.message.text));
        Assert.All(received, r => Assert.Equal((ChatMessageTarget.Channel, room), (r.target, r.id)));
    }

    [Fact]
    public void MessageToChannelNotJoinedIsRefused()
    {
        Login("alice");
        long other = Channel("other");

        // Alice resolved the channel but never joined it, so the send completes with NotFound
        // rather than hanging.
        var sent = Wait(ChatService.SendChatMessage(ChatMessageTarget.Channel, other, Text("hello")));

        Assert.Equal(ChatErrorCode.NotFound, sent.result);
    }

    [Fact]
    public void MutedMemberGetsNothing()
    {
        Login("alice");
        var bob = NewGuest("bob");
        long room = bob.Join("quiet");
        ChatService.JoinChannel(room);
        ChatService.SetChannelOption(room, ChatChannelOptionBool.Mute, true);

        // The reply follows the messages the server sends for this one.
        Wait(ChatService.SendChatMessage(ChatMessageTarget.Channel, room, Text("shh")));

        // Mute covers only alice's own delivery: bob, who did not mute, still gets the message.
        Assert.Empty(received);
        Assert.Equal("shh", bob.Expect<ReceiveChatMessagePacket>(ChatOpcode.ReceiveChatMessage).chatMessage[0].text);
    }

    [Fact]
    public void MessageToUserReachesThatUser()
    {
        Login("alice");
        var bob = NewGuest("bob");

        // The target is the id bob got in his LoginReply.
        var sent = Wait(ChatService.SendChatMessage(ChatMessageTarget.User, bob.userid, Text("hi bob")));

        Assert.Equal(ChatErrorCode.None, sent.result);
        var atBob = bob.Expect<ReceiveChatMessagePacket>(ChatOpcode.ReceiveChatMessage);
        // At the recipient, a user message is tagged with the sender's id, not the recipient's
        // own.
        Assert.Equal((ChatMessageTarget.User, ChatService.userid), (atBob.target, atBob.targetIdentifier));
        Assert.Equal("hi bob", atBob.chatMessage[0].text);
    }

    [Fact]
    public void QueryUserAndPing()
    {
        Login("alice");

        var known = Wait(ChatService.QueryUser("alice"));
        // An unknown name still completes, with NotFound as its result.
        var unknown = Wait(ChatService.QueryUser("nobody"));
        var ping = Wait(ChatService.Ping());

        Assert.Equal((ChatErrorCode.None, ChatService.userid), (known.result, known.userid));
        Assert.Equal(ChatErrorCode.NotFound, unknown.result);
        Assert.Equal(ChatErrorCode.None, ping.result);
    }

    [Fact]
    public void SecondLoginKicksFirstAndServiceStaysIdle()
    {
        Login("carol");

        // A second login as carol on another connection ends the first session.
        var other = NewGuest("carol");
        RunUntil(() => statuses.Count == 2);
        // After 20 more frames the list must still hold exactly two entries, so a kicked client
        // does not log in again by itself.
        Frames(20);

        Assert.Equal(new[] { ChatServiceStatus.Connected, ChatServiceStatus.Disconnected }, statuses);
        var ping = ChatService.Ping();
        // While kicked, a new request stays pending instead of failing at once.
        Assert.False(ping.done);
        // The second carol session still gets answers after the kick.
        other.Sync();

        // Stop still cancels what the kick left pending.
        ChatService.Stop();
        Assert.Equal((true, ChatErrorCode.Cancelled), (ping.done, ping.result));
    }

    [Fact]
    public void StopCancelsPendingRequests()
    {
        Login("alice");

        // Stop follows the request with no wait in between, so the ping cannot have been answered.
        // Stop itself must complete it as Cancelled.
        var ping = ChatService.Ping();
        ChatService.Stop();

        Assert.True(ping.done);
        Assert.Equal(ChatErrorCode.Cancelled, ping.result);
    }

    [Fact]
    public void DroppedConnectionFailsPendingAndLogsInAgain()
    {
        Login("alice");
        int port = server.Port;
        server.Stop();
        // The new server reuses the old port so that the client's reconnect reaches it.
        server = new ChatServer(IPAddress.Loopback, port);
        server.Start();

        // The client notices the drop when it next writes.
        var pings = new List<PingAsyncResult>();
        // A fresh ping goes out each round, because the drop shows up only on a write. The loop
        // ends once any ping has failed with NetError.
        RunUntil(() =>
        {
            pings.Add(ChatService.Ping());
            return pings.Any(p => p.done && p.result == ChatErrorCode.NetError);
        });
        // The third status is the login to the replacement server.
        RunUntil(() => statuses.Count == 3);

        Assert.Equal(new[] { ChatServiceStatus.Connected, ChatServiceStatus.Disconnected, ChatServiceStatus.Connected }, statuses);
        Assert.Equal(ChatErrorCode.None, Wait(ChatService.Ping()).result);
    }

    /// <summary>
    /// A server played by the test, to send frames as it likes.
    /// </summary>
    class FakeServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        TcpClient? client;

        public FakeServer() { listener.Start(); }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public NetworkStream Stream { get { return client!.GetStream(); } }

        /// <summary>
        /// Waits up to five seconds for the client to connect and returns false instead of blocking
        /// forever.
        /// </summary>
        public bool Accept()
        {
            var accept = listener.AcceptTcpClientAsync();
            if (!accept.Wait(5000))
                return false;
            client = accept.Result;
            client.ReceiveTimeout = 5000;
            return true;
        }

        public T Expect<T>(ChatOpcode expected) where T : PacketBase, new()
        {
            Assert.True(ChatFrame.Read(Stream, out var opcode, out var body));
            Assert.Equal(expected, opcode);
            return ChatFrame.Read<T>(body);
        }

        /// <summary>
        /// Turns one frame into bytes, so a test can send several in one write or split one across
        /// writes.
        /// </summary>
        public static byte[] Frame(ChatOpcode opcode, PacketBase packet)
        {
            var ms = new MemoryStream();
            ChatFrame.Write(ms, opcode, packet);
            return ms.ToArray();
        }

        public void Dispose()
        {
            client?.Close();
            listener.Stop();
        }
    }

    /// <summary>
    /// Starts the service as dave against a fake server and consumes its Login frame. No LoginReply
    /// is sent, so the login stays unanswered until a test writes one.
    /// </summary>
    FakeServer StartOnFake()
    {
        var fake = new FakeServer();
        open.Add(fake);
        StartService("dave", fake.Port);
        Assert.True(fake.Accept());
        fake.Expect<LoginPacket>(ChatOpcode.Login);
        return fake;
    }

    [Fact]
    public void FramesArrivingTogetherOrSplitBothParse()
    {
        var fake = StartOnFake();
        // The ping goes out while the login is still unanswered.
        var ping = ChatService.Ping();
        int requestId = fake.Expect<PingPacket>(ChatOpcode.Ping).requestId;

        // LoginReply and Pong go out in one write, so the client must parse two frames that arrive
        // back to back.
        byte[] two = FakeServer.Frame(ChatOpcode.LoginReply, new LoginReplyPacket { result = ChatErrorCode.None, userid = 42 })
            .Concat(FakeServer.Frame(ChatOpcode.Pong, new PongPacket { requestId = requestId })).ToArray();
        fake.Stream.Write(two);
        RunUntil(() => ping.done && statuses.Count == 1);
        Assert.Equal((ChatServiceStatus.Connected, 42L), (statuses[0], ChatService.userid));

        var query = ChatService.QueryUser("erin");
        requestId = fake.Expect<QueryUserPacket>(ChatOpcode.QueryUser).requestId;
        byte[] reply = FakeServer.Frame(ChatOpcode.QueryUserReply, new QueryUserReplyPacket { requestId = requestId, result = ChatErrorCode.None, userid = 43 });
        // Only 3 bytes of the reply are sent, so the query must stay pending through 10 frames.
        // The rest of the bytes completes it.
        fake.Stream.Write(reply, 0, 3);
        Frames(10);
        Assert.False(query.done);
        fake.Stream.Write(reply, 3, reply.Length - 3);
        Wait(query);
        Assert.Equal(43, query.userid);
    }

    [Fact]
    public void LengthUnderFourPutsClientInErrorAndItReconnects()
    {
        var fake = StartOnFake();
        var ping = ChatService.Ping();
        fake.Expect<PingPacket>(ChatOpcode.Ping);

        // A frame length of 3, written as a 4-byte little-endian int, is too short. The client
        // must fail the pending ping with NetError, report Disconnected and then connect again,
        // which the second Accept checks.
        fake.Stream.Write(EndianBitConverter.Little.GetBytes(3));
        RunUntil(() => ping.done);

        Assert.Equal(ChatErrorCode.NetError, ping.result);
        Assert.Equal(new[] { ChatServiceStatus.Disconnected }, statuses);
        Assert.True(fake.Accept());
    }

    [Fact]
    public void ResumingFromPauseSendsPing()
    {
        var fake = StartOnFake();

        // A pause and resume must make the client send a Ping ahead of the next request, so the
        // fake sees Ping first and QueryUser second.
        EngineHost.SendApplicationPause(true);
        EngineHost.SendApplicationPause(false);
        ChatService.QueryUser("after");

        fake.Expect<PingPacket>(ChatOpcode.Ping);
        fake.Expect<QueryUserPacket>(ChatOpcode.QueryUser);
    }
}
