/*
 * Runs one matchmaking ticket against the web service as a small state machine. StartMatchmaking
 * creates the ticket and sets the first state. PollMatchmakingStatus then waits for state changes,
 * which come either from ticket statuses pushed through the party manager or from a fresh status
 * request after 30 seconds without a change. Reset ends a run, records the reason in lastError and
 * clears the ticket and counters, so callers read state, lastError, ticketId and connection after
 * each coroutine returns. GetMatchConnectionInfo fetches a connection for a ticket id and Cancel
 * withdraws the ticket; the party-manager subscription made on construction lasts until Destroy is
 * called.
 */
using System.Collections;
using System.Collections.Generic;
using GameLogic.WebService.Model;
using BradeVik.KillerQueenX;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using GameLogic;
using Player = GameLogic.WebService.Model.Player;

public class MatchmakerClient
{
    // The matchmaker client uses polling and a state machine. It polls every 30 seconds, but it can be interrupted
    // by web socket updates for ticket status. The states are pretty fine grained, because we need to be able to
    // notify the UI

    public enum Error
    {
        /// <summary>
        /// Only StartMatchmaking's opening Reset sets this. After PollMatchmakingStatus returns,
        /// None means the ticket reached Completed.
        /// </summary>
        None,
        NoGames,  // This is the only recoverable error at the moment
        WebServiceError,
        /// <summary>
        /// Set when a pushed ticket status is TIMED_OUT.
        /// </summary>
        TimedOut,
        InvalidClientVersion,
        OutsideTimeWindow,
        InRankedTimeout,
        ExistingRankedGame,
        TooManyControllers,
        /// <summary>
        /// Set when Cancel's request succeeds; MatchFinder does not report it as a failure.
        /// </summary>
        Cancelled
    }
    
    public enum State
    {
        /// <summary>
        /// The state after Reset. WaitForStateChange stops waiting as soon as it sees it.
        /// </summary>
        WaitingToStart,
        SentRequest,
        Searching,
        /// <summary>
        /// Set by a HasMatch reply or a pushed REQUIRES_ACCEPTANCE. PollMatchmakingStatus
        /// re-queries the service while in this state.
        /// </summary>
        Found,
        Placing,
        /// <summary>
        /// Set only by a pushed COMPLETED status. It ends PollMatchmakingStatus with running still
        /// true, and later pushes are ignored.
        /// </summary>
        Completed
    }

    public State state;
    /// <summary>
    /// The state WaitForStateChange last saw; a change is detected by comparing it with state.
    /// </summary>
    public State lastState;
    /// <summary>
    /// Set by WaitForStateChange when its timeout passes with no change. PollMatchmakingStatus
    /// reads it to decide whether to query the service.
    /// </summary>
    public bool stateChangeTimedOut;
    public Error lastError;
    /// <summary>
    /// Set by HasMatch or GetMatchConnectionInfo. Reset does not clear it, so it can still hold an
    /// earlier match's values.
    /// </summary>
    public Connection connection;

    /// <summary>
    /// Set from a Searching reply and cleared by Reset or a HasMatch reply. Pushed ticket updates
    /// are matched against it, so while it is null they are ignored unless their own id is also
    /// null.
    /// </summary>
    public string ticketId;
    public int estimatedWaitTimeInSeconds;
    public int activeGames;
    public int currentTickets;

    /// <summary>
    /// True from StartMatchmaking until Reset; PollMatchmakingStatus loops while it holds.
    /// </summary>
    bool running = false;

    public delegate void StateUpdate( State state );

    public event StateUpdate OnStateUpdate = (state) => { };

    /// <summary>
    /// Reaches GameManager.GMInstance at construction, so the GameManager must exist before any
    /// MatchmakerClient is created.
    /// </summary>
    public MatchmakerClient() {
        GameManager.GMInstance.partyManager.OnMatchmakingTicketStatusUpdate += OnMatchmakingTicketStatusUpdate;
    }

    public void Destroy() {
        GameManager.GMInstance.partyManager.OnMatchmakingTicketStatusUpdate -= OnMatchmakingTicketStatusUpdate;
    }

    public IEnumerator StartMatchmaking( List<Player> players, MatchType matchType, string partyId, string clientInfo ) {

        // Clears the previous run's ticket, counters and error before the new request, so a stale
        // lastError or ticketId cannot carry into this run.
        Reset( Error.None );
        running = true;
        Debug.Log( "---- WEB SERVICE SEARCHING (party id = " + partyId + ")" );

        // expandPartyQueue is true only for RankedRealm. createTicket asks for a new ticket,
        // unlike the later status queries.
        GetMatchmakingStatus.Request request = new GetMatchmakingStatus.Request {
            createTicket = true,
            expandPartyQueue = matchType == MatchType.RankedRealm ? true : false,
            matchType = matchType,
            partyId = partyId,
            version = new ClientVersion().major,
            players = players,
            clientInfo = clientInfo,
        };

        string data = JsonConvert.SerializeObject( request );
        byte[] body = System.Text.Encoding.UTF8.GetBytes( data );
        Dictionary<string, string> headers = new Dictionary<string, string>(AWS.defaultHeaders);

        GameManager.GMInstance.AddAuthHeaders( headers );

        using ( WWW www = new WWW( AWS.CreateUrl(GameSparksCustomInitializer.Instance.environment, AWS.getMatch), body, headers ) ) {
            
            yield return www;

            if ( string.IsNullOrEmpty( www.error ) ) {
                
                Debug.Log("---- WEB SERVICE RESPONSE: " + www.text);

                GetMatchmakingStatus.Response response = JsonConvert.DeserializeObject<GetMatchmakingStatus.Response>(System.Text.Encoding.UTF8.GetString(www.bytes));

                switch ( response.status ) {
                    
                    case GetMatchmakingStatus.Status.Searching: {

                        // The counters are stored before SetState, so OnStateUpdate subscribers
                        // already see them.
                        this.ticketId = response.ticketId;
                        this.estimatedWaitTimeInSeconds = response.estimatedWaitTimeInSeconds;
                        this.activeGames = response.activeGames;
                        this.currentTickets = response.currentTickets;

                        SetState( State.Searching );
                        //update our state so that the UI can update
                        break;
                    }

                    case GetMatchmakingStatus.Status.HasMatch: {
                        // update the ui to reflect state
                        Connection connection = response.connection;

                        Debug.Log(">>> MATCH FOUND CONNECTION ....");
                        Debug.Log(">>> IP: " + connection.ipAddress );
                        Debug.Log(">>> PORT: " + connection.port );

                        this.connection = connection;
                        // With the ticket id cleared, later pushed updates no longer match, so
                        // from here the poll below advances only through its timed status queries.
                        this.ticketId = null;

                        SetState( State.Found );
                        
                        // Polls inside this coroutine, so StartMatchmaking does not return until
                        // that poll ends. The caller then sees whatever state and lastError the
                        // poll left, rather than Searching.
                        yield return PollMatchmakingStatus( matchType );

                        break;
                    }
                    case GetMatchmakingStatus.Status.NoGames: {
                        Debug.Log( "NO GAMES. Requeue with this ticket.." );

                        // Each name list is logged one name per line through
                        // GameManager.GMInstance.Log. The lists are only logged, and the run still
                        // ends with NoGames.
                        if ( response.requiresStylingPoints != null ) {
                            if ( response.requiresStylingPoints.PlayersWithoutStylingPoints != null ) {
                                string playerNames = "";
                                foreach ( string player in response.requiresStylingPoints.PlayersWithoutStylingPoints ) {
                                    playerNames += player + "\n";
                                }
                                
                                GameManager.GMInstance.Log( $"players without styling points => {playerNames}" );
                            }

                            if ( response.requiresStylingPoints.PartyMembersWithoutStylingPoints != null ) {
                                string playerNames = "";
                                foreach ( string player in response.requiresStylingPoints.PartyMembersWithoutStylingPoints ) {
                                    playerNames += player + "\n";
                                }

                                GameManager.GMInstance.Log( $"party members without styling points => {playerNames}" );
                            }
                        }

                        Debug.Log( "---- WEB SERVICE NO GAMES" );
                        Reset( Error.NoGames );

                        break;
                    }
                    case GetMatchmakingStatus.Status.Error: {
                        
                        Debug.Log("---- WEB SERVICE ERROR");
                        Reset( Error.WebServiceError );
                        break;
                    }
                    
                    case GetMatchmakingStatus.Status.InvalidClientVersion: {
                        Reset( Error.InvalidClientVersion );
                        break;
                    }
                    
                    case GetMatchmakingStatus.Status.OutsideTimeWindow: {
                        Reset( Error.OutsideTimeWindow );
                        break;
                    }
                    
                    case GetMatchmakingStatus.Status.InRankedTimeout: {
                        Reset( Error.InRankedTimeout );
                        break;
                    }
                    
                    case GetMatchmakingStatus.Status.TooManyControllers: {
                        Reset( Error.TooManyControllers );
                        break;
                    }

                    case GetMatchmakingStatus.Status.ExistingRankedGame: {
                        Reset( Error.ExistingRankedGame );
                        break;
                    }

                    // Any status not named above ends the run as a WebServiceError, and the
                    // numeric status is logged.
                    default: {
                        Debug.Log("---- WEB SERVICE UNKNOWN STATUS: " + (int)response.status);
                        Reset( Error.WebServiceError );
                        break;
                    }
                }
            } else {
                
                Debug.Log("---- WEB SERVICE ERROR: " + www.text);
                Reset( Error.WebServiceError );
                yield break;
            }
        }
    }

    /// <summary>
    /// Sends the current ticketId, which is null if the run has already ended. Both outcomes call
    /// Reset, so running goes false and any running PollMatchmakingStatus exits. A failed cancel
    /// leaves WebServiceError, which MatchFinder reports, unlike Cancelled.
    /// </summary>
    public IEnumerator Cancel() {
        string data = JsonConvert.SerializeObject(new CancelMatchmaking.Request() { ticketId = ticketId });
        byte[] body = System.Text.Encoding.UTF8.GetBytes(data);

        Dictionary<string, string> headers = new Dictionary<string, string>(AWS.defaultHeaders);
        GameManager.GMInstance.AddAuthHeaders( headers );

        using(WWW www = new WWW(AWS.CreateUrl(GameSparksCustomInitializer.Instance.environment, AWS.cancelMatch), body, headers))
        {
            yield return www;

            if (string.IsNullOrEmpty(www.error))
            {
                Debug.Log("---- WEB SERVICE CANCEL RESPONSE: " + www.text);

                Reset(Error.Cancelled);
                yield break;
            }
            else
            {
                Debug.Log("---- WEB SERVICE CANCEL ERROR: " + www.text);

                Reset(Error.WebServiceError);
                yield break;
            }
        }
    }

    /// <summary>
    /// Waits until state differs from lastState, a Reset returns it to WaitingToStart, or lastError
    /// is set, then records the new state in lastState. Time is measured as real time since
    /// startup: called at 100 s with timeout 30, it gives up on the first frame at or past 130 s,
    /// sets stateChangeTimedOut and leaves lastState unchanged.
    /// </summary>
    public IEnumerator WaitForStateChange( float timeout ) {

        float timeoutTime = Time.realtimeSinceStartup + timeout;

        // Cleared first, so a flag left by an earlier call is not read as this call's timeout.
        stateChangeTimedOut = false;
        
        while ( state != State.WaitingToStart && ( state == lastState && lastError == Error.None) ) {
            if ( timeoutTime <= Time.realtimeSinceStartup ) {
                Debug.Log("No Ticket Update for " + timeout + " seconds. Checking with the backend...");
                stateChangeTimedOut = true;
                yield break;
            }
            yield return null;
        }
        lastState = this.state;
        yield break;
    }

    /// <summary>
    /// Right after a HasMatch, state is Found and lastState is WaitingToStart, so the first wait
    /// returns at once, lastState becomes Found and the Found case queries the service. On later
    /// passes each wait lasts up to 30 s unless a push changes the state. The loop ends when Reset
    /// clears running, or on Completed.
    /// </summary>
    public IEnumerator PollMatchmakingStatus( MatchType matchType ) {
        
        while (running) {
            
            yield return WaitForStateChange( 30f );

            // A timed-out wait means no push arrived, so the service is asked for the status
            // directly.
            if ( stateChangeTimedOut ) {
                yield return UpdateMatchmakingStatus( matchType );
            }

            // Rechecked because the query above may have called Reset.
            if ( running ) {
                switch ( state ) {
                    case State.Found:
                        yield return UpdateMatchmakingStatus( matchType );

                        break;
                    case State.Placing:
                        break;
                    case State.Completed:
                        // Leaves running true and lastError None, which is how MatchFinder tells
                        // completion apart from an error.
                        yield break;
                    case State.Searching:
                        break;
                    case State.SentRequest:
                        break;
                    case State.WaitingToStart:
                        break;
                }
            }
        }
        yield break;
    }

    /// <summary>
    /// Re-queries the status without creating a ticket. Unlike StartMatchmaking, a Searching reply
    /// does not refresh the ticket or counters, and a HasMatch reply only sets Found without
    /// starting another poll.
    /// </summary>
    public IEnumerator UpdateMatchmakingStatus( MatchType matchType ) {
        
        
        // Only the match type, queue flag and client version are sent; no ticketId, players or
        // partyId.
        GetMatchmakingStatus.Request request = new GetMatchmakingStatus.Request {
            createTicket = false,
            expandPartyQueue = matchType == MatchType.RankedRealm ? true : false,
            matchType = matchType,
            version = new ClientVersion().major,
        };

        string data = JsonConvert.SerializeObject(request);
        byte[] body = System.Text.Encoding.UTF8.GetBytes(data);
        
        Dictionary<string, string> headers = new Dictionary<string, string>(AWS.defaultHeaders);
        GameManager.GMInstance.AddAuthHeaders( headers );

        using ( WWW www = new WWW( AWS.CreateUrl(GameSparksCustomInitializer.Instance.environment, AWS.getMatch), body, headers ) ) {
            
            yield return www;

            if ( string.IsNullOrEmpty( www.error ) ) {
                
                Debug.Log("---- WEB SERVICE RESPONSE: " + www.text);

                GetMatchmakingStatus.Response response = JsonConvert.DeserializeObject<GetMatchmakingStatus.Response>(System.Text.Encoding.UTF8.GetString(www.bytes));

                switch ( response.status ) {
                    case GetMatchmakingStatus.Status.Searching: {
                        SetState( State.Searching );
                        //update our state so that the UI can update
                        break;
                    }
                    case GetMatchmakingStatus.Status.HasMatch: {
                        // update the ui to reflect state
                        Connection connection = response.connection;

                        Debug.Log(">>> MATCH FOUND CONNECTION ....");
                        Debug.Log(">>> IP: " + connection.ipAddress );
                        Debug.Log(">>> PORT: " + connection.port );

                        this.connection = connection;
                        this.ticketId = null;

                        SetState( State.Found );

                        break;
                    }
                    case GetMatchmakingStatus.Status.NoGames: {
                        Debug.Log( "NO GAMES. Requeue with this ticket.." );

                        if ( response.requiresStylingPoints != null ) {
                            if ( response.requiresStylingPoints.PlayersWithoutStylingPoints != null ) {
                                string players = "";
                                foreach ( string player in response.requiresStylingPoints.PlayersWithoutStylingPoints ) {
                                    players += player + "\n";
                                }

                                GameManager.GMInstance.Log( $"players without styling points => {players}" );
                            }

                            if ( response.requiresStylingPoints.PartyMembersWithoutStylingPoints != null ) {
                                string players = "";
                                foreach ( string player in response.requiresStylingPoints.PartyMembersWithoutStylingPoints ) {
                                    players += player + "\n";
                                }

                                GameManager.GMInstance.Log( $"party members without styling points => {players}" );
                            }
                        }

                        Debug.Log( "---- WEB SERVICE NO GAMES" );
                        Reset( Error.NoGames );

                        break; 
                    }

                    case GetMatchmakingStatus.Status.Error: {
                        Debug.Log("---- WEB SERVICE ERROR");
                        Reset( Error.WebServiceError );
                        break;
                    }
                    
                    case GetMatchmakingStatus.Status.InvalidClientVersion: {
                        Reset( Error.InvalidClientVersion );
                        break;
                    }
                    
                    case GetMatchmakingStatus.Status.OutsideTimeWindow: {
                        Reset( Error.OutsideTimeWindow );
                        break;
                    }
                    
                    case GetMatchmakingStatus.Status.InRankedTimeout: {
                        Reset( Error.InRankedTimeout );
                        break;
                    }
                    
                    case GetMatchmakingStatus.Status.TooManyControllers: {
                        Reset( Error.TooManyControllers );
                        break;
                    }
                    
                    case GetMatchmakingStatus.Status.ExistingRankedGame: {
                        Reset( Error.ExistingRankedGame );
                        break;
                    }
                    default: {
                        Debug.Log("Default case");
                        Debug.Log("---- WEB SERVICE UNKNOWN STATUS: " + (int)response.status);
                        Reset( Error.WebServiceError );
                        break;
                    }
                }
            } else {
                Debug.Log($"3 stop me STATUS: {www.text}");
                
                Debug.Log("---- WEB SERVICE ERROR: " + www.text);
                Reset( Error.WebServiceError );
                yield break;
            }
        }

        yield break;
    }

    /// <summary>
    /// Asks for this client's connection using the ticketId argument, not the ticketId field. A
    /// reply without a connection, or any transport error, resets with WebServiceError. On success
    /// only connection changes, and state and lastError stay as they were.
    /// </summary>
    public IEnumerator GetMatchConnectionInfo( string ticketId, 
        List<Player> players, 
        string clientInfo,
        MatchType matchType ) {
        GetMatchmakingStatus.Request request = new GetMatchmakingStatus.Request {
            createTicket = false,
            expandPartyQueue = matchType == MatchType.RankedRealm ? true : false,
            matchType = matchType,
            version = new ClientVersion().major,
            players = players,
            ticketId = ticketId,
            clientInfo = clientInfo,
        };

        string data = JsonConvert.SerializeObject(request);
        byte[] body = System.Text.Encoding.UTF8.GetBytes(data);
        
        Dictionary<string, string> headers = new Dictionary<string, string>(AWS.defaultHeaders);
        GameManager.GMInstance.AddAuthHeaders( headers );

        using ( WWW www = new WWW( AWS.CreateUrl(GameSparksCustomInitializer.Instance.environment, AWS.getMatch), body, headers ) ) {
            
            yield return www;
        
            if ( string.IsNullOrEmpty( www.error ) ) {
                GetMatchmakingStatus.Response response = JsonConvert.DeserializeObject<GetMatchmakingStatus.Response>(System.Text.Encoding.UTF8.GetString(www.bytes));

                if ( response == null || response.connection == null ) {
                    Debug.Log("---- WEB SERVICE UNEXPECTED RESPONSE: " + www.text);

                    Reset( Error.WebServiceError );

                    yield break;
                }

                Debug.Log("tl:dr We'd like to connect to the GameLift server: " + response.connection.playerSessionId + "@" + response.connection.ipAddress + ":" + response.connection.port );

                this.connection = response.connection;
            } else {
                Debug.Log("---- WEB SERVICE ERROR: " + www.text);

                Reset( Error.WebServiceError );
                
                yield break;
            }
        }
    }

    /// <summary>
    /// Handles ticket statuses pushed through the party manager. Statuses are compared as exact
    /// upper-case strings.
    /// </summary>
    public void OnMatchmakingTicketStatusUpdate( MatchmakingTicketStatusUpdate ticket ) {
        
        // Updates for other tickets are ignored.
        if ( ticketId == ticket.ticketId ) {
            
            Debug.Log("Recieved ticket update: " + ticket.status);

            // If we are not in the completed state, then update state based on the ticket status
            if ( state != State.Completed ) {
                if ( ticket.status == "COMPLETED" ) {
                    SetState( State.Completed );
                } else if ( ticket.status == "PLACING" || 
                            ticket.status == "QUEUED" || 
                            ticket.status == "SEARCHING" ||
                            ticket.status == "REQUIRES_ACCEPTANCE") {
                    if ( ticket.status == "REQUIRES_ACCEPTANCE" ) { 
                        SetState( State.Found );
                    } else if ( ticket.status == "PLACING" ) {
                        SetState( State.Placing );
                    } else if ( ticket.status == "SEARCHING" ) {
                        SetState( State.Searching );
                    } else {
                        // QUEUED keeps the current state but still raises OnStateUpdate through
                        // SetState. Because state still equals lastState, WaitForStateChange keeps
                        // waiting.
                        SetState( this.state );
                    }
                } else if ( ticket.status == "TIMED_OUT" ) {
                    // TIMED_OUT ends the run, and any status not listed here ends it as a
                    // WebServiceError.
                    Reset( Error.TimedOut );
                } else {
                    Debug.Log( $"Aborting Matchmaking request. Unknown state ({ticket.status})" );
                    Reset(Error.WebServiceError );
                }
            }
        }
    }
    
    /// <summary>
    /// Raises OnStateUpdate on every call, even when the state is unchanged.
    /// </summary>
    void SetState(State state) {
        this.state = state;
        OnStateUpdate( this.state );
    }
    /// <summary>
    /// Ends a run: running goes false so polling stops, ticketId is cleared so pushes are ignored,
    /// and state returns to WaitingToStart without raising OnStateUpdate. connection is kept.
    /// </summary>
    void Reset( Error error ) {

        if ( error != Error.None ) {
            Debug.Log( "Resetting matchmaker client with error " + error );
        }
        
        running = false;
        lastError = error;
        state = State.WaitingToStart;
        lastState = State.WaitingToStart;
        stateChangeTimedOut = false;
        estimatedWaitTimeInSeconds = 0;
        activeGames = 0;
        currentTickets = 0;
        ticketId = null;
    }
}
