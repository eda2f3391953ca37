/*
 * Holds the tuning for each weapon's attack, copied from configuration parameters, and turns it
 * into per-entity geometry: hit origin, radius, weapon point, sampled arc vectors, spin values and
 * dash direction. Static maps keep one Attack per type, split into enabled and disabled sets, and
 * GetAttack looks them up. Name strings and upgrade types also map onto attack types. Per-entity
 * queries read the entity's facing, diving, dashing and attack timing, and mirror x when the
 * entity faces left. Time-based values start from TimeIntoAttack, so the entity's attack
 * timestamps must be set before they mean anything.
 */
using GameLogic.Math;
using GameLogic.Utility;
using System;
using System.Collections.Generic;

namespace GameLogic
{
    public class Attack
    {
        public enum Type
        {
            None,
            Joust,
            Sword,
            QueenSword,
            MorningStar,
            Shield,
            KFP3,
            Lance,
            Laser,
            BerryThrow,
        };

        /// <summary>
        /// Compares attack types by their integer value. The struct has no fields, so
        /// default(TypeComparer) below is a complete, usable comparer.
        /// </summary>
        public struct TypeComparer : IEqualityComparer<Type>
        {
            public bool Equals(Type x, Type y)
            {
                return x == y;
            }

            public int GetHashCode(Type obj)
            {
                return ((int)obj).GetHashCode();
            }
        }

        /// <summary>
        /// Registry of enabled attacks. Add fills it, Reset empties it, and IsAttackEnabled only
        /// checks this map.
        /// </summary>
        public static Dictionary<Type, Attack> availableTypesMap = new Dictionary<Type, Attack>(default(TypeComparer));
        /// <summary>
        /// Attacks that can still be looked up through GetAttack but count as not enabled.
        /// </summary>
        public static Dictionary<Type, Attack> disabledTypesMap = new Dictionary<Type, Attack>(default(TypeComparer));

        public static Type defaultWeapon;

        /// <summary>
        /// Shared instance returned for Type.None, so callers get an object rather than a
        /// missing-key lookup.
        /// </summary>
        private static Attack none = new Attack();

        public const float InvalidAttackTime = -1f;

        public bool pauseOnCooldown;
        public bool breaks;
        public bool breaksOnBerry;
        public bool kills;
        public Type type;
        public String name;
        public bool trigger;
        public float damping;
        public float stiffness;
        public float radius;
        public float endRadius;
        public float diveRadius;
        public Vector2 offset;
        public Vector2 runnerOffset;
        public Vector2 weaponPoint;
        public Vector2 diveOffset;
        public Vector2 diveWeaponPoint;
        public float cooldown;
        public float warmUp;
        public float diveCooldown;
        public float duration;
        public Vector2[] rightFacingAttackVectors;
        public Vector2[] leftFacingAttackVectors;
        public Vector2[] diveAttackVectors;
        public Vector2 attackDim;

        public bool dashAttack;
        public bool canCancel;
        public GameConfigurationSerializer.DashParams dashParams;

        // how much does this weapon slow down the user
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

        public bool bounce;
        public bool preventClipping;
        public float spinAcceleration;
        public float impulseMultipler;

        /// <summary>
        /// Copies every tuning value from the parameters, then builds the sampled attack vectors.
        /// </summary>
        public Attack(Type type, GameConfigurationSerializer.AttackTypeParams parameters)
        {
            // Init runs before any field is read, so the copied values are the initialised ones.
            parameters.Init();

            this.type                     = type;
            this.breaks                   = parameters.breaks;
            this.breaksOnBerry            = parameters.breaksOnBerry;
            this.pauseOnCooldown          = parameters.pauseOnCooldown;
            this.kills                    = parameters.kills;
            this.trigger                  = parameters.trigger;
            this.radius                   = parameters.radius;
            this.endRadius                = parameters.endRadius;
            this.damping                  = parameters.damping;
            this.stiffness                = parameters.stiffness;
            this.diveRadius               = parameters.diveRadius;
            this.offset                   = parameters.offset;
            this.runnerOffset             = parameters.runnerOffset;
            this.diveOffset               = parameters.diveOffset;
            this.weaponPoint              = parameters.weaponPoint;
            this.diveWeaponPoint          = parameters.diveWeaponPoint;
            this.cooldown                 = parameters.cooldown;
            this.warmUp                   = parameters.warmUp;
            this.diveCooldown             = parameters.diveCooldown;
            this.duration                 = parameters.duration;
            this.attackDim                = parameters.attackDim;
            this.dashAttack               = parameters.dashAttack;
            this.canCancel                = parameters.canCancel;
            this.dashParams               = parameters.dashParams;

            // The stored dash parameters are initialised too, before DashVector or Offset read
            // them.
            this.dashParams.Init();

            this.moveSpeedMultiplierH = parameters.moveSpeedMultiplierH;
            this.moveSpeedMultiplierV = parameters.moveSpeedMultiplierV;
            this.moveSpeedMultiplierDuration = parameters.moveSpeedMultiplierDuration;
            this.moveSpeedMultiplierLastsThroughCooldown = parameters.moveSpeedMultiplierLastsThroughCooldown;
            this.needsVisibilityTest      = parameters.needsVisibilityTest;
            this.spins                    = parameters.spins;
            this.spinStartAngle           = parameters.spinStartAngle;
            this.spinStartDist            = parameters.spinStartDist;
            this.spinEndDist              = parameters.spinEndDist;
            this.spinStartVel             = parameters.spinStartVel;
            this.spinEndVel               = parameters.spinEndVel;
            this.bounce                   = parameters.bounce;
            this.preventClipping          = parameters.preventClipping;
            this.spinAcceleration         = parameters.spinAcceleration;
            this.impulseMultipler         = parameters.impulseMultiplier;

            // Must come last because it reads radius and diveRadius, which are assigned above.
            CalculateAttackVectors();
        }

        /// <summary>
        /// Leaves every field at its default except the type, and never builds the vector arrays.
        /// </summary>
        public Attack()
        {
            this.type          = Type.None;
        }

        /// <summary>
        /// After this call GetAttack throws for any type other than None until attacks are
        /// registered again.
        /// </summary>
        public static void Reset()
        {
            availableTypesMap.Clear();
            disabledTypesMap.Clear();
        }

        /// <summary>
        /// Keyed by the attack's own type, so registering the same type twice replaces the earlier
        /// entry.
        /// </summary>
        public static void Add(Attack attack)
        {
            availableTypesMap[attack.type] = attack;
        }

        public static void AddDisabledAttack(Attack attack)
        {
            disabledTypesMap[attack.type] = attack;
        }

        /// <summary>
        /// Checks the enabled map first, then the disabled one. If a type is in neither map, the
        /// disabled map's indexer throws KeyNotFoundException.
        /// </summary>
        public static Attack GetAttack(Type type)
        {
            if (type == Type.None)
            {
                return none;
            }

            Attack attack;

            if (!availableTypesMap.TryGetValue(type, out attack))
            {
                attack = disabledTypesMap[type];
            }

            return attack;
        }

        /// <summary>
        /// A type registered only as disabled returns false here, even though GetAttack still
        /// returns it.
        /// </summary>
        public static bool IsAttackEnabled(Type type)
        {
            return availableTypesMap.ContainsKey(type);
        }

        /// <summary>
        /// Matching is case-sensitive. Joust has no name here, and any unknown string maps to None.
        /// </summary>
        public static Attack.Type GetAttackType(string name)
        {
            switch (name)
            {
                case "sword":      return Type.Sword;
                case "queenSword": return Type.QueenSword;
                case "morningStar":return Type.MorningStar;
                case "shield":     return Type.Shield;
                case "kfp3":       return Type.KFP3;
                case "lance":      return Type.Lance;
                case "laser":      return Type.Laser;
                case "berryThrow": return Type.BerryThrow;
                default:           return Type.None;
            }
        }

        /// <summary>
        /// Samples a half circle at 11 points, from 0 to π in steps of π/10.
        /// </summary>
        public void CalculateAttackVectors()
        {
            int count = 10;

            rightFacingAttackVectors = new Vector2[count + 1];
            leftFacingAttackVectors  = new Vector2[count + 1];
            diveAttackVectors        = new Vector2[count + 1];

            double increment = System.Math.PI / count;

            for (int i = 0; i <= count; ++i)
            {
                double angle = increment * i;

                // For the right-facing arc, point i is (sin, cos) times radius. With radius 2: i=0
                // gives (0, 2) straight up, i=5 gives (2, ~0) in front, and i=10 gives (~0, -2)
                // straight down.
                Vector2 vec = new Vector2((float)System.Math.Sin(angle), (float)System.Math.Cos(angle)) * radius;

                rightFacingAttackVectors[i] = vec;
                // The left-facing arc is the right-facing one mirrored in x.
                leftFacingAttackVectors[i]  = new Vector2(-vec.x, vec.y);
            }

            for (int i = 0; i <= count; ++i)
            {
                double angle = increment * i;

                // For the dive arc, point i is (cos, -sin) times diveRadius. This sweeps the lower
                // half from (diveRadius, 0) through (0, -diveRadius) to (-diveRadius, 0).
                diveAttackVectors[i] = new Vector2((float)System.Math.Cos(angle),
                                                  -(float)System.Math.Sin(angle)) * diveRadius;
            }
        }

        /// <summary>
        /// Picks the attack's offset from the entity's position. The cases are checked in order:
        /// directional dash, then dive, then a runner holding the shield, then the normal offset.
        /// </summary>
        public Vector2 Offset(Entity entity)
        {
            Vector2 offset_;

            if (entity.isDashing && dashParams.directional)
            {
                // While dashing directionally, the offset points along jumpNormal with the normal
                // offset's length. It is not mirrored by facing, since the normal already carries
                // the direction.
                offset_ = entity.jumpNormal * offset.magnitude;
            }
            else
            {
                if (entity.isDiving)
                {
                    offset_ = diveOffset;
                }
                else
                {
                    if (entity.isRunner && type == Type.Shield)
                    {
                        offset_ = runnerOffset;
                    }
                    else
                    {
                        offset_ = offset;
                    }
                }

                // Every non-dash offset is authored for facing right, so its x is flipped for
                // left-facing entities.
                if (!entity.facingRight)
                {
                    offset_.x = -offset_.x;
                }
            }

            return offset_;
        }

        public Vector2 Origin(Entity entity)
        {
            return entity.pos + Offset(entity);
        }

        /// <summary>
        /// Diving always uses diveRadius. Otherwise the base radius is used, and it only changes
        /// during the attack phase when endRadius is non-zero.
        /// </summary>
        public float Radius(Game game, Entity entity)
        {
            float radius_;

            if (entity.isDiving)
            {
                radius_ = diveRadius;
            }
            else
            {
                radius_ = radius;

                if (AttackSystem.InAttackPhase(entity))
                {
                    if (endRadius != 0)
                    {
                        float start = radius_;
                        float end   = PercentageComplete(game, entity);

                        radius_ = Mathf.Lerp(start, end, endRadius);
                    }
                }
            }

            return radius_;
        }

        /// <summary>
        /// Outside the attack phase the distance stays at spinStartDist.
        /// </summary>
        public float SpinDist(Game game, Entity entity)
        {
            float dist = spinStartDist;

            if (AttackSystem.InAttackPhase(entity))
            {
                float percentageComplete = PercentageComplete(game, entity);
                dist = Mathf.Lerp(spinStartDist, percentageComplete, spinEndDist);
            }

            return dist;
        }

        /// <summary>
        /// All three spin values flip sign when the attack started facing left. The check uses
        /// attackStartedFacingRight, so turning mid-attack does not reverse the spin.
        /// </summary>
        public float SpinVel(Game game, Entity entity)
        {
            float startVel = entity.attackStartedFacingRight ? spinStartVel : -spinStartVel;
            float endVel   = entity.attackStartedFacingRight ? spinEndVel   : -spinEndVel;
            float accel    = entity.attackStartedFacingRight ? spinAcceleration : -spinAcceleration;

            float vel = startVel;

            if (AttackSystem.InAttackPhase(entity))
            {
                if (accel == 0)
                {
                    float percentageComplete = PercentageComplete(game, entity);

                    vel = Mathf.Lerp(startVel, percentageComplete, endVel);
                }
                else
                {
                    // With a non-zero acceleration, velocity grows from zero in proportion to
                    // elapsed time. For example, accel 4 after 0.25 s gives 1.
                    float timeIntoAttack = TimeIntoAttack(game, entity);

                    vel = accel * timeIntoAttack;
                }
            }

            return vel;
        }

        /// <summary>
        /// Mirrors the start angle across the vertical axis for left-facing entities. The formula
        /// reduces to π minus the angle, so 0.3 becomes about 2.84.
        /// </summary>
        public float SpinStartAngle(Entity entity)
        {
            float angle = spinStartAngle;

            if (!entity.facingRight)
            {
                angle = spinStartAngle + (float)System.Math.PI - 2f * spinStartAngle;
            }

            return angle;
        }

        /// <summary>
        /// Diving selects the dive weapon point. Either point is authored facing right and has x
        /// flipped when the entity faces left.
        /// </summary>
        public Vector2 WeaponPointOffset(Entity entity)
        {
            Vector2 weaponPoint_ = entity.isDiving ? diveWeaponPoint : weaponPoint;

            if (!entity.facingRight)
            {
                weaponPoint_.x = -weaponPoint_.x;
            }

            return weaponPoint_;
        }

        public Vector2 WeaponPoint(Entity entity)
        {
            return WeaponPointOffset(entity) + entity.pos;
        }

        /// <summary>
        /// Returns one of the arrays built in CalculateAttackVectors, without copying it. A caller
        /// that writes into it changes the shared data.
        /// </summary>
        public Vector2[] Vectors(Entity entity)
        {
            Vector2[] vectors;
            if (entity.isDiving)
            {
                vectors = diveAttackVectors;
            }
            else
            {
                vectors = entity.facingRight ? rightFacingAttackVectors :
                                                leftFacingAttackVectors;
            }

            return vectors;
        }

        /// <summary>
        /// Mirrors the configured dash direction by facing, then scales it to unit length. Only the
        /// direction is kept.
        /// </summary>
        public Vector2 DashVector(Entity entity)
        {
            Vector2 vel = dashParams.vector;
            vel.x = entity.facingRight ? vel.x : -vel.x;

            vel.Normalize();

            return vel;
        }

        /// <summary>
        /// Elapsed attack time comes only from the entity's two timestamps; the game argument is
        /// not read.
        /// </summary>
        public float TimeIntoAttack(Game game, Entity entity)
        {
            return entity.attackTime - entity.timeOfAttackStart;
        }

        /// <summary>
        /// A zero duration makes the multiplier apply fully at once. Otherwise the result is
        /// elapsed time over that duration, clamped to the range 0 to 1. For example, 0.3 s of a
        /// 0.6 s duration gives 0.5.
        /// </summary>
        public float SpeedMultiplierPercentage(Game game, Entity entity)
        {
            float percentage;
            if (moveSpeedMultiplierDuration != 0f)
            {
                percentage = TimeIntoAttack(game, entity) / moveSpeedMultiplierDuration ;
            }
            else
            {
                percentage = 1f;
            }
            percentage = Mathf.Clamp01(percentage);
            return percentage;
        }

        /// <summary>
        /// Elapsed time over the attack duration, clamped to the range 0 to 1. For example, 0.25 s
        /// into a 0.5 s attack gives 0.5, and any time past the end gives 1.
        /// </summary>
        public float PercentageComplete(Game game, Entity entity)
        {
            float percentage = TimeIntoAttack(game, entity) / duration;
            percentage = Mathf.Clamp01(percentage);
            return percentage;
        }

        /// <summary>
        /// Only six upgrade types map to attacks. Any other upgrade gives None, and QueenSword,
        /// BerryThrow and Joust are never returned.
        /// </summary>
        public static Type AttackTypeForUpgrade(Upgrade.Type upgradeType)
        {
            Type attackType = Type.None;

            switch (upgradeType)
            {
                case Upgrade.Type.Sword: attackType = Type.Sword; break;
                case Upgrade.Type.Lance: attackType = Type.Lance; break;
                case Upgrade.Type.MorningStar: attackType = Type.MorningStar; break;
                case Upgrade.Type.Shield: attackType = Type.Shield; break;
                case Upgrade.Type.KFP3: attackType = Type.KFP3; break;
                case Upgrade.Type.Laser: attackType = Type.Laser; break;
            }

            return attackType;
        }
    }
}
