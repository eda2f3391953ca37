/*
 * Defines the mutable record used for game objects of many kinds, from players and berries to
 * gates, shots and effects, holding identity, type, team, physics, collider, attack timing,
 * animation and server-side timers. Boolean state is packed into the EntityFlag bitmask and
 * exposed through properties that set or clear a single bit, while the id packs a slot index and
 * an instance number into its two 16-bit halves. Fields carry serializer attributes whose group
 * numbers line up with the FieldTag constants at the end. Instances allocate their arrays once in
 * the constructor, are reset in place by Initialize or ResetPlayer, and are duplicated into
 * another preallocated instance with CopyTo, which fills the target's arrays rather than replacing
 * them.
 */
using System;
using System.Diagnostics;
using GameLogic.Animation;
using Math = GameLogic.Math;

namespace GameLogic
{
    /// <summary>
    /// Implements ICopyable through CopyTo, which writes this entity's state into an existing
    /// instance instead of allocating a new one.
    /// </summary>
    [GameStateSerializerObject]
    public class Entity : Interfaces.ICopyable<Entity>
    {
        /// <summary>
        /// Shape of the collider; End follows the last real shape, so its value equals the number
        /// of shapes.
        /// </summary>
        public enum ColliderVolumeType
        {
            Circle,
            Box,

            End
        }
        /// <summary>
        /// Collider description held by value; type says whether radius or dim is the meaningful
        /// size, and the entity's serialized colliderVolumeType, dim and radius properties read and
        /// write straight into this struct.
        /// </summary>
        public  struct ColliderVolume
        {
            public ColliderVolumeType type;
            public float radius;
            public Math.Vector2 dim;

            /// <summary>
            /// Builds a box collider; radius is left at its default of zero.
            /// </summary>
            public static ColliderVolume BoxCollider(Math.Vector2 dim)
            {
                return new ColliderVolume { type = ColliderVolumeType.Box, dim = dim };
            }

            /// <summary>
            /// Builds a circle collider; dim is left at zero, so GetColliderRect, which sizes its
            /// rectangle from dim, gives a zero-size rectangle for it.
            /// </summary>
            public static ColliderVolume CircleCollider(float radius)
            {
                return new ColliderVolume { type = ColliderVolumeType.Circle, radius = radius };
            }
        }

        /// <summary>
        /// Kind of object; the is* type tests, CanHaveEntityReferences, RespawnTime and
        /// AssignPlayerInteractionLayer all branch on it. End marks the count of kinds.
        /// </summary>
        public enum EntityType
        {
            Wall,
            Runner,
            Warrior,
            Queen,
            Berry,
            Snail,
            BerryStack,
            TransformGate,
            SnailGate,
            Warp,
            DeathAnimationWarrior,
            DeathAnimationQueen,
            DeathAnimationRunner,
            BerryDeposit,
            LaserShot,
            QueenSpawn,
            AttackVolume,
            HitBox,
            SnailHead,
            Dust,
            LaserWallBlast,
            LaserMuzzleFlash,
            SnailRope,
            StartGate,
            GlanceEvent,
            QueenDashAdjustZone,
            BaseAlert,
            HeadBounceEvent,
            Moon,
            LaserShotViz,

            End,
        }
        /// <summary>
        /// Initialize and ResetPlayer both put this back to None.
        /// </summary>
        public enum GlanceType {
            None,
            Regular,
            Berry,
            Bump,
            Shield,
            End
        }

        /// <summary>
        /// AssignPlayerInteractionLayer picks the team-specific player layers and MakeInvincibleFor
        /// picks the two invincible layers; End marks the count.
        /// </summary>
        public enum InteractionLayer
        {
            None,
            GoldSnailHead,
            BlueSnailHead,
            Snail,
            Berry,
            GoldBerryDeposit,
            BlueBerryDeposit,
            NeutralTransformGate,
            GoldTransformGate,
            BlueTransformGate,
            SnailGate,
            GoldRunner,
            BlueRunner,
            GoldRunnerBerry,
            BlueRunnerBerry,
            GoldWarrior,
            BlueWarrior,
            GoldQueen,
            BlueQueen,
            InvinciblieRunner,
            InvincibleFlyer,
            GoldHurtBox,
            BlueHurtBox,
            GoldHitBox,
            BlueHitBox,
            Wall,
            SnailRope,
            BerryStack,
            GoldLaserShot,
            BlueLaserShot,
            QueenWall,
            SnailRider,

            End,
        }

        /// <summary>
        /// Initialize and ResetPlayer both put this back to None.
        /// </summary>
        public enum BerryDepositInteractionType
        {
            None,
            Deposit,
            Exit,
            End,
        }

        /// <summary>
        /// Negative flips the sign of warpNormal; None and Positive leave it as computed.
        /// </summary>
        public enum WarpDirection
        {
            None,
            Positive,
            Negative,
        }

        /// <summary>
        /// Each member is one bit, all stored together in entityFlag and handled through IsFlagSet,
        /// AddEntityFlag and RemoveEntityFlag. End is the next unused bit (1 &lt;&lt; 26), so a new
        /// flag would take that bit and move End up by one.
        /// </summary>
        public enum EntityFlag
        {
            IsGrounded = 1 << 0,
            CanDeflect = 1 << 1,
            CanDie = 1 << 2,
            IsFlapping = 1 << 3,
            IsDiving = 1 << 4,
            IsPlayerControlled = 1 << 5,
            IsHoldingBerry = 1 << 6,
            Collides = 1 << 7,
            Activating = 1 << 8,
            Occupied = 1 << 9,
            IsRidingSnail = 1 << 10,
            IsAIControlled = 1 << 11,
            IsSpawning = 1 << 12,
            IsDashing = 1 << 13,
            HasSpeedBoost = 1 << 14,
            IsThrownBerry = 1 << 15,
            IsBeingEatenBySnail = 1 << 16,
            IsGlancing = 1 << 17,
            PreventClipping = 1 << 18,
            IgnoresParentCollisions = 1 << 19,
            HasShield = 1 << 20,
            IsTraceableChild = 1 << 21,
            Died = 1 << 22,
            GlanceOnly = 1 << 23,
            HasFriction = 1 << 24,
            NoSerialize = 1 << 25,

            End = 1 << 26,
        }

        /// <summary>
        /// End follows the last skin, so its value equals the number of skins.
        /// </summary>
        public enum EntitySkin
        {
            None,
            Stripes,
            Skull,
            Bandolier,
            Checkers,

            End,
        }

        /// <summary>
        /// Looked up from attackType on every access, so this and the attack-derived properties
        /// below follow the current attackType with nothing cached.
        /// </summary>
        public Attack attack { get { return Attack.GetAttack(attackType); } }
        /// <summary>
        /// Same lookup as attack, but from mainAttackType, which can differ from the attack
        /// currently in progress.
        /// </summary>
        public Attack mainAttack { get { return Attack.GetAttack(mainAttackType); } }

        /// <summary>
        /// The attack computes offset and origin from this entity, which is passed in, so both
        /// change as the entity's own state changes.
        /// </summary>
        public Math.Vector2 attackOffset { get { return attack.Offset(this); } }
        public Math.Vector2 attackOrigin { get { return attack.Origin(this); } }

        public Math.Vector2 attackDim { get { return attack.attackDim; } }

        public Math.Vector2 weaponPointOffset { get { return attack.WeaponPointOffset(this); } }

        public Math.Vector2 weaponPoint { get { return attack.WeaponPoint(this); } }

        /// <summary>
        /// With the config switch on and a speed boost active, the cooldown is scaled by (2 -
        /// multiplier), e.g. cooldown 1.0 and multiplier 1.5 give 0.5; that branch ignores diving.
        /// Otherwise a diving entity uses the dive cooldown and any other the normal one.
        /// </summary>
        public float attackCooldown {
            get {
                if (Game.gameConfiguration.speedBoostWeaponCooldown && hasSpeedBoost)
                {
                    return attack.cooldown * (2f - Game.gameConfiguration.speedBoostMultiplier);
                }
                else
                {
                    return isDiving ? attack.diveCooldown : attack.cooldown;
                }
            }
        }

        public float attackDuration { get { return attack.duration;  } }

        /// <summary>
        /// Follows facingRight only; false means left, which is the value Initialize sets.
        /// </summary>
        public Math.Vector2 facingVector { get { return facingRight ? Math.Vector2.right : Math.Vector2.left; } }

        /// <summary>
        /// Runner and Warrior share the runner's spawn time, Queen has its own, and a BerryStack
        /// waits the length of its spawning animation; any other type returns 0.
        /// </summary>
        public static float RespawnTime(EntityType entityType)
        {
            switch(entityType)
            {
                case EntityType.Runner:
                case Entity.EntityType.Warrior:
					return Game.gameConfiguration.runner.spawnTime;
                case Entity.EntityType.Queen:
                    return Game.gameConfiguration.queen.spawnTime;
                case Entity.EntityType.BerryStack:
                    return Animation.BerryStackAnimator.configMap[Game.animationStates.spawning].duration;
                default:
                    return 0f;
            }
        }

        public static int NullEntityID = -1;

        public const float EntityTimeoutThreshold = 0.25f;

        /// <summary>
        /// Capacity of entityReferenceIds; AddEntityReferenceId asserts before the count would pass
        /// it.
        /// </summary>
        public const int MaxEntityReferenceCount = 10;
        /// <summary>
        /// Live ids sit in slots 0 to entityReferenceCount - 1 in no fixed order; the remaining
        /// slots are kept at zero.
        /// </summary>
        public uint[] entityReferenceIds;

        /// <summary>
        /// Three Data slots created once by the constructor and reinitialized in place by
        /// Initialize and ResetAllAnimationData.
        /// </summary>
        public const int MaxAnimationDataCount = 3;
        public Animation.Data[] animationData;

        // server and client persisted properties:
        [GameStateSerializerField(0)]
        public uint id;
        [GameStateSerializerField(0)]
        public int actorNr;
        [GameStateSerializerField(0)]
        public int inputID;
        [GameStateSerializerField(0)]
        public byte tag;
        [GameStateSerializerField(0)]
        public EntityType entityType;
        [GameStateSerializerField(0)]
        public InteractionLayer interactionLayer;
        [GameStateSerializerField(0)]
        public Team.Color teamColor;
        /// <summary>
        /// Packed EntityFlag bits behind the boolean flag properties; Initialize sets it to 0,
        /// clearing every flag at once.
        /// </summary>
        [GameStateSerializerField(0)]
        public EntityFlag entityFlag;

        /// <summary>
        /// Zero mass makes inverseMass return 0 instead of dividing by zero.
        /// </summary>
        [GameStateSerializerField(0)]
        public float mass;

        /// <summary>
        /// Not tagged itself; its type, dim and radius reach the serializer through the three
        /// properties that follow.
        /// </summary>
        public ColliderVolume colliderVolume;

        [GameStateSerializerField(0)]
        public ColliderVolumeType colliderVolumeType { get { return colliderVolume.type; } set { colliderVolume.type = value; } }

        [GameStateSerializerField(0)]
        public Math.Vector2 dim { get { return colliderVolume.dim; } set { colliderVolume.dim = value; } }

        [GameStateSerializerField(0)]
        public float radius { get { return colliderVolume.radius; } set { colliderVolume.radius = value; } }

        /// <summary>
        /// Added to the entity's position to get the collider center; outside code reads it through
        /// the read-only colliderOffset.
        /// </summary>
        [GameStateSerializerField(0)]
        public Math.Vector2 _colliderOffset;

        public Math.Vector2 colliderOffset { get { return _colliderOffset; } }

        [GameStateSerializerField(0)]
        public int tweenBreak;

        /// <summary>
        /// Number of live slots at the front of entityReferenceIds; AddEntityReferenceId and
        /// RemoveEntityReferenceId keep it in step with the array.
        /// </summary>
        [GameStateSerializerField(0)]
        public int entityReferenceCount;

        [GameStateSerializerField(0)]
        public bool facingRight;

        // shared prediction and authoritative properties:
        [GameStateSerializerField(1)]
        public bool didJump;
        /// <summary>
        /// attackTime and the three attack timestamps below start at -1 after Initialize and
        /// ResetPlayer, not at 0.
        /// </summary>
        [GameStateSerializerField(1)]
        public float attackTime;
        [GameStateSerializerField(1)]
        public float timeOfAttackStart;
        [GameStateSerializerField(1)]
        public float timeOfAttackEnd;
        [GameStateSerializerField(1)]
        public float timeOfAttackCooldownFinish;
        /// <summary>
        /// Holds the absolute server time at which invincibility ends, as written by
        /// MakeInvincibleFor; isInvincible only checks whether it is above zero.
        /// </summary>
        [GameStateSerializerField(1)]
        public float invincibilityTime;
        [GameStateSerializerField(1)]
        public float respawnTime;
        [GameStateSerializerField(1)]
        public Attack.Type mainAttackType;
        [GameStateSerializerField(1)]
        public Attack.Type attackType;

        // prediction data. also sent over the network.
        [GameStateSerializerField(2)]
        [GameStateSerializerField(3, deltaEncodingType = Utility.GameStateSerializer.DeltaEncodingType.QuantizedFloat)]
        [GameStateSerializerField(4)]
        public Math.Vector2 pos;
        /// <summary>
        /// In group 3 pos, dP and rotationInRadians use quantized float delta encoding, while
        /// groups 2 and 4 list them with no encoding setting.
        /// </summary>
        [GameStateSerializerField(2), GameStateSerializerField(4)]
        [GameStateSerializerField(3, deltaEncodingType = Utility.GameStateSerializer.DeltaEncodingType.QuantizedFloat)]
        public Math.Vector2 dP;
        [GameStateSerializerField(2), GameStateSerializerField(4)]
        public Math.Vector2 ddP;
        [GameStateSerializerField(2), GameStateSerializerField(4)]
        [GameStateSerializerField(3, deltaEncodingType = Utility.GameStateSerializer.DeltaEncodingType.QuantizedFloat)]
        public float rotationInRadians;
        [GameStateSerializerField(2), GameStateSerializerField(4)]
        public Math.Vector2 localPos;
        /// <summary>
        /// Initialize sets this to 100 but ResetPlayer sets it to 0.
        /// </summary>
        [GameStateSerializerField(2)]
        public float timeSinceLastFlap;
        [GameStateSerializerField(2)]
        public int flapFrames;
        [GameStateSerializerField(2)]
        public float dashTime;
        [GameStateSerializerField(2)]
        public float glanceTime;
        [GameStateSerializerField(2)]
        public Math.Vector2 jumpNormal;
        [GameStateSerializerField(2)]
        public uint jumpSimTick;
        [GameStateSerializerField(2)]
        public uint lastGroundedSimTick;
        [GameStateSerializerField(2)]
        public uint attackSimTick;
        [GameStateSerializerField(2)]
        public bool jumpReleased;
        [GameStateSerializerField(2)]
        public bool inJumpCutoff;
        [GameStateSerializerField(2)]
        public uint simTickSpawned;
        [GameStateSerializerField(2)]
        public float flapForce;
        [GameStateSerializerField(2)]
        public bool attackStartedFacingRight;
        [GameStateSerializerField(2)]
        public BerryDepositInteractionType berryDepositInteractionType;
        [GameStateSerializerField(0)]
        public GlanceType glanceType;

        /// <summary>
        /// Five fixed slots with flapCount beside them; neither has a serializer attribute, and
        /// CopyTo copies the array into the target's own array, which must also hold at least five.
        /// </summary>
        public float[] flaps = new float[5];
        public int flapCount;

        // server only properties: not to be modified or used within the BrainTick
        [GameStateSerializerField(false)]
        public bool inUse;
        [GameStateSerializerField(false)]
        public uint gateEnteredId;
        [GameStateSerializerField(false)]
        public float serverTimeCanRideSnail;
        /// <summary>
        /// Any nonzero value makes isSnailEating true.
        /// </summary>
        [GameStateSerializerField(false)]
        public float serverTimeForSnailToFinishEating;
        /// <summary>
        /// IsTransforming requires this to be above zero and the entity to be occupied.
        /// </summary>
        [GameStateSerializerField(false)]
        public float serverTimeToTransform;
        [GameStateSerializerField(false)]
        public float serverTimeTillNextDust;
        [GameStateSerializerField(false)]
        public uint selectedUpgradeIndex;
        [GameStateSerializerField(false)]
        public uint interactingEntityId;
        [GameStateSerializerField(false)]
        public float serverTimeToEndBerryDepositInteraction;
        /// <summary>
        /// Sign used by warpNormal; Initialize resets it to None.
        /// </summary>
        [GameStateSerializerField(false)]
        public WarpDirection warpDirection;
        [GameStateSerializerField(false)]
        public float serverTimeToRemove;
        [GameStateSerializerField(false)]
        public Math.Vector2 deathPosition;
        [GameStateSerializerField(false)]
        public float startSpawnTime;
        [GameStateSerializerField(false)]
        public bool triggeredNewAttack;
        [GameStateSerializerField(false)]
        public bool _colliderDirty;
        [GameStateSerializerField(false)]
        public int berryCount;
        public Entity inWarp; // Entity ref, so can't be used in brain tick as it'll be referring to prediction data
        [GameStateSerializerField(false)]
        public AttackSystem.HitBoxType hitBoxType;

        /// <summary>
        /// The id holds the entity index in its low 16 bits and the instance number in its high 16
        /// bits. Setting the index keeps the high half and masks the value to 16 bits, so 0x12345
        /// is stored as 0x2345; e.g. id 0x00030007 has index 7.
        /// </summary>
        public uint entityIndex { get { return EntityIndex(id); } set { id = ((id & 0xFFFF0000) | (value & 0xFFFF)); } }
        /// <summary>
        /// Setting the instance number keeps the low half and shifts the value up 16 bits, so
        /// instance 4 on id 0x00030007 gives 0x00040007; bits above 16 in the value fall off the
        /// top.
        /// </summary>
        public uint instanceNr { get { return InstanceNr(id); } set { id = ((id & 0xFFFF) | (value << 16)); } }

        /// <summary>
        /// Low 16 bits of an id, usable on a raw id without an entity.
        /// </summary>
        public static uint EntityIndex(uint entityID)
        {
            return entityID & 0xFFFF;
        }

        /// <summary>
        /// High 16 bits of an id, usable on a raw id without an entity.
        /// </summary>
        public static uint InstanceNr(uint entityID)
        {
            return (entityID >> 16) & 0xFFFF;
        }

        /// <summary>
        /// Mass 4 gives 0.25; mass 0 returns 0 rather than dividing by zero.
        /// </summary>
        public float inverseMass
        {
            get
            {
                if (mass != 0)
                {
                    return 1.0f / mass;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Flag-backed properties: the getter tests one bit and the setter adds or removes only
        /// that bit.
        /// </summary>
        public bool died { get { return IsFlagSet(EntityFlag.Died); } set { if (value) { AddEntityFlag(EntityFlag.Died); } else { RemoveEntityFlag(EntityFlag.Died); } } }
        public bool glanceOnly { get { return IsFlagSet(EntityFlag.GlanceOnly); } set { if (value) { AddEntityFlag(EntityFlag.GlanceOnly); } else { RemoveEntityFlag(EntityFlag.GlanceOnly); } } }

        /// <summary>
        /// Setting this true adds the flag first and then calls DisableInvinciblity, so the layer
        /// chosen there already sees the berry; for a runner that means the team's RunnerBerry
        /// layer. Setting it false only clears the bit and leaves invincibility and the layer as
        /// they were.
        /// </summary>
        public bool isHoldingBerry { get { return IsFlagSet(EntityFlag.IsHoldingBerry); } set { if (value) { AddEntityFlag(EntityFlag.IsHoldingBerry); DisableInvinciblity(); } else { RemoveEntityFlag(EntityFlag.IsHoldingBerry); } } }

        /// <summary>
        /// True only if every bit in flag is set, so a combined mask needs all its bits and an
        /// empty mask always passes.
        /// </summary>
        public bool IsFlagSet(EntityFlag flag)
        {
            bool result = ((entityFlag & flag) == flag);
            return result;
        }

        /// <summary>
        /// Bitwise OR, so adding a bit that is already set changes nothing.
        /// </summary>
        public void AddEntityFlag(EntityFlag flag)
        {
            entityFlag |= flag;
        }

        /// <summary>
        /// Clears only the bits in flag through an int mask and leaves the rest as they were.
        /// </summary>
        public void RemoveEntityFlag(EntityFlag flag)
        {
            entityFlag = (EntityFlag)((int)entityFlag & ~(int)flag);
        }

        /// <summary>
        /// Does not compare against the current server time; it stays true until something writes
        /// 0, as DisableInvinciblity and Initialize do.
        /// </summary>
        public bool isInvincible { get { return invincibilityTime > 0; } }

        /// <summary>
        /// Each of the following wraps one EntityFlag bit through IsFlagSet, AddEntityFlag and
        /// RemoveEntityFlag, touching no other state.
        /// </summary>
        public bool isGrounded { get { return IsFlagSet(EntityFlag.IsGrounded); } set { if (value) { AddEntityFlag(EntityFlag.IsGrounded); } else { RemoveEntityFlag(EntityFlag.IsGrounded); } } }
        public bool isFlapping { get { return IsFlagSet(EntityFlag.IsFlapping); } set { if (value) { AddEntityFlag(EntityFlag.IsFlapping); } else { RemoveEntityFlag(EntityFlag.IsFlapping); } } }
        public bool isDiving { get { return IsFlagSet(EntityFlag.IsDiving); } set { if (value) { AddEntityFlag(EntityFlag.IsDiving); } else { RemoveEntityFlag(EntityFlag.IsDiving); } } }
        public bool isRidingSnail { get { return IsFlagSet(EntityFlag.IsRidingSnail); } set { if (value) { AddEntityFlag(EntityFlag.IsRidingSnail); } else { RemoveEntityFlag(EntityFlag.IsRidingSnail); } } }
        public bool isBeingEatenBySnail { get { return IsFlagSet(EntityFlag.IsBeingEatenBySnail); } set { if (value) { AddEntityFlag(EntityFlag.IsBeingEatenBySnail); } else { RemoveEntityFlag(EntityFlag.IsBeingEatenBySnail); } } }
        public bool preventClipping { get { return IsFlagSet(EntityFlag.PreventClipping); } set { if (value) { AddEntityFlag(EntityFlag.PreventClipping); } else { RemoveEntityFlag(EntityFlag.PreventClipping); } } }
        public bool ignoresParentCollisions { get { return IsFlagSet(EntityFlag.IgnoresParentCollisions); } set { if (value) { AddEntityFlag(EntityFlag.IgnoresParentCollisions); } else { RemoveEntityFlag(EntityFlag.IgnoresParentCollisions); } } }
        public bool hasShield { get { return IsFlagSet(EntityFlag.HasShield); } set { if (value) { AddEntityFlag(EntityFlag.HasShield); } else { RemoveEntityFlag(EntityFlag.HasShield); } } }

        public bool isTraceableChild { get { return IsFlagSet(EntityFlag.IsTraceableChild); } set { if (value) { AddEntityFlag(EntityFlag.IsTraceableChild); } else { RemoveEntityFlag(EntityFlag.IsTraceableChild); } } }

        public bool isAIControlled { get { return IsFlagSet(EntityFlag.IsAIControlled); } set { if (value) { AddEntityFlag(EntityFlag.IsAIControlled); } else { RemoveEntityFlag(EntityFlag.IsAIControlled); } } }

        public bool isDashing { get { return IsFlagSet(EntityFlag.IsDashing); } set { if (value) { AddEntityFlag(EntityFlag.IsDashing); } else { RemoveEntityFlag(EntityFlag.IsDashing); } } }
        public bool hasSpeedBoost { get { return IsFlagSet(EntityFlag.HasSpeedBoost); } set { if (value) { AddEntityFlag(EntityFlag.HasSpeedBoost); } else { RemoveEntityFlag(EntityFlag.HasSpeedBoost); } } }

        public bool isThrownBerry { get { return IsFlagSet(EntityFlag.IsThrownBerry); } set { if (value) { AddEntityFlag(EntityFlag.IsThrownBerry); } else { RemoveEntityFlag(EntityFlag.IsThrownBerry); } } }
        /// <summary>
        /// A type test on entityType, not a flag.
        /// </summary>
        public bool isTransformGate { get { return entityType == Entity.EntityType.TransformGate; } }

        public bool isSpawning { get { return IsFlagSet(EntityFlag.IsSpawning); } set { if (value) { AddEntityFlag(EntityFlag.IsSpawning); } else { RemoveEntityFlag(EntityFlag.IsSpawning); } } }

        public bool hasFriction { get { return IsFlagSet(EntityFlag.HasFriction); } set { if (value) { AddEntityFlag(EntityFlag.HasFriction); } else { RemoveEntityFlag(EntityFlag.HasFriction); } } }
        public bool noSerialize { get { return IsFlagSet(EntityFlag.NoSerialize); } set { if (value) { AddEntityFlag(EntityFlag.NoSerialize); } else { RemoveEntityFlag(EntityFlag.NoSerialize); } } }

        /// <summary>
        /// StartGate counts as a wall as well as Wall itself.
        /// </summary>
        public bool isWall { get { return entityType == EntityType.Wall || entityType == EntityType.StartGate; } }
        public bool isQueen { get { return entityType == EntityType.Queen; } }
        public bool isWarrior { get { return entityType == EntityType.Warrior; } }
        public bool isRunner { get { return entityType == EntityType.Runner; } }
        public bool isBerryStack { get { return entityType == EntityType.BerryStack; } }
        public bool isSnail { get { return entityType == EntityType.Snail; } }
        public bool isSnailHead { get { return entityType == EntityType.SnailHead; } }
        public bool isSnailRope { get { return entityType == EntityType.SnailRope; } }
        public bool isSnailGate { get { return entityType == EntityType.SnailGate; } }
        public bool isBerryDeposit { get { return entityType == EntityType.BerryDeposit; } }
        public bool isBerry { get { return entityType == EntityType.Berry; } }
        public bool isWarp { get { return entityType == EntityType.Warp; } }
        public bool isLaserShot { get { return entityType == EntityType.LaserShot; } }
        public bool isLaserShotViz { get { return entityType == EntityType.LaserShotViz; } }
        public bool isLaserWallBlast { get { return entityType == EntityType.LaserWallBlast; } }
        public bool isAttackVolume { get { return entityType == EntityType.AttackVolume; } }
        public bool isHitBox { get { return entityType == EntityType.HitBox; } }

        public bool collides { get { return IsFlagSet(EntityFlag.Collides); } set { if (value) { AddEntityFlag(EntityFlag.Collides); } else { RemoveEntityFlag(EntityFlag.Collides); } } }

        /// <summary>
        /// Returns true when position, collider dim or radius differ and ignores every other field;
        /// other must not be null.
        /// </summary>
        public bool CompareEntityForDirtiness(Entity other)
        {
            if (pos != other.pos)
            {
                return true;
            }
            if (dim != other.dim)
            {
                return true;
            }
            if (radius != other.radius)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Takes an arbitrary position so a collider center can be worked out for a candidate
        /// position without moving the entity.
        /// </summary>
        public Math.Vector2 GetColliderCenter(Math.Vector2 entityPos)
        {
            Math.Vector2 result = entityPos + colliderOffset;
            return result;
        }

        public Math.Vector2 colliderCenter
        {
            get
            {
                Math.Vector2 result = GetColliderCenter(pos);
                return result;
            }
        }

        /// <summary>
        /// Centers a dim-sized box on the collider center: pos (10,5), offset (0,1) and dim (2,4)
        /// give center (10,6), min (9,4) and max (11,8). radius plays no part.
        /// </summary>
        public Math.Rect GetColliderRect(Math.Vector2 entityPos)
        {
            Math.Vector2 center = GetColliderCenter(entityPos);
            Math.Vector2 colliderRectMin = center - dim * 0.5f;
            Math.Vector2 colliderRectMax = center + dim * 0.5f;
            Math.Rect result = new Math.Rect(colliderRectMin, colliderRectMax);
            return result;
        }

        public Math.Rect colliderRect 
        {
            get
            {
                Math.Rect result = GetColliderRect(pos);
                return result;
            }
        }

        public bool isPlayerControlled { get { return IsFlagSet(EntityFlag.IsPlayerControlled); } set { if (value) { AddEntityFlag(EntityFlag.IsPlayerControlled); } else { RemoveEntityFlag(EntityFlag.IsPlayerControlled); } } }

        public bool canDie { get { return IsFlagSet(EntityFlag.CanDie); } set { if (value) { AddEntityFlag(EntityFlag.CanDie); } else { RemoveEntityFlag(EntityFlag.CanDie); } } }
        public bool canDeflect { get { return IsFlagSet(EntityFlag.CanDeflect); } set { if (value) { AddEntityFlag(EntityFlag.CanDeflect); } else { RemoveEntityFlag(EntityFlag.CanDeflect); } } }
        public bool isActivating { get { return IsFlagSet(EntityFlag.Activating); } set { if (value) { AddEntityFlag(EntityFlag.Activating); } else { RemoveEntityFlag(EntityFlag.Activating); } } }
        public bool isOccupied { get { return IsFlagSet(EntityFlag.Occupied); } set { if (value) { AddEntityFlag(EntityFlag.Occupied); } else { RemoveEntityFlag(EntityFlag.Occupied); } } }
        /// <summary>
        /// Open means neither occupied nor activating.
        /// </summary>
        public bool isOpen { get { return !isOccupied && !isActivating; } }

        /// <summary>
        /// Only riding a snail counts here.
        /// </summary>
        public bool isServerControlled { get { return isRidingSnail; } }

        /// <summary>
        /// A nonzero dim.x gives up, otherwise right, and a Negative warpDirection flips it; dim
        /// (3,0) with Negative gives -up.
        /// </summary>
        public Math.Vector2 warpNormal {
            get { 
                Math.Vector2 normal = (dim.x != 0) ? Math.Vector2.up : Math.Vector2.right;
                if(warpDirection == WarpDirection.Negative)
                {
                    normal = -normal;
                }
                return normal;
            }
        }

        /// <summary>
        /// Runner, Warrior and Queen; every other type is not a player entity.
        /// </summary>
        public bool isPlayerEntity
        {
            get
            {
                return isRunner || isWarrior || isQueen;
            }
        }

        /// <summary>
        /// Needs both a pending transform time above zero and the occupied flag.
        /// </summary>
        public bool IsTransforming()
        {
            bool result = serverTimeToTransform > 0.0f && isOccupied;
            return result;
        }

        /// <summary>
        /// Any nonzero stored time counts as eating, including a value already in the past.
        /// </summary>
        public bool isSnailEating
        {
            get {
                return serverTimeForSnailToFinishEating != 0;
            }
        }

        /// <summary>
        /// Allocates the reference-id array and three animation Data objects once; Initialize and
        /// CopyTo later reuse them instead of allocating.
        /// </summary>
        public Entity()
        {
            entityReferenceCount = 0;
            entityReferenceIds = new uint[MaxEntityReferenceCount];

            animationData = new Data[MaxAnimationDataCount];
            for (int i = 0; i < animationData.Length; ++i)
            {
                animationData[i] = new Data();
                animationData[i].Initialize(AnimatorType.None, -1639184457, 0);
            }
        }

        /// <summary>
        /// Only the listed types return true; any other type falls through with false.
        /// </summary>
        public bool CanHaveEntityReferences()
        {
            bool canHaveEntityReference = false;
            switch(entityType)
            {
                case Entity.EntityType.Runner:
                case Entity.EntityType.Warrior:
                case Entity.EntityType.Queen:
                case Entity.EntityType.Berry:
                case Entity.EntityType.Snail:
                case Entity.EntityType.SnailGate:
                case Entity.EntityType.Warp:
                case Entity.EntityType.LaserShot:
                case Entity.EntityType.AttackVolume:
                case Entity.EntityType.HitBox:
                case Entity.EntityType.SnailHead:
                    canHaveEntityReference = true;
                    break;
            }
            return canHaveEntityReference;
        }

        /// <summary>
        /// Appends at index entityReferenceCount, so the slots stay packed at the front.
        /// </summary>
        public void AddEntityReferenceId(uint id)
        {
            // The assert fires when the array is already full, before the write at index
            // entityReferenceCount.
            Game.staticPlatform.Assert(entityReferenceCount != Entity.MaxEntityReferenceCount, "entity refernce count == MaxEntityReferenceCount");
            // Only the live slots are searched; an id already present trips the duplicate assert.
            for (int i = 0; i < entityReferenceCount; i++)
            {
                if (entityReferenceIds[i] == id)
                {
                    Game.staticPlatform.Assert(false, "Duplicate reference added to entity!");
                }
            }
            entityReferenceIds[entityReferenceCount] = id;
            ++entityReferenceCount;
        }

        /// <summary>
        /// Swap-removes the first match: with ids [5,8,9], removing 5 moves 9 into slot 0 to give
        /// [9,8], so order is not kept. An id that is not present leaves the count unchanged.
        /// </summary>
        public void RemoveEntityReferenceId(uint id)
        {
            for (int i = 0; i < entityReferenceCount; ++i)
            {
                if (entityReferenceIds[i] == id)
                {
                    int newEntityReferenceCount = entityReferenceCount - 1;
                    // When the match is the last live slot it is zeroed directly, since there is
                    // nothing to move into it.
                    if (i == newEntityReferenceCount)
                    {
                        entityReferenceIds[i] = 0;
                    }
                    else
                    {
                        entityReferenceIds[i] = entityReferenceIds[newEntityReferenceCount];
                    }
                    --entityReferenceCount;
                    break;
                }
            }
            // Runs whether or not a match was found, zeroing the freed slot and everything after
            // it.
            ClearUnusedEntityReferenceIds();
        }

        /// <summary>
        /// Zeroes every slot from entityReferenceCount up to capacity, so CopyTo, which copies all
        /// slots, carries zeros past the live ones.
        /// </summary>
        public void ClearUnusedEntityReferenceIds()
        {
            for (int i = entityReferenceCount; i < MaxEntityReferenceCount; i++)
            {
                entityReferenceIds[i] = 0;
            }
        }

        /// <summary>
        /// Compares the full id, so a handle with the right index but an older instance number
        /// fails, as does any entity whose inUse is false.
        /// </summary>
        public bool IsValid(uint id)
        {
            return this.id == id && inUse;
        }

        /// <summary>
        /// Stores an absolute end time of current server time plus seconds; a runner gets the
        /// runner invincible layer and every other type the flyer one.
        /// </summary>
        public void MakeInvincibleFor(Game game, float seconds)
        {
            invincibilityTime = game.gameState.serverTime + seconds;
            if (isRunner)
            {
                interactionLayer = InteractionLayer.InvinciblieRunner;
            }
            else
            {
                interactionLayer = InteractionLayer.InvincibleFlyer;
            }
        }

        /// <summary>
        /// Team.Red maps to the Gold layers and any other colour to the Blue layers; a runner
        /// holding a berry gets the berry variant of its team's layer.
        /// </summary>
        public void AssignPlayerInteractionLayer()
        {
            Debug.Assert(isPlayerEntity, "Can't assign player interaction layer to non player entity");

            // The check repeats the Debug.Assert so that, when the assert does not stop execution,
            // a non-player entity keeps its current layer.
            if (isPlayerEntity)
            {
                switch (entityType)
                {
                    case Entity.EntityType.Runner:
                        if (isHoldingBerry)
                        {
                            interactionLayer = (teamColor == Team.Red) ? InteractionLayer.GoldRunnerBerry : InteractionLayer.BlueRunnerBerry;
                        }
                        else
                        {
                            interactionLayer = (teamColor == Team.Red) ? InteractionLayer.GoldRunner : InteractionLayer.BlueRunner;
                        }
                        break;
                    case Entity.EntityType.Warrior:
                        interactionLayer = (teamColor == Team.Red) ? InteractionLayer.GoldWarrior : InteractionLayer.BlueWarrior;
                        break;
                    case Entity.EntityType.Queen:
                        interactionLayer = (teamColor == Team.Red) ? InteractionLayer.GoldQueen : InteractionLayer.BlueQueen;
                        break;
                }
            }
        }

        /// <summary>
        /// Clears the end time and then puts back the normal player layer; called on a non-player
        /// entity it trips the Debug.Assert in AssignPlayerInteractionLayer.
        /// </summary>
        public void DisableInvinciblity()
        {
            invincibilityTime = 0;
            AssignPlayerInteractionLayer();
        }

        /// <summary>
        /// Resets the entity to defaults in place and finishes with inUse set to true; id, tag,
        /// flaps, flapCount, selectedUpgradeIndex and hitBoxType are not touched here.
        /// </summary>
        public void Initialize()
        {
            // set default values on this state:
            actorNr = 0;
            inputID = 0;
            entityType = EntityType.Wall;
            teamColor = Team.Color.None;
            pos = Math.Vector2.zero;
            localPos = Math.Vector2.zero;
            dP = Math.Vector2.zero;
            ddP = Math.Vector2.zero;
            entityFlag = 0;
            interactionLayer = InteractionLayer.None;
            mass = 0;
            colliderVolume.type = ColliderVolumeType.Box;
            dim = Math.Vector2.zero;
            radius = 0;
            _colliderOffset = Math.Vector2.zero;
            rotationInRadians = 0;
            tweenBreak = 0;
            entityReferenceCount = 0;
            // Clears the existing arrays instead of reallocating them, so the constructor must
            // have run first.
            for (int i = 0; i < MaxEntityReferenceCount; ++i)
            {
                entityReferenceIds[i] = 0;
            }
            for (int i = 0; i < animationData.Length; ++i)
            {
                animationData[i].Initialize(AnimatorType.None, -1639184457, 0);
            }
            isTraceableChild = false;
            facingRight = false;
            died = false;
            flapFrames = 0;
            didJump = false;
            // A large starting value here, unlike the 0 that ResetPlayer uses.
            timeSinceLastFlap = 100;
            attackTime = -1;
            timeOfAttackStart = -1;
            timeOfAttackEnd = -1;
            timeOfAttackCooldownFinish = -1;
            flapForce = 0;
            jumpNormal = Math.Vector2.zero;
            jumpSimTick = 0;
            lastGroundedSimTick = 0;
            attackSimTick = 0;
            jumpReleased = false;
            inJumpCutoff = false;
            deathPosition = Math.Vector2.zero;
            respawnTime = 0;
            simTickSpawned = 0;
            invincibilityTime = 0;
            dashTime = 0;
            glanceTime = 0;
            glanceType = GlanceType.None;
            attackType = Attack.Type.None;
            mainAttackType = Attack.Type.None;
            attackStartedFacingRight = false;
            berryDepositInteractionType = BerryDepositInteractionType.None;
            berryCount = 0;
            inWarp = null;
            // Marks the slot as in use, which IsValid requires.
            inUse = true;
            gateEnteredId = 0;
            serverTimeCanRideSnail = 0;
            serverTimeForSnailToFinishEating = 0;
            serverTimeToTransform = 0;
            serverTimeTillNextDust = 0;
            interactingEntityId = 0;
            serverTimeToEndBerryDepositInteraction = 0;
            warpDirection = WarpDirection.None;
            serverTimeToRemove = 0;
            startSpawnTime = -1;
            triggeredNewAttack = false;
        }

        /// <summary>
        /// Clears movement, jump, attack, dash, glance and berry state for a player and leaves
        /// position, team, died and invincibility as they are. Each referenced id must resolve to
        /// an entity, since the loop reads the result without a null check.
        /// </summary>
        public void ResetPlayer(Game game)
        {
            dP = Math.Vector2.zero;
            ddP = Math.Vector2.zero;
            inWarp = null;
            didJump = false;
            attackTime = -1;
            timeOfAttackStart = -1;
            timeOfAttackEnd = -1;
            timeOfAttackCooldownFinish = -1;
            timeSinceLastFlap = 0;
            flapFrames = 0;
            flapForce = 0;
            jumpNormal = Math.Vector2.zero;
            jumpSimTick = 0;
            lastGroundedSimTick = 0;
            attackSimTick = 0;
            jumpReleased = false;
            inJumpCutoff = false;
            isTraceableChild = false;
            berryDepositInteractionType = BerryDepositInteractionType.None;
            // Going through the property with false only clears the bit, so invincibility and the
            // interaction layer are left alone.
            isHoldingBerry = false;
            isDiving = false;
            isFlapping = false;
            inWarp = null;
            gateEnteredId = 0;
            serverTimeToTransform = 0;
            interactingEntityId = 0;
            serverTimeToEndBerryDepositInteraction = 0;
            dashTime = 0;
            glanceTime = 0;
            glanceType = GlanceType.None;
            isDashing = false;
            // Only referenced entities of type AttackVolume have their animation slots cleared;
            // other references are left untouched.
            for(int i = 0; i < entityReferenceCount; ++i)
            {
                Entity referenceEntity = game.gameState.GetEntityByEntityID(entityReferenceIds[i]);
                if(referenceEntity.isAttackVolume)
                {
                    referenceEntity.ResetAllAnimationData();
                }
            }
            // Runs last, after the flags above have been changed, so it works from the reset
            // state.
            BrainHelpers.UpdatePlayerCollider(game, this, false);
        }

        /// <summary>
        /// Reinitializes each of the three animation slots in place; ResetPlayer calls it on
        /// referenced attack volumes.
        /// </summary>
        private void ResetAllAnimationData()
        {
            for (int i = 0; i < animationData.Length; ++i)
            {
                Data data = animationData[i];
                data.Initialize(AnimatorType.None, -1639184457, 0);
            }
        }


        /// <summary>
        /// Writes this entity's state into an existing instance whose arrays were allocated by its
        /// constructor, since animation data, reference ids and flaps are all filled element by
        /// element.
        /// </summary>
        public void CopyTo(Entity entity)
        {
            entity.id = id;
            entity.actorNr = actorNr;
            entity.inputID = inputID;
            entity.tag = tag;
            entity.entityType = entityType;
            entity.interactionLayer = interactionLayer;
            entity.teamColor = teamColor;
            entity.pos = pos;
            entity.localPos = localPos;
            entity.dP = dP;
            entity.ddP = ddP;
            entity.entityFlag = entityFlag;
            entity.mass = mass;
            // Copies the whole struct, so collider type, radius and dim move together.
            entity.colliderVolume = colliderVolume;
            entity._colliderOffset = _colliderOffset;
            entity.rotationInRadians = rotationInRadians;
            entity.tweenBreak = tweenBreak;
            entity.hitBoxType = hitBoxType;
            // Each target Data object receives its values through Data.CopyTo rather than being
            // replaced.
            for (int i = 0; i < animationData.Length; ++i)
            {
                animationData[i].CopyTo(entity.animationData[i]);
            }
            entity.entityReferenceCount = entityReferenceCount;
            for (int i = 0; i < MaxEntityReferenceCount; ++i)
            {
                entity.entityReferenceIds[i] = entityReferenceIds[i];
            }
            entity.isTraceableChild = isTraceableChild;
            entity.facingRight = facingRight;
            entity.died = died;
            entity.flapFrames = flapFrames;
            entity.didJump = didJump;
            entity.timeSinceLastFlap = timeSinceLastFlap;
            entity.attackTime = attackTime;
            entity.timeOfAttackStart = timeOfAttackStart;
            entity.timeOfAttackEnd = timeOfAttackEnd;
            entity.timeOfAttackCooldownFinish = timeOfAttackCooldownFinish;
            entity.flapForce = flapForce;
            entity.jumpNormal = jumpNormal;
            entity.jumpSimTick = jumpSimTick;
            entity.lastGroundedSimTick = lastGroundedSimTick;
            entity.attackSimTick = attackSimTick;
            entity.jumpReleased = jumpReleased;
            entity.inJumpCutoff = inJumpCutoff;
            entity.deathPosition = deathPosition;
            entity.respawnTime = respawnTime;
            entity.simTickSpawned = simTickSpawned;
            entity.invincibilityTime = invincibilityTime;
            entity.dashTime = dashTime;
            entity.glanceTime = glanceTime;
            entity.glanceType = glanceType;
            // Copies into the target's own flaps array starting at index 0.
            flaps.CopyTo(entity.flaps, 0);
            entity.flapCount = flapCount;
            entity.selectedUpgradeIndex = selectedUpgradeIndex;
            entity.triggeredNewAttack = triggeredNewAttack;
            entity.berryDepositInteractionType = berryDepositInteractionType;
            entity.berryCount = berryCount;
            // Copies the reference itself, so both entities point at the same warp entity.
            entity.inWarp = inWarp;
            entity.inUse = inUse;
            entity.gateEnteredId = gateEnteredId;
            entity.serverTimeToTransform = serverTimeToTransform;
            entity.interactingEntityId = interactingEntityId;
            entity.serverTimeToEndBerryDepositInteraction = serverTimeToEndBerryDepositInteraction;
            entity.warpDirection = warpDirection;
            entity.serverTimeToRemove = serverTimeToRemove;
            entity.startSpawnTime = startSpawnTime;
            entity.attackType = attackType;
            entity.mainAttackType = mainAttackType;
            entity.attackStartedFacingRight = attackStartedFacingRight;
            entity._colliderDirty = _colliderDirty;
        }

        /// <summary>
        /// Named group numbers for the GameStateSerializerField attributes; Remote (3) is the group
        /// in which pos, dP and rotationInRadians use quantized float encoding.
        /// </summary>
        public static class FieldTag
        {
            public const int Common = 0;
            public const int Player = 1;
            public const int Controlled = 2;
            public const int Remote = 3;
            public const int AccuratePhysics = 4;
        }

    }
}
