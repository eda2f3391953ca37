// Stand-in for the engine's UI packages: UnityEngine.Events (UnityAction, UnityEvent),
// UnityEngine.EventSystems (EventSystem with the selected object and the select/deselect handlers)
// and UnityEngine.UI (Graphic, Image, Selectable, Button, Toggle, Slider, Navigation, layout). Nothing is
// drawn; the values are kept and selection calls the handlers. An event calls its persistent listeners (the
// ones the scene and prefab data give it, which the host adds through Engine.AddPersistentListener), then
// those the code adds; Button.onClick.Invoke() clicks, and a Toggle's or a Slider's value raises its
// onValueChanged when it changes. The UI input module that presses them is Rewired's (stubs/Plugins).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
	public delegate void UnityAction();

	public delegate void UnityAction<T0>( T0 arg0 );

	public delegate void UnityAction<T0, T1>( T0 arg0, T1 arg1 );

	// A listener that the scene or prefab data give an event: a method of a target object, called with the event's
	// argument when it takes one, or with the argument the data fix for it. It is copied with the object that holds
	// the event, its target mapped to the copy.
	[Serializable]
	internal sealed class PersistentCall
	{
		internal Object target;
		internal string methodName;
		internal object argument;

		internal MethodInfo Method( Type argumentType )
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			Type type = target.GetType();
			argumentType = argument != null ? argument.GetType() : argumentType;
			return ( argumentType != null ? type.GetMethod( methodName, flags, null, new[] { argumentType }, null ) : null )
				?? type.GetMethod( methodName, flags, null, Type.EmptyTypes, null );
		}
	}

	public abstract class UnityEventBase
	{
		internal List<PersistentCall> persistentCalls = new List<PersistentCall>();

		// The type of the event's argument, or null.
		internal abstract Type ArgumentType { get; }

		// The persistent listeners, skipping those whose target is destroyed.
		protected void InvokePersistentCalls( object argument )
		{
			foreach ( PersistentCall call in persistentCalls.ToArray() )
			{
				if ( !Object.IsNull( call.target ) )
				{
					MethodInfo method = call.Method( ArgumentType );
					method.Invoke( call.target, method.GetParameters().Length == 0 ? null : new[] { call.argument ?? argument } );
				}
			}
		}
	}

	public class UnityEvent : UnityEventBase
	{
		private readonly List<UnityAction> listeners = new List<UnityAction>();

		public void AddListener( UnityAction call )
		{
			listeners.Add( call );
		}

		public void RemoveListener( UnityAction call )
		{
			listeners.Remove( call );
		}

		// The listeners the code added; the persistent ones stay.
		public void RemoveAllListeners()
		{
			listeners.Clear();
		}

		internal override Type ArgumentType
		{
			get { return null; }
		}

		public void Invoke()
		{
			InvokePersistentCalls( null );
			foreach ( UnityAction listener in listeners.ToArray() )
			{
				listener();
			}
		}
	}

	public class UnityEvent<T0> : UnityEventBase
	{
		internal override Type ArgumentType
		{
			get { return typeof( T0 ); }
		}

		public void Invoke( T0 arg0 )
		{
			InvokePersistentCalls( arg0 );
		}
	}
}

namespace UnityEngine.EventSystems
{
	public class UIBehaviour : MonoBehaviour
	{
	}

	public class BaseEventData
	{
		public BaseEventData( EventSystem eventSystem )
		{
		}
	}

	public class PointerEventData
	{
	}

	public interface IEventSystemHandler
	{
	}

	public interface ISelectHandler : IEventSystemHandler
	{
		void OnSelect( BaseEventData eventData );
	}

	public interface IDeselectHandler : IEventSystemHandler
	{
		void OnDeselect( BaseEventData eventData );
	}

	public interface IPointerEnterHandler : IEventSystemHandler
	{
		void OnPointerEnter( PointerEventData eventData );
	}

	public class EventSystem : UIBehaviour
	{
		private GameObject selected;

		// The most recently enabled EventSystem.
		public static EventSystem current { get; private set; }

		public GameObject currentSelectedGameObject
		{
			get { return selected; }
		}

		public void SetSelectedGameObject( GameObject selection )
		{
			if ( selection == selected )
			{
				return;
			}
			GameObject previous = selected;
			selected = selection;
			BaseEventData data = new BaseEventData( this );
			if ( previous != null )
			{
				foreach ( IDeselectHandler handler in previous.GetComponents<IDeselectHandler>() )
				{
					handler.OnDeselect( data );
				}
			}
			if ( selection != null )
			{
				foreach ( ISelectHandler handler in selection.GetComponents<ISelectHandler>() )
				{
					handler.OnSelect( data );
				}
			}
		}

		private void OnEnable()
		{
			current = this;
		}

		private void OnDisable()
		{
			if ( current == this )
			{
				current = null;
			}
		}
	}
}

namespace UnityEngine.UI
{
	public class Graphic : UIBehaviour
	{
		[SerializeField] private Color m_Color = Color.white;
		[SerializeField] private Material m_Material;

		public virtual Color color
		{
			get { return m_Color; }
			set { m_Color = value; }
		}

		public virtual Material material
		{
			get { return m_Material ?? ( m_Material = new Material() ); }
			set { m_Material = value; }
		}

		public RectTransform rectTransform
		{
			get { return (RectTransform)transform; }
		}

		public virtual void SetNativeSize()
		{
		}
	}

	public class MaskableGraphic : Graphic
	{
	}

	public class Image : MaskableGraphic
	{
		[SerializeField] private Sprite m_Sprite;

		public Sprite sprite
		{
			get { return m_Sprite; }
			set { m_Sprite = value; }
		}
	}

	public struct ColorBlock
	{
	}

	// The input module follows the links whatever the mode: there is no layout to navigate by, only the order of a vertical
	// layout group's selectables where a link is missing.
	public struct Navigation
	{
		public enum Mode
		{
			Explicit = 4
		}

		public Mode mode { get; set; }

		public Selectable selectOnUp { get; set; }

		public Selectable selectOnDown { get; set; }

		public Selectable selectOnLeft { get; set; }

		public Selectable selectOnRight { get; set; }
	}

	public class Selectable : UIBehaviour, IPointerEnterHandler, ISelectHandler, IDeselectHandler
	{
		[SerializeField] private Navigation m_Navigation;
		[SerializeField] private ColorBlock m_Colors;
		[SerializeField] private Graphic m_TargetGraphic;
		[SerializeField] private bool m_Interactable = true;

		public Navigation navigation
		{
			get { return m_Navigation; }
			set { m_Navigation = value; }
		}

		public ColorBlock colors
		{
			get { return m_Colors; }
			set { m_Colors = value; }
		}

		public Graphic targetGraphic
		{
			get { return m_TargetGraphic; }
			set { m_TargetGraphic = value; }
		}

		public bool interactable
		{
			get { return m_Interactable; }
			set { m_Interactable = value; }
		}

		public virtual void Select()
		{
			if ( EventSystem.current != null )
			{
				EventSystem.current.SetSelectedGameObject( gameObject );
			}
		}

		public virtual void OnSelect( BaseEventData eventData )
		{
		}

		public virtual void OnDeselect( BaseEventData eventData )
		{
		}

		public virtual void OnPointerEnter( PointerEventData eventData )
		{
		}

		public virtual void OnPointerExit( PointerEventData eventData )
		{
		}
	}

	public class Button : Selectable
	{
		[Serializable]
		public class ButtonClickedEvent : UnityEvent
		{
		}

		private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

		public ButtonClickedEvent onClick
		{
			get { return m_OnClick; }
			set { m_OnClick = value; }
		}
	}

	public class Toggle : Selectable
	{
		[Serializable]
		public class ToggleEvent : UnityEvent<bool>
		{
		}

		[SerializeField] private bool m_IsOn;
		private ToggleEvent m_OnValueChanged = new ToggleEvent();

		public Graphic graphic;

		public ToggleEvent onValueChanged
		{
			get { return m_OnValueChanged; }
		}

		public bool isOn
		{
			get { return m_IsOn; }
			set
			{
				if ( m_IsOn != value )
				{
					m_IsOn = value;
					m_OnValueChanged.Invoke( value );
				}
			}
		}
	}

	public class Slider : Selectable
	{
		[Serializable]
		public class SliderEvent : UnityEvent<float>
		{
		}

		[SerializeField] private float m_MinValue;
		[SerializeField] private float m_MaxValue = 1f;
		[SerializeField] private float m_Value;
		private SliderEvent m_OnValueChanged = new SliderEvent();

		public SliderEvent onValueChanged
		{
			get { return m_OnValueChanged; }
		}

		public float minValue
		{
			get { return m_MinValue; }
			set { m_MinValue = value; }
		}

		public float maxValue
		{
			get { return m_MaxValue; }
			set { m_MaxValue = value; }
		}

		// Kept between minValue and maxValue.
		public float value
		{
			get { return m_Value; }
			set
			{
				float clamped = Math.Clamp( value, Math.Min( m_MinValue, m_MaxValue ), Math.Max( m_MinValue, m_MaxValue ) );
				if ( m_Value != clamped )
				{
					m_Value = clamped;
					m_OnValueChanged.Invoke( clamped );
				}
			}
		}
	}

	public abstract class LayoutGroup : UIBehaviour
	{
		public virtual void SetLayoutVertical()
		{
		}
	}

	public class VerticalLayoutGroup : LayoutGroup
	{
	}

	public static class LayoutRebuilder
	{
		public static void ForceRebuildLayoutImmediate( RectTransform layoutRoot )
		{
		}
	}

	public class GraphicRaycaster : UIBehaviour
	{
	}
}
