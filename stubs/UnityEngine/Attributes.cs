// Stand-in for the engine's script attributes: the inspector ones have no effect here; SerializeField
// marks a private field that Instantiate copies, RequireComponent makes AddComponent add the
// component it names first, and DefaultExecutionOrder orders a script's messages among the others'.
using System;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo( "Plugins" )]

namespace UnityEngine
{
	[AttributeUsage( AttributeTargets.Field )]
	public sealed class SerializeField : Attribute
	{
	}

	[AttributeUsage( AttributeTargets.Field )]
	public sealed class HideInInspector : Attribute
	{
	}

	[AttributeUsage( AttributeTargets.Field, Inherited = true, AllowMultiple = false )]
	public abstract class PropertyAttribute : Attribute
	{
	}

	public class TooltipAttribute : PropertyAttribute
	{
		public TooltipAttribute( string tooltip )
		{
		}
	}

	[AttributeUsage( AttributeTargets.Field, Inherited = true, AllowMultiple = true )]
	public class HeaderAttribute : PropertyAttribute
	{
		public HeaderAttribute( string header )
		{
		}
	}

	[AttributeUsage( AttributeTargets.Class, AllowMultiple = true )]
	public sealed class RequireComponent : Attribute
	{
		public Type m_Type0;

		public RequireComponent( Type requiredComponent )
		{
			m_Type0 = requiredComponent;
		}
	}

	[AttributeUsage( AttributeTargets.Class )]
	public sealed class ExecuteInEditMode : Attribute
	{
	}

	// The place of a script's messages among the others' in a frame: lower first, 0 without one.
	[AttributeUsage( AttributeTargets.Class )]
	public sealed class DefaultExecutionOrder : Attribute
	{
		public int order { get; }

		public DefaultExecutionOrder( int order )
		{
			this.order = order;
		}
	}
}
