/*
 * Records a game to a file and plays it back. Each Record call writes one snapshot for
 * RecordingActorNr followed by the client commands, and each ReceiveSnapshot reads the same pair
 * in the same order. Recording adds ".sr" to the path; playback opens the given path as passed.
 * The start calls set the isRecording and isPlaying flags and the stop calls clear them.
 */
using System.IO;
using GameLogic.ClientCommands;
using GameLogic.Utility.Extensions;
using static GameLogic.Upgrade;

namespace GameLogic.Utility
{
    public class SpectateRecorder
    {
        public const int RecordingActorNr = -1;
        public bool isRecording { get { return _isRecording; } }
        public bool isPlaying   { get { return _isPlaying; } }

        private bool _isRecording;
        private bool _isPlaying;

        private BitStreamWriter bitStreamWriter;
        private BitStreamReader bitStreamReader;
        
        private GameHistory gameHistory = new GameHistory(1);
        private GameStateSerializer gameStateSerializer = new GameStateSerializer();

        private uint lastSimTick;

        public SpectateRecorder() 
        {
            lastSimTick = 0;
        }

        public void LoadRecording(Game game, string filePath)
        {
            // Playback is refused while either mode is active. The serializer's received-tick
            // state is reset before the first snapshot is read.
            game.platform.Assert(!isPlaying, "Can't start plabyack if already playing");
            game.platform.Assert(!isRecording, "Can't start plabyack when recording");

            _isPlaying = true;
            gameStateSerializer.ResetLastSimTickReceived();

            Stream fileStream = Game.streamFactory.CreateMemoryStreamFromFile(filePath);
            bitStreamReader = new BitStreamReader(fileStream);

            game.ResetForRecording();
        }

        public void StopPlayback() {
            _isPlaying = false;
        }

        public bool ReceiveSnapshot(Game game, System.Collections.Generic.List<ClientCommand> clientCommands)
        {
            bool validSnapAndCommands = true;

            // At the end of the stream nothing is read and false is returned. Otherwise each call
            // consumes one snapshot and its commands.
            bool notEndOfStream = bitStreamReader.stream.Position < bitStreamReader.stream.Length;
            if (!notEndOfStream)
            {
                validSnapAndCommands = false;
                return validSnapAndCommands;
            }

            int localPlayerCount = 0;
            gameStateSerializer.ReceiveSnapshot(bitStreamReader, game, gameHistory, RecordingActorNr, game.gameState, localPlayerCount, false);
            ClientCommandSerializer.Serialize(bitStreamReader, clientCommands);
            
            validSnapAndCommands = true;
            
            return validSnapAndCommands;
        }

        public void StartRecording(Game game, string recordingPath) 
        {
            FileStream fileStream = new FileStream(PathWithExtension(recordingPath), FileMode.Create);
            bitStreamWriter = new BitStreamWriter(fileStream);

            _isRecording = true;
            lastSimTick = 0;
        }

        public void StopRecording() 
        {
            _isRecording = false;
            // Buffered bits are flushed before the writer closes and the file stream is disposed.
            bitStreamWriter.Flush();
            bitStreamWriter.Close();
            bitStreamWriter.stream.Dispose();
        }

        public void Record(Game game, GameHistory gameHistory)
        {
            int playerCount;
            // lastSimTick is the server tick of the previously recorded snapshot, 0 for the first
            // one after StartRecording. It is updated only after this snapshot is written.
            gameStateSerializer.GenerateSnapshotForActor(bitStreamWriter, game, gameHistory, RecordingActorNr, lastSimTick, false, out playerCount);
            lastSimTick = game.GetServerActor().simTick;
            ClientCommandSerializer.Serialize (bitStreamWriter, game.gameState.clientCommands);
        }

        public static string PathWithExtension(string path) 
        {
            return path + ".sr";
        }
    }
}
