using GameLogic;

/// <summary>
/// The ids of the levels GameManager routes by name; they are levels of the game configuration.
/// </summary>
public enum LevelId
{
    topTiling = Level.TeamSelectionGalleryID,
    postMatch = Level.PostMatchID,
    mainMenu = Level.MainMenuID,
    introTutorial = 101,
    tutorialSelect = Level.TutorialSelectionID,
    spectatePlaceholder = Level.SpectateID,
    preUnrankedLobby = Level.RoleSelectID,
    finalPlayerSelect = Level.SkinSelectID,
    loader = Level.LoadingID,
    pregame = Level.WaitingForConnectionsID
}
