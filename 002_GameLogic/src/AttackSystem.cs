/*
 * Runs each entity's attacks inside the simulation. It starts attacks from buffered input, moves
 * them along a timeline of warmup, attacking and cooldown, and places the owner's child attack
 * volumes (hurt boxes) and vulnerable hit boxes every tick. Initialize loads per-animation-frame
 * shapes from a JSON resource into a static lookup keyed by player animator type and animation
 * state, and it must run first. Update calls UpdateAttackVolumeState and then UpdateHitBoxes; both
 * read the shape for the entity's current animation frame and use fixed shapes when there is none.
 * Timeline state lives on Entity fields, where -1 means no attack, and the lower region decides
 * who may hit whom and whether walls block a hit.
 */
using System;
using System.Collections.Generic;
using GameLogic;
using GameLogic.Interfaces;
using GameLogic.Math;
using GameLogic.Utility;
using Newtonsoft.Json;
using GameLogic.ServerCommands;
using static GameLogic.Entity;
using GameLogic.Animation;

namespace GameLogic
{
    /// <summary>
    /// The only state shared across calls is the static geometry lookup. Every other value is read
    /// from or written to the Game and Entity objects passed in.
    /// </summary>
    public static class AttackSystem
    {
        #region Sub-Types
        /// <summary>
        /// UpdateHitBoxes copies this value onto each hit-box entity, so collision code can tell
        /// these shape kinds apart.
        /// </summary>
        public enum HitBoxType
        {
            Normal,
            Head,
        }

        /// <summary>
        /// One damaging shape for an attack volume. UpdateHurtBoxes builds a box when dim is
        /// non-zero and a circle of radius otherwise. When the entry comes from authored geometry,
        /// offset is given for a right-facing owner, and its x is negated when the owner faces
        /// left.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class HurtBoxEntry
        {
            [JsonProperty]
            public bool glanceOnly;

            [JsonProperty]
            public Vector2 offset;

            [JsonProperty]
            public Vector2 dim;

            [JsonProperty]
            public float radius;
        }
        
        /// <summary>
        /// One vulnerable shape. UpdateHitBoxes always turns it into a box from dim and offset,
        /// mirroring x when the owner faces left.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class HitBoxEntry
        {
            [JsonProperty]
            public Vector2 offset;

            [JsonProperty]
            public Vector2 dim;

            [JsonProperty]
            public float radius;

            [JsonProperty]
            public HitBoxType type = HitBoxType.Normal;
        }
        
        /// <summary>
        /// These instances are also handed out by a pool in simulationMemory.
        /// GetAttackVolumeStateForEntity therefore clears the list after fetching one, because a
        /// reused instance still holds the entries from its last use.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class HurtBoxState
        {
            [JsonProperty]
            public List<HurtBoxEntry> hurtBoxes = new List<HurtBoxEntry>();
        }
        
        /// <summary>
        /// Pooled the same way as HurtBoxState. GetHitBoxStateForEntity clears the list before
        /// filling it.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class HitBoxState
        {
            [JsonProperty]
            public List<HitBoxEntry> hitBoxes = new List<HitBoxEntry>();
        }

        /// <summary>
        /// One keyframe of authored shapes. GetAttackGeometryForAnimationData treats time as the
        /// animation time from which this keyframe applies. Its scan stops at the first later
        /// keyframe, so keyframes must be stored in ascending time order.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class AttackGeometry
        {
            [JsonProperty]
            public float time;
            [JsonProperty]
            public HitBoxState hitBoxState = new HitBoxState();

            [JsonProperty]
            public HurtBoxState hurtBoxState = new HurtBoxState();
        }

        /// <summary>
        /// The serialized form of the geometry lookup: a list of animator types, each holding a
        /// list of animation states, each holding its ordered keyframes. LoadAttackGeometryLookup
        /// and SaveAttackGeometryLookup convert between this form and the nested dictionaries.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class AttackSystemGeometryData
        {
            [JsonObject(MemberSerialization.OptIn)]
            public class States
            {
                [JsonProperty]
                public int state;

                [JsonProperty]
                public List<AttackGeometry> attackGeometries;
            }

            [JsonObject(MemberSerialization.OptIn)]
            public class Entry
            {
                [JsonProperty]
                public GameLogic.Animation.PlayerAnimatorType playerAnimatorType;
                [JsonProperty]
                public List<States> states;
            }

            [JsonProperty]
            public List<Entry> entries;

            /// <summary>
            /// Writes the whole structure to filePath through the project's JSON helper.
            /// </summary>
            public static void Serialize(AttackSystemGeometryData data, string filePath)
            {
                Utility.JsonSerializer.Serialize(data, filePath);
            }

            /// <summary>
            /// Reads the structure through the platform's resource loader. The path is relative to
            /// whatever root that loader uses.
            /// </summary>
            public static AttackSystemGeometryData DeserializeFromResource(IPlatform platform, string filePath)
            {
                AttackSystemGeometryData data = Utility.JsonSerializer.DeserializeFromResource<AttackSystemGeometryData>(platform, filePath);
                return data;
            }
            
            /// <summary>
            /// Builds the nested lookup, animator type to animation state to keyframe list. If the
            /// file repeats an animator type or a state, the indexer assignments let the later one
            /// replace the earlier. A missing entries or states list makes the foreach throw
            /// NullReferenceException.
            /// </summary>
            public static Dictionary<GameLogic.Animation.PlayerAnimatorType, Dictionary<int, List<AttackGeometry>>> LoadAttackGeometryLookup(IPlatform platform)
            {
                Dictionary<GameLogic.Animation.PlayerAnimatorType, Dictionary<int, List<AttackGeometry>>> lookup = new Dictionary<GameLogic.Animation.PlayerAnimatorType, Dictionary<int, List<AttackGeometry>>>();

                AttackSystemGeometryData data = DeserializeFromResource(platform, "AttackSystemGeometry.json");
                foreach (AttackSystemGeometryData.Entry entry in data.entries)
                {
                    Dictionary<int, List<AttackGeometry>> stateLookup = new Dictionary<int, List<AttackGeometry>>();
                    foreach (AttackSystemGeometryData.States states in entry.states)
                    {
                        // The deserialized list object is stored as it is. Edits made through a
                        // search result's geometryForState therefore change this lookup, and
                        // SaveAttackGeometryLookup writes them out.
                        stateLookup[states.state] = states.attackGeometries;
                    }
                    lookup[entry.playerAnimatorType] = stateLookup;
                }

                return lookup;
            }


            /// <summary>
            /// The inverse of LoadAttackGeometryLookup: it flattens the dictionaries back into
            /// Entry and States lists and writes them. The output order follows dictionary
            /// enumeration, not any sort.
            /// </summary>
            public static void SaveAttackGeometryLookup(Dictionary<GameLogic.Animation.PlayerAnimatorType, Dictionary<int, List<AttackGeometry>>> lookup, string filePath)
            {
                AttackSystemGeometryData data = new AttackSystemGeometryData();

                data.entries = new List<Entry>(lookup.Keys.Count);
                foreach (KeyValuePair<GameLogic.Animation.PlayerAnimatorType, Dictionary<int, List<AttackGeometry>>> keyValuePair in lookup)
                {
                    Entry entry = new Entry();
                    data.entries.Add(entry);

                    entry.playerAnimatorType = keyValuePair.Key;
                    // lookup[keyValuePair.Key] is the same dictionary as keyValuePair.Value; it is
                    // used only to size the list.
                    entry.states = new List<States>(lookup[keyValuePair.Key].Keys.Count);
                    foreach (KeyValuePair<int, List<AttackGeometry>> geometryStateKeyValuePair in keyValuePair.Value)
                    {
                        States states = new States();
                        entry.states.Add(states);
                        states.state = geometryStateKeyValuePair.Key;
                        // The keyframe list is passed by reference, so no copy is made before
                        // serialization.
                        states.attackGeometries = geometryStateKeyValuePair.Value;
                    }
                }
                Serialize(data, filePath);
            }

            /// <summary>
            /// The result of a keyframe search. geometryForState is the whole list for the state,
            /// and entryIndex is the position of the chosen keyframe. The empty value marks "none"
            /// with entryIndex -1, but GetAttackGeometryForAnimationData starts from default
            /// instead. When nothing matches there, attackGeometry is null and entryIndex stays 0,
            /// so callers test attackGeometry.
            /// </summary>
            public struct GeometryFrameSearchResult
            {
                public AttackGeometry attackGeometry;
                public List<AttackGeometry> geometryForState;
                public int entryIndex;

                public static GeometryFrameSearchResult empty => new GeometryFrameSearchResult {entryIndex = -1};
            }

            /// <summary>
            /// Finds the keyframe that applies at the animation's current time: the last one whose
            /// time is at or below it. For example, with keyframe times 0, 0.1 and 0.25 and a
            /// current time of 0.2, index 1 is chosen; a current time below 0 yields null. Missing
            /// animator types or states are added as empty entries, so geometryForState is always a
            /// live list stored in the lookup.
            /// </summary>
            public static GeometryFrameSearchResult GetAttackGeometryForAnimationData(Dictionary<GameLogic.Animation.PlayerAnimatorType, Dictionary<int, List<AttackGeometry>>> attackGeometryLookup, GameLogic.Animation.Data animationData)
            {
                GeometryFrameSearchResult result;
                result = default(GeometryFrameSearchResult);

                GameLogic.Animation.PlayerAnimatorType animationType = AnimatorHelper.PlayerAnimatorTypeFromAnimatorType(animationData.animatorType);
                int animationStateKey = animationData.animationState;

                Dictionary<int, List<AttackGeometry>> stateLookup;

                // This inserts into the lookup that was passed in. Called with the static lookup,
                // a simple query therefore grows the shared table by one empty entry per new type
                // or state.
                if (!attackGeometryLookup.TryGetValue(animationType, out stateLookup))
                {
                    stateLookup = new Dictionary<int, List<AttackGeometry>>();
                    attackGeometryLookup[animationType] = stateLookup;
                }

                List<AttackGeometry> attackGeometryForState;
                if (!stateLookup.TryGetValue(animationStateKey, out attackGeometryForState))
                {
                    attackGeometryForState = new List<AttackGeometry>();
                    stateLookup[animationStateKey] = attackGeometryForState;
                }
                result.geometryForState = attackGeometryForState;

                // A linear scan that relies on ascending times. The break on the first later
                // keyframe keeps an out-of-order list from ever reaching entries after it.
                for (int i=0; i<attackGeometryForState.Count; i++)
                {
                    AttackGeometry entry = attackGeometryForState[i];
                    if (entry.time <= animationData.animationCurrentTime)
                    {
                        result.attackGeometry = entry;
                        result.entryIndex = i;
                    }
                    else
                    {
                        break;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Null until Initialize runs. GetPerFrameAttackGeometry reads it on every hurt-box and
        /// hit-box update, and may add empty entries to it.
        /// </summary>
        static Dictionary<GameLogic.Animation.PlayerAnimatorType, Dictionary<int, List<AttackGeometry>>> attackGeometryLookup;
        #endregion

        /// <summary>
        /// Loads the geometry lookup from the "AttackSystemGeometry.json" resource through the
        /// game's platform. Anything that reaches GetPerFrameAttackGeometry before this call passes
        /// a null lookup into GetAttackGeometryForAnimationData.
        /// </summary>
        public static void Initialize(
            Game game)
        {
            attackGeometryLookup = AttackSystemGeometryData.LoadAttackGeometryLookup(game.platform);
        }

        /// <summary>
        /// Turns a buffered attack press into a pending attack. It sets entity.triggeredNewAttack,
        /// which UpdateAttack then uses to start the timeline.
        /// </summary>
        internal static bool UpdateAttackTrigger(
            Game game, 
            Entity entity)
        {
            bool bTriggered = false;
            Player player = game.gameState.GetPlayer(entity.actorNr, entity.inputID);
            bool hasCommand = false;

            // make sure to query a an interval large enough to make the input window.
            InputCommand? attackCommand = player.GetInputDown(game, InputCommand.Flag.SecondaryAction, Game.gameConfiguration.gameParams.attackWindowInSeconds);
            if( attackCommand.HasValue)
            {
                InputCommand cmd = attackCommand.Value;
                hasCommand = cmd.clientSimTick > entity.attackSimTick && cmd.serverSimTick > entity.simTickSpawned;
                if (!cmd.alertOrEmote && hasCommand && CanInitiateAttack(entity)) 
                {
                    entity.attackSimTick = cmd.clientSimTick;
                    entity.triggeredNewAttack = true;
                    bTriggered = true;
                }
            }
            return bTriggered;
        }

        /// <summary>
        /// Decides whether a new attack may start now; UpdateAttackTrigger asks it before queuing
        /// one. The entity must be an attacking kind, alive, not being eaten by a snail, and in
        /// glance state None or Bump. It must also have no attack in progress, unless it is diving
        /// and its attack's dash parameters allow a dive dash.
        /// </summary>
        public static bool CanInitiateAttack(
            Entity entity)
        {
            bool canAttack = false;
            bool entityCanAttack = entity.isRunner || entity.isWarrior || entity.isQueen || entity.isLaserShot;
            bool attackInProgress = IsAttackInProgress(entity);
            bool isDiving = entity.isDiving;
            bool allowDiveDash = entity.attack.dashParams.allowDiveDash;

            // Ends up true only for an invincible entity that is neither a queen nor the holder of
            // a Sword main attack. Queens and Sword holders may therefore start an attack while
            // invincible.
            bool cannotCancelCurrentAttack = false; 
            if (entity.isQueen)
            {
                cannotCancelCurrentAttack = false;
            }
            else if (entity.mainAttackType == Attack.Type.Sword)
            {
                cannotCancelCurrentAttack = false;
            }
            else if (entity.isInvincible)
            {
                cannotCancelCurrentAttack = true;
            }

            if (entityCanAttack)
            {
                if (!entity.died && !entity.isBeingEatenBySnail && !cannotCancelCurrentAttack)
                {
                    if (!attackInProgress || (isDiving && allowDiveDash))
                    {
                        switch (entity.glanceType)
                        {
                            case Entity.GlanceType.None:
                            case Entity.GlanceType.Bump:
                                canAttack = true;
                                break;
                        }
                    }
                }
            }
            return canAttack;
        }

        /// <summary>
        /// A looser check than CanInitiateAttack. It ignores attack progress and glance state, but
        /// it rejects every invincible attacker, including queens. The two-entity CanAttack
        /// overload uses it for attack results.
        /// </summary>
        public static bool CanAttack(
            Entity entity)
        {
            bool entityCanAttack = entity.isRunner || entity.isWarrior || entity.isQueen || entity.isLaserShot;
            
            if (!entityCanAttack || entity.died || entity.isBeingEatenBySnail || entity.isInvincible)
            {
                return false;
            }
            
            return true;
        }
        
        /// <summary>
        /// A target is excluded if it cannot die, is invincible, is dead, is being eaten by a
        /// snail, or is in any berry-deposit interaction.
        /// </summary>
        public static bool CanBeAttacked(
            Entity entity)
        {
            if (!entity.canDie || entity.isInvincible || entity.died || entity.isBeingEatenBySnail || entity.berryDepositInteractionType != Entity.BerryDepositInteractionType.None)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The per-tick entry point for an entity's attack. Attack volumes are updated before hit
        /// boxes. Passing false for checkForAttackTrigger skips UpdateAttack, so the timeline does
        /// not advance that tick.
        /// </summary>
        public static void Update(
            Game game,
            Entity entity,
            InputCommand currentInputCommand,
            InputCommand lastInputCommand,
            bool checkForAttackTrigger = true)
        {

            UpdateAttackVolumeState(game, entity, currentInputCommand, lastInputCommand, checkForAttackTrigger);
            UpdateHitBoxes(game, entity);
        }

        /// <summary>
        /// Picks which attack volumes exist this tick. attackType first falls back to
        /// mainAttackType and is switched to Shield only while the shield branch is active. Every
        /// path that leaves bSpawnAttackVolume false ends with the primary volume's collision
        /// turned off.
        /// </summary>
        public static void UpdateAttackVolumeState(Game game, Entity entity, InputCommand currentInputCommand, InputCommand lastInputCommand, bool checkForAttackTrigger)
        {
            entity.attackType = entity.mainAttackType;

            bool bNewAttackTriggered = false;
            // UpdateAttack runs only when the attack's trigger flag is set. Its result feeds both
            // the shield check and the laser shot below.
            if (checkForAttackTrigger && entity.attack.trigger)
            {
                bNewAttackTriggered = UpdateAttack(game, entity, currentInputCommand, lastInputCommand);
            }

            bool bSpawnAttackVolume = false;
            Attack attack = entity.attack;

            // The shield takes priority only outside the attack phase and on ticks that did not
            // trigger an attack. If the shield is chosen but its volume is missing or still
            // cooling down, this branch spawns nothing, and the normal attack handling in the else
            // branch is skipped too.
            if (entity.hasShield && !entity.IsTransforming() && !entity.isBeingEatenBySnail && !InAttackPhase(entity) && !bNewAttackTriggered)
            {
                Entity attackVolume= game.GetAttackVolume(entity);

                // The cooldown is kept on the attack volume itself (DisableShield sets it) and
                // compared with server time, not with the owner's attack timeline.
                if( attackVolume != null && game.gameState.serverTime > attackVolume.timeOfAttackCooldownFinish)
                {
                    Attack shieldAttack = Attack.GetAttack(Attack.Type.Shield);
                    entity.attackType = Attack.Type.Shield;
                    attackVolume.noSerialize = false;

                    // The shield is shaped but not kept active while the owner is depositing
                    // berries.
                    bSpawnAttackVolume = entity.berryDepositInteractionType == Entity.BerryDepositInteractionType.None;

                    // Shield hurt boxes are always updated as in their attack phase, so they
                    // collide whenever this branch is taken.
                    UpdateHurtBoxes(game, entity, shieldAttack, true, currentInputCommand.deltaTime);
                }
            }
            else
            {
                bool bInAttackPhase = InAttackPhase(entity);

                // The listed melee-style types keep their volumes alive and pass on whether they
                // are in the attack phase. A Laser, and any type not listed, leaves
                // bSpawnAttackVolume false, so its volume is turned off below.
                switch (attack.type)
                {
                    case Attack.Type.Sword:
                    case Attack.Type.QueenSword:
                    case Attack.Type.MorningStar:
                    case Attack.Type.Shield:
                    case Attack.Type.KFP3:
                    case Attack.Type.Lance:
                    {
                        bSpawnAttackVolume = true;
                        UpdateHurtBoxes(game, entity, attack, bInAttackPhase, currentInputCommand.deltaTime);
                        break;
                    }

                    case Attack.Type.Laser: 
                    {
                        // If the attack was just triggered, create the attack projectile.
                        // Laser attacks are instant.
                        if (bNewAttackTriggered && !game.isClient)
                        {
                            // The shot is created only on the server, and only on a tick where
                            // UpdateAttack reported a trigger.
                            LaserAttackProjectile(game, entity);
                        }
                        break;
                    }
                }
            }

            if (!bSpawnAttackVolume)
            {
                DisableAttackVolume(game, entity);
            }
        }

        /// <summary>
        /// True while start &lt;= attackTime &lt; end. For example, with warmUp 0.1 and duration
        /// 0.3 the window is [0.1, 0.4), so 0.4 is already cooldown. Diving forces true even when
        /// attackTime is -1.
        /// </summary>
        public static bool InAttackPhase(Entity entity)
        {
            bool bInPhase = entity.attackTime != -1 && 
                            (entity.attackTime >= entity.timeOfAttackStart) &&
                            (entity.attackTime < entity.timeOfAttackEnd);

            if (entity.isDiving)
            {
                bInPhase = true;
            }

            return bInPhase;
        }

        /// <summary>
        /// True while end &lt;= attackTime &lt; cooldownFinish. The -1 check keeps a cleared
        /// timeline, where all fields are -1, from matching.
        /// </summary>
        public static bool InCoolDownPhase(Entity entity)
        {
            bool bInPhase = entity.attackTime != -1 && 
                            (entity.attackTime >= entity.timeOfAttackEnd) &&
                            (entity.attackTime < entity.timeOfAttackCooldownFinish);

            return bInPhase;
        }

        /// <summary>
        /// Gives the completed fraction of the cooldown using entity.attack.cooldown. For example,
        /// with a cooldown of 0.5, a finish time of 0.9 and attackTime 0.65, the remaining time is
        /// 0.25 and the result is 0.5. The value is not clamped: it is negative before the cooldown
        /// starts, and a zero cooldown produces an infinite or NaN float.
        /// </summary>
        public static float PercentCooldownComplete(Entity entity)
        {
            float remainingCooldownTime = entity.timeOfAttackCooldownFinish - entity.attackTime;
            float percentComplete = 1.0f - (remainingCooldownTime / entity.attack.cooldown);
            return percentComplete;
        }

        /// <summary>
        /// Any active time before the attack start counts as warmup. With a warmUp of 0, attackTime
        /// 0 is not warmup.
        /// </summary>
        public static bool InWarmUpPhase(Entity entity)
        {
            bool bInPhase = entity.attackTime != -1 && 
                            (entity.attackTime < entity.timeOfAttackStart);

            return bInPhase;
        }

        /// <summary>
        /// True during warmup, attacking or cooldown. Diving counts as attacking, so a diving
        /// entity is always in progress.
        /// </summary>
        public static bool IsAttackInProgress(Entity entity)
        {
            bool bInAttackPhase = InAttackPhase(entity);
            bool bInCoolDownPhase = InCoolDownPhase(entity);
            bool bInWarmUpPhase = InWarmUpPhase(entity);

            bool bIsAttacking = bInAttackPhase || bInCoolDownPhase || bInWarmUpPhase;
            return bIsAttacking;
        }

        /// <summary>
        /// The phases of the attack timeline. UpdateAttack compares the state before and after
        /// advancing time to find transitions.
        /// </summary>
        public enum AttackState
        {
            Idle,
            Warmup,
            Attacking,
            Cooldown,
        }

        #region Attack
        /// <summary>
        /// Warmup is checked first, so a dive that starts during warmup still reports Warmup. Any
        /// active attackTime at or past cooldownFinish reports Idle, and UpdateAttack then clears
        /// the timeline.
        /// </summary>
        public static AttackState GetAttackState(Entity entity)
        {
            if (InWarmUpPhase(entity))
            {
                return AttackState.Warmup;
            }
            else if (InAttackPhase(entity))
            {
                return AttackState.Attacking;
            }
            else if (InCoolDownPhase(entity))
            {
                return AttackState.Cooldown;
            }
            else
            {
                return AttackState.Idle;
            }
        }

        /// <summary>
        /// Cuts an attack short by jumping attackTime to the end time, so the next state is
        /// Cooldown. It acts only from warmup or attacking, which lets a warmup skip straight to
        /// cooldown, and it also ends a dive.
        /// </summary>
        public static void EndAttack(
            Game game,
            Entity entity)
        {
            if (IsAttackInProgress(entity) && !InCoolDownPhase(entity))
            {
                entity.attackTime = entity.timeOfAttackEnd;
                entity.isDiving = false;
            }
        }

        /// <summary>
        /// Resets every timeline field to the -1 "no attack" sentinel and clears any pending
        /// trigger and dive. It also stops the primary attack volume colliding, so a finished
        /// attack cannot keep hitting.
        /// </summary>
        public static void FinishAttack(
            Game game,
            Entity entity)
        {
            entity.attackTime = -1;
            entity.timeOfAttackStart = -1;
            entity.timeOfAttackEnd = -1;
            entity.timeOfAttackCooldownFinish = -1;
            entity.triggeredNewAttack = false;
            entity.isDiving = false;

            Entity attackVolume = game.GetAttackVolume(entity);
            if (attackVolume != null)
            {
                attackVolume.collides = false;
            }
        }

        /// <summary>
        /// Runs once each time the timeline changes state. It clears the volume's animator and then
        /// places or launches the volume according to the attack type.
        /// </summary>
        private static void AttackEnteredState(
            Game game,
            Entity entity,
            Entity attackVolume,
            AttackState state)
        {
            var attackType = entity.attack;
            Vector2 attackOffset = entity.attack.Offset(entity);

            attackVolume.animationData[0].animatorType = AnimatorType.None;

            switch (attackType.type)
            {
                case Attack.Type.MorningStar:
                    if (state == AttackState.Attacking)
                    {
                        if (attackType.spins)
                        {
                            // A spinning MorningStar starts at its start angle and at its spin
                            // distance from the owner. For example, an angle of 0 and a distance
                            // of 2 give an offset of (2, 0).
                            float startAngle = attackType.SpinStartAngle(entity);
                            float dist = attackType.SpinDist(game, entity);
                            attackVolume.rotationInRadians = startAngle;

                            Vector2 newOffset = Vector2.zero;
                            newOffset.x = (float)System.Math.Cos(attackVolume.rotationInRadians);
                            newOffset.y = (float)System.Math.Sin(attackVolume.rotationInRadians);
                            newOffset = newOffset.normalized * dist;

                            Vector2 initialOffset = newOffset;
                            Simulation.ChangeLocalPosition(game, entity, attackVolume, initialOffset, false);
                        }
                    }
                    break;
                case Attack.Type.KFP3:
                    if (state == AttackState.Attacking)
                    {
                        // A KFP3 volume is launched along its current rotation at the configured
                        // shot speed, plus the owner's velocity, so it moves with the owner's
                        // momentum.
                        attackVolume.dP.x = (float)System.Math.Cos(attackVolume.rotationInRadians) * Game.gameConfiguration.kfp3Shot.speed;
                        attackVolume.dP.y = (float)System.Math.Sin(attackVolume.rotationInRadians) * Game.gameConfiguration.kfp3Shot.speed;
                        attackVolume.dP += entity.dP;
                    }
                    break;
                default:
                    // Every other type snaps its volume to the attack's offset from the owner on
                    // each state change, including entering Idle.
                    Simulation.ChangeLocalPosition(game, entity, attackVolume, attackOffset, true);
                    break;
            }
        }

        /// <summary>
        /// Moves the attack timeline forward one tick and reports whether this counts as a new
        /// attack for the caller. It consumes the pending trigger, sets up the timeline, advances
        /// attackTime by the command's deltaTime, handles state transitions, early release and
        /// clean-up, then updates the player animation.
        /// </summary>
        public static bool UpdateAttack(
            Game game,
            Entity entity,
            InputCommand currentInputCommand,
            InputCommand lastInputCommand)
        {
            bool newAttackTriggered = false;

            Attack entityAttack = entity.attack;

            Entity attackVolume = game.GetAttackVolume(entity);
            // Captured before any new attack is set up, so an attack started this tick is judged
            // against the state it replaced.
            AttackState prevState = GetAttackState(entity);

            if (entity.isQueen && !entity.isDashing)
            {
                // A queen that is not dashing drops any pending trigger, so queens start attacks
                // only while dashing.
                entity.triggeredNewAttack = false;
            }

            if (entity.isDiving)
            {
                // While diving, the timeline is frozen and the animation update below is skipped,
                // but the caller is still told an attack is active.
                return true;
            }

            // Begin attack
            if (entity.triggeredNewAttack)
            {
                // Sets up the timeline from the attack and the entity's cooldown. For example,
                // warmUp 0.1, duration 0.3 and a cooldown of 0.5 give start 0.1, end 0.4 and
                // finish 0.9.
                entity.attackTime = 0;
                entity.timeOfAttackStart = entityAttack.warmUp;
                entity.timeOfAttackEnd = entity.timeOfAttackStart + entityAttack.duration;
                entity.timeOfAttackCooldownFinish = entity.timeOfAttackEnd + entity.attackCooldown;

                entity.attackStartedFacingRight = entity.facingRight;
                entity.triggeredNewAttack = false;

                if( attackVolume != null)
                {
                    // The volume's velocity and acceleration are zeroed so motion from an earlier
                    // attack, such as a KFP3 shot, does not carry into the new one.
                    attackVolume.dP = Vector2.zero;
                    attackVolume.ddP = Vector2.zero;
                }
            }

            if (entity.attackTime != -1)
            {
                entity.attackTime += currentInputCommand.deltaTime;

                AttackState currentState = GetAttackState(entity);

                // Determine next state
                switch (prevState)
                {
                    case AttackState.Idle:
                    {
                        switch (currentState)
                        {
                            case AttackState.Attacking:
                                newAttackTriggered = true;
                                break;
                            case AttackState.Cooldown:
                                newAttackTriggered = true;
                                break;
                            case AttackState.Idle:
                                newAttackTriggered = true;
                                break;
                        }
                        break;
                    }

                    case AttackState.Warmup:
                    {
                        switch (currentState)
                        {
                            case AttackState.Cooldown:
                                newAttackTriggered = true;
                                break;
                            default:
                                break;
                        }
                        break;
                    }
                }

                // Skipped when the entity has no attack volume. The transition into Idle also
                // reaches AttackEnteredState.
                if (attackVolume != null && (currentState != prevState))
                {
                    AttackEnteredState(game, entity, attackVolume, currentState);
                }

                // Enter state
                switch (currentState)
                {
                    case AttackState.Attacking:
                    {
                        bool shouldEndAttack = false;
                        // For attacks that can be cancelled, releasing the secondary action ends
                        // the attack early. A queen using automatic dash controls must release
                        // both down and the secondary action.
                        if (entityAttack.canCancel)
                        {
                            if (Game.gameConfiguration.dashControls == GameConfigurationSerializer.GameConfiguration.eDashControls.AutomaticDash && entity.isQueen)
                            {
                                shouldEndAttack = !currentInputCommand.down && !currentInputCommand.secondaryAction;
                            }
                            else if( !currentInputCommand.secondaryAction)
                            {
                                shouldEndAttack = true;
                            }
                        }
                        if (shouldEndAttack)
                        {
                            EndAttack(game, entity);
                        }
                    }
                    break;

                    case AttackState.Idle:
                        // Reached once attackTime passes cooldownFinish. For example, attackTime
                        // 0.95 against a finish of 0.9 resets everything to -1.
                        FinishAttack(game, entity);
                        break;
                }
            }

            game.UpdatePlayerAnimation(entity, 0);
            return newAttackTriggered;
        }

        /// <summary>
        /// The fallback hurt-box set: a single box, or a circle, built from the attack's own
        /// offset, size and radius. Because it has exactly one entry, only attack volume 0 is used,
        /// and UpdateHurtBoxes turns off the rest.
        /// </summary>
        public static HurtBoxState GetAttackVolumeStateForEntity(Game game, Entity entity, Attack attack)
        {
            HurtBoxState result = game.simulationMemory.hurtBoxStatePool.New();
            result.hurtBoxes.Clear();

            HurtBoxEntry hurtBox = game.simulationMemory.hurtBoxEntryPool.New();
            hurtBox.offset = attack.Offset(entity);
            hurtBox.dim = attack.attackDim;
            hurtBox.radius = attack.Radius(game, entity);
            result.hurtBoxes.Add(hurtBox);
            return result;
        }

        /// <summary>
        /// Uses animation layer 0. Returns null when no keyframe applies, and may add an empty
        /// entry to the shared lookup for a type or state not seen before.
        /// </summary>
        public static AttackGeometry GetPerFrameAttackGeometry(Game game, Entity entity)
        {
            Data animData = entity.animationData[0];

            return AttackSystemGeometryData.GetAttackGeometryForAnimationData(attackGeometryLookup, animData).attackGeometry;
        }

        /// <summary>
        /// The fallback hit-box set, used when the animation has no authored keyframe. Runners,
        /// warriors and queens get one box each, and a dashing queen uses the horizontal shape.
        /// Other entity types get an empty list, so all their hit boxes are turned off.
        /// </summary>
        public static HitBoxState GetHitBoxStateForEntity(Game game, Entity entity)
        {
            HitBoxState result = game.simulationMemory.hitBoxStatePool.New();
            result.hitBoxes.Clear();

            switch (entity.entityType)
            {
                case Entity.EntityType.Runner:
                    HitBoxEntry runnerHitbox = game.simulationMemory.hitBoxEntryPool.New();
                    runnerHitbox.dim = RunnerBrain.hitBoxDim;
                    runnerHitbox.offset = RunnerBrain.hitBoxColliderOffset;
                    result.hitBoxes.Add(runnerHitbox);
                    break;

                case Entity.EntityType.Warrior:
                    HitBoxEntry warriorHitbox = game.simulationMemory.hitBoxEntryPool.New();
                    warriorHitbox.dim = WarriorBrain.hitBoxDim;
                    warriorHitbox.offset = WarriorBrain.hitBoxColliderOffset;
                    result.hitBoxes.Add(warriorHitbox);
                    break;

                case Entity.EntityType.Queen:
                    HitBoxEntry queenHitbox = game.simulationMemory.hitBoxEntryPool.New();
                    if (entity.isDashing)
                    {
                        Vector2 dim = QueenBrain.horizontalHitBoxDim;
                        Vector2 offset = QueenBrain.horizontalHitBoxColliderOffset;
                        queenHitbox.dim = dim;
                        queenHitbox.offset = offset;
                    }
                    else
                    {
                        Vector2 offset = QueenBrain.hitBoxColliderOffset;
                        queenHitbox.dim = QueenBrain.hitBoxDim;
                        queenHitbox.offset = offset;
                    }
                    result.hitBoxes.Add(queenHitbox);
                    break;
            }

            return result;
        }

        public static void UpdateHurtBoxes(Game game, Entity entity, Attack attack, bool inAttackPhase, float dT)
        {
            AttackGeometry attackGeometry = GetPerFrameAttackGeometry(game, entity);
            HurtBoxState attackState;
            bool shouldFlip = false;

            // Authored shapes are used only when they exist, contain at least one hurt box, and
            // the attack is not a shield. The shield always uses the fallback single shape.
            if (attackGeometry == null || attack.type == Attack.Type.Shield || attackGeometry.hurtBoxState.hurtBoxes.Count == 0)
            {
                attackState = GetAttackVolumeStateForEntity(game, entity, attack);
            }
            else
            {
                attackState = attackGeometry.hurtBoxState;
                // Only authored offsets are mirrored. For example, (0.5, 0.2) becomes (-0.5, 0.2)
                // for an owner facing left.
                if (entity.facingRight == false)
                {
                    shouldFlip = true;
                }
            }
            
            int count = attackState.hurtBoxes.Count;
            for (int i=0; i<count; i++)
            {
                HurtBoxEntry hurtBoxEntry = attackState.hurtBoxes[i];

                // Hurt-box entry i drives attack volume i, so the order of entries decides which
                // child volume each shape uses.
                Entity attackVolume = game.GetAttackVolume(entity, i);
                if (attackVolume != null)
                {
                    Vector2 offset = hurtBoxEntry.offset;
                    if (shouldFlip)
                    {
                        offset.x = -offset.x;
                    }
                    Vector2 dim = hurtBoxEntry.dim;
                    float radius = hurtBoxEntry.radius;
                    
                    // A volume collides and is traced with its owner only during the attack phase.
                    // The type-specific code below may override this.
                    attackVolume.collides = inAttackPhase;
                    attackVolume.isTraceableChild = inAttackPhase;
                    attackVolume.preventClipping = attack.preventClipping;
                    attackVolume.glanceOnly = hurtBoxEntry.glanceOnly;


                    // A zero dim is the marker for a circle shape, so an authored entry must leave
                    // dim at zero to use its radius.
                    if (dim != Vector2.zero)
                    {
                        attackVolume.colliderVolume.type = ColliderVolumeType.Box;
                        Simulation.SetEntityDim(game, attackVolume, dim);
                    }
                    else
                    {
                        attackVolume.colliderVolume.type = ColliderVolumeType.Circle;
                        Simulation.SetEntityRadius(game, attackVolume, radius);
                    }

                    if (attack.type == Attack.Type.Shield)
                    {
                        attackVolume.rotationInRadians = 0;
                    }

                    if (inAttackPhase)
                    {
                        Vector2 newPos = offset;
                        switch (entity.attack.type)
                        {
                            // Only the first MorningStar volume is serialized, and these volumes
                            // are not repositioned here; AttackEnteredState places them when the
                            // attack starts.
                            case Attack.Type.MorningStar:
                            {
                                attackVolume.isTraceableChild = true;
                                attackVolume.noSerialize = i != 0;
                            } break;
                            case Attack.Type.KFP3:
                            {
                                // A KFP3 volume moves on its own through its shot brain instead of
                                // following the owner, so it is not traced as a child.
                                attackVolume.isTraceableChild = false;
                                KFP3ShotBrain.ServerThink(game, attackVolume, dT);
                            } break;
                            case Attack.Type.Shield:
                            {
                                attackVolume.animationData[0].animatorType = AnimatorType.Shield;
                                attackVolume.isTraceableChild = true;
                                attackVolume.preventClipping = false;
                                Simulation.ChangeLocalPosition(game, entity, attackVolume, newPos, false);
                            } break;
                            default:
                                {
                                    attackVolume.isTraceableChild = true;
                                    attackVolume.preventClipping = false;
                                    Simulation.ChangeLocalPosition(game, entity, attackVolume, newPos, false);
                                } break;
                        }
                    }
                    else
                    {
                        // Outside the attack phase, the volume's animator is cleared. MorningStar
                        // volumes stop being serialized and shield volumes stay serialized.
                        attackVolume.animationData[0].animatorType = AnimatorType.None;
                        switch (entity.attack.type)
                        {
                            case Attack.Type.MorningStar:
                            {
                                attackVolume.noSerialize = true;
                            } break;
                            case Attack.Type.Shield:
                            {
                                attackVolume.noSerialize = false;
                            } break;
                        }
                    }
                }
            }

            // Shut down any unused attack volumes.
            for (int i = count; i < 10; i++)
            {
                // Slot indices run from count to 9, so at most ten volumes per owner are cleared
                // here. A volume used by an earlier frame with more shapes stops colliding and is
                // no longer serialized.
                Entity attackVolume = game.GetAttackVolume(entity, i);
                if (attackVolume != null)
                {
                    attackVolume.collides = false;
                    attackVolume.isTraceableChild = false;
                    attackVolume.noSerialize = true;
                }
            }
        }

        /// <summary>
        /// Places the entity's vulnerable hit boxes for this frame, mirrored for facing and always
        /// colliding. Authored hit boxes replace the fallback whenever a keyframe exists, even when
        /// its list is empty. In that case every hit box is turned off.
        /// </summary>
        public static void UpdateHitBoxes(Game game, Entity entity)
        {
            AttackGeometry attackGeometry = GetPerFrameAttackGeometry(game, entity);
            HitBoxState hitBoxState;

            if (attackGeometry == null)
            {
                hitBoxState = GetHitBoxStateForEntity(game, entity);
            }
            else
            {
                hitBoxState = attackGeometry.hitBoxState;
            }

            for (int i=0; i<hitBoxState.hitBoxes.Count; i++)
            {
                HitBoxEntry entry = hitBoxState.hitBoxes[i];
                Entity hitBox = game.GetHitBox(entity, i);

                if (hitBox != null)
                {
                    Simulation.SetEntityDim(game, hitBox, entry.dim);
                    hitBox.colliderVolume.type = ColliderVolumeType.Box;
                    hitBox.hitBoxType = entry.type;
                    Vector2 offset = entry.offset;
                    // Unlike hurt boxes, hit-box offsets are mirrored for facing left in both the
                    // authored and the fallback case.
                    if (!entity.facingRight)
                    {
                        offset.x = -offset.x;
                    }
                    Simulation.ChangeLocalPosition(game, entity, hitBox, offset, false);
                    hitBox.collides = true;
                    hitBox.isTraceableChild = true;
                }
            }

            // Shut down any unused hit boxes.
            for (int i = hitBoxState.hitBoxes.Count; i < 10; i++)
            {
                // The same ten-slot limit as for attack volumes. Unused hit boxes stop colliding
                // but their serialization flag is left as it is.
                Entity hitBox = game.GetHitBox(entity, i);
                if (hitBox != null)
                {
                    hitBox.collides = false;
                    hitBox.isTraceableChild = false;
                }
            }
        }

        /// <summary>
        /// Changing to a different type clears the attack timeline and sets both the current and
        /// the main type. The cooldown finish time is kept. The check is against attackType, which
        /// may currently be Shield.
        /// </summary>
        public static void ChangeAttackType(
            Game game,
            Entity entity,
            Attack.Type attackType)
        {
            if (attackType != entity.attackType)
            {
                entity.attackTime = -1;
                entity.timeOfAttackStart = -1;
                entity.timeOfAttackEnd = -1;
                entity.attackType = attackType;
                entity.mainAttackType = attackType;
            }
        }

        /// <summary>
        /// Turns off collision only for the volume GetAttackVolume returns without an index. Other
        /// slots are managed by UpdateHurtBoxes.
        /// </summary>
        public static void DisableAttackVolume(Game game, Entity entity)
        {
            Entity attackVolume = game.GetAttackVolume(entity);

            if (attackVolume != null)
            {
                attackVolume.collides = false;
            }
        }

        /// <summary>
        /// Every attack's line-of-sight test goes through the wall-side check below.
        /// </summary>
        public static bool CheckAttackVisibility(Game game, ref Simulation.AttackVolumeInteraction attack)
        {
            return CheckAttackVisibilityQueenSword(game, ref attack);
        }

        /// <summary>
        /// Decides whether a wall separates attacker and target. It looks at every wall that
        /// overlaps either the attack volume or the target. For each such wall it checks whether
        /// the owner and the target, each taken at their copy nearest the wall across warps, lie on
        /// the same side of the wall's center. Tall walls compare x and wide walls compare y. A
        /// difference in sign means the hit is hidden.
        /// </summary>
        static bool CheckAttackVisibilityQueenSword(Game game, ref Simulation.AttackVolumeInteraction attack)
        {
            bool visible = true;

            // Check if attacker center and target center are on the same side of a wall...
            Entity attackVolumeOwner = attack.attackVolumeOwner;
            Vector2 attackVolumeOwnerPos = attack.attackVolumeOwnerPos;
            Entity attackVolume = attack.attackVolume;
            Vector2 hitEntityPos = attack.hitEntityOwner.pos;

            Simulation.WarpTraversal attackVolumeTraversal = Simulation.GetWarpTraversalForEntity(game, attackVolume);
            Simulation.WarpTraversal hitEntityTraversal = Simulation.GetWarpTraversalForEntity(game, attack.hitEntity);

            var r = Rect.RectDimCenter(attackVolume.colliderRect.dim, attack.attackVolumePos);
            // The search area is the attack volume's collider rectangle at its current position,
            // with no sweep.
            World.TraceContext context = game.world.TraceRect(game, r, Vector2.zero);

            Simulation.WarpTraversal unused = Simulation.WarpTraversal.None;

            for (int i = 0; i < context.entities.Count; i++)
            {
                Entity other = context.entities[i];
                if (other.isWall)
                {
                    Simulation.WarpTraversal wallWarpTraversal = Simulation.GetWarpTraversalForEntity(game, other);

                    if (Simulation.Intersect(attackVolumeTraversal, wallWarpTraversal, attackVolume.colliderVolume, attack.attackVolumePos, other.colliderVolume, other.colliderCenter, ref unused, game.simulationMemory))
                    {
                        Vector2 wallCenter = other.colliderCenter;
                        Vector2 otherClosest = Simulation.TranslatePointClosestTo(game, attackVolumeOwnerPos, wallCenter);
                        Vector2 myClosest = Simulation.TranslatePointClosestTo(game, hitEntityPos, wallCenter);

                        if (other.colliderRect.dim.y > other.colliderRect.dim.x)
                        {
                            // For example, a tall wall centered at x=10 with the owner at 8 and
                            // the target at 12 gives signs -1 and +1, so the hit is hidden. A
                            // position exactly on the center gives sign 0, which also counts as a
                            // different side.
                            if (!(System.Math.Sign(otherClosest.x - wallCenter.x) == System.Math.Sign(myClosest.x - wallCenter.x)))
                            {
                                visible = false;
                                break;
                            }
                        }
                        else
                        {
                            if (!(System.Math.Sign(otherClosest.y - wallCenter.y) == System.Math.Sign(myClosest.y - wallCenter.y)))
                            {
                                visible = false;
                                break;
                            }
                        }
                    }
                    // The target's own overlap is checked separately, so a wall touching only the
                    // target can still block the hit.
                    if (Simulation.Intersect(hitEntityTraversal, wallWarpTraversal, attack.hitEntity.colliderVolume, attack.hitEntityPos, other.colliderVolume, other.colliderCenter, ref unused, game.simulationMemory))
                    {
                        Vector2 wallCenter = other.colliderCenter;
                        Vector2 otherClosest = Simulation.TranslatePointClosestTo(game, attackVolumeOwnerPos, wallCenter);
                        Vector2 myClosest = Simulation.TranslatePointClosestTo(game, hitEntityPos, wallCenter);

                        if (other.colliderRect.dim.y > other.colliderRect.dim.x)
                        {
                            if (!(System.Math.Sign(otherClosest.x - wallCenter.x) == System.Math.Sign(myClosest.x - wallCenter.x)))
                            {
                                visible = false;
                                break;
                            }
                        }
                        else
                        {
                            if (!(System.Math.Sign(otherClosest.y - wallCenter.y) == System.Math.Sign(myClosest.y - wallCenter.y)))
                            {
                                visible = false;
                                break;
                            }
                        }
                    }
                }
            }
            // The loop exits only through break or by finishing, so the trace context is always
            // released.
            game.world.ReleaseTraceContext(context);

            return visible;
        }

        /// <summary>
        /// A line-of-sight test through warps that starts at the attacker's weapon point. It maps
        /// the target's position into the weapon point's space, then sweeps a zero-size rectangle
        /// from each corner of the target's collider toward the weapon point. A wall hit on any
        /// sweep makes the result false.
        /// </summary>
        static bool CheckAttackVisibilityWithWeaponPoint(Game game, ref Simulation.AttackVolumeInteraction attack)
        {
            Simulation.WarpTraversal attackerTraversal;
            Simulation.TraceRay(game, attack.attackVolumeOwner.pos, attack.attackVolume.localPos, out attackerTraversal);

            Vector2 attackerAttackDelta = attack.attackVolumeOwnerPos - attack.attackVolumeOwner.pos;
            Vector2 attackerToHitPosInOther = Simulation.ReverseTransformPointThroughWarpTraversal(attack.hitEntityPos, attack.hitEntityWarpTraversal);
            Vector2 attackerToHitPosInAttacker = Simulation.ReverseTransformPointThroughWarpTraversal(attackerToHitPosInOther, attackerTraversal);

            Vector2 attackerWeaponPoint = attack.attackVolumeOwner.weaponPoint;
            Simulation.WarpTraversal attackerWeaponPointTraversal;
            Vector2 attackerWeaponPointInAttacker = Simulation.GetWarpedPoint(game, attack.attackVolumeOwner.pos, attackerWeaponPoint, out attackerWeaponPointTraversal);

            Simulation.WarpTraversal victimTraversal;
            Vector2 attackerWeaponPointInVictim = Simulation.TraceRay(game, attackerWeaponPointInAttacker, attackerAttackDelta, out victimTraversal);

            Vector2 victimToHitPosInVictim = Simulation.TransformPointThroughWarpTraversal(attackerToHitPosInAttacker, attackerWeaponPointTraversal);
            Vector2 victimToHitPos = Simulation.TransformPointThroughWarpTraversal(victimToHitPosInVictim, victimTraversal);

            Rect hitEntityCollider = attack.hitEntity.GetColliderRect(victimToHitPos);
            Vector2[] hitPoints = Simulation.GetRectPoints(hitEntityCollider);
  
            foreach (Vector2 hitPoint in hitPoints)
            {
                Rect rect = Rect.RectDimCenter(Vector2.zero, hitPoint);
                var traceContext = game.world.TraceRect(game, rect, attackerWeaponPointInVictim - hitPoint);
                for (int i = 0; i < traceContext.entities.Count; i++)
                {
                    var other = traceContext.entities[i];
                    if (other.isWall)
                    {
                        float xStart = 1.0f, yStart = 1.0f;
                        Vector2 closestPoint = Vector2.zero;
                        bool sameDirection = false;
                        var startWarp = Simulation.WarpTraversal.None;

                        bool traced = Simulation.TraceRectAgainstEntity(game, rect, attackerWeaponPointInVictim - hitPoint, other, ref xStart, ref yStart, ref closestPoint, ref sameDirection, ref startWarp, game.simulationMemory);
                        game.world.ReleaseTraceContext(traceContext);
                        if (traced)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A hitscan laser. It traces from the owner to a point half the laser width behind the
        /// muzzle, then sweeps a zero-width strip of attack height across that width. Entities the
        /// sweep reports are killed if the attacker may hit them, until the first wall response.
        /// For example, facing left with attackDim.x of 6, xSign is -6 and the start point is the
        /// muzzle plus (3, 0).
        /// </summary>
        public static void LaserAttack(Game game, Entity entity)
        {
            float xSign = entity.facingRight ? entity.attackDim.x : -entity.attackDim.x;

            Vector2 laserMuzzlePos = entity.attackOrigin;
            Vector2 originAtFeet = laserMuzzlePos - new Vector2(xSign * 0.5f, 0f);
            Vector2 traceOrigin = originAtFeet - entity.pos;
            Simulation.WarpTraversal traversal;
            Vector2 end = Simulation.TraceRay(game, entity.pos, traceOrigin, out traversal);

            Rect lineRect = Rect.RectDimCenter(new Vector2(0.0f, entity.attackDim.y), end);
            Vector2 dX = new Vector2(xSign, 0.0f);
            // The shared response list is cleared before and after the sweep, so other users of
            // simulationMemory never see these responses.
            game.simulationMemory.collisionResponses.Clear();
            Simulation.TraceRectThroughEntities(game, lineRect, dX, false, game.simulationMemory);
            if (game.simulationMemory.collisionResponses.Count > 0)
            {
                for (int j = 0; j < game.simulationMemory.collisionResponses.Count; j++)
                {
                    Simulation.CollisionResponse collisionResponse = game.simulationMemory.collisionResponses[j];
                    Entity hitEntity = collisionResponse.entity;

                    if (hitEntity.isWall)
                    {
                        break;
                    }

                    if (CanAttack(entity, hitEntity))
                    {
                        MatchGameMode.KillEntity(game, hitEntity, entity, entity.pos, true);
                    }
                }
            }
            game.simulationMemory.collisionResponses.Clear();
        }

        /// <summary>
        /// Fires the laser as a moving shot entity instead of a hitscan. If a point trace along the
        /// attack offset hits a wall, no shot is made. Otherwise the shot and its visual child are
        /// sized, given a timed removal, placed at the traced end of the offset, and sent
        /// horizontally along the facing direction at the configured speed.
        /// </summary>
        public static void LaserAttackProjectile(Game game, Entity entity)
        {
            Attack attack = entity.attack;
            GameConfigurationSerializer.LaserShotParams laserAttackParams = Game.gameConfiguration.laserShot;

            // Short circuit for ground and walls.
            Rect wHitBox = Rect.RectDimCenter(Vector2.zero, entity.pos);
            Vector2 wHitOffset = entity.attackOffset;

            float hitT = 1;
            Vector2 hitDP = Vector2.zero;
            Entity traceEntity = Simulation.TraceRectAgainstAllEntities(game, wHitBox, wHitOffset, EntityType.Wall, ref hitT, ref hitDP, game.simulationMemory, bRectIsSwept: false);
            if (traceEntity == null)
            {
                Entity laserShotEntity = game.AddLaserShotEntity(entity);
                Entity laserShotVizEntity = game.gameState.GetEntityReferenceOfType(laserShotEntity, EntityType.LaserShotViz, 0);
                laserShotEntity.teamColor = entity.teamColor;
                Simulation.SetEntityDim(game, laserShotEntity, new Vector2(0.1f, attack.attackDim.y));

                Simulation.SetEntityDim(game, laserShotVizEntity, new Vector2(0.1f, laserAttackParams.visualDim.y));

                // The shot removes itself after the configured duration, whatever it hits.
                game.RemoveEntityAfterSeconds(laserShotEntity, laserAttackParams.duration);

                // Set position of attack volume.
                Vector2 initialOffset = entity.attackOrigin;
                initialOffset = Simulation.TraceRay(game, entity.pos, entity.attackOffset);
                Simulation.ChangeEntityPosition(game, laserShotEntity, initialOffset, true);

                laserShotEntity.dP = laserAttackParams.moveSpec.maxAirVelocityH * entity.facingVector;

                // The owner's weapon animation is started only when a shot was actually created.
                Animation.LaserWeaponAnimator.TransitionToAttack(game, entity);
            }
        }
        #endregion

        #region Attack Results

        /// <summary>
        /// Decides whether one entity may damage another. Self-hits are excluded by id, both
        /// single-entity checks must pass, and teammates are protected unless killTeammates is true
        /// or the debug setting forces it.
        /// </summary>
        public static bool CanAttack(Entity attacker, Entity testEntity, bool killTeammates = false)
        {
            if (Game.gameConfiguration.debugParams.allowTeamKills)
            {
                killTeammates = true;
            }

            if (attacker.id == testEntity.id)
            {
                return false;
            }

            if (!CanAttack(attacker) || !CanBeAttacked(testEntity))
            {
                return false;
            }

            if (!killTeammates && attacker.teamColor == testEntity.teamColor)
            {
                return false;
            }

            // An attacker riding a snail without a shield can only hit runners.
            if (attacker.isRidingSnail && !attacker.hasShield && !testEntity.isRunner)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Puts the shield on cooldown by setting the volume's cooldown finish time, which
        /// UpdateAttackVolumeState compares with server time. For example, at server time 30 with
        /// an attack cooldown of 2, the shield cannot return before 32. Nothing happens unless the
        /// current attack type is Shield.
        /// </summary>
        public static void DisableShield(Game game, Entity owner)
        {
            if (owner.attackType == Attack.Type.Shield)
            {
                // we only need to trigger shield cooldown, nothing else
                Entity attackVolume = game.GetAttackVolume(owner);
                if (attackVolume != null)
                {
                    attackVolume.timeOfAttackCooldownFinish = game.gameState.serverTime + owner.attackCooldown;
                    attackVolume.collides = false;
                }
            }
        }

        #endregion
    }
}
