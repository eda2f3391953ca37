/*
 * Encodes and decodes batches of server commands on a bit stream, each written as a type tag
 * followed by a payload whose layout depends on the type. Serialize and Deserialize walk the same
 * cases with the same field order, so a change to one side must be mirrored on the other, or every
 * later command in the batch is read from the wrong bits. Most payload classes move their own
 * fields through a Serialize call. Raw byte blobs, recording and spectate commands are laid out
 * inline here as a 32-bit length followed by the bytes. PackInputCommands wraps plain input
 * commands as ServerCommand entries so they can go through this path.
 */
using GameLogic.ServerCommands;
using GameLogic.Utility.Extensions;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GameLogic.Utility 
{
    public class ServerCommandSerializer 
    {
        /// <summary>
        /// Bit width of every type tag, used by both Serialize and Deserialize; the two sides must
        /// agree on it, so changing the value given to the extension changes the wire format of
        /// every command.
        /// </summary>
        private int MaxBitsForServerCommandType = 29.NumberOfBitsRequiredForEnumExcludingEnd();

        public void Serialize(BitStreamWriter bs , List<ServerCommand> commands)
        {
            // The count is sent in 8 bits, which can only hold 0 to 255, so a batch has to stay
            // within that many commands.
            int commandCount = commands.Count();
            bs.SerializeInt( ref commandCount , 8 );
            
            foreach( ServerCommand command in commands )
            {
                // The tag is the enum's integer value, so changing the numeric value of any
                // ServerCommand.Type member changes what peers decode.
                int commandType = (int)command.type;
                bs.SerializeInt( ref commandType , MaxBitsForServerCommandType );

                switch( command.type )
                {
                    case ServerCommand.Type.InputCommand:
                        InputCommand inputCommand = (InputCommand)command.command;
                        // The same call Deserialize uses; the stream's direction decides whether
                        // it writes or reads, and passing by ref lets the reading side fill the
                        // value in place.
                        InputCommandSerializer.Serialize(bs, ref inputCommand);
                        break;

                    case ServerCommand.Type.TeamSelectionCommand:
                        TeamSelectionCommand teamSelection = (TeamSelectionCommand)command.command;
                        teamSelection.Serialize( bs );
                        break;

                    case ServerCommand.Type.DEBUGSelectLevelCommand:
                        DEBUGSelectLevelCommand debugSelectLevelCommand = (DEBUGSelectLevelCommand)command.command;
                        debugSelectLevelCommand.Serialize( bs );
                        break;

                    // These three types share one layout: the payload object is a raw byte array,
                    // sent as a 32-bit length and then its bits, so 3 bytes go out as the length 3
                    // followed by 24 bits of data.
                    case ServerCommand.Type.DEBUGUpdateGameConfiguration:
                    case ServerCommand.Type.DEBUGUpdateAnimationConfig:
                    case ServerCommand.Type.DEBUGLoadPostMatchData:
                        {
                            byte[] data = (byte[])command.command;
                            int length = data.Length;
                            bs.SerializeInt32( ref length );
                            bs.SerializeByteArray( data , data.Length * 8 );
                        }
                        break;

                    case ServerCommand.Type.DEBUGRecording:
                        DEBUGRecordingCommand recordingCommand = (DEBUGRecordingCommand)command.command;

                        int recordingType = (int)recordingCommand.recordingType;
                        // The subtype uses the SerializeInt overload with no width argument, the
                        // same overload Deserialize reads it with.
                        bs.SerializeInt( ref recordingType );

                        // Only StartPlayback carries a name and a tick range, and only
                        // StartRecording carries the snapshot flag; every other subtype sends
                        // nothing after its type.
                        if( recordingCommand.recordingType == DEBUGRecordingCommand.Type.StartPlayback )
                        {
                            // Written as ASCII bytes and read back as UTF-8; ASCII is a subset of
                            // UTF-8, so an ASCII name comes back unchanged.
                            byte[] data = Encoding.ASCII.GetBytes( recordingCommand.recordingName );
                            int length = data.Length;
                            bs.SerializeInt32(ref length);
                            bs.SerializeByteArray(data, data.Length * 8);

                            // The tick range follows the name, startTick before endTick, matching
                            // the read order in Deserialize.
                            bs.SerializeUInt32( ref recordingCommand.startTick );
                            bs.SerializeUInt32( ref recordingCommand.endTick );
                        }
                        else if( recordingCommand.recordingType == DEBUGRecordingCommand.Type.StartRecording )
                        {
                            bs.SerializeBool( ref recordingCommand.recordSnapshotIntervals );
                        }

                        break;

                    case ServerCommand.Type.SpectateCommand:
                        SpectateCommand spectateCommand = (SpectateCommand)command.command;

                        int type = (int)spectateCommand.type;
                        bs.SerializeInt( ref type );

                        // Both StartPlayback and StartRecording carry a path, sent like the other
                        // blobs as a 32-bit length and the ASCII bytes; other spectate types stop
                        // after the type.
                        if( spectateCommand.type == SpectateCommand.Type.StartPlayback || spectateCommand.type == SpectateCommand.Type.StartRecording )
                        {
                            byte[] data = Encoding.ASCII.GetBytes( spectateCommand.recordingPath );
                            int length = data.Length;
                            bs.SerializeInt32( ref length );
                            bs.SerializeByteArray( data , data.Length * 8 );
                        }
                        break;

                    case ServerCommand.Type.DEBUGSwitchTeam:
                        DEBUGSwitchTeamCommand switchTeamCommand = (DEBUGSwitchTeamCommand)command.command;
                        switchTeamCommand.Serialize( bs );
                        break;

                    case ServerCommand.Type.DEBUGSwapUpgrades:
                        DEBUGSwapUpgradesCommand swapUpgradesCommand = (DEBUGSwapUpgradesCommand)command.command;
                        swapUpgradesCommand.Serialize( bs );
                        break;

                    case ServerCommand.Type.NonVerbalCommunication:
                        NonVerbalCommunicationCommand nvcCommand = (NonVerbalCommunicationCommand)command.command;
                        nvcCommand.Serialize( bs );
                        break;

                    case ServerCommand.Type.PromoteQueen:
                        PromoteQueenCommand promoteQueenCommand = (PromoteQueenCommand)command.command;
                        promoteQueenCommand.Serialize( bs );
                        break;

                    case ServerCommand.Type.PromoteBlackTeam:
                        PromoteBlackTeamCommand promoteBlackTeamCommand = (PromoteBlackTeamCommand)command.command;
                        promoteBlackTeamCommand.Serialize( bs );
                        break;

                    case ServerCommand.Type.PostMatchReady:
                        PostMatchReadyCommand postMatchReadyCommand = (PostMatchReadyCommand)command.command;
                        postMatchReadyCommand.Serialize( bs );
                        break;

                    case ServerCommand.Type.PostMatchCommunication:
                        PostMatchCommunicationCommand postMatchCommunicationCommand = (PostMatchCommunicationCommand)command.command;
                        postMatchCommunicationCommand.Serialize( bs );
                        break;

                    case ServerCommand.Type.UpdateRoleSelect:
                        UpdateRoleSelectCommand roleSelect = (UpdateRoleSelectCommand)command.command;
                        roleSelect.Serialize( bs );
                        break;

                    case ServerCommand.Type.SkinSelectionCommand:
                        SkinSelectionCommand skinSelectionCommand = (SkinSelectionCommand)command.command;
                        skinSelectionCommand.Serialize( bs );
                        break;

                    // The writer calls Serialize directly, while the reader first reads a lobby
                    // control type through SerializeType to choose the class, so the two sides
                    // line up only if this call writes that type first.
                    case ServerCommand.Type.CustomMatchLobbyControl:
                        CustomMatchLobbyControl customMatchLobbyControl = (CustomMatchLobbyControl)command.command;
                        customMatchLobbyControl.Serialize(bs);
                        break;

                    case ServerCommand.Type.StartTutorial:
                        StartTutorialCommand startTutorialCommand = (StartTutorialCommand)command.command;
                        startTutorialCommand.Serialize(bs);
                        break;
                }
            }
        }

        /// <summary>
        /// Rebuilds a batch by reading the count and then, for each command, the tag and the
        /// payload in the layout Serialize produced.
        /// </summary>
        public void Deserialize( BitStreamReader bs , List<ServerCommand> commands )
        {
            // The list is cleared first, so the caller's earlier contents are replaced rather than
            // appended to.
            commands.Clear();
            
            int commandCount = 0;
            bs.SerializeInt( ref commandCount , 8 );

            for(int i = 0; i < commandCount; i++ )
            {
                ServerCommand command = new ServerCommand { };
                int type = 0;
                bs.SerializeInt( ref type , MaxBitsForServerCommandType );
                // The tag is cast straight to the enum; a value that matches no case reads no
                // payload, and the command is still added with only its type set.
                command.type = (ServerCommand.Type)type;

                switch( command.type )
                {
                    case ServerCommand.Type.InputCommand:
                        // A fresh value is created for the shared InputCommandSerializer routine
                        // to fill through its ref parameter.
                        InputCommand inputCommand = new InputCommand { };
                        InputCommandSerializer.Serialize(bs, ref inputCommand);
                        command.command = inputCommand;
                        break;

                    case ServerCommand.Type.TeamSelectionCommand:
                        TeamSelectionCommand teamSelectionCommand = new TeamSelectionCommand();
                        teamSelectionCommand.Serialize( bs );
                        command.command = teamSelectionCommand;
                        break;

                    case ServerCommand.Type.DEBUGSelectLevelCommand:
                        DEBUGSelectLevelCommand debugSelectLevelCommand = new DEBUGSelectLevelCommand();
                        debugSelectLevelCommand.Serialize( bs );
                        command.command = debugSelectLevelCommand;
                        break;

                    case ServerCommand.Type.DEBUGUpdateGameConfiguration:
                    case ServerCommand.Type.DEBUGUpdateAnimationConfig:
                    case ServerCommand.Type.DEBUGLoadPostMatchData:
                        {
                            int length = 0;
                            bs.SerializeInt32( ref length );
                            // The array is sized from the received length before its bits are
                            // read, so a length of 0 yields an empty array and consumes no data
                            // bits.
                            byte[] data = new byte[length];
                            bs.SerializeByteArray( data , length * 8 );
                            command.command = data;
                        }
                        break;

                    case ServerCommand.Type.DEBUGRecording:
                        DEBUGRecordingCommand recordingCommand = new DEBUGRecordingCommand();

                        int recordingType = 0;
                        bs.SerializeInt( ref recordingType );
                        // The subtype decides which optional fields follow, so it must be decoded
                        // before the branches below.
                        recordingCommand.recordingType = ( DEBUGRecordingCommand.Type)recordingType;

                        if( recordingCommand.recordingType == DEBUGRecordingCommand.Type.StartPlayback )
                        {
                            int length = 0;
                            bs.SerializeInt32( ref length );
                            byte[] data = new byte[length];
                            bs.SerializeByteArray( data , length * 8 );
                            // Decoded as UTF-8, which gives the same text for the ASCII bytes the
                            // writer produces.
                            recordingCommand.recordingName = Encoding.UTF8.GetString( data );

                            bs.SerializeUInt32( ref recordingCommand.startTick );
                            bs.SerializeUInt32( ref recordingCommand.endTick );
                        }
                        else if( recordingCommand.recordingType == DEBUGRecordingCommand.Type.StartRecording )
                        {
                            bs.SerializeBool( ref recordingCommand.recordSnapshotIntervals );
                        }
                        
                        // Assigned after the branches, so subtypes with no extra fields still get
                        // a command object holding their type.
                        command.command = recordingCommand;
                        break;

                    case ServerCommand.Type.SpectateCommand:
                        SpectateCommand spectateCommand = new SpectateCommand();

                        int spectateType = 0;
                        bs.SerializeInt( ref spectateType );
                        spectateCommand.type = ( SpectateCommand.Type )spectateType;

                        // The same two subtypes the writer sends a path for; all others leave
                        // recordingPath at its default.
                        if( spectateCommand.type == SpectateCommand.Type.StartPlayback || spectateCommand.type == SpectateCommand.Type.StartRecording )
                        {
                            int length = 0;
                            bs.SerializeInt32( ref length );
                            byte[] data = new byte[length];
                            bs.SerializeByteArray( data , length * 8 );
                            spectateCommand.recordingPath = Encoding.UTF8.GetString( data );
                        }

                        command.command = spectateCommand;
                        break;

                    case ServerCommand.Type.DEBUGSwitchTeam:
                        DEBUGSwitchTeamCommand switchTeamCommand = new DEBUGSwitchTeamCommand();
                        switchTeamCommand.Serialize( bs );
                        command.command = switchTeamCommand;
                        break;

                    case ServerCommand.Type.DEBUGSwapUpgrades:
                        DEBUGSwapUpgradesCommand swapUpgradesCommand = new DEBUGSwapUpgradesCommand();
                        swapUpgradesCommand.Serialize( bs );
                        command.command = swapUpgradesCommand;
                        break;

                    case ServerCommand.Type.NonVerbalCommunication:
                        NonVerbalCommunicationCommand nvcCommand = new NonVerbalCommunicationCommand();
                        nvcCommand.Serialize( bs );
                        command.command = nvcCommand;
                        break;

                    case ServerCommand.Type.PromoteQueen:
                        PromoteQueenCommand promoteQueenCommand = new PromoteQueenCommand();
                        promoteQueenCommand.Serialize( bs );
                        command.command = promoteQueenCommand;
                        break;

                    case ServerCommand.Type.PromoteBlackTeam:
                        PromoteBlackTeamCommand promoteBlackTeamCommand = new PromoteBlackTeamCommand();
                        promoteBlackTeamCommand.Serialize( bs );
                        command.command = promoteBlackTeamCommand;
                        break;

                    case ServerCommand.Type.PostMatchReady:
                        PostMatchReadyCommand postMatchReadyCommand = new PostMatchReadyCommand();
                        postMatchReadyCommand.Serialize( bs );
                        command.command = postMatchReadyCommand;
                        break;

                    case ServerCommand.Type.PostMatchCommunication:
                        PostMatchCommunicationCommand postMatchCommunicationCommand = new PostMatchCommunicationCommand();
                        postMatchCommunicationCommand.Serialize( bs );
                        command.command = postMatchCommunicationCommand;
                        break;

                    case ServerCommand.Type.UpdateRoleSelect:
                        UpdateRoleSelectCommand roleSelect = new UpdateRoleSelectCommand();
                        roleSelect.Serialize( bs );
                        command.command = roleSelect;
                        break;

                    case ServerCommand.Type.SkinSelectionCommand:
                        SkinSelectionCommand skinSelectionCommand = new SkinSelectionCommand();
                        skinSelectionCommand.Serialize( bs );
                        command.command = skinSelectionCommand;
                        break;

                    case ServerCommand.Type.CustomMatchLobbyControl:
                        CustomMatchLobbyControl.Type customMatchLobbyType = CustomMatchLobbyControl.Type.MovePlayer;
                        // The lobby control type is read ahead of the body so Create can build the
                        // matching class before its fields are read.
                        CustomMatchLobbyControl.SerializeType( bs , ref customMatchLobbyType );
                        CustomMatchLobbyControl customMatchLobbyControl = CustomMatchLobbyControl.Create( customMatchLobbyType );
                        // If Create returns null, no body is read and command.command stays unset,
                        // yet the command is still added below.
                        if( customMatchLobbyControl != null )
                        {
                            customMatchLobbyControl.Serialize(bs);
                            command.command = customMatchLobbyControl;
                        }
                        break;

                    case ServerCommand.Type.StartTutorial:
                        StartTutorialCommand startTutorialCommand = new StartTutorialCommand();
                        startTutorialCommand.Serialize( bs );
                        command.command = startTutorialCommand;
                        break;
                }

                // Reached on every iteration whatever the case, so the list ends up holding
                // exactly the number of commands given by the count.
                commands.Add( command );
            }
        }

        //This will go through a list of input commands and pack them into server command structs.  This is a shortcut needed since some of the older code functions specifically with inputs
        public static List<ServerCommand> PackInputCommands( List<InputCommand> inputCommands , List<ServerCommand> serverCommands = null )
        {
            // When a list is supplied, entries are appended to it without clearing, and that same
            // list is returned; otherwise a new list is created.
            List<ServerCommand> ret;
            if( serverCommands != null )
            {
                ret = serverCommands;
            }
            else
            {
                ret = new List<ServerCommand>();
            }

            foreach( InputCommand c in inputCommands)
            {
                ServerCommand newCommand = new ServerCommand { };
                newCommand.type = ServerCommand.Type.InputCommand;
                // The input is stored as the payload object, which Serialize later casts back to
                // InputCommand for the InputCommand tag.
                newCommand.command = c;
                ret.Add( newCommand );
            }
            return ret;
        }
    }
}
