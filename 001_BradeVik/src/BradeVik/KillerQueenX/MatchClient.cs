/*
 * Client side of a networked match, with a per-frame order: Tick, then UpdateEntities and
 * PredictInput, which read what Tick received. Tick stamps the local inputs with client and server
 * ticks, keeps about a second of them, and sends every input the server has not yet acknowledged
 * on each frame. It then receives the game state, advances the acknowledged tick, reloads the
 * level when it changes, and routes the client commands. UpdateEntities advances the shared local
 * and remote interpolator states and per-player ones. PredictInput replays stored inputs past the
 * last acknowledged tick. Debug helpers record inputs to a per-actor file or play them back in a
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using GameLogic;
using GameLogic.Stats;
using GameLogic.Utility;
using GameLogic.ClientCommands;
using GameLogic.ServerCommands;
using BradeVik.KillerQueenX.Utility;
using Logger = BradeVik.KillerQueenX.Utility.Logger;
using PostMatchCommunicationCommand = GameLogic.ClientCommands.PostMatchCommunicationCommand;

namespace BradeVik.KillerQueenX {
    public class ClientState {
        public bool paused = false;
        public Tracker postMatchStats;

        /// <summary>
        /// Name tags default to on when the preference has never been saved; spectators get them
        /// forced on in the MatchClient constructor.
        /// </summary>
        public bool nameTagsOn = PlayerPrefs.GetInt("AlwaysShowPlayerNames", 1) == 1;

        /// <summary>
        /// Stay at -1 until a RematchCount command arrives in Tick.
        /// </summary>
        public int rematchCount = -1;
        public int shuffleCount = -1;
        public int playersAtPostMatchStart = -1;
    }

    public class MatchClient {
        public delegate void RecievePostMatchCommunication(int inputID, int actorNr);

        /// <summary>
        /// Initialised with an empty delegate so Tick can raise it with no subscribers and no null
        /// check.
        /// </summary>
        public event RecievePostMatchCommunication OnPostMatchCommmunicationRecieved = delegate { };

        public Game gameLogic;
        public ClientState clientState;

        /// <summary>
        /// Local sim tick: ProcessInput adds one per processed input batch, and Tick moves it
        /// forward if the server has acknowledged a later tick.
        /// </summary>
        public uint simTick;
        public uint lastAckdSimTick;

        public bool sentDebugMapCommand;
        public bool isMasterClient;

        public bool visualizeInterpolants;

        public INetworkManager networkManager;

        public int actorNr {
            get { return networkManager.actorNr; }
        }

        public bool isLocalMatch {
            get { return gameManager.isLocalMatch; }
        }

        public bool predictedInputEnabled = true;

        public uint simTickForVisuals {
            // Visuals follow the remote interpolator's current frame, not the local simTick.
            get { return (uint)remoteEntityInterpolatorState.currentFrame; }
        }

        public uint prevSimTick;
        public uint currSimTick;

        private List<ClientCommand> clientCommands = new List<ClientCommand>();

        private ServerCommandSerializer serverCommandSerializer = new ServerCommandSerializer();
        
        private EntityInterpolatorState localEntityInterpolatorState;
        private EntityInterpolatorState remoteEntityInterpolatorState;

        private struct PastInputCommand {
            public uint simTick;
            public List<InputCommand> inputCommands;

            public PastInputCommand(uint simTick, List<InputCommand> inputCommands) {
                this.simTick = simTick;
                // The constructor copies the inputs into a new list so later edits to the caller's
                // queue do not change the stored entry.
                this.inputCommands = new List<InputCommand>();
                this.inputCommands.AddRange(inputCommands);
            }
        }

        private List<PastInputCommand> pastInputCommands;

        private GameManager gameManager;

        public MatchClient(INetworkManager networkManager, GameManager gameManager, int levelId) {
            this.networkManager = networkManager;
            this.gameManager = gameManager;

            pastInputCommands = new List<PastInputCommand>();

            // HACK:  Make the game take specific client logic.  Need to support hooks for sounds that matter.
            gameLogic = new Game(new Logger("Client " + networkManager.actorNr), GamePlatform.Instance, gameManager.stringSanitizer, isClient: true);
            clientState = new ClientState();


            if (GameManager.GMInstance.isSpectator) {
                clientState.nameTagsOn = true;
            }


            // Load level.
            gameLogic.LoadLevel(levelId);

            // Entity interpolation state must be initialized after everything is loaded.
            localEntityInterpolatorState = new EntityInterpolatorState(true, false, actorNr);
            // The remote state uses actor 0 rather than -1 so that UpdateEntities still applies
            // it.
            remoteEntityInterpolatorState = new EntityInterpolatorState(false, false, 0);
        }

        // Replay variables
        private List<ServerCommand> recordedCommands = new List<ServerCommand>();


        // Input debug
        private List<InputCommand> debugInputCommands = new List<InputCommand>();


        public struct RecordState {
            public IBitStream recordedInputs;
            public Stream recordedInputsStream;
            public bool isRecording;
            public bool isPlaying;

            public int inputsRecorded;
            public int playbackPosition;
        }

        public RecordState recordState;


        private void DEBUGInputRecording(IEnumerable<InputCommand> commands) {
            // Only commands with inputID 0 are recorded; each call writes one packed batch and
            // counts it.
            List<InputCommand> commandsList = commands.Where(x => x.inputID == 0).ToList();

            serverCommandSerializer.Serialize((BitStreamWriter)recordState.recordedInputs, ServerCommandSerializer.PackInputCommands(commandsList, null));
            recordState.inputsRecorded++;
        }

        private List<InputCommand> DEBUGInputPlayback() {
            // At the end of the file, playback is closed and reopened from the start, so it loops.
            if (recordState.recordedInputsStream.Position == recordState.recordedInputsStream.Length) {
                // Loop it.
                DEBUGEStopPlayback();
                DEBUGStartPlayback();
            }

            serverCommandSerializer.Deserialize((BitStreamReader)recordState.recordedInputs, recordedCommands);

            debugInputCommands.Clear();
            // Entries whose payload is null are skipped; the returned list is reused and refilled
            // on each call.
            foreach (ServerCommand command in recordedCommands) {
                if (command.command != null) {
                    debugInputCommands.Add((InputCommand)command.command);
                }
            }

            return debugInputCommands;
        }

        public void DEBUGStartRecording() {
            string file = "record-" + actorNr + ".ri";

            try {
                // FileMode.Create overwrites an existing recording; if opening fails the error is
                // only logged and isRecording keeps its old value.
                recordState.recordedInputsStream = new FileStream(file, FileMode.Create);
                recordState.recordedInputs = new BitStreamWriter(recordState.recordedInputsStream);
                recordState.isRecording = true;
                recordState.inputsRecorded = 0;
            } catch {
                Debug.Log("Could not open input recording file: " + file);
            }
        }

        public void DEBUGStopRecording() {
            recordState.isRecording = false;

            ((BitStreamWriter)recordState.recordedInputs).Close();
            recordState.recordedInputsStream.Dispose();
        }

        public void DEBUGStartPlayback() {
            string file = "record-" + actorNr + ".ri";

            try {
                recordState.recordedInputsStream = new FileStream(file, FileMode.Open);

                recordState.recordedInputs = new BitStreamReader(recordState.recordedInputsStream);

                recordState.isPlaying = true;
                recordState.playbackPosition = 0;
            } catch {
                Debug.Log("Could not open input recording file: " + file);
            }
        }

        public void DEBUGEStopPlayback() {
            recordState.isPlaying = false;

            ((BitStreamReader)recordState.recordedInputs).Close();
            recordState.recordedInputsStream.Dispose();
        }

        public void SendCommand(ServerCommand command, SendCommandFlags flags = SendCommandFlags.Reliable) {
            networkManager.SendCommand(command, flags);
        }

        public void ResetInterpolation() {
            localEntityInterpolatorState.entityInterpolator.Reset();
            remoteEntityInterpolatorState.entityInterpolator.Reset();
        }

        public void Tick(float dT, List<InputCommand> inputQueue, bool active) {
            // Cleared first because ReceiveGameState fills this list for this frame only.
            clientCommands.Clear();
            
            if (inputQueue != null) {
                ProcessInput(inputQueue, active);
            }

            networkManager.DispatchServerCommands();


            // Only the master client of a local match drives the local simulation, and it does so
            // before the state is read.
            if (isMasterClient && gameManager.isLocalMatch)
                gameManager.localSim.Tick(dT);

            // HACK:  Need to check if the level is loading and not try to process any level specific commands.
            // HACK:  The simTick hasn't been received yet at this point.

            int levelBreak = gameLogic.gameState.levelBreak;

            // The server actor's tick from before this frame's state arrives; currSimTick below
            // holds the tick after it.
            prevSimTick = gameLogic.GetServerActor().simTick;

            bool gameStateReceived = networkManager.ReceiveGameState(gameLogic, clientCommands);
            if (gameStateReceived) {
                var thisActor = gameLogic.gameState.GetActor(actorNr);

                // While a debug recording plays, the acknowledged tick is not updated from the
                // server.
                if (thisActor != null && !gameManager.isPlayingDebugRecording) {
                    // If the server has acknowledged a tick beyond the local one, the local tick
                    // jumps forward to it, e.g. acked 120 with simTick 118 sets both to 120.
                    if (thisActor.simTick > simTick) {
                        Debug.Log("Last acked sim tick is larger than local sim tick!");
                        lastAckdSimTick = thisActor.simTick;
                        simTick = thisActor.simTick;
                    } else {
                        lastAckdSimTick = thisActor.simTick;
                    }
                }

                currSimTick = gameLogic.GetServerActor().simTick;

                bool levelBreakChanged = gameLogic.gameState.levelBreak != levelBreak;
                bool levelIdChanged = gameLogic.gameState.levelId != gameManager.levelId; // HACK:  Status for tutorials is still broken.  I shouldn't actually use levelId.  Should check to see if it's a tutorial after the game state is received and that should handle level loading.

                // If the level changed, let's reinitialize the game state.
                if ((levelBreakChanged || levelIdChanged) && gameLogic.gameState.gameMode != GameState.GameMode.WaitingForRankedScoreUpdate) {
                    gameLogic.LoadLevel(gameLogic.gameState.levelId);

                    if (isMasterClient) {
                        gameManager.LoadLevel(gameLogic.gameState.levelId);
                        ResetInterpolation();
                    }
                }

                // Commands are routed only when the caller passes active; otherwise they are
                // dropped for this frame.
                if (active) {
                    // HACK: We handle this here and not on the server since this allows the test matches to continue to work.
                    foreach (ClientCommand command in clientCommands) {
                        switch (command.type) {
                            case ClientCommand.Type.NonVerbalCommunication:
                                DispatchMatchManagerCommand(command);
                                break;

                            case ClientCommand.Type.PostMatchStats:
                                clientState.postMatchStats = Tracker.Deserialize((byte[])command.command);
                                break;

                            case ClientCommand.Type.PostMatchCommunicationCommand:
                                PostMatchCommunicationCommand comms = (PostMatchCommunicationCommand)command.command;
                                OnPostMatchCommmunicationRecieved(comms.inputID, comms.actorNr);
                                break;

                            case ClientCommand.Type.RematchCount:
                                RematchCountCommand countInfo = (RematchCountCommand)command.command;
                                clientState.rematchCount = countInfo.rematchCount;
                                clientState.shuffleCount = countInfo.shuffleCount;
                                clientState.playersAtPostMatchStart = countInfo.playerCountAtStart;
                                break;

                            case ClientCommand.Type.TeamChatConnect:
                                Logger.Log.Debug("----- RECEIVED TEAM CHAT COMMAND");

                                // The payload is decoded as UTF-8 to get the channel name; joining
                                // is skipped while a spectate recording plays or in a tutorial.
                                if (!gameManager.isPlayingSpectateRecording && !gameLogic.gameState.inTutorial) {
                                    var textBytes = (byte[])command.command;
                                    gameManager.voiceChatManager.ConnectToTeamVoiceChannel(System.Text.Encoding.UTF8.GetString(textBytes, 0, textBytes.Length));
                                }
                                break;

                            case ClientCommand.Type.NearWinCondition:
                                Debug.Log(" --- NEAR WIN CONDITION --- ");

                                SoundManager.PlayWarDrums();
                                break;

                            case ClientCommand.Type.TutorialLevelComplete:
                                TutorialSelection.FinishTutorialLevel((TutorialLevelCompleteCommand)command.command);

                                break;

                            default:
                                // Any type not handled above goes to the game logic.
                                gameLogic.ProcessClientCommand(command);
                                break;
                        }
                    }
                }
            }
        }

        private List<ServerCommand> serverCommandsForServer = new List<ServerCommand>();
        private List<InputCommand> unacknowledgedInputCommands = new List<InputCommand>();

        public void ProcessInput(List<InputCommand> inputQueue, bool active) {
            var serverActor = gameLogic.gameState.GetActor(Game.ServerActorNr);
            // Nothing is stamped, stored or sent until the server actor exists in the game state.
            if (serverActor != null) {
                simTick++;

                // Each input gets the new client tick and the server actor's current tick; the
                // struct is written back because indexing a list returns a copy.
                for (int i = 0; i < inputQueue.Count; i++) {
                    var ic = inputQueue[i];
                    ic.clientSimTick = simTick;
                    ic.serverSimTick = serverActor.simTick;
                    inputQueue[i] = ic;
                }

                StorePastInputCommands(inputQueue, simTick);

                var thisActor = gameLogic.gameState.GetActor(actorNr);
                if (thisActor != null) {
                    // The acknowledged tick is refreshed before sending, so only inputs newer than
                    // it go out below.
                    lastAckdSimTick = thisActor.simTick;

                    foreach (InputCommand command in inputQueue) {
                        // Inputs are applied to this client's actor right away instead of waiting
                        // for the server's state.
                        gameLogic.SaveInputCommand(command, thisActor, null);
                    }
                }

                serverCommandsForServer.Clear();
                // All stored inputs newer than the acknowledged tick are resent every call over
                // the unreliable channel, so a lost packet is covered by the next one.
                networkManager.SendCommands(ServerCommandSerializer.PackInputCommands(GetUnacknowledgeInputCommands(), serverCommandsForServer), SendCommandFlags.Unreliable);
            }
        }

        public bool IsPartyLeader() {
            bool result = false;
            // Scans the first playerCount slots, skipping empty ones, for a party leader owned by
            // this client's actor.
            for (int i = 0; i < gameLogic.gameState.playerCount; i++) {
                Player player = gameLogic.gameState.players[i];
                if (player != null && player.partyLeader && player.actorNr == actorNr) {
                    result = true;
                    break;
                }
            }
            return result;
        }

        private void DispatchMatchManagerCommand(ClientCommand command) {
            // Commands that arrive while a scene is loading are dropped, not queued.
            if (gameManager.loadingScene) {
                // Ignore commands while the level is loading.
                return;
            }

            switch (command.type) {
                case ClientCommand.Type.NonVerbalCommunication:
                    ProcessNonVerbalCommunicationCommand(command);
                    break;

                default:
                    // Unknown command.
                    break;
            }
        }

        private void ProcessNonVerbalCommunicationCommand(ClientCommand command) {
            NonVerbalCommunication nvc = (NonVerbalCommunication)command.command;

            MatchManager.Instance.ShowNonVerbalCommunication(gameLogic, nvc);
        }

        private void StorePastInputCommands(List<InputCommand> inputCommands, uint simTick) {
            PastInputCommand pasc;

            // Possible optimization instead of allocating memory, instead enqueue it to end of list, and remove beginining of list for best speed.
            if (pastInputCommands.Count > 60) // No need to store more then 1 second worth.
            {
                // Recycle
                pasc = pastInputCommands[0];
                // The struct is a copy, but its list is the same object as the stored entry's, so
                // it is refilled here before the old slot is removed.
                pasc.inputCommands.Clear();
                pasc.inputCommands.AddRange(inputCommands);
                pasc.simTick = simTick;
                pastInputCommands.RemoveAt(0);
            } else {
                // Allocate
                pasc = new PastInputCommand(simTick, inputCommands);
            }
            pastInputCommands.Add(pasc);
        }

        private List<InputCommand> getPastInputCommandList = new List<InputCommand>();

        private List<InputCommand> GetUnacknowledgeInputCommands() {
            unacknowledgedInputCommands.Clear();

            // This is potentially slow, given the number of commands.
            foreach (PastInputCommand pic in pastInputCommands) {
                // Entries are gathered in storage order; the returned list is shared and
                // overwritten on the next call.
                if (pic.simTick > lastAckdSimTick) {
                    unacknowledgedInputCommands.AddRange(pic.inputCommands);
                }
            }

            return unacknowledgedInputCommands;
        }

        private List<InputCommand> GetPastInputCommand(uint simTick, Entity serverControlledEntity) {
            List<InputCommand> result = null;

            getPastInputCommandList.Clear();


            // This is potentially slow, given the number of commands.
            foreach (PastInputCommand pic in pastInputCommands) {
                // Returns null when no stored entry matches the tick, e.g. once it has aged out of
                // the 61-entry history.
                if (pic.simTick == simTick) {
                    // When the server-controlled entity belongs to this client, the inputs that
                    // built it are filtered into a shared scratch list; otherwise the stored list
                    // itself is returned, and callers must not change it.
                    if (serverControlledEntity != null && serverControlledEntity.actorNr == actorNr) {
                        // Remove commands used to construct the server controlled entity
                        result = getPastInputCommandList;
                        foreach (InputCommand command in pic.inputCommands) {
                            if (command.inputID != serverControlledEntity.inputID) {
                                result.Add(command);
                            }
                        }
                    } else {
                        result = pic.inputCommands;
                    }
                }
            }

            return result;
        }

        public Entity GetEntityByEntityID(uint entityID) {
            return gameLogic.gameState.GetEntityByEntityID(entityID);
        }

        // Save all entities, to be used for input prediction.
        public void SaveEntityHistory(MatchManager matchManager) {
            foreach (MatchManager.GameObjectEntry entry in matchManager.gameObjects.Values) {
                EntityState entityState = entry.entityState;

                // Only entity states that keep a history are recorded.
                if (entityState != null && entityState.entityHistory != null) {
                    Entity entity = entityState.GetCurrentEntity();
                    if (entity != null) {
                        Actor actor = gameLogic.GetEntityActor(entity);

                        if (actor != null) {
                            // History is keyed by the owning actor's acknowledged tick, not by the
                            // game's tick.
                            entityState.entityHistory.AddHistory(entity, actor.simTick); // Basing the history on the actor's simTick seems to work better then rely on the game simTick  
                        }
                    } else if (entityState.entityHistory.latestEntry != null && entityState.entityHistory.latestEntry.entity.inUse) { // HACK: Currently we need to detect the starting state:  that is the player must exist. 

                        // HACK:  Add a null state after an entity is destroyed for debuging purpose only.  Otherwise, multiple entity history entries might all represent null.
                        // That could be needed in the future for other visual reasons, but it's just masquing the bug right now and likely only works in the case of single holes.
                        entityState.entityHistory.AddHistory(null, entityState.entityHistory.latestEntry.simTick + 1);
                    }
                }
            }
        }

        public void UpdateEntities(MatchManager matchManager) {
            // The shared local and remote states advance once per frame before the loop, so every
            // entity that uses them sees the same frame.
            localEntityInterpolatorState.Update(this);
            remoteEntityInterpolatorState.Update(this);

            foreach (var entry in matchManager.gameObjects) {
                EntityState entityState = entry.Value.entityState;

                if (entityState != null) {
                    EntityInterpolatorState entityInterpolatorState;
                 
                    Entity currentEntity = entityState.GetCurrentEntity();
                    // Player-controlled entities get their own state, keyed to their actor, when
                    // they are remote or when prediction is disabled.
                    if (currentEntity != null && currentEntity.isPlayerControlled && (!predictedInputEnabled || !entityState.isLocalControlled)) {
                        Actor actor = gameLogic.GetEntityActor(currentEntity);

                        if (entityState.entityInterpolatorState == null) {
                            // The constructor sizes the buffer from its own arguments before the
                            // initializer runs, so these states always use the remote size of lead
                            // frames plus one.
                            entityState.entityInterpolatorState = new EntityInterpolatorState(false, true, actor.actorNr) {
                                actorNr = actor.actorNr,
                                isLocalControlled = entityState.isLocalControlled && predictedInputEnabled,
                                isPlayerControlled = currentEntity.isPlayerControlled
                            };
                        }

                        entityInterpolatorState = entityState.entityInterpolatorState;

                        entityInterpolatorState.Update(this);
                    } else if (entityState.isLocalControlled && !GameManager.GMInstance.isPlayingDebugRecording) {
                        entityInterpolatorState = localEntityInterpolatorState;
                    } else {
                        entityInterpolatorState = remoteEntityInterpolatorState;
                    } 

                    if (entityInterpolatorState.actorNr != -1) {
                        entityState.UpdateState(entityInterpolatorState, visualizeInterpolants);
                    }
                }
            }
        }

        public void PredictInput(MatchManager matchManager) {
            // The input delay is used as the number of newest ticks that are not replayed.
            uint leadCount = (uint)Game.gameConfiguration.clientParams.inputDelayFrames;

            // Predict the player controlled entity.
            Actor self = gameLogic.gameState.GetActor(actorNr);
            if (self != null) {
                // Replay starts one tick after the last tick the server acknowledged for this
                // client's actor.
                uint beginScheduledSimTick = self.simTick + 1;

                // If we are the leader, then react straight away.
                if (beginScheduledSimTick <= simTick) {

                    uint scheduledSimTick = 0;
                    if (leadCount > 0)
                        scheduledSimTick = leadCount;

                    // Skip if false advantage.
                    if( simTick >= scheduledSimTick) {
                        // Replays run from the tick after the acknowledged one up to simTick minus
                        // the delay, e.g. acked 100, simTick 105 and delay 2 replay ticks 101 to
                        // 103.
                        uint endScheduledSimTick = simTick - scheduledSimTick;


                        ClientInputFrame clientInputFrame = new ClientInputFrame();
                        for (uint schedSimTick = beginScheduledSimTick; schedSimTick <= endScheduledSimTick; schedSimTick++) {
                            int numParentIterationsToEnable = 3; // HACK: Hard coded for the test where we want increased precision. 
                            // Child simulation is on only for the last few replayed ticks; in the
                            // example above ticks at or above 100 qualify, so all three do.
                            clientInputFrame.simulateChildren = schedSimTick >= endScheduledSimTick - numParentIterationsToEnable;

                            // Get the original input.
                            var inputCommand = GetPastInputCommand(schedSimTick, null);

                            // A missing tick ends prediction for this frame, leaving any later
                            // ticks unreplayed.
                            if (inputCommand == null) {
                                return;
                            }

                            foreach (InputCommand ic in inputCommand) {
                                clientInputFrame.currentInputCommand = ic;
                                gameLogic.ProcessInputCommand(clientInputFrame, self);
                            }

                            // Because we are re-simulating the input frames, make sure to update each entity's entity history otherwise it will falsely kick off a rollback.
                            foreach (MatchManager.GameObjectEntry entry in matchManager.gameObjects.Values) {
                                EntityState entityState = entry.entityState;
                                if (entityState != null && entityState.entityHistory != null && entityState.isLocalControlled) {
                                    entityState.entityHistory.AddHistory(entityState.GetCurrentEntity(), schedSimTick);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
