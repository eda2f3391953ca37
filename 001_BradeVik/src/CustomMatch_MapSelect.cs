using System.Collections.Generic;
using GameLogic;
using GameLogic.ServerCommands;
using BradeVik.KillerQueenX;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The custom match's map pool: one toggle per lobby level, in the lobby's level order. Toggling a
/// map asks the server to add it to or drop it from the pool; the toggles show the pool the server
/// holds.
/// </summary>
public class CustomMatch_MapSelect : MonoBehaviour
{
    [SerializeField]
    private Toggle[] mapToggles;

    /// <summary>
    /// The panel may close only while at least one map is in the pool.
    /// </summary>
    public bool canClose
    {
        get
        {
            List<CustomMatchLobbyState.Level> levels = LobbyLevels();
            return levels != null && levels.Exists(level => level.active);
        }
    }

    private List<CustomMatchLobbyState.Level> LobbyLevels()
    {
        MatchClient matchClient = GameManager.GMInstance.currentClient;
        if (matchClient == null || matchClient.gameLogic.customMatchLobbyState == null)
        {
            return null;
        }
        return matchClient.gameLogic.customMatchLobbyState.levels;
    }

    public void EnableMapSelect()
    {
        SetMapToggleAnims();
        if (mapToggles.Length > 0)
        {
            mapToggles[0].Select();
            EventSystem.current.SetSelectedGameObject(mapToggles[0].gameObject);
        }
    }

    public void SetMapToggleAnims()
    {
        List<CustomMatchLobbyState.Level> levels = LobbyLevels();
        if (levels == null)
        {
            return;
        }
        for (int i = 0; i < mapToggles.Length && i < levels.Count; i++)
        {
            mapToggles[i].isOn = levels[i].active;
        }
    }

    /// <summary>
    /// Called by the toggle of the map at index.
    /// </summary>
    public void ToggleMap(int index)
    {
        List<CustomMatchLobbyState.Level> levels = LobbyLevels();
        if (levels == null || index < 0 || index >= levels.Count)
        {
            return;
        }
        CustomMatchLobbyControlSetLevelActive command = new CustomMatchLobbyControlSetLevelActive();
        command.levelId = levels[index].levelId;
        command.active = !levels[index].active;
        GameManager.GMInstance.currentClient.networkManager.SendCommand(command.Pack(), SendCommandFlags.Reliable);
    }
}
