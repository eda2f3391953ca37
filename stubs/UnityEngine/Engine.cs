// Stand-in for the engine's player loop, which the host program drives (the real engine has no such
// class): Engine.OpenScene opens the first scene, Engine.SceneBuilder creates a scene's objects when it
// loads, Engine.RunFrame runs one frame, Engine.QueueKeyDown/QueueKeyUp feed Input, Engine.Shutdown quits.
// What the scene and prefab data hold beyond objects and fields, the host adds as it builds them:
// Engine.AddPersistentListener, an event's listener from the Inspector (a method of a target object, with the
// event's argument or one that the data fix), and
// Engine.AddAnimationEvent, an event that an Animator's clip sends (a method called by name on the scripts of
// the Animator's GameObject, a frame after the trigger or bool parameter that starts the clip is set).
// Messages go to MonoBehaviours by reflection in the engine's order: Awake and OnEnable on creation, Start
// before the first update, FixedUpdate per fixed step, Update, coroutines, animation events, LateUpdate,
// then OnDisable and OnDestroy. An exception in a script's message or coroutine is logged and the frame goes on.
// Also UnityEngine.Time, whose clock is the deltas the host passes to RunFrame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public static class Engine
	{
		// ---- the host's API ----

		// Called when a scene loads (OpenScene, or LoadSceneAsync when it activates), with that scene active:
		// the host creates the scene's objects here; their Awake and OnEnable run after it returns.
		public static Action<Scene> SceneBuilder;

		// Application.dataPath: the Assets folder that holds Resources/ (beside the built assemblies by default).
		public static string DataPath = Path.Combine( AppContext.BaseDirectory, "Assets" );

		// Application.persistentDataPath: where PlayerPrefs and the game's saves are kept.
		public static string PersistentDataPath = Path.Combine( AppContext.BaseDirectory, "PersistentData" );

		// Set by Application.Quit: the host ends its loop and calls Shutdown.
		public static bool QuitRequested { get; internal set; }

		// Opens a scene at once, as the editor opens the scene it plays, unloading the others.
		public static void OpenScene( string sceneName )
		{
			mainThread = Environment.CurrentManagedThreadId;
			SceneData scene = new SceneData( sceneName );
			scenes.Add( scene );
			ActivateScene( scene, LoadSceneMode.Single );
		}

		// A key pressed or released before the next frame; one change per key per frame, in order.
		public static void QueueKeyDown( KeyCode key )
		{
			lock ( keyQueue )
			{
				keyQueue.Enqueue( (key, true) );
			}
		}

		public static void QueueKeyUp( KeyCode key )
		{
			lock ( keyQueue )
			{
				keyQueue.Enqueue( (key, false) );
			}
		}

		// A listener that the scene or prefab data give an event (a Button's onClick, a Toggle's or a Slider's
		// onValueChanged): the target's method, which takes no argument, the event's, or the argument given (an int,
		// a float, a string or a bool the data fix for the call). Given twice, it is kept once.
		public static void AddPersistentListener( UnityEventBase unityEvent, Object target, string methodName, object argument = null )
		{
			PersistentCall call = new PersistentCall { target = target, methodName = methodName, argument = argument };
			if ( Object.IsNull( target ) || call.Method( unityEvent.ArgumentType ) == null )
			{
				throw new ArgumentException( "No target with a method " + methodName + " for the event" );
			}
			if ( !unityEvent.persistentCalls.Any( c => c.target == target && c.methodName == methodName ) )
			{
				unityEvent.persistentCalls.Add( call );
			}
		}

		// An event of an Animator's clip: the clip starts when the trigger is set (or, for a bool parameter, when it
		// is set to the value: "Active=false"), and a frame later calls the method on the scripts of the Animator's
		// GameObject. Given twice, it is kept once.
		public static void AddAnimationEvent( Animator animator, string trigger, string methodName )
		{
			if ( !animator.events.Contains( (trigger, methodName) ) )
			{
				animator.events.Add( (trigger, methodName) );
			}
		}

		// Runs one frame that lasts deltaTime seconds (unscaled).
		public static void RunFrame( float deltaTime )
		{
			mainThread = Environment.CurrentManagedThreadId;
			Time.frameCount++;
			Time.unscaledDeltaTime = Math.Max( 0f, deltaTime );
			Time.unscaledTime += Time.unscaledDeltaTime;
			Time.frameDeltaTime = Math.Min( Time.unscaledDeltaTime, MaximumDeltaTime ) * Time.timeScale;
			Time.time += Time.frameDeltaTime;

			ApplyKeys();
			UpdateSceneLoads();
			RunStarts();
			while ( Time.fixedTime + Time.fixedDeltaTime <= Time.time )
			{
				Time.fixedTime += Time.fixedDeltaTime;
				Time.inFixedStep = true;
				SendToAll( m => m.FixedUpdate );
				fixedStep++;
				ResumeCoroutines( WaitPoint.FixedUpdate );
				Time.inFixedStep = false;
			}
			SendToAll( m => m.Update );
			ResumeCoroutines( WaitPoint.Update );
			RunInvokes();
			SendAnimationEvents();
			SendToAll( m => m.LateUpdate );
			RunDestroys();
			ResumeCoroutines( WaitPoint.EndOfFrame );
			RunDestroys();
			behaviours.RemoveAll( b => b.destroyed );
			coroutines.RemoveAll( c => c.done );
		}

		// Quits as the engine does: OnApplicationQuit to every script, then every object is destroyed. The
		// engine is then as at the start (time, input, scenes), so a host may open a scene again.
		public static void Shutdown()
		{
			foreach ( MonoBehaviour b in behaviours.ToList() )
			{
				if ( !b.destroyed )
				{
					Send( b, Messages.Of( b ).OnApplicationQuit );
				}
			}
			foreach ( SceneData scene in scenes.ToList() )
			{
				UnloadScene( scene );
			}
			UnloadScene( keptScene );
			PlayerPrefs.Save();
			behaviours.Clear();
			pendingStart.Clear();
			coroutines.Clear();
			pendingDestroy.Clear();
			invocations.Clear();
			animationEvents.Clear();
			pendingLoads.Clear();
			keyQueue.Clear();
			Input.keysHeld.Clear();
			Input.keysDown.Clear();
			Input.keysUp.Clear();
			fixedStep = 0;
			Time.time = Time.unscaledTime = Time.unscaledDeltaTime = Time.frameDeltaTime = Time.fixedTime = 0f;
			Time.frameCount = 0;
			QuitRequested = false;
		}

		// ---- the runtime ----

		private const float MaximumDeltaTime = 1f / 3f;

		private enum WaitPoint { Update, FixedUpdate, EndOfFrame }

		[ThreadStatic] internal static GameObject constructingFor;
		internal static int suspendAwake;
		// The host's thread, where it opens scenes and runs frames.
		internal static int mainThread = Environment.CurrentManagedThreadId;

		private static readonly Queue<(KeyCode key, bool down)> keyQueue = new Queue<(KeyCode, bool)>();
		private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		private static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
		private static readonly List<Coroutine> coroutines = new List<Coroutine>();
		private static readonly List<(Object obj, float time)> pendingDestroy = new List<(Object, float)>();
		private static readonly List<Invocation> invocations = new List<Invocation>();
		private static readonly List<AsyncOperation> pendingLoads = new List<AsyncOperation>();
		private static readonly List<(Animator animator, string method, int frame)> animationEvents = new List<(Animator, string, int)>();
		internal static readonly List<SceneData> scenes = new List<SceneData>();
		private static readonly SceneData keptScene = new SceneData( "DontDestroyOnLoad" ) { loaded = true };
		internal static SceneData activeScene;
		private static SceneData buildingScene;
		private static int fixedStep;

		private sealed class Invocation
		{
			internal MonoBehaviour owner;
			internal MethodInfo method;
			internal float nextTime;
			internal float rate;
		}

		internal sealed class Messages
		{
			private static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();

			internal MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit;
			internal int order;

			internal static Messages Of( MonoBehaviour b )
			{
				Type type = b.GetType();
				if ( !cache.TryGetValue( type, out Messages m ) )
				{
					m = new Messages();
					foreach ( FieldInfo field in typeof( Messages ).GetFields( BindingFlags.Instance | BindingFlags.NonPublic ).Where( f => f.FieldType == typeof( MethodInfo ) ) )
					{
						field.SetValue( m, FindMethod( type, field.Name ) );
					}
					m.order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
					cache[type] = m;
				}
				return m;
			}
		}

		// A parameterless instance method of any visibility, on the type or a base class up to MonoBehaviour.
		internal static MethodInfo FindMethod( Type type, string name )
		{
			for ( Type t = type; t != null && t != typeof( MonoBehaviour ); t = t.BaseType )
			{
				MethodInfo method = t.GetMethod( name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null );
				if ( method != null )
				{
					return method;
				}
			}
			return null;
		}

		internal static void LogException( Exception e )
		{
			if ( e is TargetInvocationException && e.InnerException != null )
			{
				e = e.InnerException;
			}
			Debug.LogError( e.ToString() );
		}

		private static void Send( MonoBehaviour b, MethodInfo method )
		{
			if ( method == null )
			{
				return;
			}
			try
			{
				if ( method.Invoke( b, null ) is IEnumerator routine )
				{
					b.StartCoroutine( routine );
				}
			}
			catch ( Exception e )
			{
				LogException( e );
			}
		}

		private static bool IsLive( MonoBehaviour b )
		{
			return !b.destroyed && b.owner != null && b.owner.activeInHierarchy && !b.owner.IsAsset;
		}

		private static void SendToAll( Func<Messages, MethodInfo> message )
		{
			for ( int i = 0; i < behaviours.Count; i++ )
			{
				MonoBehaviour b = behaviours[i];
				if ( b.started && b.enabled && IsLive( b ) )
				{
					Send( b, message( Messages.Of( b ) ) );
				}
			}
		}

		internal static void Awaken( Component component )
		{
			if ( !( component is MonoBehaviour b ) || b.awoken )
			{
				return;
			}
			b.awoken = true;
			// In the order of their DefaultExecutionOrder, then of waking.
			int at = behaviours.FindIndex( o => Messages.Of( o ).order > Messages.Of( b ).order );
			behaviours.Insert( at < 0 ? behaviours.Count : at, b );
			pendingStart.Add( b );
			Send( b, Messages.Of( b ).Awake );
			if ( !b.destroyed && b.enabled && !b.enableSent && IsLive( b ) )
			{
				b.enableSent = true;
				Send( b, Messages.Of( b ).OnEnable );
			}
		}

		private static IEnumerable<GameObject> Subtree( GameObject go )
		{
			yield return go;
			foreach ( Transform child in go.transform.children.ToList() )
			{
				foreach ( GameObject descendant in Subtree( child.gameObject ) )
				{
					yield return descendant;
				}
			}
		}

		// The objects under go whose activeInHierarchy just changed: Awake/OnEnable or OnDisable, coroutines stop.
		internal static void ActivationChanged( GameObject go, bool active )
		{
			if ( go.IsAsset || suspendAwake > 0 )
			{
				return;
			}
			foreach ( GameObject obj in Subtree( go ).ToList() )
			{
				if ( obj.destroyed || obj.activeInHierarchy != active )
				{
					continue;
				}
				foreach ( Component component in obj.components.ToList() )
				{
					if ( !( component is MonoBehaviour b ) || b.destroyed )
					{
						continue;
					}
					if ( active && !b.awoken )
					{
						Awaken( b );
					}
					else if ( active && b.enabled && !b.enableSent )
					{
						b.enableSent = true;
						Send( b, Messages.Of( b ).OnEnable );
					}
					else if ( !active )
					{
						Disable( b );
						StopCoroutines( b, c => true );
					}
				}
			}
		}

		internal static void EnabledChanged( Behaviour behaviour )
		{
			if ( !( behaviour is MonoBehaviour b ) || !b.awoken || !IsLive( b ) )
			{
				return;
			}
			if ( b.enabled && !b.enableSent )
			{
				b.enableSent = true;
				Send( b, Messages.Of( b ).OnEnable );
			}
			else if ( !b.enabled )
			{
				Disable( b );
			}
		}

		private static void Disable( MonoBehaviour b )
		{
			if ( b.enableSent )
			{
				b.enableSent = false;
				Send( b, Messages.Of( b ).OnDisable );
			}
		}

		private static void RunStarts()
		{
			bool any = true;
			while ( any )
			{
				any = false;
				foreach ( MonoBehaviour b in pendingStart.ToList() )
				{
					if ( b.destroyed )
					{
						pendingStart.Remove( b );
					}
					else if ( b.enabled && IsLive( b ) )
					{
						pendingStart.Remove( b );
						b.started = true;
						any = true;
						Send( b, Messages.Of( b ).Start );
					}
				}
			}
		}

		// ---- coroutines and invokes ----

		internal static Coroutine StartCoroutine( MonoBehaviour owner, IEnumerator routine, string methodName )
		{
			if ( routine == null )
			{
				return null;
			}
			if ( !IsLive( owner ) )
			{
				Debug.LogError( "Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!" );
				return null;
			}
			Coroutine coroutine = new Coroutine( owner, routine, methodName );
			coroutines.Add( coroutine );
			Step( coroutine );
			return coroutine;
		}

		internal static void StopCoroutines( MonoBehaviour owner, Func<Coroutine, bool> which )
		{
			foreach ( Coroutine c in coroutines )
			{
				if ( c.owner == (object)owner && which( c ) )
				{
					c.done = true;
				}
			}
		}

		// Runs the coroutine until it yields something to wait for, or ends.
		private static void Step( Coroutine c )
		{
			while ( !c.done )
			{
				if ( c.stack.Count == 0 )
				{
					c.done = true;
					return;
				}
				IEnumerator top = c.stack.Peek();
				bool moved;
				try
				{
					moved = top.MoveNext();
				}
				catch ( Exception e )
				{
					LogException( e );
					c.done = true;
					return;
				}
				if ( !moved )
				{
					c.stack.Pop();
					continue;
				}
				object yielded = top.Current;
				if ( yielded is IEnumerator nested )
				{
					c.stack.Push( nested );
					continue;
				}
				c.waitingFor = yielded;
				c.yieldFrame = Time.frameCount;
				if ( yielded is WaitForSeconds wait )
				{
					c.resumeTime = Time.time + wait.seconds;
				}
				c.resumeFixedStep = fixedStep + 1;
				return;
			}
		}

		private static bool ReadyAt( Coroutine c, WaitPoint point )
		{
			switch ( c.waitingFor )
			{
				case WaitForEndOfFrame _:
					return point == WaitPoint.EndOfFrame;
				case WaitForFixedUpdate _:
					return point == WaitPoint.FixedUpdate && fixedStep >= c.resumeFixedStep;
			}
			if ( point != WaitPoint.Update || Time.frameCount <= c.yieldFrame )
			{
				return false;
			}
			switch ( c.waitingFor )
			{
				case WaitForSeconds _:
					return Time.time >= c.resumeTime;
				case Coroutine other:
					return other.done;
				case AsyncOperation operation:
					return operation.isDone;
				default:
					return true;
			}
		}

		private static void ResumeCoroutines( WaitPoint point )
		{
			foreach ( Coroutine c in coroutines.ToList() )
			{
				if ( c.done )
				{
					continue;
				}
				if ( !IsLive( c.owner ) )
				{
					c.done = true;
				}
				else if ( ReadyAt( c, point ) )
				{
					Step( c );
				}
			}
		}

		internal static void InvokeRepeating( MonoBehaviour owner, string methodName, float time, float repeatRate )
		{
			MethodInfo method = FindMethod( owner.GetType(), methodName );
			if ( method == null )
			{
				Debug.LogError( "Trying to Invoke method: " + owner.GetType().Name + "." + methodName + " couldn't be called." );
				return;
			}
			invocations.Add( new Invocation { owner = owner, method = method, nextTime = Time.time + time, rate = repeatRate } );
		}

		private static void RunInvokes()
		{
			invocations.RemoveAll( i => i.owner.destroyed );
			foreach ( Invocation invocation in invocations.ToList() )
			{
				if ( invocation.nextTime <= Time.time && IsLive( invocation.owner ) )
				{
					invocation.nextTime += Math.Max( invocation.rate, Time.frameDeltaTime );
					Send( invocation.owner, invocation.method );
				}
			}
		}

		// ---- animation events ----

		internal static void StartClip( Animator animator, string trigger )
		{
			foreach ( (string clipTrigger, string method) in animator.events )
			{
				if ( clipTrigger == trigger )
				{
					animationEvents.Add( (animator, method, Time.frameCount) );
				}
			}
		}

		// The events of clips started on an earlier frame, as SendMessage sends them: to every script of the
		// Animator's GameObject that has the method. An Animator that is gone or inactive by then sends nothing.
		private static void SendAnimationEvents()
		{
			foreach ( (Animator animator, string method, int frame) in animationEvents.Where( e => e.frame < Time.frameCount ).ToList() )
			{
				animationEvents.Remove( (animator, method, frame) );
				if ( Object.IsNull( animator ) || !animator.enabled || !animator.gameObject.activeInHierarchy || animator.gameObject.IsAsset )
				{
					continue;
				}
				MonoBehaviour[] receivers = animator.gameObject.GetComponents<MonoBehaviour>().Where( b => FindMethod( b.GetType(), method ) != null ).ToArray();
				if ( receivers.Length == 0 )
				{
					Debug.LogError( "AnimationEvent '" + method + "' on '" + animator.name + "' has no receiver!" );
				}
				foreach ( MonoBehaviour b in receivers )
				{
					Send( b, FindMethod( b.GetType(), method ) );
				}
			}
		}

		// ---- creation, lookup and destruction ----

		internal static SceneData CreationScene
		{
			get
			{
				if ( buildingScene != null )
				{
					return buildingScene;
				}
				if ( activeScene == null )
				{
					activeScene = new SceneData( "Untitled" ) { loaded = true };
					scenes.Add( activeScene );
				}
				return activeScene;
			}
		}

		internal static void AddRoot( GameObject go, SceneData scene )
		{
			go.sceneData = scene;
			scene.roots.Add( go );
		}

		internal static void RemoveRoot( GameObject go )
		{
			go.sceneData?.roots.Remove( go );
		}

		internal static void KeepOnLoad( Object target )
		{
			GameObject go = target as GameObject ?? ( target as Component )?.gameObject;
			if ( go == null || go.IsAsset )
			{
				return;
			}
			GameObject root = go.transform.root.gameObject;
			RemoveRoot( root );
			AddRoot( root, keptScene );
		}

		private static IEnumerable<GameObject> LoadedRoots()
		{
			return scenes.Where( s => s.loaded ).Append( keptScene ).SelectMany( s => s.roots.ToList() );
		}

		// An active object by name, or by a path of names that starts at any object (at a root object when it starts
		// with "/").
		internal static GameObject FindGameObject( string name )
		{
			string[] path = name.TrimStart( '/' ).Split( '/' );
			foreach ( GameObject root in LoadedRoots() )
			{
				if ( path.Length > 1 )
				{
					foreach ( GameObject start in ( name.StartsWith( "/" ) ? new[] { root } : Subtree( root ) ).Where( g => g.name == path[0] ).ToList() )
					{
						Transform found = start.transform.Find( string.Join( "/", path.Skip( 1 ) ) );
						if ( found != null && found.gameObject.activeInHierarchy )
						{
							return found.gameObject;
						}
					}
					continue;
				}
				GameObject match = Subtree( root ).FirstOrDefault( g => g.name == name && g.activeInHierarchy );
				if ( match != null )
				{
					return match;
				}
			}
			return null;
		}

		internal static List<Object> FindObjects( Type type, bool firstOnly )
		{
			List<Object> found = new List<Object>();
			foreach ( GameObject go in LoadedRoots().SelectMany( Subtree ) )
			{
				if ( !go.activeInHierarchy )
				{
					continue;
				}
				if ( type.IsInstanceOfType( go ) )
				{
					found.Add( go );
				}
				found.AddRange( go.components.Where( c => !c.destroyed && type.IsInstanceOfType( c ) ) );
				if ( firstOnly && found.Count > 0 )
				{
					break;
				}
			}
			return found;
		}

		// A copy of a GameObject's hierarchy (or of the one holding a component), with its serialized fields:
		// public and [SerializeField] fields of scripts, all fields of the engine's own components. References
		// into the copied hierarchy point at the copies. The copies wake after the whole copy is built.
		internal static Object Instantiate( Object original, Transform parent )
		{
			GameObject source = original as GameObject ?? ( original as Component )?.gameObject;
			if ( source == null )
			{
				return (Object)CopyValue( original, new Dictionary<Object, Object>( ReferenceEqualityComparer.Instance ), 0, true );
			}
			Dictionary<Object, Object> map = new Dictionary<Object, Object>( ReferenceEqualityComparer.Instance );
			GameObject copy;
			suspendAwake++;
			try
			{
				copy = CopyTree( source, map );
				copy.name = source.name + "(Clone)";
				foreach ( KeyValuePair<Object, Object> pair in map.ToList() )
				{
					if ( pair.Key is Component )
					{
						CopyFields( pair.Key, pair.Value, map, 0 );
					}
				}
				if ( parent != null )
				{
					copy.transform.SetParent( parent, false );
				}
			}
			finally
			{
				suspendAwake--;
			}
			if ( copy.activeInHierarchy )
			{
				ActivationChanged( copy, true );
			}
			return map[original];
		}

		private static GameObject CopyTree( GameObject source, Dictionary<Object, Object> map )
		{
			GameObject copy = new GameObject( source.name );
			copy.activeSelfValue = source.activeSelfValue;
			copy.tag = source.tag;
			map[source] = copy;
			map[source.transform] = copy.transform;
			foreach ( Component component in source.components )
			{
				if ( !( component is Transform ) && !component.destroyed )
				{
					map[component] = copy.AddComponentInternal( component.GetType(), false );
				}
			}
			foreach ( Transform child in source.transform.children )
			{
				GameObject childCopy = CopyTree( child.gameObject, map );
				RemoveRoot( childCopy );
				childCopy.transform.parentTransform = copy.transform;
				copy.transform.children.Add( childCopy.transform );
			}
			return copy;
		}

		private static void CopyFields( object source, object target, Dictionary<Object, Object> map, int depth )
		{
			for ( Type t = source.GetType(); t != null && t != typeof( Object ) && t != typeof( object ); t = t.BaseType )
			{
				bool engineType = t.Assembly == typeof( Object ).Assembly;
				foreach ( FieldInfo field in t.GetFields( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly ) )
				{
					if ( field.IsDefined( typeof( NonSerializedAttribute ), false ) || field.IsInitOnly || !( engineType || field.IsPublic || field.IsDefined( typeof( SerializeField ), false ) ) )
					{
						continue;
					}
					object value = field.GetValue( source );
					if ( Copyable( value ) )
					{
						field.SetValue( target, CopyValue( value, map, depth, false ) );
					}
				}
			}
		}

		// Values, strings, objects, arrays, lists and [Serializable] classes of the project are copied; the
		// rest (events, dictionaries, delegates) stays the copy's own.
		private static bool Copyable( object value )
		{
			if ( value == null || value is string || value is Object || value is Array || value is IList )
			{
				return true;
			}
			Type type = value.GetType();
			return type.IsValueType || type.IsDefined( typeof( SerializableAttribute ), false ) && !( value is Delegate ) && !( type.Namespace ?? "" ).StartsWith( "System" );
		}

		private static bool HoldsObjects( Type type )
		{
			return type.GetFields( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic ).Any( f => typeof( Object ).IsAssignableFrom( f.FieldType ) );
		}

		private static object NewInstance( Type type )
		{
			return type.GetConstructor( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null ) != null
				? Activator.CreateInstance( type, true )
				: RuntimeHelpers.GetUninitializedObject( type );
		}

		private static object CopyValue( object value, Dictionary<Object, Object> map, int depth, bool copyObject )
		{
			if ( value != null && value.GetType().IsValueType && HoldsObjects( value.GetType() ) )
			{
				// A struct that holds references (a selectable's navigation): a copy pointing into the copied hierarchy.
				object copy = Activator.CreateInstance( value.GetType() );
				CopyFields( value, copy, map, depth + 1 );
				return copy;
			}
			if ( value == null || value.GetType().IsValueType || value is string )
			{
				return value;
			}
			if ( value is Object o && !copyObject )
			{
				return map.TryGetValue( o, out Object mapped ) ? mapped : o;
			}
			if ( value is Array array )
			{
				Array copy = (Array)array.Clone();
				Type element = array.GetType().GetElementType();
				for ( int i = 0; !element.IsValueType && element != typeof( string ) && i < copy.Length; i++ )
				{
					copy.SetValue( CopyValue( copy.GetValue( i ), map, depth, false ), i );
				}
				return copy;
			}
			if ( value is IList list && value.GetType().IsGenericType )
			{
				IList copy = (IList)Activator.CreateInstance( value.GetType() );
				foreach ( object item in list )
				{
					copy.Add( CopyValue( item, map, depth, false ) );
				}
				return copy;
			}
			if ( depth > 7 || !Copyable( value ) )
			{
				return value;
			}
			object result = NewInstance( value.GetType() );
			CopyFields( value, result, map, depth + 1 );
			if ( value is Object named )
			{
				( (Object)result ).name = named.name;
			}
			return result;
		}

		internal static void Destroy( Object obj, float delay )
		{
			if ( !Object.IsNull( obj ) )
			{
				pendingDestroy.Add( (obj, Time.time + delay) );
			}
		}

		private static void RunDestroys()
		{
			foreach ( (Object obj, float time) entry in pendingDestroy.ToList() )
			{
				if ( entry.time <= Time.time )
				{
					pendingDestroy.Remove( entry );
					DestroyNow( entry.obj );
				}
			}
		}

		internal static void DestroyNow( Object obj )
		{
			if ( Object.IsNull( obj ) )
			{
				return;
			}
			if ( obj is GameObject go )
			{
				List<GameObject> tree = Subtree( go ).ToList();
				if ( go.transform.parentTransform != null )
				{
					go.transform.parentTransform.children.Remove( go.transform );
				}
				else
				{
					RemoveRoot( go );
				}
				foreach ( GameObject member in tree )
				{
					foreach ( Component component in member.components.ToList() )
					{
						DestroyComponent( component );
					}
					member.destroyed = true;
				}
			}
			else if ( obj is Transform )
			{
				Debug.LogError( "Destroying the transform component is not allowed." );
			}
			else if ( obj is Component component )
			{
				DestroyComponent( component );
				component.owner.components.Remove( component );
			}
			else
			{
				obj.destroyed = true;
			}
		}

		private static void DestroyComponent( Component component )
		{
			if ( component is MonoBehaviour b && !b.destroyed )
			{
				Disable( b );
				b.destroyed = true;
				if ( b.awoken )
				{
					Send( b, Messages.Of( b ).OnDestroy );
				}
				StopCoroutines( b, c => true );
			}
			component.destroyed = true;
		}

		// ---- scenes ----

		internal static AsyncOperation LoadSceneAsync( string sceneName, LoadSceneMode mode )
		{
			SceneData scene = new SceneData( sceneName );
			scenes.Add( scene );
			SceneLoad load = new SceneLoad { scene = scene, mode = mode };
			pendingLoads.Add( load );
			return load;
		}

		internal sealed class SceneLoad : AsyncOperation
		{
			internal SceneData scene;
			internal LoadSceneMode mode;
		}

		// A load reaches 0.9 on the frame after it was asked for, and activates on a later frame once allowed.
		private static void UpdateSceneLoads()
		{
			if ( pendingLoads.Count == 0 )
			{
				return;
			}
			SceneLoad load = (SceneLoad)pendingLoads[0];
			if ( load.progressValue < 0.9f )
			{
				load.progressValue = 0.9f;
			}
			else if ( load.allowSceneActivation )
			{
				pendingLoads.RemoveAt( 0 );
				ActivateScene( load.scene, load.mode );
				load.done = true;
			}
		}

		private static void ActivateScene( SceneData scene, LoadSceneMode mode )
		{
			if ( mode == LoadSceneMode.Single )
			{
				foreach ( SceneData other in scenes.ToList() )
				{
					if ( other != scene && other.loaded )
					{
						UnloadScene( other );
					}
				}
			}
			scene.loaded = true;
			if ( mode == LoadSceneMode.Single || activeScene == null )
			{
				activeScene = scene;
			}
			SceneData previous = buildingScene;
			buildingScene = scene;
			suspendAwake++;
			try
			{
				SceneBuilder?.Invoke( new Scene( scene ) );
			}
			catch ( Exception e )
			{
				LogException( e );
			}
			finally
			{
				suspendAwake--;
				buildingScene = previous;
			}
			foreach ( GameObject root in LoadedRoots().ToList() )
			{
				if ( root.activeInHierarchy )
				{
					ActivationChanged( root, true );
				}
			}
			SceneManager.RaiseSceneLoaded( new Scene( scene ), mode );
		}

		private static void UnloadScene( SceneData scene )
		{
			foreach ( GameObject root in scene.roots.ToList() )
			{
				DestroyNow( root );
			}
			if ( scene == keptScene )
			{
				return;
			}
			scenes.Remove( scene );
			scene.loaded = false;
			if ( activeScene == scene )
			{
				activeScene = null;
			}
			SceneManager.RaiseSceneUnloaded( new Scene( scene ) );
		}

		// ---- input ----

		private static void ApplyKeys()
		{
			Input.keysDown.Clear();
			Input.keysUp.Clear();
			HashSet<KeyCode> changed = new HashSet<KeyCode>();
			lock ( keyQueue )
			{
				while ( keyQueue.Count > 0 && !changed.Contains( keyQueue.Peek().key ) )
				{
					(KeyCode key, bool down) = keyQueue.Dequeue();
					changed.Add( key );
					if ( down && Input.keysHeld.Add( key ) )
					{
						Input.keysDown.Add( key );
						Input.pressTimes[key] = Time.unscaledTime;
					}
					else if ( !down && Input.keysHeld.Remove( key ) )
					{
						Input.keysUp.Add( key );
					}
				}
			}
		}
	}

	internal sealed class SceneData
	{
		internal readonly string name;
		internal bool loaded;
		internal readonly List<GameObject> roots = new List<GameObject>();

		internal SceneData( string name )
		{
			this.name = name;
		}
	}

	public static class Time
	{
		internal static float frameDeltaTime;
		internal static bool inFixedStep;

		public static float time { get; internal set; }

		public static float deltaTime
		{
			get { return inFixedStep ? fixedDeltaTime : frameDeltaTime; }
		}

		public static float unscaledTime { get; internal set; }

		public static float unscaledDeltaTime { get; internal set; }

		// The host's clock: the sum of the deltas passed to Engine.RunFrame.
		public static float realtimeSinceStartup
		{
			get { return unscaledTime; }
		}

		public static float timeScale { get; set; } = 1f;

		public static float fixedDeltaTime { get; set; } = 0.02f;

		public static float fixedTime { get; internal set; }

		public static int frameCount { get; internal set; }
	}
}
