// Stand-in for UnityEngine.Behaviour and MonoBehaviour (coroutines, InvokeRepeating) and the values a
// coroutine yields: WaitForSeconds, WaitForSecondsRealtime, WaitUntil, WaitWhile, WaitForEndOfFrame,
// WaitForFixedUpdate, Coroutine and AsyncOperation. Engine.cs resumes them in the frame loop.
using System;
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
	public class Behaviour : Component
	{
		private bool enabledValue = true;

		public bool enabled
		{
			get { return enabledValue; }
			set
			{
				if ( enabledValue != value )
				{
					enabledValue = value;
					Engine.EnabledChanged( this );
				}
			}
		}
	}

	public class MonoBehaviour : Behaviour
	{
		[NonSerialized] internal bool awoken;
		[NonSerialized] internal bool started;
		[NonSerialized] internal bool enableSent;

		public Coroutine StartCoroutine( IEnumerator routine )
		{
			return Engine.StartCoroutine( this, routine, null );
		}

		public Coroutine StartCoroutine( string methodName )
		{
			MethodInfo method = Engine.FindMethod( GetType(), methodName );
			if ( method == null )
			{
				Debug.LogError( "Coroutine '" + methodName + "' couldn't be started: no such method on " + GetType().Name );
				return null;
			}
			return Engine.StartCoroutine( this, (IEnumerator)method.Invoke( this, null ), methodName );
		}

		public void StopCoroutine( IEnumerator routine )
		{
			Engine.StopCoroutines( this, c => c.routine == routine );
		}

		public void StopCoroutine( Coroutine routine )
		{
			Engine.StopCoroutines( this, c => c == routine );
		}

		public void StopCoroutine( string methodName )
		{
			Engine.StopCoroutines( this, c => c.methodName == methodName );
		}

		public void InvokeRepeating( string methodName, float time, float repeatRate )
		{
			Engine.InvokeRepeating( this, methodName, time, repeatRate );
		}
	}

	public class YieldInstruction
	{
	}

	// A yield value that is itself an enumerator: the coroutine waits while keepWaiting holds.
	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }

		public object Current
		{
			get { return null; }
		}

		public bool MoveNext()
		{
			return keepWaiting;
		}

		public virtual void Reset()
		{
		}
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;

		public WaitForSeconds( float seconds )
		{
			this.seconds = seconds;
		}
	}

	public class WaitForSecondsRealtime : CustomYieldInstruction
	{
		private readonly float seconds;
		private float waitUntil = -1f;

		public WaitForSecondsRealtime( float time )
		{
			seconds = time;
		}

		/// <summary>
		/// Unlike Unity, which resets its wait time once a wait ends so that the same instance can
		/// be yielded again, this stub keeps waitUntil set. A reused instance therefore does not
		/// wait a second time.
		/// </summary>
		public override bool keepWaiting
		{
			get
			{
				if ( waitUntil < 0f )
				{
					waitUntil = Time.realtimeSinceStartup + seconds;
				}
				return Time.realtimeSinceStartup < waitUntil;
			}
		}
	}

	public sealed class WaitUntil : CustomYieldInstruction
	{
		private readonly Func<bool> predicate;

		public WaitUntil( Func<bool> predicate )
		{
			this.predicate = predicate;
		}

		public override bool keepWaiting
		{
			get { return !predicate(); }
		}
	}

	public sealed class WaitWhile : CustomYieldInstruction
	{
		private readonly Func<bool> predicate;

		public WaitWhile( Func<bool> predicate )
		{
			this.predicate = predicate;
		}

		public override bool keepWaiting
		{
			get { return predicate(); }
		}
	}

	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}

	public sealed class WaitForFixedUpdate : YieldInstruction
	{
	}

	// A running coroutine: a stack of enumerators (a yielded IEnumerator runs nested) and what the top waits for.
	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour owner;
		internal readonly IEnumerator routine;
		internal readonly string methodName;
		internal readonly System.Collections.Generic.Stack<IEnumerator> stack = new System.Collections.Generic.Stack<IEnumerator>();
		internal object waitingFor;
		internal int yieldFrame;
		internal float resumeTime;
		internal int resumeFixedStep;
		internal bool done;

		internal Coroutine( MonoBehaviour owner, IEnumerator routine, string methodName )
		{
			this.owner = owner;
			this.routine = routine;
			this.methodName = methodName;
			stack.Push( routine );
		}
	}

	public class AsyncOperation : YieldInstruction
	{
		internal bool done;
		internal float progressValue;

		public bool isDone
		{
			get { return IsDone(); }
		}

		internal virtual bool IsDone()
		{
			return done;
		}

		public float progress
		{
			get { return IsDone() ? 1f : progressValue; }
		}

		public bool allowSceneActivation { get; set; } = true;
	}
}
