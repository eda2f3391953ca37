/*
 * Describes one tutorial step loaded from JSON and how the steps chain together. The level
 * property resolves levelId against the configured levels and caches the result. The static
 * helpers read Game.gameConfiguration.tutorialLevels, whose list order sets the tutorial sequence.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

using GameLogic.Utility;
using GameLogic.ClientCommands;

namespace GameLogic
{
    [JsonObject(MemberSerialization.OptIn)]
    public class TutorialLevel
    {
        [JsonProperty]
        public int levelId;
        [JsonProperty]
        public string spawnAs;
        [JsonProperty]
        public string winConditionTitle;
        [JsonProperty]
        public List<GameState.WinCondition> winConditions;

        Level _level = null;
        public Level level
        {
            get
            {
                // A failed lookup leaves _level null, so it is retried on each access; a level
                // that is found stays cached for the life of this object.
                if (this._level == null)
                {
                    var levels = Game.gameConfiguration.levels;
                    for (int i = 0; i < levels.Count; ++i)
                    {
                        if (this.levelId == levels[i].id)
                        {
                            this._level = levels[i];
                            break;
                        }
                    }
                }

                return this._level;
            }
        }

        /// <summary>
        /// Returns the configured list itself, not a copy.
        /// </summary>
        public static List<TutorialLevel> TutorialLevels()
        {
            return Game.gameConfiguration.tutorialLevels;
        }

        public static TutorialLevel TutorialLevelWithLevelID(int levelId)
        {
            var tutLevels = TutorialLevels();
            // Returns the first entry with a matching levelId, or null.
            foreach (var tutLevel in tutLevels)
            {
                if (tutLevel.levelId == levelId)
                {
                    return tutLevel;
                }
            }
            return null;
        }

        /// <summary>
        /// Assumes the list has at least one entry.
        /// </summary>
        public static TutorialLevel FirstTutorialLevel()
        {
            var tutLevel = TutorialLevels()[0];
            return tutLevel;
        }

        public static TutorialLevel NextTutorialLevel(TutorialLevel currentTutorialLevel)
        {
            TutorialLevel nextTutorialLevel = null;
            var tutorialLevels = TutorialLevels();

            int currentTutorialIndex = -1;
            // The current entry is found by levelId, first match first; the result is null when
            // that entry is the last one or is not in the list.
            for(int i = 0; i < tutorialLevels.Count; ++i )
            {
                if (tutorialLevels[i].levelId == currentTutorialLevel.levelId)
                {
                    currentTutorialIndex = i;
                    break;
                }
            }

            if (currentTutorialIndex != -1 && currentTutorialIndex + 1 < tutorialLevels.Count())
            {
                currentTutorialIndex++;
                nextTutorialLevel = tutorialLevels[currentTutorialIndex];
            }

            return nextTutorialLevel;
        }
    }
}
