/*
 * Describes commands sent from the game to clients and one bit-stream routine that both writes and
 * reads them, choosing the direction by IsWriting. The stream always carries a type tag first,
 * sized to the fewest bits that cover the enum. A payload chosen by that tag follows: a
 * length-prefixed byte array for file-like kinds, or a nested command object serialized through
 * its own Serialize. Reading creates a fresh payload object and stores it in command, so both
 * sides must agree on the tag width and on each payload's field order.
 */
using System;
using GameLogic.Utility;
using GameLogic.Utility.Extensions;

namespace GameLogic.ClientCommands {
  /// <summary>
  /// Three 32-bit integers, written and read in this fixed order.
  /// </summary>
  public class RematchCountCommand {
    public int   rematchCount;
    public int   shuffleCount;
    public int   playerCountAtStart;

    public void Serialize<T>(T bs) where T : IBitStream {
      bs.SerializeInt(ref rematchCount,     32);
      bs.SerializeInt(ref shuffleCount,     32);
      bs.SerializeInt(ref playerCountAtStart, 32);
    }
  }

  // Commands from game to client
  public struct ClientCommand {
    public const int EveryoneActorNr = -1;

    public int           actorNr;      // use EveryoneActorNr(-1) when command is meant for everyone
    public Type          type;
    /// <summary>
    /// Holds the payload boxed. When writing, its runtime type must match type (a byte array for
    /// the file-like kinds, the matching command class otherwise), or the cast throws
    /// InvalidCastException.
    /// </summary>
    public object        command;
    
    // need this to serialize
    public enum Type {
      UpdateGameConfiguration,
      UpdateAnimationConfig,
      NonVerbalCommunication,
      PostMatchStats,
      RematchCount,

      TeamChatConnect,
      NearWinCondition,

      CustomMatchLobbyState,
      TutorialLevelComplete,

      PostMatchCommunicationCommand,
      /// <summary>
      /// End marks the number of real kinds (10 here) and sizes the tag width; it is not sent as a
      /// command.
      /// </summary>
      End,
    };



    public ClientCommand(int actorNr, Type type, object command) {
      this.actorNr = actorNr;
      this.type    = type;
      this.command = command;
    }

    public void Serialize<T>(T bs) where T : IBitStream {
      if (bs.IsWriting()) {
        int typeInt = (int)type;
        bs.SerializeInt(ref typeInt, MaxBitsForClientCommandType);
      } else {
        int typeInt = 0;
        bs.SerializeInt(ref typeInt, MaxBitsForClientCommandType);
        type = (Type)typeInt;
      }

      // NearWinCondition matches no case, so only its tag travels and command is left unchanged.
      switch (type) {
      case Type.UpdateGameConfiguration:
      case Type.UpdateAnimationConfig:
      case Type.PostMatchStats:
      case Type.TeamChatConnect:
      case Type.CustomMatchLobbyState:
        if (bs.IsWriting()) {
          byte[] fileContents = (byte[])command;
          int    count        = fileContents.Length;
          // The byte count goes first as a 32-bit value so the reader can allocate before reading;
          // the array length is given in bits, hence times 8.
          bs.SerializeInt32(ref count);
          bs.SerializeByteArray(fileContents, fileContents.Length * 8);
        } else {
          int count = 0;
          bs.SerializeInt32(ref count);
          // A zero count yields an empty array rather than null.
          byte[] fileContents = new byte[count];
          bs.SerializeByteArray(fileContents, count * 8);
          command = fileContents;
        }
        break;

      case Type.NonVerbalCommunication:
        if (bs.IsWriting()) {
          NonVerbalCommunication nvc = (NonVerbalCommunication)command;
          nvc.Serialize(bs);
        } else {
          NonVerbalCommunication nvc = new NonVerbalCommunication();
          nvc.Serialize(bs);
          command = nvc;
        }
        break;

      case Type.RematchCount:
        if (bs.IsWriting()) {
          RematchCountCommand rcc = (RematchCountCommand)command;
          rcc.Serialize(bs);
        } else {
          RematchCountCommand rcc = new RematchCountCommand();
          rcc.Serialize(bs);
          command = rcc;
        }
        break;

      case Type.TutorialLevelComplete:
        if (bs.IsWriting()) {
          TutorialLevelCompleteCommand tlcc = (TutorialLevelCompleteCommand)command;
          tlcc.Serialize(bs);
        } else {
          TutorialLevelCompleteCommand tlcc = new TutorialLevelCompleteCommand();
          tlcc.Serialize(bs);
          command = tlcc;
        }
        break;

      case Type.PostMatchCommunicationCommand:
        if (bs.IsWriting()) {
          PostMatchCommunicationCommand pmcc = (PostMatchCommunicationCommand)command;
          pmcc.Serialize(bs);
        } else {
          PostMatchCommunicationCommand pmcc = new PostMatchCommunicationCommand();
          pmcc.Serialize(bs);
          command = pmcc;
        }
        break;
      }
    }

    /// <summary>
    /// Computed once from End's value. Adding a kind before End can change the tag width, so both
    /// ends must be built from the same enum.
    /// </summary>
    private static int MaxBitsForClientCommandType = Extensions.NumberOfBitsRequiredForEnumExcludingEnd((int)Type.End);
  }

  /// <summary>
  /// Level id, then time, each 32 bits in this order.
  /// </summary>
  public class TutorialLevelCompleteCommand {
    public int   levelId;
    public float time;

    public void Serialize<T>(T bs) where T : IBitStream {
      bs.SerializeInt(ref levelId,     32);
      bs.SerializeFloat(ref time,      32);
    }
  }

  /// <summary>
  /// Input id, then actor number, each 32 bits in this order.
  /// </summary>
  public class PostMatchCommunicationCommand {
    public int inputID;
    public int actorNr;
    
    public void Serialize<T>(T bs) where T : IBitStream {
      bs.SerializeInt(ref inputID, 32);
      bs.SerializeInt(ref actorNr, 32);
    }
  }
}
