/*
 * Supplies the application's embedded text and per-key instruction files in the data folder.
 * Application reads one manifest resource once and caches it. EnsureResourceFile accepts only keys
 * listed in Liste and names the file through Translate. It writes the embedded resource as a new
 * file, or merges its missing lines into an existing file through CompleterFichier, at most once
 * per key per session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Animation;

using App.Planning;

using Resources;

namespace IdeaBoard2;

// Instructions fournies avec l'application en ressources incorporées :
// posées dans le dossier de données, puis complétées des seules lignes
// qui n'y figurent pas encore.
internal static class ResourceLoader
{
    public const string Rdr2 = "rdr2";
    public const string Projets = "projets";

    /// <summary>
    /// Recomputed on each access; EnsureResourceFile creates the folder only before writing a new
    /// file.
    /// </summary>
    public static string Dossier => Path.Combine(AppPaths.Donnees,
        StringResources.GetString5716());

    private static string? application;
    // Clés dont le fichier a déjà été complété pendant cette session.
    private static readonly HashSet<string> aCompleter = [];

    /// <summary>
    /// Whatever is produced first, the resource text or the fallback string, is cached in
    /// application, so a missing resource is not looked up again.
    /// </summary>
    public static string Application
    {
        get
        {
            if (application != null)
            {
                return application;
            }
            using Stream? source = typeof(ResourceLoader).Assembly
                .GetManifestResourceStream(StringResources.GetString5717());
            if (source == null)
            {
                application = StringResources.GetString138();
                return application;
            }
            using StreamReader lecteur = new(source);
            return application = lecteur.ReadToEnd();
        }
    }

    /// <summary>
    /// Returns the Racine paired with cle in Liste. For an unknown key, FirstOrDefault gives the
    /// default tuple, whose null Racine makes cle itself the result.
    /// </summary>
    public static string Translate(string cle) =>
        Liste.FirstOrDefault(g => g.Cle == cle).Racine ?? cle;

    public static string? EnsureResourceFile(string cle)
    {
        if (string.IsNullOrWhiteSpace(cle) || Liste.All(g => g.Cle != cle))
        {
            return null;
        }
        string path = Path.Combine(Dossier, StringResources.GetString5718() +
            Translate(cle) + StringResources.GetString999());
        // Add runs only when the file already exists. The call that creates the file therefore
        // does not record the key, so the next call still merges once, and later calls return the
        // path directly.
        if (File.Exists(path) && !aCompleter.Add(cle))
        {
            return path;
        }
        try
        {
            using Stream? source = typeof(ResourceLoader).Assembly.GetManifestResourceStream(
                StringResources.GetString5719() + cle + StringResources.GetString999());
            if (source == null)
            {
                // Sans la ressource, le fichier déjà posé sert tel quel.
                return File.Exists(path) ? path : null;
            }
            using StreamReader lecteur = new(source);
            string supplement = lecteur.ReadToEnd();
            // Premier passage : le fichier est posé entier ; ensuite, seules
            // les lignes absentes y sont ajoutées.
            if (File.Exists(path))
            {
                CompleterFichier(path, supplement);
            }
            else
            {
                Directory.CreateDirectory(Dossier);
                FileWriter.WriteAtomic(path, supplement);
            }
            return path;
        }
        catch (Exception e) when (e is IOException or
                                      UnauthorizedAccessException)
        {
            // The error is reported and any file already on disk is still handed back.
            ErrorReporter.Report(e, true);
            return File.Exists(path) ? path : null;
        }
    }

    private static void CompleterFichier(string chemin, string supplement)
    {
        // Only the part of the resource from the marker onward is merged; a resource without the
        // marker adds nothing.
        int debut = supplement.IndexOf(StringResources.GetString286(), StringComparison.Ordinal);
        if (debut < 0)
        {
            return;
        }
        List<string> supplements = [.. ProfileMemory.SplitCleanLines(supplement[debut..])];
        string texte = File.ReadAllText(chemin).ReplaceLineEndings(
            StringResources.GetString242());
        List<string> dejaLa = [.. ProfileMemory.SplitCleanLines(texte)];
        // A resource line counts as missing when IsSameKey matches it with no existing line, so
        // entries already present under the same key are not duplicated.
        List<string> voulus = [.. supplements.Where(s =>
            !dejaLa.Any(d => ProfileMemory.IsSameKey(d, s)))];
        if (voulus.Count == 0)
        {
            return;
        }
        texte = texte.TrimEnd();
        // The marker section is added only when the file lacks it, and it goes before the new
        // lines.
        if (!texte.Contains(StringResources.GetString286(),
            StringComparison.Ordinal))
        {
            texte += StringResources.GetString5720();
        }
        // Each missing line gets the GetString288 prefix, and the whole file is rewritten through
        // FileWriter.WriteAtomic with a trailing separator.
        FileWriter.WriteAtomic(chemin, texte + StringResources.GetString242() + string.Join(StringResources.GetString242(),
            voulus.Select(s => StringResources.GetString288() + s)) + StringResources.GetString242());
    }

    /// <summary>
    /// Keys accepted by EnsureResourceFile, each paired with the root used in its file name.
    /// </summary>
    public static readonly (string Cle, string Racine)[] Liste = [
        (StringResources.GetString799(), StringResources.GetString5721()),
        (StringResources.GetString802(), StringResources.GetString5722())
    ];
}
