using System.Collections;
using System.IO;
using GameLogic.ServerCommands;
using GameLogic.Utility;
using BradeVik.KillerQueenX;
using UnityEngine;

/// <summary>
/// Spectate random: plays a recorded match in the local simulation. The recordings are the files
/// SpectateRecorder writes, looked for in recordingsDirectory; one is picked at random. When a
/// recording ends, the next one starts.
/// </summary>
public static class SpectateManager
{
    public static string recordingsDirectory = Path.Combine(Application.persistentDataPath, "Recordings");

    /// <summary>
    /// Puts the local simulation on hold and starts a recording once the spectate scene has loaded;
    /// without any recording, the client returns to the main menu with an error.
    /// </summary>
    public static void WaitForRecording()
    {
        GameManager gameManager = GameManager.GMInstance;
        gameManager.networkManager.SendCommand(new ServerCommand(ServerCommand.Type.WaitForRecording, null), SendCommandFlags.Reliable);
        gameManager.StartCoroutine(StartRecordingWhenLoaded(gameManager));
    }

    private static IEnumerator StartRecordingWhenLoaded(GameManager gameManager)
    {
        // The scene load that SpectateRandom starts right after this call must finish first.
        yield return null;
        while (gameManager.loadingScene)
        {
            yield return null;
        }

        string[] recordings = Directory.Exists(recordingsDirectory) ? Directory.GetFiles(recordingsDirectory, "*" + SpectateRecorder.PathWithExtension("")) : new string[0];
        if (recordings.Length == 0)
        {
            gameManager.SetClientError(GameManager.ClientError.SpectateNoRecordings);
            gameManager.Quit();
            yield break;
        }

        SpectateCommand command = new SpectateCommand();
        command.type = SpectateCommand.Type.StartPlayback;
        command.recordingPath = recordings[Random.Range(0, recordings.Length)];
        gameManager.networkManager.SendCommand(command.Pack(), SendCommandFlags.Reliable);
    }

    /// <summary>
    /// Called once a recording has no more snapshots. Playback stops at once; the next match starts
    /// on the next frame, outside the client tick that found the end.
    /// </summary>
    public static void LoadNextMatch()
    {
        GameManager gameManager = GameManager.GMInstance;
        gameManager.localSim.game.spectateRecorder.StopPlayback();
        gameManager.StartCoroutine(NextMatch(gameManager));
    }

    private static IEnumerator NextMatch(GameManager gameManager)
    {
        yield return null;
        gameManager.SpectateRandom();
    }
}
