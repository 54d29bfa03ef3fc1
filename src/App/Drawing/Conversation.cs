/*
 * Models chat conversations as ordered messages, converts them to and from a plain-text form, and
 * keeps them in a local JSON file. ConversationStore.Load reads that file, and Save rewrites it
 * sorted by most recent change. ImportFile merges a backup, either raw JSON or a zip holding the
 * same-named file, into the local list by Uuid, then saves. Parser turns the backup's JSON array
 * into Conversation objects, using ReadString and ReadDate to tolerate missing or mistyped
 * properties. The Modifiee flag, which ParseText sets, makes an import leave that local
 * conversation untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using App.Planning;
using Resources;

namespace App.Drawing;

/// <summary>Un message d'une conversation Asking.</summary>
internal sealed class ChatMessage
{
    public bool IsFromUser { get; set; }
    public string Texte { get; set; } = string.Empty;
    public DateTimeOffset? SentOn { get; set; }
}

/// <summary>Conversation Asking : liste de messages + URL partageable.</summary>
internal sealed class Conversation
{
    public string Uuid { get; set; } = string.Empty;
    public string Titre { get; set; } = string.Empty;
    public DateTimeOffset? CreeeLe { get; set; }
    public DateTimeOffset? ModifieeLe { get; set; }
    /// <summary>
    /// ParseText sets this when it replaces the messages from text, and ImportFile then keeps the
    /// local copy over any imported one.
    /// </summary>
    public bool Modifiee { get; set; }
    public List<ChatMessage> Messages { get; set; } = new();

    /// <summary>URL Perplexity partageable de la conversation.</summary>
    public string Lien => StringResources.So() + Uuid;

    /// <summary>Rendu texte de la conversation.</summary>
    public string ToText()
    {
        var sb = new StringBuilder();
        foreach (var m in Messages)
        {
            // Each message becomes a speaker label line, then its trimmed body with normalized
            // line endings, then a blank line; ParseText recognizes the same labels.
            sb.Append(m.IsFromUser ? "Toi" : "Perplexity")
              .Append('\n')
              .Append(m.Texte.Trim().ReplaceLineEndings("\n"))
              .Append("\n\n");
        }
        // TrimEnd drops the blank line after the last message, and an empty list yields an empty
        // string.
        return sb.ToString().TrimEnd();
    }

    /// <summary>Parse un dump texte du DOM Asking (séparateurs "Toi" / "Perplexity").</summary>
    public void ParseText(string texte)
    {
        var messages = new List<ChatMessage>();
        ChatMessage? courant = null;
        var corps = new StringBuilder();

        // Closes the message being built by storing its trimmed accumulated body and clearing the
        // buffer; it does nothing before the first message starts.
        void Clore()
        {
            if (courant == null) return;
            courant.Texte = corps.ToString().Trim();
            messages.Add(courant);
            corps.Clear();
        }

        foreach (var brut in texte.ReplaceLineEndings("\n").Split('\n'))
        {
            var ligne = brut.Trim();
            // Only a line that is exactly a speaker label, ignoring case and surrounding spaces,
            // starts a new message: "  toi " opens a user message, but "Toi said" stays body text.
            if (ligne.Equals("Toi", StringComparison.OrdinalIgnoreCase)
                || ligne.Equals("Perplexity", StringComparison.OrdinalIgnoreCase))
            {
                Clore();
                courant = new ChatMessage
                {
                    IsFromUser = ligne.EndsWith("Toi", StringComparison.OrdinalIgnoreCase)
                };
            }
            else
            {
                // Text that appears before any label is attributed to the user rather than
                // dropped.
                courant ??= new ChatMessage { IsFromUser = true };
                // The untrimmed line is kept so indentation inside a message survives, and only
                // the whole body is trimmed in Clore.
                corps.Append(brut).Append('\n');
            }
        }
        // Flushes the last message, since no label follows it.
        Clore();

        // A label with nothing under it yields an empty message, which is discarded here.
        Messages = messages.Where(m => m.Texte != string.Empty).ToList();
        Modifiee = true;
    }
}

/// <summary>Persistance locale des conversations Asking et import de sauvegardes.</summary>
internal static class ConversationStore
{
    /// <summary>
    /// Uses the same file name that FindLatestArchive and ImportFile look for inside zip backups.
    /// </summary>
    private static readonly string Fichier = Path.Combine(ChatView.Dossier, "perplexity_asking_convs.json");
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>Charge les conversations persistées localement.</summary>
    public static List<Conversation> Load()
    {
        try
        {
            // A missing file gives an empty list, and so does a JSON null.
            if (File.Exists(Fichier))
                return JsonSerializer.Deserialize<List<Conversation>>(File.ReadAllText(Fichier), Options)
                       ?? new List<Conversation>();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Read, access and parse failures are reported and turned into an empty list, while
            // other exception types propagate.
            ErrorReporter.Remonter(ex, false);
        }
        return new List<Conversation>();
    }

    /// <summary>Persiste les conversations localement (atomique, du plus récent au plus ancien).</summary>
    public static void Save(List<Conversation> convs) =>
        FileWriter.WriteAtomic(Fichier, JsonSerializer.Serialize(
            convs.OrderByDescending(c => c.ModifieeLe ?? c.CreeeLe).ToList(), Options));

    /// <summary>Localise la sauvegarde Perplexity la plus récente.</summary>
    public static string? FindLatestArchive()
    {
        if (!Directory.Exists(ChatView.Dossier)) return null;
        // Zips are tried from the newest last write time down, and the first one containing the
        // backup file wins.
        foreach (var f in new DirectoryInfo(ChatView.Dossier)
                     .EnumerateFiles("*.zip").OrderByDescending(f => f.LastWriteTime))
        {
            // An unreadable or corrupt zip is skipped so that an older valid archive can still be
            // found.
            try
            {
                using var zip = ZipFile.OpenRead(f.FullName);
                if (zip.Entries.Any(e => e.Name.Equals("perplexity_asking_convs.json",
                                                      StringComparison.OrdinalIgnoreCase)))
                    return f.FullName;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException) { }
        }
        return null;
    }

    /// <summary>
    /// Importe un fichier de sauvegarde (JSON ou zip) : les conversations inconnues ou plus récentes
    /// remplacent la version locale. Renvoie (ajoutées, mises à jour, ignorées-modifiées-localement).
    /// </summary>
    public static (int Total, int Importées, int SkippéesLocalementModifiées) ImportFile(string chemin)
    {
        string json;
        // Only the extension decides the format, so any path not ending in .zip is read as raw
        // JSON.
        if (chemin.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = ZipFile.OpenRead(chemin);
            // A zip without the backup entry makes the whole import throw.
            var entry = zip.Entries.FirstOrDefault(e => e.Name.Equals("perplexity_asking_convs.json",
                                                       StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidDataException("perplexity_asking_convs.json absent du zip.");
            using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
            json = reader.ReadToEnd();
        }
        else json = File.ReadAllText(chemin);

        var importees = Parser(json);
        // Unlike in Load, read and parse errors on the local file propagate to the caller here.
        var locales = File.Exists(Fichier)
            ? JsonSerializer.Deserialize<List<Conversation>>(File.ReadAllText(Fichier), Options) ?? new List<Conversation>()
            : new List<Conversation>();
        int nb = 0, mises = 0, preservees = 0;
        foreach (var c in importees)
        {
            // Matching uses Uuid alone, and the first local match is the one compared.
            int idx = locales.FindIndex(x => x.Uuid == c.Uuid);
            if (idx < 0) { locales.Add(c); nb++; continue; }
            if (locales[idx].Modifiee) { preservees++; continue; }
            // With a null ModifieeLe on either side the lifted > is false, so only a different
            // message count triggers replacement. For example, a local copy with 3 messages and an
            // undated import with 5 is replaced.
            if (c.ModifieeLe > locales[idx].ModifieeLe || c.Messages.Count != locales[idx].Messages.Count)
            { locales[idx] = c; mises++; }
        }
        Save(locales);
        // The counts are returned in the order added, replaced, preserved.
        return (nb, mises, preservees);
    }

    /// <summary>Désérialise un JSON de sauvegarde Perplexity en conversations Asking.</summary>
    private static List<Conversation> Parser(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Format attendu : liste de conversations Asking.");

        var result = new List<Conversation>();
        foreach (var el in doc.RootElement.EnumerateArray())
        {
            // Entries that are not objects, and entries without a non-empty uuid string, are
            // skipped silently.
            if (el.ValueKind != JsonValueKind.Object) continue;
            string uuid = ReadString(el, "uuid");
            if (uuid.Length == 0) continue;

            // A missing or empty title becomes "Sans titre".
            string titre = ReadString(el, "titre");
            var c = new Conversation
            {
                Uuid = uuid,
                Titre = titre.Length > 0 ? titre : "Sans titre",
                CreeeLe = ReadDate(el, "cree_le"),
                ModifieeLe = ReadDate(el, "modifiee_le")
            };
            if (el.TryGetProperty("messages", out var msgs) && msgs.ValueKind == JsonValueKind.Array)
            {
                foreach (var m in msgs.EnumerateArray())
                {
                    string texte = ReadString(m, "texte");
                    // Repli : texte réparti dans un tableau de segments.
                    if (texte == string.Empty && m.TryGetProperty("segments", out var segs)
                        && segs.ValueKind == JsonValueKind.Array)
                    {
                        // Non-empty segment texts are joined with single spaces, so segments "a"
                        // and "b" give "a b".
                        texte = string.Join(" ",
                            segs.EnumerateArray().Select(s => ReadString(s, "texte")).Where(s => s != string.Empty));
                    }
                    // Whitespace-only messages are dropped, but the conversation itself is kept
                    // even if none remain.
                    if (texte.Trim() == string.Empty) continue;
                    // Only the exact lowercase "toi" in "de" marks a user message; any other value
                    // is treated as the assistant.
                    c.Messages.Add(new ChatMessage
                    {
                        IsFromUser = ReadString(m, "de") == "toi",
                        Texte = texte.Trim(),
                        SentOn = ReadDate(m, "cree_le")
                    });
                }
            }
            result.Add(c);
        }
        return result;
    }

    /// <summary>Tronque un texte long.</summary>
    public static string Truncate(string s, int max = 6000) =>
        s.Length <= max ? s : s.Substring(0, max) + "…";

    /// <summary>
    /// Returns an empty string when the property is missing, not a string, or null, so callers only
    /// need to test for emptiness.
    /// </summary>
    internal static string ReadString(JsonElement el, string nom) =>
        el.TryGetProperty(nom, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// A date that is absent or cannot be parsed becomes null.
    /// </summary>
    internal static DateTimeOffset? ReadDate(JsonElement el, string nom) =>
        DateTimeOffset.TryParse(ReadString(el, nom), out var d) ? d : null;
}
