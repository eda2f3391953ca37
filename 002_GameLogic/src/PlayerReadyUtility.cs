/*
 * Tracks the ready flag on each player in game.gameState and decides when a group may proceed.
 * AllPlayersReady is true once every human, non-spectator player is ready, or once an optional
 * deadline set by UnreadyAllPlayersWithTimeout passes. At that point actors present when the
 * deadline was set but still unready are disconnected. game.playerReadyState holds that deadline
 * and is cleared whenever all players are readied or unreadied.
 */
using System.Diagnostics;

using GameLogic.ServerCommands;

namespace GameLogic
{
	internal static class PlayerReadyUtility
	{
		/// <summary>
		/// Also resets rematch and superlative vote state, and drops any pending deadline.
		/// </summary>
		internal static void UnreadyAllPlayers( Game game )
		{
			game.playerReadyState = null;
			for( int iPlayer = 0; iPlayer < game.gameState.playerCount; ++iPlayer )
			{
				var	player = game.gameState.players[iPlayer];
				player.ready = false;
				player.wantsRematch = false;
				player.superlativeVote = 0;
			}
		}

		internal static void UnreadyAllPlayersWithTimeout( Game game, float timeout )
		{
			UnreadyAllPlayers( game );
			InitializeTimeout( game, timeout );
		}

		internal static void ReadyAllPlayers( Game game )
		{
			game.playerReadyState = null;
			for( int iPlayer = 0; iPlayer < game.gameState.playerCount; ++iPlayer )
			{
				var	player = game.gameState.players[iPlayer];
				PlayerReady( player, true );
			}
		}

		/// <summary>
		/// The deadline check runs first: once gameState.totalTime reaches it, stragglers are
		/// disconnected and true is returned even if some are still unready. AI-controlled players
		/// and spectators never block.
		/// </summary>
		internal static bool AllPlayersReady( Game game )
		{
			if( game.playerReadyState != null )
			{
				if( game.playerReadyState.timeout <= game.gameState.totalTime )
				{
					DisconnectUnreadyActorsPresentAtStart( game );
					game.playerReadyState = null;
					return true;
				}
			}

			for( int iPlayer = 0; iPlayer < game.gameState.playerCount; ++iPlayer )
			{
				var		player = game.gameState.players[iPlayer];
				bool	isNotReadyAndNotASpectator = !player.ready && !player.isSpectator;
				if( !player.aiControlled && isNotReadyAndNotASpectator )
				{
					return false;
				}
			}

			return true;
		}

		internal static void PlayerReady( Game game, int actorNr, int inputID, bool ready )
		{
			var player = game.gameState.GetPlayer( actorNr, inputID );
			PlayerReady( player, ready );
		}

		internal static void PlayerReady( Player player, bool ready )
		{
			if( player != null )
			{
				player.ready = ready;
			}
		}

		internal static void ActorReady( Game game, int actorNr, bool ready )
		{
			for( int iPlayer = 0; iPlayer < game.gameState.playerCount; ++iPlayer )
			{
				var player = game.gameState.players[iPlayer];
				if( player.actorNr == actorNr )
					player.ready = ready;
			}
		}

		/// <summary>
		/// An actor counts as ready only if every player it controls is; an actor with no players
		/// returns true.
		/// </summary>
		internal static bool IsActorReady( Game game, int actorNr )
		{
			bool ready = true;

			for( int iPlayer = 0; iPlayer < game.gameState.playerCount; ++iPlayer )
			{
				var player = game.gameState.players[iPlayer];
				if( player.actorNr == actorNr && !player.ready )
				{
					ready = false;
					break;
				}
			}
			return ready;
		}

		/// <summary>
		/// Only an input with action set marks ready; it never unreadies.
		/// </summary>
		internal static void MarkIfPlayerReady( Game game, Actor actor, InputCommand command )
		{
			if( command.action )
			{
				PlayerReady( game, actor.actorNr, command.inputID, true );
			}
		}

		/// <summary>
		/// The deadline is relative: with totalTime 12 and timeout 30 it expires at 42. This loop
		/// and the one in DisconnectUnreadyActorsPresentAtStart both start at index 1, so slot 0
		/// stays 0 and is never checked.
		/// </summary>
		private static void InitializeTimeout( Game game, float timeout )
		{
			var	playerReadyState = game.playerReadyState = new PlayerReadyState();
			playerReadyState.timeout = game.gameState.totalTime + timeout;

			playerReadyState.actorsPresentAtStart = new int[game.gameState.actorCount];
			for( int iActor = 1; iActor < game.gameState.actorCount; ++iActor )
			{
				playerReadyState.actorsPresentAtStart[iActor] = game.gameState.actors[iActor].actorNr;
			}
		}

		private static void DisconnectUnreadyActorsPresentAtStart( Game game )
		{
			var	playerReadyState = game.playerReadyState;
			for( int iActor = 1; iActor < playerReadyState.actorsPresentAtStart.Length; ++iActor )
			{
				int	actorNr = playerReadyState.actorsPresentAtStart[iActor];
				// Actors that left after the deadline was set are skipped.
				var	actor = game.gameState.GetActor( actorNr );
				if( actor != null )
				{
					if( !IsActorReady( game, actorNr ) )
					{
						game.logger.Debug( "Disconnecting actor " + actorNr + " for not reading up within timeout period." );
						game.platform.DisconnectActorWithError( actorNr, NetChannelError.ReadyTimeout );
					}
				}
			}
		}
	}
}
