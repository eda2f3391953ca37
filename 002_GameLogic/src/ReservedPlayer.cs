/*
 * Holds a reserved seat's identity and lobby choices. The three setters keep playerId, userId and
 * inputId in step, with playerId built as a prefix, a hyphen and the input id. Parsing in the
 * other direction is left to Player.GetUserId and Player.GetInputId.
 */
using static GameLogic.Utility.GameStateSerializer;
using GameLogic.Utility.Extensions;
using GameLogic.Math;
using GameLogic.WebService.Model;

namespace GameLogic
{
    public class ReservedPlayer
    {
        public string playerId { get; private set; }
        public string userId { get; private set; }
        public int actorNr = 0;
        public int inputId = 0;
        public PreferredRole preferredRole;
        public float connectionTimeoutTime;
        public Team.Color team = Team.Color.None;
        public bool inParty = false;
        public bool partyLeader = false;

        public void SetPlayerId(string playerId)
        {
            this.playerId = playerId;
            userId = GetUserId(this.playerId);
            inputId = GetInputId(this.playerId);
        }

        /// <summary>
        /// Example: user "abc" with input 2 gives playerId "abc-2".
        /// </summary>
        public void SetUserIdInputId(string userId, int inputId)
        {
            this.playerId = userId + "-" + inputId;
            this.userId = userId;
            this.inputId = inputId;
        }

        /// <summary>
        /// Here the prefix is the actor number, and userId is left unchanged. Example: actor 3 with
        /// input 1 gives "3-1".
        /// </summary>
        public void SetActorNrInputId(int actorNr, int inputId)
        {
            this.actorNr = actorNr;
            this.inputId = inputId;
            this.playerId = ConstructID(actorNr, inputId);
        }

        public static string ConstructID(int actorNr, int inputID)
        {
            return actorNr + "-" + inputID;
        }
        
        string GetUserId(string playerId)
        {
            return Player.GetUserId(playerId);
        }

        int GetInputId(string playerId)
        {
            return Player.GetInputId(playerId);
        }
    }
}
