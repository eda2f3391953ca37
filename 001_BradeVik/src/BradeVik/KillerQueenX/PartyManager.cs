/*
 * Keeps the player's party. There is a local party of the controllers on this machine and, once
 * invites or join requests are accepted, a remote party backed by a GameSparks team. Remote party
 * state travels as JSON team chat messages tagged with a messageType: the leader sends updates,
 * heartbeats and matchmaking notices, members answer with join, role and status messages, and
 * ReceivedMessage dispatches them all. Invitations and join requests are GameSparks challenges
 * handled by the listeners set in RegisterListeners. GetActiveParty picks the remote party when
 * one exists, Reset falls back to the local party with this client as leader, and Update must be
 * called every frame so status rounds can time out and ping results get sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameLogic;
using Status = GameLogic.Profile.Status;
using GameSparks.Api.Messages;
using GameLogic.WebService.Model;
using GameSparks.Api.Requests;
using GameSparks.Api.Responses;
using GameSparks.Core;
using BradeVik.KillerQueenX.Utility;
using Newtonsoft.Json;
using Rewired;
using UnityEngine;
using GameLogic.Utility;
using Logger = BradeVik.KillerQueenX.Utility.Logger;

namespace BradeVik.KillerQueenX
{
  /// <summary>
  /// Owns both parties and the flags that decide which side of each message exchange this client
  /// plays. It assigns static GameSparks listeners in RegisterListeners, so a later instance
  /// replaces this one's challenge and team chat handlers.
  /// </summary>
  public class PartyManager
  {
    public const string RoleSelectionPrefKey = "RoleSelectionControl.PreferredRole";
    public const string StatusInMatch = "In Match";
    public const string StatusCustomMatchLobby = "Custom Match Lobby";
    public const string StatusInParty = "In Party";
    public const string StatusInLobby = "In Lobby";
    public const string NoFriendsErrorTitle = "No Friends Found";
    public const string NoFriendsErrorDetail = "Friends will show up after they have \ninstalled and run Killer Queen Black";

    /// <summary>
    /// True while this client owns the party. Reset sets it back to true, and AcceptInvitation
    /// clears it before the server answers and restores it on error. Most Notify methods send
    /// nothing unless it is true.
    /// </summary>
    public bool isPartyLeader = false;
    /// <summary>
    /// Cleared by AcceptInvitation and DeclineInvitation; this class never sets it to true.
    /// </summary>
    public bool pendingInvitation = false;
    /// <summary>
    /// When true, Reset skips returning every friend's status to Online.
    /// </summary>
    public bool isTestAccount = false;
    /// <summary>
    /// Party id compared against incoming request-to-join challenges; a request is honoured only
    /// when this is non-null and matches. It is sent with each invite and adopted from an accepted
    /// invitation or an EXTERNAL_JOIN_SUCCESS message.
    /// </summary>
    public string discordPartyId;

    /// <summary>
    /// Every event starts with an empty handler, so raising one never hits a null delegate even
    /// with no subscribers.
    /// </summary>
    public event ReceivedTicketIdToConnectTo OnReceivedTicketIdToConnectTo = (a, b) => {};
    public event FriendPartyStatusChanged OnFriendPartyStatusChanged = a => {};
    public event PartyLeaderStartedMatchmaking OnPartyLeaderStartedMatchmaking = () => {};
    public event PartyLeaderStartedRoleSelect OnPartyLeaderStartedRoleSelect = () => {};
    public event ReceivedPartyInvitation OnReceivedPartyInvitation = a => {};
    public event PartyUpdated OnPartyUpdated = a => {};
    public event ReceivedPartyStatus OnReceivedPartyStatus = a => {};
    public event MatchmakingTicketStatusUpdate OnMatchmakingTicketStatusUpdate = a => {};
    public event ReceivedCustomMatchReady OnReceivedCustomMatchReady = () => {};
    public event ReceivedPartyDisbanded OnReceivedPartyDisbanded = () => {};
    public event PartyError OnPartyError = a => {};
    public event ReturnToMainMenu OnReturnToMainMenu = () => {};
    public event RematchSelectionReceived OnRematchSelectionReceived = a => {};
    public event AskToJoinRequestReceived OnReceivedAskToJoinRequest = a => {};

    /// <summary>
    /// Counts members of whichever party GetActiveParty returns, so the value switches to the
    /// remote party as soon as one exists.
    /// </summary>
    public int activePartyMemberCount
    {
      get { return GetActiveParty().partyCount; }
    }

    /// <summary>
    /// Time passed to the last Update call; CheckPartyStatus adds CheckPartyStatusTimeout to it to
    /// get an absolute deadline.
    /// </summary>
    private float time = 0f;
    /// <summary>
    /// Previous auth status, so AuthStatusUpdated reacts only to a change.
    /// </summary>
    private AuthStatus lastAuthStatus;
    private IPlatformClient platformClient;
    private GameManager gameManager;
    private PingUtility pingUtility;
    /// <summary>
    /// Non-null only while in an online party; InRemoteParty, GetActiveParty and SendMessage all
    /// test its presence.
    /// </summary>
    private Party remoteParty;
    /// <summary>
    /// Party of this machine's controllers. It is created in InitializeLocalParty and never set
    /// back to null, so GetActiveParty always has something to return.
    /// </summary>
    private Party localParty;
    /// <summary>
    /// Set when the leader asks for status. Update then starts a ping once UIManager exists, and
    /// the ping result is sent as this client's member status.
    /// </summary>
    private bool needsStatusUpdate = false;

    /// <summary>
    /// Seconds the leader waits for every member's status before Update reports the party as not
    /// ready.
    /// </summary>
    private const float CheckPartyStatusTimeout = 15f;

    /// <summary>
    /// Challenge ids of invites sent by this leader, kept so they can be withdrawn or passed to
    /// initializeGroupTeamRequest. An entry is removed when its invitee joins, and the list is
    /// cleared by Reset and WithdrawInvitations.
    /// </summary>
    private List<string> issuedChallengeIds;

    /// <summary>
    /// GameManager.GMInstance and its platform client must exist before construction. The fields
    /// are filled before the auth handler first runs because that handler can reach Reset, which
    /// clears issuedChallengeIds.
    /// </summary>
    public PartyManager()
    {
      gameManager = GameManager.GMInstance;
      platformClient = gameManager.platformClient;
      issuedChallengeIds = new List<string>();

      gameManager.inputManager.OnPlayerJoined += OnLocalPlayerJoined;
      gameManager.inputManager.OnPlayerLeft += OnLocalPlayerLeft;
      gameManager.OnLoadSceneComplete += OnLoadSceneComplete;

      // Runs the handler once for the current status before subscribing, so an already signed-in
      // account gets its team set up without waiting for a change.
      AuthStatusUpdated(platformClient.authStatus);
      platformClient.OnAuthStatusUpdated += AuthStatusUpdated;

      pingUtility = new PingUtility();

      // Called again directly because AuthStatusUpdated does nothing when the first status equals
      // the default value of lastAuthStatus.
      InitializeLocalParty();
      RegisterListeners();
    }

    /// <summary>
    /// Clearing both fields makes any running heartbeat loop exit on its next step, since each loop
    /// checks its own field. It also lets the Start methods create new loops.
    /// </summary>
    private void OnLoadSceneComplete()
    {
      heartbeatCheckEnumerator = null;
      heartbeatSendEnumerator = null;
    }

    public bool InRemoteParty()
    {
      return remoteParty != null;
    }

    /// <summary>
    /// The remote party wins whenever it exists; otherwise the local party is returned.
    /// </summary>
    public Party GetActiveParty()
    {
      Party party = localParty;
      if (remoteParty != null)
      {
        party = remoteParty;
      }
      return party;
    }

    #region Start Party Updates

    /// <summary>
    /// Only forwards the request to subscribers; nothing is sent from here.
    /// </summary>
    public void ReceivedAskToJoinRequest(DiscordUtility.AskToJoinRequest request)
    {
      OnReceivedAskToJoinRequest.Invoke(request);
    }

    /// <summary>
    /// Unlike the other notifiers this one does not require being leader, but members act on
    /// REMATCH_SELECTION only when it comes from the leader's user id.
    /// </summary>
    public void NotifyPartyOfRematchSelection(bool wantsRematch)
    {
      if (remoteParty != null)
      {
        var data = new GSRequestData();
        data.AddBoolean("wantsRematch", wantsRematch);
        SendMessage("REMATCH_SELECTION", data);
      }
    }

    /// <summary>
    /// Members receiving JOINED_SERVER end their heartbeat checks and raise
    /// OnReceivedTicketIdToConnectTo. matchType travels as its int value and is cast back on
    /// arrival.
    /// </summary>
    public void NotifyPartyOfTicketIdToConnectTo(string ticketId, MatchType matchType)
    {
      if (remoteParty != null)
      {
        var data = new GSRequestData();
        data.AddString("ticketId", ticketId);
        data.AddNumber("matchType", (int)matchType);

        SendMessage("JOINED_SERVER", data);
      }
    }
    /// <summary>
    /// Members raise OnPartyError with the text when the message comes from the leader.
    /// </summary>
    public void NotifyPartyErrorOccured(string error)
    {
      if ((remoteParty != null) && isPartyLeader)
      {
        var data = new GSRequestData();
        data.AddString("error", error);
        SendMessage("PARTY_ERROR", data);
      }
    }

    public void NotifyPartyReturnToMainMenu()
    {
      if ((remoteParty != null) && isPartyLeader)
      {
        SendMessage("RETURN_TO_MAIN_MENU");
      }
    }

    /// <summary>
    /// Sends a withdraw for every outstanding invite, passing a timeout argument of 5000, and
    /// clears the list right away without waiting for any reply.
    /// </summary>
    public void WithdrawInvitations()
    {
      if((remoteParty != null) && isPartyLeader)
      {
        foreach(string id in issuedChallengeIds)
        {
          new WithdrawChallengeRequest()
            .SetChallengeInstanceId(id)
            .Send((success) => {}, 5000);
        }
        issuedChallengeIds.Clear();
      }
    }

    /// <summary>
    /// Sends a null payload; SendMessage replaces it with an empty GSRequestData before adding
    /// messageType.
    /// </summary>
    public void NotifyPartyStartedRoleSelect()
    {
      if ((remoteParty != null) && isPartyLeader)
      {
        SendMessage("STARTED_ROLE_SELECT", null);
      }
    }

    /// <summary>
    /// Members copy these three numbers into their remoteParty, using 0 for any value that is
    /// missing.
    /// </summary>
    public void NotifyPartyStartedMatchmaking(int estimatedWaitTime, int activeGames, int currentTickets)
    {
      if ((remoteParty != null) && isPartyLeader)
      {
        var data = new GSRequestData();
        data.AddNumber("waitTime", estimatedWaitTime);
        data.AddNumber("activeGames", activeGames);
        data.AddNumber("currentTickets", currentTickets);

        SendMessage("STARTED_MATCHMAKING", data);
      }
    }

    /// <summary>
    /// Every member receives this, but only the one whose account id equals userId acts on it.
    /// </summary>
    public void NotifyUserCustomMatchReady(string userId)
    {
      if ((remoteParty != null) && isPartyLeader)
      {
        var data = new GSRequestData();
        data.AddString("userId", userId);
        SendMessage("CUSTOM_MATCH_READY", data);
      }
    }
    #endregion

    #region Heartbeat

    /// <summary>
    /// Only the leader of a remote party sends heartbeats. The field guards against a second loop,
    /// and the coroutine runs on UIManager.Instance, so that object must exist.
    /// </summary>
    public void StartSendingHeartbeat()
    {
      if(GetActiveParty().isRemoteParty && isPartyLeader && (heartbeatSendEnumerator == null))
      {
        Debug.Log("Heartbeat: Start Sending");
        heartbeatSendEnumerator = SendHeartbeatEnumerator();
        UIManager.Instance.StartCoroutine(heartbeatSendEnumerator);
      }
    }

    /// <summary>
    /// Sends HEARTBEAT every HeartbeatSendInterval (5 s) of real time, so a timeScale of 0 does not
    /// pause it. The field is checked before each send, so clearing it stops the loop within one
    /// interval.
    /// </summary>
    IEnumerator SendHeartbeatEnumerator()
    {
      while(true)
      {
        if(heartbeatSendEnumerator == null)
        {
          yield break;
        }
        SendMessage(HeartbeatMessage);
        yield return new WaitForSecondsRealtime(HeartbeatSendInterval);
      }
    }

    /// <summary>
    /// Stops the coroutine at once and clears the field so StartSendingHeartbeat can start a new
    /// loop.
    /// </summary>
    public void EndSendingHeartbeat()
    {
      if(heartbeatSendEnumerator != null)
      {
        Logger.Log.Debug("Heartbeat: End Sending");
        UIManager.Instance.StopCoroutine(heartbeatSendEnumerator);
        heartbeatSendEnumerator = null;
      }
    }

    /// <summary>
    /// Only members (not the leader) of a remote party watch for the leader's heartbeat, and only
    /// one check loop runs at a time.
    /// </summary>
    public void StartCheckingHeartbeat()
    {
      if(GetActiveParty().isRemoteParty && !isPartyLeader && (heartbeatCheckEnumerator == null))
      {
        Logger.Log.Debug("Heartbeat: Start Check");
        heartbeatCheckEnumerator = CheckHeartbeatEnumerator();
        UIManager.Instance.StartCoroutine(heartbeatCheckEnumerator);
      }
    }

    /// <summary>
    /// Adds unscaled frame time to timeSinceLastHeartbeat each frame, and ReceivedMessage resets it
    /// to 0 on every HEARTBEAT from the leader. With a 5 s send interval and a 30 s timeout, about
    /// six heartbeats in a row must be missed before the party counts as disbanded.
    /// </summary>
    IEnumerator CheckHeartbeatEnumerator()
    {
      while(true)
      {
        if(heartbeatCheckEnumerator == null)
        {
          Logger.Log.Debug("Hearbeat: Check has null enumerator.  Breaking");
          yield break;
        }

        if(timeSinceLastHeartbeat > HeartbeatCheckTimeout)
        {
          timeSinceLastHeartbeat = 0f;
          Logger.Log.Debug("Heartbeat: Timeout");
          // The field is cleared before PartyDisbanded, so the EndHeartbeats call inside it skips
          // stopping this coroutine while it is still running.
          heartbeatCheckEnumerator = null;
          PartyDisbanded();
          yield break;
        }
        yield return null;
        timeSinceLastHeartbeat += Time.unscaledDeltaTime;
      }
    }

    /// <summary>
    /// Also resets the timer so the next check starts counting from zero.
    /// </summary>
    void EndCheckHeartbeat()
    {
      if(heartbeatCheckEnumerator != null)
      {
        Logger.Log.Debug("Heartbeat: End Check");
        GameManager.GMInstance.StopCoroutine(heartbeatCheckEnumerator);
        heartbeatCheckEnumerator = null;
        timeSinceLastHeartbeat = 0f;
      }
    }

    /// <summary>
    /// Stops both loops; only the one matching this client's role is normally running.
    /// </summary>
    public void EndHeartbeats()
    {
      EndCheckHeartbeat();
      EndSendingHeartbeat();
    }
    #endregion

    #region Party Interactions
    /// <summary>
    /// Does nothing when a remote party already exists. Otherwise this client becomes leader and
    /// first member, the new party is broadcast, voice chat joins the party channel and presence
    /// becomes Member.
    /// </summary>
    private void CreateRemoteParty()
    {
      if(remoteParty == null)
      {
        remoteParty = new Party();
        remoteParty.isRemoteParty = true;
        isPartyLeader = true;
        var account = GetAccount();
        remoteParty.AddPartyLeader(account.userId, account.displayName, GetPreferredRole());
        NotifyPartyUpdated(remoteParty);
        gameManager.voiceChatManager.ConnectToPartyVoiceChannel(remoteParty);
        platformClient.SetStatus(Status.Member);
      }
    }

    /// <summary>
    /// The first invite turns the local party into a remote one led by this client. The return
    /// value only reports that the invitePlayer event was sent. The reply carries the
    /// challengeInstanceId, which is stored so the invite can be withdrawn later. The friend shows
    /// as Invited immediately and stays so until a decline, expiry or join changes it.
    /// </summary>
    public bool InviteFriendToParty(Account friend)
    {
      bool invited = false;
      if(CanInviteFriendToParty(friend))
      {
        CreateRemoteParty();

        if(isPartyLeader && friend.online)
        {
          Debug.Log("Inviting friend to party: " + friend.displayName + " - " + friend.userId + " - discordPartyId: " + discordPartyId);
          UpdateFriendPartyStatus(friend, Status.Invited);

          var evt = new LogEventRequest()
            .SetEventKey("invitePlayer")
            .SetEventAttribute("playerIdToInvite", friend.userId)
            .SetEventAttribute("discordPartyId", discordPartyId);

          evt.Send((success) =>
          {
            var challengeInstanceId = success.ScriptData.GetString("challengeInstanceId");
            Debug.Log("ChallengeInstanceId: " + challengeInstanceId);

            gameManager.notificationManager.ShowNotification("Invite Sent", "You have invited " + friend.displayName + " to join your party");

            issuedChallengeIds.Add(challengeInstanceId);
          }, (failure) => {
            Debug.Log("Failed to send challenge: " + failure.JSONString);
          });

          invited = true;
        }
      }
      return invited;
    }

    /// <summary>
    /// Challenge short codes: joinGroup for invites issued by a leader, requestToJoinParty for join
    /// requests sent to a leader. The third constant is not read in this class.
    /// </summary>
    const string CHALLENGE_JOIN_GROUP_SHORTCODE = "joinGroup";
    const string CHALLENGE_REQUEST_TO_JOIN_SHORTCODE = "requestToJoinParty";
    const string CHALLENGE_EXTERNAL_PARTY_ID = "externalPartyId";

    /// <summary>
    /// Non-null while the send loop should run; the loop polls it, so setting it to null is enough
    /// to end it.
    /// </summary>
    IEnumerator heartbeatSendEnumerator = null;
    const string HeartbeatMessage = "HEARTBEAT";
    const string ExternalPartyJoinSuccessMessage = "EXTERNAL_JOIN_SUCCESS";
    const float HeartbeatSendInterval = 5f;

    /// <summary>
    /// Non-null while the member-side timeout check runs; cleared by the loop itself on timeout, by
    /// EndCheckHeartbeat and by scene loads.
    /// </summary>
    IEnumerator heartbeatCheckEnumerator;
    const float HeartbeatCheckTimeout = 30f;
    /// <summary>
    /// Seconds of real time since the leader's last heartbeat, advanced by
    /// CheckHeartbeatEnumerator.
    /// </summary>
    float timeSinceLastHeartbeat = 0f;

    /// <summary>
    /// JSON body of challenges: the party id the sender expects to join and how many local
    /// controllers it brings, which the leader checks against free slots.
    /// </summary>
    public struct ChallengeMessage
    {
      public string discordPartyId;
      public int playerCount;
    }

    /// <summary>
    /// Asks the leader userId to take in this client and all of its active controllers through a
    /// private, non-silent request-to-join challenge that expires one minute after now. The
    /// leader's listener accepts only if discordPartyId matches its own and the controllers fit,
    /// and it reports acceptance back with EXTERNAL_JOIN_SUCCESS.
    /// </summary>
    public void JoinTeamFromExternalSource(string userId, string discordPartyId)
    {
      var messageData = new ChallengeMessage();
      messageData.discordPartyId = discordPartyId;
      messageData.playerCount = gameManager.inputManager.ActiveInputIds().Count;

      Debug.Log("---- SETTING SCRIPT DATA PARTY ID: " + discordPartyId + " playerCount: " + messageData.playerCount);

      var challengeRequest = new CreateChallengeRequest()
        .SetAccessType("PRIVATE")
        .SetChallengeShortCode(CHALLENGE_REQUEST_TO_JOIN_SHORTCODE)
        .SetSilent(false)
        .SetEndTime(DateTime.Now.AddMinutes(1))
        .SetUsersToChallenge(new List<string>() { userId })
        .SetChallengeMessage(JsonConvert.SerializeObject(messageData));

      challengeRequest.Send((success) => {
        Debug.Log("PartyManager: Sent requestToJoin Challenge SUCCESS");
      }, (error) => {
        Debug.Log("PartyManager: Sent requestToJoin Challenge ERROR: " + error.JSONString);
      });
    }

    /// <summary>
    /// isPartyLeader is cleared before the request so that team messages arriving meanwhile are
    /// handled as a member; on error it is restored and the UI refreshed. On success the server's
    /// teamId is used to build the remote party and announce JOINED_TEAM. pendingInvitation is
    /// cleared straight away, not when the reply comes.
    /// </summary>
    public void AcceptInvitation(PartyInvitation invitation)
    {
      Debug.Log("---- ACCEPT CHALLENGE: " + invitation.challengeId);
      this.isPartyLeader = false;
      new AcceptChallengeRequest()
        .SetChallengeInstanceId(invitation.challengeId).Send(
        (response) =>
        {
          discordPartyId = invitation.discordPartyId;
          NotifyPartyLeaderJoinedParty(response.ScriptData.GetString("teamId"), invitation.challengeId);
        }, 
        (error) =>
        {
          this.isPartyLeader = true;
          Debug.Log("Error accepting challange: " + error.JSONString);
          OnPartyUpdated(GetActiveParty());
        });

      pendingInvitation = false;
    }

    /// <summary>
    /// Declines with no callback; pendingInvitation is cleared at once.
    /// </summary>
    public void DeclineInvitation(PartyInvitation invitation)
    {
      new DeclineChallengeRequest()
        .SetChallengeInstanceId(invitation.challengeId)
        .Send(null);

      pendingInvitation = false;
    }

    /// <summary>
    /// Changes only this account's member for the given controller, and does nothing when no such
    /// member exists. Other clients learn of the change through UPDATE_ROLE, which both leader and
    /// members apply to their remoteParty.
    /// </summary>
    public void UpdateRole(int inputId, PreferredRole role, bool selected)
    {
      Party party = GetActiveParty();

      PartyMember member = party.GetPartyMemberByUserIdInputId(GetAccount().userId, inputId);
      if(member != null)
      {
        member.preferredRole = role;
        member.preferredRoleSelected = selected;
        if(party.isRemoteParty)
        {
          var evt = new GSRequestData();
          evt.AddNumber("inputId", inputId);
          evt.AddNumber("role", (int)role);
          evt.AddBoolean("selected", selected);
          SendMessage("UPDATE_ROLE", evt);
        }

        NotifyPartyUpdated(party);
      }
    }

    /// <summary>
    /// Leader only. In a local party just that controller's entry is removed and the input is left
    /// alone; in a remote party the whole user is dropped through the platform.
    /// </summary>
    public void DropPlayerFromPartyOnly(string userId, int inputId)
    {
      if(isPartyLeader)
      {
        Party party = GetActiveParty();
        if(party.isRemoteParty)
        {
          DropPlayerRemotely(party, userId);
        }
        else
        {
          party.RemovePartyMember(userId, inputId);
          NotifyPartyUpdated(party);
        }
      }
    }

    /// <summary>
    /// Same as DropPlayerFromPartyOnly, except that in a local party it also releases the
    /// controller in the input manager. The default inputId of -1 is passed unchanged to
    /// RemovePartyMember and inputManager.DropPlayer.
    /// </summary>
    public void DropPlayer(string userId, int inputId = -1)
    {
      if(isPartyLeader)
      {
        Party party = GetActiveParty();
        if(party.isRemoteParty)
        {
          DropPlayerRemotely(party, userId);
        }
        else
        {
          party.RemovePartyMember(userId, inputId);
          NotifyPartyUpdated(party);
          gameManager.inputManager.DropPlayer(inputId);
        }
      }
    }

    /// <summary>
    /// A leader re-runs initializeGroupTeamRequest with setStatusToOnline, and its success Reset
    /// drops the remote party. A member leaves the team and resets only once the leave succeeds.
    /// Presence goes to Online at once either way.
    /// </summary>
    public void LeaveParty()
    {
      if(remoteParty != null)
      {
        if(isPartyLeader)
        {
          InitializeTeam(true);
        }
        else
        {
          SendLeaveTeamRequest();
        }
      }
      gameManager.platformClient.SetStatus(Status.Online);
    }

    /// <summary>
    /// Calls to this method are removed from builds that do not define DEBUG.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public void AcceptAllRoles()
    {
      if(isPartyLeader)
      {
        Party party = GetActiveParty();
        foreach(PartyMember partyMember in party.partyMembers)
        {
          partyMember.preferredRoleSelected = true;
        }
        NotifyPartyUpdated(party);
      }
    }

    /// <summary>
    /// Leader only; clears every member's selection and pushes the change out through
    /// NotifyPartyUpdated.
    /// </summary>
    public void UnselectRoles()
    {
      if(isPartyLeader)
      {
        Party party = GetActiveParty();
        foreach(PartyMember partyMember in party.partyMembers)
        {
          partyMember.preferredRoleSelected = false;
        }
        NotifyPartyUpdated(party);
      }
    }

    /// <summary>
    /// The preferred role is stored by the platform client, not in this class.
    /// </summary>
    public PreferredRole GetPreferredRole()
    {
      return platformClient.GetPreferredRole();
    }

    public void SetPreferredRole(PreferredRole role)
    {
      platformClient.SetPreferredRole(role);
    }

    /// <summary>
    /// Starts a status round, and leaves a round that is already running (nonzero timeout) alone.
    /// Members are asked with CHECK_STATUS, everyone's inMatch is cleared, statusCount restarts at
    /// 0, and the leader's own ping result later counts through ReceiveMemberStatus like any
    /// member's. Only the leader may call it.
    /// </summary>
    public void CheckPartyStatus()
    {
      if(isPartyLeader)
      {
        Party party = GetActiveParty();

        if (party.checkStatusTimeout == 0f)
        {
          if (party.isRemoteParty && PartyHasRemoteMembers(party))
          {
            SendMessage("CHECK_STATUS", null);
          }

          foreach (PartyMember partyMember in party.partyMembers)
          {
            partyMember.inMatch = false;
          }

          party.partyLeader.inMatch = false;
          party.statusCount = 0;
          // Example: a last Update time of 100 gives a deadline of 115. If statusCount has not
          // reached partyCount by then, Update raises OnReceivedPartyStatus(false).
          party.checkStatusTimeout = time + CheckPartyStatusTimeout;

          // The finished ping is picked up in Update and sent through SendMemberStatus.
          pingUtility.Start();
        }
      }
      else
      {
        Debug.LogError("Only the party leader can check status of the party");
      }
    }

    /// <summary>
    /// Zero marks no round running, so a late status report no longer completes it and Update
    /// raises no timeout.
    /// </summary>
    public void CancelCheckPartyStatus()
    {
      if(isPartyLeader)
      {
        Party party = GetActiveParty();
        party.checkStatusTimeout = 0f;
      }
    }

    /// <summary>
    /// For a member, a remote party always has someone else in it, namely the leader. A leader
    /// needs at least one member with a different user id. A local party always gives false.
    /// </summary>
    public bool PartyHasRemoteMembers(Party party)
    {
      if(party.isRemoteParty)
      {
        if(isPartyLeader)
        {
          string userId = GetAccount().userId;
          foreach(PartyMember partyMember in party.partyMembers)
          {
            if(partyMember.userId != userId)
            {
              return true;
            }
          }
        }
        else
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Counts member entries whose user id differs from this account, so a user who joined with
    /// several controller entries counts once per entry.
    /// </summary>
    public int RemotePartyMemberCount(Party party)
    {
      int count = 0;
      if(party.isRemoteParty)
      {
        string userId = GetAccount().userId;
        foreach(PartyMember partyMember in party.partyMembers)
        {
          if(partyMember.userId != userId)
          {
            count++;
          }
        }
      }
      return count;
    }

    public bool PartyMemberIsLocal(PartyMember partyMember)
    {
      return partyMember.userId == GetAccount().userId;
    }

    /// <summary>
    /// False only for a non-leader inside a remote party.
    /// </summary>
    public bool CanInviteFriendsToParty()
    {
      bool canInvite = false;
      if(!GetActiveParty().isRemoteParty || isPartyLeader)
      {
        canInvite = true;
      }
      return canInvite;
    }

    /// <summary>
    /// When CanInviteFriendsToParty allows inviting, offline friends and friends already in a game
    /// are rejected.
    /// </summary>
    public bool CanInviteFriendToParty(Account friend)
    {
      var canInvite = true; 

      if(CanInviteFriendsToParty())
      {
        if(!friend.online)
        {
          canInvite = false;
        }
        else if(friend.inGame)
        {
          canInvite = false;
        }
      }
      return canInvite;
    }

    /// <summary>
    /// Extra controllers can join only while there is no remote party and the local party has fewer
    /// than 8 members.
    /// </summary>
    public bool ControllersCanJoin()
    {
      bool canJoin = false;
      Party activeParty = GetActiveParty();
      if(activeParty != null && !activeParty.isRemoteParty && (activeParty.partyCount < 8))
      {
        canJoin = true;
      }
      return canJoin;
    }
    #endregion

    #region Events

    /// <summary>
    /// Drives the timed work each frame. It fails a status round once its deadline passes, starts a
    /// requested ping once UIManager exists, and forwards finished ping results. When no region
    /// answered the ping, the player picks one and it is sent with a latency of 1, or as an empty
    /// list if nothing is picked.
    /// </summary>
    public void Update(float time)
    {
      this.time = time;
      UIManager ui = UIManager.Instance;

      Party party = GetActiveParty();
      if (party != null)
      {
        // A timeout of 0 means no status round is running.
        if (party.checkStatusTimeout != 0f)
        {
          if (this.time >= party.checkStatusTimeout)
          {
            OnReceivedPartyStatus(false);
            party.checkStatusTimeout = 0f;
          }
        }

        // Stays pending across frames until UIManager.Instance exists.
        if (needsStatusUpdate && ui != null)
        {
          pingUtility.Start();
          needsStatusUpdate = false;
        }
      }

      // When pingUtility.Update returns true, its latency list is logged and sent.
      if (pingUtility.Update())
      {
        var latencyInfo = pingUtility.GetLatencyInfo();
        foreach(LatencyInfo lInfo in latencyInfo)
        {
          Debug.Log(lInfo.region + ": " + lInfo.latencyInMS);
        }

        if (latencyInfo.Count == 0)
        {
          if(ui != null)
          {
            ui.ShowRegionSelect(
              (RegionEndpoint region) =>
              {
                if(region != null)
                {
                  latencyInfo.Add(new LatencyInfo(region.region, 1));
                }
                SendMemberStatus(gameManager.inMatch, false, latencyInfo);
              });
          }
        }
        else
        {
          SendMemberStatus(gameManager.inMatch, false, latencyInfo);
        }
      }
    }
    #endregion

    #region Local Party

    /// <summary>
    /// On any change the local party is refreshed for the current account. Authed then sets up the
    /// server team; any other status drops back to the local party.
    /// </summary>
    private void AuthStatusUpdated(AuthStatus authStatus)
    {
      if(lastAuthStatus != authStatus)
      {
        InitializeLocalParty();
        if(authStatus == AuthStatus.Authed)
        {
          InitializeTeam();
        }
        else if(authStatus != AuthStatus.Authed)
        {
          Reset();
        }
      }
      lastAuthStatus = authStatus;
    }

    /// <summary>
    /// Searches only the local party and returns its member with this inputId, or null.
    /// </summary>
    public PartyMember GetPartyMemberFromInputId(int inputId)
    {
      PartyMember result = null;
      foreach(PartyMember pm in localParty.partyMembers)
      {
        for (int i = 0; i < ReInput.players.Players.Count; ++i)
        {
          var inputPlayer = ReInput.players.Players[i];
          if (pm.inputId == inputId)
          {
            result = pm;
            break;
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Adds the new controller to the local party and, when one exists, to the remote party too.
    /// Only a leader's remote update is broadcast by NotifyPartyUpdated.
    /// </summary>
    private void OnLocalPlayerJoined(int inputId)
    {
      var account = GetAccount();
      localParty.AddPartyMembers(account.userId, account.displayName, new List<int>() {inputId}, GetPreferredRole());
      NotifyPartyUpdated(localParty);

      if(remoteParty != null)
      {
        remoteParty.AddPartyMembers(account.userId, account.displayName, new List<int>(){inputId}, GetPreferredRole());
        NotifyPartyUpdated(remoteParty);
      }
    }

    /// <summary>
    /// Delegates to DropPlayerFromPartyOnly, so nothing happens unless this client is leader.
    /// </summary>
    private void OnLocalPlayerLeft(int inputId)
    {
      var account = GetAccount();
      this.DropPlayerFromPartyOnly(account.userId, inputId);
    }

    /// <summary>
    /// Every party change passes through here. The leader of a remote party broadcasts the whole
    /// party as JSON in PARTY_UPDATED, and members replace their remoteParty with it. Every client
    /// reports the member count to the platform and raises OnPartyUpdated.
    /// </summary>
    void NotifyPartyUpdated(Party party)
    {
      if(party.isRemoteParty && isPartyLeader)
      {
        var evt = new GSRequestData();
        string json = JsonConvert.SerializeObject(party);

        evt.AddString("party", json);
        SendMessage("PARTY_UPDATED", evt);
        platformClient.SetPartyMemberCount(party.partyCount);
      }
      platformClient.SetPartyMemberCount(party.partyCount);
      OnPartyUpdated(party);
    }

    /// <summary>
    /// Stamps every local member with the current account's id and name, so controllers added
    /// before sign-in follow the account. When there is no account the party is left unstamped.
    /// Reset at the end drops any remote party.
    /// </summary>
    void InitializeLocalParty()
    {
      Account account = GetAccount();

      if (localParty == null)
      {
        localParty = new Party();
      }

      if (account != null)
      {
        if (localParty.partyLeader == null)
        {
          localParty.AddPartyLeader(account.userId, account.displayName, GetPreferredRole());
        }

        foreach (PartyMember pm in localParty.partyMembers)
        {
          pm.userId = account.userId;
          pm.displayName = account.displayName;
        }
      }
      Reset();
      NotifyPartyUpdated(localParty);
    }

    #endregion

    private IPlatformClient GetPlatformClient()
    {
      return gameManager.platformClient;
    }

    /// <summary>
    /// Can be null before sign-in, which is why InitializeLocalParty, Reset and ReceivedMessage
    /// check it.
    /// </summary>
    private Account GetAccount()
    {
      return GetPlatformClient().GetAccount();
    }

    #region GameSparks Events

    /// <summary>
    /// Assigns the challenge issued, expired, withdrawn and declined listeners and the team chat
    /// listener; the script listener is added with += instead.
    /// </summary>
    void RegisterListeners()
    {
      ChallengeIssuedMessage.Listener = (ChallengeIssuedMessage message) =>
      {
        Debug.Log("PartyManager: ChallengeIssuedMessage received shortcode: " + message.Challenge.ShortCode);
        Debug.Log("PartyManager: Before Deserialize Message");
        // Parsed for every issued challenge; the joinGroup branch reads only discordPartyId from
        // it.
        var msgObject = JsonConvert.DeserializeObject<ChallengeMessage>(message.Message);
        Debug.Log("PartyManager: DiscordId: xxx" + msgObject.discordPartyId + "xxx - playerCount: " + msgObject.playerCount);
        if (message.Challenge.ShortCode == CHALLENGE_REQUEST_TO_JOIN_SHORTCODE)
        {
          Debug.Log("PartyManager: ChallengeIssuedMessage Listener REQUEST TO JOIN FROM MESSAGE: " + message.Message);
          // Requests for another party id, or any request while this client has no id, are ignored
          // without a reply.
          if(discordPartyId != null && msgObject.discordPartyId == discordPartyId)
          {
            // Turns the local party into a remote one led by this client if there is none yet.
            CreateRemoteParty();

            // The requester's controller count is checked against free slots; when it does not
            // fit, the challenge is declined and a notice shown.
            if (remoteParty.CanAddPlayerCount(msgObject.playerCount))
            {
              new AcceptChallengeRequest()
                .SetChallengeInstanceId(message.Challenge.ChallengeId).Send(
                (response) =>
                {
                  this.isPartyLeader = true;
                  Debug.Log("---- ACCEPT DISCORD CHALLENGE SUCCESS, Sending message");
                  var requestData = new GSRequestData();
                  requestData.AddString("teamId", response.ScriptData.GetString("teamId"));
                  requestData.AddString("userId", message.Challenge.Challenger.Id);
                  requestData.AddString("discordPartyId", discordPartyId);
                  // The requester learns of acceptance from this team message. It handles the
                  // message in its leader branch, because it still leads its own local party, and
                  // acts only when userId matches its account.
                  SendMessage(ExternalPartyJoinSuccessMessage, requestData);
                },
                (error) =>
                {
                  Debug.Log("Error accepting challange: " + error.JSONString);
                  OnPartyUpdated(GetActiveParty());
                });
            }
            else
            {
              new DeclineChallengeRequest()
                .SetChallengeInstanceId(message.Challenge.ChallengeId).Send(
                (response) => 
                {
                  Debug.Log("PartyManager: Decline Request to Join Group Success");
                  gameManager.notificationManager.ShowNotification("Unable to Add to Party", "Not enough open slots to join " + message.Challenge.Challenger.Name);
                },
                (error) =>
                {
                  Debug.Log("PartyManager: Decline Request to Join Group Error");
                });
            }
          }
          else
          {
            Debug.Log("---- PARTY ID DID NOT MACH");
          }
        }
        else if (message.Challenge.ShortCode == CHALLENGE_JOIN_GROUP_SHORTCODE)
        {
          // Built from the server's groupTeamId, the challenge id, the inviter's name and the
          // party id carried in the message body.
          PartyInvitation invitation = new PartyInvitation(
            message.ScriptData.GetString("groupTeamId"),
            message.Challenge.ChallengeId,
            message.Challenge.Challenger.Name,
            msgObject.discordPartyId);
          // Invites are ignored while already in a remote party or in a match. Otherwise they are
          // accepted at once when cvars.autoAcceptInvites is set, or else raised for the UI to ask
          // the player.
          if(!GetActiveParty().isRemoteParty && !gameManager.inMatch)
          {
            if (gameManager.cvars.autoAcceptInvites)
            {
              this.AcceptInvitation(invitation);
            }
            else
            {
              OnReceivedPartyInvitation(invitation);
            }
          }
        }
      };

      // The leader marks every challenged friend except itself Online again and shows an expiry
      // notice; a member only closes any open overlay.
      ChallengeExpiredMessage.Listener = (ChallengeExpiredMessage message) =>
      {
        if(isPartyLeader)
        {
          string userId = GetAccount().userId;
          foreach(var challenged in message.Challenge.Challenged)
          {
            if(userId != challenged.Id)
            {
              var friend = platformClient.FriendByUserId(challenged.Id);
              if(friend != null)
              {
                UpdateFriendPartyStatus(friend, Status.Online);

                DisplayInviteExpiredPartyNotification(friend.profile.displayName);
              }
            }
          }
        }
        else
        {
          var ui = UIManager.Instance;
          if(ui != null)
          {
            ui.CloseOverlay(false);
          }
        }
      };

      // Shows the disbanded notice and closes any open overlay; party state is not changed here.
      ChallengeWithdrawnMessage.Listener = message => 
      {
        GameManager.GMInstance.notificationManager.ShowNotification("Party Disbanded", "The group leader has disbanded the party");

        var ui = UIManager.Instance;
        if(ui != null)
        {
          ui.CloseOverlay(false);
        }
      };

      /* Challenge Declined */
      ChallengeDeclinedMessage.Listener = (ChallengeDeclinedMessage message) =>
      {
        Debug.Log("Challenge declined!: " + message.Challenge.ShortCode);
        // A declined invite returns the friend to Online with a notice; a declined join request
        // means the leader had no room.
        if (message.Challenge.ShortCode == CHALLENGE_JOIN_GROUP_SHORTCODE)
        {
          foreach(var declined in message.Challenge.Declined)
          {
            var friend = platformClient.FriendByUserId(declined.Id);
            if(friend != null)
            {
              UpdateFriendPartyStatus(friend, Status.Online);

              DisplayInviteExpiredPartyNotification(friend.profile.displayName);
            }
          }
        }
        else if(message.Challenge.ShortCode == CHALLENGE_REQUEST_TO_JOIN_SHORTCODE)
        {
          Debug.Log("Challenge declined FOR REQUEST TO JOIN");
          gameManager.notificationManager.ShowNotification("Unable to Join Party", "Not enough open slots to join");
        }
      };

      /* Team Chat Event */
      TeamChatMessage.Listener = ReceivedMessage;

      // Added with += rather than assigned, so other script listeners stay registered.
      ScriptMessage.Listener += GameSparksScriptListener;
    }

    /// <summary>
    /// Only matchmakingTicketStatusUpdate script messages are handled: their JSON is deserialized
    /// and forwarded to subscribers.
    /// </summary>
    void GameSparksScriptListener(ScriptMessage message)
    {
      var extCode = message.ExtCode;

      if(extCode == "matchmakingTicketStatusUpdate")
      {
        GameLogic.WebService.Model.MatchmakingTicketStatusUpdate update = JsonConvert.DeserializeObject<GameLogic.WebService.Model.MatchmakingTicketStatusUpdate>(message.Data.JSON);
        OnMatchmakingTicketStatusUpdate(update);
      }
    }


    /// <summary>
    /// Completes a status round once statusCount equals partyCount. The party is ready only if
    /// nobody is in a match and every member reported at least one region latency. Example: with
    /// three members where one reported an empty list, OnReceivedPartyStatus(false) is raised.
    /// Clearing the timeout first makes later reports do nothing.
    /// </summary>
    private void ValidatePartyStatus(Party party)
    {
      if (party.checkStatusTimeout != 0f)
      {
        if (party.statusCount == party.partyCount)
        {
          party.checkStatusTimeout = 0f;

          bool ready = true;
          foreach (PartyMember p in party.partyMembers)
          {
            if (p.inMatch || (p.GetLatencyInfo().Count == 0))
            {
              ready = false;
              break;
            }
          }

          OnReceivedPartyStatus(ready);
        }
      }
    }

    #endregion

    #region GameSparks Team Chat

    /// <summary>
    /// Sends nothing outside a remote party. The payload, with messageType added, is sent as team
    /// chat to remoteParty.teamId and the send result is ignored. A caller's GSRequestData gets the
    /// messageType key added in place.
    /// </summary>
    private void SendMessage(string messageType, GSRequestData data = null)
    {
      if(remoteParty != null)
      {
        Debug.Log(" --- SENDING MESSAGE --- " + messageType);
        if(data == null)
        {
          data = new GSRequestData();
        }
        data.AddString("messageType", messageType);

        new SendTeamChatMessageRequest()
          .SetTeamId(remoteParty.teamId)
          .SetMessage(data.JSON)
          .Send((sendMsgSuccess) =>
          {
          });
      }
    }

    /// <summary>
    /// A member's remoteParty has no leader until the first PARTY_UPDATED arrives, so until then
    /// the sender is accepted when teamId starts with its id.
    /// </summary>
    private bool IsFromPartyLeader(TeamChatMessage message)
    {
      if (remoteParty == null || string.IsNullOrEmpty(message.FromId))
      {
        return false;
      }
      if (remoteParty.partyLeader != null)
      {
        return message.FromId == remoteParty.partyLeader.userId;
      }
      return remoteParty.teamId != null && remoteParty.teamId.StartsWith(message.FromId);
    }

    /// <summary>
    /// Skips messages from this account, then dispatches on messageType. A leader handles joins,
    /// leaves and status reports; a member handles the leader's commands, most of them only when
    /// they pass IsFromPartyLeader. UPDATE_ROLE is applied on both sides.
    /// </summary>
    void ReceivedMessage(TeamChatMessage message)
    {
      var account = GetAccount();
      if (account != null && message.FromId != account.userId)
      {
        var data = new GSRequestData(message.Message);

        string messageType = data.GetString("messageType");
        Debug.Log(" --- RECEIVED MESSAGE --- " + messageType);

        Debug.Log("---- IS PARTY LEADER: " + this.isPartyLeader.ToString());

        if (isPartyLeader)
        {
          if (messageType == ExternalPartyJoinSuccessMessage)
          {
            string userId = data.GetString("userId");
            string teamId = data.GetString("teamId");
            string discordPartyId = data.GetString("discordPartyId");

            Debug.Log("---- RECEIVED EXTERNAL SUCCESS MESSAGE: " + userId + " vs account ID: " + GetAccount().userId);

            // Only the client named in the message switches to member and joins the team; without
            // a challenge id, no invite is removed from the leader's list.
            if(userId == GetAccount().userId)
            {
              this.isPartyLeader = false;
              this.discordPartyId = discordPartyId;
              NotifyPartyLeaderJoinedParty(teamId, null);
            }
          }
          else if (messageType == "JOINED_TEAM")
          {
            // Stops tracking the accepted invite so it is not withdrawn later.
            string challengeId = data.GetString("challengeId");
            if (challengeId != null)
            {
              issuedChallengeIds.Remove(challengeId);
            }

            string userId = message.FromId;
            string name = data.GetString("displayName");
            List<int> inputIds = data.GetIntList("inputIds");
            // role must be present, because .Value on an empty int? throws.
            PreferredRole role = (PreferredRole)data.GetInt("role").Value;

            // Joiners arriving while AcceptingPlayerInvites is false are dropped through the
            // platform instead of added.
            if (gameManager.AcceptingPlayerInvites())
            {
              this.UserJoinedParty(userId, name, inputIds, role);
              DisplayJoinedPartyNotification(name);
            }
            else
            {
              Debug.Log("---- DROPPING PLAYER DUE TO BEING IN MATCH");
              platformClient.DropPlayerFromParty(userId, null);
            }
          }
          else if (messageType == "LEFT_TEAM")
          {
            this.UserLeftParty(message.FromId);
          }
          else if (messageType == "MEMBER_STATUS")
          {
            // A missing inMatch counts as false.
            bool? inMatchValue = data.GetBoolean("inMatch");
            bool inMatch = false;
            if (inMatchValue != null)
            {
              inMatch = (bool)inMatchValue;
            }

            List<LatencyInfo> latencyInformation = new List<LatencyInfo>();
            // Each entry is rebuilt from its region and latencyInMS fields.
            foreach(var latencyData in data.GetGSDataList("latencyInfo"))
            {
              var lInfo = new LatencyInfo(latencyData.GetString("region"), (int)latencyData.GetInt("latencyInMS"));
              latencyInformation.Add(lInfo);
            }

            ReceiveMemberStatus(message.FromId, inMatch, latencyInformation);
          }
        }
        else
        {
          // Computed once because most member-side messages are honoured only from the leader.
          bool fromLeader = IsFromPartyLeader(message);
          if (messageType == HeartbeatMessage && fromLeader)
          {
            // Restarts the member's timeout count in CheckHeartbeatEnumerator.
            timeSinceLastHeartbeat = 0f;
          }
          else if (messageType == "JOINED_SERVER" && fromLeader)
          {
            string ticketId = data.GetString("ticketId");
            int? matchType = data.GetInt("matchType");

            this.EndHeartbeats();
            // The heartbeat check ends here because the match connection takes over from the
            // party.
            OnReceivedTicketIdToConnectTo(ticketId, (MatchType)matchType);
          }
          else if (messageType == "JOINED_TEAM")
          {
            string name = data.GetString("displayName");
            DisplayJoinedPartyNotification(name);
          }
          else if (messageType == "STARTED_MATCHMAKING" && fromLeader)
          {
            int? estimatedWaitTime = data.GetInt("waitTime");
            if (estimatedWaitTime != null)
            {
              remoteParty.estimatedWaitTime = (int)estimatedWaitTime;
            }
            else
            {
              remoteParty.estimatedWaitTime = 0;
            }

            int? activeGames = data.GetInt("activeGames");
            if (activeGames != null)
            {
              remoteParty.activeGames = (int)activeGames;
            }
            else
            {
              remoteParty.activeGames = 0;
            }

            int? currentTickets = data.GetInt("currentTickets");
            if (currentTickets != null)
            {
              remoteParty.currentTickets = (int)currentTickets;
            }
            else
            {
              remoteParty.currentTickets = 0;
            }

            OnPartyLeaderStartedMatchmaking();
          }
          else if (messageType == "STARTED_ROLE_SELECT" && fromLeader)
          {
            OnPartyLeaderStartedRoleSelect();
          }
          else if (messageType == "PARTY_UPDATED" && fromLeader)
          {
            // The whole party is replaced with the leader's copy. isPartyLeader is false here, so
            // NotifyPartyUpdated only refreshes the UI and does not broadcast again.
            this.remoteParty = JsonConvert.DeserializeObject<Party>(data.GetString("party"));
            NotifyPartyUpdated(remoteParty);
          }
          else if (messageType == "LEFT_TEAM")
          {
            // A leave by the leader ends the party for this member; a leave by anyone else only
            // shows a notice.
            if(this.InRemoteParty())
            {
              if(message.FromId == remoteParty.partyLeader.userId)
              {
                Logger.Log.Debug("--- PartyDisband from LEFT_TEAM");

                PartyDisbanded();
              }
              else
              {
                DisplayLeftPartyNotification(message.FromId);
              }
            }
          }
          else if (messageType == "DROP_PLAYER")
          {
            var userId = data.GetString("userId");

            // Honoured only when the sender's id prefixes teamId, the same test IsFromPartyLeader
            // uses before the leader is known.
            if(userId == GetAccount().userId && remoteParty.teamId.StartsWith(message.FromId))
            {
              gameManager.notificationManager.ShowNotification("Removed from Party", "You were removed from the party");
              Reset();
            }
          }
          else if (messageType == "PARTY_ERROR" && fromLeader)
          {
            var error = data.GetString("error");
            OnPartyError(error);
          }
          else if (messageType == "RETURN_TO_MAIN_MENU" && fromLeader)
          {
            OnReturnToMainMenu();
          }
          else if (messageType == "CHECK_STATUS" && fromLeader)
          {
            // A member in a match that is not the custom match lobby answers at once with inMatch
            // true and no latency, so the leader's round ends not ready. Otherwise it replies only
            // if cvars.respondToCheckStatus is set, by pinging first through needsStatusUpdate.
            bool canRespond = true;
            if(gameManager.inMatch)
            {
              var client = gameManager.currentClient;
              if(client != null)
              {
                if(client.gameLogic.gameState.gameMode != GameState.GameMode.CustomMatchLobby)
                {
                  canRespond = false;
                }
              }
            }

            if (canRespond)
            {
              if (gameManager.cvars.respondToCheckStatus)
              {
                needsStatusUpdate = true;
              }
            }
            else
            {
              SendMemberStatus(gameManager.inMatch, true, new List<LatencyInfo>());
            }
          }
          else if (messageType == "CUSTOM_MATCH_READY")
          {
            string fromId = message.FromId;
            string userId = data.GetString("userId");
            
            // Acts only when the message comes from the known leader and names this account.
            if(fromId == remoteParty.partyLeader.userId && userId == GetAccount().userId)
            {
              EndHeartbeats();
              OnReceivedCustomMatchReady();
            }
          }
          else if (messageType == "REMATCH_SELECTION" && message.FromId == remoteParty.partyLeader.userId)
          {
            bool? selectedRematchData = data.GetBoolean("wantsRematch");
            if(selectedRematchData != null)
            {
              OnRematchSelectionReceived((bool)selectedRematchData);
            }
          }
        }

        // Runs for leader and member alike. The sender's member with that controller gets the new
        // role, and on the leader NotifyPartyUpdated then broadcasts the change to everyone.
        if(messageType == "UPDATE_ROLE")
        {
          int? inputId = data.GetInt("inputId");
          int? role = data.GetInt("role");
          bool? selected = data.GetBoolean("selected");

          if(inputId != null && role != null && selected != null)
          {
            PartyMember member = remoteParty.GetPartyMemberByUserIdInputId(message.FromId, (int)inputId);
            if(member != null)
            {
              member.preferredRole = (PreferredRole)role;
              member.preferredRoleSelected = (bool)selected;
              NotifyPartyUpdated(remoteParty);
            }
          }
        }
      }
    }
    #endregion

    #region Party Disbanded
    /// <summary>
    /// Used both for the leader leaving and for a missed heartbeat. Presence goes to Online,
    /// heartbeats stop and Reset drops the remote party before subscribers are told.
    /// </summary>
    void PartyDisbanded()
    {
      GameManager.GMInstance.notificationManager.ShowNotification("Party Disbanded", "The group leader has disbanded the party");
      platformClient.SetStatus(Status.Online);
      EndHeartbeats();
      Reset();
      OnReceivedPartyDisbanded();
    }
    #endregion

    #region Party Leader - Remote Party
    /// <summary>
    /// Runs on the game manager's coroutine host so the wait below can span frames.
    /// </summary>
    void SendMemberStatus(bool inMatch, bool immediate, List<LatencyInfo> latencyInfo)
    {
      gameManager.StartCoroutine(SendMemberStatusAsync(inMatch, immediate, latencyInfo));
    }

    /// <summary>
    /// Unless immediate, it waits until levelId equals 9 and no scene is loading, and gives up
    /// after 20 s of scaled time. Example: at a Time.deltaTime of 0.02 the wait lasts up to about
    /// 1000 frames. The leader records its own status directly; a member sends gameManager.inMatch
    /// and its latency list as MEMBER_STATUS.
    /// </summary>
    IEnumerator SendMemberStatusAsync(bool inMatch, bool immediate, List<LatencyInfo> latencyInfo)
    {
      if (!immediate)
      {
        float timeout = 20f;
        while (gameManager.levelId != 9 || gameManager.loadingScene)
        {
          if (timeout >= 0f)
          {
            timeout -= Time.deltaTime;
            yield return null;
          }
          else
          {
            Debug.Log("----- SENDING MEMBER STATUS TIMEOUT");
            yield break;
          }
        }
      }

      if (GetActiveParty() != null)
      {
        if (isPartyLeader)
        {
          ReceiveMemberStatus(platformClient.GetAccount().userId, inMatch, latencyInfo);
        }
        else
        {
          var evt = new GSRequestData();
          evt.AddBoolean("inMatch", gameManager.inMatch);

          List<GSData> encodedLatency = new List<GSData>();
          foreach(LatencyInfo lInfo in latencyInfo)
          {
            GSData pingInfo = new GSData();
            pingInfo.BaseData["region"] = lInfo.region;
            pingInfo.BaseData["latencyInMS"] = lInfo.latencyInMS;
            encodedLatency.Add(pingInfo);
          }
          evt.AddObjectList("latencyInfo", encodedLatency);

          SendMessage("MEMBER_STATUS", evt);
        }
      }
    }

    /// <summary>
    /// Updates every member entry for the user and raises statusCount once per entry; for example,
    /// a user with two controller entries adds 2. It then checks whether the round is complete.
    /// </summary>
    void ReceiveMemberStatus(string userId, bool inMatch, List<LatencyInfo> latencyInfo)
    {
      Party party = GetActiveParty();
      if (party != null)
      {
        List<PartyMember> members = party.GetPartyMembersByUserId(userId);
        foreach (PartyMember member in members)
        {
          member.inMatch = inMatch;
          member.SetLatencyInfo(latencyInfo);
          party.statusCount++;
        }
        ValidatePartyStatus(party);
      }
    }
    #endregion

    #region Party Member - Remote Party
    /// <summary>
    /// remoteParty must be set before SendMessage, which sends nothing without it. The party starts
    /// with only teamId; its members and leader arrive with the leader's next PARTY_UPDATED.
    /// JOINED_TEAM carries all active controller ids and the preferred role so the leader can add
    /// them.
    /// </summary>
    void NotifyPartyLeaderJoinedParty(string teamId, string challengeId)
    {
      Debug.Log("---- JOINED TEAM");
      remoteParty = new Party();
      remoteParty.isRemoteParty = true;
      remoteParty.teamId = teamId;

      var account = GetAccount();

      var evt = new GSRequestData();
      evt.AddString("displayName", account.displayName);
      evt.AddString("challengeId", challengeId);
      evt.AddNumberList("inputIds", gameManager.inputManager.ActiveInputIds());
      evt.AddNumber("role", (int)GetPreferredRole());
      SendMessage("JOINED_TEAM", evt);

      gameManager.voiceChatManager.ConnectToPartyVoiceChannel(remoteParty);

      gameManager.notificationManager.ShowNotification("Party", "You have joined the party");
      gameManager.platformClient.SetStatus(Status.Member);
    }

    /// <summary>
    /// Reset runs only after the server confirms the leave; on failure the client stays in the
    /// party.
    /// </summary>
    void SendLeaveTeamRequest()
    {
      new LeaveTeamRequest()
        .SetTeamId(remoteParty.teamId).Send(
        (success) =>
        {
          LeftTeam();
        },
        (error) =>
        {
          Debug.Log("---- JOIN TEAM FAILED");
        });
    }
    #endregion

    #region User Events
    /// <summary>
    /// Returns this client to its local party.
    /// </summary>
    void LeftTeam()
    {
      Debug.Log("Left team");
      Reset();
    }
    #endregion

    #region Team Leader Events
    /// <summary>
    /// Leader side. All of the joiner's controllers are added if they fit, otherwise the user is
    /// dropped, and a joiner arriving after remoteParty was cleared is dropped too. The friend's
    /// status becomes Member only on success.
    /// </summary>
    void UserJoinedParty(string userId, string displayName, List<int> inputIds, PreferredRole role)
    {
      if(remoteParty != null)
      {
        bool addSuccess = false;
        if (remoteParty.CanAddPlayerCount(inputIds.Count))
        {
          Debug.Log("User joined party: " + userId);
          remoteParty.AddPartyMembers(userId, displayName, inputIds, role);
          NotifyPartyUpdated(remoteParty);
          addSuccess = true;
        }
        else
        {
          Debug.Log("Can't add " + displayName);
          DropPlayer(userId);
        }
        if(addSuccess)
        {
          Account friend = platformClient.FriendByUserId(userId);
          if(friend != null)
          {
            UpdateFriendPartyStatus(friend, Status.Member);
          }
        }
  
      }
      else
      {
        Debug.Log("User accepted invitation after disbanding party. Dropping...");
        DropPlayer(userId);
      }
    }

    /// <summary>
    /// Changes the friend's profile status and tells subscribers; nothing is sent to the server
    /// here.
    /// </summary>
    void UpdateFriendPartyStatus(Account friend, Status status)
    {
      friend.profile.status = status;

      OnFriendPartyStatusChanged(friend);
    }

    /// <summary>
    /// Leader side: the friend returns to Online, a notice shows, and all of the user's entries are
    /// removed and broadcast.
    /// </summary>
    void UserLeftParty(string userId)
    {
      if(remoteParty != null)
      {
        Account friend = platformClient.FriendByUserId(userId);
        if(friend != null)
        {
          UpdateFriendPartyStatus(friend, Status.Online);
        }
        else
        {
          Debug.LogError("This friend does not exist in our friends list!");
        }

        DisplayLeftPartyNotification(friend);
        remoteParty.RemovePartyMembers(userId);
        NotifyPartyUpdated(remoteParty);
      }
    }

    /// <summary>
    /// Looks the user up by controller 0 and marks them Dropping, so a repeat call sends nothing
    /// more while a drop is pending. On success the user is removed through UserLeftParty; on
    /// failure the state goes back to Normal so the drop can be retried. A user with no
    /// controller-0 entry is not dropped.
    /// </summary>
    void DropPlayerRemotely(Party party, string userId)
    {
      Debug.Log("---- DROP PLAYER REMOTELY");

      bool dropping = false;

      PartyMember partyMember = party.GetPartyMemberByUserIdInputId(userId, 0);
      if (partyMember != null)
      {
        if (partyMember.state == PartyMember.State.Normal)
        {
          dropping = true;
          partyMember.state = PartyMember.State.Dropping;
        }
        if (dropping)
        {
          platformClient.DropPlayerFromParty(userId, (success) =>
          {
            if (success)
            {
              Debug.Log("--- DROP PLAYER REMOTELY SUCCESS");
              UserLeftParty(userId);
            }
            else
            {
              PartyMember partyMemberRetry = party.GetPartyMemberByUserIdInputId(userId, 0);
              if (partyMemberRetry != null && partyMemberRetry.state == PartyMember.State.Dropping)
              {
                partyMemberRetry.state = PartyMember.State.Normal;
              }
            }
          });
        }
      }
    }
    #endregion

    #region Notifications
    void DisplayJoinedPartyNotification(string displayName)
    {
      gameManager.notificationManager.ShowNotification(displayName + " Joined", displayName + " has joined your party");

      // The join sound plays only while voice chat is off.
      if(!gameManager.voiceChatManager.enabled)
      {
        SoundManager.PlaySFX(gameManager.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.friendAccept));
      }
    }

    void DisplayInviteExpiredPartyNotification(string displayName)
    {
      gameManager.notificationManager.ShowNotification(displayName + " Unavilable", displayName + " invite has been cancelled.");

      SoundManager.PlaySFX(gameManager.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.friendDecline));
    }

    /// <summary>
    /// Looks up the friend by user id; the Account overload handles a null result.
    /// </summary>
    void DisplayLeftPartyNotification(string userId)
    {
      var friend = platformClient.FriendByUserId(userId);
      DisplayLeftPartyNotification(friend);
    }

    /// <summary>
    /// Falls back to the name "Player" when the user is not in the friends list.
    /// </summary>
    void DisplayLeftPartyNotification(Account friend)
    {
      string name = null;
      if(friend != null)
      {
        name = friend.displayName;
      }
      else
      {
        name = "Player";
      }

      string title = name + " Left";
      string description = name + " has left the party";

      gameManager.notificationManager.ShowNotification(title, description);
    }
    #endregion

    /// <summary>
    /// Returns to a local-only party led by this client. A running status round on the active party
    /// is set to a deadline of 0.1, so any Update at time 0.1 or later ends it as not ready.
    /// Friends are marked Online except for test accounts, voice chat leaves the party channel, and
    /// outstanding invite ids are forgotten.
    /// </summary>
    void Reset()
    {
      Party party = GetActiveParty();
      if (party != null)
      {
        if(party.checkStatusTimeout > 0f)
        {
          party.checkStatusTimeout = 0.1f;
        }
      }

      if (localParty != null)
      {
        Account account = GetAccount();
        if (isPartyLeader && !isTestAccount && account != null)
        {
          foreach (Account friend in platformClient.GetFriends())
          {
            UpdateFriendPartyStatus(friend, Status.Online);
          }
        }

        this.remoteParty = null;
        this.isPartyLeader = true;
        needsStatusUpdate = false;
        NotifyPartyUpdated(localParty);
        gameManager.voiceChatManager.DisconnectFromPartyVoiceChannel();
      }

      issuedChallengeIds.Clear();
    }

    /// <summary>
    /// Works only when GameSparks reports the session as authenticated. It sends the outstanding
    /// invite ids and setStatusToOnline as 1 or 0 to initializeGroupTeamRequest. On success it
    /// resets, then invites every friend when cvars.autoInviteFriends is set.
    /// </summary>
    void InitializeTeam(bool setStatusToOnline = false)
    {
      if(GS.Authenticated)
      {
        var setStatusToOnlineValue = setStatusToOnline ? 1 : 0;

        new LogEventRequest()
          .SetEventKey("initializeGroupTeamRequest")
          .SetEventAttribute("challengeIds", issuedChallengeIds)
          .SetEventAttribute("setStatusToOnline", setStatusToOnlineValue).Send(
          (success) =>
          {
            Debug.Log("---- INIT TEAM SUCCESS ----");
            Reset();

            if(gameManager.cvars.autoInviteFriends)
            {
              foreach(Account friend in platformClient.GetFriends())
              {
                InviteFriendToParty(friend);
              }
            }
          },
          (e) =>
          {
            Debug.Log("---- INIT TEAM ERROR ----");
          });
      }
    }

    /// <summary>
    /// Handler signatures for the events declared at the top of the class.
    /// </summary>
    public delegate void AskToJoinRequestReceived(DiscordUtility.AskToJoinRequest request);
    public delegate void FriendPartyStatusChanged(Account friend);
    public delegate void MatchmakingTicketStatusUpdate(GameLogic.WebService.Model.MatchmakingTicketStatusUpdate ticket);
    public delegate void PartyError(string error);
    public delegate void PartyLeaderStartedMatchmaking();
    public delegate void PartyLeaderStartedRoleSelect();
    public delegate void PartyUpdated(Party party);
    public delegate void ReceivedCustomMatchReady();
    public delegate void ReceivedPartyDisbanded();
    public delegate void ReceivedPartyInvitation(PartyInvitation invitation);
    public delegate void ReceivedPartyStatus(bool allReady);
    public delegate void ReceivedTicketIdToConnectTo(string ticketId, MatchType matchType);
    public delegate void RematchSelectionReceived(bool wantsRematch);
    public delegate void ReturnToMainMenu();
  }
}
