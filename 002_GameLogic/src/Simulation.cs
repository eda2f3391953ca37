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

		public static void ChangeEntityPosition(Game game, Entity entity, Vector2 pos, bool setPositionEvenIfWarpTraversal = false)
		{
			throw new NotImplementedException();
		}

		public static void ChangeLocalPosition(Game game, Entity parent, Entity child, Vector2 localPos, bool setPositionEvenIfWarpTraversal = false)
		{
			throw new NotImplementedException();
		}

		public static void SetEntityDim(Game game, Entity entity, Vector2 dim)
		{
			throw new NotImplementedException();
		}

		public static void SetEntityRadius(Game game, Entity entity, float radius)
		{
			throw new NotImplementedException();
		}

		public static void SetEntityColliderOffset(Game game, Entity entity, Vector2 colliderOffset)
		{
			throw new NotImplementedException();
		}

		public static void GroundEntity(Game game, Entity entity, Vector2 pos)
		{
			throw new NotImplementedException();
		}

		public static void SafePlaceEntity(Game game, Entity entity, Vector2 pos)
		{
			throw new NotImplementedException();
		}

		public static void MoveEntity(Game game, Entity entity, float dT, bool simulateChildren, MoveSpec moveSpec, Memory memory)
		{
			throw new NotImplementedException();
		}

		public static void UpdateChildren(Game game, Entity entity, Vector2 newPos, Vector2 posDiff, float time, float dT, Memory memory)
		{
			throw new NotImplementedException();
		}

		public static bool HandlePassiveObjectCollisions(Game game, Entity entity, Vector2 delta, ref Entity lastCollisionEntity, ref float time, float dT, ObjectPool<PassiveObjectCollisionResponse> responses, MoveSpec moveSpec)
		{
			throw new NotImplementedException();
		}

		public static void HandleCollisionResponse(Game game, Entity entityA, Entity entityB, float restitution, float friction, float dT, Vector2 normal)
		{
			throw new NotImplementedException();
		}

		public static WarpTraversal CheckForWarp(Game game, Entity entity, Vector2 delta)
		{
			throw new NotImplementedException();
		}

		public static WarpTraversal GetWarpTraversalForEntity(Game game, Entity entity)
		{
			throw new NotImplementedException();
		}

		public static Vector2 GetWarpedPoint(Game game, Vector2 origin, Vector2 point, out WarpTraversal traversal)
		{
			traversal = WarpTraversal.None;
			throw new NotImplementedException();
		}

		public static Vector2 TransformPointThroughWarpTraversal(Vector2 point, WarpTraversal traversal)
		{
			throw new NotImplementedException();
		}

		public static Vector2 ReverseTransformPointThroughWarpTraversal(Vector2 point, WarpTraversal traversal)
		{
			throw new NotImplementedException();
		}

		public static Vector2 TranslatePointClosestTo(Game game, Vector2 point, Vector2 target)
		{
			throw new NotImplementedException();
		}

		public static Vector2[] GetRectPoints(Rect rect)
		{
			throw new NotImplementedException();
		}

		public static Vector2 TraceRay(Game game, Vector2 origin, Vector2 delta)
		{
			throw new NotImplementedException();
		}

		public static Vector2 TraceRay(Game game, Vector2 origin, Vector2 delta, out WarpTraversal traversal)
		{
			traversal = WarpTraversal.None;
			throw new NotImplementedException();
		}

		public static Entity TraceRect(Game game, Rect rect, Vector2 delta, ref float time, ref float searchTime, ref Vector2 normal, Memory memory)
		{
			throw new NotImplementedException();
		}

		public static Entity TraceRectAgainstAllEntities(Game game, Rect rect, Vector2 delta, Entity.EntityType entityType, ref float time, ref Vector2 normal, Memory memory, bool bRectIsSwept = true)
		{
			throw new NotImplementedException();
		}

		public static Entity TraceRectAgainstEntities(Game game, Rect rect, Vector2 delta, Entity[] entities, int entityCount, ref float time, ref float searchTime, ref Vector2 normal, Memory memory)
		{
			throw new NotImplementedException();
		}

		public static bool TraceRectAgainstEntity(Game game, Rect rect, Vector2 delta, Entity other, ref float time, ref float searchTime, ref Vector2 normal, ref bool enteredEdge, ref WarpTraversal traversal, Memory memory)
		{
			throw new NotImplementedException();
		}

		public static void TraceRectThroughEntities(Game game, Rect rect, Vector2 delta, bool includeExit, Memory memory)
		{
			throw new NotImplementedException();
		}

		public static void TraceCollision(Game game, WarpTraversal sourceWarp, WarpTraversal otherWarp, Entity entity, Entity other, Vector2 delta, ref PassiveObjectCollisionResponse response, ObjectPool<PassiveObjectCollisionResponse> responses, Memory memory)
		{
			throw new NotImplementedException();
		}

		public static bool Intersect(WarpTraversal traversalA, WarpTraversal traversalB, Entity.ColliderVolume volumeA, Vector2 centerA, Entity.ColliderVolume volumeB, Vector2 centerB, ref WarpTraversal traversal, Memory memory)
		{
			throw new NotImplementedException();
		}

		public static bool IntersectEntityEntity(Game game, Entity entityA, Entity entityB, ref WarpTraversal traversal, Memory memory)
		{
			throw new NotImplementedException();
		}

		public static bool EntitiesInteract(Game game, Entity entityA, Entity entityB)
		{
			throw new NotImplementedException();
		}

		public static void EntitiesWithinRadius(Game game, Vector2 center, float radius, List<EntityTrace> entityTraces, Func<Entity, bool> filter)
		{
			throw new NotImplementedException();
		}

	}
}
