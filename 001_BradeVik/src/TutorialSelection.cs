using System.Collections.Generic;
using GameLogic;
using GameLogic.ClientCommands;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The tutorial selection scene: one button per tutorial level, in the configuration's order,
/// each starting that level. Finishing a level comes back here and plays the completion animation
/// for it.
/// </summary>
public class TutorialSelection : MonoBehaviour
{
    public static bool playCompleteAnim = false;
    /// <summary>
    /// The level last finished, whose button plays the completion animation.
    /// </summary>
    public static int completedLevelId;

    [SerializeField]
    private Button[] levelButtons;

    void Start()
    {
        List<TutorialLevel> tutorialLevels = TutorialLevel.TutorialLevels();
        for (int i = 0; i < levelButtons.Length && i < tutorialLevels.Count; i++)
        {
            int levelId = tutorialLevels[i].levelId;
            levelButtons[i].onClick.AddListener(() => GameManager.GMInstance.StartTutorial(levelId));

            if (playCompleteAnim && levelId == completedLevelId)
            {
                levelButtons[i].GetComponent<Animator>().SetTrigger("Complete");
            }
        }
        playCompleteAnim = false;
    }

    /// <summary>
    /// The server reports a tutorial level finished when the player's team has won it.
    /// </summary>
    public static void FinishTutorialLevel(TutorialLevelCompleteCommand command)
    {
        completedLevelId = command.levelId;
        playCompleteAnim = true;
        GameManager.GMInstance.StartTutorialSelection();
    }
}
