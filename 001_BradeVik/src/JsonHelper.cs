using Newtonsoft.Json;

/// <summary>
/// Reads a JSON list kept in an object's "Items" member, the form in which the game's list
/// files (such as tips.json) are stored.
/// </summary>
public static class JsonHelper
{
    private class Wrapper<T>
    {
        public T[] Items;
    }

    public static T[] FromJson<T>(string json)
    {
        return JsonConvert.DeserializeObject<Wrapper<T>>(json).Items;
    }
}
