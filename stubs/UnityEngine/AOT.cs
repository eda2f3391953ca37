// Stand-in for the engine's AOT attribute (Mono/IL2CPP): it marks the static methods that native code
// calls back; on .NET it has no effect.
using System;

namespace AOT
{
	[AttributeUsage( AttributeTargets.Method )]
	public class MonoPInvokeCallbackAttribute : Attribute
	{
		public MonoPInvokeCallbackAttribute( Type type ) {}
	}
}
