/*
 * Reads or writes a client's handshake through one Serialize method that serves both directions of
 * an IBitStream, so the field order below is the wire format and both sides must keep it
 * identical. The message carries a list of local players, each with an id and a session id, then
 * the nickname, the spectator and party flags, and the version string. Each step returns false on
 * the first stream failure.
 */
using System.Collections.Generic;
using GameLogic.Utility;

namespace GameLogic
{
    public class ConnectionHandshake
    {
        public class Player
        {
            public ByteString playerId;
            public ByteString playerSessionId;
            /// <summary>
            /// inputId is neither read nor written by Serialize; GetInputId derives the value from
            /// playerId instead.
            /// </summary>
            public int inputId;

            /// <summary>
            /// Reads or writes playerId, then playerSessionId, each with a limit of 100, stopping
            /// at the first failure.
            /// </summary>
            public bool Serialize(IBitStream bitStream)
            {
                if (!bitStream.SerializeByteString(ref playerId, 100))
                {
                    return false;
                }

                if (!bitStream.SerializeByteString(ref playerSessionId, 100))
                {
                    return false;
                }

                return true;
            }

            public int GetInputId()
            {
                // Inside this nested class the bare name Player means the nested type, so the
                // outer GameLogic.Player is named in full.
                return GameLogic.Player.GetInputId(playerId.stringValue);
            }
        }

        public bool isSpectator;
        public bool inParty;
        public ByteString nickname;
        public ByteString version; 

        public List<Player> players = new List<Player>();

        public bool Serialize(IBitStream bitStream)
        {
            int playerCount;

            if (bitStream.IsReading())
            {
                playerCount = 0;
                if (!bitStream.SerializeInt(ref playerCount, 32))
                {
                    return false;
                }

                // Counts outside 1 to 8 are rejected before any Player is created, so a bad count
                // never grows the list; writing does no such check, so callers must keep the list
                // within this range.
                if (playerCount <= 0 || playerCount > 8)
                {
                    return false;
                }

                for (int index = 0; index < playerCount; ++index)
                {
                    // Empty Player objects are added here and filled by the shared loop below.
                    players.Add(new Player());
                }
            }
            else
            {
                playerCount = players.Count;
                if (!bitStream.SerializeInt(ref playerCount, 32))
                {
                    return false;
                }
            }

            for (int index = 0; index < playerCount; ++index)
            {
                if (!players[index].Serialize(bitStream))
                {
                    return false;
                }
            }

            if (!bitStream.SerializeByteString(ref nickname, 100))
            {
                return false;
            }

            if (!bitStream.SerializeBool(ref isSpectator))
            {
                return false;
            }

            if (!bitStream.SerializeBool(ref inParty))
            {
                return false;
            }

            if (!bitStream.SerializeByteString(ref version, 100))
            {
                return false;
            }

            return true;
        }
    }
}
