/// <summary>
/// Bit flags that combine, so Left plus Jump gives 1 | 4 = 5.
/// </summary>
public enum MovementCode
{
    None = 0,

    Left = (1 << 0),

    Right = (1 << 1),

    Jump = (1 << 2)
}
