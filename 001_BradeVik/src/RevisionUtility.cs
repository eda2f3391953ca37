/// <summary>
/// The build's revision is stored as a text resource of this name; the main menu shows it when
/// present.
/// </summary>
public static class RevisionUtility
{
    public static string versionFileName = "revision";
}
