/// <summary>
/// Two shield color values: Blue is 0 and Red is 1.
/// </summary>
public enum ShieldColors
{
    Blue,
    Red
}
