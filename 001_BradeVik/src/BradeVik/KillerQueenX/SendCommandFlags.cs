namespace BradeVik.KillerQueenX
{
    /// <summary>
    /// How a command travels to the server. Reliable is the default (None); RemoteNetworkManager
    /// sends it on the reliable channel and everything else on the unreliable one.
    /// </summary>
    public enum SendCommandFlags
    {
        None = 0,
        Reliable = None,
        Unreliable = 1
    }
}
