using System;
using System.Collections.Generic;
using GameLogic;
using UnityEngine;

/// <summary>
/// A made-up finished match for trying out the post-match screen on its own: started in the
/// PostMatch scene, the game sends these stats to its local server as if a match had just ended.
/// </summary>
public class PostMatchMockData : ScriptableObject
{
    [Serializable]
    public class PlayerStats
    {
        public string nickname;
        public string playerId;
        public int actorNr;
        public int inputId;
        public Team.Color team;
        public Entity.EntityType type;
        public Entity.EntitySkin skin;
        public int kills;
        public int deaths;
        public int berries;
        public float snail;
        public bool dropped;
        public float rankedRanking;
        public short rankingAdjustment;
        public League.Type previousLeague;
        public League.Type currentLeague;
        public int rankedWins;
        public int rankedLoses;
        /// <summary>
        /// This player is the signed-in account, seen from whose client the screen shows.
        /// </summary>
        public bool makeAccountHolder;
    }

    public PlayerStats[] players = new PlayerStats[0];
    public int[] mapPool = new int[0];
    public List<Team.Color> gameWinners = new List<Team.Color>();
    public MatchType matchType;
}
