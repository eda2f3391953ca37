/// <summary>
/// Pairs an amplitude with a speed as two public float fields.
/// </summary>
internal struct TallyFloat
{
    public float amplitude;
    public float speed;
}
