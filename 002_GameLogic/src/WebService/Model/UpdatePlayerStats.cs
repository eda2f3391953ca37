/*
 * Request and response for posting each player's match results and receiving updated profiles.
 * PlayerStats carries one player's outcome, counts and seconds per role.
 */
using System.Collections.Generic;
using GameLogic.Stats;

namespace GameLogic.WebService.Model;

public abstract class UpdatePlayerStats
{
    public class PlayerStats
    {
        public string externalPlayerId;
        public int playerCount;
        public bool dropped;
        public bool winner;
        public int kills;
        public int deaths;
        public int berries;
        public float snailDistance;

        public float runnerSeconds;
        public float warriorSeconds;
        public float queenSeconds;
    }

    public class Request
    {
        public List<PlayerStats> players;
        public MatchType matchType;
    }

    public class Response
    {
        /// <summary>
        /// The status values are pinned to 0 and 1.
        /// </summary>
        public enum Status
        {
            SUCCESS = 0,
            FAILURE = 1
        }

        public Status status;
        public MatchType matchType;
        public List<Profile> profiles;
    }
}
