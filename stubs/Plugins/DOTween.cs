// Stand-in for the DOTween plugin (DG.Tweening): tweens and sequences that run over the engine's frames
// (scaled time) from a hidden "[DOTween]" object, ease their value, complete and call their callbacks.
// A tween starts playing on the frame after it is made, reads its start value then, and is killed once
// complete.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
	public delegate void TweenCallback();

	public enum Ease
	{
		Linear = 1,
		OutQuad = 6,
		OutBounce = 27
	}

	public abstract class Tween
	{
		internal float duration;
		internal float elapsed;
		internal Ease ease = Ease.OutQuad;
		internal bool speedBased;
		internal bool started;
		internal bool completed;
		internal bool killed;
		internal bool sequenced;
		internal TweenCallback onStart;
		internal TweenCallback onComplete;
		internal TweenCallback onUpdate;
		internal readonly int createdFrame = Time.frameCount;

		internal Tween( float duration )
		{
			this.duration = duration;
			DOTween.Add( this );
		}

		// Reads the start value (and, speed based, turns the speed into a duration).
		internal virtual void Begin()
		{
		}

		internal abstract void Apply( float easedPosition );

		// Moves the tween to the given time since its start.
		internal void Goto( float time )
		{
			if ( killed || completed )
			{
				return;
			}
			if ( !started )
			{
				started = true;
				Begin();
				onStart?.Invoke();
			}
			elapsed = Math.Min( time, duration );
			Apply( Evaluate( ease, duration <= 0f ? 1f : elapsed / duration ) );
			onUpdate?.Invoke();
			if ( elapsed >= duration )
			{
				completed = true;
				onComplete?.Invoke();
			}
		}

		private static float Evaluate( Ease ease, float t )
		{
			switch ( ease )
			{
				case Ease.Linear:
					return t;
				case Ease.OutBounce:
					if ( t < 1f / 2.75f )
					{
						return 7.5625f * t * t;
					}
					if ( t < 2f / 2.75f )
					{
						t -= 1.5f / 2.75f;
						return 7.5625f * t * t + 0.75f;
					}
					if ( t < 2.5f / 2.75f )
					{
						t -= 2.25f / 2.75f;
						return 7.5625f * t * t + 0.9375f;
					}
					t -= 2.625f / 2.75f;
					return 7.5625f * t * t + 0.984375f;
				default:
					return -t * ( t - 2f );
			}
		}
	}

	public sealed class Sequence : Tween
	{
		private readonly List<(float at, Tween tween)> children = new List<(float, Tween)>();

		internal Sequence() : base( 0f )
		{
		}

		internal void Insert( float atPosition, Tween tween )
		{
			tween.sequenced = true;
			children.Add( (atPosition, tween) );
			duration = Math.Max( duration, atPosition + tween.duration );
		}

		/// <summary>
		/// The eased position is ignored here: children run on the sequence's plain elapsed time.
		/// So in this stub SetEase on a sequence changes nothing, unlike DOTween, where it eases
		/// the whole sequence's timeline.
		/// </summary>
		internal override void Apply( float easedPosition )
		{
			foreach ( (float at, Tween tween) in children )
			{
				if ( elapsed >= at )
				{
					tween.Goto( elapsed - at );
				}
			}
		}
	}

	public static class DOTween
	{
		private static readonly List<Tween> tweens = new List<Tween>();
		private static DOTweenComponent instance;

		internal static DOTweenComponent Instance
		{
			get
			{
				if ( instance == null )
				{
					GameObject host = new GameObject( "[DOTween]" );
					UnityEngine.Object.DontDestroyOnLoad( host );
					instance = host.AddComponent<DOTweenComponent>();
				}
				return instance;
			}
		}

		internal static void Add( Tween tween )
		{
			_ = Instance;
			tweens.Add( tween );
		}

		// Advances every playing tween that no sequence drives; complete or killed ones are dropped.
		internal static void Update( float deltaTime, int frame )
		{
			foreach ( Tween tween in tweens.ToList() )
			{
				if ( tween.sequenced || tween.killed || tween.completed )
				{
					tweens.Remove( tween );
				}
				else if ( tween.createdFrame < frame )
				{
					tween.Goto( tween.elapsed + deltaTime );
				}
			}
		}

		public static Sequence Sequence()
		{
			return new Sequence();
		}

		public static TweenerCore<Vector2, Vector2> To( DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration )
		{
			return new TweenerCore<Vector2, Vector2>( getter, setter, endValue, duration,
				( a, b, t ) => new Vector2( a.x + ( b.x - a.x ) * t, a.y + ( b.y - a.y ) * t ),
				( a, b ) => ( b - a ).magnitude );
		}
	}

	internal sealed class DOTweenComponent : MonoBehaviour
	{
		private void Update()
		{
			DOTween.Update( Time.deltaTime, Time.frameCount );
		}

		internal IEnumerator WaitForCompletion( Tween tween )
		{
			while ( !tween.killed && !tween.completed )
			{
				yield return null;
			}
		}
	}

	public static class TweenExtensions
	{
		public static T Play<T>( this T t ) where T : Tween
		{
			return t;
		}

		public static void Kill( this Tween t )
		{
			t.killed = true;
		}

		// Done when the tween completes or is killed.
		public static YieldInstruction WaitForCompletion( this Tween t )
		{
			return DOTween.Instance.StartCoroutine( DOTween.Instance.WaitForCompletion( t ) );
		}
	}

	public static class TweenSettingsExtensions
	{
		public static Sequence Insert( this Sequence s, float atPosition, Tween t )
		{
			s.Insert( atPosition, t );
			return s;
		}

		public static T OnComplete<T>( this T t, TweenCallback action ) where T : Tween
		{
			t.onComplete = action;
			return t;
		}

		public static T OnUpdate<T>( this T t, TweenCallback action ) where T : Tween
		{
			t.onUpdate = action;
			return t;
		}

		public static T OnStart<T>( this T t, TweenCallback action ) where T : Tween
		{
			t.onStart = action;
			return t;
		}

		public static T SetEase<T>( this T t, Ease ease ) where T : Tween
		{
			t.ease = ease;
			return t;
		}

		// The duration given becomes a speed, in units per second.
		public static T SetSpeedBased<T>( this T t ) where T : Tween
		{
			t.speedBased = true;
			return t;
		}
	}

	public static class ShortcutExtensions
	{
		public static TweenerCore<Vector3, Vector3> DOLocalMoveX( this Transform target, float endValue, float duration )
		{
			return new TweenerCore<Vector3, Vector3>( () => target.localPosition, x => target.localPosition = x, new Vector3( endValue, 0f, 0f ), duration,
				( a, b, t ) => new Vector3( a.x + ( b.x - a.x ) * t, target.localPosition.y, target.localPosition.z ),
				( a, b ) => Math.Abs( b.x - a.x ) );
		}

		public static TweenerCore<Vector3, Vector3> DOScale( this Transform target, Vector3 endValue, float duration )
		{
			return new TweenerCore<Vector3, Vector3>( () => target.localScale, x => target.localScale = x, endValue, duration,
				( a, b, t ) => new Vector3( a.x + ( b.x - a.x ) * t, a.y + ( b.y - a.y ) * t, a.z + ( b.z - a.z ) * t ),
				( a, b ) => (float)Math.Sqrt( ( b.x - a.x ) * ( b.x - a.x ) + ( b.y - a.y ) * ( b.y - a.y ) + ( b.z - a.z ) * ( b.z - a.z ) ) );
		}

		// Turns by the shortest way to the rotation of the given euler angles.
		public static TweenerCore<Quaternion, Vector3> DORotate( this Transform target, Vector3 endValue, float duration )
		{
			// The distance is always zero. A speed-based rotation therefore gets a duration of
			// zero and jumps to its end on its first frame in this stub, unlike DOTween, which
			// reads the speed as degrees per second.
			return new TweenerCore<Quaternion, Vector3>( () => target.rotation, x => target.rotation = x, endValue, duration,
				( a, b, t ) => Nlerp( a, Quaternion.Euler( b.x, b.y, b.z ), t ),
				( a, b ) => 0f );
		}

		private static Quaternion Nlerp( Quaternion a, Quaternion b, float t )
		{
			float sign = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w < 0f ? -1f : 1f;
			Quaternion q = new Quaternion( a.x + ( sign * b.x - a.x ) * t, a.y + ( sign * b.y - a.y ) * t, a.z + ( sign * b.z - a.z ) * t, a.w + ( sign * b.w - a.w ) * t );
			float length = (float)Math.Sqrt( q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w );
			return length > 0f ? new Quaternion( q.x / length, q.y / length, q.z / length, q.w / length ) : b;
		}
	}
}

namespace DG.Tweening.Core
{
	public delegate T DOGetter<out T>();

	public delegate void DOSetter<in T>( T pNewValue );

	// A tween of a value of type T1 towards an end value of type T2.
	public sealed class TweenerCore<T1, T2> : Tween
	{
		private readonly DOGetter<T1> getter;
		private readonly DOSetter<T1> setter;
		private readonly T2 endValue;
		private readonly Func<T1, T2, float, T1> interpolate;
		private readonly Func<T1, T2, float> distance;
		private T1 startValue;

		internal TweenerCore( DOGetter<T1> getter, DOSetter<T1> setter, T2 endValue, float duration, Func<T1, T2, float, T1> interpolate, Func<T1, T2, float> distance ) : base( duration )
		{
			this.getter = getter;
			this.setter = setter;
			this.endValue = endValue;
			this.interpolate = interpolate;
			this.distance = distance;
		}

		internal override void Begin()
		{
			startValue = getter();
			if ( speedBased )
			{
				duration = duration > 0f ? distance( startValue, endValue ) / duration : 0f;
			}
		}

		internal override void Apply( float easedPosition )
		{
			setter( interpolate( startValue, endValue, easedPosition ) );
		}
	}
}
