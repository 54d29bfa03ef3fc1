/*
 * Records microphone audio into an in-memory WAV stream and turns it into text inserted into a
 * WinForms text box. Depending on DicteeMoteur, it either sends a key chord to hand off to an
 * external dictation feature, transcribes locally through WhisperEngine, or posts the audio to an
 * HTTP chat endpoint. StartDictation opens the device through OpenMicrophone, whose per-chunk
 * handler tracks peak level, an adaptive noise threshold and silence, and posts FinishDictation or
 * CancelRecording to the UI thread. While recording, LiveTranscription transcribes the growing raw
 * buffer in the background to show provisional text and to freeze finished prefixes, so
 * ProcessRecording can reuse them instead of starting over. All of this shares static fields, so a
 * second StartDictation during a recording finishes it instead of opening another, and
 * EnTraitement blocks re-entry while the result is processed.
 */
using System.IO; using System.Net.Http; using System.Net.Http.Headers; using System.Net.Http.Json; using System.Runtime.InteropServices; using System.Text.Json; using System.Text.RegularExpressions;
using System.Windows.Forms;
using NAudio;
using NAudio.Utils;
using NAudio.Wave;
using App.Drawing; using IdeaBoard2; using ClaudeRunner; using App.Planning;
using Resources;
namespace Domain;
static class Dictation
{
    /// <summary>
    /// Current capture device; non-null is what EnEnregistrement reports, and chunk handlers
    /// compare against it to ignore a device that has since been replaced.
    /// </summary>
    static IWaveIn? enregistreur;
    static MemoryStream? flux;
    static WaveFileWriter? ecrivain;
    /// <summary>
    /// Start time of the capture; ProcessChunk stops storing audio three minutes after it.
    /// </summary>
    static DateTime debut;
    /// <summary>
    /// Optional observer that receives a resource string at each stage of recording and
    /// transcription.
    /// </summary>
    internal static Action<string>? Jalon;
    /// <summary>
    /// Set only when the rising cue actually played, so PlayClosingCue plays the falling cue at
    /// most once per opening.
    /// </summary>
    static bool fermetureASonner;
    static CancellationTokenSource? annulationTraitement;
    /// <summary>
    /// In bytes; at the 32000 bytes per second used in ProcessChunk this is 150 ms, the margin a
    /// partial result must extend past the last voiced byte to count as covering it.
    /// </summary>
    const int MargeVoix = 4800;
    /// <summary>
    /// The live session of the current recording; PostPartial compares against it so results from
    /// an older session are dropped.
    /// </summary>
    static LiveTranscription? provisoiresEnCours;
    static TextBoxBase? zoneProvisoire;
    static Action<string?>? rappelProvisoire;
    /// <summary>
    /// When true, CanUsePartials returns false, which turns off live partials and TranscribeAudio.
    /// </summary>
    internal static bool ProvisoiresCoupees;
    /// <summary>
    /// Highest chunk peak of the recording; FinishDictation treats anything under 0.004 as a silent
    /// recording.
    /// </summary>
    static float picEnregistrement;
    /// <summary>
    /// Accumulated duration of chunks whose peak exceeded the configured threshold; feeds IsNoise,
    /// VoixEnCours and the pause length choice.
    /// </summary>
    static TimeSpan voixEntendue;
    /// <summary>
    /// Byte offset in the raw buffer at the most recent loud chunk; volatile because the capture
    /// thread writes it and the UI and async code read it.
    /// </summary>
    static volatile int octetsDerniereVoix;

    [DllImport("user32.dll", EntryPoint = "keybd_event")]
    static extern void keybd_event(byte touche, byte scan, uint drapeaux, nuint info);

    /// <summary>
    /// Transcribes the raw buffer from debutMorceau onward, one task at a time. A result flagged as
    /// freezable becomes fige and moves debutMorceau to its end, so later segments cover only new
    /// audio and are prompted with the frozen text.
    /// </summary>
    sealed class LiveTranscription
    {
        public readonly CancellationTokenSource Annulation = new();
        readonly TextBoxBase zone;
        readonly string precision;
        readonly Action<string?>? rappel;
        /// <summary>
        /// Returns a copy of the raw PCM and its length at the moment of the call.
        /// </summary>
        readonly Func<(byte[] Pcm, int Octets)> son;
        /// <summary>
        /// Guards every mutable field below against the capture thread and the task continuation
        /// running at the same time.
        /// </summary>
        readonly object verrou = new();
        Task<(string Texte, int Octets, bool Figeable)>? enCours;
        /// <summary>
        /// End offset of the audio handed to the running task.
        /// </summary>
        int octetsEnCours;
        int debutMorceau;
        string fige = StringResources.GetString138();
        /// <summary>
        /// Volatile because PostPartial and the UI callback read it without taking the lock.
        /// </summary>
        public volatile bool Finie;
        public LiveTranscription(TextBoxBase zone, string precision, Action<string?>? rappel, Func<(byte[] Pcm, int Octets)> son)
        {
            this.zone = zone;
            this.precision = precision;
            this.rappel = rappel;
            this.son = son;
        }
        /// <summary>
        /// Taken under the lock so the frozen text and its boundary match; ProcessRecording reads
        /// Debut &gt; 0 as a frozen prefix existing.
        /// </summary>
        public (string Figé, int Debut, byte[] Pcm) Snapshot()
        {
            lock (verrou)
            {
                return (fige, debutMorceau, son().Pcm);
            }
        }
        /// <summary>
        /// A lowercase continuation drops trailing periods or ellipses from the earlier text: avant
        /// "Je pense." and texte "que oui" give "Je pense", the GetString197 value, then "que oui".
        /// </summary>
        public static string JoinText(string avant, string texte)
        {
            texte = texte.Trim();
            if (avant == StringResources.GetString138()) return texte;
            if (texte == StringResources.GetString138()) return avant;
            if (char.IsLower(texte[0])) avant = avant.TrimEnd('.', '…');
            return avant + StringResources.GetString197() + texte;
        }
        /// <summary>
        /// Latest result and the byte offset it covers; only replaced by a result that covers more
        /// audio.
        /// </summary>
        public (string Texte, int Octets)? Derniere { get; private set; }
        /// <summary>
        /// Stops new segments and partial posts, and cancels the running transcription; a token
        /// already disposed is tolerated.
        /// </summary>
        public void Stop()
        {
            Finie = true;
            try { Annulation.Cancel(); } catch (ObjectDisposedException) { }
        }
        public bool Tourne => enCours is { IsCompleted: false };
        /// <summary>
        /// Called for every capture chunk. Returns early while finished or busy, or when the
        /// segment is under 16000 bytes (0.5 s) or over 896000 bytes (28 s).
        /// </summary>
        public void TryTranscribeSegment(int octets, int octetsVoix, bool pause)
        {
            lock (verrou)
            {
                if (Finie || Tourne || octets - debutMorceau < 16000 || octets - debutMorceau > 896000) return;
                int couvert = Math.Max(Derniere?.Octets ?? 0, octetsEnCours);
                // Nothing new has been spoken since the covered audio, so another pass would add
                // nothing.
                if (couvert >= octetsVoix + MargeVoix) return;
                // Outside a pause, needs fresh audio past what is covered: 0.6 s (19200 bytes), or
                // 2 s (64000 bytes) once the segment reaches 4 s. Example: segment start 0, octets
                // 150000, covered 100000 needs 64000, has 50000, so it waits.
                if (!pause && octets - couvert < (octets - debutMorceau >= 128000 ? 2 : 0.6) * 32000) return;
                var (pcm, n) = son();
                octetsEnCours = n;
                // Clamped so the slice never starts past the copied length.
                int debut = Math.Min(debutMorceau, n);
                string avant = fige;
                byte[] wav = WhisperEngine.CreateWav(pcm.AsSpan(debut, n - debut).ToArray(), n - debut);
                // Freezing requires voice inside the segment, at least 6400 bytes (0.2 s) of
                // trailing quiet and a segment of at least 4 s, so a freeze boundary falls in
                // silence.
                bool figeable = octetsVoix > debut && n - octetsVoix >= 6400 && n - debut >= 128000;
                CancellationToken annulation = Annulation.Token;
                Jalon?.Invoke(StringResources.CEc());
                // The first segment is transcribed unprompted; later ones pass the frozen text as
                // context. A blank or incomplete result is never frozen.
                enCours = Task.Run(async () =>
                {
                    string texte = avant == StringResources.GetString138()
                        ? await WhisperEngine.TranscribeAsync(wav, precision, annulation, true)
                        : await WhisperEngine.TranscribeAsync(wav, precision, avant, annulation);
                    return (JoinText(avant, texte), n, figeable && texte.Trim() != StringResources.GetString138() && !SpeechTextRules.IsIncompleteToken(texte));
                }, annulation);
                // Non-cancellation faults are reported and dropped; a canceled task leaves state
                // unchanged.
                enCours.ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        if (t.Exception?.InnerException is not OperationCanceledException) ErrorReporter.Report(t.Exception!.InnerException!, false);
                        return;
                    }
                    if (t.IsCanceled) return;
                    lock (verrou)
                    {
                        if (Derniere is not { Octets: var dejaLus } || t.Result.Octets > dejaLus) Derniere = (t.Result.Texte, t.Result.Octets);
                        // Freezes only if the boundary has not moved since launch, so the result
                        // starts exactly at the current frozen point.
                        if (t.Result.Figeable && !Finie && debutMorceau == debut && t.Result.Octets > debutMorceau)
                        {
                            fige = t.Result.Texte; debutMorceau = t.Result.Octets;
                            Jalon?.Invoke(StringResources.GetText11790());
                        }
                    }
                    Jalon?.Invoke(StringResources.GetText11791()); PostPartial(t.Result.Texte);
                }, TaskScheduler.Default);
            }
        }
        /// <summary>
        /// Marshals the partial to the UI thread. State is checked again inside the callback
        /// because the session may end or be replaced meanwhile. BeginInvoke on a destroyed handle
        /// throws InvalidOperationException, which is ignored.
        /// </summary>
        void PostPartial(string texte)
        {
            if (Finie || zone.IsDisposed || !zone.IsHandleCreated) return;
            try
            {
                zone.BeginInvoke(new Action(() =>
                {
                    if (Finie || provisoiresEnCours != this || zone.IsDisposed) return;
                    string? affiche = null;
                    // An incomplete token shows nothing, so the provisional display is cleared
                    // rather than showing a fragment.
                    if (!SpeechTextRules.IsIncompleteToken(texte))
                    {
                        string t = texte.Trim();
                        affiche = t.Length > 0 ? t : null;
                    }
                    // A supplied callback takes over display entirely; otherwise the text goes
                    // inline into the box.
                    if (rappel != null) rappel(affiche); else ShowProvisional(zone, affiche);
                    Jalon?.Invoke(StringResources.GetText11792());
                }));
            }
            catch (InvalidOperationException) { }
        }
        /// <summary>
        /// Returns the stored result if it covers the last voice plus margin. Otherwise it waits at
        /// most attenteMax for the running task, but only if that task covers it. Timeout, fault or
        /// the task's own cancellation give null; the caller's cancellation propagates.
        /// </summary>
        public async Task<string?> WaitForPartial(int octetsVoix, TimeSpan attenteMax, CancellationToken annulation = default)
        {
            Task<(string Texte, int Octets, bool Figeable)>? attendu;
            lock (verrou)
            {
                if (Derniere is { } derniere && derniere.Octets >= octetsVoix + MargeVoix) return derniere.Texte;
                attendu = Tourne && octetsEnCours >= octetsVoix + MargeVoix ? enCours : null;
            }
            if (attendu == null) return null;
            try
            {
                var termine = await Task.WhenAny(attendu, Task.Delay(attenteMax, annulation));
                annulation.ThrowIfCancellationRequested();
                return termine == attendu && attendu.Status == TaskStatus.RanToCompletion ? attendu.Result.Texte : null;
            }
            catch (OperationCanceledException) when (!annulation.IsCancellationRequested) { return null; }
        }
        public string? GetPartialText(int octetsVoix)
        {
            lock (verrou) return Derniere is { } derniere && derniere.Octets >= octetsVoix + MargeVoix ? derniere.Texte : null;
        }
        public bool HasEnoughAudio(int octetsVoix)
        {
            lock (verrou) return Tourne && octetsEnCours >= octetsVoix + MargeVoix;
        }
    }
    public static bool EnEnregistrement => enregistreur is not null;
    /// <summary>
    /// Skipped while speech playback is running so the cue does not overlap it.
    /// </summary>
    static void PlayClosingCue() { if (!fermetureASonner) return; fermetureASonner = false; if (!SpeechPlayer.EnLecture) ToneCues.PlayFallingCue(AppSettings.LoadSettings()); }
    public static event Action? MicroFerme;
    public static event Action? Finie;
    public static float NiveauMicro { get; private set; }
    /// <summary>
    /// Acts as a toggle: while recording, the call stops and processes; while processing, it does
    /// nothing.
    /// </summary>
    public static async Task StartDictation(TextBoxBase zone, Func<AppSettings> reglages, Action<bool> enregistre, bool parLaTouche = false, TimeSpan? silence = null, TimeSpan? sansVoix = null, bool rapide = false, DateTime? muetJusqua = null, Func<byte[]>? prefixe = null, Action<string?>? provisoire = null, bool sonsGeres = false)
    {
        if (zone.ReadOnly) return;
        AppSettings config = AppSettings.LoadSettings();
        bool sonner = !sonsGeres && !SpeechPlayer.EnLecture;
        // Hands off to an external dictation feature: puts the caret at the end and waits 80 ms
        // after focusing. It then synthesizes a key chord with two keybd_event calls using
        // drapeaux 0 and two using drapeaux 2, in mirrored order.
        if (config.DicteeMoteur == StringResources.GX())
        {
            WindowsOuverteLe = DateTime.Now;
            StatusDisplay.ApplyDictation(zone, config);
            if (sonner) ToneCues.PlayRisingCue(config);
            zone.Focus();
            zone.SelectionStart = zone.TextLength;
            await Task.Delay(80);
            keybd_event(0x5B, 0, 0, 0); keybd_event(0x48, 0, 0, 0);
            keybd_event(0x48, 0, 2, 0); keybd_event(0x5B, 0, 2, 0);
            return;
        }
        if (EnTraitement) return;
        if (EnEnregistrement) { enregistre(false); await FinishDictation(zone); return; }
        StatusDisplay.ApplyDictation(zone, config);
        // The rising cue returns a time until which input is discarded, so the cue itself is not
        // recorded; no cue means no mute window.
        DateTime? muet = !sonner || !SampleWaveIn.Present ? null : ToneCues.PlayRisingCue(config);
        if (muet.HasValue) muetJusqua = muet;
        fermetureASonner = muet.HasValue;
        // Auto-stop on silence is on unless dictation was started by the key in the mode matching
        // ou().
        if (!await OpenMicrophone(config, zone, !parLaTouche || config.DicteeMode != StringResources.ou(), silence, sansVoix, rapide, muetJusqua, prefixe, provisoire))
        {
            fermetureASonner = false;
            return;
        }
        // The ContinueWith only reads the exception so a failed preparation is observed rather
        // than left unobserved.
        if (config.DicteeMoteur == StringResources.mz()) WhisperEngine.StartPreparationAsync(config.DicteePrecision).ContinueWith(t => t.Exception, TaskScheduler.Default);
        if (config.DicteeMoteur == StringResources.mz()) WhisperEngine.PreloadModel(config.DicteePrecision);
        enregistre(true);
    }
    /// <summary>
    /// Index order matches the device numbers accepted by ValidateDevice and DeviceNumber.
    /// </summary>
    public static List<string> GetMicrophoneNames()
    {
        List<string> noms = new();
        for (int i = 0; i < WaveInEvent.DeviceCount; i++) noms.Add(WaveInEvent.GetCapabilities(i).ProductName);
        return noms;
    }
    public static bool EnTraitement { get; private set; }
    /// <summary>
    /// Stops the device, obtains text through ProcessRecording, and filters it. Silent, noise and
    /// incomplete results are rejected before InsertFinal. The finally block always clears
    /// processing state and raises Finie, whichever branch returned.
    /// </summary>
    public static async Task FinishDictation(TextBoxBase zone)
    {
        if (!EnEnregistrement || EnTraitement) return;
        EnTraitement = true;
        Jalon?.Invoke(StringResources.CEf());
        HesitationEcartee = false;
        TraitementAnnule = false;
        bool insere = false;
        var annulation = new CancellationTokenSource();
        annulationTraitement = annulation;
        try
        {
            AppSettings config = AppSettings.LoadSettings();
            // Read before ProcessRecording, which leaves picEnregistrement as the recording's
            // peak.
            bool silencieux = picEnregistrement < 0.004f;
            string texte;
            try
            {
                texte = WhisperEngine.CollapseRepeats(await ProcessRecording(config, annulation.Token));
                Jalon?.Invoke(StringResources.CEG());
            }
            catch (OperationCanceledException) when (annulation.IsCancellationRequested)
            {
                TraitementAnnule = true;
                Jalon?.Invoke(StringResources.CEg());
                return;
            }
            catch (Exception e) when (config.DicteeMoteur == StringResources.mz())
            {
                ErrorReporter.Report(e, false);
                if (!zone.IsDisposed) MessageDialog.Ask(zone.FindForm(), StringResources.CEH(), StringResources.CEe(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            catch (Exception e) when (e is HttpRequestException or InvalidOperationException or JsonException or TaskCanceledException)
            {
                MessageDialog.Ask(zone.FindForm(), StringResources.CEh() + e.Message, StringResources.CEe(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A blank result from a recording that never rose above 0.004 is reported to the user
            // as silence instead of being ignored.
            if (silencieux && texte.Trim() == StringResources.GetString138() && !zone.IsDisposed)
            {
                MessageDialog.Ask(zone.FindForm(), StringResources.CEI(), StringResources.CEe(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DernierEcarte = null;
            // Rejected text is kept in DernierEcarte and logged with the voiced duration.
            if (config.DicteeFiltreBruit && IsNoise(texte, voixEntendue))
            {
                DernierEcarte = texte.Trim();
                ErrorLog.WriteLog(StringResources.CEi(), StringResources.uW() + TextFormatter.Truncate(texte.Trim(), 120) + StringResources.CEJ() + voixEntendue.TotalSeconds.ToString(StringResources.pl()) + StringResources.CEj(), null);
                return;
            }
            // A lone hesitation is discarded and timestamped in HesitationLe rather than inserted.
            if (SpeechTextRules.IsIncompleteToken(texte))
            {
                DernierEcarte = texte.Trim();
                HesitationEcartee = true;
                HesitationLe = DateTime.Now;
                return;
            }
            if (texte.Trim() == StringResources.GetString138() || zone.IsDisposed) return;
            InsertFinal(zone, texte.Trim());
            insere = true;
            Jalon?.Invoke(StringResources.CEK());
        }
        finally
        {
            // InsertFinal already replaced the provisional text, so clearing is needed only when
            // nothing was inserted.
            if (!insere) ClearProvisional();
            provisoiresEnCours = null;
            annulationTraitement = null;
            annulation.Dispose();
            EnTraitement = false;
            Finie?.Invoke();
        }
    }
    public static bool TraitementAnnule { get; private set; }
    /// <summary>
    /// Cancels the token passed through ProcessRecording, which surfaces as
    /// OperationCanceledException in FinishDictation.
    /// </summary>
    public static void CancelProcessing()
    {
        if (!EnTraitement) return;
        try { annulationTraitement?.Cancel(); } catch (ObjectDisposedException) { }
    }
    public static bool HesitationEcartee { get; private set; }
    /// <summary>
    /// Replaces previously shown provisional text in place. If the user edited it or the box
    /// changed, tracking is dropped and nothing new is shown. A null text removes it, and the first
    /// non-null text anchors at the caret.
    /// </summary>
    static void ShowProvisional(TextBoxBase zone, string? texte)
    {
        if (zone.IsDisposed) return;
        if (debutProvisoire >= 0)
        {
            if (zoneProvisoire != zone || !ProvisionalIntact(zone)) { debutProvisoire = -1; return; }
            zone.Select(debutProvisoire, texteProvisoire.Length);
            zone.SelectedText = StringResources.GetString138();
        }
        else
        {
            if (texte == null) return;
            zoneProvisoire = zone;
            debutProvisoire = zone.SelectionStart;
        }
        if (texte == null) { debutProvisoire = -1; texteProvisoire = StringResources.GetString138(); return; }
        // A separator from GetString197 is prefixed when the character before the anchor is not
        // whitespace.
        texteProvisoire = (debutProvisoire > 0 && !char.IsWhiteSpace(zone.Text[debutProvisoire - 1]) ? StringResources.GetString197() : StringResources.GetString138()) + texte;
        zone.Select(debutProvisoire, 0);
        zone.SelectedText = texteProvisoire;
    }
    /// <summary>
    /// Confirms the stored text still sits at its offset, by ordinal comparison, before it is
    /// selected and overwritten.
    /// </summary>
    static bool ProvisionalIntact(TextBoxBase zone) =>
        debutProvisoire + texteProvisoire.Length <= zone.TextLength && string.CompareOrdinal(zone.Text, debutProvisoire, texteProvisoire, 0, texteProvisoire.Length) == 0;
    /// <summary>
    /// Also tells the external callback, if any, to clear its display.
    /// </summary>
    static void ClearProvisional()
    {
        TextBoxBase? zone = zoneProvisoire;
        if (zone != null && !zone.IsDisposed && debutProvisoire >= 0) ShowProvisional(zone, null);
        debutProvisoire = -1;
        texteProvisoire = StringResources.GetString138();
        zoneProvisoire = null;
        rappelProvisoire?.Invoke(null);
    }
    /// <summary>
    /// Final text overwrites the provisional text only if it is intact in the same box; otherwise
    /// it goes at the current selection, with the same separator rule.
    /// </summary>
    static void InsertFinal(TextBoxBase zone, string texte)
    {
        zone.Focus();
        if (debutProvisoire >= 0 && zoneProvisoire == zone && ProvisionalIntact(zone)) zone.Select(debutProvisoire, texteProvisoire.Length);
        debutProvisoire = -1;
        texteProvisoire = StringResources.GetString138();
        zoneProvisoire = null;
        zone.SelectedText = (zone.SelectionStart > 0 && !char.IsWhiteSpace(zone.Text[zone.SelectionStart - 1]) ? StringResources.GetString197() : StringResources.GetString138()) + texte;
    }
    public static bool CanUsePartials(AppSettings config) =>
        !ProvisoiresCoupees && config.DicteeMoteur == StringResources.mz() && WhisperEngine.IsModelInstalled(config.DicteePrecision);
    /// <summary>
    /// Standalone transcription of raw PCM. Requires the model factory to be loaded already and at
    /// least 3200 bytes (0.1 s); listed failures are reported and give null.
    /// </summary>
    public static async Task<string?> TranscribeAudio(byte[] pcm, AppSettings config)
    {
        if (!CanUsePartials(config) || !WhisperEngine.IsFactoryLoaded(config.DicteePrecision) || pcm.Length < 3200) return null;
        try { return await WhisperEngine.TranscribeAsync(WhisperEngine.CreateWav(pcm, pcm.Length), config.DicteePrecision, default, true); }
        catch (Exception e) when (e is InvalidOperationException or IOException or OperationCanceledException or HttpRequestException) { ErrorReporter.Report(e, false); return null; }
    }
    /// <summary>
    /// Read by SelectPauseDuration on the capture thread during recording, so a change applies to
    /// the running recording.
    /// </summary>
    public static void SetConversationDelay(string delai) => delaiEnCours = delai;
    /// <summary>
    /// Resets recording state and creates the device. The local functions below share the noise,
    /// threshold and silence variables through closure. Returns true only if this device is still
    /// the current one after start completes.
    /// </summary>
    static async Task<bool> OpenMicrophone(AppSettings config, TextBoxBase zone, bool auto, TimeSpan? silenceVoulu = null, TimeSpan? sansVoix = null, bool rapide = false, DateTime? muetJusqua = null, Func<byte[]>? prefixe = null, Action<string?>? provisoire = null)
    {
        CoupeSansVoix = false; DernierEcarte = null; HesitationEcartee = false;
        if (!SampleWaveIn.Present) { MessageDialog.Ask(zone.FindForm(), StringResources.CEE(), StringResources.CEe(), MessageBoxButtons.OK, MessageBoxIcon.Information); return false; }
        flux = new MemoryStream();
        var micro = SampleWaveIn.Create(ValidateDevice(config.DicteeMicro), rapide ? 30 : 100);
        enregistreur = micro;
        // IgnoreDisposeStream lets ecrivain be disposed to finish the WAV while flux stays open
        // for ProcessRecording to read.
        ecrivain = new(new IgnoreDisposeStream(flux), micro.WaveFormat);
        // Raw PCM without a WAV header, guarded by verrouBrut; LiveTranscription reads it through
        // TakeRawAudio.
        MemoryStream brut = new();
        object verrouBrut = new();
        LiveTranscription? provisoires = CanUsePartials(config) ? new(zone, config.DicteePrecision, provisoire, TakeRawAudio) : null;
        provisoiresEnCours = provisoires;
        rappelProvisoire = provisoire;
        debutProvisoire = -1; texteProvisoire = StringResources.GetString138(); zoneProvisoire = null;
        delaiEnCours = config.ConversationDelai;
        octetsDerniereVoix = 0;
        picEnregistrement = 0; voixEntendue = TimeSpan.Zero;
        // Setting clamped to 1..50 then scaled, giving 0.01..0.5 of full scale.
        float seuilReglé = Math.Clamp(config.DicteeSeuil, 1, 50) / 100f;
        TimeSpan silenceFixe = silenceVoulu ?? TimeSpan.FromSeconds(Math.Clamp(config.DicteeSilence, 1, 15));
        // bruit starts at MaxValue so the first calibration chunk sets it.
        float bruit = float.MaxValue, seuil = seuilReglé;
        DateTime derniereVoix = DateTime.Now;
        bool aParle = false, arretDemande = false;
        DateTime depuis = DateTime.MinValue;
        object verrouPrefixe = new();
        // With a prefix, chunks arriving before start completes are queued so the prefix audio
        // comes first; the prefix already counts as speech.
        List<byte[]>? enAttentePrefixe = prefixe == null ? null : [];
        if (prefixe != null) aParle = true;
        DateTime debutMesure = DateTime.MinValue;
        bool prefixeLu = false;
        (byte[], int) TakeRawAudio()
        {
            lock (verrouBrut) return (brut.ToArray(), (int)brut.Length);
        }
        // Writes prefix audio to both buffers and sets the voice offset to its length. It adds 30
        // ms for each 960-byte block whose peak exceeds the setting, so 9600 bytes add at most 300
        // ms.
        void AppendAudio(byte[] son)
        {
            if (son.Length == 0 || enregistreur != micro) return;
            lock (verrouBrut) { ecrivain?.Write(son, 0, son.Length); brut.Write(son, 0, son.Length); }
            octetsDerniereVoix = son.Length;
            for (int bloc = 0; bloc + 960 <= son.Length; bloc += 960)
            {
                float pic = 0;
                for (int i = bloc; i + 1 < bloc + 960; i += 2) pic = Math.Max(pic, Math.Abs((int)(short)(son[i] | son[i + 1] << 8)) / 32768f);
                if (pic > seuilReglé) voixEntendue += TimeSpan.FromMilliseconds(30);
            }
        }
        void ProcessChunk(byte[] tampon, int octets)
        {
            (byte[] Tampon, int Octets) t = (tampon, octets);
            var maintenant = DateTime.Now;
            float pic = 0;
            for (int i = 0; i + 1 < t.Octets; i += 2) pic = Math.Max(pic, Math.Abs((int)(short)(t.Tampon[i] | t.Tampon[i + 1] << 8)) / 32768f);
            NiveauMicro = pic;
            // During the cue's mute window the level meter still updates but the audio is
            // discarded.
            if (muetJusqua.HasValue && maintenant < muetJusqua.Value) return;
            // The first unmuted chunk starts both calibration and the no-voice timer.
            if (debutMesure == DateTime.MinValue) debutMesure = depuis = maintenant;
            if (maintenant - debut < TimeSpan.FromMinutes(3)) lock (verrouBrut) { ecrivain?.Write(t.Tampon, 0, t.Octets); brut.Write(t.Tampon, 0, t.Octets); }
            picEnregistrement = Math.Max(picEnregistrement, pic);
            // Chunk duration at 32000 bytes per second: a 3200-byte chunk adds 0.1 s.
            if (pic > seuilReglé) voixEntendue += TimeSpan.FromSeconds(t.Octets / 32000.0);
            // For the first 500 ms without a prefix, only the noise floor is measured. The
            // threshold becomes the larger of the setting and 2.5 times the floor, capped at 0.2:
            // floor 0.02 with setting 0.03 gives 0.05. Speech in this window does not mark voice.
            if (maintenant - debutMesure < TimeSpan.FromMilliseconds(500) && prefixe == null) { bruit = Math.Min(bruit, pic); seuil = Math.Max(seuilReglé, Math.Min(bruit * 2.5f, 0.2f)); return; }
            // In fast mode quiet chunks keep tracking the floor; it drops at once but rises only
            // 2% of the gap per chunk.
            if (rapide && pic <= seuil) { bruit = pic < bruit ? pic : bruit + (pic - bruit) * 0.02f; seuil = Math.Max(seuilReglé, Math.Min(bruit * 2.5f, 0.2f)); }
            int pl = (int)brut.Length;
            if (pic > seuil) { aParle = true; derniereVoix = maintenant; octetsDerniereVoix = pl; }
            var silenceConstate = maintenant - derniereVoix;
            // A pause means at least 150 ms of quiet after speech, which lets a segment run
            // without the fresh-audio minimum.
            if (!arretDemande) provisoires?.TryTranscribeSegment(pl, octetsDerniereVoix, aParle && silenceConstate >= TimeSpan.FromMilliseconds(150));
            var silence = SpeechTextRules.SelectPauseDuration(rapide, silenceFixe, voixEntendue, bruit, seuil, delaiEnCours);
            if (auto && aParle && !arretDemande && silenceConstate > silence && !zone.IsDisposed)
            {
                bool différer = false;
                if (provisoires != null)
                {
                    var trop = silence + SpeechTextRules.SupplementInachevee;
                    if (provisoires.GetPartialText(octetsDerniereVoix) is { } q)
                    {
                        // A blank or hesitation partial for the latest voice cancels the stop.
                        // Speech is reset and the no-voice timer restarted, so recording
                        // continues.
                        if (SpeechTextRules.IsIncompleteToken(q) || q.Trim() == StringResources.GetString138()) { aParle = false; depuis = maintenant; if (q.Trim() != StringResources.GetString138()) HesitationLe = DateTime.Now; Jalon?.Invoke(StringResources.CED()); return; }
                        // In fast mode a trailing linking word delays the stop up to the extra
                        // allowance.
                        différer = rapide && SpeechTextRules.IsLiaisonWord(q) && silenceConstate <= trop;
                    }
                    else différer = rapide && provisoires.HasEnoughAudio(octetsDerniereVoix) && silenceConstate <= trop;
                }
                // Set before posting so later chunks do not post a second stop.
                if (!différer) { arretDemande = true; Jalon?.Invoke(StringResources.CEd()); zone.BeginInvoke(new Action(StopAfterSilence)); }
            }
            // If no speech follows start or a rejected hesitation within sansVoix, the recording
            // is discarded.
            if (auto && !aParle && !arretDemande && sansVoix.HasValue && maintenant - depuis > sansVoix.Value && !zone.IsDisposed) { arretDemande = true; zone.BeginInvoke(new Action(CancelRecording)); }
        }
        // Runs on the capture thread; the lock keeps queuing and the later flush from
        // interleaving.
        void OnChunk(object? sender, WaveInEventArgs e)
        {
            lock (verrouPrefixe)
            {
                if (enAttentePrefixe != null)
                {
                    // If audio arrives before start completes, the prefix is appended then so it
                    // still leads.
                    if (!prefixeLu) { prefixeLu = true; AppendAudio(prefixe!()); }
                    enAttentePrefixe.Add(e.Buffer.AsSpan(0, e.BytesRecorded).ToArray());
                    return;
                }
            }
            ProcessChunk(e.Buffer, e.BytesRecorded);
        }
        async void StopAfterSilence() => await FinishDictation(zone);
        micro.DataAvailable += OnChunk;
        debut = DateTime.Now;
        // Kept in ouverture so ProcessRecording waits for start before stopping the device.
        ouverture = Task.Run(micro.StartRecording);
        try
        {
            await ouverture;
            // Flushes prefix and queued chunks in arrival order, then switches OnChunk to direct
            // processing.
            if (prefixe != null)
                lock (verrouPrefixe)
                {
                    if (!prefixeLu) { prefixeLu = true; AppendAudio(prefixe()); }
                    foreach (var block in enAttentePrefixe!) ProcessChunk(block, block.Length);
                    enAttentePrefixe = null;
                }
        }
        catch (MmException e)
        {
            ErrorReporter.Report(e, false);
            micro.Dispose();
            if (enregistreur == micro)
            {
                enregistreur = null; ecrivain?.Dispose(); ecrivain = null;
                provisoires?.Stop(); provisoiresEnCours = null;
            }
            MessageDialog.Ask(zone.FindForm(), StringResources.CEF(), StringResources.CEe(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        return enregistreur == micro;
    }
    public static string? DernierEcarte { get; private set; }
    public static bool CoupeSansVoix { get; private set; }
    public static bool VoixEnCours => EnEnregistrement && voixEntendue >= TimeSpan.FromMilliseconds(150);
    public static void StopRecording2() => CancelRecording();
    /// <summary>
    /// Discards the recording without transcription and sets CoupeSansVoix. It raises MicroFerme
    /// and Finie the same way a finished recording would.
    /// </summary>
    static void CancelRecording()
    {
        if (!EnEnregistrement || EnTraitement) return;
        try { enregistreur?.StopRecording(); }
        catch (MmException e) { ErrorReporter.Report(e, false); }
        enregistreur?.Dispose(); enregistreur = null;
        ecrivain?.Dispose(); ecrivain = null; flux?.Dispose(); flux = null;
        DernierEcarte = null;
        CoupeSansVoix = true; NiveauMicro = 0;
        provisoiresEnCours?.Stop(); provisoiresEnCours = null; ClearProvisional(); PlayClosingCue();
        MicroFerme?.Invoke();
        Finie?.Invoke();
    }
    /// <summary>
    /// Yes/no answers are never noise. Under 0.2 s of voice with at most three words is noise, as
    /// are texts matching the noise patterns and short texts under 60 characters matching the
    /// phantom pattern.
    /// </summary>
    public static bool IsNoise(string texte, TimeSpan voix)
    {
        string nettoye = texte.Trim();
        if (nettoye == StringResources.GetString138() || FillerWords.IsYesOrNo(nettoye)) return false;
        if (voix < TimeSpan.FromSeconds(0.2) && nettoye.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 3) return true;
        if (BruitDecrit.IsMatch(nettoye) || NomsDeBruits.IsMatch(nettoye)) return true;
        return nettoye.Length < 60 && Fantome.IsMatch(nettoye);
    }
    /// <summary>
    /// Any index outside the current device count becomes -1.
    /// </summary>
    internal static int ValidateDevice(int micro)
    {
        if (micro >= 0 && micro < WaveInEvent.DeviceCount) return micro;
        return -1;
    }
    public static Task EndDictation(TextBoxBase zone)
    {
        if (!EnEnregistrement) return Task.CompletedTask;
        return FinishDictation(zone);
    }
    /// <summary>
    /// Refuses while recording because it reuses the shared capture fields. It captures 3 s at 16
    /// kHz, 16-bit mono and maps the peak to 0..100, so 0.347 gives 35. When settings are given it
    /// transcribes through ProcessRecording, which also stops the device.
    /// </summary>
    public static async Task<(int niveau, string? mot)> MeasureMicrophone(int micro, AppSettings? transcrire)
    {
        if (EnEnregistrement) return (0, null);
        flux = new();
        enregistreur = new WaveInEvent { DeviceNumber = ValidateDevice(micro), WaveFormat = new(16000, 16, 1) };
        ecrivain = new(new IgnoreDisposeStream(flux), enregistreur.WaveFormat);
        enregistreur.DataAvailable += (_, e) => ecrivain?.Write(e.Buffer, 0, e.BytesRecorded);
        debut = DateTime.Now;
        enregistreur.StartRecording();
        float pic = 0;
        void stop(object? sender, WaveInEventArgs args)
        {
            for (int i = 0; i + 1 < args.BytesRecorded; i += 2) { float p = Math.Abs((int)(short)(args.Buffer[i] | args.Buffer[i + 1] << 8)) / 32768f; if (p > pic) pic = p; }
        }
        enregistreur.DataAvailable += stop;
        await Task.Delay(3000);
        int niveau = (int)Math.Round(pic * 100);
        if (transcrire is not null)
        {
            string mot = await ProcessRecording(transcrire);
            return (niveau, mot);
        }
        enregistreur?.StopRecording(); enregistreur?.Dispose(); enregistreur = null;
        ecrivain?.Dispose(); ecrivain = null; flux?.Dispose(); flux = null;
        return (niveau, null);
    }
    /// <summary>
    /// Stops the device, finishes the WAV and returns text. It prefers a live partial covering the
    /// last voice, then a frozen prefix plus a transcription of the remainder, then a full
    /// transcription.
    /// </summary>
    static async Task<string> ProcessRecording(AppSettings config, CancellationToken annulation = default)
    {
        try { await ouverture; } catch (MmException) { }
        try { enregistreur?.StopRecording(); }
        catch (MmException e) { ErrorReporter.Report(e, false); }
        enregistreur?.Dispose(); enregistreur = null;
        NiveauMicro = 0;
        PlayClosingCue();
        MicroFerme?.Invoke();
        Jalon?.Invoke(StringResources.Hk());
        ecrivain?.Dispose(); ecrivain = null;
        byte[] son = flux?.ToArray() ?? Array.Empty<byte>();
        flux?.Dispose(); flux = null;
        LiveTranscription? provisoires = provisoiresEnCours;
        // Under 2000 bytes of WAV is treated as no speech.
        if (son.Length < 2000)
        {
            provisoires?.Stop();
            return StringResources.GetString138();
        }
        // Any engine other than the mv() value goes through WhisperEngine and may reuse live
        // results; the mv() engine posts the WAV over HTTP.
        if (config.DicteeMoteur != StringResources.mv())
        {
            string? relais;
            try
            {
                relais = provisoires != null && octetsDerniereVoix > 0 ? await provisoires.WaitForPartial(octetsDerniereVoix, TimeSpan.FromSeconds(6), annulation) : null;
            }
            catch (OperationCanceledException)
            {
                provisoires?.Stop();
                throw;
            }
            if (relais != null)
            {
                provisoires!.Stop();
                Jalon?.Invoke(StringResources.CEk());
                return relais;
            }
            provisoires?.Stop();
            if (provisoires?.Snapshot() is { Debut: > 0 } figure)
            {
                // Voice ended before the frozen boundary, so the frozen text is already the whole
                // answer.
                if (octetsDerniereVoix <= figure.Debut)
                {
                    Jalon?.Invoke(StringResources.CEL());
                    return figure.Figé;
                }
                int reste = figure.Pcm.Length - figure.Debut;
                Task<string> suite = WhisperEngine.TranscribeAsync(WhisperEngine.CreateWav(figure.Pcm.AsSpan(figure.Debut).ToArray(), reste), config.DicteePrecision, figure.Figé, annulation);
                // Observes the exception in case WaitAsync abandons the task on cancellation.
                suite.ContinueWith(t => t.Exception, TaskScheduler.Default);
                string texte = LiveTranscription.JoinText(figure.Figé, await suite.WaitAsync(annulation));
                Jalon?.Invoke(StringResources.CEl());
                return texte;
            }
            Task<string> complet = WhisperEngine.TranscribeAsync(son, config.DicteePrecision, annulation, FenetreCourte);
            complet.ContinueWith(t => t.Exception, TaskScheduler.Default);
            return await complet.WaitAsync(annulation);
        }
        // Sends the WAV as base64 inside a chat request. The 90 s timeout is linked to the
        // caller's token, and a non-success status throws with the code and up to 200 characters
        // of the body.
        using var requete = new HttpRequestMessage(HttpMethod.Post, StringResources.bdG());
        requete.Headers.Authorization = new AuthenticationHeaderValue(StringResources.BEO(), config.OpenRouterCle);
        requete.Content = JsonContent.Create(new ChatRequest<string, object[]>(config.DicteeModele, new object[]
        {
            new JsonMessage<string, object[]>(StringResources.bdA(), new object[]
            {
                new JsonContent2<string, string>(StringResources.Sv(), StringResources.CEM()),
                new ImageContentPart<string, ImageUrl<string, string>>(StringResources.CEm(), new ImageUrl<string, string>(Convert.ToBase64String(son), StringResources.CEN()))
            })
        }));
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(annulation);
        delai.CancelAfter(TimeSpan.FromSeconds(90));
        using var reponse = await UpdateService.Http.SendAsync(requete, delai.Token);
        string corps = await reponse.Content.ReadAsStringAsync(delai.Token);
        if (!reponse.IsSuccessStatusCode)
            throw new InvalidOperationException(StringResources.Cdy() + (int)reponse.StatusCode + StringResources.GetString235() + TextFormatter.Truncate(corps, 200));
        using var document = JsonDocument.Parse(corps);
        // Reads a nested property from the first element of a top-level array property of the
        // response.
        return document.RootElement.GetProperty(StringResources.bdJ())[0].GetProperty(StringResources.KA()).GetProperty(StringResources.SW()).GetString() ?? StringResources.GetString138();
    }
    public static DateTime WindowsOuverteLe { get; private set; } = DateTime.MinValue;
    public static DateTime HesitationLe { get; private set; } = DateTime.MinValue;
    /// <summary>
    /// A negative value means no provisional text is currently shown.
    /// </summary>
    static int debutProvisoire = -1;
    static string texteProvisoire = StringResources.GetString138();
    static volatile string delaiEnCours = StringResources.gL();
    static Task ouverture = Task.CompletedTask;
    /// <summary>
    /// Passed to full transcriptions in ProcessRecording.
    /// </summary>
    internal static bool FenetreCourte = true;
    /// <summary>
    /// Patterns come from resources and are built once; IsNoise applies them to trimmed text.
    /// </summary>
    static readonly Regex Fantome = new(StringResources.bcM(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex BruitDecrit = new(StringResources.bcm(), RegexOptions.CultureInvariant);
    static readonly Regex NomsDeBruits = new(StringResources.bcN(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
