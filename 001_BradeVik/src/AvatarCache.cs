/*
 * Caches player avatar images as PNG files in a folder under the persistent data path, each named
 * by a hash of the avatar URL. The constructor empties that folder, so files from earlier runs are
 * deleted. GetAvatar returns the file's sprite when the file exists. Otherwise it starts a
 * coroutine on the game manager: if another download for the same player is running, the coroutine
 * waits for it and reads the file it wrote; if not, it downloads through the platform client,
 * writes the PNG and calls back. Both paths share the set of in-progress player ids.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BradeVik.KillerQueenX;
using BradeVik.KillerQueenX.Extensions;
using System.IO;

public class AvatarCache
{
    #region FIELDS
    private IPlatformClient platformClient;
    private string cacheDirectory;
    /// <summary>
    /// Holds the player ids whose download is running. An id is added before the platform request
    /// and removed inside its callback.
    /// </summary>
    private HashSet<string> inProgressRequests;
    #endregion

    #region PUBLIC_METHODS
    public AvatarCache(IPlatformClient platformClient)
    {
        this.platformClient = platformClient;
        cacheDirectory = GetCacheDirectory();
        inProgressRequests = new HashSet<string>();

        SetupCacheDirectory();
    }

    public bool FetchInProgress(GameLogic.Profile profile)
    {
        return inProgressRequests.Contains(profile.playerId);
    }

    public void GetAvatar(GameLogic.Profile profile, System.Action<Sprite> callback)
    {
        string path = CacheFilePath(profile.avatarUrl);
        Sprite cachedSprite = GetCachedSprite(path);

        if (cachedSprite == null)
        {
            GameManager.GMInstance.StartCoroutine(FetchOrWaitForAvatar(path, profile, callback));
        }
        else
        {
            callback(cachedSprite);
        }
    }
    #endregion

    #region PRIVATE_METHODS
    private IEnumerator FetchOrWaitForAvatar(string path, GameLogic.Profile profile, System.Action<Sprite> callback)
    {
        if (FetchInProgress(profile))
        {
            // Waits until the other request removes the id. That request writes the file first, so
            // the read below finds it.
            yield return new WaitWhile(() => FetchInProgress(profile));
            Sprite cachedSprite = GetCachedSprite(path);
            callback(cachedSprite);
        }
        else
        {
            inProgressRequests.Add(profile.playerId);
            platformClient.GetAvatar(profile.avatarUrl,
                (Sprite fetchedSprite) =>
                {
                    // The file is written before the id is removed, so any waiting coroutine reads
                    // a complete file.
                    WriteAllBytes(path, fetchedSprite.texture.EncodeToPNG());
                    inProgressRequests.Remove(profile.playerId);
                    callback(fetchedSprite);
                }
            );
        }
    }

    private int Hash(string url)
    {
        int hash = 23;

        foreach (char c in url)
        {
            // Overflow wraps in the default unchecked context. For "ab": 23*31+97 = 810, then
            // 810*31+98 = 25208.
            hash = hash * 31 + c;
        }

        return hash;
    }

    private string CacheFilePath(string url)
    {
        int hash = Hash(url);

        // cacheDirectory already ends with a slash, so "ab" maps to .../avatar-cache/25208.png.
        return $"{cacheDirectory}{hash}.png";
    }

    private Sprite CreateSpriteFromBytes(byte[] bytes)
    {
        Texture2D texture = new Texture2D(0,0);
        // LoadImage resizes the empty texture to the decoded image's size.
        texture.LoadImage(bytes);

        return texture.ToSprite();
    }

    private void SetupCacheDirectory()
    {
        DirectoryInfo info = new DirectoryInfo(cacheDirectory);
        
        if (info.Exists)
        {
            FileInfo[] files = info.GetFiles();

            foreach (FileInfo file in files)
            {
                file.Delete();
            }
        }
        else
        {
            Directory.CreateDirectory(cacheDirectory);
        }
    }

    private string GetCacheDirectory()
    {
        return $"{Application.persistentDataPath}/avatar-cache/";
    }

    private Sprite GetCachedSprite(string path)
    {
        Sprite sprite = null;

        if (File.Exists(path))
        {
            byte[] bytes = File.ReadAllBytes(path);
            sprite = CreateSpriteFromBytes(bytes);
        }

        return sprite;
    }

    private void WriteAllBytes(string path, byte[] bytes)
    {
        File.WriteAllBytes(path, bytes);
    }
    #endregion
}
