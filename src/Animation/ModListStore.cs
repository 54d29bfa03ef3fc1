using System.Text.Json;
using IdeaBoard2;
using AiSelection;
using App.Planning;
using Domain;
using Resources;

namespace Animation;

/// <summary>
/// Un groupe du suivi en modifications, avec sa consigne et son guide lorsqu'il s'agit d'un Mod.
/// </summary>
internal sealed class ModEntry
{
    public string Nom { get; set; } = StringResources.GetString138();

    public bool ModRdr2 { get; set; }
    public string? Consigne { get; set; }
    public string? Guide { get; set; }

    public string? Couleur { get; set; }
    public bool LierProjets { get; set; }
    public override string ToString() => Nom;
}

/// <summary>
/// Groupes du suivi en modifications, stockés dans un fichier à part.
/// </summary>
internal static class ModListStore
{
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = true };
    private static string? enMemoire;
    /// <summary>
    /// The cache is only used when enMemoire is set, and both fields are set together.
    /// </summary>
    private static long luLe = long.MinValue;

    private static string Chemin => Path.Combine(AppPaths.Donnees, StringResources.GetString798());

    /// <summary>
    /// Nom du groupe par défaut s'il existe, sinon celui du premier groupe qui n'est pas un Mod, sinon
    /// celui du premier groupe, sinon le nom par défaut.
    /// </summary>
    public static string GetDefaultName(IReadOnlyList<ModEntry> aa)
    {
        ModEntry? ad = FindByName(aa, StringResources.GetString801()) ?? aa.FirstOrDefault(ab => !ab.ModRdr2) ?? aa.FirstOrDefault();
        return ad?.Nom ?? StringResources.GetString801();
    }

    /// <summary>
    /// Comparaison des noms tolérante (casse et espaces de bord).
    /// </summary>
    public static bool NamesEqual(string aa, string ab) => string.Equals(aa.Trim(), ab.Trim(), StringComparison.OrdinalIgnoreCase);

    public static ModEntry? FindByName(IEnumerable<ModEntry> aa, string ab) => aa.FirstOrDefault(ac => NamesEqual(ac.Nom, ab));

    /// <summary>
    /// Groupes du suivi en modifications, lus depuis le fichier et complétés par ceux des projets qui
    /// n'y figurent pas encore.
    /// </summary>
    public static List<ModEntry> LoadOrCreateMods(IEnumerable<Project> aa)
    {
        List<ModEntry> ab = new List<ModEntry>();
        try
        {
            string? ac = ReadContent();
            if (ac != null)
            {
                ab = JsonSerializer.Deserialize<List<ModEntry>>(ac, Options) ?? new List<ModEntry>();
                // An entry with this name is removed only while it still holds the given guide and
                // consigne unchanged and no project uses its group. The removal is saved right
                // away.
                ModEntry? mods = ab.FirstOrDefault(ac => NamesEqual(ac.Nom, StringResources.GetString5177()));
                // Line endings are made uniform and the text is trimmed before comparing, so the
                // same consigne saved with other newlines still matches.
                if (mods != null && mods.ModRdr2 && mods.Guide == StringResources.GetString799() && (mods.Consigne ?? StringResources.GetString138()).ReplaceLineEndings(StringResources.GetString242()).Trim() == StringResources.GetString800().ReplaceLineEndings(StringResources.GetString242()).Trim() && !aa.Any(ac => NamesEqual(ac.NomGroupe, mods.Nom)))
                {
                    ab.Remove(mods);
                    Save(ab);
                }
            }
            else if (!aa.Any())
            {
                ab = new List<ModEntry> { new ModEntry { Nom = StringResources.GetString801(), Guide = StringResources.GetString802() } };
                Save(ab);
            }
        }
        catch (Exception ae) when (ae is IOException or JsonException)
        {
            ErrorReporter.Report(ae, true);
        }
        // Guarantees at least one group, even after an empty file or a failed read.
        if (ab.Count == 0)
        {
            ab.Add(new ModEntry { Nom = StringResources.GetString801(), Guide = StringResources.GetString802() });
        }
        foreach (Project ad in aa)
        {
            // Groups of projects missing from the list are added here in memory, not saved. Mod
            // projects get the default consigne.
            if (FindByName(ab, ad.NomGroupe) == null)
            {
                bool ac = ad.Categorie == ChangeKind.Mod;
                ab.Add(new ModEntry { Nom = ad.NomGroupe, ModRdr2 = ac, Consigne = ac ? StringResources.GetString800() : null });
            }
        }
        ProjectLinker.LoadLinkedCategories(ab);
        return ab;
    }

    public static void Save(IEnumerable<ModEntry> aa)
    {
        Directory.CreateDirectory(AppPaths.Donnees);
        string ab = JsonSerializer.Serialize(aa.ToList(), Options);
        FileWriter.WriteAtomic(Chemin, ab);
        (enMemoire, luLe) = (ab, Environment.TickCount64);
        ProjectLinker.LoadLinkedCategories(aa);
    }

    // Le contenu écrit ou lu reste en mémoire cinq secondes avant une nouvelle lecture du fichier.
    private static string? ReadContent()
    {
        // TickCount64 is monotonic milliseconds, so system clock changes do not affect the 5000 ms
        // window.
        if (enMemoire != null && Environment.TickCount64 - luLe < 5000)
        {
            return enMemoire;
        }
        // A missing file returns null and resets the timer, so the file is checked again only
        // after five seconds.
        enMemoire = File.Exists(Chemin) ? File.ReadAllText(Chemin) : null;
        luLe = Environment.TickCount64;
        return enMemoire;
    }
}
