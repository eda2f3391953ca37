using GameLogic.Utility;
using System;

// Added to all non-native sub state classes or structs
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
public class GameStateSerializerField : Attribute
{
    // Used to distinguish between multiple variables in the same class
    // Note: only used for private variables
    // 0 is default
    public int tag = 0;

    // Should this field be serialized over the network?
    public bool networkField = true;

    // Tells the serializer to treat this int as an enum within the probability bit packer
    // XOR with bitSize, enums should grab their size in bits from EnumMetacode
    // Mutually exclusive with bitSize
    public bool bitSizeEnum = false;

    // Size of the variable in bits, only applies to ints for now
    public int bitSize = 0;

    public GameStateSerializer.DeltaEncodingType deltaEncodingType = GameStateSerializer.DeltaEncodingType.Normal;

    public GameStateSerializerField()
    {
    }

    /// <summary>
    /// The mutual-exclusion check runs only here. Attribute fields set by name, for example
    /// [GameStateSerializerField(bitSize = 4, bitSizeEnum = true)], are assigned after the
    /// constructor runs and are not checked.
    /// </summary>
    public GameStateSerializerField(bool networkField, int tag = 0, bool bitSizeEnum = false, int bitSize = 0, 
        GameStateSerializer.DeltaEncodingType deltaEncodingType = GameStateSerializer.DeltaEncodingType.Normal)
    {
        // For example, bitSizeEnum = true with bitSize = 3 throws, while bitSizeEnum = true with
        // bitSize = 0 is accepted.
        if (bitSizeEnum && bitSize != 0)
        {
            throw new ArgumentException("bitSizeEnum and bitSize are mutually exclusive");
        }

        this.bitSizeEnum = bitSizeEnum;
        this.bitSize = bitSize;
        this.tag = tag;
        this.networkField = networkField;
        this.deltaEncodingType = deltaEncodingType;
    }

    //
    // Below are convenience constructors for specific usage cases
    //

    public GameStateSerializerField(int tag = 0)
    {
        // bitSize and deltaEncodingType keep their field initializers, 0 and Normal.
        bitSizeEnum = false;
        this.tag = tag;
        networkField = true;
    }

}
