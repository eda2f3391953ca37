/*
 * Records a game into two files and plays it back by restoring state snapshots and re-applying
 * recorded input. StartRecording opens a state-data stream (.dsr) and a metadata stream (.dsm),
 * then writes the random seed and a forced snapshot. Each later Record call appends either a
 * snapshot or the input queued by RecordInput, and each record is tagged with a 1-bit marker (0
 * snapshot, 1 input). Each snapshot's stream position goes into the metadata after a reserved
 * header, which StopRecording fills in last. Playback runs LoadRecording, then StartPlayback, then
 * repeated Play calls that read one record each and loop at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using GameLogic.Interfaces;
using GameLogic.ServerCommands;
using GameLogic.Utility;

namespace GameLogic
{
    /// <summary>
    /// Game recorder for capturing KQB games for either debugging purposes or sharing with other players.
    /// </summary>
    /// <remarks>
    /// Records the game state at snapshots incrementing the represetnation. Every snapshot it also collects the
    /// input received since the last snapshot. These can be played back to show any previously recorded KQB game.
    /// </remarks>
    public class DEBUGGameRecorder
    {
        /// <summary>
        /// Summary of a whole recording, written at the front of the metadata file only when
        /// recording stops; startTick is the server actor's simTick when recording began,
        /// snapshotRecordInterval is the tick spacing of snapshots (300, or 0 when only the opening
        /// snapshot is taken) and duration is framesRecorded converted to whole seconds at 60
        /// frames per second.
        /// </summary>
        public struct RecordingHeader
        {
            public uint startTick;
            public int framesRecorded;
            public int snapshotCount;
            public int duration;
            public int snapshotRecordInterval;

            /// <summary>
            /// Each field takes 32 bits, 20 bytes in all, matching the space StartRecording
            /// reserves with Marshal.SizeOf; the same call both reads and writes, so the field
            /// order must stay fixed for files written earlier to load.
            /// </summary>
            public void Serialize<T>( T bs ) where T : IBitStream
            {
                bs.SerializeUInt32( ref startTick, 32 );
                bs.SerializeInt( ref framesRecorded, 32 );
                bs.SerializeInt( ref snapshotCount, 32 );
                bs.SerializeInt( ref duration, 32 );
                bs.SerializeInt( ref snapshotRecordInterval, 32 );
            }
        }

        /// <summary>
        /// Locates one snapshot by the state-data stream position just before its 0 marker, so
        /// seeking there makes the next Play read that snapshot.
        /// </summary>
        public struct SnapshotMetaData
        {
            public BitStreamPosition dataOffset;

            public void Serialize<T>( T bs ) where T : IBitStream
            {
                bs.SerializeInt( ref dataOffset.position, 32 );
                bs.SerializeInt( ref dataOffset.bitOffset, 32 );
            }
        }

        /// <summary>
        /// Metadata read back by LoadRecording; the state data itself is opened later by
        /// StartPlayback using name.
        /// </summary>
        public class LoadedRecording
        {
            public bool isLoaded;
            public RecordingHeader recordingHeader;
            public SnapshotMetaData[] snapshotMetadata;
            public string name;

            public void Deserialize( BitStreamReader bs )
            {
                recordingHeader = new RecordingHeader();
                recordingHeader.Serialize( bs );
                // Entries follow the header in the order the snapshots were taken, so index i is
                // the i-th snapshot, which is how SnapshotIndexFromTick indexes this array.
                snapshotMetadata = new SnapshotMetaData[recordingHeader.snapshotCount];
                for( int i = 0; i < recordingHeader.snapshotCount; i++ )
                    snapshotMetadata[i].Serialize( bs );
            }
        }

        #region Data structures

        /// <summary>
        /// Input from one actor queued by RecordInput between two Record calls.
        /// </summary>
        public struct InputFrame
        {
            public List<ServerCommand> commands;
            public int actorNr;
        }

        #endregion

        #region Private members

        private GameStateSerializer gameStateSerializer = new GameStateSerializer();
        private ServerCommandSerializer serverCommandSerializer = new ServerCommandSerializer();
        /// <summary>
        /// Target list that ReadInputFrames deserializes each input frame into before handing it to
        /// ProcessCommands.
        /// </summary>
        private List<ServerCommand> serverCommands;
        /// <summary>
        /// Ticks between snapshots, set to 300 or 0 by StartRecording and copied from the header by
        /// LoadRecording; 0 turns off periodic snapshots.
        /// </summary>
        private int snapshotRecordInterval;

        #endregion

        #region Public members

        public bool isRecording;
        /// <summary>
        /// Server simTick at the last snapshot written; Record measures against it to decide when
        /// the next snapshot is due.
        /// </summary>
        public uint lastSimTickRecorded;
        public List<InputFrame> inputFrames;
        public RecordingHeader recordingHeader;

        public bool isPlaying;
        public uint lastSimTickPlayed;

        /// <summary>
        /// Playback range; a toTick of 0 means play to the end of the stream, and StartPlayback
        /// resets both to 0 when fromTick maps to no snapshot.
        /// </summary>
        public uint fromTick;
        public uint toTick;

        public LoadedRecording loadedRecording;
        public BitStreamReader stateBitStreamReader;
        public BitStreamWriter stateBitStreamWriter;

        public BitStreamReader metaDataBitStreamReader;
        public BitStreamWriter metaDataBitStreamWriter;

        #endregion

        public DEBUGGameRecorder()
        {
            inputFrames = new List<InputFrame>();
            serverCommands = new List<ServerCommand>();
        }

        #region Private member functions

        /// <summary>
        /// Divides the tick's distance from startTick by the interval and drops the first two
        /// results. With startTick 1000 and interval 300, tick 1950 gives 950 / 300 = 3, so index
        /// 1; tick 1200 gives 0, raised to 2, so index 0. Fails when tick precedes startTick or the
        /// index is past the last snapshot; with interval 0 it succeeds with index 0, the opening
        /// snapshot.
        /// </summary>
        uint SnapshotIndexFromTick(uint tick, out bool success)
        {
            uint index = 0;
            success = false;

            if( loadedRecording.recordingHeader.snapshotRecordInterval > 0 )
            {
                if( tick >= loadedRecording.recordingHeader.startTick )
                {
                    uint tickDiff = tick - loadedRecording.recordingHeader.startTick;

                    // the first two ticks are invalid due to some initialization sillyness (see game.cs in this function).
                    // we throw these away and return the rest of the index.
                    uint idx = System.Math.Max( (uint)(tickDiff / loadedRecording.recordingHeader.snapshotRecordInterval), 2 ) - 2;

                    if( idx < loadedRecording.snapshotMetadata.Length )
                    {
                        index = idx;
                        success = true;
                    }
                }
            }
            else
                success = true;

            return index;
        }

        /// <summary>
        /// Writes a 1 marker, the frame count, then each frame's actor number and commands, and
        /// empties the queue; it runs on every Record call that takes no snapshot, so a count of 0
        /// is written when no input arrived.
        /// </summary>
        void SaveInputFrames( Game game )
        {
            int inputFramesMarker = 1;
            stateBitStreamWriter.SerializeInt( ref inputFramesMarker, 1 );

            int inputFrameCount = inputFrames.Count;
            stateBitStreamWriter.SerializeInt( ref inputFrameCount, 32 );
            foreach( var inputFrame in inputFrames )
            {
                int actorNr = inputFrame.actorNr;
                stateBitStreamWriter.SerializeInt( ref actorNr, 32 );
                serverCommandSerializer.Serialize( stateBitStreamWriter, inputFrame.commands );
            }
            inputFrames.Clear();
        }

		/// <summary>
		/// Reads the body of an input record whose 1 marker Play has already consumed, applying
		/// each frame's commands as soon as it is read so actor numbers and order match the
		/// recording.
		/// </summary>
		private void ReadInputFrames( Game game )
        {
            int numInputFrames = 0;
            stateBitStreamReader.SerializeInt( ref numInputFrames, 32 );
            for( int i = 0; i < numInputFrames; i++ )
            {
                int actorNr = 0;
                stateBitStreamReader.SerializeInt( ref actorNr, 32 );
                serverCommandSerializer.Deserialize( stateBitStreamReader, serverCommands );
                game.ProcessCommands( serverCommands, actorNr );
            }
        }

        /// <summary>
        /// Writes the 0 marker that Play switches on, followed by the serialized game state.
        /// </summary>
        void WriteSnapshot( Game game )
        {
            int snapshotMarker = 0;
            stateBitStreamWriter.SerializeInt( ref snapshotMarker, 1 );
            gameStateSerializer.DeltaCompressGameState( stateBitStreamWriter, Game.ServerActorNr, game, null, game.gameState, true );
        }

        /// <summary>
        /// Decodes a snapshot body into game.gameState after Play has consumed its marker.
        /// </summary>
        void ReadSnapshot( Game game )
        {
            gameStateSerializer.DeltaUncompressGameState( stateBitStreamReader, Game.ServerActorNr, game, null, game.gameState, true );

            // we rebuild the world so we can set collision flags
            game.world.BuildWorld( game );
        }        

        /// <summary>
        /// Must run after the last snapshot so snapshotCount and framesRecorded are final; it
        /// overwrites the header space StartRecording reserved at the front.
        /// </summary>
        private void WriteRecordingHeader()
        {
            // Pending metadata bits are flushed before the writer seeks away from the end of the
            // entries.
            metaDataBitStreamWriter.Flush();

            // go to the start
            metaDataBitStreamWriter.Seek(0, 0);

            const float clientFixedTimeStep = 1 / 60.0f;
            // Truncates to whole seconds: 90 frames give 90 / 60 = 1.5, stored as 1.
            recordingHeader.duration = (int)(recordingHeader.framesRecorded * clientFixedTimeStep);
            recordingHeader.snapshotRecordInterval = snapshotRecordInterval;
            recordingHeader.Serialize(metaDataBitStreamWriter);
        }

        private string MetaDetaFilename(string name)
        {
            return name + ".dsm";
        }

        private string StateDataFilename(string name)
        {
            return name + ".dsr";
        }

        /// <summary>
        /// Writes meta data info for a snapshot
        /// </summary>
        /// <param name="snapshotDataOffset">The position of the snapshot in the state data stream</param>
        void WriteFrameMetaData( Game game, BitStreamPosition snapshotDataOffset)
        {
            // The count must equal the number of entries appended here, since
            // LoadedRecording.Deserialize reads exactly snapshotCount entries.
            recordingHeader.snapshotCount++;
            SnapshotMetaData md = new SnapshotMetaData();
            md.dataOffset = snapshotDataOffset;

            md.Serialize(metaDataBitStreamWriter);
        }
        #endregion

        #region Public member functions

		/// <summary>
		/// Both files are created or overwritten from name; recordIntervals true makes Record take
		/// a snapshot every 300 ticks so playback can seek, false leaves only the opening snapshot.
		/// </summary>
		public void StartRecording(Game game, string name, bool recordIntervals)
        {
            game.platform.Assert(isPlaying == false, "Recording started twice");
            game.platform.Assert( isRecording == false, "Recording started twice" );

            snapshotRecordInterval = recordIntervals ? 300 : 0;

            FileStream fileStream = new FileStream(StateDataFilename(name), FileMode.Create);
            stateBitStreamWriter = new BitStreamWriter(fileStream);
            fileStream = new FileStream(MetaDetaFilename(name), FileMode.Create);
            metaDataBitStreamWriter = new BitStreamWriter(fileStream);
            recordingHeader = new RecordingHeader();

            // initialize the tick to the current tick, not zero
            recordingHeader.startTick = game.GetServerActor().simTick;

			// Reserves the header's 20 bytes at the front of the metadata file so snapshot entries
			// start after it.
			var headerSize = Marshal.SizeOf(recordingHeader);						
            metaDataBitStreamWriter.Seek(headerSize, 0);

            lastSimTickRecorded = 0;
            isRecording = true;

            // The seed is the low 16 bits of the clock ticks, 0 to 65535, and is written as the
            // first 32 bits of the state data so StartPlayback can rebuild the same Random
            // sequence.
            game.randomSeed = ((int)DateTime.Now.Ticks) & 0xffff;
            game.random = new Random( game.randomSeed );
            stateBitStreamWriter.SerializeInt( ref game.randomSeed, 32 );

            Record( game, true );                 // start by recording a snapshot
        }

        /// <summary>
        /// Closes the state stream first, then writes the header, which needs the final counts, and
        /// closes the metadata stream.
        /// </summary>
        public void StopRecording()
        {
            Game.staticPlatform.Assert(isRecording == true, "Recording stopped twice");
            isRecording = false;
            stateBitStreamWriter.Flush();
            stateBitStreamWriter.stream.Dispose();

            // write recording header
            WriteRecordingHeader();

			metaDataBitStreamWriter.Close();
			metaDataBitStreamWriter.stream.Dispose();
		}

        /// <summary>
        /// Reads only the header and snapshot table; StartPlayback opens the state-data file by the
        /// name stored here and asserts this has run.
        /// </summary>
        public LoadedRecording LoadRecording(string name)
        {
            using( var stream = Game.streamFactory.CreateMemoryStreamFromFile(MetaDetaFilename(name)) )
            {
				metaDataBitStreamReader = new BitStreamReader(stream);
                loadedRecording = new LoadedRecording();
                loadedRecording.Deserialize(metaDataBitStreamReader);
                loadedRecording.isLoaded = true;
                loadedRecording.name = name;
                snapshotRecordInterval = loadedRecording.recordingHeader.snapshotRecordInterval;
            }
            return loadedRecording;
        }

        /// <summary>
        /// fromTick selects where playback begins, and toTick, when nonzero, where Play restarts.
        /// </summary>
        public void StartPlayback(Game game, uint fromTick = 0, uint toTick = 0 )
        {
            game.platform.Assert(isPlaying == false, "Playback started twice");
            game.platform.Assert( isRecording == false, "Cant play and record at the same time" );

            isPlaying = true;
            this.fromTick = fromTick;
            this.toTick = toTick;

            game.platform.Assert( loadedRecording.isLoaded == true, "No recording loaded" );
            game.platform.Assert( toTick == 0 || toTick >= fromTick, "When the 'to tick' is set the from tick must be set below it." );

            var stream = Game.streamFactory.CreateMemoryStreamFromFile(StateDataFilename(loadedRecording.name));
            stateBitStreamReader = new BitStreamReader(stream);
            lastSimTickPlayed = 0;

            // The seed is the first value in the state data, so it is read before any seek.
            stateBitStreamReader.SerializeInt( ref game.randomSeed, 32 );
            game.random = new Random( game.randomSeed );

            game.ResetForRecording();

            bool foundIndex;
            var idx = SnapshotIndexFromTick( fromTick, out foundIndex );
            if( foundIndex )
            {
                var md = loadedRecording.snapshotMetadata[idx];
                // Offsets point before the snapshot marker, so the next Play reads this snapshot.
                stateBitStreamReader.Seek(md.dataOffset);

                // Kickstart the rendering. The below while-loop requires the renderer tobe running to produce
                // a frame at some point. Here we run a single tick to fake this.
                float fixedTimeStep = 1 / 60.0f;
                game.Tick( fixedTimeStep );

                // Ticks on from the snapshot until the server actor's simTick reaches fromTick, so
                // playback starts at the requested tick rather than at the snapshot's; the loop
                // ends only if ticking advances that simTick.
                while( game.GetServerActor().simTick < fromTick )
                    game.Tick(fixedTimeStep);
            }
            else
            {
                // No snapshot matches fromTick, so the range is dropped and the first record after
                // the seed is played at once.
                this.fromTick = 0;
                this.toTick = 0;
                Play( game );
            }
        }

        /// <summary>
        /// Only the state stream is released; the loaded metadata stays, so StartPlayback can run
        /// again, as Play does at the end of a pass.
        /// </summary>
        public void StopPlayback(Game game)
        {
            game.platform.Assert(isPlaying == true, "Playback stopped twice");
            isPlaying = false;
            stateBitStreamReader.stream.Dispose();
        }

        /// <summary>
        /// Stores the caller's list itself, not a copy, so it must not change until the next Record
        /// writes or drops it.
        /// </summary>
        public void RecordInput(Game game, List<ServerCommand> commands, int actorNr )
        {
            game.platform.Assert( isRecording == true, "Trying to record input without asking dor it" );
            var frame = new InputFrame();
            frame.commands = commands;
            frame.actorNr = actorNr;
            inputFrames.Add( frame );
		}

        /// <summary>
        /// Each call counts one frame toward duration and appends one record. A snapshot is due
        /// when the interval is nonzero and at least that many ticks have passed since the last
        /// one, or when forceState is set: with interval 300 and the last snapshot at tick 1000,
        /// the call at tick 1300 writes one. Otherwise the queued input is written.
        /// </summary>
        public void Record(Game game, bool forceState=false)
        {
            game.platform.Assert( isRecording == true, "Recording is not started" );
            var currentTick = game.GetServerActor().simTick;
            var tickDiff = currentTick - lastSimTickRecorded;
            recordingHeader.framesRecorded++;

            if( ( snapshotRecordInterval > 0 && tickDiff >= snapshotRecordInterval ) || forceState )
            {
                // The position is taken before the marker is written, so the metadata entry points
                // at the marker.
                WriteFrameMetaData( game, stateBitStreamWriter.Position );
                WriteSnapshot( game );
                // Input queued since the last call is dropped, not written, when a snapshot is
                // taken.
                inputFrames.Clear();
                lastSimTickRecorded = currentTick;
            }
            else
                SaveInputFrames( game );
        }

        /// <summary>
        /// Replays a frame from the recording. It will always try to play a full tick so calling it multiple times will
        /// simulate faster than real-time.
        /// </summary>
        /// <returns>true if a snapshot was played or the playback was restarted</returns>
        public bool Play(Game game )
        {
            bool snapshotWasPlayed = false;
            game.platform.Assert(isPlaying == true, "Playing before starting playback");
            
            bool validFrame = true;
            // Reaching the end of the stream or a nonzero toTick ends this pass.
            if( stateBitStreamReader.stream.Position >= stateBitStreamReader.stream.Length )
                validFrame = false;

            if( toTick != 0 && game.GetServerActor().simTick >= toTick )
                validFrame = false;

            if( validFrame)
            {
                int checkPoint = 0;
                // The 1-bit marker selects the record type written by WriteSnapshot (0) or
                // SaveInputFrames (1).
                stateBitStreamReader.SerializeInt( ref checkPoint, 1 );
                switch( checkPoint )
                {
                    case 0:
                        ReadSnapshot( game );
                        snapshotWasPlayed = true;
                        break;

                    case 1:
                        ReadInputFrames( game );
						break;
                }
            }
            else
            {
                // Restarting reuses the stored range, so ranged playback loops between fromTick
                // and toTick, and the call returns true as for a snapshot.
                StopPlayback( game );
                StartPlayback( game, fromTick, toTick ); // start asnew if we hit the end of the recording
                snapshotWasPlayed = true;
            }

            return snapshotWasPlayed;
        }

        ~DEBUGGameRecorder()
        {
            try
            {
                // If the recorder is collected while still recording, it tries to finish both
                // files; any exception is swallowed.
                if( isRecording == true ) StopRecording();
            }
            catch( Exception )
            {
                // the underlying streams may already be finalized; nothing more can be written
            }
        }
        #endregion
    }
}
