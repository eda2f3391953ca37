using System;

// Added to a state or sub-state that needs to get serialized
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public class GameStateSerializerObject : Attribute
{
}
