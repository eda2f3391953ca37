using System.Linq;
using Backend;
using BradeVik.KillerQueenX;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests.Client
{
    /// <summary>
    /// The testers' starts: the PostMatch scene, which shows the made-up match of the PostMatchMockData resource, and the
    /// test accounts of TestData.json.sample (the host's --test-accounts), whose friends are the other sample accounts.
    /// </summary>
    public class TesterStartTests
    {
        [Fact]
        public void ThePostMatchStartShowsTheMockMatchWhoseVotesTheServerCounts()
        {
            Host.Open(new[] { GameManager.SceneNamePostMatch });
            try
            {
                GameManager gameManager = GameManager.GMInstance;
                MenuTests.RunUntil(() => MenuTests.Selected() == "rematchSelectableKeyboard", 600);

                // The mock's players with their stats, each in their team's column; the account holder's client is the party leader's.
                PlayerStatsUI[] cards = Object.FindObjectsOfType(typeof(PlayerStatsUI)).Cast<PlayerStatsUI>().ToArray();
                Assert.Equal(new[] { "gamma-test-1", "beta-test-1" }, cards.Where(c => c.transform.parent.name == "BlueTeam").Select(c => c.nameText.GetText()));
                Assert.Equal(new[] { "alpha-test-1", "delta-test-1" }, cards.Where(c => c.transform.parent.name == "GoldTeam").Select(c => c.nameText.GetText()));
                Assert.Equal(7, cards.Single(c => c.nameText.GetText() == "gamma-test-1").killsCount);
                Assert.Equal("Blue Wins", GameObject.Find("WinnerText").GetComponent<DropShadowText>().GetText());

                // Shuffle, right of Rematch, votes: one of the four.
                MenuTests.Tap(KeyCode.D, () => MenuTests.Selected() == "shuffleSelectableKeyboard");
                MenuTests.Tap(KeyCode.Return, () => gameManager.currentClient.clientState.shuffleCount == 1);
                Assert.Equal("1/4", GameObject.Find("PostMatch").transform.Find("shuffleCountText").GetComponent<DropShadowText>().GetText());

                // The shuffle goes on to role select, with the account holder's party.
                MenuTests.RunUntil(() => SceneManager.GetActiveScene().name == GameManager.SceneNameRoleSelect, 1200);
            }
            finally
            {
                Engine.Shutdown();
            }
        }

        static JObject RegisterFriend()
        {
            return BackendTests.Post("RegistrationRequest", null, new JObject { { "userName", "alpha-test-1" }, { "password", "alpha-password" }, { "displayName", "alpha-test-1" } });
        }

        // The main menu, once the test account is signed in and its party team made.
        static Account RunToMainMenu(BackendServer backend)
        {
            HostTests.RunToMainMenu();
            Account account = GameManager.GMInstance.platformClient.GetAccount();
            QuickMatchTests.Run(120, () => UIManager.Instance.CanInteract && MenuTests.Selected() == "Play" && backend.gameSparks.teams.ContainsKey(account.userId + "-group"));
            return account;
        }

        // F lists the friends; S selects the first, alpha-test-1, whose submenu Return opens.
        static void OpenFriendsSubmenu(string selected)
        {
            MenuTests.Tap(KeyCode.F);
            QuickMatchTests.Run(60, () => MenuTests.Selected() == "OnlineToggle");
            MenuTests.Tap(KeyCode.S, () => MenuTests.Selected() == "alpha-test-1");
            MenuTests.Tap(KeyCode.Return, () => MenuTests.Selected() == selected);
        }

        [Fact]
        public void ATestAccountInvitesAnotherFromTheFriendsListAndItsPartyGrowsToTwo()
        {
            BackendServer backend = BackendTests.Start();
            // The other sample account, registered as its own TestClient registers it, plays through the backend's HTTP API.
            JObject friend = RegisterFriend();
            string token = friend.Value<string>("authToken");
            Host.Open(new[] { "--test-accounts" });
            try
            {
                Account account = RunToMainMenu(backend);
                GameManager gameManager = GameManager.GMInstance;
                Assert.Equal("gamma-test-1", account.displayName);

                // F lists the account's friends of the sample file, alpha-test-1 online as the backend holds it; its cell's submenu
                // invites it.
                OpenFriendsSubmenu("Invite");
                // Profile is below Invite.
                MenuTests.Tap(KeyCode.S, () => MenuTests.Selected() == "Profile");
                MenuTests.Tap(KeyCode.W, () => MenuTests.Selected() == "Invite");
                MenuTests.Tap(KeyCode.Return, () => gameManager.partyManager.GetActiveParty().isRemoteParty);
                JObject invitation = null;
                for (int i = 0; i < 5 && invitation == null; i++)
                {
                    invitation = BackendTests.Post("messages", token, new JObject())["messages"].Cast<JObject>().FirstOrDefault(m => m.Value<string>("@class") == ".ChallengeIssuedMessage");
                }
                Assert.Equal(account.userId, invitation["challenge"]["challenger"].Value<string>("id"));

                // The friend accepts and tells the team, as its PartyManager does; the leader's party has both.
                string challengeId = invitation["challenge"].Value<string>("challengeId");
                string teamId = BackendTests.Post("AcceptChallengeRequest", token, new JObject { { "challengeInstanceId", challengeId } })["scriptData"].Value<string>("teamId");
                var joined = new JObject { { "messageType", "JOINED_TEAM" }, { "displayName", "alpha-test-1" }, { "challengeId", challengeId }, { "inputIds", new JArray(0) }, { "role", 1 } };
                BackendTests.Post("SendTeamChatMessageRequest", token, new JObject { { "teamId", teamId }, { "message", joined.ToString() } });
                QuickMatchTests.Run(120, () => gameManager.partyManager.GetActiveParty().partyCount == 2);
                Assert.True(gameManager.partyManager.isPartyLeader);
                Assert.Equal(friend.Value<string>("userId"), gameManager.partyManager.GetActiveParty().partyMembers[1].userId);
            }
            finally
            {
                Engine.Shutdown();
                backend.Stop();
            }
        }

        [Fact]
        public void AFriendInAGameWhoDeclinesTheInvitationCanBeInvitedAgainFromTheOpenSubmenu()
        {
            BackendServer backend = BackendTests.Start();
            string token = RegisterFriend().Value<string>("authToken");
            Host.Open(new[] { "--test-accounts" });
            try
            {
                RunToMainMenu(backend);
                GameManager gameManager = GameManager.GMInstance;
                OpenFriendsSubmenu("Invite");
                MenuTests.Tap(KeyCode.Return, () => gameManager.partyManager.GetActiveParty().isRemoteParty);
                MenuTests.Tap(KeyCode.Backspace, () => MenuTests.Selected() == "Play");

                // The friend starts a game, as its client tells the backend; the list, opened again, offers only its profile.
                BackendTests.Post("LogEventRequest", token, new JObject { { "eventKey", "setInGameStatus" }, { "status", (int)global::GameLogic.Profile.Status.InGame } });
                OpenFriendsSubmenu("Profile");
                Assert.False(Object.FindObjectOfType<FriendsList_Submenu>().inviteButton.gameObject.activeInHierarchy);

                // The friend declines the invitation: it is online to this party again, and the open submenu offers Invite.
                JObject invitation = BackendTests.Post("messages", token, new JObject())["messages"].Cast<JObject>().First(m => m.Value<string>("@class") == ".ChallengeIssuedMessage");
                BackendTests.Post("DeclineChallengeRequest", token, new JObject { { "challengeInstanceId", invitation["challenge"].Value<string>("challengeId") } });
                QuickMatchTests.Run(120, () => MenuTests.Selected() == "Invite");
                Assert.True(Object.FindObjectOfType<FriendsList_Submenu>().inviteButton.gameObject.activeInHierarchy);
            }
            finally
            {
                Engine.Shutdown();
                backend.Stop();
            }
        }
    }
}
