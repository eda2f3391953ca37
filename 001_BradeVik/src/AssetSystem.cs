using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BradeVik.KillerQueenX;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// The client's assets, by name and project path ("Assets/..."). Text assets are read from the
/// data folder. The art is not part of this build: a prefab, sprite, texture, animator or audio
/// event is a blank placeholder named after the asset, made once and then reused, and the few
/// prefabs whose scripts the code takes at once carry those scripts. Loading a scene's bundle
/// reports the loading events the start-up loader waits for.
/// </summary>
public class AssetSystem
{
    public static string GameConfigurationPath = "Assets/Resources/JSON/GameConfiguration.json";

    public static string bundleMainMenuName = "mainmenu";
    public static string bundleGameplayName = "gameplay";
    public static string bundlePostMatchName = "postmatch";

    /// <summary>
    /// The scripts a placeholder prefab carries, by the path or name it is loaded by.
    /// </summary>
    private static readonly Dictionary<string, Type[]> prefabScripts = new Dictionary<string, Type[]>
    {
        { "Assets/Prefabs/UI/Main Menu.prefab", new Type[] { typeof(MainMenu) } },
        { "Assets/Prefabs/UI/NavMenu.prefab", new Type[] { typeof(UIView), typeof(UIMenuManager) } },
        { "Assets/Prefabs/UI/PauseMenu.prefab", new Type[] { typeof(PauseMenu) } },
        { "ServerTimeDisplay", new Type[] { typeof(ServerTimeDisplay) } },
    };

    private Dictionary<string, Object> assets = new Dictionary<string, Object>();

    /// <summary>
    /// Null for a text asset that has no file.
    /// </summary>
    public T LoadAsset<T>(string name, string path = null) where T : Object
    {
        string key = (path ?? name) + ":" + typeof(T).Name;
        Object asset;
        if (!assets.TryGetValue(key, out asset) || asset == null)
        {
            asset = CreateAsset<T>(name, path ?? name);
            assets[key] = asset;
        }
        return (T)asset;
    }

    /// <summary>
    /// Null when the configuration names no audio event.
    /// </summary>
    public AudioEvent LoadAudioEvent(AudioEventConfig.AudioEventAssetConfig assetConfig)
    {
        return assetConfig == null ? null : LoadAsset<AudioEvent>(assetConfig.fileName);
    }

    public IEnumerator PrefetchAssetAsync<T>(string name) where T : Object
    {
        LoadAsset<T>(name);
        yield break;
    }

    /// <summary>
    /// There are no bundles to load: the shared assets, the player sprites and the scene's own
    /// bundle are ready at once.
    /// </summary>
    public IEnumerator LoadMainAssetBundleEnumerator(string bundleName)
    {
        LoadingEventManager loadingEventManager = GameManager.GMInstance.loadingEventManager;
        loadingEventManager.SendEvent(LoadingEventManager.LoadEvent.AssetsLoadedShared);
        loadingEventManager.SendEvent(LoadingEventManager.LoadEvent.AssetsLoadedPlayerSprites);
        loadingEventManager.SendEvent(LoadingEventManager.LoadEvent.AssetsLoadedMain);
        yield break;
    }

    private Object CreateAsset<T>(string name, string path) where T : Object
    {
        if (typeof(T) == typeof(TextAsset))
        {
            // Project paths start at the folder that holds the data folder.
            string file = Path.Combine(Application.dataPath, "..", path);
            return File.Exists(file) ? new TextAsset(File.ReadAllText(file)) : null;
        }

        if (typeof(AudioEvent).IsAssignableFrom(typeof(T)))
        {
            SimpleAudioEvent silent = ScriptableObject.CreateInstance<SimpleAudioEvent>();
            silent.name = name;
            return silent;
        }

        T asset = Resources.Load<T>(path);
        GameObject prefab = asset as GameObject;
        Type[] scripts;
        if (prefab != null && prefabScripts.TryGetValue(path, out scripts))
        {
            foreach (Type script in scripts)
            {
                if (prefab.GetComponent(script) == null)
                {
                    prefab.AddComponent(script);
                }
            }
        }
        asset.name = name;
        return asset;
    }
}
