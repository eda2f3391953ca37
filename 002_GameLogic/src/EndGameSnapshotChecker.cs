/*
 * Picks an end-of-match highlight and a hex-shaped focus point for it, and stores both in the
 * match's end-game state. Check first derives the hex center from the win condition through
 * GetEndGameHexPosition. When asked to, it then tries the snapshot checkers one enum value at a
 * time and stops at the first that matches. The geometric checks (moon, family reunion, family
 * portrait) test against a circle of the hex radius around that center. The stat checks read the
 * current game's tracked stats. GetEndGameHexPosition can also write winningEntityId for economy
 * wins, so it must run before anything that reads that field.
 */
using GameLogic.Math;
using GameLogic.Utility;

namespace GameLogic {
    public static class EndGameSnapshotChecker {
        /// <summary>
        /// The hex position is computed and stored even when checkSnapshot is false; in that case
        /// the stored snapshot stays None.
        /// </summary>
        public static void Check(Game game, bool checkSnapshot, GameState.WinCondition winCondition) {
            var snapshot = GameState.EndGameSnapshot.None;

            var hexRadius = Game.gameConfiguration.hex.radius;
            var endGameHexPosition = GetEndGameHexPosition(game.gameState, hexRadius);

            if (checkSnapshot) {
                // Loops over the integer values 1 to 7 and casts each to the enum, so priority
                // follows the enum's numeric order rather than the case order below. A value with
                // no matching case leaves the snapshot at None and the loop moves on.
                for (var i = 1;
                    i < 8 && snapshot == GameState.EndGameSnapshot.None;
                    i++) {
                    switch ((GameState.EndGameSnapshot) i) {
                        case GameState.EndGameSnapshot.ThatsAmore:
                            snapshot = CheckThatsAmore(game, endGameHexPosition, hexRadius);
                            break;
                        case GameState.EndGameSnapshot.FamilyReunion:
                            snapshot = CheckFamilyReunion(game, endGameHexPosition, hexRadius, winCondition);
                            break;
                        case GameState.EndGameSnapshot.FamilyPortrait:
                            snapshot = CheckFamilyPortrait(game, endGameHexPosition, hexRadius);
                            break;
                        case GameState.EndGameSnapshot.NonStopSnail:
                            snapshot = CheckNonStopSnail(game);
                            break;
                        case GameState.EndGameSnapshot.HesOnFire:
                            snapshot = CheckHesOnFire(game);
                            break;
                        case GameState.EndGameSnapshot.HeadShot:
                            snapshot = CheckHeadShot(game);
                            break;
                        case GameState.EndGameSnapshot.HatTrick:
                            snapshot = CheckHatTrick(game);
                            break;
                    }
                }
            }

            // Both fields are written on every call, which overwrites any earlier snapshot with
            // None when no check matched.
            game.gameState.matchState.endGameState.hexCenter = endGameHexPosition;
            game.gameState.matchState.endGameState.endGameSnapshot = snapshot;
        }

        static GameState.EndGameSnapshot CheckHeadShot(Game game) {
            var newSnapshot = GameState.EndGameSnapshot.None;

            // Depends only on the flag recorded in the stat tracker; position and win condition
            // play no part.
            if (game.statTracker.currentGame.headShotVictory) {
                newSnapshot = GameState.EndGameSnapshot.HeadShot;
            }

            return newSnapshot;
        }

        static GameState.EndGameSnapshot CheckNonStopSnail(Game game) {
            var newSnapshot = GameState.EndGameSnapshot.None;

            if (game.gameState.matchState.endGameState.winCondition
                == GameState.WinCondition.Snail) {
                // Qualifies only for a snail win in which the tracked stats never recorded the
                // snail disengaging.
                if (!game.statTracker.currentGame.snailDisengaged) {
                    newSnapshot = GameState.EndGameSnapshot.NonStopSnail;
                }
            }

            return newSnapshot;
        }

        static GameState.EndGameSnapshot CheckThatsAmore(Game game, Vector2 hexCenter, float hexRadius) {
            var newSnapshot = GameState.EndGameSnapshot.None;
            Entity moonEntity = null;

            // Only the first staticEntityCount slots are searched, and the first Moon found is
            // used; with no moon the result is None.
            var a = 0;
            while (a < game.gameState.staticEntityCount) {

                var entity = game.gameState.entities[a];
                if (entity.entityType == Entity.EntityType.Moon) {
                    moonEntity = entity;
                    break;
                }

                ++a;
            }

            if (moonEntity != null) {
                var moonPos = moonEntity.colliderCenter;
                var moonRadius = moonEntity.radius;

                var distFromHexCenter = (moonPos - hexCenter).magnitude;
                // The moon's whole circle must lie inside the hex circle. With hexRadius 5 and
                // moonRadius 1.5, a distance of 3 gives 4.5 and qualifies, while a distance of 4
                // gives 5.5 and fails.
                if (hexRadius >= distFromHexCenter + moonRadius) {
                    newSnapshot = GameState.EndGameSnapshot.ThatsAmore;
                }
            }

            return newSnapshot;
        }

        static GameState.EndGameSnapshot CheckFamilyReunion(Game game, Vector2 hexCenter, float hexRadius, GameState.WinCondition winCondition) {
            // Check if all 8 player entities are within radius
            var newSnapshot = GameState.EndGameSnapshot.None;
            var winningTeam = game.gameState.matchState.endGameState.team;

            var entityTraces = new System.Collections.Generic.List<Simulation.EntityTrace>();
            // Dead entities are normally excluded. The exception is a losing-team queen after a
            // military win, since that queen has died, and the exception lets it still count
            // toward the total.
            Simulation.EntitiesWithinRadius(game, hexCenter, hexRadius, entityTraces,
                entity => entity.isPlayerEntity && (!entity.died || (entity.isQueen && entity.teamColor != winningTeam && winCondition == GameState.WinCondition.Military)));

            var queenCount = 0;

            foreach (var entityTrace in entityTraces) {
                // Every trace already passed the player-entity filter above, so this counts all
                // the traces that were collected.
                if (entityTrace.entity.isPlayerEntity) {
                    queenCount += 1;
                }
            }

            // The count must be exactly 8; any other number means no snapshot.
            if (queenCount == 8) {
                newSnapshot = GameState.EndGameSnapshot.FamilyReunion;
            }

            return newSnapshot;
        }

        static GameState.EndGameSnapshot CheckFamilyPortrait(Game game, Vector2 hexCenter, float hexRadius) {
            var newSnapshot = GameState.EndGameSnapshot.None;

            var entityTraces = new System.Collections.Generic.List<Simulation.EntityTrace>();
            // Only living player entities inside the hex circle are collected; players from either
            // team can be included.
            Simulation.EntitiesWithinRadius(game, hexCenter, hexRadius, entityTraces,
                entity => entity.isPlayerEntity && !entity.died);

            var winningTeamColor = game.gameState.matchState.endGameState.team;

            var winningTeamCount = 0;

            // Assumes 1v1
            var numRequired = 4;

            foreach (var entityTrace in entityTraces) {
                if (entityTrace.entity.isPlayerEntity && entityTrace.entity.teamColor == winningTeamColor) {
                    winningTeamCount += 1;
                }
            }

            // The winning team must have exactly 4 living player entities inside the circle; the
            // loser's entities do not affect the count.
            if (winningTeamCount == numRequired) {
                newSnapshot = GameState.EndGameSnapshot.FamilyPortrait;
            }

            return newSnapshot;
        }

        static GameState.EndGameSnapshot CheckHesOnFire(Game game) {
            var newSnapshot = GameState.EndGameSnapshot.None;

            if (game.gameState.matchState.endGameState.winCondition ==
                GameState.WinCondition.Economy) {
                var playerStats = game.statTracker.currentGame.playerStats;

                for (var i = 0; i < playerStats.Count; i += 1) {
                    var stats = playerStats[i];

                    if (stats.team == game.gameState.matchState.endGameState.team) {
                        // This is the team's total berry count, looked up by the team's index.
                        var winningTeamTotalBerryCount = game.gameState.teams[stats.team.Index()].berryCount;
                        
                        // 1v1
                        if (stats.totalBerryThrowIns == winningTeamTotalBerryCount) {
                            // Matches when a single winning-team player threw in as many berries
                            // as the team holds. For example, a count of 12 against 12 throw-ins
                            // qualifies, but 11 does not. The first such player ends the search.
                            newSnapshot = GameState.EndGameSnapshot.HesOnFire;
                            break;
                        }
                    }
                }
            }

            return newSnapshot;

        }

        static GameState.EndGameSnapshot CheckHatTrick(Game game) {
            var newSnapshot = GameState.EndGameSnapshot.None;

            if (game.gameState.matchState.endGameState.winCondition == GameState.WinCondition.Military) {
                var playerStats = game.statTracker.currentGame.playerStats;

                for (var i = 0; i < playerStats.Count; i += 1) {
                    var stats = playerStats[i];

                    if (stats.team == game.gameState.matchState.endGameState.team) {
                        // Needs one winning-team player who took exactly MaxQueenLives queen kills
                        // and never died.
                        if (stats.totalQueenKillCount == MatchGameMode.MaxQueenLives && stats.totalDeathCount == 0) {
                            newSnapshot = GameState.EndGameSnapshot.HatTrick;
                            break;
                        }
                    }
                }
            }

            return newSnapshot;
        }

        static Vector2 GetEndGameHexPosition(GameState gameState, float hexRadius) {

            // Stays at zero when the win condition matches no branch or the required entity is not
            // found; this zero point is still passed through the vertical adjustment below.
            var hexCenterPos = Vector2.zero;
            var endGameState = gameState.matchState.endGameState;

            if (endGameState.winCondition == GameState.WinCondition.Military) {
                var losingTeam = endGameState.team.OtherTeam();
                var losingTeamQueenEntity = gameState.GetQueenEntityForTeam(losingTeam);
                if (losingTeamQueenEntity != null) {
                    var killingEntity = gameState.GetEntityByEntityID(endGameState.winningEntityId);

                    // Sanity check
                    if (killingEntity == null) {
                        // Default just to center of losing team hex
                        hexCenterPos = losingTeamQueenEntity.colliderRect.center;
                    } else {
                        var killingEntityPos = endGameState.killingEntityPos;
                        // Uses the killing entity's position recorded in the end-game state,
                        // measured against the queen's pos rather than its collider center.
                        var killingDiff = killingEntityPos - losingTeamQueenEntity.pos;

                        // Center on interaction point between both entities
                        if (killingDiff.magnitude < 4f) {
                            // Midpoint of the two positions. For a queen at (10,2) and a killer at
                            // (12,2), the difference (2,0) has magnitude 2, so the center becomes
                            // (11,2). A killer at (20,2) is 10 away, which is 4 or more, so the
                            // code falls back to the queen's collider center.
                            var losingTeamDeathPosition = losingTeamQueenEntity.pos
                                                          + killingDiff * 0.5f;
                            hexCenterPos = losingTeamDeathPosition;
                        } else {
                            // Fallback to losing queen pos
                            hexCenterPos = losingTeamQueenEntity.colliderRect.center;
                        }
                    }
                }

            } else if (endGameState.winCondition == GameState.WinCondition.Snail) {
                var snailEntity = gameState.GetEntityByEntityID(gameState.matchState.endGameState.snailId);

                if (snailEntity != null) {
                    hexCenterPos = snailEntity.colliderRect.center;
                }
            } else if (endGameState.winCondition == GameState.WinCondition.Economy) {
                var winningTeam = gameState.teams[endGameState.team.Index()];
                var lastDepositEntity = gameState.GetEntityByEntityID(winningTeam.lastBerryDepositEntityId);

                if (lastDepositEntity != null) {
                    // Records the depositing entity's interactingEntityId as the winning entity,
                    // so economy wins also set winningEntityId.
                    gameState.matchState.endGameState.winningEntityId = lastDepositEntity.interactingEntityId;
                    hexCenterPos = lastDepositEntity.colliderRect.center;
                }
            }

            // The hex height is derived from the radius and handed, with the configured view
            // bounds, to the helper that adjusts the center vertically.
            var vertical = HexUtility.CalculateHeightFromRadius(hexRadius);
            return HexUtility.AdjustCenterForVerticalBounds(hexCenterPos, vertical, Game.gameConfiguration.hex.viewBounds);

        }
    }
}
