using System;
using Discord;
using GameLogic;

namespace BradeVik.KillerQueenX.Utility
{
    /// <summary>
    /// DiscordClient's link to the Discord client: its application, user and relationship
    /// managers, the player's rich presence, and friends asking to join the party. When Discord is
    /// not running it cannot start, discordInitialized stays false and the calls do nothing.
    /// </summary>
    public class DiscordUtility
    {
        /// <summary>
        /// A Discord friend asking to join this player's party; answered once, yes or no.
        /// </summary>
        public class AskToJoinRequest
        {
            public string userId;
            public string username;

            private ActivityManager activityManager;
            private long discordUserId;

            public AskToJoinRequest(ActivityManager activityManager, User user)
            {
                this.activityManager = activityManager;
                discordUserId = user.Id;
                userId = user.Id.ToString();
                username = user.Username;
            }

            public void Accept()
            {
                Reply(ActivityJoinRequestReply.Yes);
            }

            public void Decline()
            {
                Reply(ActivityJoinRequestReply.No);
            }

            private void Reply(ActivityJoinRequestReply reply)
            {
                activityManager.SendRequestReply(discordUserId, reply, (result) =>
                {
                    Logger.Log.Debug("Discord join request reply " + reply + ": " + result);
                });
            }
        }

        // The application's Discord client id.
        private const long ClientId = 0;

        public ApplicationManager applicationManager;
        public UserManager userManager;
        public RelationshipManager relationshipManager;
        public bool discordInitialized;
        public bool discordUserAvailable;

        private Discord.Discord discord;
        private ActivityManager activityManager;

        public DiscordUtility(CreateFlags createFlags)
        {
            try
            {
                discord = new Discord.Discord(ClientId, (UInt64)createFlags);
            }
            catch (ResultException e)
            {
                Logger.Log.Debug("Discord is not available: " + e.Message);
                return;
            }

            applicationManager = discord.GetApplicationManager();
            userManager = discord.GetUserManager();
            relationshipManager = discord.GetRelationshipManager();
            activityManager = discord.GetActivityManager();

            userManager.OnCurrentUserUpdate += () => { discordUserAvailable = true; };
            activityManager.OnActivityJoinRequest += (ref User user) =>
            {
                GameManager.GMInstance.partyManager.ReceivedAskToJoinRequest(new AskToJoinRequest(activityManager, user));
            };
            discordInitialized = true;
        }

        /// <summary>
        /// Runs Discord's pending callbacks; once a frame.
        /// </summary>
        public void Update()
        {
            if (discordInitialized)
            {
                discord.RunCallbacks();
            }
        }

        public void Dispose()
        {
            if (discordInitialized)
            {
                discordInitialized = false;
                discord.Dispose();
            }
        }

        /// <summary>
        /// Shows the player's status as their Discord activity.
        /// </summary>
        public void UpdateActivity(Profile.Status status, IPlatformClient platformClient)
        {
            Activity activity = new Activity();
            activity.State = status.ToString();
            SetActivity(activity);
        }

        /// <summary>
        /// Shows the match being played as the player's Discord activity.
        /// </summary>
        public void UpdateInGamePresence(GameState gameState)
        {
            Activity activity = new Activity();
            activity.State = gameState.gameMode.ToString();
            activity.Details = gameState.matchType.ToString();
            SetActivity(activity);
        }

        private void SetActivity(Activity activity)
        {
            if (discordInitialized)
            {
                activityManager.UpdateActivity(activity, (result) =>
                {
                    if (result != Result.Ok)
                    {
                        Logger.Log.Debug("Discord activity not updated: " + result);
                    }
                });
            }
        }
    }
}
