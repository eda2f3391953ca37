/*
 * Defines the header names, error codes and request and response shapes for authenticating a
 * client with the web service.
 */
namespace GameLogic.WebService.Model;

public abstract class Auth
{
    public static string appIdHeader = "kqb-app-id";
    public static string gameSparksAuthTokenHeader = "kqb-gamesparks-auth-token";
    public static string gameSparksPlayerIdHeader = "kqb-gamesparks-player-id";
    public static string versionHeader = "kqb-version";

    public static string InvalidClientVersionError = "INVALID_APP_VERSION";
    public static string OutsideTimeWindowError = "OUTSIDE_TIMEWINDOW_ERROR";

    public class Request
    {
        public int appId;
        public string ticket;
    }

    public class Response
    {
        /// <summary>
        /// The status values are pinned to 0 and 1, which keeps them stable if the status is
        /// exchanged as a number.
        /// </summary>
        public enum Status
        {
            SUCCESS = 0,
            FAILURE = 1
        }

        public Status status;
        public string result;
        public string userId;
        public string authToken;
        public bool ownsGame;
    }
}
