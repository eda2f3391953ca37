/*
 * Each class is a snapshot filled in its constructor. ServerInfo takes SplunkLogger's region and
 * the host's machine name, AppInfo the log name and the platform's version, ErrorInfo an optional
 * exception, and the event classes the Game they are given. PlayerInfo is the shared building
 * block: it is made either from a live entity, with position, AI flag and the player looked up by
 * actor number and input ID, or from a PlayerMatchStats record. DeathEvent and GateEvent have no
 * constructor, so whoever creates them fills them field by field.
 */
using GameLogic.Math;
using GameLogic.Stats;
using GameLogic.Utility;

namespace GameLogic.Services
{
    /// <summary>
    /// The parts of a Splunk log message that SplunkLogger builds and its formatter writes out,
    /// field by field.
    /// </summary>
    class ServerInfo
    {
        public string region;
        public string host;

        public ServerInfo()
        {
            region = SplunkLogger.AWSRegion;
            // The machine name of the host running the process, read for each new instance.
            host = System.Environment.MachineName;
        }
    }

    /// <summary>
    /// Empty unless the event carries an exception.
    /// </summary>
    class ErrorInfo
    {
        public string type;
        public string message;
        public string stackTrace;

        public ErrorInfo(LogEvent.Type e, System.Exception exception)
        {
            // With no exception, all three fields stay null.
            if (exception != null)
            {
                type = exception.GetType().FullName;
                message = exception.Message;
                stackTrace = exception.StackTrace;
            }
        }
    }

    class AppInfo
    {
        public string name;
        public string version;

        public AppInfo(LogEvent.Type e, Game game)
        {
            name = SplunkLogger.LogName;
            version = Version.GetVersion(game.platform);
        }
    }

    /// <summary>
    /// A player as an event names it: from its entity, where it stands, or from its match stats.
    /// </summary>
    public class PlayerInfo
    {
        public string playerId;
        public string nickname;
        public string team;
        public string type;
        public bool ai;
        public Vector2 position;
        public PlayerMatchStats stats;

        public PlayerInfo(Game game, Entity entity)
        {
            Player player = game.gameState.GetPlayer(entity.actorNr, entity.inputID);
            // If no player matches, playerId and nickname stay null, but team, type, ai and
            // position are still set.
            if (player != null)
            {
                playerId = player.playerId;
                nickname = player.nickname;
            }
            // Enums are stored by name as strings, so the log holds readable values.
            team = entity.teamColor.ToString();
            type = entity.entityType.ToString();
            ai = entity.isAIControlled;
            position = entity.pos;
        }

        /// <summary>
        /// This form leaves position at (0, 0) and ai false, and keeps the stats object itself.
        /// </summary>
        public PlayerInfo(Game game, PlayerMatchStats pms)
        {
            playerId = pms.playerId;
            nickname = pms.nickname;
            team = pms.team.ToString();
            type = pms.entityType.ToString();
            stats = pms;
        }
    }

    /// <summary>
    /// The players that have an entity when the game starts.
    /// </summary>
    class GameStartEvent
    {
        public string level;
        public PlayerInfo[] players;

        public GameStartEvent(Game game)
        {
            level = game.gameState.level.name;
            var list = new System.Collections.Generic.List<PlayerInfo>();
            // Players without an entity are skipped, so the players array can be shorter than
            // playerCount.
            for (int i = 0; i < game.gameState.playerCount; i++)
            {
                Player player = game.gameState.players[i];
                Entity entity = game.gameState.GetEntityByActorNr(player.actorNr, player.inputID);
                if (entity != null)
                {
                    list.Add(new PlayerInfo(game, entity));
                }
            }
            players = list.ToArray();
        }
    }

    class GameEndEvent
    {
        public string winner;
        public string winCondition;
        public int redBerries;
        public int blueBerries;
        public int redQueenKills;
        public int blueQueenKills;

        public GameEndEvent(Game game)
        {
            winner = game.gameState.matchState.endGameState.team.ToString();
            winCondition = game.gameState.matchState.endGameState.winCondition.ToString();
            // Red here is the side the custom match lobby shows as gold.
            redBerries = game.gameState.redTeam.berryCount;
            blueBerries = game.gameState.blueTeam.berryCount;
            redQueenKills = game.gameState.redTeam.queenKills;
            blueQueenKills = game.gameState.blueTeam.queenKills;
        }
    }

    class DeathEvent
    {
        public PlayerInfo victim;
        public PlayerInfo attacker;
    }

    class GateEvent
    {
        public int id;
    }

    /// <summary>
    /// A gate that changed team, and the player that made it change when there is one.
    /// </summary>
    class GateBlessedEvent
    {
        public int id;
        public string team;
        public PlayerInfo player;

        public GateBlessedEvent(Game game, Entity gate, Entity entity)
        {
            id = (int)gate.id;
            team = gate.teamColor.ToString();
            // A null entity leaves player null, while id and team are still set.
            if (entity != null)
            {
                player = new PlayerInfo(game, entity);
            }
        }
    }
}
