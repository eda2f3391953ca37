using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GameLogic;
using GameLogic.ServerCommands;
using GameLogic.Utility;
using GameLogic.WebService.Model;
using Newtonsoft.Json;
using BradeVik.KillerQueenX;
using UnityEngine;

/// <summary>
/// Spectate random: plays a recorded match in the local simulation. The recordings are the files
/// SpectateRecorder writes, looked for in recordingsDirectory, where a random one of the recordings
/// store is fetched first (the web service's SpectateRandom names it); one is picked at random. When
/// a recording ends, the next one starts.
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

        SpectateRandom.Request request = new SpectateRandom.Request();
        request.playerId = gameManager.platformClient.GetAccount().userId;
        Dictionary<string, string> headers = new Dictionary<string, string>(AWS.defaultHeaders);
        gameManager.AddAuthHeaders(headers);
        using (WWW www = new WWW(AWS.CreateUrl(GameSparksCustomInitializer.Instance.environment, "/spectaterandom"), Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request)), headers))
        {
            yield return www;
            SpectateRandom.Response response = www.error == null ? JsonConvert.DeserializeObject<SpectateRandom.Response>(www.text) : null;
            if (response == null)
            {
                gameManager.SetClientError(GameManager.ClientError.SpectateUnableToReachServer);
                gameManager.Quit();
                yield break;
            }
            if (response.s3url != null)
            {
                yield return FetchRecording(response.s3url);
            }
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

    // Into recordingsDirectory, under its name in the store; one that can't be had is left out.
    private static IEnumerator FetchRecording(string url)
    {
        using (WWW www = new WWW(url))
        {
            yield return www;
            if (www.error == null)
            {
                Directory.CreateDirectory(recordingsDirectory);
                File.WriteAllBytes(Path.Combine(recordingsDirectory, Path.GetFileName(new System.Uri(url).AbsolutePath)), www.bytes);
            }
        }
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
