/*
 * Maps numeric animator types onto broader player animator categories through a fixed 100-slot
 * table that the static constructor fills once, and answers lookups in both directions. It also
 * holds small per-frame helpers. These advance or clamp an animation's time against its configured
 * duration, and switch states. They decide running or idle from grounded state and horizontal
 * velocity, fetch the current and previous tick's input commands, and scale run playback speed.
 * Two comparers give value equality and integer-based hashing for the two enum types.
 */
using GameLogic.Utility;
using GameLogic.ServerCommands;

namespace GameLogic.Animation {
  public static class AnimatorHelper {

    /// <summary>
    /// Indexed by the integer value of an AnimatorType. Slots never assigned keep the enum's zero
    /// value: 0, 23, 25, 27, 29, 32, 34, 36, 38, 66–71 and 75–99.
    /// </summary>
    private static PlayerAnimatorType[] playerAnimatorTypeByAnimatorType;
    static AnimatorHelper() {
      // The length of 100 bounds which AnimatorType values can map to anything. A value of 100 or
      // more fails the bounds check in PlayerAnimatorTypeFromAnimatorType and yields None.
      playerAnimatorTypeByAnimatorType = new PlayerAnimatorType[100];

      // Indices 1 through 22 form one contiguous Runner block.
      playerAnimatorTypeByAnimatorType[1]  = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[2]  = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[3]  = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[4]  = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[5]  = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[6]  = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[7]  = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[8]  = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[9]  = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[10] = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[11] = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[12] = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[13] = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[14] = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[15] = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[16] = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[17] = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[18] = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[19] = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[20] = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[21] = PlayerAnimatorType.Runner;
      playerAnimatorTypeByAnimatorType[22] = PlayerAnimatorType.Runner;

      // Since many animations are to be shared we'll actually go nuts here and assign most of the
      // animation to attack animations. However, the Defense animations stay the original one
      playerAnimatorTypeByAnimatorType[24] = PlayerAnimatorType.WarriorSword;
      playerAnimatorTypeByAnimatorType[26] = PlayerAnimatorType.WarriorSword;
      playerAnimatorTypeByAnimatorType[28] = PlayerAnimatorType.WarriorSword;
      playerAnimatorTypeByAnimatorType[30] = PlayerAnimatorType.WarriorSword;
      playerAnimatorTypeByAnimatorType[33] = PlayerAnimatorType.WarriorSword;
      playerAnimatorTypeByAnimatorType[35] = PlayerAnimatorType.WarriorSword;
      playerAnimatorTypeByAnimatorType[37] = PlayerAnimatorType.WarriorSword;
      playerAnimatorTypeByAnimatorType[39] = PlayerAnimatorType.WarriorSword;
      playerAnimatorTypeByAnimatorType[41] = PlayerAnimatorType.WarriorSword;
      playerAnimatorTypeByAnimatorType[42] = PlayerAnimatorType.WarriorSword;
      // Slot 40 is written after 41 and 42, but each slot is written only once, so the order of
      // these lines doesn't matter.
      playerAnimatorTypeByAnimatorType[40] = PlayerAnimatorType.WarriorSword;

      playerAnimatorTypeByAnimatorType[44] = PlayerAnimatorType.WarriorMorningStar;
      playerAnimatorTypeByAnimatorType[45] = PlayerAnimatorType.WarriorMorningStar;
      playerAnimatorTypeByAnimatorType[46] = PlayerAnimatorType.WarriorMorningStar;
      playerAnimatorTypeByAnimatorType[47] = PlayerAnimatorType.WarriorMorningStar;
      playerAnimatorTypeByAnimatorType[48] = PlayerAnimatorType.WarriorMorningStar;
      playerAnimatorTypeByAnimatorType[49] = PlayerAnimatorType.WarriorMorningStar;
      playerAnimatorTypeByAnimatorType[50] = PlayerAnimatorType.WarriorMorningStar;
      playerAnimatorTypeByAnimatorType[51] = PlayerAnimatorType.WarriorMorningStar;
      playerAnimatorTypeByAnimatorType[52] = PlayerAnimatorType.WarriorMorningStar;
      playerAnimatorTypeByAnimatorType[53] = PlayerAnimatorType.WarriorMorningStar;
      playerAnimatorTypeByAnimatorType[54] = PlayerAnimatorType.WarriorMorningStar;

      // Slots 31 and 43 sit between sword and morning-star indices but are not written elsewhere,
      // so they stay Lance.
      playerAnimatorTypeByAnimatorType[31] = PlayerAnimatorType.WarriorLance;
      playerAnimatorTypeByAnimatorType[43] = PlayerAnimatorType.WarriorLance;

      playerAnimatorTypeByAnimatorType[55] = PlayerAnimatorType.WarriorLaser;
      playerAnimatorTypeByAnimatorType[56] = PlayerAnimatorType.WarriorLaser;
      playerAnimatorTypeByAnimatorType[57] = PlayerAnimatorType.WarriorLaser;
      playerAnimatorTypeByAnimatorType[58] = PlayerAnimatorType.WarriorLaser;
      playerAnimatorTypeByAnimatorType[59] = PlayerAnimatorType.WarriorLaser;
      playerAnimatorTypeByAnimatorType[60] = PlayerAnimatorType.WarriorLaser;
      playerAnimatorTypeByAnimatorType[61] = PlayerAnimatorType.WarriorLaser;
      playerAnimatorTypeByAnimatorType[62] = PlayerAnimatorType.WarriorLaser;
      playerAnimatorTypeByAnimatorType[63] = PlayerAnimatorType.WarriorLaser;
      playerAnimatorTypeByAnimatorType[64] = PlayerAnimatorType.WarriorLaser;
      playerAnimatorTypeByAnimatorType[65] = PlayerAnimatorType.WarriorLaser;

      playerAnimatorTypeByAnimatorType[72] = PlayerAnimatorType.Queen;
      playerAnimatorTypeByAnimatorType[73] = PlayerAnimatorType.Queen;
      playerAnimatorTypeByAnimatorType[74] = PlayerAnimatorType.Queen;
    }

    /// <summary>
    /// Direct table lookup with a bounds check. For example, 73 returns Queen, while -1 or 150
    /// return None without touching the array.
    /// </summary>
    public static PlayerAnimatorType PlayerAnimatorTypeFromAnimatorType(AnimatorType type) {
      PlayerAnimatorType playerAnimatorType = PlayerAnimatorType.None;

      var index = (int)type;
      if (index >= 0 && index < playerAnimatorTypeByAnimatorType.Length) {
        playerAnimatorType = playerAnimatorTypeByAnimatorType[(int)type];
      }

      return playerAnimatorType;
    }

    /// <summary>
    /// Linear scan that returns the lowest index holding the given category. WarriorSword gives 24,
    /// WarriorMorningStar gives 44 and WarriorLance gives 31. Since unassigned slots hold the
    /// enum's zero value, asking for that value returns index 0. A category held by no slot returns
    /// None.
    /// </summary>
    public static AnimatorType GetFirstAnimatorTypeFromPlayerAnimatorType(PlayerAnimatorType type) {
      AnimatorType firstAnimatorType = AnimatorType.None;

      for (int i = 0; i < playerAnimatorTypeByAnimatorType.Length; i++) {
        if (playerAnimatorTypeByAnimatorType[i] == type) {
          firstAnimatorType = (AnimatorType)i;
          break;
        }
      }

      return firstAnimatorType;
    }

    /// <summary>
    /// Called after the caller has advanced animationCurrentTime. A non-positive duration pins time
    /// to 0. With duration 1.0 and time 1.3, a looping state wraps to 0.3 and a non-looping state
    /// clamps to 1.0. Only one duration is subtracted per call, so time above twice the duration
    /// stays past the end until later calls. Time exactly equal to the duration is left alone.
    /// </summary>
    public static void UpdateCurrentTime(Data data, ConfigMap configMap) {
      var config = configMap[data.animationState];
      if (config.duration <= 0) {
        data.animationCurrentTime = 0;
      } else if (data.animationCurrentTime > config.duration) {
        if (config.loop) {
          data.animationCurrentTime -= config.duration;
        } else {
          data.animationCurrentTime = config.duration;
        }
      }
    }

    /// <summary>
    /// Sets the state without reading any config; time restarts at startTime, 0 by default.
    /// </summary>
    public static void TransitionToNewState(Data data, int state, float startTime = 0) {
      data.animationState       = state;
      data.animationCurrentTime = startTime;
    }

    public static bool IsRunning(Entity entity) {
      // Airborne entities never count as running, whatever their speed. The 0.1 threshold applies
      // to the absolute horizontal velocity, so drifting left or right counts the same.
      return entity.isGrounded && System.Math.Abs(entity.dP.x) > 0.1;
    }

    /// <summary>
    /// Idle means grounded with an absolute horizontal velocity of at most 0.1, the exact
    /// complement of IsRunning among grounded entities.
    /// </summary>
    public static bool IsIdle(Entity entity, InputCommand? currentInputCommand) {
      bool isIdle = false;
      if (entity.isGrounded) {
        if (!IsRunning(entity)) {
          isIdle = true;
        }
      }
      return isIdle;
    }

    public static void GetCurrentAndPreviousInputCommands(Game game, Entity entity, out InputCommand? currentInputCommand, out InputCommand? lastInputCommand) {
      // Both outputs start as null, so callers get nulls when the player or actor lookup fails.
      currentInputCommand  = null;
      lastInputCommand = null;
		
      Player player = game.gameState.GetPlayer(entity.actorNr, entity.inputID);
      Actor  actor  = game.gameState.GetActor(entity.actorNr);
     
      if (player != null && actor != null) {
        currentInputCommand = player.GetInputCommandForSimTick(actor.simTick);
        // The previous command is read from the tick just before the actor's current simulation
        // tick.
        lastInputCommand = player.GetInputCommandForSimTick(actor.simTick - 1);
      }
    }			

    /// <summary>
    /// Linearly remaps the speed fraction 0..1 onto minimumRunMultiplier..1. With a minimum of 0.5
    /// at half of max speed, the result is 0.5 × 0.5 + 0.5 = 0.75. Speeds above the maximum give
    /// more than 1. A zero maxSpeed makes the float division produce infinity or NaN.
    /// </summary>
    public static float GetRunMultiplier(Entity entity, MoveSpec moveSpec, GameConfigurationSerializer.AnimationParams animationParams) {
      float maxSpeed      = moveSpec.maxGroundedVelocityH.y;
      float minMultiplier = animationParams.minimumRunMultiplier;
      float runMultiplier = System.Math.Abs(entity.dP.x / maxSpeed);

      return runMultiplier * (1.0f - minMultiplier) + minMultiplier;
    }

  }

  /// <summary>
  /// Equality is plain enum comparison, and the hash is that of the underlying integer.
  /// </summary>
  public struct AnimatorTypeComparer : System.Collections.Generic.IEqualityComparer<AnimatorType> {
    public bool Equals(AnimatorType x, AnimatorType y) {
      return x == y;
    }

    public int GetHashCode(AnimatorType obj) {
			return ((int)obj).GetHashCode();
    }
  }

  public struct PlayerAnimatorTypeComparer : System.Collections.Generic.IEqualityComparer<PlayerAnimatorType> {
    public bool Equals(PlayerAnimatorType x, PlayerAnimatorType y) {
      return x == y;
    }

    public int GetHashCode(PlayerAnimatorType obj) {
			return ((int)obj).GetHashCode();
    }
  }
}
