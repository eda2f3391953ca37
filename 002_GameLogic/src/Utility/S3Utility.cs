/*
 * Builds and reads per-player metadata keys. AddMetadata stores under
 * "player-player-{index}-{identifier}", so index 2 and identifier "name" give
 * "player-player-2-name". Lookups add the S3 user-metadata prefix "x-amz-meta-" to that key and
 * return null when the key is absent.
 */
using System.Collections.Generic;
using GameLogic;
using GameLogic.Utility.Extensions;
using GameLogic.Utility;

namespace GameLogic.Utility
{
public static class S3Utility
{
    private static string metadataPrefix = "player";

    public static void AddMetadata(Dictionary<string, string> metadata, string identifier, int index, string value)
    {
        metadata[CustomKey(identifier,index)] = value;
    }

    public static string GetS3MetadataValue(Dictionary<string, string> metadata, string identifier)
    {
        string value = null;
        var nonCommonPrefixkey = string.Format("x-amz-meta-{0}", identifier);

        if (metadata.ContainsKey(nonCommonPrefixkey))
        {
            value = metadata[nonCommonPrefixkey];
        }

        return value;
    }

    public static string GetS3MetadataValue(Dictionary<string, string> metadata, string identifier, int index)
    {
        return GetS3MetadataValue(metadata, CustomKey(identifier, index));
    }

    private static string CustomKey(string identifier, int index)
    {
        return string.Format("{0}-player-{1}-{2}",metadataPrefix, index ,identifier);
    }
}
}
