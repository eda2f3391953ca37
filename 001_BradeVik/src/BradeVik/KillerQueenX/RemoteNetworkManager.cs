/*
 * Connects the game client to a remote server over NetLib and moves serialized commands and
 * game-state snapshots across that link. A NetworkContext tracks a state machine: ConnectToServer
 * moves it from NotConnected to Connecting, and the client's connect event moves it to
 * AwaitingHandshake. The first payload after that is read as the server handshake carrying this
 * client's actor number, and the client then sends its own handshake and becomes Connected. Update
 * pumps the client and routes payloads by state; AdvanceTime, DispatchServerCommands and
 * ReceiveGameState all call it. Disconnects and errors reset buffers and context through
 * Initialize but keep the Client.
 */
namespace BradeVik.KillerQueenX
{
    using NetLib;
    using GameLogic;
    using GameLogic.ClientCommands;
    using GameLogic.ServerCommands;
    using GameLogic.Utility;
    using GameLogic.WebService.Model;
    using System.Collections.Generic;
    using System.IO;
    using GameLogic.WebService;
    using BradeVik.KillerQueenX.Utility;
    using UnityEngine;
    using PlayerId = System.String;
    using Player = GameLogic.WebService.Model.Player;

    public class RemoteNetworkManager : INetworkManager
    {
        public Game game;
        /// Manager Implementation ///
        private class Actor
        {
            /// <summary>
            /// Filled in from the server handshake; it stays at its default until then.
            /// </summary>
            public int actorNr;
            public string nickname = "";
            public bool isSpectator;
            /// <summary>
            /// Set by ConnectToServer from the connection and read when building the outgoing
            /// handshake.
            /// </summary>
            public List<Player> players = null;
        }
        private class NetworkContext
        {
            /// <summary>
            /// NotConnected, Connecting, AwaitingHandshake, then Connected is the normal path;
            /// Disconnecting marks a local disconnect and ServerDisconnecting a server-announced
            /// one, and neither of those is recorded as an error.
            /// </summary>
            public enum State {
                NotConnected,
                Connecting,
                AwaitingHandshake,
                Connected,
                Disconnecting,
                ServerDisconnecting
            }
            
            public Actor actor = null;
            /// <summary>
            /// Clock passed to the client's Service calls, advanced only by AdvanceTime.
            /// </summary>
            public float time = 0.0f;
            public State state = State.NotConnected;
            public Client client = null;

            public void Reset() {
                // A fresh Actor drops the actor number, nickname, spectator flag and players of
                // the previous session.
                this.actor = new Actor();
                this.state = State.NotConnected;
            }
        }
        
        private NetworkContext networkContext;
        private List<ClientCommand> clientCommands;
        private ServerCommandSerializer serverCommandSerializer;
        private GameStateSerializer gameStateSerializer;
        private ClientCommandSerializer clientCommandSerializer;
        private GameHistory receivedHistory;
        
        private BitStreamReader bitStreamReader;
        private BitStreamWriter bitStreamWriter;
        private MemoryStream receiveMemoryStream;
        private byte[] receiveMemoryBuffer;
        private MemoryStream sendMemoryStream;
        private byte[] sendMemoryBuffer;
        /// <summary>
        /// Non-null means a snapshot is waiting in the receive buffer; a newer snapshot overwrites
        /// an unread one, so only the latest is decoded.
        /// </summary>
        private byte[] currentSerializedGameState;
        /// <summary>
        /// Byte size of the pending snapshot, needed because the receive buffer is larger than the
        /// data.
        /// </summary>
        private int lastSnapshotSize;
        private NetChannelError lastError;

        public bool connected => this.IsConnected();

        public int actorNr {  
            get {
                return networkContext.actor.actorNr;
            }
            set {
                // The actor number can only come from the server handshake, so assignments are
                // ignored with a warning.
                UnityEngine.Debug.LogWarning("Remote network manager actorNr cannot be set");
            } 
        }

        public delegate void ConnectedToServerEvent();
        public event ConnectedToServerEvent OnConnectedToServer;

        public RemoteNetworkManager()
        {
            // A NetLib initialization failure is only logged; construction continues and the
            // client is still created.
            if (!Context.Initialize(Game.staticLogger)) {
                UnityEngine.Debug.Log("Could not initialize NetLib");
            }

            networkContext = new NetworkContext();
            Startup();
        }

        public void SendCommand(ServerCommand command, SendCommandFlags flags)
        {
            // Wraps the command in a new list so single and batched sends share one path.
            List<ServerCommand> cmds = new List<ServerCommand>();
            cmds.Add(command);
            SendCommands(cmds, flags);
        }

        public void SendCommands(List<ServerCommand> commands, SendCommandFlags flags) {
            // Outside Connected and ServerDisconnecting, or while the client reports no
            // connection, commands are dropped without an error.
            if (IsConnected()) {
                sendMemoryStream.Seek(0, SeekOrigin.Begin);
                bitStreamWriter.SetStream(sendMemoryStream);
                serverCommandSerializer.Serialize(bitStreamWriter, commands);
                bitStreamWriter.Flush();
            
                // Sends only the bytes written, not the whole 1 MB buffer.
                SendDataToServer(sendMemoryBuffer, bitStreamWriter.GetBytesProcessed(), flags);
            }
        }

        public string PrepareForConnection() {
            // Valid only between Startup and Shutdown, since Shutdown sets the client to null.
            return networkContext.client.GetClientInfo();
        }

        public void Startup()
        {
            Utility.Logger.Log.Debug("Starting remote network manager...");
            // Initialize must run first so the buffers, serializers and context exist before the
            // client is used.
            Initialize();

            var serverConfig = Constants.GetServerConfig();
            networkContext.client = new Client(serverConfig, "0.0.0.0", 1234605616436508552ul, networkContext.time);
        }

        public void Shutdown() {
            if (networkContext.client != null)
            {
                Utility.Logger.Log.Debug("Shutting down remote network manager...");
                networkContext.client.Destroy();
                networkContext.client = null;
            }
        }

        public void ConnectToServer(Connection connection, bool spectator) {
            // Calls in any state other than NotConnected are ignored, so a second connect attempt
            // does nothing until a disconnect resets the context.
            if (networkContext.state == RemoteNetworkManager.NetworkContext.State.NotConnected) {
                UnityEngine.Debug.Log("Connecting to " + connection.ipAddress);

                // The connection token arrives base64-encoded and is decoded to raw bytes for
                // NetLib.
                var token = new NetCode.IO.Token(System.Convert.FromBase64String(connection.token));
                networkContext.client.Connect(connection.ipAddress + ":" + connection.port, token, connection.routeData);
                networkContext.state = RemoteNetworkManager.NetworkContext.State.Connecting;
                networkContext.actor.players = connection.players;
                networkContext.actor.isSpectator = spectator;
                // Clears any error from the previous session so this attempt reports its own.
                lastError = NetChannelError.OK; 
            }            
        }

        public void SetNickname(string nickname) {
            // Stored on the actor and sent in the handshake; Initialize after a disconnect resets
            // it to empty.
            networkContext.actor.nickname = nickname;
        }

        public void Disconnect() {
            // Setting Disconnecting first keeps ClientDisconnected from recording this as an
            // unexpected disconnect.
            networkContext.state = RemoteNetworkManager.NetworkContext.State.Disconnecting;
            networkContext.client.Disconnect();
            ClientDisconnected();
        }

        public void AdvanceTime(float dT) {
            networkContext.time += dT;
            Update();
        }

        public void DispatchServerCommands()
        {
            // For the remote link, dispatching just pumps the client; commands were already sent
            // by SendCommands.
            Update();
        }

        public bool ReceiveGameState(Game game, List<ClientCommand> clientCommands)
        {
            // Pumped first so packets that have just arrived are considered in this call.
            Update();
            if (currentSerializedGameState != null)
            {
                receiveMemoryStream.Seek(0, SeekOrigin.Begin);
                bitStreamReader.SetStream(receiveMemoryStream, 0);
                // Decoded from the start of the receive buffer using the stored size, then the
                // pending flag is cleared so the same snapshot is not applied twice.
                gameStateSerializer.ReceiveSnapshot(bitStreamReader, game, receivedHistory, actorNr, game.gameState, lastSnapshotSize, false);
                currentSerializedGameState = null;
                // Game actions gathered since the last snapshot are handed over only together with
                // a new snapshot.
                clientCommands.AddRange(this.clientCommands);
                this.clientCommands.Clear();
                return true;
            }
            return false;
        }

        public void ServerDisconnecting() {
            // Keeps IsConnected true so commands can still be sent while the server is winding
            // down, and a later disconnect is not treated as an error.
            networkContext.state = NetworkContext.State.ServerDisconnecting;
        }

        public NetChannelError PeekLastError() {
            return lastError;
        }

        public NetChannelError GetLastError() {
            NetChannelError lastError = PeekLastError();
            // Reading through GetLastError clears the error; PeekLastError leaves it in place.
            this.lastError = NetChannelError.OK;
            return lastError;
        }

    /// Manager Implementation End ///

        void Initialize() {
            this.serverCommandSerializer = new ServerCommandSerializer();
            this.gameStateSerializer = new GameStateSerializer();
            this.clientCommandSerializer = new ClientCommandSerializer();
            // Received history is built with 300, where the local manager uses 60.
            this.receivedHistory = new GameHistory(300);
            this.clientCommands = new List<ClientCommand>();

            this.bitStreamReader = new BitStreamReader();
            this.bitStreamWriter = new BitStreamWriter();
            this.receiveMemoryBuffer = new byte[1024 * 1024];
            this.receiveMemoryStream = new MemoryStream(this.receiveMemoryBuffer);
            this.sendMemoryBuffer = new byte[1024 * 1024];
            this.sendMemoryStream = new MemoryStream(this.sendMemoryBuffer);
            this.currentSerializedGameState = null;
            // Resets the actor and sets the state to NotConnected, but leaves the Client in place
            // for the next connect.
            this.networkContext.Reset();
        }

        bool IsConnected() {
            // Both the NetLib client and the handshake state must agree; the client being
            // connected alone is not enough during the handshake.
            return networkContext.client.isConnected && (networkContext.state == RemoteNetworkManager.NetworkContext.State.Connected || networkContext.state == RemoteNetworkManager.NetworkContext.State.ServerDisconnecting);
        }

        void ClientConnected() {
            UnityEngine.Debug.Log("Connected to server");
            // The transport is up, but game traffic waits until the server's handshake has been
            // read.
            networkContext.state = RemoteNetworkManager.NetworkContext.State.AwaitingHandshake;            
        }

        void ClientDisconnected() {
            UnityEngine.Debug.Log(string.Format("Disconnected from server - lastError: {0} state: {1}", lastError, networkContext.state));
            // An error is recorded only for an unexpected disconnect with no earlier error, so a
            // server-sent error code survives the disconnect it triggers.
            if (networkContext.state != NetworkContext.State.Disconnecting &&
                networkContext.state != NetworkContext.State.ServerDisconnecting &&
                lastError == NetChannelError.OK) {
                lastError = NetChannelError.ClientDisconnected;    
            }
            Initialize();
        }

        void ReceiveHandshake(byte[] data, int length) {
            UnityEngine.Debug.Log("Received handshake");
            int v = -1;
            bitStreamReader.SetContent(data, 0);
            // The handshake body is read as a 32-bit integer, which becomes this client's actor
            // number.
            bitStreamReader.SerializeInt(ref v, 32);

            networkContext.actor.actorNr = v;
            SendHandshake();
        }

        void ReceiveGameMessage(byte type, byte[] data, int length) {
            switch (type) {
                // The snapshot is copied out of the message so decoding can happen later in
                // ReceiveGameState.
                case (byte)ClientCommandType.GameState:
                    System.Buffer.BlockCopy(data, 0, receiveMemoryBuffer, 0, length);
                    lastSnapshotSize = length;
                    currentSerializedGameState = receiveMemoryBuffer;
                    break;
                case (byte)ClientCommandType.GameAction:
                    // Actions accumulate across messages until ReceiveGameState hands them over.
                    clientCommandSerializer.DeserializeFromBytes(this.clientCommands, data);
                    break;
                case (byte)ClientCommandType.Error:
                    // Only the first byte carries the error code, which is cast straight to
                    // NetChannelError.
                    byte firstByte = data[0];
                    HandleErrorCode(firstByte);
                    break;
                default:
                    break;
            }
        }

        void HandleErrorCode(byte errorCode) {
            lastError = (NetChannelError)errorCode;
            UnityEngine.Debug.Log("Received error: " + lastError);
            // lastError is set before Disconnect, so ClientDisconnected keeps the server's error
            // instead of replacing it.
            Disconnect();
        }

        void ReceivedPacket(byte netChannel, byte[] data, int length) {
            // Payloads in any other state, including Connecting, Disconnecting and
            // ServerDisconnecting, are dropped.
            switch (networkContext.state) {
                case NetworkContext.State.AwaitingHandshake:
                    ReceiveHandshake(data, length);
                    break;
                case NetworkContext.State.Connected:
                    ReceiveGameMessage(netChannel, data, length);
                    break;
                default:
                    break;
            }   
        }

        void SendDataToServer(byte[] data, int length, SendCommandFlags flags) {
            // Looks like inverted but SendCommandFlags have a slightly different meaning than the channel numbers
            byte channel = (flags == SendCommandFlags.None) ? (byte)1 : (byte)0;
            // The client takes a length in bits, so the byte count is multiplied by 8.
            networkContext.client.SendMessage(channel, data, length*8);
        }

        void SendBitStreamToServer(SendCommandFlags flags) {
            this.bitStreamWriter.Flush();
            SendDataToServer(sendMemoryBuffer, bitStreamWriter.GetBytesProcessed(), flags);
        }

        void SendHandshake() {
            var handshake = new ConnectionHandshake();
            handshake.isSpectator = networkContext.actor.isSpectator;
            handshake.nickname.stringValue = networkContext.actor.nickname;
            // Counts as in a party only with more than one active party member.
            handshake.inParty = GameManager.GMInstance.partyManager.activePartyMemberCount > 1;
            handshake.version.stringValue = Version.GetVersion(GamePlatform.Instance);

            // One handshake entry per player from the connection, each with its player id and
            // session id.
            for (int idx = 0; idx < networkContext.actor.players.Count; idx++) {
                Player player = networkContext.actor.players[idx];
                ConnectionHandshake.Player cPlayer = new ConnectionHandshake.Player();
                cPlayer.playerId.stringValue = player.playerId;
                cPlayer.playerSessionId.stringValue = player.playerSessionId;
                handshake.players.Add(cPlayer);
            }

            sendMemoryStream.Seek(0, SeekOrigin.Begin);
            bitStreamWriter.SetStream(sendMemoryStream);
            if (handshake.Serialize(bitStreamWriter)) {
                bitStreamWriter.Flush();
                // The handshake goes out reliable, which SendDataToServer maps to channel 0.
                SendBitStreamToServer(SendCommandFlags.Reliable);

                System.Buffer.BlockCopy(sendMemoryBuffer, 0, receiveMemoryBuffer, 0, bitStreamWriter.GetBytesProcessed());
                receiveMemoryStream.Seek(0, SeekOrigin.Begin);
                bitStreamReader.SetStream(receiveMemoryStream, 0);
                var otherHandshake = new ConnectionHandshake();
                otherHandshake.Serialize(bitStreamReader);

                // The state becomes Connected before subscribers are notified, so they can send
                // commands from the event.
                networkContext.state = NetworkContext.State.Connected;
                OnConnectedToServer.Invoke();
                UnityEngine.Debug.Log("Sent handshake");
            } else {
                // A handshake that fails to serialize ends the connection attempt through the
                // normal disconnect path.
                Disconnect();
            }
        }

        public void Update() {
            var client = networkContext.client;
            if (client != null) {
                // The client is serviced once per call with the context clock before its queued
                // events are drained.
                client.Service(networkContext.time);

                NetworkEvent networkEvent;
                while (client.GetEvent(out networkEvent)) {
                    switch (networkEvent.type) {
                        case NetworkEvent.Type.Connect:
                            ClientConnected();
                            break;
                        case NetworkEvent.Type.Payload:
                            Message message = networkEvent.message;
                            byte[] msgData = message.data;
                            // Message length is given in bits; dividing by 8 gives the byte count
                            // used by the receive handlers.
                            int msgSize = message.bitLength / 8;
                            ReceivedPacket((byte)message.channel, msgData, msgSize);
                            break;
                        case NetworkEvent.Type.Disconnect:
                            ClientDisconnected();
                            break;
                    }
                    // Once the client reports Disconnected the loop stops at once, and the current
                    // event is not passed to FreeEvent.
                    if (client.state == Client.State.Disconnected) {
                        break;
                    } else {
                        client.FreeEvent(networkEvent);
                    }
                }
            }
        }

        public void OnDestroy() {
            if (networkContext.state == RemoteNetworkManager.NetworkContext.State.Connected) {
                Disconnect();
            }
            // The client is driven through 1,000,000 steps, each advancing its clock by 0.1, about
            // 100,000 seconds in all, and serviced twice per step, since AdvanceTime also calls
            // Update.
            for (int idx = 0; idx < 1000000; idx++)  {
                AdvanceTime(0.1f);
                Update();
            }
            // The client is destroyed and NetLib deinitialized only after that pumping loop ends.
            Shutdown();
            Context.DeInitialize();
        }
        public void Reset()
        {
        }
    }
}
