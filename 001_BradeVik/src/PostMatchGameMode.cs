#define DROP_BOTS

using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using GameLogic;
using GameLogic.Stats;
using BradeVik.KillerQueenX;
using GameLogic.ServerCommands;
using Rewired;

public class PostMatchGameMode : IMatchGameMode {
    GameObject blueTeamContainer, goldTeamContainer, playerTeamContainer, playerStatsPrefab;
    GameManager gameManager;
    bool displayedStats = false;

    TeamScoreUI teamScoreUI;
    DropShadowText winnerText, countdownText, newGameInText;

    List<PlayerStatsUI> activePlayerStatsUI, inactivePlayerStatsUI, rankUpPlayerStatsUI;

    bool outroPlaying = false;

    public void Start(MatchManager matchManager) {
        _matchManager = matchManager;
        matchManager.isPaused = false;
        submitted = false;

        this.matchClient = matchManager.currentClient;
        matchClient.OnPostMatchCommmunicationRecieved += this.HandlePostMatchCommunication;

        gameManager = GameManager.GMInstance; 

        blueTeamContainer = GameObject.Find("BlueTeam");
        goldTeamContainer = GameObject.Find("GoldTeam");
        playerTeamContainer = GameObject.Find("RankedTeam");

        teamScoreUI = GameObject.Find("PostMatch").GetComponent<TeamScoreUI>();
        teamScoreUI.cancelContainer.OnCancelButtonHeld += Cancel;
        winnerText = GameObject.Find("WinnerText").GetComponent<DropShadowText>();
        countdownText = GameObject.Find("NextGameInCountdownText").GetComponent<DropShadowText>();
        newGameInText = GameObject.Find("NextGameInText").GetComponent<DropShadowText>();

        playerStatsPrefab = gameManager.assetSystem.LoadAsset<GameObject>("PlayerStats", "Assets/Prefabs/UI/PostMatch/PlayerStats.prefab");

        activePlayerStatsUI = new List<PlayerStatsUI>();
        inactivePlayerStatsUI = new List<PlayerStatsUI>();
        rankUpPlayerStatsUI = new List<PlayerStatsUI>();

        gameManager.inGameplay = false;
        gameManager.partyManager.OnRematchSelectionReceived += OnRematchSelectionReceived;
        gameManager.partyManager.OnReturnToMainMenu += PartyReturnToMainMenu;
    }


    void OnRematchSelectionReceived(bool wantsRematch) {
        SelectRematch(wantsRematch, false);
    }

    void PartyReturnToMainMenu() {
        GameManager.GMInstance.SetClientError(GameManager.ClientError.PartyLeaderReturnedToMainMenu);
        GameManager.GMInstance.Quit();
    }

    public void HandlePostMatchCommunication(int inputID, int actorNr) {
        for(int i = 0; i < activePlayerStatsUI.Count; i++) {
            if (activePlayerStatsUI[i].actorNr == actorNr && activePlayerStatsUI[i].inputID == inputID) {
                activePlayerStatsUI[i].Dance();
            }
        }
    }

    public ControllerScheme GetControllerScheme() { return ControllerScheme.UI; }

    public void ReceiveGameState(GameManager gameManager, MatchManager matchManager, GameState currentGameState, GameState newGameState) {
        isCustom = newGameState.matchType == MatchType.Custom;

        if (displayedStats) {
            // update state machine logic 

            if (newGameState.startGameCountdown > 0) {
                this.countdownText.SetText(newGameState.startGameCountdown.ToString());
            } else {
                if (!teamScoreUI.outroPlaying) {
                    teamScoreUI.Outro();
                }
                this.newGameInText.SetText("connecting to players...");
            }

            teamScoreUI.playerCountAtStart = matchManager.currentClient.clientState.playersAtPostMatchStart;
            teamScoreUI.rematchScore = matchManager.currentClient.clientState.rematchCount;
            teamScoreUI.shuffleScore = matchManager.currentClient.clientState.shuffleCount;

            bool allActivePlayersReady = true;
            for (int i = activePlayerStatsUI.Count - 1; i >= 0; i--) {
                PlayerStatsUI activePlayerStats = activePlayerStatsUI[i];
                GameLogic.Player playerInGame = null;
                for (int j = 0; j < newGameState.playerCount; j++) {
                    GameLogic.Player player = newGameState.players[j];
                    if (player.playerId == activePlayerStats.playerId) {
                        playerInGame = player;
                        break;
                    }
                }

                // move to inactive if no longer connected
                if (activePlayerStats.actorNr == 0) {
                    inactivePlayerStatsUI.Add(activePlayerStats);
                    activePlayerStatsUI.RemoveAt(i);
                    allActivePlayersReady = false;
                } else if (playerInGame == null) {
                    // move to inactive if no longer connected
                    if (newGameState.matchType != MatchType.Ranked) {
                        allActivePlayersReady = false;
                        activePlayerStats.MarkDropped();
                        inactivePlayerStatsUI.Add(activePlayerStats);
                        activePlayerStatsUI.RemoveAt(i);
                    }
                } else if (playerInGame.ready == true) {
                    activePlayerStats.MarkReady(playerInGame.wantsRematch);
                } else if (playerInGame.ready == false) {
                    allActivePlayersReady = false;
                }
            }

            // instantly skip the match if all clients are ready
            if (allActivePlayersReady && !teamScoreUI.outroPlaying && newGameState.playerCount == 8 && newGameState.matchType != MatchType.Ranked) {
                teamScoreUI.Outro();
            }

            // fill empty active slots with any matching inactive clients (test case: player drops, gets disconnected, comes back and backfills)
            for (int i = 0; i < newGameState.playerCount; i++) {
                GameLogic.Player player = newGameState.players[i];
                bool playerMatch = false;
                for (int j = 0; j < activePlayerStatsUI.Count; j++) {
                    PlayerStatsUI activePlayerStats = activePlayerStatsUI[j];
                    if (player.playerId == activePlayerStats.playerId) {
                        playerMatch = true;
                        break;
                    } 
                }
                if (!playerMatch){
                    for (int j = inactivePlayerStatsUI.Count - 1; j >= 0; j--) {
                        PlayerStatsUI inactivePlayerStats = inactivePlayerStatsUI[j];
                        if (inactivePlayerStats.teamColor == player.team) {
                            inactivePlayerStatsUI.RemoveAt(j);
                            activePlayerStatsUI.Add(inactivePlayerStats);
                            inactivePlayerStats.MarkBackfilled(player);
                            break;
                        }
                    }
                }
            }
        } else {
            // init state 
            if (!teamScoreUI.inited) {
                Tracker stats = matchManager.currentClient.clientState.postMatchStats;

                if (GameManager.GMInstance.currentClient.IsPartyLeader()) {
                    switch(newGameState.matchType) {
                        case MatchType.Custom:
                            teamScoreUI.rematchOptions.gameObject.SetActive(false);
                            teamScoreUI.readyOptions.gameObject.SetActive(true);
                            teamScoreUI.readySelectableKeyboard.onClick.AddListener(()=> { SelectRematch(false); teamScoreUI.ToggleReady(); });
                            teamScoreUI.readySelectableController.onClick.AddListener(()=> { SelectRematch(false); teamScoreUI.ToggleReady(); });
                            break;
                        default:
                            teamScoreUI.rematchOptions.gameObject.SetActive(true);
                            teamScoreUI.readyOptions.gameObject.SetActive(false);
                            teamScoreUI.shuffleSelectableController.onClick.AddListener(()=> { SelectRematch(false); teamScoreUI.ToggleWantsShuffle(); });
                            teamScoreUI.rematchSelectableController.onClick.AddListener(()=> { SelectRematch(true); teamScoreUI.ToggleWantsRematch(); });
                            teamScoreUI.shuffleSelectableKeyboard.onClick.AddListener(()=> { SelectRematch(false); teamScoreUI.ToggleWantsShuffle(); });
                            teamScoreUI.rematchSelectableKeyboard.onClick.AddListener(()=> { SelectRematch(true); teamScoreUI.ToggleWantsRematch(); });
                            break;
                        case MatchType.Ranked:
                            teamScoreUI.rematchOptions.gameObject.SetActive(false);
                            teamScoreUI.readyOptions.gameObject.SetActive(false);
                            break;
                    }

                    teamScoreUI.UpdateControllerType(null, ReInput.players.GetPlayer(0).controllers.GetLastActiveController());
                } else {
                    teamScoreUI.rematchOptions.gameObject.SetActive(false);
                    teamScoreUI.readyOptions.gameObject.SetActive(false);
                    teamScoreUI.ToggleNotPartyLeader();
                }

                if (stats != null && stats.playerMatchStats.Count > 0) {
                    teamScoreUI.Init(
                        newGameState, 
                        stats, 
                        stats.profiles.Find((x) => { return GameManager.GMInstance.platformClient.GetAccount().userId == x.playerId; }), 
                        this);

                    for (int i = 0; i < stats.playerMatchStats.Count && i < 8; i++) {
                        PlayerMatchStats statData = stats.playerMatchStats[i];
                        Profile profile = stats.profiles.Find((x) => { return statData.externalPlayerId == x.playerId; });
                        PlayerStatsUI playerStats = AddPlayerStats(
                            newGameState,
                            statData, 
                            profile, 
                            stats.redTeamScore > stats.blueTeamScore ? newGameState.redTeam : newGameState.blueTeam, 
                            stats.matchType == MatchType.Ranked);
                        activePlayerStatsUI.Add(playerStats);
                    }

                    if (stats.matchType == MatchType.Ranked) {
                        PlayerMatchStats playerMatchStats = stats.playerMatchStats.Find((x) => { return GameManager.GMInstance.platformClient.GetAccount().userId == x.externalPlayerId; });
                        teamScoreUI.SetPlayerTeam(playerMatchStats.team);

                        for (int j = 0; j < stats.playerMatchStats.Count; j++) {
                            if (stats.playerMatchStats[j].team == playerMatchStats.team) {
                                PlayerMatchStats statData = stats.playerMatchStats[j];
                                Profile profile = stats.profiles.Find((x) => { return statData.externalPlayerId == x.playerId; });
                                PlayerStatsUI playerStats = AddPlayerTeamStats(
                                    newGameState,
                                    statData, 
                                    profile,
                                    stats.redTeamScore > stats.blueTeamScore ? newGameState.redTeam : newGameState.blueTeam);
                                rankUpPlayerStatsUI.Add(playerStats);
                            }
                        }

                        teamScoreUI.PlayRankUpSequence(rankUpPlayerStatsUI);
                    }

                    for (int i = 0; i < activePlayerStatsUI.Count; i++) {
                        if (activePlayerStatsUI[i].dropped) {
                            activePlayerStatsUI[i].animator.SetTrigger("Drop");
                        } else {
                            activePlayerStatsUI[i].animator.SetTrigger("Intro");
                        }
                    }
                    HighlightBestStats(activePlayerStatsUI);

                    teamScoreUI.UpdateScore(stats);
                    UpdateWinnerText(newGameState, stats);
                    matchManager.currentClient.clientState.postMatchStats = null;
                    this.gameManager.profileCache.UpdateFromPostMatch(stats.profiles);
                    displayedStats = true;
                }
            }
        }
    }

    void UpdateWinnerText(GameState gameState, Tracker tracker) {
        Team team;
        string text;
        Color topColor, shadowColor;

        if (tracker.redTeamScore > tracker.blueTeamScore) { 
            team = gameState.redTeam; 
        } else {
            team = gameState.blueTeam;
        }

        if (team.color == Team.Red) {
            text = "Gold Wins";
            topColor = BradeVik.KillerQueenX.ColorUtility.goldWinsTopText;
            shadowColor = BradeVik.KillerQueenX.ColorUtility.goldWinsShadowText;
        } else {
            text = "Blue Wins";
            topColor = BradeVik.KillerQueenX.ColorUtility.blueWinsTopText;
            shadowColor = BradeVik.KillerQueenX.ColorUtility.blueWinsShadowText;
        }

        winnerText.SetText(text);
        winnerText.SetTopColor(topColor);
        winnerText.SetShadowColor(shadowColor);
    }

    void HighlightBestStats(List<PlayerStatsUI> playerStats) {
        List<PlayerStatsUI> berryStats = new List<PlayerStatsUI>();
        List<PlayerStatsUI> killStats = new List<PlayerStatsUI>();
        List<PlayerStatsUI> snailStats = new List<PlayerStatsUI>();
        List<PlayerStatsUI> deathStats = new List<PlayerStatsUI>();

        float bestBerries = 0;
        float bestKills = 0;
        float bestSnail = 0;
        float bestDeaths = 10000;

        // find max berries, kills, snail and least deaths
        for (int i = 0; i < playerStats.Count; i++) {
            PlayerStatsUI stat = playerStats.ElementAt(i);
            if (stat.berriesCount >= bestBerries) {
                bestBerries = stat.berriesCount;
            }
            if (stat.killsCount >= bestKills) {
                bestKills = stat.killsCount;
            }
            if (stat.snailCount >= bestSnail) {
                bestSnail = stat.snailCount;
            }
            if (stat.deathsCount <= bestDeaths) {
                bestDeaths = stat.deathsCount;
            }
        }

        // find all stats that reach the max
        for (int i = 0; i < playerStats.Count; i++) {
            PlayerStatsUI playerStat = playerStats.ElementAt(i);
            if (playerStat.berriesCount >= bestBerries) {
                berryStats.Add(playerStat);
            }
            if (playerStat.killsCount >= bestKills) {
                killStats.Add(playerStat);
            }
            if (playerStat.snailCount >= bestSnail) {
                snailStats.Add(playerStat);
            }
            if (playerStat.deathsCount <= bestDeaths) {
                deathStats.Add(playerStat);
            }
        }

        // highlight stats
        Color highlightColor = Color.white;

        if (bestBerries > 0) {
            foreach (PlayerStatsUI stat in berryStats) {
                stat.berriesIcon.color = stat.berriesText.top.color = highlightColor;
            }
        }

        if (bestKills > 0) {
            foreach (PlayerStatsUI stat in killStats) {
                stat.killsIcon.color = stat.killsText.top.color = highlightColor;
            }
        }

        if (bestSnail > 0) {
            foreach (PlayerStatsUI stat in snailStats) {
                stat.snailIcon.color = stat.snailText.top.color = highlightColor;
            }
        }

        foreach (PlayerStatsUI stat in deathStats) {
            stat.deathsIcon.color = stat.deathsText.top.color = highlightColor;
        }
    }

    PlayerStatsUI AddPlayerStats(GameState newGameState, PlayerMatchStats stats, Profile profile, Team winningTeam, bool isRanked) {
        PlayerStatsUI playerStats = GameObject.Instantiate(playerStatsPrefab).GetComponent<PlayerStatsUI>();
        GameObject teamContainer = stats.team == Team.Red ? goldTeamContainer : blueTeamContainer;

        playerStats.Init(newGameState, stats, profile, winningTeam, isRanked);
	    playerStats.transform.SetParent(teamContainer.transform, false);

        if (stats.entityType == Entity.EntityType.Queen) {
            playerStats.transform.SetAsFirstSibling();
            playerStats.gameObject.GetComponent<RectTransform>().sizeDelta += new Vector2(0f, 40.22f);
        }

        return playerStats;
    }

    PlayerStatsUI AddPlayerTeamStats(GameState newGameState, PlayerMatchStats stats, Profile profile, Team winningTeam) {
        PlayerStatsUI playerStats = GameObject.Instantiate(playerStatsPrefab).GetComponent<PlayerStatsUI>();
        GameObject teamContainer = playerTeamContainer;

        playerStats.Init(newGameState, stats, profile, winningTeam);
	    playerStats.transform.SetParent(teamContainer.transform, false);

        if (stats.entityType == Entity.EntityType.Queen) {
            playerStats.transform.SetAsFirstSibling();
            playerStats.gameObject.GetComponent<RectTransform>().sizeDelta += new Vector2(0f, 40.22f);
        }

        return playerStats;
    }

    public void DropBots() {
#if DROP_BOTS
        if (!isCustom) {
            for (int i = 0; i < inactivePlayerStatsUI.Count; i++) {
                if (inactivePlayerStatsUI[i].actorNr == 0) {
                    inactivePlayerStatsUI[i].YieldToDropped();
                }
            }
        } else {
            for (int i = 0; i < inactivePlayerStatsUI.Count; i++) {
                if (inactivePlayerStatsUI[i].actorNr == 0) {
                    inactivePlayerStatsUI[i].Dance();
                }
            }
        }
#endif
    }

    float holdTimer = 3f;

    bool submitted = false;

    bool cancelHeld = false;
    float timeHeld = 0f;
    bool isCustom = false;

    MatchClient matchClient;

    public void Update(float dT) {
    }

    bool LocalLeaderCommandValid(int inputID) {
        return !submitted && inputID == 0;
    }

    MatchManager _matchManager; 
    public void ProcessLocalCommand(MatchManager matchManager, MatchManager.LocalCommand localCommand, int actorNr, int inputID) {
        if (teamScoreUI.animationsComplete && !Game.gameConfiguration.gameParams.switchDemo) {
            switch(localCommand) {
                case MatchManager.LocalCommand.TertiaryAction:
                    PostMatchCommunicationCommand pmcc = new PostMatchCommunicationCommand();
                    pmcc.inputID = inputID;
                    GameManager.GMInstance.networkManager.SendCommand(pmcc.Pack(), SendCommandFlags.Reliable);
                    break;
                case MatchManager.LocalCommand.Cancel:
                    gameManager.partyManager.NotifyPartyReturnToMainMenu();
                    gameManager.Quit();
                    break;
            }
        }
    }

    public void SelectRematch(bool wantsRematch, bool notifyParty = true) {
        submitted = true;

        PostMatchReadyCommand cmd = new PostMatchReadyCommand();
        cmd.wantsRematch = wantsRematch;
        GameManager.GMInstance.networkManager.SendCommand(cmd.Pack(), SendCommandFlags.Reliable);

        if (notifyParty) {
            PartyManager partyManager = GameManager.GMInstance.partyManager;

            if (partyManager.GetActiveParty().isRemoteParty) {
                partyManager.NotifyPartyOfRematchSelection(wantsRematch);
            }
        }
    }

    public void Cancel() {
        _matchManager.ProcessUIClick(8);
    }

    public void OnDestroy() {
        teamScoreUI.cancelContainer.OnCancelButtonHeld -= Cancel;
        matchClient.OnPostMatchCommmunicationRecieved -= this.HandlePostMatchCommunication;
        this.gameManager.partyManager.OnRematchSelectionReceived -= OnRematchSelectionReceived;
        this.gameManager.partyManager.OnReturnToMainMenu -= PartyReturnToMainMenu;
    }
}
