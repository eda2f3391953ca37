/*
 * Holds one team's match state: scores, berry deposit ids, spawn locations and alert timing.
 * Fields marked GameStateSerializerField belong to the serialized game state. CopyTo copies them,
 * together with the spawn and deposit lists, into another instance. ResetForNewMatch runs
 * ResetForNewLevel, which clears deposits and spawns, and then clears matchPoints. The spawn and
 * deposit methods read the game state to choose where a queen or runner respawns or where a runner
 * leaves a deposit.
 */
using GameLogic.Interfaces;
using GameLogic.Math;
using GameLogic.Utility;
using GameLogic.Utility.Extensions;
using static GameLogic.Utility.GameStateSerializer;
using System;
using System.Collections.Generic;

namespace GameLogic
{
    [GameStateSerializerObject]
    public class Team : ICopyable<Team>
    {
        public static Color Red = Color.Red;
        public static Color Blue = Color.Blue;

        public static Color None = Color.None;
        /// <summary>
        /// Bit width used when serializing a Color, computed from the End marker.
        /// </summary>
        public static int BitsNeededForTeamColor = GameLogic.Utility.Extensions.Extensions.NumberOfBitsRequiredForEnumExcludingEnd((int)Color.End);

        /// <summary>
        /// Compares colors by their int value, for collections that take an
        /// IEqualityComparer&lt;Color&gt;.
        /// </summary>
        public struct ColorComparer : IEqualityComparer<Color>
        {
            public bool Equals(Color x, Color y)
            {
                return x == y;
            }

            public int GetHashCode(Color obj)
            {
                return ((int)obj).GetHashCode();
            }
        }

        public enum Color
        {
            None = 0,
            Red,
            Blue,
            Spectator,
            End,
        }

        [GameStateSerializerField]
        public Color color = Color.None;
        [GameStateSerializerField(deltaEncodingType = DeltaEncodingType.Normal)]
        public int berryCount = 0;
        [GameStateSerializerField(deltaEncodingType = DeltaEncodingType.Normal)]
        public int queenKills = 0;
        [GameStateSerializerField(deltaEncodingType = DeltaEncodingType.Normal)]
        public bool snailWin = false;
        [GameStateSerializerField]
        public bool blackTeam;
        [GameStateSerializerField]
        public uint lastBerryDepositEntityId;
        [GameStateSerializerField]
        public byte matchPoints = 0;// 1 is a win

        public List<SpawnLocation> queenSpawnLocations;
        public List<SpawnLocation> runnerSpawnLocations;

        public List<uint> berryDepositIDs;

        [GameStateSerializerField(deltaEncodingType = DeltaEncodingType.Normal)]
        public Vector2 basePos;
        [GameStateSerializerField(deltaEncodingType = DeltaEncodingType.Normal)]
        public float lastAlertTime;

        /// <summary>
        /// Scratch list reused by GetExitBerryDepsoit; it is empty between calls.
        /// </summary>
        List<Entity> exitSlots;

        public Team(Color color)
        {
            this.color = color;
            // Spawn lists are created only for a colored team; for None they stay null, so the
            // reset and spawn methods need a team that is not None.
            if (this.color != Color.None)
            {
                this.runnerSpawnLocations = new List<SpawnLocation>();
                this.queenSpawnLocations = new List<SpawnLocation>();
            }
            this.berryDepositIDs = new List<uint>();
            this.exitSlots = new List<Entity>();
        }

        public void ResetForNewMatch()
        {
            ResetForNewLevel();
            this.matchPoints = 0;
        }

        public void ResetForNewLevel()
        {
            ResetBerryDeposits();
            this.runnerSpawnLocations.Clear();
            this.queenSpawnLocations.Clear();
        }

        public void ResetBerryDeposits()
        {
            this.berryDepositIDs.Clear();
        }

        /// <summary>
        /// The spawn lists are shared by reference with the source. berryDepositIDs is copied item
        /// by item into the target's own list, and exitSlots is not copied.
        /// </summary>
        public void CopyTo(Team team)
        {
            team.color = this.color;
            team.blackTeam = this.blackTeam;
            team.berryCount = this.berryCount;
            team.queenKills = this.queenKills;
            team.snailWin = this.snailWin;
            team.matchPoints = this.matchPoints;
            team.lastBerryDepositEntityId = this.lastBerryDepositEntityId;
            team.queenSpawnLocations = this.queenSpawnLocations;
            team.runnerSpawnLocations = this.runnerSpawnLocations;
            team.berryDepositIDs.Clear();
            for (int i = 0; i < this.berryDepositIDs.Count; i++)
            {
                team.berryDepositIDs.Add(this.berryDepositIDs[i]);
            }
            team.lastAlertTime = this.lastAlertTime;
            team.basePos = this.basePos;
        }

        public override string ToString()
        {
            return this.color.ToString();
        }

        /// <summary>
        /// Adds a berry deposit corresponding to this team.  Should be called once for each deposit entity
        /// during the BuildLevel process.
        /// </summary>
        /// <param name="id"></param>
        public void AddBerryDepositID(uint id)
        {
            this.berryDepositIDs.Add(id);
        }

        /// <summary>
        /// Finds a berry deposit slot for a runner when all slots for the team are already full of berries.
        /// This is a last resort and will look in other depsoits / slots first.
        /// </summary>
        /// <param name="game"></param>
        /// <param name="depositEntered"></param>
        /// <returns></returns>
        public Entity GetExitBerryDepsoit(Game game, Entity depositEntered)
        {
            Entity exitDeposit = null;

            // Collect every open deposit of this team except the one that was entered, then pick
            // one of them at random.
            for (int i = 0; i < this.berryDepositIDs.Count; ++i)
            {
                if (depositEntered.id != this.berryDepositIDs[i]) 
                {
                    Entity searchDeposit = game.gameState.GetEntityByEntityID(this.berryDepositIDs[i]);
                    if (searchDeposit.isOpen)
                    {
                        this.exitSlots.Add(searchDeposit);
                    }
                }
            }

            if (this.exitSlots.Count > 0)
            {
                exitDeposit = this.exitSlots[game.random.Next(this.exitSlots.Count)];
            }
            else 
            {
                // No openings, just return the current deposit.
                exitDeposit = depositEntered;
            }

            // Cleared so the next call starts with an empty scratch list.
            this.exitSlots.Clear();

            return exitDeposit;
        }

        /// <summary>
        /// Returns the spawn whose order equals the number of queen deaths so far, e.g. the spawn
        /// with order 1 after one death, and asserts when none matches.
        /// </summary>
        public SpawnLocation CurrentQueenSpawn(int queenDeaths)
        {
            SpawnLocation queenSpawn = null;
            for (int i = 0; i < queenSpawnLocations.Count; i++)
            {
                SpawnLocation spawn = queenSpawnLocations[i];
                if (spawn.order == queenDeaths)
                {
                    queenSpawn = spawn;
                    break;
                }
            }
            Game.staticPlatform.Assert(queenSpawn != null, "Could not find a queen spawn for " + this.color + " with " + queenDeaths + " queen deaths and " + queenSpawnLocations.Count + " queen spawns");

            return queenSpawn;
        }

        public GameLogic.SpawnLocation NextRunnerSpawn(Game game, Entity entity)
        {
            GameLogic.SpawnLocation runnerSpawn = null;
            // In the tutorial each AI runner gets a fixed AI spawn from its own team's list.
            if (game.gameState.gameMode == GameState.GameMode.Tutorial && entity.isAIControlled)
            {
                // Gather spawns for ai
                List<GameLogic.SpawnLocation> aiSpawns = new List<GameLogic.SpawnLocation>();
                foreach (GameLogic.SpawnLocation spawn in game.gameState.teams[TeamExtensions.Index(entity.teamColor)].runnerSpawnLocations)
                {
                    if (spawn.ai)
                    {
                        aiSpawns.Add(spawn);
                    }
                }
                // get the index for the ai spawns
                int index = 0;
                // The index counts the non-queen AI teammates that come before this entity in the
                // players array. Example: with red players [human, AI runner, AI runner], the
                // second AI runner gets aiSpawns[1].
                for (int i = 0; i < game.gameState.playerCount; i++)
                {
                    GameLogic.Player player = game.gameState.players[i];
                    // found player
                    if (entity.inputID == player.inputID && entity.actorNr == player.actorNr)
                    {
                        runnerSpawn = aiSpawns[index];
                        break;
                    }
                    // skip player in ai count
                    else if (!player.IsQueen && player.team == entity.teamColor && player.aiControlled)
                    {
                        index++;
                    }
                }
            }
            else
            {
                // Otherwise take the first spawn that is free and not reserved for AI; when none
                // is free, reuse the first spawn even if it is in use or AI-only.
                for (int i = 0; i < runnerSpawnLocations.Count; ++i)
                {
                    GameLogic.SpawnLocation spawn = runnerSpawnLocations[i];
                    if (!spawn.InUse(game) && !spawn.ai)
                    {
                        runnerSpawn = runnerSpawnLocations[i];
                        break;
                    }
                }
                if (runnerSpawn == null)
                {
                    runnerSpawn = runnerSpawnLocations[0];
                }
            }
            runnerSpawn.respawnTime = entity.respawnTime; // restore current respawnTime

            return runnerSpawn;
        }
    }
}
