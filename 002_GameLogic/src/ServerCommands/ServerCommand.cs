/*
 * Defines the messages a client sends to the game server. A ServerCommand pairs a Type tag with an
 * untyped payload, and each command class builds that pair for itself through Pack. Most command
 * classes also have a generic Serialize that hands each field by ref to an IBitStream, so one
 * method fixes the field order for both sides of the stream. Enum fields go through an int local
 * and are cast back after the call, so whatever the stream leaves in the local ends up in the
 * field. The CustomMatchLobbyControl subclasses run the base Serialize first and then append their
 * own fields.
 */
using System;
using System.Linq;
using System.IO.Compression;
using Newtonsoft.Json;
using GameLogic.Utility;
using GameLogic.WebService.Model;

/// <summary>
/// ServerCommand represents commands which are sent from client to game server
/// </summary>
namespace GameLogic.ServerCommands
{
	/// <summary>
	/// As a struct it is copied by value, but the copy still refers to the same payload object. The
	/// tag and payload only agree when the pair is built through a command's Pack.
	/// </summary>
	public struct ServerCommand
	{
		/// <summary>
		/// Values are numbered from 0 in declaration order, so End is 29 and comes after every
		/// other value. Inserting or reordering entries renumbers everything after that point.
		/// </summary>
		public enum Type
		{
			InputCommand,
			TeamSelectionCommand,
			SkinSelectionCommand,
			NonVerbalCommunication,
			PromoteQueen,
			PromoteBlackTeam,
			EndMatch,
			ClientLoaded,
			PostMatchReady,
			SpectateCommand,
			StartTutorial,
			StartRoleSelect,
			StartCustomMatch,
			UpdateRoleSelect,
			WaitForRecording,
			CustomMatchLobbyControl,
            PostMatchCommunication,
            LeaveMatch,
            DEBUGSelectLevelCommand,
			DEBUGUpdateGameConfiguration,
			DEBUGUpdateAnimationConfig,
			DEBUGRecording,
			DEBUGEnableAudio, DEBUGDisableAudio,
			DEBUGPause,
			DEBUGSwitchTeam,
			DEBUGSwapUpgrades,
			DEBUGLoadPostMatchData,
			DEBUGReadyAll,
			End

		}

		public Type type;
		/// <summary>
		/// Consumers must pick the payload's class from type before casting. Pack stores the
		/// command instance itself, so later changes to that instance show through the payload.
		/// </summary>
		public object command;

		public ServerCommand(Type type, object command)
		{
			this.type = type;
			this.command = command;
		}
	}

	public class TeamSelectionCommand
	{
		/// <summary>
		/// This enum crosses the stream as its int value (SwitchPlayerType 0 through Join 5), so
		/// reordering it changes what each number means.
		/// </summary>
		public enum Type
		{
			SwitchPlayerType,
			Ready,
			NotReady,
			Disconnect,
			SwitchTeam,
			Join
		}

		public Type command;
		public int inputID;

		public ServerCommand Pack()
		{
			return new ServerCommand(ServerCommand.Type.TeamSelectionCommand, this);
		}

		/// <summary>
		/// Sends command and then inputID, each as 32 bits. For example, Ready travels as 1 and is
		/// cast back to Ready after the call.
		/// </summary>
		public void Serialize<T>(T bs) where T : IBitStream
		{
			int a = (int)command;
			bs.SerializeInt(ref a, 32);
			command = (Type)a;
			bs.SerializeInt(ref inputID, 32);
		}
	}
	
	public class DEBUGSelectLevelCommand
	{
		public int levelID;
		public bool immediate;
		
		public ServerCommand Pack()
		{
			return new ServerCommand(ServerCommand.Type.DEBUGSelectLevelCommand, this);
		}
				
		/// <summary>
		/// Sends levelID as 32 bits, followed by the immediate flag.
		/// </summary>
		public void Serialize<T>(T bs) where T : IBitStream
		{
			bs.SerializeInt(ref levelID, 32);
            bs.SerializeBool(ref immediate);
		}
	}
	
	/// <summary>
	/// It has no Serialize method, so this class never writes its name, tick range or snapshot flag
	/// through an IBitStream.
	/// </summary>
	public class DEBUGRecordingCommand
	{
		public enum Type
		{
			StartRecording,
			StopRecording,
			StartPlayback,
			StopPlayback
		}
		
		public Type recordingType;
        public string recordingName;
        public uint startTick;
        public uint endTick;
        public bool recordSnapshotIntervals;
		
		public ServerCommand Pack()
		{
			return new ServerCommand(ServerCommand.Type.DEBUGRecording, this);
		}
	}
    
    public class DEBUGSwapUpgradesCommand
    {
        public Upgrade.Type upgrade;

        public ServerCommand Pack()
        {
            return new ServerCommand(ServerCommand.Type.DEBUGSwapUpgrades, this);
        }

        /// <summary>
        /// Only the upgrade is sent, as its int value in 32 bits.
        /// </summary>
        public void Serialize<T>(T bs) where T : IBitStream
        {
            int a = (int)upgrade;
            bs.SerializeInt(ref a, 32);
            upgrade = (Upgrade.Type)a;

        }
    }

	public class DEBUGSwitchTeamCommand
	{
		public int actorNr;
		public int inputID;
		public Team.Color team;

		public ServerCommand Pack()
		{
			return new ServerCommand(ServerCommand.Type.DEBUGSwitchTeam, this);
		}

		/// <summary>
		/// The stream order is team, actorNr, inputID, which differs from the declaration order.
		/// Only the stream order must match on both ends.
		/// </summary>
		public void Serialize<T>(T bs) where T : IBitStream
		{
            int a = (int)team;
            bs.SerializeInt(ref a, 32);
			team = (Team.Color)a;
			bs.SerializeInt(ref actorNr, 32);
			bs.SerializeInt(ref inputID, 32);
		}
	}
	
	// ------------------------- NON VERBAL COMMUNICTION
	
	public class NonVerbalCommunicationCommand
	{
		public NonVerbalCommunication command;
		
		public ServerCommand Pack()
		{
			return new ServerCommand(ServerCommand.Type.NonVerbalCommunication, this);
		}
		
		public void Serialize<T>(T bs) where T : IBitStream
		{
            // Serializes through a local and assigns it back, so whatever the stream writes into
            // the local reaches the field.
            NonVerbalCommunication second = command;
            second.Serialize<T>(bs);
            command = second;
		}
	}

	public class PromoteQueenCommand
	{
		public int actorNr;
        public int inputID;
		
		public ServerCommand Pack()
		{
			return new ServerCommand(ServerCommand.Type.PromoteQueen, this);
		}
		
		public void Serialize<T>(T bs) where T : IBitStream
		{
			bs.SerializeInt(ref actorNr, 32);
            bs.SerializeInt(ref inputID, 32);
		}
	}

	public class PromoteBlackTeamCommand
	{
		public int team;
		
		public ServerCommand Pack()
		{
			return new ServerCommand(ServerCommand.Type.PromoteBlackTeam, this);
		}
		
		/// <summary>
		/// team is sent as a plain int here, not through a Team.Color cast.
		/// </summary>
		public void Serialize<T>(T bs) where T : IBitStream
		{
			bs.SerializeInt(ref team, 32);
		}
	}
		

	public class PostMatchReadyCommand
	{
		public bool wantsRematch;
		public int inputID;
		
		public ServerCommand Pack()
		{
			return new ServerCommand(ServerCommand.Type.PostMatchReady, this);
		}


		/// <summary>
		/// The flag is sent before inputID.
		/// </summary>
		public void Serialize<T>(T bs) where T : IBitStream
		{
			bs.SerializeBool(ref wantsRematch);
			bs.SerializeInt(ref inputID, 32);
		}
	}
	
	public class SpectateCommand
	{
		/// <summary>
		/// These names match DEBUGRecordingCommand.Type, but it is a separate enum, so values do
		/// not convert between the two without a cast.
		/// </summary>
		public enum Type
		{
			StartRecording,
			StopRecording,
			StartPlayback,
			StopPlayback
		}
		
		public Type type;
		public string recordingPath;
				
		public ServerCommand Pack()
		{
			return new ServerCommand(ServerCommand.Type.SpectateCommand, this);
		}
	}
	
	public class CustomMatchLobbyControlMovePlayer : CustomMatchLobbyControl
	{
		public Team.Color team;
		public int slotIndex;
		/// <summary>
		/// Stays -1 on the wire unless the sender sets it.
		/// </summary>
		public int playerIndex = -1;
		public bool finishMove;

		/// <summary>
		/// Each lobby-control subclass passes its own Type to the base constructor, and nothing in
		/// this file changes it afterwards.
		/// </summary>
		public CustomMatchLobbyControlMovePlayer()
			: base(Type.MovePlayer)
		{
		}

		/// <summary>
		/// The stream order is team, playerIndex, slotIndex, finishMove, which differs from the
		/// declaration order of slotIndex and playerIndex.
		/// </summary>
		public override void Serialize<T>(T bs)
		{
			// Base fields must come before the subclass fields, or the two ends would read each
			// other's values in the wrong slots.
			base.Serialize(bs);

			int t = (int)team;
			bs.SerializeInt(ref t, 32);
			team = (Team.Color)t;
			bs.SerializeInt(ref playerIndex, 32);
			bs.SerializeInt(ref slotIndex, 32);

			bs.SerializeBool(ref finishMove);
		}
	}

	public class CustomMatchLobbyControlSetReady : CustomMatchLobbyControl
	{
		public bool ready;
		public int playerIndex = -1;

		public CustomMatchLobbyControlSetReady()
			: base(Type.SetReady)
		{
		}

		/// <summary>
		/// Sends playerIndex, then the ready flag.
		/// </summary>
		public override void Serialize<T>(T bs)
		{
			base.Serialize(bs);

			bs.SerializeInt(ref playerIndex, 32);
			bs.SerializeBool(ref ready);
		}
	}

	public class CustomMatchLobbyControlAddBot : CustomMatchLobbyControl
	{
		public Team.Color team;
		public int slotIndex;

		public CustomMatchLobbyControlAddBot()
			: base(Type.AddBot)
		{
		}

		public override void Serialize<T>(T bs)
		{
			base.Serialize(bs);

			int t = (int)team;
			bs.SerializeInt(ref t, 32);
			team = (Team.Color)t;
			bs.SerializeInt(ref slotIndex, 32);
		}
	}

	public class CustomMatchLobbyControlSetLevelActive : CustomMatchLobbyControl
	{
		public int levelId;
		public bool active;

		public CustomMatchLobbyControlSetLevelActive()
			: base(Type.SetLevelActive)
		{
		}

		public override void Serialize<T>(T bs)
		{
			base.Serialize(bs);

			bs.SerializeInt(ref levelId, 32);
			bs.SerializeBool(ref active);
		}
	}

	public class CustomMatchLobbyControlRemovePlayer : CustomMatchLobbyControl
	{
		public int playerIndex;

		public CustomMatchLobbyControlRemovePlayer()
			: base(Type.RemovePlayer)
		{
		}

		public override void Serialize<T>(T bs)
		{
			base.Serialize(bs);
			bs.SerializeInt(ref playerIndex, 32);
		}
	}

	public class CustomMatchLobbyControlAddReservedPlayer : CustomMatchLobbyControl
	{
		public ByteString playerId;

		public CustomMatchLobbyControlAddReservedPlayer()
			: base(Type.AddReservedPlayer)
		{
		}

		public override void Serialize<T>(T bs)
		{
			base.Serialize(bs);
			// Passes 100 alongside the player id, as the ByteString overload requires.
			bs.SerializeByteString(ref playerId, 100);
		}
	}

	public class StartTutorialCommand
	{
		public int levelID;

		public ServerCommand Pack()
		{
			return new ServerCommand(ServerCommand.Type.StartTutorial, this);
		}

		public void Serialize<T>(T bs) where T : IBitStream
		{
			bs.SerializeInt(ref levelID, 32);
		}

	}

	public class UpdateRoleSelectCommand
	{
		public int inputID;
		public PreferredRole preferredRole;
		public bool ready;

		public ServerCommand Pack()
		{
			return new ServerCommand(ServerCommand.Type.UpdateRoleSelect, this);
		}

		/// <summary>
		/// The order is inputID, ready, then the role as a 32-bit int, which is not the declaration
		/// order.
		/// </summary>
		public void Serialize<T>(T bs) where T : IBitStream
		{
			bs.SerializeInt(ref inputID, 32);
			bs.SerializeBool(ref ready);

			int r = (int)preferredRole;
			bs.SerializeInt(ref r, 32);
			preferredRole = (PreferredRole)r;
		}
	}

    public class SkinSelectionCommand
    {
        public bool ready = false;
        public bool cancel = false;
        public int entitySkinDirection = 0;
        public int inputID;
        public ServerCommand Pack()
        {
            return new ServerCommand(ServerCommand.Type.SkinSelectionCommand, this);
        }
        /// <summary>
        /// Sends ready, cancel, the skin direction and inputID in that order. An untouched command
        /// sends false, false, 0 and the current inputID.
        /// </summary>
        public void Serialize<T>(T bs) where T : IBitStream
        {
            bs.SerializeBool(ref ready);
            bs.SerializeBool(ref cancel);
            bs.SerializeInt(ref entitySkinDirection, 32);
            bs.SerializeInt(ref inputID, 32);
        }
    }

    public class PostMatchCommunicationCommand
    {
        public int inputID;

        public ServerCommand Pack()
        {
            return new ServerCommand(ServerCommand.Type.PostMatchCommunication, this);
        }

        public void Serialize<T>(T bs) where T : IBitStream
        {
            bs.SerializeInt(ref inputID, 32);
        }
    }



}
