/*
 * ReportWriter measures how full a resumed conversation's context window is, by reading the tail
 * of its JSON-lines log. It also exports a task's history as Markdown files grouped by topic.
 * GetResumeContextSize decides whether that export is worth doing. ExportTask then rebuilds the
 * task folder: it orders passages with BuildPassages, renders them with FormatPassage, and names
 * rubric files with SafeFileName, and it returns the text that introduces those files.
 * WorkspaceWindow is a separate data holder for a note placed on the wall.
 */
namespace IdeaBoard2;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Animation;
using App.Drawing;
using App.Planning;
using Domain;

/// <summary>
/// Keeps no fields of its own; each method works only from its arguments and the files it reads or
/// writes.
/// </summary>
internal static class ReportWriter
{
    /// <summary>Objet JSON des sous-agents mis à disposition.</summary>
    public const string Agents = """{"eclaireur":{"description":"Éclaireur rapide et peu coûteux : recherches préliminaires avant de lire soi-même (trouver où est un code, quels fichiers sont concernés, retrouver une décision ou un passage dans l'historique de la tâche). Renvoie un résumé court avec les chemins, les numéros de ligne et de courtes citations exactes.","prompt":"Tu fais des recherches préliminaires pour un autre agent, qui ne lira ensuite que ce que tu lui indiques. Tu ne modifies rien. Cherche avec Grep et Glob, lis seulement les passages utiles. Réponds en français, court et précis : ce que tu as trouvé, avec les chemins complets, les numéros de ligne et de courtes citations exactes ; dis aussi ce que tu n'as pas trouvé.","model":"haiku","tools":["Read","Grep","Glob"]}}""";

    /// <summary>Dossier de travail d'une tâche.</summary>
    public static string GetTaskFolder(Config2 Tache)
    {
        // ExportTask deletes this whole folder before writing, so nothing else should be stored
        // under it.
        return Path.Combine(AppPaths.Donnees, "captures", Tache.Id);
    }

    /// <summary>Occupation du contexte à reprendre, quand la mémoire de rubriques est active et que le seuil choisi est dépassé ; sinon zéro.</summary>
    public static long GetResumeContextSize(AppSettings Config, Config2 Tache, string? Reprise)
    {
        // Zero means "no resume needed", both when the rubric memory is off and when there is no
        // conversation to resume.
        if (!Config.MemoireRubriques || Reprise is null)
        {
            return 0;
        }

        // A stored end-of-context count wins when positive. The threshold must be strictly
        // exceeded: with a threshold of 100000, an occupation of 100000 returns 0 and 100001 is
        // returned as is.
        long Occupation = Tache.ContexteFin > 0 ? Tache.ContexteFin : ReadContextTokens(Tache.Espace, Reprise);
        if (Occupation <= (Config.ModeLeger ? Config.MemoireSeuilEconome : Config.MemoireSeuil))
        {
            return 0;
        }

        return Occupation;
    }

    /// <summary>Occupation de la fenêtre de contexte, d'après la conversation.</summary>
    public static long ReadContextTokens(string Espace, string Reprise)
    {
        // Without both names no log path can be built, so the occupation counts as zero.
        if (string.IsNullOrEmpty(Espace) || string.IsNullOrEmpty(Reprise))
        {
            return 0;
        }

        try
        {
            // Every character of the workspace path other than an ASCII letter, digit or hyphen
            // becomes a hyphen, so "C:\a b" gives the folder "C--a-b".
            string Fichier = Path.Combine(
                [Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude-personnel", "projects", Regex.Replace(Espace, "[^a-zA-Z0-9-]", "-"), Reprise + ".jsonl"]);
            if (!File.Exists(Fichier))
            {
                return 0;
            }

            using FileStream Flux = new(Fichier, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the last 4,000,000 bytes are read, or the whole file if shorter. The first line
            // may then start mid-record and simply fail to parse. The share flags let the log stay
            // open for writing or deletion by another process meanwhile.
            Flux.Seek(-Math.Min(Flux.Length, 4_000_000), SeekOrigin.End);
            string[] Lignes = new StreamReader(Flux, Encoding.UTF8).ReadToEnd().Split('\n');
            // Walks from newest to oldest and stops at the first usable usage record, so the most
            // recent turn gives the result.
            for (int Si = Lignes.Length - 1; Si >= 0; Si--)
            {
                // A cheap text test avoids parsing every line; records flagged as sidechain are
                // excluded from the count.
                if (!Lignes[Si].Contains("\"usage\"") || Lignes[Si].Contains("isSidechain\":true"))
                {
                    continue;
                }

                try
                {
                    using JsonDocument Doc = JsonDocument.Parse(Lignes[Si]);
                    if (!Doc.RootElement.TryGetProperty("message", out JsonElement Message) || !Message.TryGetProperty("usage", out JsonElement Usage))
                    {
                        continue;
                    }

                    // Occupation is the sum of the three input counts, e.g. 12 + 30000 + 500 =
                    // 30512.
                    long Occupation = ReadUsage("input_tokens", Usage) + ReadUsage("cache_read_input_tokens", Usage) + ReadUsage("cache_creation_input_tokens", Usage);
                    // A record summing to zero does not end the search; older lines are still
                    // tried.
                    if (Occupation > 0)
                    {
                        return Occupation;
                    }
                }
                catch (JsonException)
                {
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        // Reached when no record qualified or the file could not be read.
        return 0;

        static long ReadUsage(string Champ, JsonElement Usage)
        {
            // A missing or non-integer field counts as zero rather than failing the sum.
            return Usage.TryGetProperty(Champ, out JsonElement Valeur) && Valeur.TryGetInt64(out long V) ? V : 0;
        }
    }

    /// <summary>L'historique de la tâche sous forme de passages numérotés, du plus ancien au plus récent.</summary>
    private static List<Passage> BuildPassages(Config2 Tache, IReadOnlyList<Exchange2> Epines)
    {
        // Passage ranks are indexes into this list, which is what the rubric message keys refer
        // to.
        List<Exchange2> Echanges = Tache.Echanges;
        // The starting instruction gets rank -1 so that it sorts first and never collides with an
        // exchange index.
        List<Passage> Passages = [new Passage(-1, Tache.CreeeLe, Tache.Consigne, Reponse(-1))];
        for (int Si = 0; Si < Echanges.Count; Si++)
        {
            Exchange2 Echange = Echanges[Si];
            // Replaced exchanges and those in Epines are left out, but the others keep their
            // original index, so ranks can have gaps.
            if (!Echange.Remplace && !Epines.Contains(Echange))
            {
                Passages.Add(new Passage(Si, Echange.Timestamp, Echange.Message, Reponse(Si)));
            }
        }
        return Passages;

        // La réponse correspondant à un passage : le premier bilan des passages suivants, sinon le résultat de la tâche.
        string Reponse(int Rang)
        {
            // Only replaced exchanges are skipped here, not those in Epines. With exchanges 0, 1
            // (replaced) and 2, passage 0 takes exchange 2's CompteRenduAvant.
            for (int Si = Rang + 1; Si < Echanges.Count; Si++)
            {
                if (!Echanges[Si].Remplace)
                {
                    return Echanges[Si].CompteRenduAvant;
                }
            }
            // The last remaining passage has no later report, so it gets the task's final result.
            return Tache.Resultat;
        }
    }

    /// <summary>Un passage, au format choisi.</summary>
    private static string FormatPassage(Passage Passage)
    {
        // Rank -1 gives "de départ" and rank 4 gives "#5". The date appears only when known, in
        // local time, and the report section is dropped when blank.
        return $"## Passage {(Passage.Rang >= 0 ? $"#{Passage.Rang + 1}" : "de départ")}{(Passage.When is { } Le ? $" — occurrence du passage le {Le.ToLocalTime():dd/MM/yyyy à HH:mm}" : "")}\n"
            + $"\n{Passage.Message.Trim()}\n"
            + (string.IsNullOrWhiteSpace(Passage.Reponse) ? "" : $"\n### Bilan de la session d'agent pour le passage\n\n{Passage.Reponse.Trim()}\n");
    }

    /// <summary>Un nom de fichier sûr pour une rubrique.</summary>
    private static string SafeFileName(int Rang, string Titre)
    {
        // Lowercases, splits accented letters and drops their marks, and turns anything else into
        // a hyphen, so "Écran d'accueil" becomes "ecran-d-accueil".
        string Nom = new([.. Titre.ToLowerInvariant().Normalize(NormalizationForm.FormD).Where(C => CharUnicodeInfo.GetUnicodeCategory(C) != UnicodeCategory.NonSpacingMark).Select(C => char.IsLetterOrDigit(C) ? C : '-')]);
        // Repeated replacement collapses any run of hyphens to one.
        while (Nom.Contains("--"))
        {
            Nom = Nom.Replace("--", "-");
        }
        // The two-digit rank prefix keeps files in index order, e.g. "03-…"; a trailing ellipsis
        // from TextFormatter.Truncate is removed from the name.
        return $"{Rang:00}-{TextFormatter.Truncate(Nom.Trim('-'), 40).TrimEnd('…')}.md";
    }

    /// <summary>Range l'historique de la tâche en rubriques dans son dossier, et renvoie la consigne qui les présente à la prochaine étape.</summary>
    public static string ExportTask(Project Moteur, Config2 Tache, IReadOnlyList<Exchange2> Epines, string Reprise)
    {
        string Dossier = GetTaskFolder(Tache);
        if (Directory.Exists(Dossier))
        {
            // Starting from an empty folder keeps rubric files from an earlier export out of this
            // one.
            Directory.Delete(Dossier, recursive: true);
        }

        Directory.CreateDirectory(Path.Combine(Dossier, "rubriques"));
        List<Passage> Passages = BuildPassages(Tache, Epines);
        // tache.md always holds every passage; files are written as UTF-8 without a byte-order
        // mark.
        File.WriteAllText(Path.Combine(Dossier, "tache.md"), $"# Tâche : {Tache.Titre} — {Moteur.Nom}\n\nLes passages de la tâche, du plus ancien au plus récent. Le message d'un passage est ce que l'utilisateur a envoyé ; la réponse, le bilan d'agent correspondant. L'occurrence d'un passage est la date à laquelle il a eu lieu sous sa forme actuelle.\n\n{string.Concat(Passages.Select(FormatPassage))}", new UTF8Encoding(false));

        StringBuilder Index = new();
        // Ranks of passages placed in at least one rubric; whatever is left goes to the leftover
        // file.
        HashSet<int> Classes = [];
        // Counts only rubrics actually written, so file numbers have no gaps for skipped nodes.
        int Nombre = 0;
        foreach (TaskNode Feuille in Moteur.Arbre)
        {
            bool Pour(string Cle)
            {
                // Message keys have the form "<task id>/<rank>".
                return Cle.StartsWith(Tache.Id + "/");
            }

            int Rang(string Cle)
            {
                // "abc/7" gives 7; an unparsable rank gives int.MinValue, which is filtered out
                // below.
                return int.TryParse(Cle[(Tache.Id.Length + 1)..], out int R) ? R : int.MinValue;
            }

            // A childless node stands for itself; otherwise only its children are examined, not
            // the node.
            List<TaskNode> Branche = Feuille.Enfants.Count == 0 ? [Feuille] : Feuille.Enfants;
            List<TaskNode> Livrée = [.. Branche.Where(J => J.Taches.Contains(Tache.Id) || J.Messages.Any(Pour))];
            if (Livrée.Count == 0)
            {
                continue;
            }

            // Sorted, without duplicates. Ranks of skipped exchanges match no passage in the next
            // step.
            List<int> Rangs = [.. Livrée.SelectMany(F => F.Messages.Where(Pour).Select(Rang).Where(R => R != int.MinValue)).Distinct().OrderBy(R => R)];
            List<Passage> Extraits = [.. Passages.Where(P => Rangs.Contains(P.Rang))];
            Nombre++;
            string Fichier = SafeFileName(Nombre, Feuille.Titre);
            File.WriteAllText(Path.Combine(Dossier, "rubriques", Fichier), $"# {Feuille.Titre}\n\n{(Feuille.Resume == "" ? "" : $"{Feuille.Resume}\n\n")}Messages utilisés dans cette rubrique :\n{string.Join("\n", Livrée.Select(J => $"- {J.Titre} ({J.Etat}){(J.Resume == "" ? "" : " — " + J.Resume)}"))}\n\n{string.Concat(Extraits.Select(FormatPassage))}", new UTF8Encoding(false));
            foreach (Passage P in Extraits)
            {
                Classes.Add(P.Rang);
            }

            // At most 12 message titles are listed; with 15 the line ends with "et 3 autres".
            Index.AppendLine($"- rubriques/{Fichier} — {Feuille.Titre} — {Extraits.Count} passage{(Extraits.Count > 1 ? "s" : "")} — messages : {string.Join(" ; ", Livrée.Take(12).Select(J => J.Titre + " (" + J.Etat + ")"))}{(Livrée.Count <= 12 ? "" : $" ; et {Livrée.Count - 12} autres")}");
        }

        // The starting passage lands here too, unless some key ends in "/-1".
        List<Passage> Hors = [.. Passages.Where(P => !Classes.Contains(P.Rang))];
        if (Hors.Count > 0)
        {
            File.WriteAllText(Path.Combine(Dossier, "rubriques", "hors-rubriques.md"), $"# Hors rubriques\n\nPassages de la tâche auxquels aucune rubrique ne correspond.\n\n{string.Concat(Hors.Select(FormatPassage))}", new UTF8Encoding(false));
            // The leftover file and its index entry exist only when at least one passage went
            // unclassified.
            Index.AppendLine($"- [hors-rubriques.md](rubriques/hors-rubriques.md) — Hors rubriques — {Hors.Count} passage(s) du début ou d'avant l'organisation en rubriques");
        }

        string IndexChemin = Path.Combine(Dossier, "index.md");
        File.WriteAllText(IndexChemin, $"# Rubriques de la tâche : {Tache.Titre}\n\nChaque rubrique liste ses messages et les liens hypertextes de ses passages. La section Rubriques des suggestions les compte, crée une joliesse ; un agent trouvera plus facilement un message en ouvrant la rubrique concernée.\n\n{Index}", new UTF8Encoding(false));
        // The two most recent exchanges, excluding the starting instruction, are repeated in full
        // in the returned text.
        List<Passage> Reveil = [.. Passages.Where(P => P.Rang >= 0).TakeLast(2)];
        StringBuilder Contexte = new();
        Contexte.Append($"Avant de répondre à la demande récente qui suit, consulte le fichier d'index « index.md » et liste-toi toi-même les rubriques qui y correspondent (elles sont maintenant moins lourdes, tu peux donc les ouvrir seul). Ne retiens pas, du contenu des rubriques, ce que tu estimes peu utile à ton travail immédiat ; ne cherche jamais dans les fichiers Crew Workbench.md du dossier « {Dossier} ».\n\n");
        // The instruction is capped with TextFormatter.Truncate at 4000, and each repeated passage
        // below at 9000, which keeps the returned text bounded.
        Contexte.Append($"Consigne de la demande : {TextFormatter.Truncate(Tache.Consigne.Trim(), 4000)}\n\n");
        Contexte.Append($"Ces fichiers sont les rubriques de l'historique de cette tâche ; le panneau les compte dans une section « Rubriques » des suggestions.\n\n{(Index.Length == 0 ? "(Aucune rubrique pour l'instant.)" : Index.ToString())}\n");
        if (Reveil.Count > 0)
        {
            Contexte.Append("\nScènes du réveil de la tâche, à laisser sous la rubrique concernée :\n").Append(string.Concat(Reveil.Select(P => TextFormatter.Truncate(FormatPassage(P), 9000) + "\n")));
        }

        // The Reprise argument closes the text as the request to handle.
        Contexte.Append($"\n\nDemande à traiter : {Reprise}");
        return Contexte.ToString();
    }

    /// <summary>Un passage de l'historique, avec sa réponse et son occurrence.</summary>
    private sealed record Passage(int Rang, DateTimeOffset? When, string Message, string Reponse);
}

/// <summary>Un papier déposé sur le mur.</summary>
internal sealed class WorkspaceWindow
{
    /// <summary>Bureau virtuel d'attache du papier ; laissé vide tant qu'il le suit partout.</summary>
    public string? Bureau { set; get; }

    /// <summary>
    /// The first 10 hex digits of a new GUID in "N" format, which has no hyphens.
    /// </summary>
    public string Id { set; get; } = Guid.NewGuid().ToString("N")[..10];

    /// <summary>Position gauche, depuis l'origine de la surface.</summary>
    public int Left { set; get; }

    /// <summary>Position haute, depuis l'origine de la surface.</summary>
    public int Top { set; get; }

    public string Surface { get; set; } = "";

    public string Texte { set; get; } = "";

    public List<string> Pieces { set; get; } = [];

    /// <summary>Où se pose un papier de tâche, d'après la surface où il se trouve.</summary>
    public Dictionary<string, TileSlot> Places { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The default size is 290 by 190.
    /// </summary>
    public int Largeur { set; get; } = 290;

    public int Hauteur { set; get; } = 190;

    /// <summary>
    /// Defaults to the moment the object is constructed.
    /// </summary>
    public DateTimeOffset CreeLe { set; get; } = DateTimeOffset.Now;

    /// <summary>Papier collé à tous les bureaux virtuels, et qui le suit quand on y passe.</summary>
    public bool Partout { set; get; }

    public bool Agrandi { set; get; }

    /// <summary>Couleur de fond ; laissée vide pour la teinte neutre.</summary>
    public string? Couleur { set; get; }

    /// <summary>Décollé de sa tâche d'origine.</summary>
    public bool Decolle { get; set; }
}
