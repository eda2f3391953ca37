/*
 * Round-trips the game's wire formats through a BitStreamWriter and a BitStreamReader, the way
 * server and client exchange them. ReaderOf turns a finished writer into a reader, and LoadLevel
 * gives a server and a client Game on the same level, plus a baseline that both hold of the
 * server's state. One test packs input commands with ServerCommandSerializer, each carrying one
 * button, plus one analog command, and checks that every button and quantized value survives. Two
 * tests compress the server's GameState against that baseline with GameStateSerializer and check
 * what the client rebuilds, either from a delta or from a full snapshot.
 */
using System.Collections.Generic;
using System.Linq;
using GameLogic;
using GameLogic.Base;
using GameLogic.Math;
using GameLogic.ServerCommands;
using GameLogic.Tests;
using GameLogic.Utility;
using Xunit;

namespace Tests.GameLogic
{
    public class SerializerTests
    {
        static BitStreamReader ReaderOf(BitStreamWriter writer)
        {
            // Flush writes out the bits still held in the writer, so the stream handed to the
            // reader holds the whole message.
            writer.Flush();
            return new BitStreamReader(writer.GetFullStream());
        }

        // A server and a client on the first playable level, and a baseline that both hold of the server's state.
        static GameState LoadLevel(out Game server, out Game client)
        {
            var platform = DotNetGamePlatform.Instance;
            server = new Game(new Logger(), platform, new PassthroughStringSanitizer());
            client = new Game(new Logger(), platform, new PassthroughStringSanitizer(), true);
            var level = Game.gameConfiguration.levels.First(l => l.playable);
            server.LoadLevel(level);
            client.LoadLevel(level);

            // The client's state and the baseline are both copies of the server's state, so
            // compressing and uncompressing start from the same base.
            var baseline = new GameState();
            server.gameState.CopyTo(baseline);
            server.gameState.CopyTo(client.gameState);
            return baseline;
        }

        [Fact]
        public void InputCommandsCrossTheServerCommandSerializerWithTheirQuantizedValuesAndEveryButton()
        {
            // Every button the callers name, each sent in a command of its own.
            var buttons = typeof(InputCommand.Flag).GetFields().Concat(typeof(InputCommand.Action).GetFields())
                .Select(field => (int)field.GetRawConstantValue()).ToList();
            var sent = new List<InputCommand>();
            uint tick = 100;
            foreach (int button in buttons)
            {
                // The pre-increment gives each command its own clientSimTick (101, 102, …), so the
                // received list can be matched with the sent one by index.
                sent.Add(new InputCommand { inputID = 3, clientSimTick = ++tick, serverSimTick = 90, mask = button });
            }
            var stick = new InputCommand { inputID = 3, clientSimTick = ++tick, serverSimTick = 90, throttle = 0.75f };
            stick.deltaTime = 1f / 60f;
            stick.leftAnalogX = -0.5f;
            stick.leftAnalogY = 1f;
            sent.Add(stick);

            var writer = new BitStreamWriter();
            new ServerCommandSerializer().Serialize(writer, ServerCommandSerializer.PackInputCommands(sent));
            var received = new List<ServerCommand>();
            new ServerCommandSerializer().Deserialize(ReaderOf(writer), received);

            var commands = received.Select(command => (InputCommand)command.command).ToList();
            Assert.Equal(sent.Count, commands.Count);
            var none = new InputCommand();
            for (int i = 0; i < buttons.Count; i++)
            {
                Assert.Equal(sent[i].clientSimTick, commands[i].clientSimTick);
                Assert.True(InputCommand.ButtonPressed(buttons[i], commands[i], none), "button " + buttons[i]);
                // The decoded command must press exactly its own button; a bit leaking into
                // another flag would add a second entry here.
                Assert.Equal(new[] { buttons[i] }, buttons.Where(b => InputCommand.ButtonPressed(b, commands[i], none)));
            }

            // The sender predicts with the quantized values, so the receiver must read the same ones.
            var read = commands.Last();
            // Exact equality with the sent object holds only because the sent command already
            // stores the quantized value; the tolerance check that follows bounds how far
            // quantizing moved it from 1/60.
            Assert.Equal(stick.deltaTime, read.deltaTime);
            Assert.Equal(1f / 60f, read.deltaTime, 0.00001f);
            Assert.Equal(stick.leftAnalogX, read.leftAnalogX);
            Assert.Equal(-0.5f, read.leftAnalogX, 1f / 127f);
            Assert.Equal(1f, read.leftAnalogY);
            Assert.Equal(0.75f, read.throttle);
            // The analog command was built without a mask, so no button may arrive with it.
            Assert.Equal(0, read.mask);
        }

        [Fact]
        public void GameStateDeltaAgainstABaselineRebuildsTheServerState()
        {
            GameState baseline = LoadLevel(out Game server, out Game client);
            var state = server.gameState;

            // Entities from staticEntityCount on that are in use and not marked noSerialize; the
            // test needs at least three of them.
            var dynamicEntities = state.entities.Skip(state.staticEntityCount).Where(e => e.inUse && !e.noSerialize).ToList();
            Entity moved = dynamicEntities[0], removed = dynamicEntities[1], kept = dynamicEntities[2];
            moved.pos.x += 1.3f;
            // The client has since predicted other values; what the server left unchanged must come
            // from the baseline.
            client.gameState.entities[moved.entityIndex].pos.y += 2f;
            // The test expects these predicted y values to be replaced: the moved entity gets the
            // server's y, and the kept entity gets its whole position back from the baseline.
            client.gameState.entities[kept.entityIndex].pos.y += 2f;
            removed.inUse = false;
            state.blueTeam.matchPoints = 2;
            var player = state.AddPlayer(2, 1, Team.Color.Blue, false, false);
            player.nickname = "Snail Rider";

            // The snapshot a remote actor (2) receives: positions of others' entities are quantized.
            var serializer = new GameStateSerializer();
            var delta = new BitStreamWriter();
            serializer.DeltaCompressGameState(delta, 2, server, baseline, state, false);
            var fromNothing = new BitStreamWriter();
            serializer.DeltaCompressGameState(fromNothing, 2, server, new GameState(), state, false);
            // A delta holding only these few changes must be under a quarter of the size of the
            // same state compressed against an empty GameState.
            Assert.True(delta.GetBytesProcessed() < fromNothing.GetBytesProcessed() / 4);

            new GameStateSerializer().DeltaUncompressGameState(ReaderOf(delta), 2, client, baseline, client.gameState, false);

            var to = client.gameState;
            // Actor 2 does not own this entity, so its x arrives quantized and only has to match
            // within 1/512.
            Assert.Equal(moved.pos.x, to.entities[moved.entityIndex].pos.x, 1f / 512f);
            Assert.Equal(moved.pos.y, to.entities[moved.entityIndex].pos.y);
            Assert.False(to.entities[removed.entityIndex].inUse);
            Assert.Equal(kept.pos, to.entities[kept.entityIndex].pos);
            Assert.Equal(2, to.blueTeam.matchPoints);
            Assert.Equal(state.playerCount, to.playerCount);
            Assert.Equal(new Player.ID(2, 1), to.players[player.playerIndex].id);
            Assert.Equal("Snail Rider", to.players[player.playerIndex].nickname);
        }

        [Fact]
        public void AFullSnapshotWritesTheFullSectionsOfWhatTheBaselineLeftUnchanged()
        {
            GameState baseline = LoadLevel(out Game server, out Game client);
            var state = server.gameState;
            // Only fields of the full sections change; the sections before them match the baseline.
            Entity carrier = state.entities.Skip(state.staticEntityCount).First(e => e.inUse && !e.noSerialize);
            // Each of these three fields sits in a full section, the part of the snapshot written
            // even when it matches the baseline.
            carrier.berryCount = 3;
            state.GetActor(Game.ServerActorNr).processingSimTick = 40;
            state.blueTeam.berryCount = 5;

            var writer = new BitStreamWriter();
            new GameStateSerializer().DeltaCompressGameState(writer, 2, server, baseline, state, true);
            // A marker written after the snapshot. Reading it back intact at the end proves that
            // uncompressing consumed exactly the bits that compressing wrote, no more and no
            // fewer.
            uint end = 0xC0FFEE;
            writer.SerializeUInt32(ref end, 32);
            var reader = ReaderOf(writer);
            new GameStateSerializer().DeltaUncompressGameState(reader, 2, client, baseline, client.gameState, true);

            Assert.Equal(3, client.gameState.entities[carrier.entityIndex].berryCount);
            Assert.Equal(40u, client.gameState.GetActor(Game.ServerActorNr).processingSimTick);
            Assert.Equal(5, client.gameState.blueTeam.berryCount);
            uint read = 0;
            reader.SerializeUInt32(ref read, 32);
            Assert.Equal(end, read);
        }
    }
}
