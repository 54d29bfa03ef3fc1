/*
 * Rebuilds a target file from an older local copy plus a remote copy, downloading only the parts
 * that differ. CreateManifest cuts a file into fixed 64 KiB blocks and records a weak rolling sum
 * and a truncated SHA-256 for each block. DownloadAsync reads that manifest and scans the old copy
 * byte by byte in LocaliserBlocs to find blocks it already holds. It then writes those blocks into
 * the target, fetches the rest with HTTP Range requests, and checks the whole result against the
 * manifest's SHA-256.
 */
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Animation;

internal static partial class ChunkedDownloader {
    // Rolling hash “faible”, style rsync : une somme des octets et une somme pondérée par la position.
    private const int Taille = 64 * 1024, BitsFiltre = 20;
    /// <summary>
    /// For bytes [1,2,3], the plain sum is 6 and the weighted sum is 3*1+2*2+1*3=10, so the result
    /// is 6 | 10&lt;&lt;16 = 0x000A0006.
    /// </summary>
    private static uint HashFaible(ReadOnlySpan<byte> octets) {
        uint somme = 0, ponderee = 0, longueur = (uint)octets.Length;
        for (int i = 0; i < octets.Length; i++) { somme += octets[i]; ponderee += (longueur - (uint)i) * octets[i]; }
        return Combiner(somme, ponderee);
    }
    /// <summary>
    /// Only the low 16 bits of each sum survive, so unrelated blocks can collide; a weak match is
    /// only a candidate until the strong hash confirms it.
    /// </summary>
    private static uint Combiner(uint somme, uint ponderee) => somme & 0xFFFF | (ponderee & 0xFFFF) << 16;
    /// <summary>
    /// Returns false when the flag is absent or is not followed by both an input path and an output
    /// path; otherwise it writes the manifest JSON to the second path.
    /// </summary>
    public static bool CreateManifest(string[] args) {
        int index = Array.IndexOf(args, Resources.StringResources.FR());
        if (index < 0 || index + 2 >= args.Length) return false;
        byte[] image = LireFichier(args[index + 1]);
        // Rounds up, so a 150000-byte file gives 3 blocks, and the last one holds 150000-131072 =
        // 18928 bytes; an empty file gives 0 blocks.
        int nombre = (int)((image.Length + Taille - 1L) / Taille);
        uint[] faibles = new uint[nombre];
        byte[] forts = new byte[nombre * 16];
        for (int bloc = 0; bloc < nombre; bloc++) {
            ReadOnlySpan<byte> donnees = image.AsSpan(bloc * Taille, (int)Math.Min(Taille, image.Length - bloc * (long)Taille));
            faibles[bloc] = HashFaible(donnees);
            // Each block keeps only the first 16 bytes of its SHA-256, stored back to back, so
            // block n sits at offset n*16.
            SHA256.HashData(donnees).AsSpan(0, 16).CopyTo(forts.AsSpan(bloc * 16));
        }
        // The weak sums are written as raw uint bytes in machine byte order, and LireManifeste
        // reads them back with MemoryMarshal.Cast, so both sides must share a byte order.
        File.WriteAllText(args[index + 2], JsonSerializer.Serialize(new {
            version = 1, taille = image.LongLength, bloc = Taille, sha256 = Convert.ToHexString(SHA256.HashData(image)),
            faibles = Convert.ToBase64String(MemoryMarshal.AsBytes(faibles.AsSpan()).ToArray()), forts = Convert.ToBase64String(forts)
        }));
        return true;
    }
    /// <summary>
    /// Loads the whole file into memory; the share flags let other processes keep it open for
    /// writing or deletion meanwhile.
    /// </summary>
    private static byte[] LireFichier(string chemin) {
        using FileStream flux = new(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        byte[] octets = new byte[flux.Length]; flux.ReadExactly(octets); return octets;
    }
    private sealed record Manifeste(long Taille, int Bloc, string Sha256Hash, uint[] Faibles, byte[] Forts) {
        public int Nombre => Faibles.Length;
        /// <summary>
        /// With Taille 150000 and Bloc 65536, block 2 gives min(65536, 150000-131072) = 18928.
        /// </summary>
        public int Longueur(int bloc) => (int)Math.Min(Bloc, Taille - (long)bloc * Bloc);
    }
    private static Manifeste LireManifeste(string json) {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement racine = document.RootElement;
        uint[] faibles = MemoryMarshal.Cast<byte, uint>(Convert.FromBase64String(racine.GetProperty(Resources.StringResources.Fr()).GetString()!)).ToArray();
        Manifeste manifeste = new(racine.GetProperty(Resources.StringResources.FS()).GetInt64(), racine.GetProperty(Resources.StringResources.Fs()).GetInt32(), racine.GetProperty(Resources.StringResources.FT()).GetString()!,
                           faibles, Convert.FromBase64String(racine.GetProperty(Resources.StringResources.Ft()).GetString()!));
        long attendus = (manifeste.Taille + manifeste.Bloc - 1) / manifeste.Bloc;
        // Rejects manifests whose weak and strong arrays disagree with the block count implied by
        // the size, so later indexing by block never runs past either array.
        if (manifeste.Bloc <= 0 || manifeste.Nombre != attendus || manifeste.Forts.Length != manifeste.Nombre * 16) throw new InvalidDataException(Resources.StringResources.FU());
        return manifeste;
    }
    private static List<(int D, int F)> RegrouperManquants(long[] source) {
        // Les manquants consécutifs sont regroupés pour ne pas transformer une grande copie en milliers de petites requêtes.
        // L’écart augmente seulement si l’image correspond peu : il reste borné pour éviter un téléchargement exagéré.
        List<int> manquants = Enumerable.Range(0, source.Length).Where(bloc => source[bloc] < 0).ToList();
        for (int ecart = 2; ; ecart *= 2) {
            List<(int, int)> plages = [];
            // For missing blocks 0,1,4,9 and ecart 2, this yields ranges 0-1, 4 and 9, because
            // 4-1=3 exceeds the gap; any present blocks inside a range are downloaded again.
            foreach (int bloc in manquants) if (plages.Count > 0 && bloc - plages[^1].Item2 <= ecart) plages[^1] = (plages[^1].Item1, bloc); else plages.Add((bloc, bloc));
            // Once ecart exceeds the block count, every missing block merges into one range, so
            // the loop always ends; with nothing missing it returns an empty list at once.
            if (plages.Count <= 60 || ecart > source.Length) return plages;
        }
    }
    /// <summary>
    /// Returns false if any range request is not answered with 206 Partial Content; throws
    /// InvalidDataException on a wrong range, a wrong length or a final hash mismatch.
    /// </summary>
    public static async Task<bool> DownloadAsync(HttpClient http, string urlBlocs, string url, string ancien, string cible, IProgress<(long Fait, long Total)> avancement, CancellationToken annulation) {
        string json = await http.GetStringAsync(urlBlocs, annulation);
        Manifeste manifeste = LireManifeste(json);
        (byte[] ancienOctets, long[] source) = await Task.Run(() => { byte[] octets = LireFichier(ancien); return (octets, LocaliserBlocs(octets, manifeste)); }, annulation);
        List<(int D, int F)> plages = RegrouperManquants(source);
        // Sums the byte length of every range, using the possibly shorter last block, so progress
        // reports compare received bytes against this total.
        long total = plages.Sum(plage => {
            long debut = (long)plage.D * manifeste.Bloc;
            long fin = (long)plage.F * manifeste.Bloc + manifeste.Longueur(plage.F);
            return fin - debut;
        });
        avancement.Report((0, total));
        using FileStream sortie = new(cible, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        // Sizing the file first lets blocks be written at their offsets in any order.
        sortie.SetLength(manifeste.Taille);
        // source holds each found block's byte offset in the old copy, which fits in int because
        // the old copy is a single array.
        for (int bloc = 0; bloc < manifeste.Nombre; bloc++) if (source[bloc] >= 0) { sortie.Position = (long)bloc * manifeste.Bloc; await sortie.WriteAsync(ancienOctets.AsMemory((int)source[bloc], manifeste.Longueur(bloc)), annulation); }
        long recu = 0;
        byte[] tampon = new byte[81920];
        foreach ((int premier, int dernier) in plages) {
            // The HTTP Range end is inclusive, hence the minus one.
            long debut = (long)premier * manifeste.Bloc, fin = (long)dernier * manifeste.Bloc + manifeste.Longueur(dernier) - 1;
            using HttpRequestMessage requete = new(HttpMethod.Get, url);
            requete.Headers.Range = new RangeHeaderValue(debut, fin);
            using HttpResponseMessage reponse = await http.SendAsync(requete, HttpCompletionOption.ResponseHeadersRead, annulation);
            if (reponse.StatusCode != System.Net.HttpStatusCode.PartialContent) return false;
            ContentRangeHeaderValue? intervalle = reponse.Content.Headers.ContentRange;
            // The server must return exactly the requested bytes, because they are written at
            // debut without further translation.
            if (intervalle == null || intervalle.From != debut || intervalle.To != fin) throw new InvalidDataException($"{Resources.StringResources.bFq()}{debut}{Resources.StringResources.BaA()}{fin}{Resources.StringResources.kC()}");
            sortie.Position = debut;
            using Stream flux = await reponse.Content.ReadAsStreamAsync(annulation);
            // Stops a response that sends more than the range before it can overwrite the next
            // region.
            int lus; while ((lus = await flux.ReadAsync(tampon, annulation)) > 0) { if (sortie.Position + lus > fin + 1) throw new InvalidDataException(Resources.StringResources.bFR()); await sortie.WriteAsync(tampon.AsMemory(0, lus), annulation); recu += lus; avancement.Report((recu, total)); }
            if (sortie.Position != fin + 1) throw new InvalidDataException(Resources.StringResources.bFr());
        }
        // Hashes the assembled file from the start, covering both copied and downloaded blocks.
        sortie.Position = 0;
        if (!Convert.ToHexString(await SHA256.HashDataAsync(sortie, annulation)).Equals(manifeste.Sha256Hash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(Resources.StringResources.bFS());
        return true;
    }
    /// <summary>
    /// Passed by ref so CalculerRolling fills in the caller's sums instead of a copy.
    /// </summary>
    private struct RollingChecksumState { public uint sum, weightedSum; public byte[] ancien; public long position; public int longueur; }
    /// <summary>
    /// Computes the window sums from scratch with the same formula as HashFaible, so the sliding
    /// updates start from a matching value.
    /// </summary>
    private static void CalculerRolling(ref RollingChecksumState etat) {
        etat.sum = etat.weightedSum = 0;
        for (int i = 0; i < etat.longueur; i++) { etat.sum += etat.ancien[etat.position + i]; etat.weightedSum += (uint)(etat.longueur - i) * etat.ancien[etat.position + i]; }
    }
    /// <summary>
    /// Pour chaque bloc du manifeste, la position d'un bloc identique dans l'ancienne copie, ou -1.
    /// La fenêtre glisse d'un octet à la fois sur l'ancienne copie ; la somme faible, passée par un
    /// filtre de 2^BitsFiltre bits, ne laisse calculer le SHA-256 que pour un candidat.
    /// </summary>
    private static long[] LocaliserBlocs(byte[] ancien, Manifeste manifeste) {
        // -1 marks a block not yet found; the first matching position wins.
        long[] source = Enumerable.Repeat(-1L, manifeste.Nombre).ToArray();
        int masque = (1 << BitsFiltre) - 1;
        // Blocks are grouped by length (the last one may be shorter), then by weak hash.
        foreach (var parLongueur in Enumerable.Range(0, manifeste.Nombre).GroupBy(manifeste.Longueur)) {
            int longueur = parLongueur.Key;
            // A block longer than the old copy cannot occur in it, so it stays -1.
            if (longueur <= 0 || longueur > ancien.Length) continue;
            // The low 20 bits of the weak hash index this bit set, which cheaply rejects most
            // positions before the dictionary lookup.
            var filtre = new System.Collections.BitArray(masque + 1);
            var parFaible = new Dictionary<uint, List<int>>();
            foreach (int bloc in parLongueur) {
                uint faible = manifeste.Faibles[bloc];
                if (!parFaible.TryGetValue(faible, out List<int>? liste)) parFaible[faible] = liste = [];
                liste.Add(bloc);
                filtre[(int)(faible & masque)] = true;
            }
            int restants = parFaible.Values.Sum(liste => liste.Count);
            RollingChecksumState etat = new() { ancien = ancien, position = 0, longueur = longueur };
            CalculerRolling(ref etat);
            for (long position = 0; ; position++) {
                uint faible = Combiner(etat.sum, etat.weightedSum);
                if (filtre[(int)(faible & masque)] && parFaible.TryGetValue(faible, out List<int>? candidats)) {
                    byte[]? fort = null;
                    foreach (int bloc in candidats) {
                        // Blocks with identical content share a weak-hash list and can all match
                        // at the same position.
                        if (source[bloc] >= 0) continue;
                        // The strong hash is computed at most once per position, and only when an
                        // unfound candidate remains.
                        fort ??= SHA256.HashData(ancien.AsSpan((int)position, longueur));
                        if (fort.AsSpan(0, 16).SequenceEqual(manifeste.Forts.AsSpan(bloc * 16, 16))) { source[bloc] = position; restants--; }
                    }
                    if (restants == 0) break;
                }
                // Stops when the window reaches the last byte of the old copy; otherwise reading
                // the entering byte would go past the array.
                if (position + longueur >= ancien.Length) break;
                // Slide by one byte: drop the first byte, add the next one; the weighted sum loses
                // longueur times the dropped byte and gains the new plain sum.
                byte sortant = ancien[position], entrant = ancien[position + longueur];
                etat.sum = etat.sum - sortant + entrant;
                etat.weightedSum = etat.weightedSum - (uint)longueur * sortant + etat.sum;
            }
        }
        return source;
    }
}
