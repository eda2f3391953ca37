using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GameLogic;
using GameLogic.Base;
using GameLogic.ClientCommands;
using GameLogic.ServerCommands;
using GameLogic.Utility;
using GameServerHost;
using NetLib;
using Tests.NetLib;
using Xunit;
using Logger = GameLogic.Tests.Logger;
using Version = GameLogic.Utility.Version;

namespace Tests.Server
{
	using Client = global::NetLib.Client;

	/// <summary>
	/// A GameServer started as GameManager.StartLocalServer starts it (on a thread of its own, through
	/// the server program's configuration), on 127.0.0.1 and a free port, and NetLib clients that speak
	/// to it as the game client's RemoteNetworkManager does.
	/// </summary>
	public class GameServerTests : IDisposable
	{
		static readonly Stopwatch clock = Stopwatch.StartNew();

		GameServer gameServer;
		Thread serverThread;
		ushort port;
		List<Remote> remotes = new List<Remote>();

		public GameServerTests()
		{
			Assert.True(Context.Initialize(new Logger()));
			port = (ushort)ServerClientTests.FreePort();
			serverThread = Start(port, out gameServer, out _);
		}

		/// <summary>
		/// Starts a GameServer as StartLocalServer does, on its own thread, at 127.0.0.1 and the port; with a
		/// backend's address, as the server program does with --backend.
		/// </summary>
		internal static Thread Start(ushort port, out GameServer gameServer, out GameServer.StartupConfig config, string backend = null)
		{
			GameServer server = gameServer = Program.Create("127.0.0.1", port, new Logger(), out config, backend);
			GameServer.StartupConfig startupConfig = config;
			var thread = new Thread(() => server.Start(startupConfig, Program.ServerConfig()));
			thread.Start();
			return thread;
		}

		public void Dispose()
		{
			gameServer.QueueEvent(GameServer.ServerEvent.Type.Shutdown);
			serverThread.Join(10000);
			foreach (var remote in remotes)
				remote.client.Destroy();
		}

		/// <summary>
		/// One connection to the server: what arrives is kept by channel, as the client reads it.
		/// </summary>
		internal class Remote
		{
			public Client client = new Client(Program.ServerConfig(), "0.0.0.0", Constants.PROTOCOL_ID, clock.Elapsed.TotalSeconds);
			public int actorNr = -1;
			public List<byte> errors = new List<byte>();
			public List<byte[]> snapshots = new List<byte[]>();
			public List<byte[]> commands = new List<byte[]>();

			public Remote(ushort port)
			{
				client.Connect("127.0.0.1:" + port, ServerClientTests.NewToken((ulong)clock.ElapsedTicks), null);
			}

			public void Service()
			{
				client.Service(clock.Elapsed.TotalSeconds);
				NetworkEvent networkEvent;
				while (client.GetEvent(out networkEvent))
				{
					if (networkEvent.type == NetworkEvent.Type.Receive)
					{
						var message = networkEvent.message;
						var data = message.data.Take(message.bitLength / 8).ToArray();
						if (message.channel == NetChannel.ErrorChannelReliable)
							errors.Add(data[0]);
						else if (actorNr < 0 && message.channel == NetChannel.HandshakeChannelReliable)
							new BitStreamReader(data).SerializeInt(ref actorNr, 32);
						else if (message.channel == NetChannel.StateChannelUnreliable)
							snapshots.Add(data);
						else
							commands.Add(data);
					}
					client.FreeEvent(networkEvent);
				}
			}

			public void Send(byte channel, Action<BitStreamWriter> write)
			{
				var stream = new MemoryStream();
				var writer = new BitStreamWriter(stream);
				write(writer);
				writer.Flush();
				client.SendMessage(channel, stream.ToArray(), (int)stream.Length * 8);
			}

			// With the player sessions the matchmaker gave them, when it did.
			public void SendHandshake(string nickname, int playerCount, string version, IList<string> playerSessionIds = null)
			{
				var handshake = new ConnectionHandshake();
				handshake.nickname.stringValue = nickname;
				handshake.version.stringValue = version;
				for (int i = 0; i < playerCount; i++)
				{
					var player = new ConnectionHandshake.Player();
					player.playerId.stringValue = nickname + "-" + i;
					player.playerSessionId.stringValue = playerSessionIds != null ? playerSessionIds[i] : "";
					handshake.players.Add(player);
				}
				Send(NetChannel.HandshakeChannelReliable, writer => Assert.True(handshake.Serialize(writer)));
			}
		}

		internal static void Pump(Func<bool> done, params Remote[] remotes)
		{
			for (var start = clock.Elapsed; !done() && clock.Elapsed - start < TimeSpan.FromSeconds(30); Thread.Sleep(2))
			{
				foreach (var remote in remotes)
					remote.Service();
			}
			Assert.True(done());
		}

		Remote Join(string nickname, int playerCount, string version = null)
		{
			var remote = new Remote(port);
			remotes.Add(remote);
			Pump(() => remote.actorNr >= 0, remote);
			remote.SendHandshake(nickname, playerCount, version ?? Version.GetVersion(DotNetGamePlatform.Instance));
			return remote;
		}

		/// <summary>
		/// Reads a snapshot as the client does: the game's serializer, into a client game with the
		/// server's level loaded, against the snapshots already read.
		/// </summary>
		class Reader
		{
			public Game game = new Game(new Logger(), DotNetGamePlatform.Instance, new PassthroughStringSanitizer(), true);
			GameHistory history = new GameHistory(300);
			GameStateSerializer serializer = new GameStateSerializer();

			public uint Read(byte[] snapshot, int actorNr)
			{
				int levelId = game.gameState.levelId;
				serializer.ReceiveSnapshot(new BitStreamReader(snapshot), game, history, actorNr, game.gameState, snapshot.Length, false);
				if (game.gameState.levelId != levelId)
				{
					game.LoadLevel(game.gameState.levelId);
				}
				return game.GetServerActor().simTick;
			}
		}

		static uint BaseSimTick(byte[] snapshot)
		{
			uint baseSimTick = 0;
			new BitStreamReader(snapshot).SerializeUInt32(ref baseSimTick, 32);
			return baseSimTick;
		}

		[Fact]
		public void AClientShakesHandsPlaysWithInputAndReadsSnapshotsUntilTheServerShutsDown()
		{
			var remote = Join("Tester", 1);
			// The first client is the actor StartServer reserved a player for, its party's leader.
			Assert.Equal(1, remote.actorNr);
			Pump(() => remote.snapshots.Count >= 2, remote);

			var reader = new Reader();
			uint ackedTick = 0;
			foreach (var snapshot in remote.snapshots)
				ackedTick = reader.Read(snapshot, remote.actorNr);
			Assert.True(ackedTick > 0);
			var player = reader.game.gameState.players.Take(reader.game.gameState.playerCount).Single(p => p.actorNr == 1);
			Assert.Equal("Tester", player.nickname);
			Assert.True(player.partyLeader);
			Assert.NotNull(reader.game.gameState.GetActor(1));

			// Input commands acknowledge the snapshot read: the server then sends deltas against it.
			uint clientTick = 0;
			Pump(() => {
				var inputs = new List<InputCommand> { new InputCommand { inputID = 0, clientSimTick = ++clientTick, serverSimTick = ackedTick, leftAnalogX = 1f } };
				remote.Send(NetChannel.StateChannelUnreliable, writer => new ServerCommandSerializer().Serialize(writer, ServerCommandSerializer.PackInputCommands(inputs)));
				return remote.snapshots.Any(s => BaseSimTick(s) == ackedTick);
			}, remote);
			var delta = remote.snapshots.First(s => BaseSimTick(s) == ackedTick);
			Assert.True(reader.Read(delta, remote.actorNr) > ackedTick);
			Assert.True(reader.game.gameState.GetActor(1).simTick > 0);

			// The game's commands come on the command channel: joining a team's chat, for one.
			Pump(() => remote.commands.Count > 0, remote);
			var commands = new List<ClientCommand>();
			new ClientCommandSerializer().DeserializeFromBytes(commands, remote.commands[0]);
			Assert.Equal(ClientCommand.Type.TeamChatConnect, Assert.Single(commands).type);

			gameServer.QueueEvent(GameServer.ServerEvent.Type.Shutdown);
			Assert.True(serverThread.Join(10000));
			Assert.False(gameServer.isRunning);
			Pump(() => !remote.client.isConnected, remote);
		}

		[Fact]
		public void TheServerRefusesAnotherVersionAndPlayersBeyondTheFreeSlotsAndFreesTheSlotsOfOneWhoLeaves()
		{
			var other = Join("Other", 1, "0.0.0-other");
			Pump(() => other.errors.Count > 0, other);
			Assert.Equal((byte)NetChannelError.VersionMismatch, other.errors[0]);

			// A team holds four players: two full teams leave no slot for a ninth.
			var blue = Join("Blue", 4);
			var red = Join("Red", 4);
			var late = Join("Late", 1);
			Pump(() => late.errors.Count > 0, blue, red, late);
			Assert.Equal((byte)NetChannelError.OutOfPlayerSlots, late.errors[0]);

			var reader = new Reader();
			Func<int, int> playersOf = actorNr => {
				foreach (var snapshot in red.snapshots)
					reader.Read(snapshot, red.actorNr);
				red.snapshots.Clear();
				return reader.game.gameState.players.Take(reader.game.gameState.playerCount).Count(p => p.actorNr == actorNr);
			};
			Pump(() => playersOf(blue.actorNr) == 4 && playersOf(red.actorNr) == 4, blue, red);
			blue.client.Disconnect();
			Pump(() => playersOf(blue.actorNr) == 0, blue, red);
			Assert.Equal(4, playersOf(red.actorNr));
		}
	}
}
