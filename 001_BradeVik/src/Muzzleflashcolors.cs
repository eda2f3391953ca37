/// <summary>
/// Blue is 0, Gold 1 and BlackCycleStart 2, while BlackCycleEnd is set to 12.
/// </summary>
public enum MuzzleFlashColors
{
    Blue,
    Gold,
    BlackCycleStart,
    BlackCycleEnd = 12
}
