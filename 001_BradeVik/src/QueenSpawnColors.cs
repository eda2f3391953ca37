/// <summary>
/// Blue is 0, Gold 1 and CycleStart 2, while CycleEnd is set to 12.
/// </summary>
public enum QueenSpawnColors
{
    Blue,
    Gold,
    CycleStart,
    CycleEnd = 12
}
