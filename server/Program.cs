using System;
using System.Threading;
using GameLift;
using GameLogic;
using GameLogic.Base;
using GameLogic.Interfaces;
using GameLogic.Stats;
using GameLogic.Utility;
using Newtonsoft.Json;

namespace GameServerHost
{
	/// <summary>
	/// The game server as a program of its own: the real GameServer, configured as the client's
	/// GameManager.StartLocalServer configures it, on DotNetGamePlatform over the data copied beside
	/// the program. It listens on the address and port of its command line and runs until Ctrl+C or
	/// until its standard input closes, either of which queues the server's Shutdown event. Its error
	/// service is a stand-in that does nothing. Given the backend's address (--backend address:port),
	/// it plays matchmade games: GameLift's stand-in places them on it, its web service is the
	/// backend's, a match's result goes to its players' profiles there and the match is recorded
	/// into its store; it then ends with its game. Without it, its recording and stats services do
	/// nothing too.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// A local server has no error, recording or stats service, as in GameManager's stubs.
		/// </summary>
		class NoServices : IErrorReporter, ISpectateManager, IPlayerStatsUpdater
		{
			public void ReportError(Exception e) {}
			public void CheckToRecord(GameServer gameServer, int playerCount) {}
			public void UploadRecording(string recordingId, string recordingName, Tracker tracker) {}
			public void UpdateStats(GameServer gameServer, Tracker tracker) {}
			public void Stop() {}
		}

		class ConsoleLogger : ILogger
		{
			public void Debug(object msg) { Console.WriteLine("Server: " + msg); }
			public void Warning(object msg) { Console.Error.WriteLine("Server: " + msg); }
			public void Info(object msg) { Debug(msg); }
		}

		class JsonFormatter : ISplunkMessageFormatter
		{
			public string SerializeObject(object value) { return JsonConvert.SerializeObject(value); }
		}

		/// <summary>
		/// As the client does at boot, the game configuration is read and the match log set first:
		/// the GameServer's serializers build game states, which read the configuration.
		/// </summary>
		public static GameServer Create(string ipAddress, ushort port, ILogger logger, out GameServer.StartupConfig config, string backend = null)
		{
			var platform = new DotNetGamePlatform();
			Game.LoadGameConfiguration(platform);
			Game.splunkLogger = new SplunkLogger(logger, new JsonFormatter());
			platform.gameServer = new GameServer();
			var services = new NoServices();
			config = new GameServer.StartupConfig();
			config.platform = platform;
			config.logger = logger;
			config.spectateManager = services;
			config.playerStatsUpdater = services;
			config.errorReporter = services;
			config.ipAddress = ipAddress;
			config.startPort = port;
			config.endPort = port;
			config.matchType = MatchType.Online;
			if (backend != null)
			{
				platform.gameServer.webserviceUrl = "http://" + backend;
				config.gameLiftManager = new GameLiftManager(platform.gameServer.webserviceUrl, logger);
				config.timeoutPunishmentManager = new TimeoutPunishmentManager();
				// The backend's GameSparks is the dev environment's, at the backend's address.
				platform.backendServices = true;
				platform.gameServer.gamesparksEnv = GameSparksHelper.LoadConfig(platform, "dev", logger);
				platform.gameServer.gamesparksEnv.address = backend;
				config.playerStatsUpdater = new PlayerStatsUpdater(logger);
				config.spectateManager = new ServerSpectateManager(logger, platform.gameServer.webserviceUrl);
			}
			return platform.gameServer;
		}

		public static NetLib.ServerConfig ServerConfig()
		{
			NetLib.ServerConfig serverConfig = NetLib.Constants.GetServerConfig();
			serverConfig.netcodePrivateKey = NetLib.Constants.NetCodeInsecurePrivateKey;
			serverConfig.nextServerPrivateKey = NetLib.Constants.NextInsecureServerPrivateKey;
			serverConfig.nextServerPublicKey = NetLib.Constants.NextInsecureServerPublicKey;
			return serverConfig;
		}

		public static int Main(string[] args)
		{
			if (args.Length != 2 && (args.Length != 4 || args[2] != "--backend"))
			{
				Console.Error.WriteLine("usage: Server <address> <port> [--backend <address>:<port>]");
				return 2;
			}
			GameServer.StartupConfig config;
			var gameServer = Create(args[0], ushort.Parse(args[1]), new ConsoleLogger(), out config, args.Length == 4 ? args[3] : null);
			NetLib.Context.Initialize(config.logger);

			Console.CancelKeyPress += (sender, e) => {
				e.Cancel = true;
				gameServer.QueueEvent(GameServer.ServerEvent.Type.Shutdown);
			};
			var stdin = new Thread(() => {
				while (Console.In.ReadLine() != null) {}
				gameServer.QueueEvent(GameServer.ServerEvent.Type.Shutdown);
			});
			stdin.IsBackground = true;
			stdin.Start();

			gameServer.Start(config, ServerConfig());
			(config.gameLiftManager as GameLiftManager)?.Terminate();
			return 0;
		}
	}
}
