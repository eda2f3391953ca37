/*
 * Logs the text it receives through the shared Logger and returns an empty string for every input.
 */
using GameLogic.Interfaces;
using BradeVik.KillerQueenX.Utility;

namespace BradeVik.KillerQueenX.Utility.Sanitizers
{
    public class SwitchStringSanitizer : IStringSanitizer
    {
        public string SanitizeString(string inText)
        {
            Logger.Log.Debug("SwitchStringSanitizer called for: " + inText);

            return "";
        }
    }
}
