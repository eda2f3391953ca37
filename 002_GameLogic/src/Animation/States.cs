/*
 * Holds the integer ID for each named animation state. The IDs are loaded from a JSON resource
 * with one opt-in property per field, and the animators reach them through Game.animationStates to
 * compare and set states. After loading, DeserializeFromResource builds a private name-to-ID
 * dictionary by reflection so that StateNameToID can look states up by field name.
 */
using System.Collections.Generic;
using Newtonsoft;
using Newtonsoft.Json;
using System.Reflection;

using GameLogic.Interfaces;

namespace GameLogic.Animation
{
    // Note: These fields are alphabetically ordered to make matching with animation assets easier.
    // Do not rearrange for aesthetic/formatting reasons.
    [JsonObject(MemberSerialization.OptIn)]
    public class States
    {
        /// <summary>
        /// Each field is an opt-in JSON property holding one state's ID, and the animators compare
        /// Data.animationState against these values.
        /// </summary>
        [JsonProperty]
        public int alert;
        [JsonProperty]
        public int anger;
        [JsonProperty]
        public int attack;
        [JsonProperty]
        public int breaking;
        [JsonProperty]
        public int broken;
        [JsonProperty]
        public int burst;
        [JsonProperty]
        public int closed;
        [JsonProperty]
        public int confirmed;
        [JsonProperty]
        public int confused;
        [JsonProperty]
        public int dash;
        [JsonProperty]
        public int deposit;
        [JsonProperty]
        public int dive;
        [JsonProperty]
        public int eat;
        [JsonProperty]
        public int eatSpeed;
        [JsonProperty]
        public int empty;
        [JsonProperty]
        public int exitBerry;
        [JsonProperty]
        public int exitJump;
        [JsonProperty]
        public int fall;
        [JsonProperty]
        public int fallLong;
        [JsonProperty]
        public int fiveBerries;
        [JsonProperty]
        public int flap;
        [JsonProperty]
        public int flyDirectional;
        [JsonProperty]
        public int flyIdle;
        [JsonProperty]
        public int fourBerries;
        [JsonProperty]
        public int idle;
        [JsonProperty]
        public int initial;
        [JsonProperty]
        public int jump;
        [JsonProperty]
        public int land;
        [JsonProperty]
        public int large;
        [JsonProperty]
        public int look;
        [JsonProperty]
        public int love;
        [JsonProperty]
        public int move;
        [JsonProperty]
        public int none;
        [JsonProperty]
        public int oneBerry;
        [JsonProperty]
        public int offerBerry;
        [JsonProperty]
        public int opening;
        [JsonProperty]
        public int rideSnail;
        [JsonProperty]
        public int run;
        [JsonProperty]
        public int selected;
        [JsonProperty]
        public int sixBerries;
        [JsonProperty]
        public int small;
        [JsonProperty]
        public int spawning;
        [JsonProperty]
        public int spawnStart;
        [JsonProperty]
        public int spawnEnd;
        [JsonProperty]
        public int taunt;
        [JsonProperty]
        public int threeBerries;
        [JsonProperty]
        public int twoBerries;
        [JsonProperty]
        public int unselected;

        /// <summary>
        /// The map is not marked as a JsonProperty, so it is neither written nor read by JSON and
        /// must be rebuilt after each load.
        /// </summary>
        private Dictionary<string, int> nameToIDMap;

        /// <summary>
        /// Reflects over the public instance fields declared on this class, which are all the int
        /// state fields. Each field name is mapped to its current value, so it must run after the
        /// values are loaded. A new call replaces any earlier map.
        /// </summary>
        public void PopulateNameToIDMap()
        {
            nameToIDMap = new Dictionary<string, int>();
            var stateFields = this.GetType().GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);

            foreach (var stateField in stateFields)
            {
                // Field names are unique, so each name gets exactly one entry. Two fields holding
                // the same ID still get separate entries.
                nameToIDMap[stateField.Name] = (int)stateField.GetValue(this);
            }
        }

        /// <summary>
        /// The name must match a field name exactly, with the same case. An unknown name makes the
        /// Dictionary indexer throw KeyNotFoundException. Calling this before the map is built
        /// fails because the map is still null.
        /// </summary>
        public int StateNameToID(string stateName)
        {
            return nameToIDMap[stateName];
        }

        public static void Serialize(States states, string filePath)
        {
            Utility.JsonSerializer.Serialize(states, filePath);
        }

        /// <summary>
        /// This is the loading path that also fills the name lookup. A States object created any
        /// other way needs PopulateNameToIDMap before StateNameToID can be used.
        /// </summary>
        public static States DeserializeFromResource(IPlatform platform, string filePath)
        {
            var states = Utility.JsonSerializer.DeserializeFromResource<States>(platform, filePath);
            states.PopulateNameToIDMap();
            return states;
        }
    }
}
