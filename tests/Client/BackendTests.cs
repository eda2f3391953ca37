using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Backend;
using BradeVik.KillerQueenX;
using GameSparks.Core;
using Newtonsoft.Json.Linq;
using Tests.NetLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests.Client
{
    /// <summary>
    /// The client against the backend stand-in, started on 127.0.0.1 and a free port where the GameSparks settings point
    /// the SDK's stand-in: SteamClient's sign-in at boot, the screens that show what the backend holds, and a party
    /// invitation from a second player, whom the test plays through the backend's HTTP API.
    /// </summary>
    public class BackendTests : IDisposable
    {
        static readonly HttpClient http = new HttpClient();

        BackendServer backend = Start();
        GameManager gameManager;

        public BackendTests()
        {
            Host.Open(new string[0]);
            HostTests.RunToMainMenu();
            gameManager = GameManager.GMInstance;
        }

        public void Dispose()
        {
            Engine.Shutdown();
            backend.Stop();
        }

        internal static BackendServer Start()
        {
            ushort port = (ushort)ServerClientTests.FreePort();
            var backend = new BackendServer();
            backend.Start("127.0.0.1", port);
            Resources.Load<GameSparksSettings>("GameSparksSettings").port = port;
            Resources.Load<ServerSettings>("ServerSettings").webServiceUrl = "http://127.0.0.1:" + port;
            return backend;
        }

        // A request as the SDK posts it, for the session of the token.
        internal static JObject Post(string requestClass, string authToken, JObject body)
        {
            GameSparksSettings settings = Resources.Load<GameSparksSettings>("GameSparksSettings");
            var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + settings.port + "/gs/" + requestClass) { Content = new StringContent(body.ToString()) };
            if (authToken != null)
            {
                request.Headers.Add(BackendServer.AuthTokenHeader, authToken);
            }
            return JObject.Parse(http.Send(request).Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void TheBootSignsInAndTheProfileFriendsAndNotificationShowWhatTheBackendHolds()
        {
            IPlatformClient client = gameManager.platformClient;

            // SteamClient signed in as this machine's user, a player the backend made, with the player's party team.
            Assert.Equal(AuthStatus.Authed, client.authStatus);
            GameSparksService.Player player = backend.gameSparks.players[client.GetAccount().userId];
            Assert.Equal(SystemInfo.deviceName + "/" + Environment.UserName, player.deviceId);
            Assert.Equal(Environment.UserName, client.GetAccount().displayName);
            QuickMatchTests.Run(60, () => backend.gameSparks.teams.ContainsKey(player.profile.playerId + "-group"));
            Assert.Equal(new[] { player }, backend.gameSparks.teams[player.profile.playerId + "-group"].members);

            // The friends key: Steam's friends aren't here.
            QuickMatchTests.Run(120, () => UIManager.Instance.CanInteract && MenuTests.Selected() == "Play");
            MenuTests.Tap(KeyCode.F);
            QuickMatchTests.Run(60, () => Object.FindObjectOfType<AlertUI>() != null);
            Assert.Equal("No Friends Found", Object.FindObjectOfType<AlertUI>().titleText.GetText());
            MenuTests.Tap(KeyCode.Backspace);
            QuickMatchTests.Run(60, () => Object.FindObjectOfType<AlertUI>() == null && UIManager.Instance.CanInteract && MenuTests.Selected() == "Play");

            // The Profile button's screen, with the profile as the backend holds it now.
            player.profile.rankedRecord.win = 3;
            MenuTests.Tap(KeyCode.S, () => MenuTests.Selected() == "Spectate");
            MenuTests.Tap(KeyCode.S, () => MenuTests.Selected() == "Profile");
            MenuTests.Tap(KeyCode.Return);
            QuickMatchTests.Run(120, () => Object.FindObjectOfType<ProfileView>() != null);
            Assert.Equal(player.profile.playerId, Object.FindObjectOfType<ProfileView>().profile.playerId);
            Assert.Equal(3, Object.FindObjectOfType<ProfileView>().profile.rankedRecord.win);
            QuickMatchTests.Run(60, () => UIManager.Instance.CanInteract);
            MenuTests.Tap(KeyCode.Backspace);
            QuickMatchTests.Run(60, () => Object.FindObjectOfType<ProfileView>() == null && UIManager.Instance.OnMainMenu);

            // The same player signing in on another machine: this client is told, and goes offline.
            Post("DeviceAuthenticationRequest", null, new JObject { { "deviceId", player.deviceId } });
            QuickMatchTests.Run(120, () => !GS.Authenticated);
            Assert.Equal(AuthStatus.NotAuthed, client.authStatus);
            Assert.Contains(Object.FindObjectsOfType(typeof(Notification)).Cast<Notification>(), n => n.data.title == "Login Error");

            // Signed in again by the OK of the prompt that Profile now opens, this client keeps its new session.
            MenuTests.Tap(KeyCode.S, () => MenuTests.Selected() == "Spectate");
            MenuTests.Tap(KeyCode.S, () => MenuTests.Selected() == "Profile");
            MenuTests.Tap(KeyCode.Return, () => MenuTests.Selected() == "OK");
            MenuTests.Tap(KeyCode.Return);
            QuickMatchTests.Run(120, () => client.authStatus == AuthStatus.Authed);
            QuickMatchTests.Run(120);
            Assert.True(GS.Authenticated);
            Assert.Equal(AuthStatus.Authed, client.authStatus);
        }

        [Fact]
        public void AnInvitationAcceptedAtThePromptMakesOneTeamAndOnePartyOnBothSidesUntilTheLeaderLeaves()
        {
            string userId = gameManager.platformClient.GetAccount().userId;

            // The second player signs in, and invites this one as PartyManager.InviteFriendToParty does.
            JObject leader = Post("DeviceAuthenticationRequest", null, new JObject { { "deviceId", "second" }, { "displayName", "Leader" } });
            string token = leader.Value<string>("authToken");
            string leaderId = leader.Value<string>("userId");
            Post("LogEventRequest", token, new JObject { { "eventKey", "invitePlayer" }, { "playerIdToInvite", userId }, { "discordPartyId", null } });

            // The invitation reaches the listener and its prompt; Return on the prompt's Accept joins the leader's team.
            QuickMatchTests.Run(120, () => Object.FindObjectOfType<PartyInvitationPrompt>() != null);
            PartyInvitationPrompt prompt = Object.FindObjectOfType<PartyInvitationPrompt>();
            Assert.Equal("Leader", prompt.GetComponentInChildren<DropShadowText>().GetText());
            Assert.Equal("Accept", MenuTests.Selected());
            MenuTests.Tap(KeyCode.Return);
            QuickMatchTests.Run(120, () => gameManager.partyManager.InRemoteParty());
            Assert.Null(Object.FindObjectOfType<PartyInvitationPrompt>());
            string teamId = leaderId + "-group";
            Assert.Equal(new[] { leaderId, userId }, backend.gameSparks.teams[teamId].members.Select(p => p.profile.playerId));

            // The leader hears who joined, and answers with the party, as its PartyManager does.
            var messages = new List<JObject>();
            for (int i = 0; i < 5 && !messages.Any(m => m.Value<string>("message")?.Contains("JOINED_TEAM") == true); i++)
            {
                messages.AddRange(Post("messages", token, new JObject())["messages"].Cast<JObject>());
            }
            JObject joined = JObject.Parse(messages.Single(m => m.Value<string>("message")?.Contains("JOINED_TEAM") == true).Value<string>("message"));
            Assert.Equal(gameManager.platformClient.GetAccount().displayName, joined.Value<string>("displayName"));
            JObject leaderMember = new JObject { { "userId", leaderId }, { "displayName", "Leader" }, { "isPartyLeader", true } };
            var party = new JObject { { "teamId", teamId }, { "isRemoteParty", true }, { "partyLeader", leaderMember } };
            party["partyMembers"] = new JArray(leaderMember, new JObject { { "userId", userId }, { "displayName", joined["displayName"] }, { "inputId", joined["inputIds"][0] } });
            var update = new JObject { { "messageType", "PARTY_UPDATED" }, { "party", party.ToString() } };
            Post("SendTeamChatMessageRequest", token, new JObject { { "teamId", teamId }, { "message", update.ToString() } });

            GameSparksService.Player joining = backend.gameSparks.players[userId];
            QuickMatchTests.Run(120, () => gameManager.partyManager.GetActiveParty().partyCount == 2 && joining.profile.status == global::GameLogic.Profile.Status.Member);
            Party active = gameManager.partyManager.GetActiveParty();
            Assert.False(gameManager.partyManager.isPartyLeader);
            Assert.Equal(teamId, active.teamId);
            Assert.Equal(leaderId, active.partyLeader.userId);
            Assert.Equal(global::GameLogic.Profile.Status.Member, joining.profile.status);

            // The leader leaves, as its PartyManager.LeaveParty does (its team anew): this one hears LEFT_TEAM and is on its own again.
            Post("LogEventRequest", token, new JObject { { "eventKey", "initializeGroupTeamRequest" }, { "challengeIds", new JArray() }, { "setStatusToOnline", 1 } });
            QuickMatchTests.Run(120, () => !gameManager.partyManager.InRemoteParty());
            Assert.True(gameManager.partyManager.isPartyLeader);
            Assert.Equal(new[] { leaderId }, backend.gameSparks.teams[teamId].members.Select(p => p.profile.playerId));
        }
    }
}
