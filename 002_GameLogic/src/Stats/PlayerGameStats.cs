/*
 * Holds one player's statistics for one game, seeded from the Player at join time. The current and
 * total counters are incremented together, and only the totals are later folded into match stats
 * by Tracker.GenerateMatchStats. Fields without JsonProperty, such as pingCount, the time-per-type
 * values and killsPerWeaponMap, are left out of JSON under the opt-in rule.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using GameLogic.Math;

namespace GameLogic.Stats;

[JsonObject(MemberSerialization.OptIn)]
public class PlayerGameStats
{
    [JsonProperty] public string nickname;
    [JsonProperty] public int actorNr;
    [JsonProperty] public int inputID; // the unique input that this player used
    [JsonProperty] public string playerId;
    [JsonProperty] public Entity.EntityType entityType;
    [JsonProperty] public Entity.EntitySkin entitySkin;
    [JsonProperty] public uint ping;
    public uint pingCount; // number of times we've sampled this player's ping during the game
    [JsonProperty] public Team.Color team;
    [JsonProperty] public bool dropped;
    [JsonProperty] public int currentKillCount;
    [JsonProperty] public int currentQueenKillCount;
    [JsonProperty] public int currentBerryDeposits;
    [JsonProperty] public int currentBerryThrowIns;
    [JsonProperty] public int currentGlanceCount;
    [JsonProperty] public float currentSnailDistance;
    [JsonProperty] public Vector2 startingSnailPos;

    [JsonProperty] public int totalKillCount;
    [JsonProperty] public int totalQueenKillCount;
    [JsonProperty] public int totalBerryDeposits;
    [JsonProperty] public int totalBerryThrowIns;
    [JsonProperty] public int totalGlanceCount;
    [JsonProperty] public float totalSnailDistance;
    [JsonProperty] public int totalSnailDeaths;
    [JsonProperty] public int totalDeathCount;
    [JsonProperty] public int warriorAndQueenDeathCount;
    [JsonProperty] public int workerDeathCount;
    [JsonProperty] public int mostKillsPerLife;
    public float timeStartOfEntityType;
    public float timeSpentAsRunnerSeconds;
    public float timeSpentAsWarriorSeconds;
    public float timeSpentAsQueenSeconds;

    public Dictionary<Attack.Type, int> killsPerWeaponMap; // the kill count by weapons

    public PlayerGameStats(Player player, float serverTime)
    {
        this.actorNr = player.actorNr;
        this.inputID = player.inputID;
        this.playerId = player.playerId;
        this.team = player.team;
        this.nickname = player.nickname;
        this.entitySkin = player.entitySkin;
        this.entityType = player.type;
        // Starts the clock for the initial type; CalcAndResetTimeAsType measures from this point.
        this.timeStartOfEntityType = serverTime;
        this.killsPerWeaponMap = new Dictionary<Attack.Type, int>();
    }

    /// <summary>
    /// A startingSnailPos of Vector2.zero means no ride is open, so a ride that began exactly at
    /// the origin is never counted. Only horizontal travel counts: a start x of 3 and an end x of 5
    /// adds World.UnitsToPixels(2) to both distances. Clearing the start afterwards stops a second
    /// call from counting the same ride again.
    /// </summary>
    public void UpdateSnailDistance(Vector2 snailPos)
    {
        if (this.startingSnailPos != Vector2.zero)
        {
            float distance = World.UnitsToPixels(System.Math.Abs(snailPos.x - this.startingSnailPos.x));
            this.currentSnailDistance += distance;
            this.totalSnailDistance += distance;
            this.startingSnailPos = Vector2.zero;
        }
    }

    /// <summary>
    /// Adds the seconds since timeStartOfEntityType to the bucket for the current entityType, then
    /// restarts the clock. Types other than the three listed add nothing. A Warrior tracked from
    /// time 10 to time 25 gains 15 seconds. Call this before changing entityType, or the elapsed
    /// time is credited to the new type.
    /// </summary>
    public void CalcAndResetTimeAsType(float serverTime)
    {
        var secondsSpentAsType = serverTime - timeStartOfEntityType;
        switch (this.entityType)
        {
            case Entity.EntityType.Runner:
                this.timeSpentAsRunnerSeconds += secondsSpentAsType;
                break;
            case Entity.EntityType.Warrior:
                this.timeSpentAsWarriorSeconds += secondsSpentAsType;
                break;
            case Entity.EntityType.Queen:
                this.timeSpentAsQueenSeconds += secondsSpentAsType;
                break;
        }

        this.timeStartOfEntityType = serverTime;
    }
}
