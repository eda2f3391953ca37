/*
 * Keeps the in-memory roster of a party, in which one user can hold several members, one per local
 * input id, and a small invitation record. Members are built per input id by CreatePartyMembers,
 * added through the leader or joiner helpers, and removed either by user id or by user id plus
 * input id. Display names pass through the game's string sanitizer before they are stored.
 */
namespace BradeVik.KillerQueenX {
    using System.Collections.Generic;
    using GameLogic.WebService.Model;
    using GameLogic.Utility;

    public class Party
    {
        public string teamId;
        public List<PartyMember> partyMembers = new List<PartyMember>();
        public PartyMember partyLeader;
        public bool isRemoteParty;
        public int statusCount;
        public float checkStatusTimeout;
        public int estimatedWaitTime;
        public int activeGames;
        public int currentTickets;

        /// <summary>
        /// Counts members, not users: one user on three local inputs counts as 3.
        /// </summary>
        public int partyCount {
            get {
                return this.partyMembers.Count;
            }
        }

        /// <summary>
        /// Returns a new list, empty when the user has no members, so callers can change it without
        /// touching the roster.
        /// </summary>
        public List<PartyMember> GetPartyMembersByUserId(string userId) {
            List<PartyMember> partyMembers = new List<PartyMember>();

            foreach (PartyMember partyMember in this.partyMembers) {
                if (partyMember.userId == userId) {
                    partyMembers.Add(partyMember);
                }
            }
            return partyMembers;
        }

        /// <summary>
        /// Returns the first member matching both user id and input id, or null when none match.
        /// </summary>
        public PartyMember GetPartyMemberByUserIdInputId(string userId, int inputId) {
            PartyMember member = null;

            foreach (PartyMember partyMember in this.partyMembers) {
                if (partyMember.userId == userId && partyMember.inputId == inputId) {
                    member = partyMember;
                    break;
                }
            }
            return member;
        }

        public void AddPartyLeader(string userId, string displayName, PreferredRole role) {
            GameManager gm = GameManager.GMInstance;
            // One member per active local input, so a user playing on two pads adds two members at
            // once.
            List<PartyMember> arr = CreatePartyMembers(userId, displayName, gm.inputManager.ActiveInputIds());
            // The first entry always exists, because CreatePartyMembers adds one member even for
            // an empty input list; only that one becomes leader and gets the role.
            PartyMember player = arr[0];
            player.isPartyLeader = true;
            player.preferredRole = role;
            this.partyLeader = player;
            // The team id is derived from the leader's user id, e.g. user "abc" gives "abc-group".
            this.teamId = player.userId + "-group";
            this.partyMembers.AddRange(arr);
        }

        public bool CanAddPlayerCount(int count) {
            // Caps the party at 8 members: with 6 present, adding 2 is allowed and adding 3 is
            // not.
            return this.partyCount + count <= 8;
        }

        public void AddPartyMembers(string userId, string displayName, List<int> inputIds, PreferredRole role) {
            List<PartyMember> arr = CreatePartyMembers(userId, displayName, inputIds);
            // Only the first new member carries the preferred role; members on the other inputs
            // keep the default.
            arr[0].preferredRole = role;
            this.partyMembers.AddRange(arr);
        }

        public void RemovePartyMembers(string userId) {
            // Iterates backwards so RemoveAt does not shift members that have not been checked
            // yet.
            for (int idx = this.partyCount - 1; idx >= 0; idx--) {
                if (this.partyMembers[idx].userId == userId) {
                    this.partyMembers.RemoveAt(idx);
                }
            }
        }

        public void RemovePartyMember(string userId, int inputId) {
            // Walks the whole list instead of stopping at the first match, so duplicate user id
            // and input id pairs are all removed.
            for (int idx = this.partyCount - 1; idx >= 0; idx--) {
                PartyMember member = this.partyMembers[idx];
                if (member.userId == userId && member.inputId == inputId) {
                    this.partyMembers.RemoveAt(idx);
                }
            }
        }

        List<PartyMember> CreatePartyMembers(string userId, string displayName, List<int> inputIds) {
            List<PartyMember> partyMembers = new List<PartyMember>(inputIds.Count);

            PartyMember player = new PartyMember();
            player.userId = userId;
            player.displayName = GameManager.GMInstance.stringSanitizer.SanitizeString(displayName);
            // With no input ids the single member keeps the default input id.
            if (inputIds.Count > 0) {
                player.inputId = inputIds[0];
            }
            partyMembers.Add(player);

            for (int idx = 1; idx < inputIds.Count; idx++) {
                PartyMember member = new PartyMember();
                member.userId = userId;
                // Every member shares the first member's sanitized display name.
                member.displayName = player.displayName;
                member.inputId = inputIds[idx];
                partyMembers.Add(member);
            }
            return partyMembers;
        }
    }

    public class PartyInvitation
    {
        public string teamId;
        public string discordPartyId;
        public string challengeId;
        public string ownerDisplayName;

        /// <summary>
        /// Only the owner's display name is sanitized; the ids are stored as given.
        /// </summary>
        public PartyInvitation(string teamId, string challengeId, string ownerDisplayName, string discordPartyId) {
            this.teamId = teamId;
            this.challengeId = challengeId;
            this.discordPartyId = discordPartyId;
            this.ownerDisplayName = GameManager.GMInstance.stringSanitizer.SanitizeString(ownerDisplayName);
        }
    }
}
