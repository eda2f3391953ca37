/*
 * Runs computer-controlled players. It hands out their players and input IDs, spawns a queen or
 * runner entity for each one with an agent, and once per tick turns each agent's integer action
 * into an input command that is delivered to the game together with the rest of that tick's
 * commands. Update walks the player list. TickAIPlayer loads the shared entity, dT and command
 * fields, asks the agent for an action, and IntegerToInputCommand decodes it into the command.
 * Initialize builds the heuristic and both navigation graphs; the constructor does not call it.
 * Heuristics and NumberEntity supply scores and position-tagged values for agents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameLogic.Math;
using GameLogic.ServerCommands;
using GameLogic.Utility;

namespace GameLogic.AI
{
    public class AIManager
    {
        /// <summary>
        /// Caps how many names GetAINames keeps. The nickname is aiNames[inputID], so every input
        /// ID must stay below the kept name count or CreateAIPlayer indexes past the list.
        /// </summary>
        internal const int MaxAIPlayers = 8;
        /// <summary>
        /// Number of live AI players. It is also the next fresh input ID when no freed ID is
        /// waiting, so IDs are handed out as 0, 1, 2 and so on.
        /// </summary>
        internal int aiPlayerCount;
        internal System.Random random;

        // Temporaries that shouldn't really be here... maybe
        internal InputCommand command;
        /// <summary>
        /// TickAIPlayer assigns entity, dT and command before the agent runs. CreateInputCommand
        /// and IntegerToInputCommand read these fields instead of taking parameters.
        /// </summary>
        internal Entity entity;
        public float dT;

        /// <summary>
        /// Reused packing buffer, cleared before every send.
        /// </summary>
        private List<ServerCommand> serverCommands = new List<ServerCommand>();
        /// <summary>
        /// Commands collected during one Update and sent as a single batch at its end.
        /// </summary>
        private List<InputCommand> inputCommands = new List<InputCommand>(1);

        /// <summary>
        /// Null when the configured heuristic name is not recognised by
        /// GetDistanceHeuristicFunction.
        /// </summary>
        internal HeuristicFunction heuristic;

        /// <summary>
        /// Shuffled subset of the configured names, picked once in the constructor.
        /// </summary>
        private List<string> aiNames;

        // Navigation graphs
        public NavigationalGraph runGraph;
        public NavigationalGraph flyGraph;

        /// <summary>
        /// Agents keyed by entity inputID; TickAIPlayer expects an entry for every AI entity it
        /// ticks.
        /// </summary>
        public Dictionary<int, AgentInterface> aiAgents;

        /// <summary>
        /// Per-team maps keyed by inputID. CreateAIEntity seeds them, RemoveAIEntity drops the
        /// entries and Reset empties them.
        /// </summary>
        public Dictionary<Team.Color, Dictionary<int, NumberEntity>> targetLocations;
        public Dictionary<Team.Color, Dictionary<int, NumberEntity>> prevLocations;

        public Vector2 debugFollowPosition;

        /// <summary>
        /// Released input IDs, reused last-in-first-out by GetNextInputID.
        /// </summary>
        private List<int> freeInputIds;
        private Memory memory;

        internal AIManager()
        {
            aiPlayerCount = 0;
            random = new System.Random();

            aiAgents = new Dictionary<int, AgentInterface>();
            // Both team maps are created here so later code can index by Blue or Red without
            // checking for a missing key.
            targetLocations = new Dictionary<Team.Color, Dictionary<int, NumberEntity>>();
            targetLocations[Team.Color.Blue] = new Dictionary<int, NumberEntity>();
            targetLocations[Team.Color.Red] = new Dictionary<int, NumberEntity>();
            prevLocations = new Dictionary<Team.Color, Dictionary<int, NumberEntity>>();
            prevLocations[Team.Color.Blue] = new Dictionary<int, NumberEntity>();
            prevLocations[Team.Color.Red] = new Dictionary<int, NumberEntity>();

            // Reads the static game configuration, so that configuration must be loaded before an
            // AIManager is constructed.
            aiNames = GetAINames();

            freeInputIds = new List<int>();
            memory = new Memory();
        }

        /// <summary>
        /// Registers a ready AI player under the server actor. Its inputID also selects its name:
        /// the first AI player gets ID 0 and aiNames[0].
        /// </summary>
        internal Player CreateAIPlayer(Game game, Team.Color teamColor)
        {
            int inputID = GetNextInputID();
            Player player = game.gameState.AddPlayer(Game.ServerActorNr, inputID, teamColor, true, true);
            player.aiControlled = true;
            player.ready = true;
            player.nickname = aiNames[inputID];
            player.playerId = player.nickname;
            aiPlayerCount += 1;
            return player;
        }

        /// <summary>
        /// Only lowers the count and returns the input ID to the pool. Agent and location entries
        /// are dropped separately by RemoveAIEntity.
        /// </summary>
        internal void RemoveAIPlayer(Game game, Player player)
        {
            game.platform.Assert(player.aiControlled, null);
            aiPlayerCount -= 1;
            // Example: IDs 0, 1 and 2 are in use and 1 is removed. The count becomes 2 and 1 is
            // pushed, so the next CreateAIPlayer pops 1 rather than taking a fresh ID.
            FreeInputID(player.inputID);
        }

        internal void RemoveAIEntity(Entity entity)
        {
            Game.staticPlatform.Assert(entity.isAIControlled, null);
            // Entries are removed from both teams' maps whatever the entity's team, because the
            // key is only the inputID.
            aiAgents.Remove(entity.inputID);
            targetLocations[Team.Color.Blue].Remove(entity.inputID);
            targetLocations[Team.Color.Red].Remove(entity.inputID);
            prevLocations[Team.Color.Blue].Remove(entity.inputID);
            prevLocations[Team.Color.Red].Remove(entity.inputID);
        }

        internal void Initialize(Game game)
        {
            //get distance heuristic
            heuristic = Heuristics.GetDistanceHeuristicFunction(Game.gameConfiguration.ai.algorithmParam.heuristicName);

            //get navigation graphs
            runGraph = new NavigationalGraph(game, memory);
            // Both graphs are built over the same Memory instance.
            runGraph.InitializeRunnerGraph(game);
            flyGraph = new NavigationalGraph(game, memory);
            flyGraph.InitializeFlyingGraph(game);
        }

        /// <summary>
        /// Clears agents and location maps but leaves aiPlayerCount and the free ID list alone, so
        /// input ID allocation carries over.
        /// </summary>
        internal void Reset()
        {
            aiAgents.Clear();
            targetLocations[Team.Color.Blue].Clear();
            targetLocations[Team.Color.Red].Clear();
            prevLocations[Team.Color.Blue].Clear();
            prevLocations[Team.Color.Red].Clear();
        }

        internal Entity CreateAIEntity(Game game, Team.Color teamColor)
        {
            Player player = CreateAIPlayer(game, teamColor);
            return CreateAIEntity(game, player);
        }

        /// <summary>
        /// A queen player gets a queen entity and any other player a runner. The entity is then
        /// marked AI-controlled and given location entries and an agent.
        /// </summary>
        internal Entity CreateAIEntity(Game game, Player player)
        {
            Entity entity = null;
            if (player.IsQueen)
            {
                entity = game.AddQueenEntity(player.actorNr, player.inputID, player.team);
            }
            else
            {
                entity = game.AddRunnerEntity(player.actorNr, player.inputID, player.team);
            }
            entity.isAIControlled = true;

            // Seeds both location maps with the entity itself and value 0, so agents can read
            // these entries straight away.
            prevLocations[entity.teamColor][entity.inputID] = new NumberEntity(entity, 0);
            targetLocations[entity.teamColor][entity.inputID] = new NumberEntity(entity, 0);

            // Only the "heuristic" algorithm name creates an agent; with any other name the entity
            // has no agent for TickAIPlayer to look up.
            switch (Game.gameConfiguration.ai.algorithmParam.algorithmName.ToLower())
            {
                case "heuristic":
                    aiAgents[entity.inputID] = new HeuristicAgent.Agent(game, entity, this);
                    break;
            }

            return entity;
        }

        internal void Update(Game game, float dT)
        {
            inputCommands.Clear();
            for (int i = 0; i < game.gameState.playerCount; ++i)
            {
                Player player = game.gameState.players[i];
                if (player.aiControlled)
                {
                    // Players whose entity lookup returns null are skipped for this tick.
                    Entity entity = game.gameState.GetEntityByActorNr(player.actorNr, player.inputID);
                    if (entity != null)
                    {
                        TickAIPlayer(game, dT, entity);
                    }
                }
            }
            // Sends once per Update, even when no AI entity was ticked.
            SendInputCommands(game);
        }

        private void TickAIPlayer(Game game, float dT, Entity entity)
        {
            if (entity != null)
            {
                this.entity = entity;
                this.dT = dT;
                // Has to follow the two assignments above, because CreateInputCommand reads
                // this.entity and this.dT.
                this.command = CreateInputCommand(game);

                // The cast needs a HeuristicAgent.Agent, the only agent type CreateAIEntity
                // creates.
                HeuristicAgent.Agent agent = (HeuristicAgent.Agent)aiAgents[entity.inputID];
                var action = agent.GetAction(game, entity, this);

                ProcessInput(game, action);
            }
        }

        /// <summary>
        /// Pops the most recently freed ID; with none free it uses aiPlayerCount as a fresh ID.
        /// </summary>
        private int GetNextInputID()
        {
            int nextInputID;
            int count = freeInputIds.Count;
            if (count > 0)
            {
                nextInputID = freeInputIds[count - 1];
                freeInputIds.RemoveAt(count - 1);
            }
            else
            {
                nextInputID = aiPlayerCount;
            }

            return nextInputID;
        }

        private void FreeInputID(int inputID)
        {
            freeInputIds.Add(inputID);
        }

        /// <summary>
        /// Builds a fresh command stamped from the server actor's tick. For example, simTick 100
        /// gives serverSimTick 100 and clientSimTick 101.
        /// </summary>
        private InputCommand CreateInputCommand(Game game)
        {
            InputCommand inputCommand = new InputCommand();
            Actor actor = game.GetServerActor();

            inputCommand.deltaTime = dT;
            inputCommand.serverSimTick = actor.simTick;
            inputCommand.clientSimTick = actor.simTick + 1;
            inputCommand.inputID = entity.inputID;

            return inputCommand;
        }

        /// <summary>
        /// Decodes into the shared command and queues it. CreateInputCommand makes a new object for
        /// each entity, so every queued entry is distinct.
        /// </summary>
        internal void ProcessInput(Game game, int action)
        {
            IntegerToInputCommand(action);
            inputCommands.Add(command);
        }

        private List<string> GetAINames()
        {
            var rnd = new Random();
            var allNames = Game.gameConfiguration.aiPlayerNames.names;
            // Ordering by random keys shuffles the names; Take keeps at most 8, or fewer if fewer
            // are configured.
            var aiNames = allNames.OrderBy(ran => rnd.Next()).Take(MaxAIPlayers).ToList();
            return aiNames;
        }

        private void SendInputCommands(Game game)
        {
            serverCommands.Clear();
            // Packs the batch into serverCommands and delivers it as commands for actor 0; the
            // input list is cleared afterwards for the next tick.
            game.ReceiveCommandsForActor(ServerCommandSerializer.PackInputCommands(inputCommands, serverCommands), 0);
            inputCommands.Clear();
        }

        /// <summary>
        /// Marks an action useless in three cases: a horizontal or vertical move that shifted the
        /// entity by 0.1 or less, a horizontal reversal of the previous action (previous 1 = right,
        /// now 2 = left), or an action that decodes to no direction at all. Because an airborne
        /// decode adds y = -1, an airborne action with a horizontal component but little motion
        /// still counts as idle.
        /// </summary>
        internal bool IsUselessAction(int actionIdx, bool isGrounded, int prevActionIdx, Vector2 before, Vector2 after)
        {
            Vector2 direction = IntegerToDirection(actionIdx, isGrounded);
            //Idle 
            if (direction.x != 0 && (before - after).magnitude <= 0.1)
            {
                return true;
            }
            if (direction.y != 0 && (before - after).magnitude <= 0.1)
            {
                return true;
            }

            // Decoded as airborne, but only its x component is used, so the grounded flag does not
            // matter here.
            Vector2 prevDirection = IntegerToDirection(prevActionIdx, false);
            //Oscillating
            if (prevDirection.x != 0 && (prevDirection.x == -direction.x))
            {
                return true;
            }

            //Doing nothing 
            if (direction.x == 0 && direction.y == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A dive always gives 9. With y = 0: right gives 1 (7 with attack), left gives 2 (8 with
        /// attack), and no x gives 3 with attack or 0 without. With y &gt; 0: right gives 4 or 10,
        /// left gives 5 or 11, and straight up gives 3. Any other downward vector gives 0.
        /// </summary>
        internal int DirectionToInteger(Vector2 direction, bool attack, bool dive)
        {
            if (dive)
            {
                return 9;
            }
           
            if (direction.y == 0)
            {
                if (direction.x > 0)
                {
                    if (attack)
                    {
                        return 7;
                    }
                    return 1;
                }
                else if (direction.x < 0)
                {
                    if (attack)
                    {
                        return 8;
                    }
                    return 2;
                }
                else
                {
                    if (attack)
                    {
                        return 3;
                    }
                }
            }
            else if (direction.y > 0)
            {
                if (direction.x > 0)
                {
                    if (attack)
                    {
                        return 10;
                    }
                    return 4;
                }
                else if (direction.x < 0)
                {
                    if (attack)
                    {
                        return 11;
                    }
                    return 5;
                }
                return 3;
            }

            return 0;
        }

        /// <summary>
        /// Decodes an action into unit axes. When airborne and nothing set y, y becomes -1: action
        /// 1 airborne gives (1,-1), while action 6 grounded gives (0,0). Actions 10 and 11 have no
        /// case, so they decode like 0.
        /// </summary>
        internal Vector2 IntegerToDirection(int actionIndex, bool isGrounded)
        {
            Vector2 direction = new Vector2();
            switch (actionIndex)
            {
                // Move Right
                case 1:
                    direction.x = 1f;
                    break;

                // Move Left
                case 2:
                    direction.x = -1f;
                    break;

                // Grounded Jump
                case 3:
                    direction.y = 1;
                    break;

                // Move right and a
                case 4:
                    direction.x = 1;
                    direction.y = 1;
                    break;

                // Move left and a
                case 5:
                    direction.x = -1;
                    direction.y = 1;
                    break;

                // Attack 
                case 6:
                    break;

                // Attack right
                case 7:
                    direction.x = 1;
                    break;

                // Attack left
                case 8:
                    direction.x = -1;
                    break;

                // Down
                case 9:
                    if (!isGrounded)
                    {
                        direction.y = -1;
                    }

                    break;
            }

            // Gravity default: an airborne action with no vertical component is treated as moving
            // down.
            if (direction.y == 0 && !isGrounded)
            {
                direction.y = -1;
            }

            return direction;
        }

        internal Vector2 GetNearestMapTile(Vector2 pos)
        {
            return new Vector2();
        }

        internal double GetSurroundingValue(Vector2 pos)
        {
            return 0;
        }

        /// <summary>
        /// Clears every button and axis, then sets the buttons for the action. 10 and 11 combine
        /// jump, a direction and secondaryAction. Numbers with no case, including 0, leave the
        /// command fully cleared.
        /// </summary>
        private void IntegerToInputCommand(int actionIndex)
        {
            // Fill input command with all zeroes, since we don't want to reuse old garbage
            command.right = false;
            command.left = false;
            command.action = false;
            command.secondaryAction = false;
            command.down = false;
            // No case sets the analog axes, so AI commands only ever use the digital buttons.
            command.leftAnalogX = 0;
            command.leftAnalogY = 0;

            switch (actionIndex)
            {
                // Move Right
                case 1:
                    command.right = true;
                    break;

                // Move Left
                case 2:
                    command.left = true;
                    break;

                // Grounded Jump
                case 3:
                    command.action = true;
                    break;

                // Move right and a
                case 4:
                    command.action = true;
                    command.right = true;
                    break;

                // Move left and a
                case 5:
                    command.action = true;
                    command.left = true;
                    break;

                // Attack 
                case 6:
                    command.secondaryAction = true;
                    break;

                // Attack right
                case 7:
                    command.secondaryAction = true;
                    command.right = true;
                    break;

                // Attack left
                case 8:
                    command.secondaryAction = true;
                    command.left = true;
                    break;

                // Down
                case 9:
                    command.down = true;
                    break;

                // Move Right
                case 10:
                    command.action = true;
                    command.right = true;
                    command.secondaryAction = true;
                    break;

                // Move Left
                case 11:
                    command.action = true;
                    command.left = true;
                    command.secondaryAction = true;
                    break;
            }
        }

        public class Memory
        {
            public Memory()
            {
            }
        }
    }

    public static class Heuristics
    {
        /// <summary>
        /// Returns (maxDist - dist) / maxDist, where maxDist is the screen diagonal, so a nearer
        /// target scores higher. For a 16x9 screen maxDist is about 18.36, and dist 3 scores about
        /// 0.84. When dist exceeds half the screen height it is replaced by an edge distance; in
        /// the y branch, with height 9 and pos.y 2 (below 2.25), dist becomes 2.
        /// </summary>
        public static double EcludianDistanceHeuristic(AIManager manager, Game game, uint entityId, Vector2 targetPos)
        {
            Entity entity = game.gameState.GetEntityByEntityID(entityId);
            if (entity == null)
            {
                // A missing entity scores 0.
                return 0;
            }

            double maxDist = game.world.screenBounds.dim.magnitude;

            double dist = (entity.pos - targetPos).magnitude;
            //if the distance is greater than half the level
            if (dist > game.world.screenBounds.dim.y / 2)
            {
                //if they are the same distance in the x-axis traverse the shortest way
                if (System.Math.Abs(entity.pos.x - targetPos.x) < 0)
                {
                    if (entity.pos.x < game.world.screenBounds.dim.x / 4)
                    {
                        dist = entity.pos.x;
                    }
                    else
                    {
                        dist = game.world.screenBounds.dim.x - entity.pos.x;
                    }
                }
                else
                {
                    if (entity.pos.y < game.world.screenBounds.dim.y / 4)
                    {
                        dist = entity.pos.y;
                    }
                    else
                    {
                        dist = game.world.screenBounds.dim.y - entity.pos.y;
                    }
                }
            }
            return (maxDist - dist) / maxDist;
        }

        public static double GoalHeuristic(AIManager manager, Game game, uint entityId, GoalType goal)
        {
            Entity entity = game.gameState.GetEntityByEntityID(entityId);
            // Scores 1 for Transform when the entity is missing, is a warrior, or is warping.
            if (goal == GoalType.Transform && (!(entity != null && !entity.isWarrior) || entity.isWarp))
            {
                return 1;
            }
            if (goal == GoalType.MoveGate && entity != null && entity.isHoldingBerry)
            {
                return 1;
            }

            return 0;
        }

        public static HeuristicFunction GetDistanceHeuristicFunction(string heuristicName)
        {
            // The name is lower-cased before matching; unknown names yield null.
            switch (heuristicName.ToLower())
            {
                case "upgradesoldierheuristic":
                    return EcludianDistanceHeuristic;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Pairs a score with an entity or a point. valid is false only after Clear or for Empty, which
    /// is the all-default value.
    /// </summary>
    public struct NumberEntity
    {
        public double value;
        public Vector2 pos;
        public Entity entity;
        public bool valid;

        public NumberEntity(Entity e = null, double v = 0)
        {
            value = v;
            entity = e;
            // CalculatePosition gives the collider's horizontal centre at its minimum y. For
            // example, min (2,3) with width 1 gives (2.5,3); a null entity gives zero.
            pos = CalculatePosition(e);
            valid = true;
        }

        public NumberEntity(Vector2 pos)
        {
            entity = null;
            this.pos = pos;
            value = 0;
            valid = true;
        }

        public void SetEntity(Entity entity)
        {
            this.entity = entity;
            pos = CalculatePosition(entity);
            valid = true;
        }

        public void Clear()
        {
            value = 0;
            pos = Vector2.zero;
            entity = null;
            valid = false;
        }

        /// <summary>
        /// False whenever no entity is attached.
        /// </summary>
        public bool EqualToEntity(uint entityId)
        {
            return entity != null && entity.id == entityId;
        }

        public static NumberEntity Empty
        {
            get { return new NumberEntity(); }
        }

        private static Vector2 CalculatePosition(Entity entity)
        {
            Vector2 pos;
            if (entity == null)
            {
                pos = Vector2.zero;
            }
            else
            {
                pos = entity.colliderRect.min;
                pos.x += entity.colliderRect.width / 2;
            }
            return pos;
        }
    }
}
