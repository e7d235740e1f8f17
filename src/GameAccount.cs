/*
 * Picks one name from a JSON accounts file. It returns the first entry whose active flag is the
 * boolean true, otherwise the first entry with a non-empty profile name, otherwise null. Null is
 * also returned when the file or its folder is missing, or when the root has no accounts list.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

internal static class GameAccount
{
    /// <summary>Prism accounts.json의 활성 계정 이름이에요. 활성 계정이 없으면 프로필이 있는 첫 계정이에요.</summary>
    internal static string Read(string path)
    {
        string text;
        try { text = File.ReadAllText(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        Dictionary<string, object> state = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        object accounts;
        if (state == null || !state.TryGetValue("accounts", out accounts) || !(accounts is IEnumerable)) return null;
        string first = null;
        foreach (object item in (IEnumerable)accounts)
        {
            Dictionary<string, object> account = item as Dictionary<string, object>;
            if (account == null) continue;
            object profile, name, active;
            account.TryGetValue("profile", out profile);
            Dictionary<string, object> fields = profile as Dictionary<string, object>;
            if (fields == null || !fields.TryGetValue("name", out name) || string.IsNullOrEmpty(name as string)) continue;
            // Only a JSON true counts here; the string "true" or the number 1 does not. An active
            // entry without a usable name was already skipped by the check above.
            if (account.TryGetValue("active", out active) && true.Equals(active)) return (string)name;
            if (first == null) first = (string)name;
        }
        return first;
    }
}
