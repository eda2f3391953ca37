using System;
using System.Collections.Generic;
using GameLogic.Math;
using GameLogic.Utility;

namespace GameLogic
{
	/// <summary>
	/// The collision and movement core: moves entities through the world's colliders, records the
	/// contacts its callers read back, runs the interactions those contacts start, and carries
	/// entities and traces across the screen-edge warps.
	/// </summary>
	public static class Simulation
	{
		/// <summary>
		/// A pass from one screen-edge warp to its partner. A point carried through it moves by the
		/// offset between the two warps.
		/// </summary>
		public struct WarpTraversal
		{
			public static readonly WarpTraversal None = new WarpTraversal();

			public Entity from;
			public Entity to;

			public WarpTraversal(Entity from, Entity to)
			{
				this.from = from;
				this.to = to;
			}
		}

		public class CollisionResponse
		{
			public Entity entity;
			public float time;
			public Vector2 normal;
		}

		/// <summary>
		/// A contact of a moving entity (or one of its traced children) with another entity along
		/// a move. The normal points from the hit entity toward the mover.
		/// </summary>
		public class PassiveObjectCollisionResponse
		{
			public Entity entity;
			public Entity hitEntity;
			public float time;
			public Vector2 normal;
			public WarpTraversal warpTraversal;
		}

		public struct EntityTrace
		{
			public Entity entity;
		}

		/// <summary>
		/// An attack volume touching a hit box, with both centers taken in the attacker's frame.
		/// </summary>
		public struct AttackVolumeInteraction
		{
			public Entity attackVolume;
			public Entity attackVolumeOwner;
			public Vector2 attackVolumeOwnerPos;
			public Vector2 attackVolumePos;
			public Entity hitEntity;
			public Entity hitEntityOwner;
			public Vector2 hitEntityPos;
			public WarpTraversal hitEntityWarpTraversal;
		}

		/// <summary>
		/// Scratch memory of one simulation: pooled responses and boxes, cleared every tick, and
		/// the edges the sweeps in SimulationUtility fill.
		/// </summary>
		public class Memory
		{
			public ObjectPool<CollisionResponse> collisionResponses = new ObjectPool<CollisionResponse>(() => new CollisionResponse());
			public ObjectPool<PassiveObjectCollisionResponse> passiveCollisionResponses = new ObjectPool<PassiveObjectCollisionResponse>(() => new PassiveObjectCollisionResponse());
			public ObjectPool<AttackSystem.HitBoxEntry> hitBoxEntryPool = new ObjectPool<AttackSystem.HitBoxEntry>(() => new AttackSystem.HitBoxEntry());
			public ObjectPool<AttackSystem.HitBoxState> hitBoxStatePool = new ObjectPool<AttackSystem.HitBoxState>(() => new AttackSystem.HitBoxState());
			public ObjectPool<AttackSystem.HurtBoxEntry> hurtBoxEntryPool = new ObjectPool<AttackSystem.HurtBoxEntry>(() => new AttackSystem.HurtBoxEntry());
			public ObjectPool<AttackSystem.HurtBoxState> hurtBoxStatePool = new ObjectPool<AttackSystem.HurtBoxState>(() => new AttackSystem.HurtBoxState());
			public SimulationUtility.test_edge[] traceTestEdgeMemory;
			public List<WarpTraversal> warpTraversalsCrossed = new List<WarpTraversal>();

			/// <summary>
			/// testEdgeCount is the number of scratch edges: 4 for the rect sweeps, 6 for the
			/// parabola trace.
			/// </summary>
			public Memory(int testEdgeCount)
			{
				traceTestEdgeMemory = new SimulationUtility.test_edge[testEdgeCount];
				for (int i = 0; i < testEdgeCount; i++)
				{
					traceTestEdgeMemory[i] = new SimulationUtility.test_edge();
				}
			}

			public void ClearObjectPools()
			{
				collisionResponses.Clear();
				passiveCollisionResponses.Clear();
				hitBoxEntryPool.Clear();
				hitBoxStatePool.Clear();
				hurtBoxEntryPool.Clear();
				hurtBoxStatePool.Clear();
			}
		}

		/// <summary>
		/// Circles are filed in the world grid by their center alone, so the entities near a
		/// trace are looked up over its bounds grown by this much.
		/// </summary>
		const float BroadphaseMargin = 1.5f;
		const int MaxMoveSteps = 4;
		const float GroundProbeDistance = 0.01f;

		#region Positions

		/// <summary>
		/// Moves the entity and the children that follow it. A position beyond a screen-edge warp
		/// is taken only when setPositionEvenIfWarpTraversal is set, and is then carried through
		/// the warp onto the screen; otherwise the entity stays where it is.
		/// </summary>
		public static void ChangeEntityPosition(Game game, Entity entity, Vector2 pos, bool setPositionEvenIfWarpTraversal = false)
		{
			if (setPositionEvenIfWarpTraversal || WarpBeyond(game, game.world.screenBounds.center, pos).from == null)
			{
				PlaceEntity(game, entity, pos);
			}
		}

		/// <summary>
		/// Sets where a child sits relative to its parent and moves it there. A child that must not
		/// clip stops short of the first wall between the parent and that place.
		/// </summary>
		public static void ChangeLocalPosition(Game game, Entity parent, Entity child, Vector2 localPos, bool setPositionEvenIfWarpTraversal = false)
		{
			child.localPos = localPos;
			Vector2 pos = parent.pos + localPos;
			if (child.preventClipping)
			{
				pos = TraceRay(game, parent.pos, localPos);
			}
			ChangeEntityPosition(game, child, pos, setPositionEvenIfWarpTraversal);
		}

		public static void SetEntityDim(Game game, Entity entity, Vector2 dim)
		{
			entity.dim = dim;
			game.world.MarkEntityDirty(entity);
		}

		public static void SetEntityRadius(Game game, Entity entity, float radius)
		{
			entity.radius = radius;
			game.world.MarkEntityDirty(entity);
		}

		public static void SetEntityColliderOffset(Game game, Entity entity, Vector2 colliderOffset)
		{
			entity._colliderOffset = colliderOffset;
			game.world.MarkEntityDirty(entity);
		}

		/// <summary>
		/// Puts the entity at pos and drops it onto the first floor below, at most a screen's
		/// height down, where it counts as grounded.
		/// </summary>
		public static void GroundEntity(Game game, Entity entity, Vector2 pos)
		{
			PlaceEntity(game, entity, pos);

			float time = 1.0f;
			float searchTime = 1.0f;
			Vector2 normal = Vector2.zero;
			Vector2 drop = new Vector2(0, -game.world.screenBounds.height);
			if (TraceAgainst(game, entity.colliderVolume, entity.colliderCenter, drop, other => Blocks(entity, other), false, ref time, ref searchTime, ref normal, game.simulationMemory) != null)
			{
				PlaceEntity(game, entity, entity.pos + drop * time);
				SetGrounded(game, entity);
			}
		}

		/// <summary>
		/// Puts the entity at pos and pushes it out of each wall it overlaps there, along the axis
		/// of least overlap.
		/// </summary>
		public static void SafePlaceEntity(Game game, Entity entity, Vector2 pos)
		{
			PlaceEntity(game, entity, pos);

			World.TraceContext context = game.world.TraceRect(game, entity.colliderRect, Vector2.zero);
			for (int i = 0; i < context.entities.Count; i++)
			{
				Entity wall = context.entities[i];
				WarpTraversal traversal = WarpTraversal.None;
				if (wall.collides && Blocks(entity, wall) && IntersectEntityEntity(game, entity, wall, ref traversal, game.simulationMemory))
				{
					Rect mine = entity.colliderRect;
					Rect other = wall.colliderRect;
					other.center = ReverseTransformPointThroughWarpTraversal(other.center, traversal);

					float left = mine.max.x - other.min.x;
					float right = other.max.x - mine.min.x;
					float down = mine.max.y - other.min.y;
					float up = other.max.y - mine.min.y;
					float least = System.Math.Min(System.Math.Min(left, right), System.Math.Min(down, up));
					float push = least + SimulationUtility.Epsilon;

					Vector2 offset;
					if (least == up)
					{
						offset = new Vector2(0, push);
					}
					else if (least == down)
					{
						offset = new Vector2(0, -push);
					}
					else if (least == left)
					{
						offset = new Vector2(-push, 0);
					}
					else
					{
						offset = new Vector2(push, 0);
					}
					PlaceEntity(game, entity, entity.pos + offset);
				}
			}
			game.world.ReleaseTraceContext(context);
		}

		/// <summary>
		/// Moves the entity, carrying a position beyond a screen-edge warp through it, and the
		/// children that follow it. Returns the warp traversal crossed, if any.
		/// </summary>
		static WarpTraversal PlaceEntity(Game game, Entity entity, Vector2 pos)
		{
			WarpTraversal traversal = WarpBeyond(game, game.world.screenBounds.center, pos);
			// The world files the entity anew before its next trace.
			entity.pos = TransformPointThroughWarpTraversal(pos, traversal);
			game.world.MarkEntityDirty(entity);
			CheckForWarp(game, entity, Vector2.zero);

			// Attack volumes outside their attack phase are left where they are; a KFP3 shot
			// flies on its own.
			for (int i = 0; i < entity.entityReferenceCount; i++)
			{
				Entity child = game.gameState.GetEntityByEntityID(entity.entityReferenceIds[i]);
				if (child != null && ParentOf(game, child) == entity && (child.isTraceableChild || !child.isAttackVolume))
				{
					PlaceEntity(game, child, entity.pos + child.localPos);
				}
			}
			return traversal;
		}

		static void SetGrounded(Game game, Entity entity)
		{
			entity.isGrounded = true;
			Actor actor = game.gameState.GetActor(entity.actorNr);
			if (actor != null)
			{
				entity.lastGroundedSimTick = actor.simTick;
			}
		}

		#endregion Positions

		#region Movement

		/// <summary>
		/// One step of an entity's motion: its velocity takes the step's acceleration (the brains'
		/// ddP, which the step uses up, gravity, and drag proportional to velocity), is held to the
		/// move spec's limits, and carries the entity through the world. A wall stops it and it
		/// slides along; a floor grounds it. Contacts along the way, and those of its traced
		/// children, start their interactions. A pass out through a screen-edge warp brings it in
		/// on the other side and is listed in memory.warpTraversalsCrossed.
		/// </summary>
		public static void MoveEntity(Game game, Entity entity, float dT, bool simulateChildren, MoveSpec moveSpec, Memory memory)
		{
			Vector2 drag = entity.isGrounded ? moveSpec.groundDrag : moveSpec.airDrag;
			entity.dP += (entity.ddP + moveSpec.gravity - Vector2.Hadamard(drag, entity.dP)) * dT;
			entity.ddP = Vector2.zero;
			ClampVelocity(entity, moveSpec);

			memory.warpTraversalsCrossed.Clear();
			entity.isGrounded = false;

			Vector2 pos = entity.pos;
			Vector2 delta = entity.dP * dT;
			for (int step = 0; step < MaxMoveSteps; step++)
			{
				memory.passiveCollisionResponses.Clear();
				// Children are traced on the first step only, so one contact starts one
				// interaction.
				if (simulateChildren && step == 0)
				{
					UpdateChildren(game, entity, pos + delta, delta, 1.0f, dT, memory);
				}

				float time = 1.0f;
				Vector2 normal;
				bool interrupted;
				Entity stopEntity = Collide(game, entity, pos + entity.colliderOffset, delta, ref time, dT, memory.passiveCollisionResponses, moveSpec, out normal, out interrupted);
				if (interrupted)
				{
					return;
				}

				pos += delta * time;
				if (stopEntity == null)
				{
					break;
				}

				// Slide: what is left of the move loses its part into the wall.
				delta = delta * (1.0f - time);
				delta -= Vector2.Dot(delta, normal) * normal;
				if (delta.squareMagnitude < SimulationUtility.Epsilon * SimulationUtility.Epsilon)
				{
					break;
				}
			}

			WarpTraversal crossed = PlaceEntity(game, entity, pos);
			if (crossed.from != null)
			{
				memory.warpTraversalsCrossed.Add(crossed);
			}

			// Standing still without gravity still finds the floor underneath.
			if (!entity.isGrounded && entity.dP.y <= 0)
			{
				float time = 1.0f;
				float searchTime = 1.0f;
				Vector2 normal = Vector2.zero;
				if (TraceAgainst(game, entity.colliderVolume, entity.colliderCenter, new Vector2(0, -GroundProbeDistance), other => Blocks(entity, other), false, ref time, ref searchTime, ref normal, memory) != null && normal.y > 0.5f)
				{
					SetGrounded(game, entity);
				}
			}
		}

		/// <summary>
		/// Traces the colliding children that move with the entity (hit boxes, attack volumes in
		/// their attack phase, a snail's head) along the entity's move, from their places beside
		/// its old position, and adds their contacts to memory.passiveCollisionResponses.
		/// </summary>
		public static void UpdateChildren(Game game, Entity entity, Vector2 newPos, Vector2 posDiff, float time, float dT, Memory memory)
		{
			Vector2 oldPos = newPos - posDiff;
			for (int i = 0; i < entity.entityReferenceCount; i++)
			{
				Entity child = game.gameState.GetEntityByEntityID(entity.entityReferenceIds[i]);
				if (child != null && child.isTraceableChild && ParentOf(game, child) == entity)
				{
					CollectContacts(game, child, oldPos + child.localPos + child.colliderOffset, posDiff * time, memory.passiveCollisionResponses, memory);
				}
			}
		}

		/// <summary>
		/// Traces the entity along delta, then runs the contacts in responses (its own and any its
		/// children left there) in order of time. The first wall that stops it ends the run: time
		/// and lastCollisionEntity tell where and what, its velocity into the wall is taken away,
		/// and false is returned. False is also returned when an interaction moved, killed or
		/// removed the entity, with time 0.
		/// </summary>
		public static bool HandlePassiveObjectCollisions(Game game, Entity entity, Vector2 delta, ref Entity lastCollisionEntity, ref float time, float dT, ObjectPool<PassiveObjectCollisionResponse> responses, MoveSpec moveSpec)
		{
			Vector2 normal;
			bool interrupted;
			Entity stopEntity = Collide(game, entity, entity.colliderCenter, delta, ref time, dT, responses, moveSpec, out normal, out interrupted);
			if (stopEntity != null)
			{
				lastCollisionEntity = stopEntity;
			}
			return stopEntity == null && !interrupted;
		}

		static Entity Collide(Game game, Entity entity, Vector2 center, Vector2 delta, ref float time, float dT, ObjectPool<PassiveObjectCollisionResponse> responses, MoveSpec moveSpec, out Vector2 normal, out bool interrupted)
		{
			normal = Vector2.zero;
			CollectContacts(game, entity, center, delta, responses, game.simulationMemory);

			PassiveObjectCollisionResponse stop = RunContacts(game, entity, responses, time, dT, out interrupted);
			if (interrupted)
			{
				time = 0;
				return null;
			}
			if (stop == null)
			{
				return null;
			}

			time = stop.time;
			normal = stop.normal;
			float into = Vector2.Dot(entity.dP, normal);
			if (into < 0)
			{
				entity.dP -= into * normal;
			}
			if (normal.y > 0.5f)
			{
				SetGrounded(game, entity);
			}
			ClampVelocity(entity, moveSpec);
			return stop.hitEntity;
		}

		/// <summary>
		/// Grounded entities keep to the grounded limits, the others to the air limits; a speed
		/// boost raises those that it has.
		/// </summary>
		static void ClampVelocity(Entity entity, MoveSpec moveSpec)
		{
			Vector2 limitH;
			Vector2 limitV;
			if (entity.isGrounded)
			{
				limitH = entity.hasSpeedBoost ? moveSpec.speedBoostMaxGroundedVelocityH : moveSpec.maxGroundedVelocityH;
				limitV = moveSpec.maxGroundedVelocityV;
			}
			else
			{
				limitH = entity.hasSpeedBoost ? moveSpec.speedBoostMaxAirVelocityH : moveSpec.maxAirVelocityH;
				limitV = entity.hasSpeedBoost ? moveSpec.speedBoostMaxAirVelocityV : moveSpec.maxAirVelocityV;
			}
			entity.dP = new Vector2(Mathf.Clamp(limitH.x, entity.dP.x, limitH.y), Mathf.Clamp(limitV.x, entity.dP.y, limitV.y));
		}

		/// <summary>
		/// Impulse between two bodies along normal, which points from a to b, weighted by their
		/// inverse masses; a massless body does not move. Friction caps the sideways impulse at
		/// that share of the normal one.
		/// </summary>
		public static void HandleCollisionResponse(Game game, Entity entityA, Entity entityB, float restitution, float friction, float dT, Vector2 normal)
		{
			if (entityB == null)
			{
				return;
			}
			float inverseMassSum = entityA.inverseMass + entityB.inverseMass;
			Vector2 relative = entityB.dP - entityA.dP;
			float approach = Vector2.Dot(relative, normal);
			if (inverseMassSum == 0 || approach >= 0)
			{
				return;
			}

			float j = -(1.0f + restitution) * approach / inverseMassSum;
			Vector2 impulse = normal * j;
			Vector2 tangent = (relative - normal * approach).normalized;
			float jt = Mathf.Clamp(-friction * j, -Vector2.Dot(relative, tangent) / inverseMassSum, friction * j);
			impulse += tangent * jt;

			entityA.dP -= impulse * entityA.inverseMass;
			entityB.dP += impulse * entityB.inverseMass;
		}

		#endregion Movement

		#region Contacts and interactions

		/// <summary>
		/// Sweeps a mover (a moving entity or one of its traced children, its collider centered at
		/// center) along delta and adds its earliest contact with each entity it interacts with.
		/// Walls count only when entered; anything else also when overlapped at the start.
		/// </summary>
		static void CollectContacts(Game game, Entity mover, Vector2 center, Vector2 delta, ObjectPool<PassiveObjectCollisionResponse> responses, Memory memory)
		{
			if (!mover.collides || game.world.cells == null)
			{
				return;
			}

			World.TraceContext context = game.world.TraceRect(game, Grow(Bounds(mover.colliderVolume, center)), delta);
			for (int i = 0; i < context.entities.Count; i++)
			{
				Entity other = context.entities[i];
				if (EntitiesInteract(game, mover, other))
				{
					float time = 1.0f;
					float searchTime = 1.0f;
					Vector2 normal = Vector2.zero;
					WarpTraversal traversal = WarpTraversal.None;
					bool wall = other.isWall || other.isSnailRope;
					if (SweepEntity(game, mover.colliderVolume, center, delta, other, !wall, false, ref time, ref searchTime, ref normal, ref traversal, memory))
					{
						PassiveObjectCollisionResponse response = responses.New();
						response.entity = mover;
						response.hitEntity = other;
						response.time = time;
						response.normal = normal;
						response.warpTraversal = traversal;
					}
				}
			}
			game.world.ReleaseTraceContext(context);
		}

		/// <summary>
		/// Runs the contacts up to timeLimit in order of time, on the server, until one of the
		/// entity's own contacts is a wall that stops it, which is returned.
		/// </summary>
		static PassiveObjectCollisionResponse RunContacts(Game game, Entity entity, ObjectPool<PassiveObjectCollisionResponse> responses, float timeLimit, float dT, out bool interrupted)
		{
			interrupted = false;
			uint id = entity.id;
			Vector2 pos = entity.pos;

			List<PassiveObjectCollisionResponse> list = responses.AsList();
			list.Sort((a, b) => a.time.CompareTo(b.time));
			for (int i = 0; i < list.Count && list[i].time <= timeLimit; i++)
			{
				PassiveObjectCollisionResponse response = list[i];
				if (response.entity == entity && Blocks(entity, response.hitEntity))
				{
					return response;
				}
				if (game.isServer && response.entity.inUse && response.hitEntity.inUse)
				{
					Interact(game, response.entity, response.hitEntity, response.normal, response.warpTraversal, dT);
					if (!entity.IsValid(id) || entity.died || entity.pos != pos)
					{
						interrupted = true;
						return null;
					}
				}
			}
			return null;
		}

		static void Interact(Game game, Entity a, Entity b, Vector2 normal, WarpTraversal traversal, float dT)
		{
			if (!InteractOrdered(game, a, b, normal, traversal, dT))
			{
				InteractOrdered(game, b, a, -normal, Reversed(traversal), dT);
			}
		}

		/// <summary>
		/// The rules of a contact of x with y; normal points from y toward x and traversal carries
		/// points from x's side of a warp to y's. Returns whether a rule covers the pair.
		/// </summary>
		static bool InteractOrdered(Game game, Entity x, Entity y, Vector2 normal, WarpTraversal traversal, float dT)
		{
			Entity xOwner = ParentOf(game, x) ?? x;
			Entity yOwner = ParentOf(game, y) ?? y;
			float serverTime = game.gameState.serverTime;

			if (x.isAttackVolume && (y.isHitBox || y.isLaserShot))
			{
				// A glance-only part of a weapon never kills, and walls between the two sides
				// block the hit.
				if (!x.glanceOnly && AttackSystem.CanAttack(xOwner, yOwner))
				{
					AttackVolumeInteraction attack = new AttackVolumeInteraction
					{
						attackVolume = x,
						attackVolumeOwner = xOwner,
						attackVolumeOwnerPos = xOwner.pos,
						attackVolumePos = x.colliderCenter,
						hitEntity = y,
						hitEntityOwner = yOwner,
						hitEntityPos = y.colliderCenter,
						hitEntityWarpTraversal = traversal,
					};
					if (AttackSystem.CheckAttackVisibility(game, ref attack))
					{
						MatchGameMode.KillEntity(game, yOwner, xOwner, xOwner.pos, true);
					}
				}
				return true;
			}

			if (x.isAttackVolume && y.isAttackVolume)
			{
				// Weapons of two teams meet: both players glance off, a shield's way if either is
				// one.
				if (xOwner.isPlayerEntity && yOwner.isPlayerEntity && xOwner.teamColor != yOwner.teamColor)
				{
					Entity.GlanceType glanceType = (xOwner.attackType == Attack.Type.Shield || yOwner.attackType == Attack.Type.Shield) ? Entity.GlanceType.Shield : Entity.GlanceType.Regular;
					Vector2 yCenter = ReverseTransformPointThroughWarpTraversal(y.colliderCenter, traversal);
					BrainHelpers.InitiateGlance(game, xOwner, yOwner, (x.colliderCenter + yCenter) * 0.5f, -normal, glanceType, dT);
				}
				return true;
			}

			if (x.isLaserShot)
			{
				// A laser shot passes through the players it kills and ends at a wall.
				if (y.isWall)
				{
					MatchGameMode.KillEntity(game, x, y, y.pos, true);
				}
				else if (y.isHitBox && AttackSystem.CanAttack(x, yOwner))
				{
					MatchGameMode.KillEntity(game, yOwner, game.GetParent(x) ?? x, x.pos, true);
				}
				return true;
			}

			if (x.isBerry && x.isThrownBerry && y.isBerryDeposit)
			{
				if (y.isOpen)
				{
					MatchGameMode.StartBerryThrowIn(game, x, y);
				}
				return true;
			}

			if (x.isSnail && y.isSnailGate)
			{
				// A ridden snail scores at the gate of its rider's team.
				if (x.teamColor != Team.None && y.teamColor == x.teamColor && game.gameState.GetEntityReferenceOfType(y, Entity.EntityType.Snail) == x)
				{
					MatchGameMode.ScoreSnailWin(game, x.teamColor, x);
				}
				return true;
			}

			if (x.isRunner && !x.died && !x.isRidingSnail && !x.isBeingEatenBySnail && x.berryDepositInteractionType == Entity.BerryDepositInteractionType.None)
			{
				if (y.isBerry)
				{
					if (!y.isThrownBerry && MatchGameMode.CanPickUpBerry(x))
					{
						MatchGameMode.PickUpLooseBerry(game, x, y);
					}
					return true;
				}
				if (y.isBerryStack)
				{
					if (MatchGameMode.CanPickUpBerry(x) && y.berryCount > 0 && y.respawnTime <= serverTime)
					{
						x.isHoldingBerry = true;
						x.AssignPlayerInteractionLayer();
						MatchGameMode.RemoveBerryFromStack(game, y);
					}
					return true;
				}
				if (y.isBerryDeposit)
				{
					if (x.isHoldingBerry && y.teamColor == x.teamColor && y.isOpen)
					{
						MatchGameMode.StartBerryDepositInteraction(game, x, y, Entity.BerryDepositInteractionType.Deposit);
					}
					return true;
				}
				if (y.isTransformGate)
				{
					// Offering a berry at a gate: the runner's brain transforms it (or lets go of
					// an enemy gate) once the offering is over.
					TransformGate gate = game.gameState.GetGateByEntityID(y.id);
					if (x.isHoldingBerry && x.gateEnteredId == 0 && y.isOpen && gate != null && gate.HasUpgradeAvailable())
					{
						x.gateEnteredId = y.id;
						x.isActivating = true;
						x.serverTimeToTransform = serverTime + Animation.RunnerAnimator.berryOfferingConfigMap[Game.animationStates.offerBerry].duration;
						y.isActivating = true;
					}
					return true;
				}
				if (y.isSnail)
				{
					if (y.teamColor == Team.None && !y.isSnailEating && serverTime >= x.serverTimeCanRideSnail)
					{
						MatchGameMode.RideSnail(game, x, y);
					}
					return true;
				}
				if (y.isSnailHead)
				{
					// The head of a snail ridden by the other team eats the runner.
					if (yOwner.isSnail && yOwner.teamColor != Team.None && yOwner.teamColor != x.teamColor && !yOwner.isSnailEating)
					{
						MatchGameMode.BlockSnail(game, x, yOwner, y);
					}
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Whether the two take part in contacts at all: both in use and colliding, not warps and
		/// not parent and child or siblings; walls only with what they stop (or a laser shot), a
		/// snail rope only with snails, and anything else while both have an interaction layer.
		/// </summary>
		public static bool EntitiesInteract(Game game, Entity entityA, Entity entityB)
		{
			if (entityA == entityB || !entityA.inUse || !entityB.inUse || !entityA.collides || !entityB.collides || entityA.isWarp || entityB.isWarp || Related(game, entityA, entityB))
			{
				return false;
			}
			if (entityA.isSnailRope || entityB.isSnailRope)
			{
				return entityA.isSnail || entityB.isSnail;
			}
			if (entityA.isWall || entityB.isWall)
			{
				return Blocks(entityA, entityB) || Blocks(entityB, entityA) || entityA.isLaserShot || entityB.isLaserShot;
			}
			return entityA.interactionLayer != Entity.InteractionLayer.None && entityB.interactionLayer != Entity.InteractionLayer.None;
		}

		/// <summary>
		/// Whether other stops mover: walls stop everything but laser shots, except that queens pass
		/// through queen walls; snail ropes stop only snails.
		/// </summary>
		static bool Blocks(Entity mover, Entity other)
		{
			if (other.isSnailRope)
			{
				return mover.isSnail;
			}
			if (!other.isWall || !other.collides || mover.isLaserShot)
			{
				return false;
			}
			return !(mover.isQueen && other.interactionLayer == Entity.InteractionLayer.QueenWall);
		}

		/// <summary>
		/// The parent of an attack volume, hit box, snail head or laser visual, whose first
		/// reference it is; other entities have none.
		/// </summary>
		static Entity ParentOf(Game game, Entity entity)
		{
			if (entity.isAttackVolume || entity.isHitBox || entity.isSnailHead || entity.isLaserShotViz)
			{
				return game.GetParent(entity);
			}
			return null;
		}

		static bool Related(Game game, Entity a, Entity b)
		{
			Entity parentA = ParentOf(game, a);
			Entity parentB = ParentOf(game, b);
			return parentA == b || parentB == a || (parentA != null && parentA == parentB);
		}

		#endregion Contacts and interactions

		#region Warps

		/// <summary>
		/// Finds the screen-edge warp that the entity's collider, stretched along delta, touches,
		/// and returns the traversal through it. The warp the collider touches where it stands is
		/// kept in entity.inWarp.
		/// </summary>
		public static WarpTraversal CheckForWarp(Game game, Entity entity, Vector2 delta)
		{
			if (entity.isWarp)
			{
				return WarpTraversal.None;
			}
			Rect bounds = Bounds(entity.colliderVolume, entity.colliderCenter);
			entity.inWarp = WarpTouching(game, bounds);

			Rect swept = new Rect(Vector2.Min(bounds.min, bounds.min + delta), Vector2.Max(bounds.max, bounds.max + delta));
			Entity warp = WarpTouching(game, swept);
			return warp != null ? new WarpTraversal(warp, game.GetRelatedWarp(warp)) : WarpTraversal.None;
		}

		public static WarpTraversal GetWarpTraversalForEntity(Game game, Entity entity)
		{
			return entity.inWarp != null ? new WarpTraversal(entity.inWarp, game.GetRelatedWarp(entity.inWarp)) : WarpTraversal.None;
		}

		/// <summary>
		/// A point reached from origin, brought back on screen through the warp it lies beyond.
		/// </summary>
		public static Vector2 GetWarpedPoint(Game game, Vector2 origin, Vector2 point, out WarpTraversal traversal)
		{
			traversal = WarpBeyond(game, origin, point);
			return TransformPointThroughWarpTraversal(point, traversal);
		}

		public static Vector2 TransformPointThroughWarpTraversal(Vector2 point, WarpTraversal traversal)
		{
			if (traversal.from == null || traversal.to == null)
			{
				return point;
			}
			return point + (traversal.to.pos - traversal.from.pos);
		}

		public static Vector2 ReverseTransformPointThroughWarpTraversal(Vector2 point, WarpTraversal traversal)
		{
			if (traversal.from == null || traversal.to == null)
			{
				return point;
			}
			return point - (traversal.to.pos - traversal.from.pos);
		}

		/// <summary>
		/// Of point and its copies across the screen edges, the one nearest target.
		/// </summary>
		public static Vector2 TranslatePointClosestTo(Game game, Vector2 point, Vector2 target)
		{
			Vector2 closest = point;
			foreach (WarpTraversal traversal in game.world.warpTraversals)
			{
				Vector2 copy = TransformPointThroughWarpTraversal(point, traversal);
				if ((copy - target).squareMagnitude < (closest - target).squareMagnitude)
				{
					closest = copy;
				}
			}
			return closest;
		}

		/// <summary>
		/// The traversal through the first warp that lies between from and to, crossed outward.
		/// A warp's normal points into the screen.
		/// </summary>
		static WarpTraversal WarpBeyond(Game game, Vector2 from, Vector2 to)
		{
			foreach (Entity warp in game.world.warps)
			{
				Vector2 normal = warp.warpNormal;
				if (Vector2.Dot(from - warp.pos, normal) >= 0 && Vector2.Dot(to - warp.pos, normal) < 0)
				{
					return new WarpTraversal(warp, game.GetRelatedWarp(warp));
				}
			}
			return WarpTraversal.None;
		}

		static Entity WarpTouching(Game game, Rect rect)
		{
			foreach (Entity warp in game.world.warps)
			{
				if (rect.Intersects(warp.colliderRect))
				{
					return warp;
				}
			}
			return null;
		}

		static WarpTraversal Reversed(WarpTraversal traversal)
		{
			return new WarpTraversal(traversal.to, traversal.from);
		}

		/// <summary>
		/// Copy 0 of an entity is itself; copy i is the one carried through the world's warp
		/// traversal i - 1, which is where it also shows across a screen edge.
		/// </summary>
		static WarpTraversal Copy(Game game, int index)
		{
			return index == 0 ? WarpTraversal.None : game.world.warpTraversals[index - 1];
		}

		#endregion Warps

		#region Traces

		public static Vector2 TraceRay(Game game, Vector2 origin, Vector2 delta)
		{
			WarpTraversal traversal;
			return TraceRay(game, origin, delta, out traversal);
		}

		/// <summary>
		/// Follows a point from origin along delta to the first wall and returns where it stops,
		/// brought back on screen through the warp it went out by, if any.
		/// </summary>
		public static Vector2 TraceRay(Game game, Vector2 origin, Vector2 delta, out WarpTraversal traversal)
		{
			float time = 1.0f;
			Vector2 normal = Vector2.zero;
			TraceRectAgainstAllEntities(game, Rect.RectDimCenter(Vector2.zero, origin), delta, Entity.EntityType.Wall, ref time, ref normal, game.simulationMemory);
			return GetWarpedPoint(game, origin, origin + delta * time, out traversal);
		}

		/// <summary>
		/// The first wall or player body the rect enters along delta, before time.
		/// </summary>
		public static Entity TraceRect(Game game, Rect rect, Vector2 delta, ref float time, ref float searchTime, ref Vector2 normal, Memory memory)
		{
			return TraceAgainst(game, Entity.ColliderVolume.BoxCollider(rect.dim), rect.center, delta, other => other.isWall || other.isPlayerEntity, false, ref time, ref searchTime, ref normal, memory);
		}

		/// <summary>
		/// The first entity of the type (any wall for Wall) the rect meets along delta, before
		/// time. A rect that is not an entity's swept collider also meets the walls it leaves, so
		/// a probe starting inside a wall is stopped by it.
		/// </summary>
		public static Entity TraceRectAgainstAllEntities(Game game, Rect rect, Vector2 delta, Entity.EntityType entityType, ref float time, ref Vector2 normal, Memory memory, bool bRectIsSwept = true)
		{
			float searchTime = time;
			return TraceAgainst(game, Entity.ColliderVolume.BoxCollider(rect.dim), rect.center, delta, other => entityType == Entity.EntityType.Wall ? other.isWall : other.entityType == entityType, !bRectIsSwept, ref time, ref searchTime, ref normal, memory);
		}

		public static Entity TraceRectAgainstEntities(Game game, Rect rect, Vector2 delta, Entity[] entities, int entityCount, ref float time, ref float searchTime, ref Vector2 normal, Memory memory)
		{
			Entity result = null;
			WarpTraversal traversal = WarpTraversal.None;
			for (int i = 0; i < entityCount; i++)
			{
				if (entities[i] != null && SweepEntity(game, Entity.ColliderVolume.BoxCollider(rect.dim), rect.center, delta, entities[i], false, false, ref time, ref searchTime, ref normal, ref traversal, memory))
				{
					result = entities[i];
				}
			}
			return result;
		}

		/// <summary>
		/// Whether the rect enters other, or one of its copies across the screen edges, along
		/// delta before time; traversal then carries the rect's side to the copy's.
		/// </summary>
		public static bool TraceRectAgainstEntity(Game game, Rect rect, Vector2 delta, Entity other, ref float time, ref float searchTime, ref Vector2 normal, ref bool enteredEdge, ref WarpTraversal traversal, Memory memory)
		{
			enteredEdge = false;
			return SweepEntity(game, Entity.ColliderVolume.BoxCollider(rect.dim), rect.center, delta, other, false, false, ref time, ref searchTime, ref normal, ref traversal, memory);
		}

		/// <summary>
		/// Every colliding entity the rect touches along delta, in order of time, into
		/// memory.collisionResponses; what it overlaps at the start comes first, at time 0.
		/// </summary>
		public static void TraceRectThroughEntities(Game game, Rect rect, Vector2 delta, bool includeExit, Memory memory)
		{
			World.TraceContext context = game.world.TraceRect(game, Grow(rect), delta);
			for (int i = 0; i < context.entities.Count; i++)
			{
				Entity other = context.entities[i];
				float time = 1.0f;
				float searchTime = 1.0f;
				Vector2 normal = Vector2.zero;
				WarpTraversal traversal = WarpTraversal.None;
				if (other.collides && !other.isWarp && SweepEntity(game, Entity.ColliderVolume.BoxCollider(rect.dim), rect.center, delta, other, true, includeExit, ref time, ref searchTime, ref normal, ref traversal, memory))
				{
					CollisionResponse response = memory.collisionResponses.New();
					response.entity = other;
					response.time = time;
					response.normal = normal;
				}
			}
			game.world.ReleaseTraceContext(context);
			memory.collisionResponses.AsList().Sort((a, b) => a.time.CompareTo(b.time));
		}

		/// <summary>
		/// Sweeps entity along delta against other, each also taken through its own warp traversal,
		/// and makes response the contact found if it comes before the one response holds. The
		/// contact is drawn from responses.
		/// </summary>
		public static void TraceCollision(Game game, WarpTraversal sourceWarp, WarpTraversal otherWarp, Entity entity, Entity other, Vector2 delta, ref PassiveObjectCollisionResponse response, ObjectPool<PassiveObjectCollisionResponse> responses, Memory memory)
		{
			float time = response.hitEntity != null ? response.time : 1.0f;
			float searchTime = time;
			Vector2 normal = Vector2.zero;
			WarpTraversal traversal = WarpTraversal.None;
			bool hit = false;

			Vector2 center = entity.colliderCenter;
			Vector2 otherCenter = other.colliderCenter;
			if (SweepPair(entity.colliderVolume, center, delta, other.colliderVolume, otherCenter, true, false, ref time, ref searchTime, ref normal, memory))
			{
				hit = true;
			}
			if (sourceWarp.from != null && SweepPair(entity.colliderVolume, TransformPointThroughWarpTraversal(center, sourceWarp), delta, other.colliderVolume, otherCenter, true, false, ref time, ref searchTime, ref normal, memory))
			{
				hit = true;
				traversal = sourceWarp;
			}
			if (otherWarp.from != null && SweepPair(entity.colliderVolume, center, delta, other.colliderVolume, TransformPointThroughWarpTraversal(otherCenter, otherWarp), true, false, ref time, ref searchTime, ref normal, memory))
			{
				hit = true;
				traversal = Reversed(otherWarp);
			}

			if (hit)
			{
				response = responses.New();
				response.entity = entity;
				response.hitEntity = other;
				response.time = time;
				response.normal = normal;
				response.warpTraversal = traversal;
			}
		}

		/// <summary>
		/// Sweeps a collider volume along delta against the entities near its path that pass the
		/// filter (and collide), and returns the first it meets before time.
		/// </summary>
		static Entity TraceAgainst(Game game, Entity.ColliderVolume volume, Vector2 center, Vector2 delta, Func<Entity, bool> filter, bool includeExit, ref float time, ref float searchTime, ref Vector2 normal, Memory memory)
		{
			if (game.world.cells == null)
			{
				return null;
			}

			Entity result = null;
			WarpTraversal traversal = WarpTraversal.None;
			World.TraceContext context = game.world.TraceRect(game, Grow(Bounds(volume, center)), delta);
			for (int i = 0; i < context.entities.Count; i++)
			{
				Entity other = context.entities[i];
				if (other.collides && !other.isWarp && filter(other) && SweepEntity(game, volume, center, delta, other, false, includeExit, ref time, ref searchTime, ref normal, ref traversal, memory))
				{
					result = other;
				}
			}
			game.world.ReleaseTraceContext(context);
			return result;
		}

		/// <summary>
		/// Sweeps a volume against other and its copies across the screen edges; traversal
		/// carries the volume's side to the copy that was met.
		/// </summary>
		static bool SweepEntity(Game game, Entity.ColliderVolume volume, Vector2 center, Vector2 delta, Entity other, bool startOverlap, bool includeExit, ref float time, ref float searchTime, ref Vector2 normal, ref WarpTraversal traversal, Memory memory)
		{
			bool hit = false;
			int copies = 1 + game.world.warpTraversals.Count;
			for (int i = 0; i < copies; i++)
			{
				WarpTraversal copy = Copy(game, i);
				if (SweepPair(volume, center, delta, other.colliderVolume, TransformPointThroughWarpTraversal(other.colliderCenter, copy), startOverlap, includeExit, ref time, ref searchTime, ref normal, memory))
				{
					hit = true;
					traversal = Reversed(copy);
				}
			}
			return hit;
		}

		/// <summary>
		/// One sweep of volume a along delta against volume b, through SimulationUtility; a
		/// contact at the start counts at time 0 when startOverlap is set. The normal points from
		/// b toward a.
		/// </summary>
		static bool SweepPair(Entity.ColliderVolume a, Vector2 centerA, Vector2 delta, Entity.ColliderVolume b, Vector2 centerB, bool startOverlap, bool includeExit, ref float time, ref float searchTime, ref Vector2 normal, Memory memory)
		{
			if (startOverlap && Overlaps(a, centerA, b, centerB))
			{
				time = 0;
				searchTime = 0;
				normal = (centerA - centerB).normalized;
				if (normal == Vector2.zero)
				{
					normal = Vector2.up;
				}
				return true;
			}

			bool circleA = a.type == Entity.ColliderVolumeType.Circle;
			bool circleB = b.type == Entity.ColliderVolumeType.Circle;
			if (circleA && circleB)
			{
				return SimulationUtility.TraceCircleCircle(centerA, a.radius, delta, centerB, b.radius, ref time, ref normal, memory);
			}
			if (circleA)
			{
				return SimulationUtility.TraceCircleRect(centerA, a.radius, delta, Bounds(b, centerB), ref time, ref searchTime, ref normal, memory);
			}
			if (circleB)
			{
				// Swept the other way round, as SimulationUtility.TraceRectEntity does.
				bool hit = SimulationUtility.TraceCircleRect(centerB, b.radius, -delta, Bounds(a, centerA), ref time, ref searchTime, ref normal, memory);
				if (hit)
				{
					normal = -normal;
				}
				return hit;
			}
			bool enteredEdge = false;
			return SimulationUtility.TraceRectRect(centerA, a.dim, delta, centerB, b.dim, includeExit, ref time, ref searchTime, ref normal, ref enteredEdge, memory);
		}

		#endregion Traces

		#region Intersections

		/// <summary>
		/// Whether volume a overlaps volume b as they stand, or once a is taken through its warp
		/// traversal, or b through its own; traversal then carries a's side to b's.
		/// </summary>
		public static bool Intersect(WarpTraversal traversalA, WarpTraversal traversalB, Entity.ColliderVolume volumeA, Vector2 centerA, Entity.ColliderVolume volumeB, Vector2 centerB, ref WarpTraversal traversal, Memory memory)
		{
			if (Overlaps(volumeA, centerA, volumeB, centerB))
			{
				traversal = WarpTraversal.None;
				return true;
			}
			if (traversalA.from != null && Overlaps(volumeA, TransformPointThroughWarpTraversal(centerA, traversalA), volumeB, centerB))
			{
				traversal = traversalA;
				return true;
			}
			if (traversalB.from != null && Overlaps(volumeA, centerA, volumeB, TransformPointThroughWarpTraversal(centerB, traversalB)))
			{
				traversal = Reversed(traversalB);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Whether the colliders overlap, b also taken across each screen edge; traversal then
		/// carries a's side to the copy of b met.
		/// </summary>
		public static bool IntersectEntityEntity(Game game, Entity entityA, Entity entityB, ref WarpTraversal traversal, Memory memory)
		{
			int copies = 1 + game.world.warpTraversals.Count;
			for (int i = 0; i < copies; i++)
			{
				WarpTraversal copy = Copy(game, i);
				if (Overlaps(entityA.colliderVolume, entityA.colliderCenter, entityB.colliderVolume, TransformPointThroughWarpTraversal(entityB.colliderCenter, copy)))
				{
					traversal = Reversed(copy);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The entities passing the filter whose colliders reach into the circle.
		/// </summary>
		public static void EntitiesWithinRadius(Game game, Vector2 center, float radius, List<EntityTrace> entityTraces, Func<Entity, bool> filter)
		{
			Entity.ColliderVolume circle = Entity.ColliderVolume.CircleCollider(radius);
			World.TraceContext context = game.world.TraceRect(game, Grow(Bounds(circle, center)), Vector2.zero);
			for (int i = 0; i < context.entities.Count; i++)
			{
				Entity entity = context.entities[i];
				if (filter(entity) && Overlaps(circle, center, entity.colliderVolume, entity.colliderCenter))
				{
					entityTraces.Add(new EntityTrace { entity = entity });
				}
			}
			game.world.ReleaseTraceContext(context);
		}

		public static Vector2[] GetRectPoints(Rect rect)
		{
			return new Vector2[] { rect.min, new Vector2(rect.max.x, rect.min.y), rect.max, new Vector2(rect.min.x, rect.max.y) };
		}

		static bool Overlaps(Entity.ColliderVolume a, Vector2 centerA, Entity.ColliderVolume b, Vector2 centerB)
		{
			bool circleA = a.type == Entity.ColliderVolumeType.Circle;
			bool circleB = b.type == Entity.ColliderVolumeType.Circle;
			if (circleA && circleB)
			{
				return SimulationUtility.IntersectsCircleCircle(centerA, a.radius, centerB, b.radius);
			}
			if (circleA)
			{
				return SimulationUtility.IntersectsCircleAABB(Bounds(b, centerB), centerA, a.radius);
			}
			if (circleB)
			{
				return SimulationUtility.IntersectsCircleAABB(Bounds(a, centerA), centerB, b.radius);
			}
			return Bounds(a, centerA).Intersects(Bounds(b, centerB));
		}

		static Rect Bounds(Entity.ColliderVolume volume, Vector2 center)
		{
			return volume.type == Entity.ColliderVolumeType.Circle ? Rect.Square(center, 2.0f * volume.radius) : Rect.RectDimCenter(volume.dim, center);
		}

		static Rect Grow(Rect rect)
		{
			Vector2 margin = new Vector2(BroadphaseMargin, BroadphaseMargin);
			return new Rect(rect.min - margin, rect.max + margin);
		}

		#endregion Intersections
	}
}
