/*
 * Gets the local party into an online match in one of three ways: a matchmaking ticket run through
 * MatchmakerClient, a direct request to the findmatch or custom-match endpoints, or a straight
 * connection to a configured address when ServerSettings sets bypassGamelift. The matchmaking,
 * custom-match and find-match paths all end in ConnectToServer, which hands a Connection to the
 * RemoteNetworkManager. Success is reported only when that manager raises OnConnectedToServer, and
 * failures arrive as MatchmakerClient.Error values on OnJoinedRoomFailure. Party events let other
 * members follow the leader's ticket or custom match, while CheckForRankedReconnect hands its
 * connection to a caller callback instead. Initialize must run before any other call.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using GameLogic.WebService.Model;
using GameLogic;
using BradeVik.KillerQueenX;
using NetCode.IO;
using NetLib;
using UnityEngine;
using UnityEngine.Networking;
using Player = GameLogic.WebService.Model.Player;

public class MatchFinder : MonoBehaviour
{
    public delegate void JoinedRoomEvent();
    /// <summary>
    /// Each event starts with a no-op handler, so the class raises it without a null check even
    /// when nothing has subscribed.
    /// </summary>
    public event JoinedRoomEvent OnJoinedRoomSuccess = () => { };

    public delegate void JoinedRoomError( MatchmakerClient.Error error );
    public event JoinedRoomError OnJoinedRoomFailure = ( _ ) => { };
    
    public delegate void StateUpdate( MatchmakerClient.State state );
    public event StateUpdate OnStateUpdate = ( _ ) => { };
    
    /// <summary>
    /// Set by Initialize. Nearly every method reads the party, the account and the auth headers
    /// through it, so none of them work before Initialize.
    /// </summary>
    public GameManager gameManager;

    /// <summary>
    /// Built as a field initializer, so its constructor subscribes to
    /// GameManager.GMInstance.partyManager as soon as this component is created, and GMInstance
    /// must already exist by then. OnDestroy calls Destroy to remove that subscription.
    /// </summary>
    public MatchmakerClient matchmakerClient = new MatchmakerClient();
    
    private RemoteNetworkManager remoteNetworkManager;

    /// <summary>
    /// Holds the cancel flag of the most recent FindMatchOnServer call. Cancel can only reach that
    /// one, and FindMatchOnServerCR sets it back to null when it ends.
    /// </summary>
    private FindMatchRequest findMatchRequest;

    /// <summary>
    /// bypassGamelift, ipAddress and port are loaded from ServerSettings in Initialize and decide
    /// which path FindMatch takes.
    /// </summary>
    private bool bypassGamelift = false;
    private string ipAddress;
    private ushort port;

    /// <summary>
    /// Pairs the web request with a flag that Cancel sets; FindMatchOnServerCR checks it every
    /// frame while the request is in flight.
    /// </summary>
    class FindMatchRequest
    {
        public FindMatch.Request webRequest;
        public bool cancel;
    }

    /// <summary>
    /// Undoes the subscriptions made in Initialize. It reads gameManager.partyManager without a
    /// null check, so it assumes Initialize has run.
    /// </summary>
    private void OnDestroy()
    {
        gameManager.partyManager.OnReceivedTicketIdToConnectTo -= OnReceivedTicketIdToConnectTo;
        gameManager.partyManager.OnReceivedCustomMatchReady -= OnReceivedCustomMatchReady;
        matchmakerClient.OnStateUpdate -= MatchmakerClientOnStateUpdate;
        matchmakerClient.Destroy();

        if ( remoteNetworkManager != null ) {
            remoteNetworkManager.OnConnectedToServer -= ConnectedToServer;
        }
    }

    public void Initialize(GameManager gameManager) {

        this.gameManager = gameManager;
        this.remoteNetworkManager = gameManager.remoteNetworkManager;

        remoteNetworkManager.OnConnectedToServer += ConnectedToServer;
        this.gameManager.partyManager.OnReceivedTicketIdToConnectTo += OnReceivedTicketIdToConnectTo;
        this.gameManager.partyManager.OnReceivedCustomMatchReady += OnReceivedCustomMatchReady;
        matchmakerClient.OnStateUpdate += MatchmakerClientOnStateUpdate;

        string address = null;
        ushort port = 0;
        if ( address != null && port != 0 ) {
            bypassGamelift = true;
            ipAddress = address;
            this.port = port;
            return;
        }

        // Loads the ServerSettings asset by name from a Resources folder. The asset must exist
        // there, because its fields are read without a check.
        ServerSettings serverSettings = Resources.Load<ServerSettings>("ServerSettings");
        bypassGamelift = serverSettings.bypassGamelift;
        ipAddress = serverSettings.ipAddress;
        this.port = serverSettings.port;
    }

    /// <summary>
    /// Starts the coroutine and returns at once; the outcome only comes back through
    /// OnJoinedRoomSuccess, OnJoinedRoomFailure and OnStateUpdate.
    /// </summary>
    public void StartMatchmaking( MatchType matchType ) {
        StartCoroutine( StartMatchmakingCoroutine( matchType ) );
    }

    /// <summary>
    /// The ticket is created for the whole party (GetPlayersForMatch), but the final connection is
    /// requested only for this account's players (GetPlayersForConnection).
    /// </summary>
    public IEnumerator StartMatchmakingCoroutine( MatchType matchType ) {
        
        // Creates the ticket. When this returns, the client's state and lastError tell whether a
        // search started.
        yield return matchmakerClient.StartMatchmaking( GetPlayersForMatch(), matchType, gameManager.partyManager.GetActiveParty().teamId, remoteNetworkManager.PrepareForConnection()  );
        
        // Only a Searching result continues to polling. If the first reply already held a match,
        // StartMatchmaking has polled on its own, and this coroutine only reports a lastError
        // other than None.
        if ( matchmakerClient.state == MatchmakerClient.State.Searching ) {
            
            gameManager.partyManager.NotifyPartyStartedMatchmaking(
                matchmakerClient.estimatedWaitTimeInSeconds,
                matchmakerClient.activeGames, 
                matchmakerClient.currentTickets );
            
            // Returns when the ticket reaches Completed, with lastError still None, or when Reset
            // stops the run with an error such as TimedOut, NoGames or Cancelled.
            yield return matchmakerClient.PollMatchmakingStatus( matchType );

            if ( matchmakerClient.lastError == MatchmakerClient.Error.None ) {
                // The ticket id goes to the party first, so the other members can fetch their own
                // connection to the same match through OnReceivedTicketIdToConnectTo.
                gameManager.partyManager.NotifyPartyOfTicketIdToConnectTo( matchmakerClient.ticketId, matchType );
                yield return ConnectToMatchWithTicketId( matchmakerClient.ticketId, GetPlayersForConnection(), matchType );
            } else if ( matchmakerClient.lastError != MatchmakerClient.Error.Cancelled ) {
                // Cancelled comes from Cancel, so this branch leaves it silent; every other error
                // is reported.
                OnJoinedRoomFailure( matchmakerClient.lastError );
            }
        } else if ( matchmakerClient.lastError != MatchmakerClient.Error.None ) {
            OnJoinedRoomFailure( matchmakerClient.lastError );
        }
    }

    /// <summary>
    /// Used by the leader after polling and by party members who receive the ticket id. It asks for
    /// this client's connection to the ticket's match and then connects, or reports the error that
    /// GetMatchConnectionInfo left in lastError.
    /// </summary>
    public IEnumerator ConnectToMatchWithTicketId( string ticketId, 
        List<Player> players,
        MatchType matchType ) {

        // Gets fresh client info for this request, separate from the info sent when the ticket was
        // created.
        string clientInfo = remoteNetworkManager.PrepareForConnection();

        yield return matchmakerClient.GetMatchConnectionInfo( ticketId, 
            players, 
            clientInfo, 
            matchType );
        
        if ( matchmakerClient.lastError == MatchmakerClient.Error.None ) {
            ConnectToServer( matchmakerClient.connection );
        } else {
            OnJoinedRoomFailure( matchmakerClient.lastError );
        }
    }

    public void CreateCustomMatchToken( List<Player> players ) {
        StartCoroutine( CreateCustomMatchTokenCoroutine( players ) );
    }

    /// <summary>
    /// Asks the service for a custom match connection for the given players. A null response body
    /// maps to NoGames, and any transport or HTTP error maps to WebServiceError.
    /// </summary>
    public IEnumerator CreateCustomMatchTokenCoroutine( List<Player> players ) {

        FindMatch.Request request = new FindMatch.Request() {
            isSpectator = false,
        };

        request.players.AddRange( players );
        request.clientInfo = remoteNetworkManager.PrepareForConnection();


        string data = JsonConvert.SerializeObject( request );
        byte[] body = System.Text.Encoding.UTF8.GetBytes( data );
        // Copies the default headers, so adding the auth headers leaves the shared
        // AWS.defaultHeaders dictionary unchanged.
        Dictionary<string, string> headers = new Dictionary<string, string>( AWS.defaultHeaders );
        gameManager.AddAuthHeaders( headers );
        string url = AWS.CreateUrl( GameSparksCustomInitializer.Instance.environment, "/createcustommatchtoken" );

        using ( WWW www = new WWW( url, body, headers ) ) {
            yield return www;

            if ( string.IsNullOrEmpty( www.error ) ) {
                FindMatch.Response response = JsonConvert.DeserializeObject<FindMatch.Response>( System.Text.Encoding.UTF8.GetString( www.bytes ) );
                if ( response != null ) {
                    ConnectToServer( response.connection );
                } else {
                    Debug.Log( "response was null" );
                    OnJoinedRoomFailure( MatchmakerClient.Error.NoGames );
                }
            } else {
                
                Debug.Log( www.error );
                OnJoinedRoomFailure( MatchmakerClient.Error.WebServiceError );
            }
        }
    }

    /// <summary>
    /// Nothing in this class starts this coroutine; the caller runs it. It asks whether a ranked
    /// game is waiting for this client and calls exactly one of the three callbacks.
    /// matchAvailableCallback is invoked without a null check, unlike the other two.
    /// </summary>
    public IEnumerator CheckForRankedReconnect( 
        Action<Connection> matchAvailableCallback,
        Action matchUnavailableCallback, 
        Action webServiceErrorCallback,
        float minWaitTime = 0f ) {
        
        CheckForReconnect.Request request = new CheckForReconnect.Request {
            clientInfo = gameManager.remoteNetworkManager.PrepareForConnection(),
        };
        string data = JsonConvert.SerializeObject( request );
        byte[] body = System.Text.Encoding.UTF8.GetBytes( data );
        Dictionary<string, string> headers = new Dictionary<string, string>( AWS.defaultHeaders );
        GameManager.GMInstance.AddAuthHeaders( headers );
        
        var www = new UnityWebRequest( AWS.CreateUrl( GameSparksCustomInitializer.Instance.environment, "/checkForReconnect" )  );
        www.uploadHandler = new UploadHandlerRaw( body );
        www.method = "POST";
        www.downloadHandler = new DownloadHandlerBuffer();
        foreach( var kvp in headers ) {
            www.SetRequestHeader( kvp.Key, kvp.Value );
        }

        UnityWebRequestAsyncOperation operation = www.SendWebRequest();

        // minWaitTime pads the total duration in unscaled time. With minWaitTime 2 and a reply
        // after 0.5 s, timeRemaining is 1.5 and the coroutine waits that long; a reply after 3 s
        // gives -1 and no wait.
        float startTime = Time.unscaledTime;
        yield return operation;

        float timeRemaining = minWaitTime - ( Time.unscaledTime - startTime );

        if ( timeRemaining > 0 ) {
            yield return new WaitForSecondsRealtime( timeRemaining );
        }

        var unityWebRequest = operation.webRequest;

        // HTTP error statuses take the error branch along with network failures.
        if ( !unityWebRequest.isNetworkError && !unityWebRequest.isHttpError ) {
                
            Debug.Log( "---- WEB SERVICE RECONNECT RESPONSE: " + unityWebRequest.downloadHandler.text );
            CheckForReconnect.Response response = JsonConvert.DeserializeObject<CheckForReconnect.Response>( unityWebRequest.downloadHandler.text );

            // Any status other than GameAvailable counts as no match.
            if ( response.status == CheckForReconnect.Status.GameAvailable ) {
                matchAvailableCallback( response.connection );
            } else {
                matchUnavailableCallback?.Invoke();
            }
        } else {
            Debug.Log( "---- WEB SERVICE RECONNECT ERROR: " + unityWebRequest.downloadHandler.text );
            webServiceErrorCallback?.Invoke();
        }
    }

    public void AddUserToCustomMatch( string userId, Action<bool> completion ) {
        StartCoroutine( AddUserToCustomMatchCoroutine( userId, completion ) );
    }

    /// <summary>
    /// Reports only whether the request succeeded; the response body is not read. completion is
    /// called without a null check.
    /// </summary>
    public IEnumerator AddUserToCustomMatchCoroutine( string userId, Action<bool> completion ) {
        AddToCustomMatch.Request request = new AddToCustomMatch.Request {
            userId = userId,
        };

        string data = JsonConvert.SerializeObject( request );
        byte[] body = System.Text.Encoding.UTF8.GetBytes( data );
        Dictionary<string, string> headers = new Dictionary<string, string>( AWS.defaultHeaders );
        gameManager.AddAuthHeaders( headers );
        string url = AWS.CreateUrl( GameSparksCustomInitializer.Instance.environment, "/addtocustommatch" );
        
        using ( WWW www = new WWW( url, body, headers ) ) {
            yield return www;

            if ( string.IsNullOrEmpty( www.error ) ) {
                completion( true );
            } else {
                Debug.Log( "Error adding user to custom match: " + www.error );
                completion( false );
            }
        }
    }
    
    /// <summary>
    /// Returns only the party members signed in under this account. With three members where two
    /// share this account's userId, this returns those two, while GetPlayersForMatch returns all
    /// three.
    /// </summary>
    public List<Player> GetPlayersForConnection() {
        string userId = this.gameManager.platformClient.GetAccount().userId;
        return GetPlayers( userId );
    }

    public List<Player> GetPlayersForMatch() {
        return GetPlayers( null );
    }

    // If a userId is not provided, all players are retrieved.
    private List<Player> GetPlayers( string userId ) {
        Party party = this.gameManager.partyManager.GetActiveParty();
        List<Player> players = new List<Player>();
        // A player is flagged as authenticated only when its playerId equals the signed-in
        // account's playerId, regardless of the userId filter.
        string authenticatedPlayerId = this.gameManager.platformClient.GetAccount().playerId;

        // The list keeps the order of party.partyMembers, and an empty party yields an empty list.
        foreach ( PartyMember partyMember in party.partyMembers ) {
            if ( userId == null || partyMember.userId == userId ) {
                bool isAuthenticatedPlayer = false;
                if ( partyMember.playerId == authenticatedPlayerId ) {
                    isAuthenticatedPlayer = true;
                }
                Player player = new Player( partyMember.playerId, "", partyMember.preferredRole, isAuthenticatedPlayer, partyMember.GetLatencyInfo() );
                players.Add( player );
            }
        }
        return players;
    }

    #region FindMatch

    /// <summary>
    /// Quick-find entry point: connects directly to the configured address when bypassGamelift is
    /// set, and otherwise sends the /findmatch web request.
    /// </summary>
    public void FindMatch() {

        // Bypass gamelift and connect directly to a server
        if ( bypassGamelift ) {
            FindMatch(ipAddress, port);
            return;
        }

        FindMatchOnServer();
    }

    /// <summary>
    /// Builds a connect token locally instead of asking the service for one. The token is stored as
    /// Base64 in the Connection, which then connects to the given address with this account's
    /// players.
    /// </summary>
    public void FindMatch( string ipAddress, ushort port ) {
        
        string[] game = new string[]{"127.0.0.1:40000"};
        var connectToken = Token.Generate(
            game,
            game,
            -1,
            30,
            (ulong)new System.Random().Next(),
            1234605616436508552L,
            0L,
            Constants.NetCodeInsecurePrivateKey
        );
        
        string tokenString = Convert.ToBase64String( connectToken.TokenBytes );

        Connection connection = new Connection();
        connection.ipAddress = ipAddress;
        connection.port = port;
        connection.token = tokenString;
        connection.players.AddRange( GetPlayersForConnection() );
        
        ConnectToServer( connection );
    }

    /// <summary>
    /// Stops whichever search is running. The cancel flag ends FindMatchOnServerCR without acting
    /// on its reply, the network connection is dropped, and the matchmaker's cancel request ends in
    /// Reset, which clears running so PollMatchmakingStatus returns. The cancel request is sent
    /// even when no ticket exists, carrying whatever ticketId the client holds.
    /// </summary>
    public void Cancel() {
        if ( findMatchRequest != null ) {
            findMatchRequest.cancel = true;
        }

        remoteNetworkManager.Disconnect();
        StartCoroutine( matchmakerClient.Cancel() );
    }

    #endregion

    /// <summary>
    /// Handles RemoteNetworkManager.OnConnectedToServer. Success is raised only here, once a
    /// connection exists, and not when connection info arrives.
    /// </summary>
    private void ConnectedToServer() {
        JoinedRoom();
    }

    private void JoinedRoom() {
        this.gameManager.SetInMatch( true );
        
        OnJoinedRoomSuccess?.Invoke();
    }

    /// <summary>
    /// Points gameManager at the remote network manager and clears isLocalMatch before connecting;
    /// the spectator flag comes from gameManager.
    /// </summary>
    public void ConnectToServer( Connection connection ) {
        gameManager.isLocalMatch = false;
        gameManager.networkManager = this.remoteNetworkManager;
        remoteNetworkManager.ConnectToServer( connection, gameManager.isSpectator );
    }

    private void FindMatchOnServer() {

        // A new object replaces any earlier one. An earlier coroutine keeps its own reference, so
        // Cancel no longer reaches it.
        findMatchRequest = new FindMatchRequest();
        
        FindMatch.Request request = new FindMatch.Request();
        request.isSpectator = gameManager.isSpectator;

        request.players.AddRange( GetPlayersForConnection() );
        request.clientInfo = remoteNetworkManager.PrepareForConnection();

        findMatchRequest.webRequest = request;
        
        StartCoroutine( FindMatchOnServerCR( findMatchRequest ) );
    }

    private IEnumerator FindMatchOnServerCR( FindMatchRequest request ) {
        string data = JsonConvert.SerializeObject( request.webRequest );
        byte[] body = System.Text.Encoding.UTF8.GetBytes( data );
        Dictionary<string, string> headers = new Dictionary<string, string>( AWS.defaultHeaders );
        gameManager.AddAuthHeaders( headers );
        string url = AWS.CreateUrl(GameSparksCustomInitializer.Instance.environment, "/findmatch");

        using ( WWW www = new WWW( url, body, headers ) ) {
            // Waits frame by frame instead of yielding the request itself, so a cancel takes
            // effect on the next frame rather than after the reply.
            while ( !www.isDone && !request.cancel ) {
                yield return null;
            }

            // After a cancel, any reply is ignored and no event is raised.
            if ( !request.cancel ) {
                
                if ( string.IsNullOrEmpty( www.error ) ) {
                    FindMatch.Response response = JsonConvert.DeserializeObject<FindMatch.Response>( System.Text.Encoding.UTF8.GetString( www.bytes ) );
                    if ( response != null ) {
                        ConnectToServer( response.connection );
                    }
                    else {
                        Debug.Log( "response was null" );
                        OnJoinedRoomFailure(MatchmakerClient.Error.NoGames);
                    }
                }
                else {
                    Debug.Log( www.error );
                    OnJoinedRoomFailure(MatchmakerClient.Error.WebServiceError);
                }
            }

            // Cleared on every exit, cancelled or not, so a later Cancel finds nothing to flag.
            findMatchRequest = null;
        }
    }
    
    /// <summary>
    /// Party event handler: a member who did not run matchmaking joins the leader's match with its
    /// own players.
    /// </summary>
    public void OnReceivedTicketIdToConnectTo( string ticketId, MatchType matchType ) {
        StartCoroutine( ConnectToMatchWithTicketId( ticketId,
            GetPlayersForConnection(),
            matchType ) );
    }

    /// <summary>
    /// Party event handler: each member requests its own custom match connection for this account's
    /// players.
    /// </summary>
    public void OnReceivedCustomMatchReady() {
        StartCoroutine( CreateCustomMatchTokenCoroutine( GetPlayersForConnection() ) );
    }

    /// <summary>
    /// Relays each matchmaker state change to OnStateUpdate. Reset does not go through SetState, so
    /// a return to WaitingToStart is not relayed.
    /// </summary>
    private void MatchmakerClientOnStateUpdate( MatchmakerClient.State state ) {
        OnStateUpdate.Invoke( state );
    }
}
