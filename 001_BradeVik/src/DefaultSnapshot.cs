/*
 * Shows an end-of-match hex overlay coloured for the winning team, then starts its intro
 * animation. Intro picks one sprite, puts it on both overlay images and fires the Intro trigger.
 * Outro does nothing.
 */
using GameLogic;
using UnityEngine;
using UnityEngine.UI;

public class DefaultSnapshot : MonoBehaviour, ISnapshot
{
    [SerializeField] private Image hexOverlay;
    [SerializeField] private Image hexOverlayGeometry;
    [SerializeField] private Animator animator;

    private void Awake()
    {
    }

    public void Intro(GameState.EndGameSnapshot snapshot, Team winningTeam)
    {
        Sprite backgroundSprite = null;

        // A black team gets the blue-team hex before its colour is checked.
        if (winningTeam.blackTeam)
        {
            backgroundSprite = GameManager.GMInstance.assetSystem.LoadAsset<Sprite>("Hex_BlueTeam_MatchVictoryBase", "Assets/Sprites/UI/MatchScore/Hex_BlueTeam_MatchVictoryBase.png");
        }
        else
        {
            // Only Red maps to the gold hex. Every other colour, Blue included, falls to the blue
            // hex in default.
            switch (winningTeam.color)
            {
                case Team.Color.Red:
                    backgroundSprite = GameManager.GMInstance.assetSystem.LoadAsset<Sprite>("Hex_GoldTeam_MatchVictoryBase", "Assets/Sprites/UI/MatchScore/Hex_GoldTeam_MatchVictoryBase.png");
                    break;
                default:
                    backgroundSprite = GameManager.GMInstance.assetSystem.LoadAsset<Sprite>("Hex_BlueTeam_MatchVictoryBase", "Assets/Sprites/UI/MatchScore/Hex_BlueTeam_MatchVictoryBase.png");
                    break;
            }
        }
        // Both overlay images get the same sprite.
        hexOverlay.sprite = backgroundSprite;
        hexOverlayGeometry.sprite = backgroundSprite;
        animator.SetTrigger("Intro");
    }

    public void Outro()
    {
    }
}
