/*
 * Builds structured event records for a game and writes them as formatted strings through an
 * injected logger. Info, InfoTransformationEvent and Warn do this only when the game is a server.
 * Each wraps the event in a message with server, error, app, event and game sections, serializes
 * it with the formatter and passes the string to the logger. EventInfo chooses the data object by
 * event type, reading entities and game state at the moment of the call.
 */
using GameLogic;
using System;
using GameLogic.Interfaces;

using GameLogic.Services;

namespace GameLogic.Utility
{
   public class SplunkLogger
	{
		public static		string		AWSRegion;
		public const 		string		ConfigFileName = "log4net.config";
		public const string LogName = "Splunk";
		
		private GameLogic.Interfaces.ILogger logger;
		private ISplunkMessageFormatter formatter;
        public SplunkLogger(GameLogic.Interfaces.ILogger logger, ISplunkMessageFormatter formatter)
        {
            this.logger = logger; 
            this.formatter = formatter;
        }

		public void Debug(LogEvent.Type e){}
		public void Info(LogEvent.Type e, Game game, Entity entityA = null, Entity entityB = null, System.Exception exception = null)
		{
            // Info needs a non-null game; Warn below skips a null one.
            if(game.isServer)
            {
                SplunkLogMessage message = new SplunkLogMessage(e, game, entityA, entityB, exception);
                logger.Info(formatter.SerializeObject(message));
            }
		}

        public void InfoTransformationEvent(Game game, Entity entityA, Upgrade.Type upgrade)
        {
            if(game.isServer)
            {
                // For the Transformation type EventInfo creates a TransformationEvent, which is
                // what makes the cast valid. The upgrade is filled in afterwards because EventInfo
                // does not receive it.
                SplunkLogMessage message = new SplunkLogMessage(LogEvent.Type.Transformation, game, entityA, null, null);
                TransformationEvent data = (TransformationEvent)message.eventInfo.data;
                data.selectedUpgrade = upgrade.ToString();
                logger.Info(formatter.SerializeObject(message));
            }           
        }

		public void Warn(LogEvent.Type e, Game game, System.Exception exception, Entity entityA = null, Entity entityB = null)
		{
			if(game != null && game.isServer)
			{
                SplunkLogMessage message = new SplunkLogMessage(e, game, entityA, entityB, exception);
                logger.Warning(formatter.SerializeObject(message));
			}
		}
		
		public void Error(LogEvent.Type e){}
		public void Fatal(LogEvent.Type e){}
	}

    class SplunkLogMessage
    {
        public ServerInfo serverInfo;
        public ErrorInfo errorInfo;
        public AppInfo appInfo;
        public EventInfo eventInfo;
        public GameInfo gameInfo;


        public SplunkLogMessage(LogEvent.Type e, Game game, Entity entityA, Entity entityB, System.Exception exception)
        {
            serverInfo = new ServerInfo();
            errorInfo = new ErrorInfo(e, exception);
            appInfo = new AppInfo(e, game);
            eventInfo = new EventInfo(e, game, entityA, entityB);
            gameInfo = new GameInfo(e, game);
        }
    }

    class MatchInfo
    {
        public string id;
        public string level;
        public int playerCount;
        public int matchNumber;

        /// <summary>
        /// Copies the match id, level name, player count and total match count from game state when
        /// the message is built.
        /// </summary>
        public MatchInfo(Game game)
        {
            id = game.gameState.matchState.id;
            level = game.gameState.level.name;
            playerCount = game.gameState.playerCount;
            matchNumber = game.gameState.totalMatchCount;
        }
    }

    class GameInfo
    {
        public string type;
        public MatchInfo matchInfo;
        public string id;

        public int matchCountToWin;
        public int redWinCount;
        public int blueWinCount;

        public GameInfo(LogEvent.Type e, Game game)
        {
            matchInfo = new MatchInfo(game);
            id = game.gameState.id;

            // The win target comes from the mode's static limit, and the team counts are each
            // team's match points at logging time.
            matchCountToWin = MatchGameMode.MatchPointsLimit;
            redWinCount = game.gameState.redTeam.matchPoints;
            blueWinCount = game.gameState.blueTeam.matchPoints;

            type = game.gameState.matchType.ToString();
        }
    }


    class EventInfo
    {
        public string type;
        public float time;
        public object data;

        public EventInfo(LogEvent.Type e, Game game, Entity entityA, Entity entityB)
        {
            type = e.ToString();
            time = game.gameState.serverTime;
            // Event types without a case leave data null. Death always records the victim from
            // entityA and adds an attacker only when entityB is given. GateEmpty and
            // GateReplenished store only entityA's id, cast to int.
            switch(e)
            {
                case LogEvent.Type.GameStart:
                    data = new GameStartEvent(game);
                    break;
                case LogEvent.Type.GameStop:
                    data = new GameEndEvent(game);
                    break;
                case LogEvent.Type.MatchStop:
                    data = new MatchEndEvent(game);
                    break;
                case LogEvent.Type.Death:
                    {
                        DeathEvent de = new DeathEvent();
                        de.victim = new PlayerInfo(game, entityA);
                        if (entityB != null)
                        {
                            de.attacker = new PlayerInfo(game, entityB);
                        }
                        data = de;
                    }
                    break;
                case LogEvent.Type.Transformation:
                    data = new TransformationEvent(game, entityA);
                    break;
                case LogEvent.Type.GateEmpty:
                    GateEvent gteEvent = new GateEvent();
                    gteEvent.id = (int)entityA.id;
                    data = gteEvent;
                    break;
                case LogEvent.Type.GateReplenished:
                    GateEvent gtrEvent = new GateEvent();
                    gtrEvent.id = (int)entityA.id;
                    data = gtrEvent;
                    break;
                case LogEvent.Type.GateSwitchedTeam:
                    data = new GateBlessedEvent(game, entityA, entityB);
                    break;
            }
        }
    }

    /// <summary>
    /// The player is captured on construction, and the caller sets selectedUpgrade afterwards.
    /// </summary>
    public class TransformationEvent
    {
        public PlayerInfo player;
        public string selectedUpgrade;

        public TransformationEvent(Game game, Entity entity)
        {
            player = new PlayerInfo(game, entity);
        }
    }

    class MatchEndEvent
    {
        public string winner;
        public PlayerInfo[] players;
        public MatchEndEvent(Game game)
        {
            // The array is sized to the tracked match stats and filled in enumeration order, one
            // PlayerInfo per entry.
            players = new PlayerInfo[game.statTracker.playerMatchStats.Count];
            int index = 0;
            foreach(global::GameLogic.Stats.PlayerMatchStats pms in game.statTracker.playerMatchStats)
            {
                PlayerInfo player = new PlayerInfo(game, pms);
                players[index] = player;
                index++;
            }
        }
    }
}
