/*
 * The two loaders pass the whole file to JsonSerializer, either from a platform resource or from
 * raw bytes, and return a GameConfiguration tree of nested parameter classes for characters,
 * objects, AI, debug, client and audio settings. Neither loader calls InitializeAttacks or any
 * Init method, so the caller runs them after deserializing. InitializeAttacks registers each entry
 * of attacks as an enabled or disabled Attack, checked against upgrades, and sets the bot attack
 * types; AttackTypeParams.Init normalizes the dash direction it holds. Fields without initializers
 * take C# defaults when the file omits them: 0, false, null, or an enum's first member.
 */
using System.Collections.Generic;
using GameLogic.Interfaces;
using GameLogic.Math;

namespace GameLogic.Utility
{
    /// <summary>
    /// Tuning model read from GameConfiguration.json. Every field is public and read by name, so a
    /// value the file leaves out keeps its default.
    /// </summary>
    public static class GameConfigurationSerializer
    {
        public static GameConfiguration DeserializeFromResource(IPlatform platform, string name)
        {
            return JsonSerializer.DeserializeFromResource<GameConfiguration>(platform, name);
        }

        /// <summary>
        /// Gives the same result as DeserializeFromResource, for bytes the caller already holds.
        /// </summary>
        public static GameConfiguration DeserializeFromBytes(byte[] bytes)
        {
            return JsonSerializer.DeserializeFromBytes<GameConfiguration>(bytes);
        }

        public class GameConfiguration
        {
            public enum eDashControls
            {
                DownDash,
                FacingDash,
                AutomaticDash,
            }

            /// <summary>
            /// Every nested section is a reference and stays null when its key is missing, so code
            /// that reads a section such as runner needs it present in the file.
            /// </summary>
            public GameParams gameParams;
            /// <summary>
            /// Lists and the attacks dictionary are null, not empty, when the file has no such
            /// section.
            /// </summary>
            public List<Level> levels;
            public List<TutorialLevel> tutorialLevels;
            public MapPoolParams mapPoolParams;
            public List<MapPoolTemplate> mapPoolTemplates;
            public RunnerParams runner;
            public WarriorParams warrior;
            public QueenParams queen;
            public SnailParams snail;
            public BerryParams berry;
            public LaserShotParams laserShot;
            public KFP3ShotParams kfp3Shot;
            /// <summary>
            /// Keyed by the names Attack.GetAttackType reads ("sword", "queenSword" ...).
            /// </summary>
            public Dictionary<string, AttackTypeParams> attacks;
            /// <summary>
            /// Besides describing upgrades, this list decides in InitializeAttacks which attacks go
            /// to the disabled map.
            /// </summary>
            public List<Upgrade> upgrades;
            public GlanceParams glanceParams;
            /// <summary>
            /// Same GlanceParams shape as glanceParams but a separate instance, so the two are
            /// tuned apart.
            /// </summary>
            public GlanceParams shieldGlanceParams;
            public AnimationSettings animationParams;
            public AIParams ai;
            public AIPlayerNames aiPlayerNames;
            public DebugParams debugParams;
            public ClientParams clientParams;
            public HexParams hex;
            public VibrationParams vibrationParams;
            public NonVerbalCommunicationParams nonVerbalCommunication;

            /// <summary>
            /// A file without dashControls gets DownDash, the enum's zero value.
            /// </summary>
            public eDashControls dashControls;
            /// <summary>
            /// Has no initializer, so an omitted multiplier is 0 rather than 1.
            /// </summary>
            public float speedBoostMultiplier;
            public bool speedBoostWeaponCooldown;
            public bool allowSquareDive;
            public bool downAndAttackDive;
            public bool alwaysShowUpgradeMenu;
            public bool bumpersChooseUpgrade;
            /// <summary>
            /// These three volumes are each 0 when the file omits them.
            /// </summary>
            public float defaultSFXAudioVolume;
            public float defaultSFXSFXAudioVolume;
            public float defaultSFXMusicAudioVolume;

            /// <summary>
            /// Rebuilds the attack registries: a weapon whose upgrade is disabled goes to the
            /// disabled map, so GetAttack still finds it; every other attack is enabled.
            /// </summary>
            public void InitializeAttacks()
            {
                Attack.Reset();
                // Both attacks and upgrades must be present: a null dictionary throws here, and a
                // null list throws at the first Find.
                foreach (var entry in attacks)
                {
                    // The key picks the attack type through Attack.GetAttackType, and the value is
                    // that attack's tuning.
                    var attack = new Attack(Attack.GetAttackType(entry.Key), entry.Value);
                    // List.Find returns the first match, so if several upgrades map to this attack
                    // type, only the first one's enabled flag counts.
                    var upgrade = upgrades.Find(u => Attack.AttackTypeForUpgrade(u.type) == attack.type);
                    // Example: if the upgrade mapped to an attack is listed with enabled false,
                    // that attack goes to AddDisabledAttack. An attack that no upgrade maps to
                    // gets null here and is always added as enabled.
                    if (upgrade == null || upgrade.enabled)
                    {
                        Attack.Add(attack);
                    }
                    else
                    {
                        Attack.AddDisabledAttack(attack);
                    }
                }

                // Set after the loop on every call, whatever the file says.
                RunnerBrain.attackType = Attack.Type.BerryThrow;
                QueenBrain.attackType = Attack.Type.QueenSword;
            }
        }

        public class GameParams
        {
            /// <summary>
            /// gameCountdownTime and tutorialGameCountdownTime are ints, while the other durations
            /// are floats.
            /// </summary>
            public int gameCountdownTime;
            public int tutorialGameCountdownTime;
            public float nextLevelTime;
            public float matchEndScreenTime;
            public float postMatchScreenTime;
            public float postMatchScreenTimeDemo;
            public float roleSelectScreenTime;
            public float skinSelectScreenTime;
            /// <summary>
            /// Counts such as gamesInMatch and maxQueenLives are ints, and a missing one is 0.
            /// </summary>
            public int gamesInMatch;
            public int maxQueenLives;
            public float timeToTransform;
            public float startSpawnTimeDelay;
            public float invincibilityAfterSpawnTime;
            public float invincibilityAfterTransformTime;
            public float invincibilityAfterBerryDepositTime;
            public float attackWindowInSeconds;
            public float jumpWindowSeconds;
            public float alertDuration;
            public float emoteDuration;
            public float kickAfterIdleSeconds;
            public int snapshotSendInterval;
            public bool consumableGates;
            public bool thrownBerryGlances;
            public bool wallSlideEnabled;
            public bool forceBlackTeam;
            public bool rankedDisconnectTimeoutEnabled;
            public bool beta;
            public bool forceBetaUIFlow;
            public bool switchDemo;
            public bool playLocalMatch;
            public bool playLegacyQuickmatch;
        }

        public class MapPoolParams
        {
            public bool useMapTemplates;
            public int newMapLotCount;
            public int numberMapsPerSelection;
            public bool removeMapFromMapPool;
        }

        public class MapPoolTemplate
        {
            public int weight;
            /// <summary>
            /// A missing template stays null, and weight is 0 when omitted.
            /// </summary>
            public List<int> template;
        }

        public class JumpParams
        {
            public float initialJumpForce;
            public float cutoff;
            public float minJumpTime;
            public float maxJumpTime;
            public bool canWallJump;
            /// <summary>
            /// In radians, the unit Vector2.Rotate takes, unlike BerryThrow.degrees.
            /// </summary>
            public float wallJumpRadians;
        }

        public class FlightParams
        {
            /// <summary>
            /// A full vector, so gravity can have a horizontal part as well as a vertical one.
            /// </summary>
            public Vector2 gravity;
            public float flapForce;
            public float flapDuration;
            public float diveAcceleration;
        }

        /// <summary>
        /// A struct, unlike its neighbours, so an AttackTypeParams always holds one by value, and a
        /// missing section is all zeros rather than null.
        /// </summary>
        public struct DashParams
        {
            public bool directional;
            public bool directionalSnap;
            public bool bottomDirectionalOnly;
            public bool allowFlight;
            public bool allowDashDive;
            public bool allowDiveDash;
            public bool allowDashIntoVerticalCollider;
            public float startSpeed;
            public float endSpeed;
            public float duration;
            public float cooldown;
            public float flightRecoveryTime;
            public int curvePolynomialOrder;
            public Vector2 vector;

            /// <summary>
            /// Only the direction of vector matters, so it is kept at unit length.
            /// </summary>
            public void Init()
            {
                // Normalize already leaves a zero vector unchanged, so this check only skips the
                // work; (0, -2) becomes (0, -1).
                if (vector != Vector2.zero)
                {
                    vector.Normalize();
                }
            }
        }

        public class AttackTypeParams
        {
            public bool trigger;
            public bool kills;
            public bool breaks;
            public bool breaksOnBerry;
            public bool pauseOnCooldown;
            public bool canCancel;
            public bool dashAttack;
            /// <summary>
            /// Held by value: copying it out and changing the copy without writing it back leaves
            /// this field unchanged.
            /// </summary>
            public DashParams dashParams;
            public float warmUp;
            public float duration;
            public float cooldown;
            public float diveCooldown;
            public float radius;
            public float endRadius;
            public float diveRadius;
            public Vector2 offset;
            public Vector2 runnerOffset;
            public Vector2 diveOffset;
            public Vector2 weaponPoint;
            public Vector2 diveWeaponPoint;
            public Vector2 attackDim;
            public float damping;
            public float stiffness;
            public Vector2 moveSpeedMultiplierH;
            public Vector2 moveSpeedMultiplierV;
            public float moveSpeedMultiplierDuration;
            public bool moveSpeedMultiplierLastsThroughCooldown;
            public bool needsVisibilityTest;
            public bool spins;
            public float spinStartAngle;
            public float spinStartDist;
            public float spinEndDist;
            public float spinStartVel;
            public float spinEndVel;
            public float spinAcceleration;
            public bool bounce;
            public bool preventClipping;
            public float impulseMultiplier;

            public void Init()
            {
                // Called on the field itself, so the normalized vector is stored in dashParams;
                // calling Init on a local copy would normalize only the copy.
                dashParams.Init();
            }
        }

        public class GlanceParams
        {
            public float glanceTime;
            public float baseImpulse;
            public float restitution;
            public float groundDrag;
            public float maxAirVelocity;
            public float maxGroundedVelocity;
        }

        /// <summary>
        /// RunnerParams holds two of these, berryThrow and berryThrowSnail, each with its own
        /// GlanceParams.
        /// </summary>
        public class BerryThrow
        {
            public bool enabled;
            /// <summary>
            /// An angle in degrees, unlike JumpParams.wallJumpRadians.
            /// </summary>
            public float degrees;
            public float velocity;
            public float velocityMultiplier;
            public Vector2 offset;
            public float mass;
            public float minThrownBerryVelocity;
            public GlanceParams glanceParams;
        }

        public class RunnerParams
        {
            /// <summary>
            /// Runner, warrior and queen each carry their own MoveSpec and JumpParams instances, so
            /// their movement and jumps are tuned separately.
            /// </summary>
            public MoveSpec moveSpec;
            public JumpParams jumpParams;
            public float horizontalAcceleration;
            public float wallSlideVelocity;
            public Vector2 dim;
            public Vector2 colliderOffset;
            public Vector2 hitBoxDim;
            public Vector2 hitBoxColliderOffset;
            public float spawnTime;
            public Vector2 exitBerryImpulse;
            public BerryThrow berryThrow;
            public BerryThrow berryThrowSnail;
        }

        public class WarriorParams
        {
            public MoveSpec moveSpec;
            public JumpParams jumpParams;
            public FlightParams flight;
            public float horizontalAirAcceleration;
            public float horizontalGroundAcceleration;
            public int flapAnimationFrames;
            public Vector2 dim;
            public Vector2 colliderOffset;
            public Vector2 hitBoxDim;
            public Vector2 hitBoxColliderOffset;
        }

        public class QueenParams
        {
            public MoveSpec moveSpec;
            public JumpParams jumpParams;
            public FlightParams flight;
            public float horizontalAirAcceleration;
            public float horizontalGroundAcceleration;
            public float horizontalDiveAcceleration;
            public bool allowDive;
            public float diveDashOffset;
            public int flapAnimationFrames;
            public float spawnTime;
            public Vector2 dim;
            public Vector2 colliderOffset;
            public Vector2 hitBoxDim;
            public Vector2 hitBoxColliderOffset;
            /// <summary>
            /// The queen has a second set of dims and offsets, the horizontal ones, alongside the
            /// regular set.
            /// </summary>
            public Vector2 horizontalDim;
            public Vector2 horizontalColliderOffset;
            public Vector2 horizontalHitBoxDim;
            public Vector2 horizontalHitBoxColliderOffset;
        }

        public class SnailParams
        {
            public float horizontalAcceleration;
            public float maxGroundVelocityH;
            public Vector2 rideDim;
            public Vector2 rideOffset;
            public Vector2 headDim;
            public Vector2 headOffset;
            public float snailRideCooldown;
            public bool allowRiderToFaceBackwards;
        }

        public class BerryParams
        {
            public MoveSpec moveSpec;
            public Vector2 kickImpulse;
            public Vector2 shieldPushImpulse;
            public bool looseBerryCanBecomeThrown;
            public float thrownBerryAirDragMultiplier;
        }

        public class LaserShotParams
        {
            public MoveSpec moveSpec;
            public float duration;
            public Vector2 visualDim;
        }

        public class KFP3ShotParams
        {
            public MoveSpec moveSpec;
            public float speed;
        }

        public class Upgrade
        {
            /// <summary>
            /// Fully qualified because this nested class is itself named Upgrade, so a bare
            /// Upgrade.Type would resolve against it.
            /// </summary>
            public GameLogic.Upgrade.Type type;
            public bool enabled;
            public string imagePath;
        }

        /// <summary>
        /// Per character: runner, warrior and queen each have one.
        /// </summary>
        public class AnimationParams
        {
            public float minimumRunMultiplier;
            public float dustThrottle;
            public float berryDepositOffset;
            public float berryExitWinFrameNormalizedTime;
            public Vector2 snailRiderOffset;
            public bool slashAttackAnimation;
        }

        /// <summary>
        /// Groups one AnimationParams per character with settings shared by all of them.
        /// </summary>
        public class AnimationSettings
        {
            public AnimationParams runner;
            public AnimationParams warrior;
            public AnimationParams queen;
            public bool alternateBerryOffering;
            public float berrySpawnDelay;
            public int snailLookMinInterval;
            public int snailLookMaxInterval;
        }

        public class AIParams
        {
            public bool enabled;
            public bool fillSlots;
            public bool debug;
            public AIAlgorithmParams algorithmParam;
            public AIAttackParams defaultAttackParams;
            /// <summary>
            /// defaultAttackParams and tutorialAttackParams share the AIAttackParams shape, so each
            /// weapon has two sets of distances.
            /// </summary>
            public AIAttackParams tutorialAttackParams;
            public AIWeights weights;
            public AIThresholds thresholds;
            public AIEnabledFeatures enabledFeatures;
        }

        public class AIAlgorithmParams
        {
            public string algorithmName;
            public string heuristicName;
            public int cellNumberX;
            public int cellNumberY;
            public int maxTargetUpdate;
            public int maxPlanUpdate;
            public int maxMacroActions;
            public int flightTimer;
            /// <summary>
            /// Doubles, not floats, unlike the other tuning values in this file.
            /// </summary>
            public double defaultAttackDistanceNoise;
            public double tutorialAttackDistanceNoise;
        }

        /// <summary>
        /// How close (x, y) a bot must be to a queen, warrior or runner before it swings a weapon.
        /// </summary>
        public class AIAttackDistance
        {
            public Vector2 queen;
            public Vector2 warrior;
            public Vector2 runner;
        }

        /// <summary>
        /// Field names match attack keys such as "sword" and "queenSword", with one
        /// AIAttackDistance for each.
        /// </summary>
        public class AIAttackParams
        {
            public AIAttackDistance sword;
            public AIAttackDistance lance;
            public AIAttackDistance morningStar;
            public AIAttackDistance laser;
            public AIAttackDistance queenSword;
            public AIAttackDistance queenDive;
            public AIAttackDistance berryThrow;
        }

        /// <summary>
        /// Four levels reused by both AIWeights and AIThresholds, so each weight or threshold set
        /// is tuned as high, mid, low and neutral.
        /// </summary>
        public class AITiers
        {
            public float high;
            public float mid;
            public float low;
            public float neutral;
        }

        public class AIWeights
        {
            public AITiers econ;
            public AITiers blockSnail;
            public AITiers rideSnail;
        }

        public class AIThresholds
        {
            public AITiers econ;
            /// <summary>
            /// AIThresholds has a single snail tier set, where AIWeights splits it into blockSnail
            /// and rideSnail.
            /// </summary>
            public AITiers snail;
        }

        public class AIEnabledFeatures
        {
            public bool economy;
            public bool rideSnail;
            public bool blockSnail;
            public bool waypoints;
        }

        public class AIPlayerNames
        {
            public List<string> names;
        }

        public class DebugParams
        {
            /// <summary>
            /// When the file omits them, the debug switches are all false and both simulated
            /// network values are 0.
            /// </summary>
            public bool allowTeamKills;
            public bool alwaysShowHitBoxes;
            public bool alwaysShowHurtBoxes;
            public bool endAttackOnGlance;
            public bool endAttackOnGlanceAtEndOfFrame;
            public bool giveBerryHotkeyEnabled;
            public bool dropBerryHotkeyEnabled;
            public bool morphHotkeyEnabled;
            public bool instantSpawn;
            public bool retainWeaponAfterDeath;
            public bool predictInput;
            public float simulatedLatency;
            public float simulatedPacketLoss;
        }

        public class ClientParams
        {
            /// <summary>
            /// Counted in whole frames, hence ints rather than the float timings used elsewhere.
            /// </summary>
            public int inputDelayFrames;
            public int interpolationLeadFrames;
        }

        public class HexParams
        {
            public float radius;
            public Vector2 viewBounds;
        }

        public class VibrationParams
        {
            public int motor;
            public float intensity;
            public float duration;
        }

        public class NonVerbalCommunicationParams
        {
            public bool alertsEnabled;
            public bool emotesEnabled;
        }
    }
}
