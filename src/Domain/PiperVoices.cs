/*
 * Downloads a speech synthesizer executable and per-voice model files into a shared folder, then
 * runs that executable as a child process to turn text into raw output bytes. PrepareVoiceAsync
 * queues preparations behind a lock, so each new request waits for the previous one before
 * PrepareCoreAsync fetches whatever is missing through DownloadAsync and reports progress in
 * Avancement. Each file is written under another name and moved into place only after a complete
 * download, so IsVoiceInstalled sees only finished files. SynthesizeAsync passes the model path
 * straight to the executable, so it needs a finished preparation first.
 */
#nullable enable
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using App.Planning;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace Domain;

static class PiperVoices
{
    const string VersionPiper = "2023.11.14-2";
    const long TaillePiper = 22477236L;
    /// <summary>
    /// The latest preparation task, and the voice path it was started for. Both are read and
    /// replaced only under verrou.
    /// </summary>
    static Task? preparation;
    static string? voixPreparee;
    static readonly object verrou = new();

    public static readonly VoixPiper[] Toutes =
    [
        new(StringResources.bcs(), StringResources.bcT(), StringResources.bct(), 0),
        new(StringResources.bcU(), StringResources.bcu(), StringResources.bcV(), 0),
        new(StringResources.bcv(), StringResources.bcW(), StringResources.bcV(), 1),
        new(StringResources.bcw(), StringResources.bcX(), StringResources.bcx(), 0),
    ];

    /// <summary>
    /// An unknown key falls back to the last voice when Translator.Anglais is set, and to the first
    /// voice otherwise.
    /// </summary>
    public static VoixPiper FindVoice(string cle) => Toutes.FirstOrDefault(r => r.Cle == cle) ?? (Translator.Anglais ? Toutes[^1] : Toutes[0]);
    static string Dossier => Path.Combine(AppPaths.Commun, StringResources.Ua());
    static string DossierPiper => Path.Combine(Dossier, StringResources.bcP());
    static string Exe => Path.Combine(DossierPiper, StringResources.bcp(), StringResources.bcQ());
    static string VoiceModelPath(VoixPiper r) => Path.Combine(Dossier, Path.GetFileName(r.Chemin) + StringResources.bcq());

    public static bool IsVoiceInstalled(VoixPiper r) => File.Exists(Exe) && File.Exists(VoiceModelPath(r)) && File.Exists(VoiceModelPath(r) + StringResources.hB());

    /// <summary>
    /// Null while no download runs; otherwise a fraction from 0 up to 0.99.
    /// </summary>
    public static double? Avancement { get; private set; }

    public static Task PrepareVoiceAsync(VoixPiper r)
    {
        lock (verrou)
        {
            Task? encours = preparation;
            // A running or successfully finished task for the same voice is reused. A faulted or
            // cancelled task is replaced, so calling again retries.
            if (encours is { IsFaulted: false, IsCanceled: false } && voixPreparee == r.Chemin) return encours;
            voixPreparee = r.Chemin;
            return preparation = Task.Run(async () =>
            {
                // The new run waits for the previous one and ignores its failure, so two
                // preparations never write the same files at once.
                if (encours != null) { try { await encours; } catch (Exception) { } }
                await PrepareCoreAsync(r);
            });
        }
    }

    static async Task PrepareCoreAsync(VoixPiper r)
    {
        if (IsVoiceInstalled(r)) { return; }
        Directory.CreateDirectory(Dossier);
        bool piperManque = !File.Exists(Exe);
        // Bytes still to fetch, counting the executable only when it is missing. With everything
        // missing this is 22477236 + 70000000 = 92477236, until the model's Content-Length
        // replaces the estimate.
        long attendu = (piperManque ? TaillePiper : 0) + (File.Exists(VoiceModelPath(r)) ? 0 : 70_000_000);

        long recu = 0;
        Avancement = 0;
        void recuL(long n)
        {
            recu += n;
            // The cap at 0.99 leaves completion to Avancement becoming null in the finally block.
            // Math.Max avoids dividing by zero when attendu is 0.
            Avancement = Math.Min(0.99, recu / (double)Math.Max(1, attendu));
        }
        try
        {
            if (piperManque)
            {
                string piper = Path.Combine(Dossier, StringResources.CEQ());
                await DownloadAsync(StringResources.CEq(), piper, recuL);
                // The archive is extracted into a sibling folder and only then swapped in, so a
                // failed extraction never leaves a half-filled DossierPiper.
                string extrait = DossierPiper + StringResources.bjo();
                if (Directory.Exists(extrait)) { Directory.Delete(extrait, true); }
                ZipFile.ExtractToDirectory(piper, extrait);
                File.Delete(piper);
                if (Directory.Exists(DossierPiper)) { Directory.Delete(DossierPiper, true); }
                Directory.Move(extrait, DossierPiper);
            }

            string br = StringResources.CER() + r.Chemin;
            if (!File.Exists(VoiceModelPath(r) + StringResources.hB()))
            {
                // This companion JSON file is fetched with a no-op callback, so its bytes are not
                // counted in attendu.
                await DownloadAsync(br + StringResources.CEr(), VoiceModelPath(r) + StringResources.CES(), _ => { });
                CleanPhonemeMap(VoiceModelPath(r) + StringResources.CES());
                File.Move(VoiceModelPath(r) + StringResources.CES(), VoiceModelPath(r) + StringResources.hB(), true);
            }

            if (!File.Exists(VoiceModelPath(r)))
            {
                // The size callback resets attendu once the response headers give the model's real
                // length.
                await DownloadAsync(br + StringResources.bcq(),
                    VoiceModelPath(r) + StringResources.bjo(),
                    recuL, h => attendu = (piperManque ? TaillePiper : 0) + h);
                File.Move(VoiceModelPath(r) + StringResources.bjo(), VoiceModelPath(r), true);
            }
        }
        finally { Avancement = null; }
    }

    static async Task DownloadAsync(string url, string cible, Action<long> recu, Action<long>? taille = null)
    {
        try
        {
            using HttpRequestMessage requete = new(HttpMethod.Get, url);
            requete.Headers.Accept.ParseAdd(StringResources.bjP());
            using CancellationTokenSource delai = new(TimeSpan.FromMinutes(30));
            using HttpResponseMessage reponse = await UpdateService.Http.SendAsync(requete, HttpCompletionOption.ResponseHeadersRead, delai.Token);
            // A non-success status throws, with the numeric code appended to the message.
            if (!reponse.IsSuccessStatusCode) throw new InvalidOperationException($"{StringResources.CEs()}{(int)reponse.StatusCode}");
            if (reponse.Content.Headers.ContentLength is long longueur) taille?.Invoke(longueur);
            using Stream source = await reponse.Content.ReadAsStreamAsync(delai.Token);
            using FileStream fichier = File.Create(cible);
            byte[] tampon = new byte[65536];
            long total = 0;
            int lu;
            while ((lu = await source.ReadAsync(tampon, delai.Token)) > 0)
            {
                await fichier.WriteAsync(tampon.AsMemory(0, lu), delai.Token);
                total += lu;
                recu(lu);
            }
            // A body shorter than the announced length throws. The catch then deletes the partial
            // file and rethrows, so no truncated target remains.
            if (reponse.Content.Headers.ContentLength is long annoncee && total < annoncee) throw new IOException(StringResources.bjq());
        }
        catch
        {
            try { File.Delete(cible); } catch (IOException) { }
            throw;
        }
    }

    static void CleanPhonemeMap(string chemin)
    {
        JsonNode noeud = JsonNode.Parse(File.ReadAllText(chemin, Encoding.UTF8))!;
        // Removes every key longer than one code point, because each surrogate pair counts once.
        // "a" gives 1 − 0 = 1 and is kept, a surrogate-pair character gives 2 − 1 = 1 and is kept,
        // and "ab" gives 2 and is removed.
        if (noeud[StringResources.bcR()] is JsonObject table)
            foreach (string cle in table.Select(e => e.Key).Where(k => k.Length - Enumerable.Range(0, Math.Max(0, k.Length - 1)).Count(i => char.IsSurrogatePair(k[i], k[i + 1])) > 1).ToList()) table.Remove(cle);
        // The file is written back as UTF-8 without a byte order mark.
        File.WriteAllText(chemin, noeud.ToJsonString(), new UTF8Encoding(false));
    }

    public static int GetSampleRate(VoixPiper r)
    {
        // Returns 22050 when the nested value is absent or the file cannot be read or parsed.
        try { return JsonNode.Parse(File.ReadAllText(VoiceModelPath(r) + StringResources.hB()))?[StringResources.bcr()]?[StringResources.bcS()]?.GetValue<int>() ?? 22050; }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or InvalidOperationException or FormatException) { return 22050; }
    }

    public static async Task SynthesizeAsync(IReadOnlyList<string> morceaux, VoixPiper voix, int vitesse, Action<byte[]> sur, CancellationToken annulation)
    {
        // A higher vitesse gives a smaller scale. Any value of −2 or less maps to 1.3, and any
        // value above 1 maps to 0.76.
        double echelle = vitesse switch
        {
            <= -2 => 1.3,
            -1 => 1.15,
            0 => 1.0,
            1 => 0.88,
            _ => 0.76,
        };
        ProcessStartInfo info = new(Exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(Exe),
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each value as its own argument, so paths containing spaces need no
        // quoting. The scale uses the invariant culture to keep a dot as the decimal separator.
        foreach (string argument in new[] { StringResources.BEJ(), VoiceModelPath(voix), StringResources.CEn(), StringResources.bSt(), StringResources.CEO(), voix.Locuteur.ToString(), StringResources.CEo(), echelle.ToString(CultureInfo.InvariantCulture) })
            info.ArgumentList.Add(argument);

        using Process piper = Process.Start(info) ?? throw new InvalidOperationException(StringResources.CEP());
        using CancellationTokenRegistration enregistrement = annulation.Register(() =>
        {
            // Kill(true) also ends child processes. The errors raised when the process has already
            // exited are ignored.
            try { piper.Kill(true); }
            catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
        });

        // Standard error is drained in the background so the child cannot block on a full error
        // pipe.
        _ = piper.StandardError.ReadToEndAsync(CancellationToken.None);
        // Input is written on a separate task while output is read below, so the two pipes filling
        // up cannot deadlock each other.
        _ = Task.Run(async () =>
        {
            try
            {
                // The text goes in as UTF-8 without a byte order mark.
                using StreamWriter entree = new(piper.StandardInput.BaseStream, new UTF8Encoding(false));
                foreach (string morceau in morceaux)
                    await entree.WriteLineAsync(morceau.ReplaceLineEndings(StringResources.GetString197()));
                // Closing standard input tells the process that no more text follows.
                entree.Close();
            }
            catch (Exception e) when (e is IOException or InvalidOperationException) { }
        }, CancellationToken.None);

        Stream sortie = piper.StandardOutput.BaseStream;
        byte[] tampon = new byte[16384];
        int lu;
        // The read itself is not cancellable. Cancellation acts through the Kill registration,
        // which ends the stream, and through the check below.
        while ((lu = await sortie.ReadAsync(tampon, CancellationToken.None)) > 0)
        {
            if (annulation.IsCancellationRequested) break;
            // Each block is copied because tampon is reused by the next read.
            sur(tampon.AsSpan(0, lu).ToArray());
        }
        // A cancelled run throws here, before any wait for the exit code.
        annulation.ThrowIfCancellationRequested();
        await piper.WaitForExitAsync(CancellationToken.None);
        // A non-zero exit code throws, with the code placed between two resource strings.
        if (piper.ExitCode != 0) throw new InvalidOperationException($"{StringResources.CEp()}{piper.ExitCode}{StringResources.di()}");
    }
}
