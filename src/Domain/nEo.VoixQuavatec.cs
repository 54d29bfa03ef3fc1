/*
 * Reads text aloud through one of three engines: the Windows COM voice engine (used late-bound
 * through dynamic), a local natural voice reached through PiperVoices, or a premium voice streamed
 * over HTTP as line-based JSON events. Speak and SpeakAsync stop whatever is playing and then
 * route on the settings. The premium and natural paths split the text with decouperAnnonce and
 * push 16-bit mono PCM into a BufferedWaveProvider played by a WaveOutEvent. They can fall back to
 * the Windows engine when they fail. The static fields moteur, sortie, annulationPremium,
 * premiumEnCours and lecture let StopSpeech and EnLecture reach whichever path is running.
 * SpeechSession speaks conversation text as it arrives and tracks which sentences are still
 * unheard, VolumeFader shapes its output, and PiperVoice runs all its COM synthesis on one
 * dedicated STA thread.
 */
namespace Domain;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using App.Drawing;
using App.Planning;
using Resources;

/// <summary>Lecture vocale : moteur vocal Windows par défaut, option premium en réseau.</summary>
internal static class SpeechPlayer
{
    /// <summary>
    /// Lazily created COM engine shared by voice listing, StopSpeech and EnLecture; it stays null
    /// until moteurVocal succeeds.
    /// </summary>
    private static object? moteur;
    /// <summary>
    /// Output device of the current premium or natural announcement; the method that created it
    /// clears it only if it still holds that same device.
    /// </summary>
    private static WaveOutEvent? sortie;
    /// <summary>
    /// Cancellation source of the latest premium or natural announcement, which StopSpeech cancels.
    /// </summary>
    private static CancellationTokenSource? annulationPremium;
    /// <summary>
    /// True from the start of a premium or natural announcement, including voice preparation before
    /// any audio, until it returns, so EnLecture reports speech during that gap.
    /// </summary>
    private static bool premiumEnCours;
    /// <summary>
    /// Last session started, either a conversation from StartSession or a one-shot Windows-engine
    /// reading from lireMoteurVocal.
    /// </summary>
    private static SpeechSession? lecture;
    /// <summary>
    /// Output latency in milliseconds, used both as the WaveOutEvent latency and as the amount
    /// subtracted from the estimated play position; at 16000 Hz that is 1600 samples.
    /// </summary>
    private const int LatenceMs = 100;

    public static readonly string[] VoixPremium =
    {
        StringResources.PG(), StringResources.bcD(), StringResources.bcd(), StringResources.bcE(),
        StringResources.bce(), StringResources.bcF(), StringResources.bcf(), StringResources.bcG(),
        StringResources.bcg(), StringResources.bcH()
    };

    /// <summary>
    /// Returns the cached engine, or creates it. If the ProgID is not registered, it returns null
    /// without caching, so the next call tries again. COM or NotImplemented failures are reported
    /// and leave moteur null.
    /// </summary>
    private static object? moteurVocal()
    {
        if (moteur != null) return moteur;
        try
        {
            Type? type = Type.GetTypeFromProgID(StringResources.bCN());
            if (type is null) return null;
            moteur = Activator.CreateInstance(type);
        }
        catch (Exception ex) when (ex is COMException or NotImplementedException) { ErrorReporter.Report(ex, false); }
        return moteur;
    }

    private static List<(string Nom, object Jeton)> comboVoix()
    {
        object? voix = moteurVocal();
        // With no engine, the voice list is empty rather than null.
        if (voix is null) return new List<(string Nom, object Jeton)>();
        return listerJetons(voix);
    }

    /// <summary>
    /// Gathers (description, token) pairs from the engine's own voices and then from a separately
    /// created token category, so classic voices come first. PiperVoice also calls it on its STA
    /// thread with its own engine.
    /// </summary>
    private static List<(string Nom, object Jeton)> listerJetons(object voix)
    {
        var jetons = new List<(string Nom, object Jeton)>();

        // Walks a token collection by index through late-bound Count and Item. A description
        // already collected is skipped, so a voice present in both sources appears once and keeps
        // its first token.
        void ajouter(object liste)
        {
            for (int i = 0; i < (int)((dynamic)liste).Count; i++)
            {
                object jeton = ((dynamic)liste).Item(i);
                string nom = (string)((dynamic)jeton).GetDescription();
                if (!jetons.Any(j => j.Nom == nom)) jetons.Add((nom, jeton));
            }
        }

        // The one HResult matched first is ignored silently, other COM or binding errors are
        // reported, and in both cases the second source is still read.
        try
        {
            ajouter((object)((dynamic)voix).GetVoices());
        }
        catch (COMException ex) when (ex.HResult == unchecked((int)0x80045039)) { }
        catch (Exception ex) when (ex is COMException or RuntimeBinderException)
        { ErrorReporter.Report(ex, false); }

        // Les voix OneCore ne figurent pas dans la catégorie SAPI classique :
        // on les lit dans leur propre catégorie de jetons.
        try
        {
            Type? registre = Type.GetTypeFromProgID(StringResources.bCO());
            // If that ProgID is not registered, the second source is skipped without an error.
            if (registre is not null)
            {
                object categorie = Activator.CreateInstance(registre)!;
                ((dynamic)categorie).SetId(StringResources.bCP(), false);
                ajouter((object)((dynamic)categorie).EnumerateTokens());
            }
        }
        catch (Exception ex) when (ex is COMException or RuntimeBinderException)
        { ErrorReporter.Report(ex, false); }
        return jetons;
    }

    /// <summary>Liste des voix installées, pour le sélecteur.</summary>
    public static List<string> GetVoiceNames() =>
        comboVoix().Select(j => j.Nom).ToList();

    /// <summary>Une voix de la langue de l'interface est-elle installée ?</summary>
    public static bool IsVoiceInstalled()
    {
        // A voice counts as installed if its description contains one of the names chosen for the
        // interface language, or if its language attribute lists a code whose number matches
        // langue.
        int langue;
        string[] noms;
        if (!IdeaBoard2.Translator.Anglais)
        {
            noms = new[] { StringResources.bCQ(), StringResources.uA() };
            langue = 12;
        }
        else
        {
            noms = new[] { StringResources.BRJ() };
            langue = 9;
        }
        foreach (var (nom, jeton) in comboVoix())
        {
            if (noms.Any(n => nom.Contains(n, StringComparison.OrdinalIgnoreCase))) return true;
            // A token whose attribute cannot be read or cast only skips the attribute check for
            // that token; the loop goes on.
            try
            {
                // A null attribute is replaced by GetString138() so the split below never sees
                // null.
                string attribut = (string)((dynamic)jeton).GetAttribute(StringResources.bCR()) ?? StringResources.GetString138();
                foreach (string code in attribut.Split(';').Select(c => c.Trim()).Where(c => c.Length > 0))
                {
                    // Each ';'-separated code is parsed as hex and its low ten bits are compared
                    // with langue. Example: "40C" parses to 1036, and 1036 & 1023 = 12, which
                    // matches the non-English branch; "409" gives 1033 & 1023 = 9.
                    if (int.TryParse(code, NumberStyles.HexNumber, null, out int lcid) && (lcid & 1023) == langue)
                        return true;
                }
            }
            catch (Exception ex) when (ex is COMException or RuntimeBinderException or InvalidCastException) { }
        }
        // Also reached when no engine exists, since comboVoix then yields nothing.
        return false;
    }

    /// <summary>Ouvre l'installation des voix de la langue du poste.</summary>
    public static void OpenVoiceSettings()
    {
        string nomCulture = CultureInfo.InstalledUICulture.Name;
        // An empty installed UI culture name, as with the invariant culture, falls back to
        // StringResources.Ui().
        string culture = nomCulture is { Length: > 0 } ? nomCulture : StringResources.Ui();
        // The culture name is inserted twice into the command text.
        string commande = StringResources.bCr() + culture + StringResources.bCS() + StringResources.bCs()
            + culture + StringResources.bCT() + StringResources.bCt();
        try
        {
            // Launched through the shell with a verb; in the argument, every GetString196() in the
            // command is replaced by qT() before the command is wrapped.
            Process.Start(new ProcessStartInfo(StringResources.auH(),
                StringResources.bCU() + commande.Replace(StringResources.GetString196(), StringResources.qT()) + StringResources.GetString196())
            {
                UseShellExecute = true,
                Verb = StringResources.GetString176()
            });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // If the first launch throws Win32Exception, BRB() is opened through the shell
            // instead; this second launch is not guarded, so its own failure propagates.
            Process.Start(new ProcessStartInfo(StringResources.BRB()) { UseShellExecute = true });
        }
    }

    /// <summary>Nettoie un texte avant sa lecture.</summary>
    public static string CleanText(string texte)
    {
        // Six regex replacements run in sequence, each working on the previous result, and the
        // final result is trimmed; changing their order changes what later patterns see.
        texte = Regex.Replace(texte, StringResources.bCu(), StringResources.GetString138());
        texte = Regex.Replace(texte, StringResources.bCV(), StringResources.bCv());
        texte = Regex.Replace(texte, StringResources.bCW(), StringResources.bCw());
        texte = Regex.Replace(texte, StringResources.bCX(), StringResources.bCx());
        texte = Regex.Replace(texte, StringResources.bCY(), StringResources.GetString197());
        return Regex.Replace(texte, StringResources.hh(), StringResources.GetString197()).Trim();
    }

    /// <summary>Annonce un texte avec le moteur choisi.</summary>
    public static void Speak(string texte, AppSettings config)
    {
        // Stopping first keeps a single announcement playing. Premium and natural run unawaited
        // with secours true, so their failures fall back to the Windows engine; every other engine
        // value goes to the Windows engine directly.
        StopSpeech();
        string moteurChoisi = config.VoixMoteur;
        if (moteurChoisi == StringResources.mv()) { _ = annoncePremium(texte, config, true); return; }
        if (moteurChoisi == StringResources.Na()) { _ = annonceNaturelle(texte, config, true); return; }
        lireMoteurVocal(texte, config);
    }

    /// <summary>
    /// Annonce un texte et rend un message d'erreur, ou null si la lecture a pu partir.
    /// </summary>
    public static async Task<string?> SpeakAsync(string texte, AppSettings config)
    {
        // Unlike Speak, this picks the natural engine by VoixMoteur but the premium path by the
        // VoixPremium flag, and it reports failures to the caller instead of falling back.
        StopSpeech();
        if (config.VoixMoteur == StringResources.Na())
            return await annonceNaturelle(texte, config, false);
        if (!config.VoixPremium)
        {
            lireMoteurVocal(texte, config);
            // The session has already been started when the no-voice message is chosen, so the
            // message accompanies an attempt rather than replacing it.
            return GetVoiceNames().Count == 0 ? StringResources.CdR() : null;
        }
        // A key equal to GetString138() returns an error before any request is made.
        if (config.OpenRouterCle == StringResources.GetString138()) return StringResources.Cdr();
        return await annoncePremium(texte, config, false);
    }

    /// <summary>Annonce avec la voix naturelle locale.</summary>
    /// <param name="texte">Texte complet à prononcer.</param>
    /// <param name="config">Configuration de la voix.</param>
    /// <param name="secours">Vrai pour basculer vers le moteur vocal Windows après un échec.</param>
    private static async Task<string?> annonceNaturelle(string texte, AppSettings config, bool secours)
    {
        var morceaux = decouperAnnonce(texte);
        // Text that cleans down to nothing returns null without touching the output.
        if (morceaux.Count == 0) return null;

        // A 30-minute cap, stored in the shared field so StopSpeech can cancel it; cancellation or
        // timeout leads to the null return below, with no fallback.
        var annulation = annulationPremium = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        premiumEnCours = true;
        try
        {
            bool demarre = false;
            var voix = PiperVoices.FindVoice(config.VoixNaturelle);
            // WaitAsync lets cancellation abandon a slow preparation, which throws
            // OperationCanceledException.
            await PiperVoices.PrepareVoiceAsync(voix).WaitAsync(annulation.Token);
            // Sized for the voice's own sample rate, 16-bit mono, ten minutes deep; overflow drops
            // samples instead of throwing.
            var tampon = new BufferedWaveProvider(new WaveFormat(PiperVoices.GetSampleRate(voix), 16, 1))
            {
                BufferDuration = TimeSpan.FromMinutes(10),
                DiscardOnBufferOverflow = true
            };
            // The 0–100 setting is clamped and scaled: 40 gives 0.4, and 150 gives 1.0.
            var joueur = new WaveOutEvent { Volume = Math.Clamp(config.VolumeSons, 0, 100) / 100f };
            joueur.Init(tampon);
            sortie = joueur;
            demarre = false;

            // Playback starts with the first block delivered, so speech begins while later text is
            // still being synthesized.
            await PiperVoices.SynthesizeAsync(morceaux, voix, config.VoixNaturelleVitesse, octets =>
            {
                tampon.AddSamples(octets, 0, octets.Length);
                if (demarre) return;
                demarre = true;
                joueur.Play();
            }, annulation.Token);

            // After synthesis, the buffer is polled every 120 ms until it drains or the
            // announcement is cancelled, and only then is the device stopped and disposed.
            while (tampon.BufferedBytes > 0 && !annulation.IsCancellationRequested)
                await Task.Delay(120);
            joueur.Stop();
            joueur.Dispose();
            // A newer announcement may have replaced sortie in the meantime; only this method's
            // own device is cleared.
            if (sortie == joueur) sortie = null;
            return null;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException
            or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception
            or JsonException or InvalidDataException or NAudio.MmException)
        {
            ErrorReporter.Report(ex, false);
            // The fallback runs only when requested and not cancelled, and speaks the whole
            // cleaned text again through a new session.
            if (secours && !annulation.IsCancellationRequested) lireMoteurVocal(CleanText(texte), config);
            // Network and IO errors map to CdW(), and all other handled errors map to Cdv().
            return ex is HttpRequestException or IOException ? StringResources.CdW() : StringResources.Cdv();
        }
        finally { premiumEnCours = false; }
    }

    /// <summary>Annonce avec la voix premium en réseau, morceau par morceau.</summary>
    /// <param name="texte">Texte complet à prononcer.</param>
    /// <param name="config">Configuration de la voix.</param>
    /// <param name="secours">Vrai pour basculer vers le moteur vocal Windows après un échec.</param>
    /// <remarks>Les morceaux suivants sont synthétisés en parallèle pendant la lecture du premier.</remarks>
    private static async Task<string?> annoncePremium(string texte, AppSettings config, bool secours)
    {
        var morceaux = decouperAnnonce(texte);
        if (morceaux.Count == 0) return null;

        // Ten-minute cap, shared with StopSpeech through annulationPremium.
        var annulation = annulationPremium = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        premiumEnCours = true;
        try
        {
            bool demarre = false;
            // 24000 Hz 16-bit mono, the format in which premium audio is consumed here and in
            // SpeechSession.
            var tampon = new BufferedWaveProvider(new WaveFormat(24000, 16, 1))
            {
                BufferDuration = TimeSpan.FromMinutes(10),
                DiscardOnBufferOverflow = true
            };
            var joueur = new WaveOutEvent { Volume = Math.Clamp(config.VolumeSons, 0, 100) / 100f };
            joueur.Init(tampon);
            sortie = joueur;
            demarre = false;
            // At most three background chunk syntheses hold a request at once.
            var limite = new SemaphoreSlim(3);

            // Appends PCM to the buffer and starts the device on the first call only.
            void ajouter(byte[] octets)
            {
                tampon.AddSamples(octets, 0, octets.Length);
                if (demarre) return;
                demarre = true;
                joueur.Play();
            }

            // Synthesizes one later chunk fully into memory under the semaphore, releasing its
            // slot even on failure.
            async Task<byte[]> reproduire(string morceau)
            {
                await limite.WaitAsync(annulation.Token);
                try
                {
                    using var memoire = new MemoryStream();
                    await synthesePremiumAsync(morceau, config, b => memoire.Write(b, 0, b.Length), annulation.Token);
                    return memoire.ToArray();
                }
                finally { limite.Release(); }
            }

            // ToList starts every later chunk right away, limited by the semaphore, before the
            // first chunk is streamed straight to the output.
            var promesses = morceaux.Skip(1).Select(m => reproduire(m)).ToList();
            // A first chunk that yields no loud audio is treated as a failure, so the fallback and
            // error path runs.
            if (await synthesePremiumAsync(morceaux[0], config, ajouter, annulation.Token) == 0)
                throw new InvalidOperationException(StringResources.Cdw());

            // Results are awaited in text order, so playback order matches the text; a failure of
            // any chunk surfaces here.
            foreach (var promesse in promesses)
            {
                var audio = await promesse;
                // On cancellation it returns without draining the buffer.
                if (annulation.IsCancellationRequested) return null;
                // A chunk that produced no audio is skipped.
                if (audio.Length != 0) ajouter(audio);
            }

            while (tampon.BufferedBytes > 0 && !annulation.IsCancellationRequested)
                await Task.Delay(120);
            joueur.Stop();
            joueur.Dispose();
            if (sortie == joueur) sortie = null;
            return null;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException
            or JsonException or FormatException or NAudio.MmException)
        {
            ErrorReporter.Report(ex, false);
            if (secours && !annulation.IsCancellationRequested) lireMoteurVocal(CleanText(texte), config);
            // The exception's own message is returned as the error text.
            return ex.Message;
        }
        finally { premiumEnCours = false; }
    }

    /// <summary>Découpe un texte en morceaux de lecture : un premier court, les suivants plus longs.</summary>
    private static List<string> decouperAnnonce(string texte)
    {
        // Splits the text into sentences with bCy(), cleans each sentence and drops empty ones.
        // Sentences over 600 characters are split again with Cdp(). The pieces are then packed
        // greedily, up to 220 characters for the first chunk and up to 600 for the rest, and the
        // +1 counts the separator. Example with pieces of 150, 100, 300 and 250 characters:
        // 150+100+1=251>220 emits the 150-character chunk; 100+300+1=401 fits; 401+250+1=652>600
        // emits 401. The result is 150, 401 and 250.
        var phrasesNettes = Regex.Split(texte, StringResources.bCy())
            .Select(CleanText)
            .Where(p => p != StringResources.GetString138())
            .ToList();
        var morceaux = new List<string>();
        string courant = StringResources.GetString138();
        foreach (string phrase in phrasesNettes.SelectMany(p => p.Length > 600
            ? Regex.Split(p, StringResources.Cdp()).ToArray()
            : new[] { p }))
        {
            int maximum = morceaux.Count == 0 ? 220 : 600;
            // The emptiness test means a single piece longer than the limit becomes its own chunk
            // rather than producing an empty one.
            if (courant != StringResources.GetString138() && courant.Length + phrase.Length + 1 > maximum)
            {
                morceaux.Add(courant);
                courant = phrase;
            }
            else
            {
                // The first piece of a chunk is taken as is, and later ones are joined with
                // GetString197().
                courant = courant == StringResources.GetString138() ? phrase : courant + StringResources.GetString197() + phrase;
            }
        }
        if (courant != StringResources.GetString138()) morceaux.Add(courant);
        // Anything beyond 40 chunks is dropped.
        return morceaux.Take(40).ToList();
    }

    /// <summary>Synthèse premium en flux : rend le nombre d'octets de voix transmis.</summary>
    private static async Task<long> synthesePremiumAsync(string texte, AppSettings config, Action<byte[]> sur,
        CancellationToken annulation, int? vitesse = null, string? cle = null)
    {
        using var requete = new HttpRequestMessage(HttpMethod.Post, StringResources.bdG());
        // An explicit key overrides the saved one; TestPremiumAccess uses this to check a key
        // before it is stored.
        requete.Headers.Authorization = new AuthenticationHeaderValue(StringResources.BEO(), cle ?? config.OpenRouterCle);
        // Streaming request with temperature 0; the speed instruction goes into the first message
        // and the text into the second.
        requete.Content = JsonContent.Create(new
        {
            model = config.VoixPremiumModele,
            modalities = new[] { StringResources.Sv(), StringResources.bcr() },
            audio = new { voice = config.VoixPremiumNom, format = StringResources.CdS() },
            stream = true,
            temperature = 0,
            messages = new object[]
            {
                new { role = StringResources.bdH(), content = StringResources.Cds() + consigneVitesse(vitesse ?? config.VoixPremiumVitesse) + StringResources.CdT() },
                new { role = StringResources.bdA(), content = StringResources.Cdt() + texte + StringResources.CdU() }
            }
        });
        // ResponseHeadersRead lets the body be read line by line as it streams.
        using var reponse = await UpdateService.Http.SendAsync(requete, HttpCompletionOption.ResponseHeadersRead, annulation);
        if (!reponse.IsSuccessStatusCode)
        {
            // A failed status throws with the numeric code and at most 200 characters of the
            // response body.
            object code = (int)reponse.StatusCode;
            string corps = await reponse.Content.ReadAsStringAsync(annulation);
            throw new InvalidOperationException(string.Format(StringResources.Cdu(), code, TextFormatter.Truncate(corps, 200)));
        }

        long transmis = 0;
        // Byte cap from the text length: (length/9 + 5) seconds times 48000 bytes, which is one
        // second of 24 kHz 16-bit mono. Example: 90 characters give (10 + 5) × 48000 = 720000
        // bytes.
        long plafond = (long)((texte.Length / 9d + 5d) * 48000d);
        int transcrits = 0;
        bool parle = false;
        long silence = 0;
        var enAttente = new List<byte[]>();
        using var lecteur = new StreamReader(await reponse.Content.ReadAsStreamAsync(annulation));
        string? ligne;
        while ((ligne = await lecteur.ReadLineAsync(annulation)) != null)
        {
            // Lines without the aEh() prefix are ignored, the first five characters are removed
            // from the others, and the bdl() payload ends the stream.
            if (!ligne.StartsWith(StringResources.aEh())) continue;
            string donnees = ligne.Substring(5).Trim();
            if (donnees == StringResources.bdl()) break;
            using var document = JsonDocument.Parse(donnees);
            // An error object in any event aborts with its message, or with its raw JSON if it has
            // none.
            if (document.RootElement.TryGetProperty(StringResources.aDa(), out JsonElement erreur))
                throw new InvalidOperationException(erreur.TryGetProperty(StringResources.KA(), out JsonElement message)
                    ? message.GetString() : erreur.ToString());
            // Events without the nested audio element are skipped.
            if (!document.RootElement.TryGetProperty(StringResources.bdJ(), out JsonElement choix) || choix.GetArrayLength() == 0
                || !choix[0].TryGetProperty(StringResources.Brx(), out JsonElement delta)
                || !delta.TryGetProperty(StringResources.bcr(), out JsonElement audio))
                continue;
            if (audio.TryGetProperty(StringResources.CdV(), out JsonElement transcription))
            {
                string? dit = transcription.GetString();
                if (!string.IsNullOrEmpty(dit))
                {
                    // Example: for a 100-character text, reading stops once the transcript passes
                    // 100 × 1.3 + 40 = 170 characters.
                    transcrits += dit.Length;
                    // La voix déborde du texte demandé : on coupe.
                    if (transcrits > texte.Length * 1.3 + 40d) break;
                }
            }
            if (!audio.TryGetProperty(StringResources.Jo(), out JsonElement donneesAudio)) continue;
            string? base64 = donneesAudio.GetString();
            // Events carrying a transcript but no audio data go on to the next line.
            if (string.IsNullOrEmpty(base64)) continue;

            // The payload is little-endian 16-bit PCM, and the peak absolute sample is found.
            // Example: bytes 0x18, 0xFC form 0xFC18, which is -1000 as a short, giving a peak of
            // 1000.
            byte[] pcm = Convert.FromBase64String(base64);
            int crete = 0;
            for (int i = 0; i + 1 < pcm.Length; i += 2)
                crete = Math.Max(crete, Math.Abs((int)(short)(pcm[i] | pcm[i + 1] << 8)));
            // A peak under 500 counts as silence. Silence before any speech is dropped. After
            // speech, silence is held back and only played if speech resumes, so trailing silence
            // is never sent; 72000 bytes is 1.5 seconds.
            if (crete < 500)
            {
                // Silence : gardé de côté, et un silence trop long termine la lecture.
                if (parle)
                {
                    silence += pcm.Length;
                    enAttente.Add(pcm);
                    if (silence > 72000L) break;
                }
                continue;
            }
            // Loud audio first releases any held silence and resets the silence count.
            parle = true;
            foreach (byte[] bloc in enAttente) sur(bloc);
            enAttente.Clear();
            silence = 0;
            // Only loud blocks count toward the returned total and the cap; released silence does
            // not.
            transmis += pcm.Length;
            sur(pcm);
            if (transmis > plafond) break;
        }
        // When anything was spoken, 12000 zero bytes (a quarter second at 24 kHz) are appended;
        // this padding is not counted in the return value.
        if (parle) sur(new byte[12000]);
        return transmis;
    }

    /// <summary>Essaie une clé sur un mot de la voix premium, avant de l'enregistrer : valide si de la voix revient.</summary>
    public static async Task<(bool Valide, string Message)> TestPremiumAccess(string cle)
    {
        // Saved settings supply the model, voice and speed, while the key under test is the
        // trimmed argument; the whole check is limited to 30 seconds.
        AppSettings config = AppSettings.LoadSettings();
        using var annulation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            // The callback discards the audio, since only the returned byte count matters.
            long octets = await synthesePremiumAsync("Bonjour.", config, _ => { }, annulation.Token, null, cle.Trim());
            return octets > 0 ? (true, "Clé valide : la voix premium répond.") : (false, "La clé est acceptée, mais aucune voix n'est revenue.");
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or JsonException or FormatException or OperationCanceledException)
        {
            // A timeout counts as a failure, with the cancellation message.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Five instructions: below -1, exactly -1, 0 and 1, and anything above 1 shares the last one.
    /// </summary>
    private static string consigneVitesse(int vitesse) => vitesse switch
    {
        < -1 => StringResources.bCZ(),
        -1 => StringResources.bCz(),
        0 => StringResources.bcA(),
        1 => StringResources.bca(),
        _ => StringResources.bcB()
    };

    /// <summary>
    /// Creates a session forced onto the GX() engine with no speed bonus, replacing lecture; Feed
    /// enqueues the text and completes the session, so it speaks once and ends.
    /// </summary>
    private static void lireMoteurVocal(string texte, AppSettings config)
    {
        (lecture = new SpeechSession(config, 0, StringResources.GX())).Feed(texte);
    }

    /// <summary>Arrête toute lecture en cours.</summary>
    public static void StopSpeech()
    {
        // The session stops with a fade, premium and natural announcements are cancelled, and the
        // device stop ignores MmException. The shared COM engine, if it was ever created, gets an
        // empty Speak call, and errors from that are ignored.
        lecture?.Stop2();
        annulationPremium?.Cancel();
        try { sortie?.Stop(); }
        catch (NAudio.MmException) { }
        try
        {
            object? voix = moteur;
            if (voix != null) ((dynamic)voix).Speak(StringResources.GetString138(), 3);
        }
        catch (Exception ex) when (ex is COMException or RuntimeBinderException) { }
    }

    /// <summary>Vrai tant qu'une voix parle.</summary>
    public static bool EnLecture
    {
        get
        {
            // Checked in order: the premium or natural flag or a playing device, then an active
            // session, then the COM engine's running state.
            if (premiumEnCours || sortie?.PlaybackState == PlaybackState.Playing) return true;
            if (lecture is { Active: true }) return true;
            try
            {
                // Vrai quand le moteur vocal Windows a encore des phrases à dire.
                return moteur != null && (int)((dynamic)moteur).Status.RunningState == 2;
            }
            catch (Exception ex) when (ex is COMException or RuntimeBinderException)
            { return false; }
        }
    }

    /// <summary>Lance ou arrête la lecture, et propose l'installation des voix s'il n'y en a aucune.</summary>
    public static void ToggleSpeak(IWin32Window proprietaire, string texte, Func<AppSettings> config)
    {
        // A call during speech only stops it, and blank text does nothing.
        if (EnLecture) { StopSpeech(); return; }
        if (string.IsNullOrWhiteSpace(texte)) return;
        // Only with the GX() engine and no installed voice is the voice settings dialog shown, and
        // reading continues only if the dialog returns true.
        if (config().VoixMoteur == StringResources.GX()
            && GetVoiceNames().Count == 0 && !IdeaBoard2.VoiceSettingsForm.OpenModal(proprietaire)) return;
        // The reading uses freshly loaded settings, not the result of config().
        Speak(texte, AppSettings.LoadSettings());
    }

    /// <summary>Prépare le fil du moteur vocal Windows quand il est le moteur choisi.</summary>
    public static void ShutdownPiper(AppSettings config)
    {
        // With the GX() engine, this queues engine creation on PiperVoice's thread and discards
        // the result; the continuation reads t.Exception, so a failure is observed rather than
        // left unobserved.
        if (config.VoixMoteur == StringResources.GX())
            _ = PiperVoice.IsAvailable().ContinueWith(t => t.Exception, TaskScheduler.Default);
    }

    /// <summary>Ouvre une session de conversation lue au fil de l'eau.</summary>
    public static SpeechSession StartSession(AppSettings config)
    {
        // The new session becomes lecture, so NiveauSortie, GetSpokenChunks, SetVoice, SetVolume
        // and SetDucking act on it.
        StopSpeech();
        return lecture = new SpeechSession(config, SpeedFromLabel(config.ConversationVitesse));
    }

    /// <summary>
    /// gK() maps to 2, gM() maps to 1, and any other label maps to 0.
    /// </summary>
    public static int SpeedFromLabel(string libelle)
    {
        if (libelle == StringResources.gK()) return 2;
        if (libelle == StringResources.gM()) return 1;
        return 0;
    }

    /// <summary>
    /// Each bonus step adds 2 to the Windows engine rate, clamped to -10..10; example: rate 7 with
    /// bonus 2 gives 11, clamped to 10.
    /// </summary>
    public static int ComputeSpeed(AppSettings config, int bonus) =>
        Math.Clamp(config.VoixVitesse + 2 * bonus, -10, 10);

    /// <summary>
    /// The natural and premium speeds add one per bonus step and are clamped to -2..2.
    /// </summary>
    public static int ComputeNaturalSpeed(AppSettings config, int bonus) =>
        Math.Clamp(config.VoixNaturelleVitesse + bonus, -2, 2);

    public static int ComputePremiumSpeed(AppSettings config, int bonus) =>
        Math.Clamp(config.VoixPremiumVitesse + bonus, -2, 2);

    /// <summary>Niveau sonore de la conversation en cours.</summary>
    public static float NiveauSortie => lecture?.Niveau ?? 0f;

    public static List<string> GetSpokenChunks()
    {
        SpeechSession? session = lecture;
        // With no session or a finished one, the list is empty.
        if (session == null || !session.Active) return new List<string>();
        return session.GetRemainingChunks();
    }

    public static void SetVoice(string libelle) => lecture?.SetSpeedBonus(SpeedFromLabel(libelle));

    public static void SetVolume(int volume) => lecture?.SetVolume(volume);

    /// <summary>
    /// Product of the global and conversation volumes, each clamped to 0..100; example: 80 and 50
    /// give 0.8 × 50 / 100 = 0.4.
    /// </summary>
    public static float ComputeVolume(AppSettings config, int volume) =>
        Math.Clamp(config.VolumeSons, 0, 100) / 100f * Math.Clamp(volume, 0, 100) / 100f;

    public static void SetDucking(bool abaisse) => lecture?.SetDucking(abaisse);

    /// <summary>
    /// Converts 16-bit mono PCM from one sample rate to another through NAudio's WDL resampler
    /// working on floats, then writes the samples back as little-endian shorts.
    /// </summary>
    private static byte[] reechantillonner(byte[] audio, int depuis, int vers)
    {
        var source = new WdlResamplingSampleProvider(
            new RawSourceWaveStream(new MemoryStream(audio), new WaveFormat(depuis, 16, 1)).ToSampleProvider(), vers);
        // The capacity is estimated as length × new rate / old rate + 64 bytes, with Math.Max
        // preventing division by zero; example: 44100 bytes from 22050 Hz to 24000 Hz reserves
        // 48064 bytes.
        using var flux = new MemoryStream((int)Math.Min(int.MaxValue, (long)audio.Length * vers / Math.Max(1, depuis) + 64));
        var echantillons = new float[4096];
        int lus;
        while ((lus = source.Read(echantillons, 0, echantillons.Length)) > 0)
        {
            for (int i = 0; i < lus; i++)
            {
                // The resampler can overshoot ±1.0, so samples are clamped before conversion to a
                // short.
                short valeur = (short)Math.Clamp(echantillons[i] * 32767f, -32768f, 32767f);
                flux.WriteByte((byte)valeur);
                flux.WriteByte((byte)(valeur >> 8));
            }
        }
        return flux.ToArray();
    }

    /// <summary>Conversation lue phrase par phrase, au fil de son arrivée.</summary>
    public sealed class SpeechSession
    {
        private readonly AppSettings config;
        /// <summary>
        /// Volatile because the UI can change it mid-session; it is read at each synthesis, so a
        /// change applies from the next phrase or batch.
        /// </summary>
        private volatile int bonus;
        private readonly string moteur;
        private WaveOutEvent? joueur;
        private BufferedWaveProvider? tampon;
        private VolumeFader? fondu;
        // Échantillons écrits depuis le début, pour estimer la position jouée.
        private long ecrits;
        /// <summary>
        /// Once set, the session stays on the Windows engine for all later batches.
        /// </summary>
        private bool secours;
        /// <summary>
        /// Set only at the very end of boucle, after any fade and the disposal, so Active stays
        /// true until then.
        /// </summary>
        private volatile bool finie;
        private volatile bool arretee;
        private volatile int volume;
        /// <summary>
        /// Last estimated play position, compared by Avancee to detect progress.
        /// </summary>
        private long dernierJoue;
        /// <summary>
        /// True while a batch is being spoken; read by AttendLaSuite.
        /// </summary>
        private volatile bool occupee;
        private readonly CancellationTokenSource annulation = new();
        /// <summary>
        /// Read only by boucle. Being unbounded, TryWrite succeeds until the writer is completed
        /// and fails silently after that.
        /// </summary>
        private readonly Channel<string> textes = Channel.CreateUnbounded<string>(
            new UnboundedChannelOptions { SingleReader = true });
        private readonly object verrou = new();
        /// <summary>
        /// Started phrases in order, each with the sample count ecrits at the moment its audio
        /// began to be written.
        /// </summary>
        private readonly List<(string Phrase, long Fin)> rendus = new();
        /// <summary>
        /// Enqueued text not yet started; entries are removed by value, so with duplicates the
        /// first match goes.
        /// </summary>
        private readonly List<string> attente = new();
        /// <summary>
        /// Cleaned accumulation of all received text, which Feed uses to find what is new.
        /// </summary>
        private string donne = StringResources.GetString138();
        private DateTime avancee = DateTime.Now;

        /// <summary>
        /// The reading loop starts immediately on the thread pool; when moteur is null, the engine
        /// comes from the settings.
        /// </summary>
        internal SpeechSession(AppSettings config, int bonus, string? moteur = null)
        {
            this.config = config;
            this.bonus = bonus;
            volume = config.ConversationVolume;
            this.moteur = moteur ?? config.VoixMoteur;
            Finished = Task.Run(boucle);
        }

        /// <summary>Fin de la boucle de lecture.</summary>
        public Task Finished { get; }

        /// <summary>Vrai tant que la lecture n'est pas terminée.</summary>
        public bool Active => !finie;

        /// <summary>
        /// Set by Complete or Stop2; after that, Enqueue ignores input and Feed returns at once.
        /// </summary>
        public bool Terminee { get; private set; }

        public bool Arretee => arretee;

        /// <summary>Niveau sonore de la sortie.</summary>
        public float Niveau => fondu?.Niveau ?? 0f;

        /// <summary>Texte déjà reçu.</summary>
        public string Donne => donne;

        /// <summary>Heure du dernier progrès de la lecture.</summary>
        public DateTime Avancee
        {
            get
            {
                lock (verrou)
                {
                    // Played samples are estimated as written samples minus buffered bytes / 2.
                    // The timestamp moves only when this value changes and only when the property
                    // is read, so a stalled output keeps an old time.
                    long joue = ecrits - (tampon?.BufferedBytes ?? 0) / 2;
                    if (joue != dernierJoue) { dernierJoue = joue; avancee = DateTime.Now; }
                    return avancee;
                }
            }
        }

        /// <summary>Vrai quand tout ce qui a été reçu est dit et que la session attend la suite.</summary>
        public bool AttendLaSuite
        {
            get
            {
                // Every check runs under the lock, so attente and the buffer are seen together.
                lock (verrou) return !Terminee && !arretee && !occupee && attente.Count == 0
                    && (tampon?.BufferedBytes ?? 0) == 0;
            }
        }

        /// <summary>Empile un texte à lire dès son arrivée.</summary>
        public void Enqueue(string texte)
        {
            // Splitting goes through decouperAnnonce, so a single call yields at most 40 chunks
            // and the first is 220 characters at most.
            if (Terminee || arretee || string.IsNullOrWhiteSpace(texte)) return;
            foreach (string phrase in decouperAnnonce(texte))
            {
                // Each chunk is added to attente before it is written to the channel, so
                // GetRemainingChunks already lists it when boucle picks it up.
                lock (verrou) attente.Add(phrase);
                textes.Writer.TryWrite(phrase);
            }
            // Done after queuing; the raw text is appended and the whole accumulation is cleaned
            // again.
            donne = CleanText(donne + StringResources.GetString197() + texte);
        }

        /// <summary>Livraison intégrale : n'empile que ce qui n'a pas encore été reçu, puis clôt.</summary>
        public void Feed(string texte)
        {
            if (Terminee) return;
            // Only the part not already in donne is queued, and then the session is closed.
            Enqueue(ComputeNewText(donne, texte));
            Complete();
        }

        /// <summary>Plus aucune livraison.</summary>
        public void Complete()
        {
            Terminee = true;
            // boucle finishes the chunks already queued, lets the buffer drain, and then ends.
            textes.Writer.TryComplete();
        }

        public void SetSpeedBonus(int nouveauBonus) => bonus = nouveauBonus;

        public void SetVolume(int nouveauVolume)
        {
            volume = Math.Clamp(nouveauVolume, 0, 100);
            // The fader moves toward the new level over about 30 ms rather than jumping.
            lock (verrou) fondu?.SetTargetVolume(ComputeVolume(config, volume));
        }

        /// <summary>Niveau effectif appliqué à la sortie, si elle tourne.</summary>
        public float VolumeApplique => fondu?.Volume ?? ComputeVolume(config, volume);

        /// <summary>Abaisse la conversation, sans toucher au réglage.</summary>
        public void SetDucking(bool abaisse) => fondu?.FadeTo(abaisse ? 0.33f : 1f, 60);

        /// <summary>Arrête la lecture avec un court fondu.</summary>
        public void Stop2()
        {
            // Repeated calls do nothing. It closes the channel, starts a 40 ms fade, and cancels
            // the token; boucle then waits for the fade before closing the device.
            if (arretee) return;
            arretee = true;
            Terminee = true;
            textes.Writer.TryComplete();
            fondu?.FadeOut(40);
            annulation.Cancel();
        }

        /// <summary>Phrases pas encore entendues : celle en cours et les suivantes.</summary>
        public List<string> GetRemainingChunks()
        {
            lock (verrou)
            {
                // Without a buffer yet, 16000 Hz is assumed, which only affects the latency term.
                int hz = tampon?.WaveFormat.SampleRate ?? 16000;
                // Example: at 16000 Hz with 48000 samples written and 32000 bytes buffered, the
                // position is 48000 − 16000 − 1600 = 30400.
                long avance = ecrits - (tampon?.BufferedBytes ?? 0) / 2 - hz * (long)LatenceMs / 1000;
                var restantes = new List<string>();
                for (int i = 0; i < rendus.Count; i++)
                {
                    // A phrase ends where the next one starts, or at ecrits if it is last. With
                    // starts 0, 20000 and 40000 and a position of 30400, the first is heard and
                    // the other two are still remaining.
                    long fin = i + 1 < rendus.Count ? rendus[i + 1].Fin : ecrits;
                    if (fin > avance) restantes.Add(rendus[i].Phrase);
                }
                // Chunks not yet started are always included.
                restantes.AddRange(attente);
                return restantes;
            }
        }

        /// <summary>Partie du dernier texte qui n'a pas encore été reçue.</summary>
        internal static string ComputeNewText(string donne, string derniere)
        {
            string precedente = CleanText(donne);
            string actuelle = CleanText(derniere);
            // With nothing received before, the whole cleaned text is new.
            if (precedente == StringResources.GetString138()) return actuelle;
            // When the cleaned new text is the cleaned old text followed by more, only that
            // trimmed remainder is returned.
            if (actuelle.StartsWith(precedente, StringComparison.Ordinal))
                return actuelle.Substring(precedente.Length).Trim();
            // Otherwise, new sentences (split with Cdp()) that also appear anywhere in the old
            // text are dropped, including intentional repeats, and the rest keep their order.
            var dites = phrases(precedente).ToHashSet();
            return string.Join(StringResources.GetString197(), phrases(actuelle).Where(p => !dites.Contains(p))).Trim();
        }

        private static IEnumerable<string> phrases(string texte) => Regex
            .Split(texte, StringResources.Cdp()).Select(p => p.Trim()).Where(p => p != StringResources.GetString138());

        private async Task boucle()
        {
            try
            {
                try
                {
                    // Returns false once the channel is completed and empty, which ends the loop.
                    while (await textes.Reader.WaitToReadAsync(annulation.Token))
                    {
                        // Everything available is drained into one batch, so text that arrived
                        // while speaking is handled together.
                        var lot = new List<string>();
                        while (textes.Reader.TryRead(out string? texte)) lot.Add(texte);
                        occupee = true;
                        await annoncerParPhrases(lot);
                        occupee = false;
                    }
                    // Laisse le tampon se vider, puis un dernier cycle de sortie.
                    while (tampon is { BufferedBytes: > 0 } && !annulation.IsCancellationRequested)
                        await Task.Delay(25);
                    // An extra 140 ms lets the device play its last buffers before it is stopped.
                    if (joueur != null && !annulation.IsCancellationRequested)
                        await Task.Delay(140);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) when (ex is InvalidOperationException or COMException
                    or RuntimeBinderException or NAudio.MmException or IOException)
                { ErrorReporter.Report(ex, false); }
            }
            finally
            {
                // À l'arrêt, le fondu se termine avant la fermeture de la sortie.
                if (arretee && fondu != null)
                {
                    // After a stop, the loop waits up to 300 ms, polling every 8 ms, for the fade
                    // to finish, plus 120 ms more.
                    var chrono = Stopwatch.StartNew();
                    while (!fondu.Eteint && chrono.ElapsedMilliseconds < 300)
                        await Task.Delay(8);
                    await Task.Delay(120);
                }
                try { joueur?.Stop(); }
                catch (NAudio.MmException) { }
                joueur?.Dispose();
                // Set last, after disposal, so Active turns false only once the device is
                // released.
                finie = true;
            }
        }

        /// <summary>Prononce un lot de morceaux avec le moteur de la session, le moteur Windows en secours.</summary>
        private async Task annoncerParPhrases(List<string> lot)
        {
            // The natural engine takes the whole batch as one rendered phrase. If it fails,
            // secours is set and the same batch is spoken again from its start by the loop below.
            // Cancellation is not caught here and reaches boucle.
            if (!secours && moteur == StringResources.Na())
            {
                try
                {
                    var voix = PiperVoices.FindVoice(config.VoixNaturelle);
                    await PiperVoices.PrepareVoiceAsync(voix).WaitAsync(annulation.Token);
                    int frequence = PiperVoices.GetSampleRate(voix);
                    // Marked before any audio is written, so its start position is the current
                    // ecrits.
                    marquerRendu(string.Join(StringResources.GetString197(), lot), lot);
                    await PiperVoices.SynthesizeAsync(lot, voix, ComputeNaturalSpeed(config, bonus),
                        octets => jouer(octets, frequence), annulation.Token);
                    return;
                }
                catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException
                    or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception
                    or JsonException or InvalidDataException)
                {
                    ErrorReporter.Report(ex, false);
                    secours = true;
                }
            }

            foreach (string morceau in lot)
            {
                annulation.Token.ThrowIfCancellationRequested();
                // Premium speaks one chunk at a time through the 24 kHz overload of jouer; a chunk
                // with no audio, or any handled error, switches the session to the Windows engine
                // for this chunk and all later ones.
                if (!secours && moteur == StringResources.mv())
                {
                    try
                    {
                        marquerRendu(morceau, new List<string>(1) { morceau });
                        if (await synthesePremiumAsync(morceau, config, jouer, annulation.Token,
                            ComputePremiumSpeed(config, bonus)) == 0)
                            throw new InvalidOperationException(StringResources.Cdw());
                        continue;
                    }
                    catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException
                        or JsonException or FormatException)
                    {
                        ErrorReporter.Report(ex, false);
                        secours = true;
                    }
                }

                // A chunk that yields no sentences is spoken as a whole.
                var phrasesMorceau = phrases(morceau).ToList();
                if (phrasesMorceau.Count == 0) phrasesMorceau = new List<string>(1) { morceau };
                for (int i = 0; i < phrasesMorceau.Count; i++)
                {
                    // Pas plus d'une seconde et demie d'avance dans le tampon.
                    while (tampon is { } enCours && enCours.BufferedDuration > TimeSpan.FromSeconds(1.5))
                        await Task.Delay(40, annulation.Token);
                    // Synthesis on the STA thread is not cancellable, so cancellation is checked
                    // once it returns.
                    var (audio, frequence) = await PiperVoice.SynthesizeAsync(phrasesMorceau[i], config.VoixNom,
                        ComputeSpeed(config, bonus));
                    annulation.Token.ThrowIfCancellationRequested();
                    // The first sentence replaces its chunk in attente with the remaining
                    // sentences, so unheard text is then tracked sentence by sentence.
                    if (i == 0) marquerDecoupe(morceau, phrasesMorceau);
                    else marquerRendu(phrasesMorceau[i], new List<string>(1) { phrasesMorceau[i] });
                    jouer(audio, frequence);
                }
            }
        }

        /// <summary>Remplace un morceau en attente par ses phrases, la première étant rendue.</summary>
        private void marquerDecoupe(string morceau, List<string> phrasesMorceau)
        {
            lock (verrou)
            {
                int index = attente.IndexOf(morceau);
                // If the chunk is no longer waiting, as after a failed natural batch, only the
                // rendered entry is added.
                if (index >= 0) { attente.RemoveAt(index); attente.InsertRange(index, phrasesMorceau.Skip(1)); }
                rendus.Add((phrasesMorceau[0], ecrits));
            }
        }

        /// <summary>Note une phrase rendue et retire de l'attente ce qu'elle consomme.</summary>
        private void marquerRendu(string phrase, List<string> consommees)
        {
            lock (verrou)
            {
                foreach (string p in consommees) attente.Remove(p);
                // The start position is recorded before its audio is written, which makes ecrits
                // the phrase's start.
                rendus.Add((phrase, ecrits));
            }
        }

        /// <summary>Envoie de l'audio PCM 16 bits mono à la sortie, ouverte à la première trame.</summary>
        private void jouer(byte[] audio, int frequence)
        {
            // Nothing is written after a stop, or for blocks shorter than one sample.
            if (arretee || audio.Length < 2) return;
            lock (verrou)
            {
                // The buffer, fader and device are created on the first block at that block's
                // sample rate, and that rate then stays fixed for the session.
                if (tampon is null)
                {
                    // ReadFully keeps the device reading silence when the buffer is empty, instead
                    // of ending playback.
                    tampon = new BufferedWaveProvider(new WaveFormat(frequence, 16, 1))
                    {
                        BufferDuration = TimeSpan.FromMinutes(10),
                        DiscardOnBufferOverflow = true,
                        ReadFully = true
                    };
                    fondu = new VolumeFader(tampon.ToSampleProvider(), ComputeVolume(config, volume));
                    joueur = new WaveOutEvent { DesiredLatency = LatenceMs, NumberOfBuffers = 3 };
                    joueur.Init(fondu);
                    joueur.Play();
                }
                // A block at another rate, such as 22050 Hz after earlier 24000 Hz audio, is
                // resampled to the buffer's rate.
                if (frequence != tampon.WaveFormat.SampleRate)
                    audio = reechantillonner(audio, frequence, tampon.WaveFormat.SampleRate);
                tampon.AddSamples(audio, 0, audio.Length);
                // Counts samples, not bytes: 2 bytes per 16-bit mono sample.
                ecrits += audio.Length / 2;
            }
        }

        // La voix premium arrive en 24 kHz.
        private void jouer(byte[] audio) => jouer(audio, 24000);
    }

    /// <summary>
    /// Applique le volume et les fondus à la sortie, et mesure son niveau.
    /// </summary>
    private sealed class VolumeFader : ISampleProvider
    {
        private readonly ISampleProvider source;
        /// <summary>
        /// Current smoothed volume, stepped toward volumeCible one sample at a time.
        /// </summary>
        private float volume;
        /// <summary>
        /// Target volume, which may be set from any thread and is read once per block.
        /// </summary>
        private volatile float volumeCible;
        /// <summary>
        /// Step per sample that makes a full 0→1 volume change take 30 ms; at 24000 Hz that is 720
        /// samples.
        /// </summary>
        private readonly float pasVolume;
        /// <summary>
        /// gain starts at 0 and the initial pas is a 12 ms ramp, so playback fades in; at 24000 Hz
        /// the ramp is 288 samples.
        /// </summary>
        private float gain, pas;
        /// <summary>
        /// RMS of the last block read, after gain and volume.
        /// </summary>
        private volatile float niveau;
        /// <summary>
        /// Becomes true once a fade-out reaches zero and is never cleared.
        /// </summary>
        private volatile bool eteint;
        /// <summary>
        /// Gain target; 0 marks a fade-out in progress, which FadeTo will not override.
        /// </summary>
        private float cible = 1f;

        public VolumeFader(ISampleProvider source, float volumeInitial)
        {
            this.source = source;
            volume = volumeCible = Math.Clamp(volumeInitial, 0f, 1f);
            pas = 1f / Math.Max(1, source.WaveFormat.SampleRate * 12 / 1000);
            pasVolume = 1f / Math.Max(1, source.WaveFormat.SampleRate * 30 / 1000);
        }

        public WaveFormat WaveFormat => source.WaveFormat;

        /// <summary>Niveau efficace du dernier bloc lu.</summary>
        public float Niveau => niveau;

        /// <summary>Vrai une fois le fondu de sortie achevé.</summary>
        public bool Eteint => eteint;

        /// <summary>
        /// Returns the target, not the level currently reached.
        /// </summary>
        public float Volume => volumeCible;

        public void SetTargetVolume(float nouveauVolume) => volumeCible = Math.Clamp(nouveauVolume, 0f, 1f);

        /// <summary>
        /// Example: 40 ms at 24000 Hz is 960 samples, so a gain of 1 steps down by about 0.00104
        /// per sample.
        /// </summary>
        public void FadeOut(int dureeMs)
        {
            pas = 1f / Math.Max(1, WaveFormat.SampleRate * dureeMs / 1000);
            cible = 0f;
        }

        public void FadeTo(float nouveauGain, int dureeMs)
        {
            // Un fondu de sortie déjà lancé n'est plus remonté.
            if (cible == 0f) return;
            pas = 1f / Math.Max(1, WaveFormat.SampleRate * dureeMs / 1000);
            // The floor of 0.01 keeps ducking from ever reaching 0, which is reserved for
            // fade-out.
            cible = Math.Clamp(nouveauGain, 0.01f, 1f);
        }

        /// <summary>
        /// For each sample, gain and volume each move one step toward their targets, so changes are
        /// linear ramps; the fader changes only while the device is reading.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            int lus = source.Read(buffer, offset, count);
            double carre = 0d;
            float volumeVise = volumeCible;
            for (int i = offset; i < offset + lus; i++)
            {
                if (gain < cible) gain = Math.Min(cible, gain + pas);
                else if (gain > cible) gain = Math.Max(cible, gain - pas);
                if (volume < volumeVise) volume = Math.Min(volumeVise, volume + pasVolume);
                else if (volume > volumeVise) volume = Math.Max(volumeVise, volume - pasVolume);
                float v = buffer[i] * gain * volume;
                buffer[i] = v;
                carre += v * v;
            }
            // An empty read reports a level of zero.
            niveau = lus > 0 ? (float)Math.Sqrt(carre / lus) : 0f;
            if (cible == 0f && gain <= 0f) eteint = true;
            return lus;
        }
    }

    /// <summary>
    /// Synthèse par le moteur vocal Windows. Le moteur est un objet COM ancré à un fil STA
    /// créé pour lui seul : tout travail vocal y transite.
    /// </summary>
    private static class PiperVoice
    {
        /// <summary>
        /// Single STA background thread, created on first use, so it does not keep the process
        /// alive.
        /// </summary>
        private static Thread? fil;
        /// <summary>
        /// Engine created and used only in actions running on that thread.
        /// </summary>
        private static object? voix;
        /// <summary>
        /// Name last applied; voice selection and format probing run again only when the requested
        /// name changes.
        /// </summary>
        private static string? voixChoisie;
        /// <summary>
        /// Queue drained forever by the thread, one action at a time, in order.
        /// </summary>
        private static readonly BlockingCollection<Action> travaux = new();
        private static List<(string Nom, object Jeton)> jetons = new();
        /// <summary>
        /// Format code and sample rate used for every synthesis until another voice is applied;
        /// defaults are 22 and 22050 Hz.
        /// </summary>
        private static int typeFormat = 22;
        private static int frequence = 22050;

        private static void demarrerFil()
        {
            // Locking the queue makes thread creation happen once, even with concurrent first
            // calls.
            lock (travaux)
            {
                if (fil != null) return;
                fil = new Thread(() =>
                {
                    foreach (Action travail in travaux.GetConsumingEnumerable()) travail();
                })
                { IsBackground = true, Name = StringResources.CdQ() };
                fil.SetApartmentState(ApartmentState.STA);
                fil.Start();
            }
        }

        private static Task<T> executer<T>(Func<T> travail)
        {
            // RunContinuationsAsynchronously keeps awaiting code from continuing on the STA thread
            // and blocking the queue.
            var resultat = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            demarrerFil();
            travaux.Add(() =>
            {
                // Any exception from the action, including COM errors, is passed to the awaiting
                // caller instead of stopping the thread.
                try { resultat.SetResult(travail()); }
                catch (Exception ex) { resultat.SetException(ex); }
            });
            return resultat.Task;
        }

        /// <summary>Crée le moteur sur son fil.</summary>
        public static Task IsAvailable() => executer(() => moteurCom() != null);

        private static object moteurCom()
        {
            if (voix != null) return voix;
            // Throws Cdq() when the ProgID is not registered; because voix stays null, a later
            // call tries again.
            voix = Activator.CreateInstance(Type.GetTypeFromProgID(StringResources.bCN())
                ?? throw new InvalidOperationException(StringResources.Cdq()))!;
            // Tokens are listed once, when the engine is created.
            jetons = listerJetons(voix);
            return voix;
        }

        /// <summary>Synthétise un texte en PCM 16 bits mono, avec sa fréquence.</summary>
        public static Task<(byte[], int)> SynthesizeAsync(string texte, string nomVoix, int vitesse) =>
            executer(() => synthetiser(texte, nomVoix, vitesse));

        private static (byte[], int) synthetiser(string texte, string nomVoix, int vitesse)
        {
            object moteurVoix = moteurCom();
            if (voixChoisie != nomVoix)
            {
                // Selection order: an exact name match, then the first description containing
                // bCQ(), then the first token; with no tokens at all, it throws.
                if (jetons.Count == 0) throw new InvalidOperationException(StringResources.GetText11781());
                var choix = jetons.FirstOrDefault(j => j.Nom == nomVoix);
                if (choix.Nom == null)
                {
                    var francaise = jetons.FirstOrDefault(j => j.Nom.Contains(StringResources.bCQ(), StringComparison.OrdinalIgnoreCase));
                    choix = francaise.Nom != null ? francaise : jetons[0];
                }
                ((dynamic)moteurVoix).Voice = choix.Jeton;

                // Une voix d'essai donne le format natif de la voix choisie.
                object sonde = Activator.CreateInstance(Type.GetTypeFromProgID(StringResources.bCN())!)!;
                ((dynamic)sonde).Voice = choix.Jeton;
                // A separate probe engine set to the same voice reports the voice's default output
                // sample rate.
                int hz = (int)((dynamic)sonde).AudioOutputStream.Format.GetWaveFormatEx().SamplesPerSec;
                // The probe is released immediately, since only its rate is needed.
                Marshal.FinalReleaseComObject(sonde);
                (typeFormat, frequence) = hz switch
                {
                    8000 => (6, 8000),
                    11025 => (10, 11025),
                    12000 => (14, 12000),
                    16000 => (18, 16000),
                    24000 => (26, 24000),
                    32000 => (30, 32000),
                    44100 => (34, 44100),
                    48000 => (38, 48000),
                    _ => (22, 22050)
                };
                // The requested name is stored even when another voice was chosen, so the same
                // request skips selection next time.
                voixChoisie = nomVoix;
            }

            // A fresh output stream each call means the data holds only this text; its format is
            // set before it is attached.
            object flux = Activator.CreateInstance(Type.GetTypeFromProgID(StringResources.GetText11786())!)!;
            ((dynamic)flux).Format.Type = typeFormat;
            ((dynamic)moteurVoix).AudioOutputStream = flux;
            ((dynamic)moteurVoix).Rate = vitesse;
            ((dynamic)moteurVoix).Volume = 100;
            ((dynamic)moteurVoix).Speak(texte, 16);
            // The bytes are returned with frequence; jouer treats them as 16-bit mono at that
            // rate.
            return ((byte[])((dynamic)flux).GetData(), frequence);
        }
    }
}
