/*
 * Runs two NetLib connections over reliable endpoints through a lossy, reordering link and checks
 * that 70000 reliable messages arrive in order, each exactly once, across the wrap of IDs and
 * sequences. Each Peer builds packets from its Connection, sends them through its Endpoint, and
 * collects what the endpoint transmits. Carry then loses, delays or delivers those packets to the
 * other peer's endpoint, which hands them to that peer's Connection. Update feeds the endpoint's
 * acks into the connection, which is how the sender learns what to resend.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NetLib;
using Reliable.IO;
using Xunit;

namespace Tests.NetLib
{
	public class ReliableOrderedTests
	{
		// One side of a link: a Connection over a reliable Endpoint, serviced as NetLib.Client
		// services its own, with the packets it transmits held for the test to lose, delay or deliver.
		unsafe class Peer : Endpoint.Listener
		{
			public Connection connection;
			public Endpoint endpoint;
			public List<byte[]> transmitted = new List<byte[]>();
			public int packetsSent;
			ServerConfig config;
			DataStream sendStream, receiveStream;

			public Peer(ServerConfig config)
			{
				this.config = config;
				connection = new Connection(config, new MessageFactory(config.maxPacketSize), 0.0);
				endpoint = new Endpoint(0, config.maxPacketSize, Constants.FRAGMENT_ABOVE, 0.0, this);
				sendStream = new DataStream(config.maxPacketSize);
				receiveStream = new DataStream(config.maxPacketSize);
			}

			public void Send()
			{
				sendStream.Clear();
				// The budget is in bits, so the byte size is multiplied by 8; the endpoint
				// supplies the sequence the packet will carry.
				connection.GeneratePacket(sendStream, config.maxPacketSize * 8, endpoint.NextPacketSequence());
				// An empty packet is not sent.
				if (sendStream.numBytes > 0)
					endpoint.SendPacket(sendStream.data, sendStream.numBytes);
			}

			public void Update(double time)
			{
				connection.AdvanceTime(time);
				endpoint.Update(time);
				int numAcks = 0;
				ushort* acks = endpoint.GetAcks(ref numAcks);
				connection.ProcessAcks(acks, numAcks);
				// Clearing the acks after processing stops the same ones from reaching the
				// connection again on the next update.
				endpoint.ClearAcks();
			}

			public void ReliableTransmitPacket(IntPtr context, int index, ushort sequence, byte* packet_data, int packet_bytes)
			{
				var packet = new byte[packet_bytes];
				// The bytes are copied into a managed array so that the test can keep the packet
				// and deliver it later.
				Marshal.Copy((IntPtr)packet_data, packet, 0, packet_bytes);
				transmitted.Add(packet);
				packetsSent++;
			}

			public int ReliableProcessPacket(IntPtr context, int index, ulong sequence, byte* packet_data, int packet_bytes)
			{
				receiveStream.Clear();
				// The received bytes go into the peer's single receive stream, which is cleared
				// first and reused for every packet.
				Marshal.Copy((IntPtr)packet_data, receiveStream.data, 0, packet_bytes);
				receiveStream.numBytes = packet_bytes;
				connection.ProcessPacket(receiveStream);
				return 1;
			}
		}

		// Loses a quarter of the packets and holds back a tenth for a later tick, so the rest overtake them.
		static void Carry(Peer from, Peer to, List<byte[]> delayed, Random random)
		{
			// Packets held back by the previous call arrive now, ahead of this call's packets but
			// after those that overtook them last time.
			var arriving = new List<byte[]>(delayed);
			delayed.Clear();
			foreach (var packet in from.transmitted)
			{
				// Each packet gets one roll: below 0.1 it is held for the next call, from 0.1 up
				// to 0.35 it is lost, and from 0.35 up it arrives now.
				double roll = random.NextDouble();
				if (roll < 0.1)
					delayed.Add(packet);
				else if (roll >= 0.35)
					arriving.Add(packet);
			}
			from.transmitted.Clear();
			foreach (var packet in arriving)
				to.endpoint.ReceivePacket(packet, packet.Length);
		}

		[Fact]
		public void LostAndOvertakenPacketsAreResentAndDeliveredInOrderOnceEachPastTheWrapOfIdsAndSequences()
		{
			const int Channel = NetChannel.CommandChannelReliable;
			// 70000 is more than a ushort can count, so the run must pass a wrap.
			const int Count = 70000;
			var config = Constants.GetServerConfig();
			var sender = new Peer(config);
			var receiver = new Peer(config);
			var random = new Random(7);
			var toReceiver = new List<byte[]>();
			var toSender = new List<byte[]>();
			var filler = new byte[1];
			int sent = 0, received = 0;
			double time = 0.0;
			try
			{
				// The tick cap only stops a run that never completes; otherwise the loop ends once
				// all messages have been received.
				for (int tick = 0; received < Count && tick < Count; ++tick)
				{
					time += 0.02;
					// Several packets a tick, each with an unreliable message, while the window of
					// unacked reliable messages stays full; the receiver's one packet a tick carries its acks.
					for (int round = 0; round < 8; ++round)
					{
						// A reliable message is queued only while the channel has room, so the
						// sender waits for acks whenever its window is full.
						if (sent < Count && sender.connection.channels[Channel].CanSendMessage())
							sender.connection.SendMessage(Channel, BitConverter.GetBytes(sent++), 32);
						sender.connection.SendMessage(NetChannel.StateChannelUnreliable, filler, 8);
						sender.Send();
					}
					receiver.connection.SendMessage(NetChannel.StateChannelUnreliable, filler, 8);
					receiver.Send();
					Carry(sender, receiver, toReceiver, random);
					Carry(receiver, sender, toSender, random);
					sender.Update(time);
					receiver.Update(time);

					Message message;
					while ((message = receiver.connection.ReceiveMessage(Channel)) != null)
					{
						// Each message carries its own index, so comparing it with the running
						// count shows order and that none is repeated or skipped.
						Assert.Equal(received++, BitConverter.ToInt32(message.data, 0));
						receiver.connection.FreeMessage(message);
					}
					foreach (var peer in new[] { sender, receiver })
					{
						// Unreliable messages are drained and freed on both sides so that they do
						// not pile up.
						while ((message = peer.connection.ReceiveMessage(NetChannel.StateChannelUnreliable)) != null)
							peer.connection.FreeMessage(message);
					}
				}
				Assert.Equal(Count, received);
				// packetsSent counts every transmission, so exceeding 65536 shows that the packet
				// sequences passed their wrap.
				Assert.True(sender.packetsSent > 65536, "packet sequences did not wrap");
			}
			finally
			{
				// finally runs even when an assertion throws, so both endpoints are destroyed
				// either way.
				sender.endpoint.Destroy();
				receiver.endpoint.Destroy();
			}
		}
	}
}
