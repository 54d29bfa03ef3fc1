using System.IO;
using System.Text.Json;
using App.Planning;
using IdeaBoard2;

namespace App.Drawing;

/// <summary>
/// The dictation dictionary: what was heard and what was meant, kept in a file of the data
/// folder. The settings list edits it, exports and imports it; the voice assistant adds the
/// words it learns and gives the whole list to the model as context. <see cref="Change"/> is
/// raised after every write.
/// </summary>
internal static class PhraseStore
{
    /// <summary>The counts of an import: entries added, entries whose meaning changed, entries refused.</summary>
    public sealed record Import(int Ajoutees, int Modifiees, int Ecartees);

    private static readonly object Verrou = new();
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static event Action? Change;

    private static string Fichier => Path.Combine(AppPaths.Donnees, "phrases.json");

    private static Dictionary<string, string> Lire()
    {
        if (!File.Exists(Fichier)) return new(StringComparer.OrdinalIgnoreCase);
        var lues = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Fichier)) ?? new();
        return new Dictionary<string, string>(lues, StringComparer.OrdinalIgnoreCase);
    }

    private static void Ecrire(Dictionary<string, string> entrees)
    {
        FileWriter.WriteAtomic(Fichier, JsonSerializer.Serialize(entrees, Options));
        Change?.Invoke();
    }

    /// <summary>The entries, sorted by what was heard.</summary>
    public static List<KeyValuePair<string, string>> GetEntries()
    {
        lock (Verrou)
            return Lire().OrderBy(e => e.Key, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Adds or replaces an entry; both sides must be given and differ, otherwise <paramref name="erreur"/> says why.</summary>
    public static bool TryAddEntry(string entendu, string voulu, out string? erreur)
    {
        entendu = entendu.Trim();
        voulu = voulu.Trim();
        erreur = null;
        if (entendu.Length == 0 || voulu.Length == 0 || string.Equals(entendu, voulu, StringComparison.Ordinal))
        {
            erreur = Translator.Translate("Il faut ce qui est entendu et ce qui est voulu, différents.");
            return false;
        }
        lock (Verrou)
        {
            var entrees = Lire();
            if (entrees.TryGetValue(entendu, out string? avant) && avant == voulu) return true;
            entrees[entendu] = voulu;
            Ecrire(entrees);
        }
        return true;
    }

    /// <summary>Removes the entry for what was heard; false when there was none.</summary>
    public static bool TryRemoveEntry(string entendu)
    {
        lock (Verrou)
        {
            var entrees = Lire();
            if (!entrees.Remove(entendu)) return false;
            Ecrire(entrees);
            return true;
        }
    }

    public static void ExportTo(string chemin)
    {
        lock (Verrou)
            File.WriteAllText(chemin, JsonSerializer.Serialize(Lire(), Options));
    }

    /// <summary>Merges a file written by <see cref="ExportTo"/>; blank or identical pairs are refused.</summary>
    public static Import ImportFile(string chemin)
    {
        var lues = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(chemin)) ?? new();
        return Merge(lues);
    }

    private static Import Merge(IEnumerable<KeyValuePair<string, string>> paires)
    {
        int ajoutees = 0, modifiees = 0, ecartees = 0;
        lock (Verrou)
        {
            var entrees = Lire();
            foreach (var (brut, voulu) in paires)
            {
                string entendu = brut?.Trim() ?? "";
                string sens = voulu?.Trim() ?? "";
                if (entendu.Length == 0 || sens.Length == 0 || string.Equals(entendu, sens, StringComparison.Ordinal)) { ecartees++; continue; }
                if (!entrees.TryGetValue(entendu, out string? avant)) ajoutees++;
                else if (avant != sens) modifiees++;
                else continue;
                entrees[entendu] = sens;
            }
            if (ajoutees + modifiees > 0) Ecrire(entrees);
        }
        return new Import(ajoutees, modifiees, ecartees);
    }

    /// <summary>
    /// Takes the words the assistant learned (an object heard → meant, or an array of such
    /// pairs) and returns a short account of what changed, or null when nothing did. The
    /// message and the previous one are where the words were heard; a pair whose heard side
    /// appears in neither is refused.
    /// </summary>
    public static string? SummarizeImport(JsonElement mots, string message, string? derniere)
    {
        var paires = new List<KeyValuePair<string, string>>();
        if (mots.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty p in mots.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String) paires.Add(new(p.Name, p.Value.GetString()!));
        }
        else if (mots.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in mots.EnumerateArray())
                if (e.ValueKind == JsonValueKind.Array && e.GetArrayLength() == 2 && e[0].ValueKind == JsonValueKind.String && e[1].ValueKind == JsonValueKind.String)
                    paires.Add(new(e[0].GetString()!, e[1].GetString()!));
        }
        string entendus = message + "\n" + derniere;
        var retenues = paires.Where(p => entendus.Contains(p.Key.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        Import resultat = Merge(retenues);
        if (resultat.Ajoutees + resultat.Modifiees == 0) return null;
        return Translator.Translate("Dictionnaire : ") + string.Join(", ", retenues.Select(p => "« " + p.Key.Trim() + " » → « " + p.Value.Trim() + " »"));
    }

    /// <summary>The whole dictionary as lines for the assistant's context, or null when it is empty.</summary>
    public static string? DescribeAll()
    {
        List<KeyValuePair<string, string>> entrees = GetEntries();
        if (entrees.Count == 0) return null;
        return Translator.Translate("Dictionnaire de la dictée (entendu → voulu) :") + "\n"
            + string.Join("\n", entrees.Select(e => "- " + e.Key + " → " + e.Value));
    }
}
