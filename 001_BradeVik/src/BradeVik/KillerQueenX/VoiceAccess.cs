/*
 * Whether voice chat can be used, as IPlatformClient.voiceAccess reports it.
 */
namespace BradeVik.KillerQueenX
{
    public enum VoiceAccess
    {
        NotAvailable,
        Available
    }
}
