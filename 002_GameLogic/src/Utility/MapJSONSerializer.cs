/*
 * Converts map data between a flat array of Entity records and JSON. Writing goes to a file path
 * and reading comes from a stream, with both handed to JsonSerializer. Each Entity is one record
 * holding every field the listed entity kinds use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using static GameLogic.Entity;
using static GameLogic.Team;
using GameLogic.Tutorial;

namespace GameLogic.Utility
{
    public static class MapJSONSerializer
    {
        public static void Serialize(Entity[] entities, string filePath)
        {
            JsonSerializer.Serialize(entities, filePath);
        }

        public static Entity[] Deserialize(Stream stream)
        {
            var mapEntities = JsonSerializer.DeserializeFromStream<Entity[]>(stream);
            return mapEntities; 
        }

        /// <summary>
        /// With OptIn, only members marked JsonProperty are written and read, so a new field left
        /// without the attribute silently drops out of saved maps.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class Entity
        {
            [JsonProperty] public int entityID;
            [JsonProperty] public byte tag; // for serializing out editor tags. has nothing to do with the game,
                                            // but I just want it serialized and deserialized
            [JsonProperty] public EntityType type;
            [JsonProperty] public Color team;
            [JsonProperty] public float positionX;
            [JsonProperty] public float positionY;
            [JsonProperty] public float colliderOffsetX;
            [JsonProperty] public float colliderOffsetY;
            [JsonProperty] public float dimX;
            [JsonProperty] public float dimY;
            [JsonProperty] public float radius;
            [JsonProperty] public bool hasFriction;
            [JsonProperty] public int entityReference;
            [JsonProperty] public WarpDirection warpDirection;
            [JsonProperty] public float rotationInRadians;
            [JsonProperty] public int order;
            [JsonProperty] public List<Upgrade.Type> upgrades;
            [JsonProperty] public bool ai;
            [JsonProperty] public AIObjective.Type aiObjective;

            /// <summary>
            /// The constructor sets upgrades to an empty list, so an Entity built in code can have
            /// upgrades added straight away without a null check.
            /// </summary>
            public Entity()
            {
                upgrades = new List<Upgrade.Type>();
            }
        }

        public enum EntityType
        {
            Collider,
            BerryStack,
            SpawnLocationQueen,
            SpawnLocationRunner,
            TransformGate,
            Snail,
            SnailGate,
            SnailRope,
            Warp,
            BombGate,
            RunnerReadyPlatform,
            QueenReadyPlatform,
            BerryDeposit,
            BerryDepositBase,
            StartGate,
            QueenWall,
            QueenDashAdjustZone,
            BaseAlert,
            Moon,
            /// <summary>
            /// Count is not a real kind: values start at zero, so it equals the 19 kinds above it.
            /// New kinds belong above it, and reordering members shifts the integer values of those
            /// after them.
            /// </summary>
            Count
        }
    }
}
