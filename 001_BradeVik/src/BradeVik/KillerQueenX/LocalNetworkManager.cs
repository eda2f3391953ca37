/*
 * Stands in for a network link when the game runs its own LocalSimulation, and adds simulated
 * latency and packet loss. Outgoing server commands are queued with a due time half the simulated
 * latency ahead of this manager's clock. DispatchServerCommands serializes each due batch through
 * a shared bit stream into the simulation. ReceiveGameState records a state whenever the server
 * actor's sim tick advances and schedules it half the latency later. When that state falls due, it
 * becomes a snapshot for this actor that the loss roll may drop before it reaches the caller's
 * game. The clock moves only through AdvanceTime, so nothing queued becomes due unless the caller
 * advances it.
 */
using System.Collections.Generic;
using System.IO;
using GameLogic;
using GameLogic.ClientCommands;
using GameLogic.ServerCommands;
using GameLogic.Utility;
using BradeVik.KillerQueenX.Utility;
using NetLib;
using PlayerId = System.String;

namespace BradeVik.KillerQueenX
{
    using UnityEngine;

    public class LocalNetworkManager : INetworkManager
    {
        /// <summary>
        /// Set once in the constructor; it tags commands sent into the simulation and selects which
        /// actor's snapshot is built from a delayed state.
        /// </summary>
        public int actorNr { get; set; }
        public LocalSimulation localSim;

        /// <summary>
        /// History of the states recorded on each new sim tick; it is handed to the serializer when
        /// building a snapshot for the actor.
        /// </summary>
        private GameHistory gameHistory = new GameHistory(60);
        /// <summary>
        /// History used on the receiving side when a generated snapshot is read back into the
        /// caller's game.
        /// </summary>
        private GameHistory receivedHistory = new GameHistory(60);

        /// <summary>
        /// A batch of server commands waiting for its due time; instances are recycled through a
        /// pool, so the list may still hold an earlier batch until cleared.
        /// </summary>
        private class DelayedServerCommand
        {
            public float time;
            public List<ServerCommand> serverComands = new List<ServerCommand>();
        }

        /// <summary>
        /// A recorded state plus the client commands the simulation produced on that tick; both are
        /// delivered to the caller together.
        /// </summary>
        private class DelayedGameState
        {
            public GameState gameState;
            public float time;
            public List<ClientCommand> clientCommands = new List<ClientCommand>();
        }

        /// <summary>
        /// Last server-actor sim tick already recorded; a state is only recorded when the tick is
        /// greater, so frames without a new tick add nothing.
        /// </summary>
        private uint lastSimTick = 0;
        private ObjectPool<DelayedServerCommand> delayedServerCommandsPool = ObjectPoolFactory.Create<DelayedServerCommand>();
        private List<DelayedServerCommand> delayedServerCommands = new List<DelayedServerCommand>();
        private ObjectPool<DelayedGameState> delayedGameStatesPool = ObjectPoolFactory.Create<DelayedGameState>();
        private List<DelayedGameState> delayedGameStates = new List<DelayedGameState>();
        /// <summary>
        /// The manager's own clock in the units of dT, advanced only by AdvanceTime; every due time
        /// is measured against it.
        /// </summary>
        private float time = 0;
        /// <summary>
        /// An entry counts as due if its due time is within 0.001 of the clock, so float rounding
        /// in the summed dT values cannot hold it back for an extra frame.
        /// </summary>
        private const float timeEpsilon = 0.001f;

        public float simulatedLatency => Game.gameConfiguration.debugParams.simulatedLatency;
        /// <summary>
        /// Each direction gets half, e.g. simulatedLatency 0.2 puts a command into the sim 0.1
        /// after sending and a state in front of the client 0.1 after recording, 0.2 for the round
        /// trip.
        /// </summary>
        public float halfTripLatency => simulatedLatency * 0.5f;
        public float simulatedPacketLoss => Game.gameConfiguration.debugParams.simulatedPacketLoss;
        /// <summary>
        /// Loss 0.3 gives threshold 3; the integer Random.Range(1, 10) yields 1 to 9, so rolls 4 to
        /// 9 pass and 6 of 9 states arrive. The cast truncates (0.25 gives 2), 0 lets every roll
        /// pass and 1.0 drops all.
        /// </summary>
        private int packetLossRandomThreshold => (int)(this.simulatedPacketLoss * 10);

        /// <summary>
        /// One 1 MB buffer serves both command serialization and snapshot generation; each use
        /// seeks to 0 and overwrites it, so every write must be read back before the next use.
        /// </summary>
        private MemoryStream memoryStream;
        private byte[] memoryBuffer;

        public bool connected => true;

        private ServerCommandSerializer serverCommandSerializer = new ServerCommandSerializer();
        private GameStateSerializer gameStateSerializer = new GameStateSerializer();
        private BitStreamWriter bitStreamWriter = new BitStreamWriter();
        private BitStreamReader bitStreamReader = new BitStreamReader();
        private List<MemoryStream> _statesReceived = new List<MemoryStream>();
        public List<MemoryStream> statesReceived => _statesReceived;

        public LocalNetworkManager(LocalSimulation localSim, int actorNr)
        {
            this.localSim = localSim;
            this.actorNr = actorNr;
            this.memoryBuffer = new byte[1024 * 1024];
            this.memoryStream = new MemoryStream(memoryBuffer);

            // Falls back to "P1" when the platform client returns no account.
            string displayName = "P1";
            var account = GameManager.GMInstance.platformClient.GetAccount();
            if (account != null)
            {
                displayName = account.displayName;
            }
            // for simplicity we assume that local players are player 1-4 index
            var game = GameManager.GMInstance;
            var players = new List<ReservedPlayer>(); 
            // One reserved player per active local input, all under the same actorNr; only input
            // id 0 is marked party leader.
            foreach (int inputId in game.inputManager.ActiveInputIds()) {
                ReservedPlayer player = new ReservedPlayer();
                player.SetActorNrInputId(actorNr, inputId);
                player.partyLeader = inputId == 0;
                players.Add(player);
            }
            localSim.game.AssignReservedPlayers(actorNr, players, displayName);
        }

        public void SendCommand(ServerCommand command, SendCommandFlags flags)
        {
            // Queued, not delivered: the command reaches the simulation only when
            // DispatchServerCommands runs after the clock has reached time + halfTripLatency.
            var delayedCommand = CreateDelayedServerCommand();
            delayedCommand.time = time + halfTripLatency;
            // Cleared because a pooled instance can still carry commands from its previous use.
            delayedCommand.serverComands.Clear();
            delayedCommand.serverComands.Add(command);
        }

        public void SendCommands(List<ServerCommand> commands, SendCommandFlags flags)
        {
            var delayedCommand = CreateDelayedServerCommand();
            delayedCommand.time = time + halfTripLatency;
            delayedCommand.serverComands.Clear();
            // The entries are copied into the pooled list, so the caller's list can be reused
            // after this returns.
            delayedCommand.serverComands.AddRange(commands);
        }

        public NetChannelError PeekLastError()
        {
            // The local path has no channel errors to report, so this and GetLastError always
            // return OK.
            return NetChannelError.OK;
        }

        public NetChannelError GetLastError()
        {
            return PeekLastError();
        }

        DelayedServerCommand CreateDelayedServerCommand()
        {
            // Appending on creation keeps the queue in send order, which is the order
            // DispatchServerCommands drains it in.
            var delayedCommand = delayedServerCommandsPool.New();
            delayedServerCommands.Add(delayedCommand);
            return delayedCommand;
        }

        void FreeDelayedServerCommand(DelayedServerCommand command)
        {
            delayedServerCommandsPool.Free(command);
            delayedServerCommands.Remove(command);
        }

        DelayedGameState CreateDelayedGameState()
        {
            var delayedCommand = delayedGameStatesPool.New();
            delayedGameStates.Add(delayedCommand);
            return delayedCommand;
        }

        void FreeDelayedGameState(DelayedGameState gameState)
        {
            delayedGameStatesPool.Free(gameState);
            delayedGameStates.Remove(gameState);
        }

        /// <summary>
        /// Commands take a serialize-then-deserialize round trip through the shared buffer instead
        /// of being handed over as objects, and arrive tagged with this manager's actorNr.
        /// </summary>
        void SendCommandsToSim(List<ServerCommand> commands)
        {
            this.memoryStream.Seek(0, SeekOrigin.Begin);
            this.bitStreamWriter.SetStream(this.memoryStream);
            this.serverCommandSerializer.Serialize(this.bitStreamWriter, commands);
            this.bitStreamWriter.Flush();

            this.memoryStream.Seek(0, SeekOrigin.Begin);
            this.bitStreamReader.SetStream(this.memoryStream, 0);
            localSim.ReceiveCommands(this.bitStreamReader, this.actorNr);
        }

        public void AdvanceTime(float dT)
        {
            time += dT;        
        }

        public void DispatchServerCommands()
        {
            DelayedServerCommand command = this.delayedServerCommands.Count > 0 ? this.delayedServerCommands[0] : null;
            // Only the head entry is tested, so draining stops at the first entry not yet due and
            // no batch overtakes one queued before it. E.g. time 0.1499 against due 0.15 passes
            // through the epsilon.
            while (command != null && (Mathf.Abs(time - command.time) < timeEpsilon || time >= command.time))
            {
                FreeDelayedServerCommand(command);
                var commands = command.serverComands;
                SendCommandsToSim(commands);

                command = this.delayedServerCommands.Count > 0 ? this.delayedServerCommands[0] : null;
            }
        }

        public void Reset()
        {
            // With lastSimTick back at 0, the next sim tick above 0 is recorded again.
            this.lastSimTick = 0;
        }

        public bool ReceiveGameState(Game game, List<ClientCommand> clientCommands)
        {
            bool hasNewState = false;
            uint simTick = localSim.game.GetServerActor().simTick;
            // Records at most one state per call, and only when the server actor has advanced
            // since the last recorded tick.
            if (simTick > this.lastSimTick)
            {
                // The state returned by AddHistory, not the sim's live state, is the one that gets
                // queued and later serialized.
                var gameState = this.gameHistory.AddHistory(localSim.game.gameState);

                DelayedGameState delayedGameState = CreateDelayedGameState();
                delayedGameState.time = time + halfTripLatency;
                delayedGameState.gameState = gameState;
                // The client commands of this tick are captured now so they are delivered
                // alongside the matching state.
                localSim.game.GetClientCommands(delayedGameState.clientCommands);
                this.lastSimTick = simTick;
            }

            DelayedGameState currentGameState = this.delayedGameStates.Count > 0 ? this.delayedGameStates[0] : null;
            while (currentGameState != null && (Mathf.Abs(time - currentGameState.time) < timeEpsilon || time >= currentGameState.time))
            {
                // During spectate playback the snapshot comes from the recorder; when it has no
                // more, the next match is loaded instead.
                if (localSim.game.spectateRecorder.isPlaying)
                {
                    hasNewState = localSim.game.spectateRecorder.ReceiveSnapshot(game, clientCommands);
                    if (!hasNewState)
                    {
                        // In the past we were busy sending back messages to the server that we finished the game.
                        // We've moved so far that now it's no longer required, and we let the local client know that we can
                        // go back to the main menu.
                        SpectateManager.LoadNextMatch();
                    }
                }
                else if (localSim.game.debugGameRecorder.isPlaying)
                {
                    // Debug playback copies the delayed state whole, bypassing serialization and
                    // the loss roll.
                    currentGameState.gameState.CopyTo(game.gameState);
                    hasNewState = true;
                }
                else
                {
                    // Stays 0 when the delayed state has no entry for this actor, so nothing is
                    // deserialized even if the loss roll passes.
                    int length = 0;
                    var actorState = currentGameState.gameState.GetActor(actorNr);
                    if (actorState != null)
                    {
                        // mixing up the actorNr here (using the destination actorNr) does not break local 
                        // networking, since we farm this back into ReceivedSnapshot. 
                        GameState gameState = localSim.game.gameState;
                        // The sim's state is swapped for the delayed one so the serializer builds
                        // the snapshot from that tick; it is restored right after.
                        localSim.game.gameState = currentGameState.gameState;

                        this.memoryStream.Seek(0, SeekOrigin.Begin);
                        this.bitStreamWriter.SetStream(this.memoryStream);
                        this.gameStateSerializer.GenerateSnapshotForActor(
                            this.bitStreamWriter,
                            localSim.game,
                            this.gameHistory,
                            actorState.actorNr,
                            actorState.serverSimTick,
                            false,
                            out length
                            );
                        this.bitStreamWriter.Flush();
                        localSim.game.gameState = gameState;
                    }
                    // One loss roll per due state; a dropped state still counts as consumed and is
                    // freed below.
                    int value = UnityEngine.Random.Range(1, 10);
                    if (value > this.packetLossRandomThreshold)
                    {
                        hasNewState = true;
                        if (length > 0)
                        {
                            this.memoryStream.Seek(0, SeekOrigin.Begin);
                            this.bitStreamReader.SetStream(this.memoryStream, 0);
                            // Reads back exactly the length bytes the serializer reported, from
                            // the start of the shared buffer.
                            this.gameStateSerializer.ReceiveSnapshot(this.bitStreamReader, game, this.receivedHistory, this.actorNr, game.gameState, length, false);
                        }
                    }
                }
                
                // Client commands are handed over even when the snapshot was dropped or never
                // built.
                clientCommands.AddRange(currentGameState.clientCommands);
                FreeDelayedGameState(currentGameState);
                currentGameState = this.delayedGameStates.Count > 0 ? this.delayedGameStates[0] : null;
            }
            // Reflects the assignments across all due entries; in the spectate branch a later
            // entry can set it back to false.
            return hasNewState;
        }

        public void SetNickname(string nickname)
        {
        }

        public string PrepareForConnection()
        {
            // Nothing to prepare locally, so an empty string is returned.
            return "";
        }

        public void Disconnect()
        {
            // Removes this actor and its queued command batches from the simulation.
            localSim.RemoveActor(actorNr);
        }

        public void OnDestroy()
        {
            // Shuts down the simulation's game, which this manager treats as its own to end.
            if (localSim != null)
            {
                localSim.game.Shutdown();
            }            
        }
    }
}
