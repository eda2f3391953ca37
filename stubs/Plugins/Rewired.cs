// Stand-in for the Rewired input plugin (Rewired, Rewired.Integration.UnityUI, Rewired.UI.ControlMapper,
// Rewired.Platforms.Custom). The input data that Rewired's editor keeps (players, action categories,
// actions and the keyboard map) is read once from Application.dataPath + "/Resources/Rewired/InputData.json";
// player 0 holds the keyboard, whose buttons are read from the engine's Input. No joystick is ever
// connected; the remapping UI (ControlMapper) is blank. The UI input module moves and presses the
// engine's selectables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Rewired
{
	public enum ControllerType
	{
		Keyboard = 0,
		Mouse = 1,
		Joystick = 2,
		Custom = 20,
		CustomController = 21
	}

	public delegate void ActiveControllerChangedDelegate( Controller controller );

	public delegate void PlayerActiveControllerChangedDelegate( Player player, Controller controller );

	public class Controller
	{
		public int id { get; internal set; }

		public string name { get; internal set; }

		public ControllerType type { get; internal set; }
	}

	public sealed class Keyboard : Controller
	{
		internal Keyboard()
		{
			name = "Keyboard";
			type = ControllerType.Keyboard;
		}

		public int GetButtonIndexByKeyCode( KeyCode keyCode )
		{
			return (int)keyCode;
		}

		public bool GetButton( int index )
		{
			return Input.GetKey( (KeyCode)index );
		}
	}

	public sealed class Joystick : Controller
	{
		internal Joystick()
		{
			type = ControllerType.Joystick;
		}

		public bool supportsVibration
		{
			get { return false; }
		}

		public int vibrationMotorCount
		{
			get { return 0; }
		}

		public void SetVibration( int motorIndex, float motorLevel, float duration )
		{
		}
	}

	public sealed class InputCategory
	{
		public int id { get; set; }

		public string name { get; set; }

		public bool userAssignable { get; set; }
	}

	public sealed class InputAction
	{
		public int id { get; set; }

		public string name { get; set; }

		public string descriptiveName { get; set; }

		public int categoryId { get; set; }

		public bool userAssignable { get; set; }
	}

	public sealed class ActionElementMap
	{
		public int actionId { get; set; }

		public KeyCode key { get; set; }

		public bool negative { get; set; }

		public string actionDescriptiveName
		{
			get
			{
				InputAction action = ReInput.Data.actions.FirstOrDefault( a => a.id == actionId );
				return action?.descriptiveName ?? action?.name;
			}
		}

		public string elementIdentifierName
		{
			get { return key.ToString(); }
		}
	}

	// A player's keyboard bindings of one action category.
	public sealed class ControllerMap
	{
		internal readonly int categoryId;
		internal readonly ActionElementMap[] elements;
		internal bool enabled = true;

		internal ControllerMap( int categoryId, IEnumerable<ActionElementMap> elements )
		{
			this.categoryId = categoryId;
			this.elements = elements.ToArray();
		}

		public ActionElementMap[] GetElementMapsWithAction( string actionName )
		{
			InputAction action = ReInput.Data.actions.FirstOrDefault( a => a.name == actionName );
			return elements.Where( e => action != null && e.actionId == action.id ).ToArray();
		}
	}

	public sealed class UserDataStore
	{
		// Nothing is remapped here, so there is nothing to save.
		public void Save()
		{
		}
	}

	public sealed class Player
	{
		internal Player( int id )
		{
			this.id = id;
			controllers = new ControllerHelper( this );
		}

		public int id { get; }

		public ControllerHelper controllers { get; }

		private IEnumerable<KeyCode> Keys( int actionId, bool negative )
		{
			if ( !controllers.hasKeyboard )
			{
				return Enumerable.Empty<KeyCode>();
			}
			return controllers.keyboardMaps.Where( m => m.enabled ).SelectMany( m => m.elements ).Where( e => e.actionId == actionId && e.negative == negative ).Select( e => e.key );
		}

		private static bool Held( IEnumerable<KeyCode> keys )
		{
			return keys.Any( Input.GetKey );
		}

		// Held on the frame before: still held and not pressed this frame, or released this frame.
		private static bool HeldBefore( IEnumerable<KeyCode> keys )
		{
			return keys.Any( k => Input.GetKey( k ) && !Input.GetKeyDown( k ) || Input.GetKeyUp( k ) );
		}

		public bool GetButton( int actionId )
		{
			return Held( Keys( actionId, false ) );
		}

		public bool GetButtonPrev( int actionId )
		{
			return HeldBefore( Keys( actionId, false ) );
		}

		public bool GetButtonDown( int actionId )
		{
			return GetButton( actionId ) && !GetButtonPrev( actionId );
		}

		public bool GetButtonUp( int actionId )
		{
			return !GetButton( actionId ) && GetButtonPrev( actionId );
		}

		public bool GetNegativeButtonDown( int actionId )
		{
			IEnumerable<KeyCode> keys = Keys( actionId, true );
			return Held( keys ) && !HeldBefore( keys );
		}

		// Held for at least the given time.
		public bool GetButtonTimedPress( int actionId, float time )
		{
			return Keys( actionId, false ).Any( k => Input.GetKey( k ) && Time.unscaledTime - Input.pressTimes[k] >= time );
		}

		public float GetAxis( int actionId )
		{
			return ( Held( Keys( actionId, false ) ) ? 1f : 0f ) - ( Held( Keys( actionId, true ) ) ? 1f : 0f );
		}

		public bool IsCurrentInputSource( int actionId, ControllerType controllerType )
		{
			return controllerType == ControllerType.Keyboard && controllers.hasKeyboard;
		}

		public sealed class ControllerHelper
		{
			private readonly Player player;
			internal readonly List<Joystick> joysticks = new List<Joystick>();
			internal readonly List<ControllerMap> keyboardMaps;
			internal bool hasKeyboard;

			internal ControllerHelper( Player player )
			{
				this.player = player;
				keyboardMaps = ReInput.Data.categories.Select( c => new ControllerMap( c.id, ReInput.Data.keyboard.Where( e => ReInput.Data.actions.Any( a => a.id == e.actionId && a.categoryId == c.id ) ) ) ).ToList();
				maps = new MapHelper( this );
			}

			public IList<Joystick> Joysticks
			{
				get { return joysticks.AsReadOnly(); }
			}

			public MapHelper maps { get; }

			public Controller GetLastActiveController()
			{
				return hasKeyboard ? ReInput.keyboard : joysticks.FirstOrDefault();
			}

			public void AddController( Controller controller, bool removeFromOtherPlayers )
			{
				if ( removeFromOtherPlayers )
				{
					foreach ( Player other in ReInput.allPlayers.Where( p => p != player ) )
					{
						other.controllers.Remove( controller );
					}
				}
				if ( controller is Keyboard )
				{
					hasKeyboard = true;
				}
				else if ( controller is Joystick joystick && !joysticks.Contains( joystick ) )
				{
					joysticks.Add( joystick );
				}
			}

			private void Remove( Controller controller )
			{
				if ( controller is Keyboard )
				{
					hasKeyboard = false;
				}
				else if ( controller is Joystick joystick )
				{
					joysticks.Remove( joystick );
				}
			}

			// Only the keyboard is ever active, so the player's active controller never changes.
			public void AddLastActiveControllerChangedDelegate( PlayerActiveControllerChangedDelegate callback )
			{
			}

			public void RemoveLastActiveControllerChangedDelegate( PlayerActiveControllerChangedDelegate callback )
			{
			}

			public sealed class MapHelper
			{
				private readonly ControllerHelper helper;

				internal MapHelper( ControllerHelper helper )
				{
					this.helper = helper;
				}

				public IList<ControllerMap> GetMaps( ControllerType controllerType, int controllerId )
				{
					return controllerType == ControllerType.Keyboard ? helper.keyboardMaps.AsReadOnly() : new List<ControllerMap>();
				}

				public void SetMapsEnabled( bool state, string categoryName )
				{
					InputCategory category = ReInput.Data.categories.FirstOrDefault( c => c.name == categoryName );
					foreach ( ControllerMap map in helper.keyboardMaps.Where( m => category != null && m.categoryId == category.id ) )
					{
						map.enabled = state;
					}
				}
			}
		}
	}

	public static class ReInput
	{
		internal sealed class InputData
		{
			public int players { get; set; }
			public List<InputCategory> categories { get; set; } = new List<InputCategory>();
			public List<InputAction> actions { get; set; } = new List<InputAction>();
			public List<ActionElementMap> keyboard { get; set; } = new List<ActionElementMap>();
		}

		private const int SystemPlayerId = 9999999;
		private static InputData data;
		internal static readonly Keyboard keyboard = new Keyboard();
		internal static List<Player> allPlayers;

		internal static InputData Data
		{
			get
			{
				if ( data == null )
				{
					string file = Path.Combine( Application.dataPath, "Resources", "Rewired", "InputData.json" );
					JsonSerializerOptions options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
					data = File.Exists( file ) ? JsonSerializer.Deserialize<InputData>( File.ReadAllText( file ), options ) : new InputData();
				}
				return data;
			}
		}

		private static List<Player> AllPlayers
		{
			get
			{
				if ( allPlayers == null )
				{
					allPlayers = Enumerable.Range( 0, Data.players ).Select( i => new Player( i ) ).ToList();
					allPlayers.Add( new Player( SystemPlayerId ) );
					allPlayers[0].controllers.AddController( keyboard, true );
				}
				return allPlayers;
			}
		}

		public static bool isReady
		{
			get { return AllPlayers != null; }
		}

		public static PlayerHelper players { get; } = new PlayerHelper();

		public static ControllerHelper controllers { get; } = new ControllerHelper();

		public static MappingHelper mapping { get; } = new MappingHelper();

		public static UserDataStore userDataStore { get; } = new UserDataStore();

		public sealed class PlayerHelper
		{
			// The players, the system player left out.
			public IList<Player> Players
			{
				get { return AllPlayers.Where( p => p.id != SystemPlayerId ).ToList().AsReadOnly(); }
			}

			public Player GetPlayer( int playerId )
			{
				return AllPlayers.FirstOrDefault( p => p.id == playerId );
			}

			public Player GetSystemPlayer()
			{
				return GetPlayer( SystemPlayerId );
			}
		}

		public sealed class ControllerHelper
		{
			public Keyboard Keyboard
			{
				get { return keyboard; }
			}

			public IList<Joystick> Joysticks
			{
				get { return new List<Joystick>().AsReadOnly(); }
			}

			// The keyboard and the joysticks; there is no mouse.
			public int controllerCount
			{
				get { return 1 + Joysticks.Count; }
			}

			public Controller GetLastActiveController()
			{
				return keyboard;
			}

			public ControllerType GetLastActiveControllerType()
			{
				return ControllerType.Keyboard;
			}

			public bool GetAnyButtonDown()
			{
				return Input.keysDown.Count > 0;
			}

			// Only the keyboard is ever active, so the active controller never changes.
			public void AddLastActiveControllerChangedDelegate( ActiveControllerChangedDelegate callback )
			{
			}

			public void RemoveLastActiveControllerChangedDelegate( ActiveControllerChangedDelegate callback )
			{
			}
		}

		public sealed class MappingHelper
		{
			public IList<InputCategory> ActionCategories
			{
				get { return Data.categories.AsReadOnly(); }
			}

			public IEnumerable<InputAction> UserAssignableActionsInCategory( int categoryId, bool sort )
			{
				IEnumerable<InputAction> actions = Data.actions.Where( a => a.categoryId == categoryId && a.userAssignable );
				return sort ? actions.OrderBy( a => a.id ) : actions;
			}
		}
	}
}

namespace Rewired.Integration.UnityUI
{
	// The UI input module on the EventSystem's GameObject: each frame, the Rewired players it uses move the selection
	// along the selected Selectable's navigation links with their horizontal and vertical actions, one step a press
	// (Left and Right step a Slider by a tenth of its range when it has no link that way), and their submit action
	// clicks a Button or flips a Toggle, when it is interactable: one that isn't can be moved away from, as the
	// engine's navigation allows, but not pressed; under a CanvasGroup that isn't interactable (as the main menu is
	// while the developer console is open) nothing moves and nothing is pressed. The
	// actions are those the client's scenes set: its input data has no UIHorizontal, UIVertical or UISubmit. The
	// client cancels through its own actions, so the module sends no cancel.
	// It reads the keys before the game's scripts in a frame (the engine leaves the order of scripts without one
	// open), so a button pressed by a key answers before the game takes the same key as its input: a post match's
	// vote reaches the server before the key that pressed it readies the player.
	[DefaultExecutionOrder( -100 )]
	public class RewiredStandaloneInputModule : MonoBehaviour
	{
		[SerializeField] private bool useAllRewiredGamePlayers;
		[SerializeField] private int[] rewiredPlayerIds = { 0 };
		[SerializeField] private string horizontalAxis = "Horizontal";
		[SerializeField] private string verticalAxis = "Vertical";
		[SerializeField] private string submitButton = "Accept";

		public bool UseAllRewiredGamePlayers
		{
			get { return useAllRewiredGamePlayers; }
			set { useAllRewiredGamePlayers = value; }
		}

		public int[] RewiredPlayerIds
		{
			get { return (int[])rewiredPlayerIds.Clone(); }
			set { rewiredPlayerIds = (int[])value.Clone(); }
		}

		private void Update()
		{
			GameObject selected = GetComponent<EventSystem>().currentSelectedGameObject;
			Selectable selectable = selected != null && selected.activeInHierarchy ? selected.GetComponent<Selectable>() : null;
			if ( selectable == null || !selectable.enabled || !InInteractableGroups( selectable ) )
			{
				return;
			}
			foreach ( Player player in useAllRewiredGamePlayers ? ReInput.players.Players : rewiredPlayerIds.Select( ReInput.players.GetPlayer ) )
			{
				int horizontal = Direction( player, horizontalAxis );
				int vertical = Direction( player, verticalAxis );
				if ( horizontal != 0 || vertical != 0 )
				{
					Move( selectable, horizontal, vertical );
					return;
				}
				if ( player.GetButtonDown( ActionId( submitButton ) ) && selectable.interactable )
				{
					Submit( selectable );
					return;
				}
			}
		}

		// Under no CanvasGroup that isn't interactable.
		private static bool InInteractableGroups( Selectable selectable )
		{
			for ( Transform t = selectable.transform; t != null; t = t.parent )
			{
				CanvasGroup group = t.GetComponent<CanvasGroup>();
				if ( group != null && !group.interactable )
				{
					return false;
				}
			}
			return true;
		}

		private static int ActionId( string actionName )
		{
			return ReInput.Data.actions.FirstOrDefault( a => a.name == actionName )?.id ?? -1;
		}

		// 1 when the axis was pushed positive this frame, -1 negative, else 0.
		private static int Direction( Player player, string axis )
		{
			int actionId = ActionId( axis );
			return player.GetButtonDown( actionId ) ? 1 : player.GetNegativeButtonDown( actionId ) ? -1 : 0;
		}

		private static void Move( Selectable selectable, int horizontal, int vertical )
		{
			Navigation navigation = selectable.navigation;
			Selectable next = vertical > 0 ? navigation.selectOnUp : vertical < 0 ? navigation.selectOnDown : horizontal > 0 ? navigation.selectOnRight : navigation.selectOnLeft;
			next = next == null && vertical != 0 ? InLayoutOrder( selectable, -vertical ) : next;
			if ( next == null && vertical == 0 && selectable is Slider slider && slider.interactable )
			{
				slider.value += horizontal * ( slider.maxValue - slider.minValue ) * 0.1f;
			}
			else if ( next != null && next.enabled && next.gameObject.activeInHierarchy )
			{
				next.Select();
			}
		}

		// Without a link, up and down in a vertical layout group reach the selectable before or after in its order (the groups
		// nested in it included), as the engine's automatic navigation does by the positions the layout gives them.
		private static Selectable InLayoutOrder( Selectable selectable, int step )
		{
			Transform group = null;
			for ( Transform t = selectable.transform.parent; t != null; t = t.parent )
			{
				group = t.GetComponent<VerticalLayoutGroup>() != null ? t : group;
			}
			List<GameObject> order = group != null ? group.gameObject.GetComponentsInChildren<Selectable>().Select( s => s.gameObject ).Distinct().ToList() : new List<GameObject>();
			int index = order.IndexOf( selectable.gameObject ) + step;
			return index >= 0 && index < order.Count ? order[index].GetComponent<Selectable>() : null;
		}

		private static void Submit( Selectable selectable )
		{
			if ( selectable is Button button )
			{
				button.onClick.Invoke();
			}
			else if ( selectable is Toggle toggle )
			{
				toggle.isOn = !toggle.isOn;
			}
		}
	}
}

namespace Rewired.UI.ControlMapper
{
	// The remapping screen: blank, its popup window never opens.
	public class ControlMapper : MonoBehaviour
	{
		public event Action PopupWindowOpenedEvent;
		public event Action PopupWindowClosedEvent;

		public void Open()
		{
		}
	}
}

namespace Rewired.Platforms.Custom
{
	// The client's custom controller mapping: its universal action ids are the client's Rewired action ids.
	public static class KQXMapping
	{
		public static class UniversalAction
		{
			public const int Cancel = 8;
		}
	}
}
