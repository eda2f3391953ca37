/*
 * Tests a real Server and Client talking over loopback UDP on one thread, with a clock that the
 * test moves forward by hand. Each test creates both sides on a port found by binding a
 * short-lived socket, then connects the client with a token. Pump then services both sides over
 * and over and records their events as strings. It stops when a condition holds or after 3000
 * steps. The event lists are instance fields, and xUnit makes a new instance for each test, so
 * every test starts with empty lists.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NetLib;
using Xunit;
using Token = NetCode.IO.Token;

namespace Tests.NetLib
{
	using Server = global::NetLib.Server;
	using Client = global::NetLib.Client;

	public class ServerClientTests
	{
		const byte Reliable = NetChannel.CommandChannelReliable;
		const byte Unreliable = NetChannel.StateChannelUnreliable;

		ServerConfig config = Constants.GetServerConfig();
		/// <summary>
		/// The simulated clock starts at zero and only rises, by 0.01 per Pump step; the client
		/// also gets it when it is created.
		/// </summary>
		double time;
		List<string> serverEvents = new List<string>();
		List<string> clientEvents = new List<string>();

		public ServerClientTests()
		{
			Assert.True(Context.Initialize());
		}

		internal static uint FreePort()
		{
			using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
			{
				// Binding to port 0 lets the operating system choose an unused port; the socket
				// closes on return, so the port is not held for the caller.
				socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
				return (uint)((IPEndPoint)socket.LocalEndPoint).Port;
			}
		}

		internal static Token NewToken(ulong clientId, int timeoutSeconds = 30, byte[] privateKey = null)
		{
			string[] addresses = { "127.0.0.1:40000" };
			// The listed addresses are fixed and do not follow the test server's port; a key other
			// than the server's gives a token that the server refuses.
			return Token.Generate(addresses, addresses, -1, timeoutSeconds, clientId, Constants.PROTOCOL_ID, 0, privateKey ?? Constants.NetCodeInsecurePrivateKey);
		}

		static string Describe(NetworkEvent networkEvent)
		{
			if (networkEvent.type != NetworkEvent.Type.Receive)
				return networkEvent.type + " " + networkEvent.clientIndex;
			var message = networkEvent.message;
			// Only the bytes that cover bitLength are decoded, so "input" sent as 40 bits on
			// channel 0 shows as "0:input".
			return message.channel + ":" + Encoding.ASCII.GetString(message.data, 0, message.bitLength / 8);
		}

		// Services both sides with a rising clock until the condition holds, gathering their events.
		void Pump(Server server, Client client, Func<bool> done)
		{
			// At 10 ms per step, 3000 steps give 30 simulated seconds; the condition is checked
			// before each step, so a condition that already holds runs no steps.
			for (int i = 0; i < 3000 && !done(); ++i)
			{
				time += 0.01;
				server.Service(time);
				client.Service(time);
				NetworkEvent networkEvent;
				while (server.GetEvent(out networkEvent))
				{
					serverEvents.Add(Describe(networkEvent));
					server.FreeEvent(networkEvent);
				}
				while (client.GetEvent(out networkEvent))
				{
					clientEvents.Add(Describe(networkEvent));
					client.FreeEvent(networkEvent);
				}
				Thread.Sleep(1);
			}
			// When the loop runs out, the message lists every event each side recorded.
			Assert.True(done(), "server saw [" + string.Join(", ", serverEvents) + "], client saw [" + string.Join(", ", clientEvents) + "]");
		}

		// Runs a test against a server started on a free port and a client not yet connected to it.
		void WithServerAndClient(Action<Server, Client, string> test)
		{
			uint port = FreePort();
			var server = new Server(config, "127.0.0.1", port, Constants.PROTOCOL_ID, Constants.NetCodeInsecurePrivateKey);
			server.Start();
			var client = new Client(config, "0.0.0.0", Constants.PROTOCOL_ID, time);
			try
			{
				test(server, client, "127.0.0.1:" + port);
			}
			finally
			{
				// The client is destroyed and the server stopped even when the test throws, so the
				// port is released.
				client.Destroy();
				server.Stop();
			}
		}

		static void Send(Action<int, byte[], int> send, byte channel, string text)
		{
			var bytes = Encoding.ASCII.GetBytes(text);
			// The length is given in bits, 8 for each ASCII byte.
			send(channel, bytes, bytes.Length * 8);
		}

		[Fact]
		public void ClientConnectsWithATokenTalksOnBothKindsOfChannelAndEachSideSeesTheOtherLeave()
		{
			WithServerAndClient((server, client, address) =>
			{
				client.Connect(address, NewToken(1), null);
				Pump(server, client, () => serverEvents.Contains("Connect 0") && clientEvents.Contains("Connect 0"));
				Assert.True(client.isConnected && server.IsClientConnected(0));

				Send((channel, data, bits) => server.SendMessage(0, channel, data, bits), Reliable, "orders");
				Send((channel, data, bits) => server.SendMessage(0, channel, data, bits), Unreliable, "state");
				Send(client.SendMessage, Reliable, "handshake");
				Send(client.SendMessage, Unreliable, "input");
				Pump(server, client, () => serverEvents.Count == 3 && clientEvents.Count == 3);
				// The unreliable message, shown on channel 0, comes before the reliable one on
				// channel 1 on both sides.
				Assert.Equal(new[] { "Connect 0", "0:input", "1:handshake" }, serverEvents);
				Assert.Equal(new[] { "Connect 0", "0:state", "1:orders" }, clientEvents);

				client.Disconnect();
				Pump(server, client, () => serverEvents.Contains("Disconnect 0") && client.state == Client.State.Disconnected);
				Assert.False(server.IsClientConnected(0));

				// The same client comes back with a new token, and this time the server sends it away.
				serverEvents.Clear();
				clientEvents.Clear();
				client.Connect(address, NewToken(2), null);
				// The server gives the returning client index 0 again after the first session
				// ended.
				Pump(server, client, () => serverEvents.Contains("Connect 0") && client.isConnected);
				server.DisconnectClient(0);
				Pump(server, client, () => clientEvents.Contains("Disconnect 0"));
			});
		}

		[Fact]
		public void ATokenSignedWithAnotherKeyIsRefusedAndTheClientIsNotConnectedWhenItsTimeoutRunsOut()
		{
			WithServerAndClient((server, client, address) =>
			{
				var otherKey = new byte[32];
				otherKey[0] = 1;
				// The token has a one-second timeout and a key the server does not hold, so
				// neither side records any event before the client reaches NotConnected.
				client.Connect(address, NewToken(3, 1, otherKey), null);
				Pump(server, client, () => client.state == Client.State.NotConnected);
				Assert.Empty(serverEvents);
				Assert.Empty(clientEvents);
			});
		}

		[Fact]
		public void StartingOnAPortInUseThrowsSoTheServerCanTryTheNext()
		{
			uint port = FreePort();
			var first = new Server(config, "127.0.0.1", port, Constants.PROTOCOL_ID, Constants.NetCodeInsecurePrivateKey);
			var second = new Server(config, "127.0.0.1", port, Constants.PROTOCOL_ID, Constants.NetCodeInsecurePrivateKey);
			first.Start();
			try
			{
				// Starting a second server on a bound port throws NetLibException, and Stop is
				// still called on the server that failed to start.
				Assert.Throws<NetLibException>(() => second.Start());
				second.Stop();
			}
			finally
			{
				first.Stop();
			}
		}
	}
}
