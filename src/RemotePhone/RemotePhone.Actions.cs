/*
 * Handles content the phone sends and the per-project AI effort setting. SaveUploads decodes
 * base64 files into a dated folder and records them in the shared depots list. DepotImages turns
 * ids from a later request back into paths, and WriteDepots lists the newest uploads for the page.
 * SavePhotos writes the photos attached to a request, chooses their extension from their leading
 * bytes and returns the paths. EffortLevels builds the allowed effort list, which SetEffort
 * validates against and EffortLabel turns into display text.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using App.Drawing;
using App.Planning;
using Domain;
using SuiviClaude;
using Txt = global::Resources.StringResources;

namespace RemotePhone;

internal sealed partial class PhoneBridge
{
    // -----------------------------------------------------------------------------------------
    // Fichiers et photos envoyés par le téléphone
    // -----------------------------------------------------------------------------------------

    /// <summary>
    /// Reçoit des fichiers du téléphone, les range dans le dossier des pièces du jour et les garde en dépôt.
    /// </summary>
    private static ReponseTelephone SaveUploads(JsonElement corps)
    {
        // The body must be an object holding a non-empty file array, and too many files are
        // refused before anything is written.
        if (corps.ValueKind != JsonValueKind.Object || !corps.TryGetProperty(Txt.IK(), out JsonElement fichiers) || fichiers.ValueKind != JsonValueKind.Array || fichiers.GetArrayLength() == 0)
            return new ReponseTelephone(false, Txt.bUM(), null, null);
        if (fichiers.GetArrayLength() > FichiersMax)
            return new ReponseTelephone(false, $"{FichiersMax}{Txt.bUm()}", null, null);
        // Files go into a folder of the upload directory named from today's date.
        string dossier = Path.Combine(AppPaths.Pieces, DateTime.Now.ToString(Txt.BRV(), CultureInfo.InvariantCulture));
        Directory.CreateDirectory(dossier);
        List<string> pieces = new();
        foreach (JsonElement recu in fichiers.EnumerateArray())
        {
            // A missing or non-string data field decodes to nothing and the entry is skipped.
            // Invalid base64 throws FormatException out of the method.
            byte[] octets = Convert.FromBase64String(recu.TryGetProperty(Txt.XW(), out JsonElement b) && b.ValueKind == JsonValueKind.String ? b.GetString()! : Txt.GetString138());
            if (octets.Length == 0)
                continue;
            // Files written earlier in this request stay on disk and in the list.
            if (octets.Length > TailleFichierMax)
                return new ReponseTelephone(false, Txt.bUN(), null, null);
            // GetFileName drops any directory part. The extension keeps letters, digits and dots,
            // and the base keeps letters, digits, spaces, hyphens and underscores. For example
            // "../a b?.PDF" becomes base "a b" and extension ".pdf".
            string nom = recu.TryGetProperty(Txt.Lb(), out JsonElement n) && n.ValueKind == JsonValueKind.String ? Path.GetFileName(n.GetString()!) : Txt.GetString138();
            string ext = string.Concat(Path.GetExtension(nom).Where(c => char.IsLetterOrDigit(c) || c == '.')).ToLowerInvariant();
            string baseFic = string.Concat(Path.GetFileNameWithoutExtension(nom).Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_')).Trim();
            // An empty base or one longer than 60 characters gets a fixed name, and an extension
            // longer than 10 characters is dropped.
            if (baseFic.Length is > 60 or 0)
                baseFic = Txt.bUn();
            if (ext.Length > 10)
                ext = Txt.GetString138();
            // The name is a time prefix, a separator, the base and the extension. A clash gets a
            // numbered suffix counting from 2 until the name is free.
            string fic = Path.Combine(dossier, DateTime.Now.ToString(Txt.BRv()) + Txt.jQ() + baseFic + ext);
            for (int i = 2; File.Exists(fic); i++)
                fic = Path.Combine(dossier, DateTime.Now.ToString(Txt.BRv()) + Txt.jQ() + baseFic + Txt.jQ() + i + ext);
            File.WriteAllBytes(fic, octets);
            lock (depots)
                depots.Add(new Depot(Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant(),
                                 baseFic + ext,
                                 fic,
                                 octets.Length,
                                 DateTimeOffset.Now));
            pieces.Add(baseFic + ext);
        }
        // Keeps the newest 40 entries by removing the oldest from the front.
        lock (depots)
        {
            if (depots.Count > 40)
                depots.RemoveRange(0, depots.Count - 40);
        }
        return new ReponseTelephone(true,
                                    pieces.Count == 1
                                        ? Txt.uW() + pieces[0] + Txt.bUo()
                                        : $"{pieces.Count}{Txt.bUO()}",
                                    null,
                                    null);
    }

    /// <summary>Les chemins des dépôts désignés par leurs identifiants dans la demande.</summary>
    private static List<string> DepotImages(JsonElement x)
    {
        // Unknown ids and files no longer on disk are skipped, so the result may be shorter than
        // the request.
        List<string> images = new();
        if (x.ValueKind != JsonValueKind.Object || !x.TryGetProperty(Txt.bUP(), out JsonElement liste) || liste.ValueKind != JsonValueKind.Array)
            return images;
        foreach (JsonElement id in liste.EnumerateArray())
        {
            Depot? depot;
            lock (depots)
                depot = depots.FirstOrDefault(d => d.Id == id.GetString());
            if (depot is not null && File.Exists(depot.Chemin))
                images.Add(depot.Chemin);
        }
        return images;
    }

    /// <summary>Les derniers dépôts, du plus récent au plus ancien.</summary>
    private static void WriteDepots(Utf8JsonWriter x)
    {
        // Copies the newest 20 entries under the lock, then writes them outside it.
        x.WriteStartArray(Txt.bUP());
        List<Depot> vers;
        lock (depots)
            vers = depots.AsEnumerable().Reverse().Take(20).ToList();
        foreach (Depot d in vers)
        {
            x.WriteStartObject();
            x.WriteString(Txt.jw(), d.Id);
            x.WriteString(Txt.Lb(), d.Nom);
            x.WriteNumber(Txt.FS(), d.Taille);
            x.WriteString(Txt.GetString336(), d.Le.ToString(Txt.BVM(), CultureInfo.InvariantCulture));
            x.WriteEndObject();
        }
        x.WriteEndArray();
    }

    /// <summary>
    /// Enregistre les photos jointes à une demande ; le format est reconnu aux premiers octets.
    /// </summary>
    private static List<string> SavePhotos(JsonElement x)
    {
        // No photo array gives an empty list. Too many photos, an oversized photo or an unknown
        // format throw InvalidOperationException, and photos already written remain.
        List<string> fichiers = new();
        if (x.ValueKind != JsonValueKind.Object || !x.TryGetProperty(Txt.bUp(), out JsonElement liste) || liste.ValueKind != JsonValueKind.Array)
            return fichiers;
        if (liste.GetArrayLength() > PhotosMax)
            throw new InvalidOperationException($"{PhotosMax}{Txt.bUQ()}");
        string dossier = Path.Combine(AppPaths.Pieces, DateTime.Now.ToString(Txt.BRV(), CultureInfo.InvariantCulture));
        Directory.CreateDirectory(dossier);
        foreach (JsonElement recu in liste.EnumerateArray())
        {
            byte[] octets = Convert.FromBase64String(recu.TryGetProperty(Txt.XW(), out JsonElement b) && b.ValueKind == JsonValueKind.String ? b.GetString()! : Txt.GetString138());
            if (octets.Length == 0)
                continue;
            if (octets.Length > TaillePhotoMax)
                throw new InvalidOperationException(Txt.bUq());
            // The extension comes from the leading bytes and the sent name is ignored, so bytes
            // starting 0xFF 0xD8 always get the first extension.
            string ext = octets switch {
                [0xFF, 0xD8, ..] => Txt.aEL(),
                [0x89, 0x50, 0x4E, 0x47, ..] => Txt.aEN(),
                [(byte)'R', (byte)'I', (byte)'F', (byte)'F', _, _, _, _, (byte)'W', (byte)'E', (byte)'B', (byte)'P', ..] => Txt.aEM(),
                [(byte)'G', (byte)'I', (byte)'F', ..] => Txt.aEl(),
                _ => throw new InvalidOperationException(Txt.bUR()),
            };
            string nom = recu.TryGetProperty(Txt.Lb(), out JsonElement n) && n.ValueKind == JsonValueKind.String
                             ? Path.GetFileNameWithoutExtension(n.GetString()!)
                             : Txt.GetString138();
            // Photo names are stricter than uploads: only letters, digits, hyphens and
            // underscores, at most 40 characters.
            nom = string.Concat(nom.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_')).Trim();
            if (nom.Length is > 40 or 0)
                nom = Txt.bUr();
            string fic = Path.Combine(dossier, DateTime.Now.ToString(Txt.BRv()) + Txt.jQ() + nom + ext);
            for (int i = 2; File.Exists(fic); i++)
                fic = Path.Combine(dossier, DateTime.Now.ToString(Txt.BRv()) + Txt.jQ() + nom + Txt.jQ() + i + ext);
            File.WriteAllBytes(fic, octets);
            fichiers.Add(fic);
        }
        return fichiers;
    }

    // -----------------------------------------------------------------------------------------
    // Effort de l'IA d'un projet
    // -----------------------------------------------------------------------------------------

    private static string[] EffortLevels()
    {
        // The first and last levels are fixed, and the configured efforts sit between them.
        return [Txt.bTy(), .. AppSettings.Efforts, Txt.fZ()];
    }

    private static ReponseTelephone SetEffort(Project projet, string effort)
    {
        if (!EffortLevels().Contains(effort))
            return new ReponseTelephone(false, Txt.btc(), null, null);
        // The first level is stored as null on the project. WriteEffort reads null back as that
        // same level.
        projet.EffortIa = effort == Txt.bTy() ? null : effort;
        return new ReponseTelephone(true, Txt.btD() + EffortLabel(effort), null, null);
    }

    private static string EffortLabel(string effort)
    {
        // Unknown values are returned unchanged.
        return effort == Txt.bTy() ? Txt.alZ()
             : effort == Txt.fZ() ? Txt.VJ()
             : effort == Txt.EP() ? Txt.btd()
             : effort == Txt.Ep() ? Txt.btE()
             : effort == Txt.EQ() ? Txt.bte()
             : effort == Txt.ER() ? Txt.btF()
             : effort == Txt.Eq() ? Txt.My()
             : effort;
    }
}
