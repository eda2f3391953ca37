/*
 * Supplies per-environment Vivox endpoint settings and queues, for each human actor, a client
 * command to join a team voice channel. The channel text is the team color name followed by the
 * game state id, so players on the same team in the same game share a channel.
 */
using System;
using System.Text;
using GameLogic.ClientCommands;

namespace GameLogic
{
	public static class VoiceUtility
	{
		public enum Env
		{
			Dev, Prod
		}


		/// <summary>
		/// Each lookup in this class returns null for an Env value other than Dev and Prod.
		/// </summary>
		public static Uri ServerUri(Env env)
		{
			Uri uri = null;

			switch( env )
			{
				case Env.Dev:
					uri = new Uri( "https://vdx5.www.vivox.com/api2" );
					break;

				case Env.Prod:
					uri = new Uri( "https://mt1p.www.vivox.com/api2" );
					break;
			}

			return uri;
		}

		public static string Domain(Env env)
		{
			string domain = null;

			switch( env )
			{
				case Env.Dev:
					domain = "vdx5.vivox.com";
					break;

				case Env.Prod:
					domain = "mt1p.vivox.com";
					break;
			}

			return domain;
		}

		public static string Issuer(Env env)
		{
			string issuer = null;

			switch( env )
			{
				case Env.Dev:
					issuer = "VIVOX_ISSUER_DEV_PLACEHOLDER";
					break;

				case Env.Prod:
					issuer = "VIVOX_ISSUER_PROD_PLACEHOLDER";
					break;
			}

			return issuer;
		}

		/// <summary>
		/// Visits every actor, including the server; the filtering happens in
		/// SendActorTeamVoiceConnect.
		/// </summary>
		internal static void SendAllActorsTeamVoiceConnect( Game game )
		{
			for( int iActor = 0; iActor < game.gameState.actorCount; ++iActor )
			{
				var actor = game.gameState.actors[iActor];
				SendActorTeamVoiceConnect( game, actor );
			}
		}

		/// <summary>
		/// Skips the server actor, the practice-without-AI and tutorial match types, and spectate
		/// playback. The team is that of the first player with this actor number, or Team.None if
		/// none is found.
		/// </summary>
		internal static void SendActorTeamVoiceConnect( Game game, Actor actor )
		{
			bool ignore = false;
			if( actor.actorNr == Game.ServerActorNr )
				ignore = true;
			if( game.gameState.matchType == MatchType.PracticeNoAI )
				ignore = true;
			if (game.gameState.matchType == MatchType.Tutorial)
				ignore = true;
			if( game.spectateRecorder.isPlaying )
				ignore = true;

			if( !ignore )
			{
				Team.Color actorTeam = Team.None;
				ClientCommand command;
				for( int iPlayer = 0; iPlayer < game.gameState.playerCount; ++iPlayer )
				{
					var	player = game.gameState.players[iPlayer];
					if( player.actorNr == actor.actorNr )
					{
						actorTeam = player.team;
						break;
					}
				}
				command = new ClientCommand( actor.actorNr, ClientCommand.Type.TeamChatConnect, Encoding.UTF8.GetBytes( actorTeam.ToString() + game.gameState.id ) );
				game.gameState.AddClientCommand( command );
			}
		}
	}
}
