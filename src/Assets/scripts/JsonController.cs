/*
 * Looks up texts in StreamingAssets/texts.json, read once on the first call and cached; without
 * the file the table is empty and every lookup gives the default.
 */
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json;

using UnityEngine;

public static class JsonController
{
    private static Dictionary<string, string> texts;

    //The text of that id from the language file, else defaultText
    public static string GetText(TextID id, string defaultText)
    {
        if (texts == null)
        {
            string path = Application.streamingAssetsPath + "/texts.json";
            texts = File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path))
                                      : new Dictionary<string, string>();
        }

        string text;
        // Keys are the enum member names, so TextID.ok looks up "ok".
        return texts.TryGetValue(id.ToString(), out text) ? text : defaultText;
    }
}
