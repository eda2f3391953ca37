// Stand-in for the engine's object model: UnityEngine.Object, GameObject, Component, Transform,
// RectTransform and ScriptableObject, with the hierarchy, Find, GetComponent, AddComponent, Instantiate
// and Destroy. A destroyed object compares equal to null. Engine.cs runs the messages and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Object
	{
		[NonSerialized] internal bool destroyed;
		[NonSerialized] private string objectName = "";

		public virtual string name
		{
			get { return objectName; }
			set { objectName = value; }
		}

		internal static bool IsNull( Object o )
		{
			return ReferenceEquals( o, null ) || o.destroyed;
		}

		public static implicit operator bool( Object o )
		{
			return !IsNull( o );
		}

		public static bool operator ==( Object a, Object b )
		{
			bool aNull = IsNull( a );
			bool bNull = IsNull( b );
			if ( aNull || bNull )
			{
				return aNull && bNull;
			}
			return ReferenceEquals( a, b );
		}

		public static bool operator !=( Object a, Object b )
		{
			return !( a == b );
		}

		public override bool Equals( object other )
		{
			return other is Object o ? this == o : other == null && IsNull( this );
		}

		public override int GetHashCode()
		{
			return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode( this );
		}

		public override string ToString()
		{
			return name + " (" + GetType().FullName + ")";
		}

		public static void Destroy( Object obj )
		{
			Engine.Destroy( obj, 0f );
		}

		public static void Destroy( Object obj, float t )
		{
			Engine.Destroy( obj, t );
		}

		public static void DestroyImmediate( Object obj )
		{
			Engine.DestroyNow( obj );
		}

		public static void DontDestroyOnLoad( Object target )
		{
			Engine.KeepOnLoad( target );
		}

		public static T Instantiate<T>( T original ) where T : Object
		{
			return (T)Engine.Instantiate( original, null );
		}

		public static T Instantiate<T>( T original, Transform parent ) where T : Object
		{
			return (T)Engine.Instantiate( original, parent );
		}

		public static T FindObjectOfType<T>() where T : Object
		{
			return (T)Engine.FindObjects( typeof( T ), true ).FirstOrDefault();
		}

		public static Object[] FindObjectsOfType( Type type )
		{
			List<Object> found = Engine.FindObjects( type, false );
			Object[] result = (Object[])Array.CreateInstance( type, found.Count );
			found.CopyTo( result );
			return result;
		}
	}

	public sealed class GameObject : Object
	{
		[NonSerialized] internal readonly List<Component> components = new List<Component>();
		[NonSerialized] internal Transform transformComponent;
		[NonSerialized] internal SceneData sceneData;
		[NonSerialized] internal bool assetRoot;
		[NonSerialized] internal bool activeSelfValue = true;

		public GameObject() : this( "New Game Object" )
		{
		}

		public GameObject( string name ) : this( name, false )
		{
		}

		// An asset (a prefab loaded by path) lives in no scene and gets no messages; Instantiate makes live copies.
		internal GameObject( string name, bool asset )
		{
			this.name = name;
			assetRoot = asset;
			transformComponent = (Transform)AddComponentInternal( typeof( RectTransform ), false );
			if ( !asset )
			{
				Engine.AddRoot( this, Engine.CreationScene );
			}
		}

		public Transform transform
		{
			get { return transformComponent; }
		}

		public GameObject gameObject
		{
			get { return this; }
		}

		/// <summary>
		/// Any string is accepted here; Unity throws when the tag is not defined in the project.
		/// </summary>
		public string tag { get; set; } = "Untagged";

		public bool activeSelf
		{
			get { return activeSelfValue; }
		}

		public bool activeInHierarchy
		{
			get
			{
				Transform parent = transformComponent.parentTransform;
				return activeSelfValue && ( parent == null || parent.gameObject.activeInHierarchy );
			}
		}

		internal bool IsAsset
		{
			get { return transformComponent.root.gameObject.assetRoot; }
		}

		internal SceneData Scene
		{
			get { return transformComponent.root.gameObject.sceneData; }
		}

		public void SetActive( bool value )
		{
			if ( activeSelfValue == value )
			{
				return;
			}
			bool wasActive = activeInHierarchy;
			activeSelfValue = value;
			if ( wasActive != activeInHierarchy )
			{
				Engine.ActivationChanged( this, !wasActive );
			}
		}

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent( typeof( T ) );
		}

		public Component AddComponent( Type componentType )
		{
			// Only m_Type0 of each RequireComponent is honoured in this stub; Unity also adds
			// m_Type1 and m_Type2.
			foreach ( RequireComponent require in componentType.GetCustomAttributes( typeof( RequireComponent ), true ) )
			{
				if ( GetComponent( require.m_Type0 ) == null )
				{
					AddComponent( require.m_Type0 );
				}
			}
			return AddComponentInternal( componentType, true );
		}

		internal Component AddComponentInternal( Type componentType, bool awake )
		{
			GameObject previous = Engine.constructingFor;
			Engine.constructingFor = this;
			Component component;
			try
			{
				component = (Component)Activator.CreateInstance( componentType, true );
			}
			finally
			{
				Engine.constructingFor = previous;
			}
			component.owner = this;
			components.Add( component );
			if ( awake && !IsAsset && activeInHierarchy && Engine.suspendAwake == 0 )
			{
				Engine.Awaken( component );
			}
			return component;
		}

		public Component GetComponent( Type type )
		{
			foreach ( Component component in components )
			{
				if ( !component.destroyed && type.IsInstanceOfType( component ) )
				{
					return component;
				}
			}
			return null;
		}

		public T GetComponent<T>()
		{
			foreach ( Component component in components )
			{
				if ( !component.destroyed && component is T found )
				{
					return found;
				}
			}
			return default( T );
		}

		internal T[] GetComponents<T>()
		{
			return components.Where( c => !c.destroyed ).OfType<T>().ToArray();
		}

		public T GetComponentInChildren<T>( bool includeInactive = false )
		{
			T[] found = GetComponentsInChildren<T>( includeInactive );
			return found.Length > 0 ? found[0] : default( T );
		}

		public T[] GetComponentsInChildren<T>( bool includeInactive = false )
		{
			List<T> found = new List<T>();
			CollectInChildren( found, includeInactive );
			return found.ToArray();
		}

		private void CollectInChildren<T>( List<T> found, bool includeInactive )
		{
			if ( !includeInactive && !activeInHierarchy )
			{
				return;
			}
			foreach ( Component component in components )
			{
				if ( !component.destroyed && component is T item )
				{
					found.Add( item );
				}
			}
			foreach ( Transform child in transformComponent.children )
			{
				child.gameObject.CollectInChildren( found, includeInactive );
			}
		}

		public T GetComponentInParent<T>()
		{
			for ( Transform t = transformComponent; t != null; t = t.parentTransform )
			{
				if ( t.gameObject.activeInHierarchy )
				{
					T found = t.gameObject.GetComponent<T>();
					if ( found != null )
					{
						return found;
					}
				}
			}
			return default( T );
		}

		public static GameObject Find( string name )
		{
			return Engine.FindGameObject( name );
		}
	}

	public class Component : Object
	{
		[NonSerialized] internal GameObject owner;

		public Component()
		{
			owner = Engine.constructingFor;
		}

		public GameObject gameObject
		{
			get { return owner; }
		}

		public Transform transform
		{
			get { return owner?.transformComponent; }
		}

		public string tag
		{
			get { return owner.tag; }
			set { owner.tag = value; }
		}

		public override string name
		{
			get { return owner != null ? owner.name : base.name; }
			set
			{
				if ( owner != null )
				{
					owner.name = value;
				}
				else
				{
					base.name = value;
				}
			}
		}

		public T GetComponent<T>()
		{
			return owner.GetComponent<T>();
		}

		public T GetComponentInChildren<T>()
		{
			return owner.GetComponentInChildren<T>();
		}

		public T GetComponentInParent<T>()
		{
			return owner.GetComponentInParent<T>();
		}
	}

	public class Transform : Component, IEnumerable
	{
		[NonSerialized] internal Transform parentTransform;
		[NonSerialized] internal readonly List<Transform> children = new List<Transform>();
		internal Vector3 localPositionValue;
		internal Quaternion localRotationValue = Quaternion.identity;
		internal Vector3 localScaleValue = Vector3.one;

		public Transform parent
		{
			get { return parentTransform; }
		}

		internal Transform root
		{
			get
			{
				Transform t = this;
				while ( t.parentTransform != null )
				{
					t = t.parentTransform;
				}
				return t;
			}
		}

		public int childCount
		{
			get { return children.Count; }
		}

		public Transform GetChild( int index )
		{
			return children[index];
		}

		public IEnumerator GetEnumerator()
		{
			return children.ToList().GetEnumerator();
		}

		// Finds a child by name or by a path of names ("a/b/c"), inactive children included.
		public Transform Find( string n )
		{
			Transform current = this;
			foreach ( string part in n.Split( '/' ) )
			{
				current = current.children.FirstOrDefault( c => !c.destroyed && c.name == part );
				if ( current == null )
				{
					return null;
				}
			}
			return current;
		}

		public void SetAsFirstSibling()
		{
			MoveSibling( true );
		}

		public void SetAsLastSibling()
		{
			MoveSibling( false );
		}

		private void MoveSibling( bool first )
		{
			if ( parentTransform != null )
			{
				parentTransform.children.Remove( this );
				parentTransform.children.Insert( first ? 0 : parentTransform.children.Count, this );
			}
			else if ( gameObject.sceneData != null )
			{
				List<GameObject> roots = gameObject.sceneData.roots;
				roots.Remove( gameObject );
				roots.Insert( first ? 0 : roots.Count, gameObject );
			}
		}

		public void SetParent( Transform p, bool worldPositionStays )
		{
			if ( p == parentTransform || p == this || ( p != null && p.IsChildOf( this ) ) )
			{
				return;
			}
			Vector3 worldPosition = position;
			Quaternion worldRotation = rotation;
			Vector3 worldScale = lossyScale;
			bool wasActive = gameObject.activeInHierarchy;
			SceneData scene = gameObject.Scene;
			if ( parentTransform != null )
			{
				parentTransform.children.Remove( this );
			}
			else
			{
				Engine.RemoveRoot( gameObject );
			}
			parentTransform = p;
			if ( p != null )
			{
				p.children.Add( this );
			}
			else if ( scene != null )
			{
				Engine.AddRoot( gameObject, scene );
			}
			if ( worldPositionStays )
			{
				position = worldPosition;
				rotation = worldRotation;
				Vector3 parentScale = p != null ? p.lossyScale : Vector3.one;
				localScaleValue = new Vector3( Divide( worldScale.x, parentScale.x ), Divide( worldScale.y, parentScale.y ), Divide( worldScale.z, parentScale.z ) );
			}
			if ( wasActive != gameObject.activeInHierarchy )
			{
				Engine.ActivationChanged( gameObject, !wasActive );
			}
		}

		public bool IsChildOf( Transform other )
		{
			for ( Transform t = this; t != null; t = t.parentTransform )
			{
				if ( t == other )
				{
					return true;
				}
			}
			return false;
		}

		private static float Divide( float a, float b )
		{
			return b == 0f ? 0f : a / b;
		}

		public Vector3 localPosition
		{
			get { return localPositionValue; }
			set { localPositionValue = value; }
		}

		public Quaternion localRotation
		{
			get { return localRotationValue; }
			set { localRotationValue = value; }
		}

		public Vector3 localScale
		{
			get { return localScaleValue; }
			set { localScaleValue = value; }
		}

		internal Vector3 lossyScale
		{
			// Here this is just the product of the local scales, with rotations ignored. Unity's
			// lossyScale also takes rotated parents into account.
			get { return parentTransform == null ? localScaleValue : Vector3.Scale( parentTransform.lossyScale, localScaleValue ); }
		}

		public Quaternion rotation
		{
			get { return parentTransform == null ? localRotationValue : parentTransform.rotation * localRotationValue; }
			set { localRotationValue = parentTransform == null ? value : Quaternion.Inverse( parentTransform.rotation ) * value; }
		}

		public Vector3 position
		{
			get
			{
				if ( parentTransform == null )
				{
					return localPositionValue;
				}
				return parentTransform.position + parentTransform.rotation * Vector3.Scale( parentTransform.lossyScale, localPositionValue );
			}
			set
			{
				if ( parentTransform == null )
				{
					localPositionValue = value;
					return;
				}
				Vector3 local = Quaternion.Inverse( parentTransform.rotation ) * ( value - parentTransform.position );
				Vector3 scale = parentTransform.lossyScale;
				localPositionValue = new Vector3( Divide( local.x, scale.x ), Divide( local.y, scale.y ), Divide( local.z, scale.z ) );
			}
		}
	}

	// Every GameObject of the stand-in carries a RectTransform, so UI code finds one on blank prefabs too.
	public sealed class RectTransform : Transform
	{
		private Vector2 sizeDeltaValue = new Vector2( 100f, 100f );

		public Vector2 anchoredPosition
		{
			get { return new Vector2( localPositionValue.x, localPositionValue.y ); }
			set { localPositionValue = new Vector3( value.x, value.y, localPositionValue.z ); }
		}

		public Vector2 sizeDelta
		{
			get { return sizeDeltaValue; }
			set { sizeDeltaValue = value; }
		}

		public Rect rect
		{
			// Centered on the origin with sizeDelta as its size. For sizeDelta (100, 100) that
			// gives x = -50, y = -50, width 100, height 100. Unity's rect also depends on the
			// pivot and on stretched anchors, which this stub ignores.
			get { return new Rect( -sizeDeltaValue.x / 2f, -sizeDeltaValue.y / 2f, sizeDeltaValue.x, sizeDeltaValue.y ); }
		}
	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject
		{
			T instance = (T)Activator.CreateInstance( typeof( T ), true );
			// Unity leaves a new ScriptableObject's name empty; this stub names it after the type.
			instance.name = typeof( T ).Name;
			return instance;
		}
	}
}
