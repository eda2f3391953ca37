namespace BradeVik.KillerQueenX
{
    /// <summary>
    /// Sign-in state of the platform client. Unauthed is the state before any attempt, the only one
    /// in which GameManager starts a login; a failed or lost login ends in NotAuthed.
    /// </summary>
    public enum AuthStatus
    {
        Unauthed,
        WaitingForAuth,
        Authed,
        NotAuthed
    }

    public delegate void AuthenticationUpdateHandler(AuthStatus status);
}
