/*
 * Holds the JSON-loaded description of one level and the static helpers that read the shared level
 * list in Game.gameConfiguration. The four lookups scan that list in order and return the first
 * level whose field matches, or null. GenerateMapPool uses game.random to build the array of level
 * ids for a match. The configuration chooses one of three strategies: a fixed demo table, a
 * weighted template, or a lottery that mixes fresh draws with repeats. Eligible levels are
 * filtered into a new list on each call, so removals during a draw never touch the configuration.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using GameLogic.Utility;


namespace GameLogic
{
    /// <summary>
    /// With OptIn serialization, Newtonsoft reads and writes only the fields marked [JsonProperty];
    /// any other field keeps its default after loading.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Level
    {
        public const int NumberOfMapsInPool = 5;
        /// <summary>
        /// Same value as the -1 sentinel that the lottery branch of GenerateMapPool puts in its
        /// draw list.
        /// </summary>
        public const int NewMapID = -1;
        public const int RandomID = 0;

        public const int TeamSelectionGalleryID = 8;
        public const int PostMatchID = 6;
        public const int MainMenuID = 9;
        public const int TutorialSelectionID = 995;
        public const int SpectateID = 996;
        public const int RoleSelectID = 997;
        public const int SkinSelectID = 998;
        public const int LoadingID = 999;
        public const int WaitingForConnectionsID = 1000;
        public const int CustomMatchLobbyID = 1001;
        public const int IntroLoad = 1002;

        public static Level GetLevelById(int levelId)
        {
            // Linear scan; if two entries share an id, the earlier one in the configuration wins.
            Level level = null;
            for (int i = 0; i < Game.gameConfiguration.levels.Count; ++i)
            {
                if (Game.gameConfiguration.levels[i].id == levelId)
                {
                    level = Game.gameConfiguration.levels[i];
                    break;
                }
            }
            return level;
        }

        public static Level GetLevelByAssetName(string name)
        {
            // The == comparison on strings is ordinal and case-sensitive, so a name that differs
            // only in case returns null; the same holds for the name and short-name lookups below.
            Level level = null;
            for (int i = 0; i < Game.gameConfiguration.levels.Count; ++i)
            {
                if (Game.gameConfiguration.levels[i].assetName == name)
                {
                    level = Game.gameConfiguration.levels[i];
                    break;
                }
            }
            return level;
        }

        public static Level GetLevelByName(string name)
        {
            Level level = null;
            for (int i = 0; i < Game.gameConfiguration.levels.Count; ++i)
            {
                if (Game.gameConfiguration.levels[i].name == name)
                {
                    level = Game.gameConfiguration.levels[i];
                    break;
                }
            }
            return level;
        }

        public static Level GetLevelByShortHand(string name)
        {
            Level level = null;
            for (int i = 0; i < Game.gameConfiguration.levels.Count; ++i)
            {
                if (Game.gameConfiguration.levels[i].shortName == name)
                {
                    level = Game.gameConfiguration.levels[i];
                    break;
                }
            }
            return level;
        }

        public static int[] GenerateMapPool(Game game)
        {
            List<int> mapPool = new List<int>();
            // We need to copy the levels in order to remove item without permanently changing GameConfiguraiton.levels
            List<Level> availableLevels = Game.gameConfiguration.levels.Where(l => l.playable && l.availableForPool).ToList();

            // Demo mode takes priority over templates. When beta is set and templates are off, no
            // branch runs and an empty array is returned.
            if (Game.gameConfiguration.gameParams.switchDemo)
            {
                // Each row repeats one id twice and another id three times, never the same id in
                // both groups; one of the 25 rows is picked uniformly.
                List<List<int>> preBuiltMaps = new List<List<int>>() 
                {
                    new List<int>() {2,2,4,4,4},
                    new List<int>() {2,2,7,7,7},
                    new List<int>() {2,2,11,11,11},
                    new List<int>() {2,2,15,15,15},
                    new List<int>() {2,2,14,14,14},

                    new List<int>() {4,4,2,2,2},
                    new List<int>() {4,4,7,7,7},
                    new List<int>() {4,4,11,11,11},
                    new List<int>() {4,4,15,15,15},
                    new List<int>() {4,4,14,14,14},

                    new List<int>() {7,7,2,2,2},
                    new List<int>() {7,7,4,4,4},
                    new List<int>() {7,7,11,11,11},
                    new List<int>() {7,7,15,15,15},
                    new List<int>() {7,7,14,14,14},

                    new List<int>() {11,11,2,2,2},
                    new List<int>() {11,11,4,4,4},
                    new List<int>() {11,11,7,7,7},
                    new List<int>() {11,11,15,15,15},
                    new List<int>() {11,11,14,14,14},

                    new List<int>() {15,15,2,2,2},
                    new List<int>() {15,15,4,4,4},
                    new List<int>() {15,15,7,7,7},
                    new List<int>() {15,15,11,11,11},
                    new List<int>() {15,15,14,14,14}
                };
                // The chosen row becomes the pool as it stands, so this branch ignores
                // availableLevels and the playable and pool flags.
                mapPool = preBuiltMaps.ElementAt(game.random.Next(preBuiltMaps.Count));
            }
            else if (Game.gameConfiguration.mapPoolParams.useMapTemplates)
            {
                Dictionary<int, int> templateIdToLevelMap = new Dictionary<int, int>();
                List<GameConfigurationSerializer.MapPoolTemplate> pickableTemplates = Game.gameConfiguration.mapPoolTemplates;
                // Weighted pick: draw in [0, weightSum) and walk the cumulative weights. Example:
                // weights 3 and 1 give a sum of 4; a draw of 0 to 2 stops at the first template,
                // and a draw of 3 stops at the second.
                int weightSum = 0;
                for (int i = 0; i < pickableTemplates.Count; i++)
                {
                    weightSum += pickableTemplates[i].weight;
                }

                int randomWeightIndex = game.random.Next(weightSum);
                int currentWeightIndex = 0;
                GameConfigurationSerializer.MapPoolTemplate pickedTemplate = pickableTemplates[0]; // Arbitrary pick
                for (int i = 0; i < pickableTemplates.Count; i++)
                {
                    pickedTemplate = pickableTemplates[i];
                    currentWeightIndex += pickedTemplate.weight;
                    if (randomWeightIndex < currentWeightIndex)
                    {
                        break;
                    }
                }

                // Template entries are slot labels, not level ids. Equal labels get the same
                // level, and each new label draws a random eligible level and removes it, so
                // different labels get different entries. Example: template [1,1,2,2,2] yields
                // [X,X,Y,Y,Y].
                for (int i = 0; i < pickedTemplate.template.Count; i++)
                {
                    int id = pickedTemplate.template[i];
                    int levelId = -1;
                    if (templateIdToLevelMap.ContainsKey(id))
                    {
                        levelId = templateIdToLevelMap[id];
                    }
                    else
                    {
                        int randomIndex = game.random.Next(availableLevels.Count);
                        levelId = availableLevels.ElementAt(randomIndex).id;
                        availableLevels.RemoveAt(randomIndex);
                        templateIdToLevelMap[id] = levelId;
                    }

                    mapPool.Add(levelId);
                }
            }
            else if (!Game.gameConfiguration.gameParams.switchDemo && !Game.gameConfiguration.gameParams.beta)
            {
                // Lottery: parsedMaps is the draw list. Each -1 is a ticket for a fresh level and
                // is never removed, so fresh draws stay possible for the whole loop.
                List<int> parsedMaps = new List<int>();
                // new levels is -1, loop will make sure to draw from maps later when it runs out;
                for (int i = 0; i < Game.gameConfiguration.mapPoolParams.newMapLotCount; ++i)
                {
                    parsedMaps.Add(-1);
                }
                // The pool size here is a fixed five draws.
                int poolCount = 5;
                while(poolCount > 0)
                {
                    int levelIndex = game.random.Next(parsedMaps.Count);
                    int nextLevelId = parsedMaps.ElementAt(levelIndex);
                    if (nextLevelId == -1)
                    {
                        // Fresh draw: pick a random eligible level, then add
                        // numberMapsPerSelection copies of its id as tickets so later draws can
                        // repeat it. Example: with newMapLotCount 2 and numberMapsPerSelection 3,
                        // [-1,-1] becomes [-1,-1,A,A,A], and the next draw repeats A with a chance
                        // of 3 in 5.
                        int levelCount = availableLevels.Count();
                        int availableLevelIndex = game.random.Next(levelCount);
                        nextLevelId = availableLevels.ElementAt(availableLevelIndex).id;
                        // add new levels to parsedMaps list so levels can be repeated if there aren't enough levels to fill the pool
                        for (int j = 0; j < Game.gameConfiguration.mapPoolParams.numberMapsPerSelection; ++j)
                        {
                            parsedMaps.Add(nextLevelId);
                        }
                        // add first new level result to mapPool and remove from availableLevels
                        if (availableLevels.Count > 1 && Game.gameConfiguration.mapPoolParams.removeMapFromMapPool)
                        {
                            // The last eligible level is never removed, so a later fresh draw
                            // always has a level to pick.
                            availableLevels.RemoveAt(availableLevelIndex);
                        }
                    }
                    if (poolCount > 0) // make sure we don't add subsequent copies of a new level to the map pool
                    {
                        mapPool.Add(nextLevelId);
                        poolCount--;
                    }
                }
            }
            // ToArray gives the caller its own array, so the demo table row is not shared with it.
            return mapPool.ToArray();
        }

        /// <summary>
        /// Key matched by GetLevelById and TutorialLevel.level; GenerateMapPool returns these ids.
        /// </summary>
        [JsonProperty]
        public int id;
        [JsonProperty]
        public string name;
        [JsonProperty]
        public string assetName;
        [JsonProperty]
        public string levelImageName;
        /// <summary>
        /// GenerateMapPool's template and lottery branches only use levels that have both playable
        /// and availableForPool set.
        /// </summary>
        [JsonProperty]
        public bool playable;
        [JsonProperty]
        public bool tiledLevel; // if this level was created with level editor
        [JsonProperty]
        public bool availableForPool;
        [JsonProperty]
        public string shortName;
        [JsonProperty]
        public int gateShaderIndex;
        [JsonProperty]
        public bool hiveOpensLeft;
    }
}
