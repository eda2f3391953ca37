/*
 * Puts avatar sprites on UI images, using either a bundled placeholder chosen by number or a
 * downloaded image from the avatar cache. Downloaded sprites are kept per player id, so later
 * requests reuse them without touching the cache. When a player's sprite is replaced, the old one
 * moves to a separate list so DestroySprites can still free its texture. Placeholders come from
 * the asset system and are not tracked here.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BradeVik.KillerQueenX;

public class AvatarManager
{
    #region FIELDS
    /// <summary>
    /// This is the number of placeholder sprites, and default avatar numbers wrap onto this range.
    /// </summary>
    public const int MaxDefaultAvatarImages = 22;

    private AvatarCache avatarCache;
    /// <summary>
    /// Maps player ids to downloaded sprites, which later GetAvatar calls reuse.
    /// </summary>
    private Dictionary<string, Sprite> activeSprites;
    /// <summary>
    /// Holds sprites displaced from activeSprites, kept so DestroySprites can release them.
    /// </summary>
    private List<Sprite> inactiveSprites;
    #endregion

    #region PUBLIC_METHODS
    public AvatarManager(AvatarCache avatarCache)
    {
        this.avatarCache = avatarCache;
        activeSprites = new Dictionary<string, Sprite>();
        inactiveSprites = new List<Sprite>();
    }

    public bool AvatarFetchInProgress(GameLogic.Profile profile)
    {
        return avatarCache.FetchInProgress(profile);
    }

    public void GetAvatar(int playerID, Image image, System.Action callback = null)
    {
        Sprite sprite = LoadDefaultAvatar(playerID);

        SafeUpdateImage(image, sprite);

        if (callback != null)
        {
            callback();
        }
    }

    public void GetAvatar(GameLogic.Profile profile, Image image, System.Action callback = null)
    {
        // A stored sprite is used directly, with no cache lookup.
        if (activeSprites.ContainsKey(profile.playerId))
        {
            SafeUpdateImage(image, activeSprites[profile.playerId]);
            if (callback != null)
            {
                callback();
                return;
            }
            
        }
        else
        {
            bool noAvatar = false;

            // A null URL selects a placeholder based on the profile's default avatar number.
            if (profile.avatarUrl == null)
            {
                noAvatar = true;
            }

            if (noAvatar)
            {
                Sprite sprite = LoadDefaultAvatar(profile.defaultAvatar);
                SafeUpdateImage(image, sprite);

                if (callback != null)
                {
                    callback();
                    return;
                }

            }
            else
            {
                avatarCache.GetAvatar(profile, (Sprite sprite) =>
                {
                    // Another request for this player may have finished first. Its sprite is moved
                    // here rather than dropped.
                    if (activeSprites.ContainsKey(profile.playerId))
                    {
                        inactiveSprites.Add(sprite);
                    }

                    activeSprites[profile.playerId] = sprite;
                    SafeUpdateImage(image, sprite);

                    if (callback != null)
                    {
                        callback();
                    }
                });
            }
        }
    }
    #endregion

    #region PRIVATE_METHODS
    /// <summary>
    /// A null image is skipped, so a fetch still fills activeSprites and runs the callback.
    /// </summary>
    private void SafeUpdateImage(Image image, Sprite sprite)
    {
        if (image != null)
        {
            image.sprite = sprite;
        }
    }

    private Sprite LoadDefaultAvatar(int defaultAvatar)
    {
        // Numbers 1 to 22 map to themselves, and larger ones wrap: 23 gives (22 % 22) + 1 = 1, and
        // 45 gives (44 % 22) + 1 = 1.
        int placeholderNum = ((defaultAvatar - 1) % MaxDefaultAvatarImages) + 1;
        string spriteName = $"PlayerAvatar_Placeholder_{placeholderNum}";

        return GameManager.GMInstance.assetSystem.LoadAsset<Sprite>(spriteName, $"Assets/Sprites/UI/HexPlaceholders/{spriteName}.png");
    }

    public void DestroySprites()
    {
        foreach (Sprite sprite in activeSprites.Values)
        {
            // The texture and the sprite are separate Unity objects, so both are destroyed.
            Object.Destroy(sprite.texture);
            Object.Destroy(sprite);
        }

        foreach (Sprite sprite in inactiveSprites)
        {
            Object.Destroy(sprite.texture);
            Object.Destroy(sprite);
        }

        activeSprites.Clear();
    }
    #endregion
}
