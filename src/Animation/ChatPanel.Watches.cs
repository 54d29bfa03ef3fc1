/*
 * Drives the chat panel's reflection, speech playback and microphone watchers, and the timed close
 * of the panel. Ending a reflection increments the turn counter tours, so recognized text that
 * arrives later for an older turn is dropped. Streamed reply text feeds one speech session per
 * turn, and only the newly added suffix is queued each time. Two recorders take turns: veilleVoix
 * listens for interruptions while speech plays or a countdown runs, and veilleRepos starts only
 * when the panel has been idle for 400 ms. Several methods reload AppSettings on each call instead
 * of keeping a cached copy.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;

namespace Animation;

internal sealed partial class ChatPanel : Panel
{

    /// <summary>
    /// Outside the Reflexion state this call has no effect, because ResetReflection checks the
    /// state first.
    /// </summary>
    private void ShowStatusLabel() => ResetReflection(Translator.Translate(StringResources.GetString717()));

    /// <summary>
    /// Coupe une réflexion restée bloquée trop longtemps et le signale.
    /// </summary>
    private void HandleReflectionTimeout()
    {
        // Only a reflection that is still running is cut off; in any other state the call does
        // nothing.
        if (etape != ChatState.Reflexion)
        {
            return;
        }
        string elapsed = Translator.Translate(StringResources.GetString718());
        // The reported message carries both the configured BlocageMax and the real number of
        // seconds since reflexionDepuis, formatted the same way.
        ErrorReporter.Report(new TimeoutException(
            StringResources.GetString719()
            + BlocageMax.TotalSeconds.ToString(StringResources.GetString236())
            + StringResources.GetString720()
            + (DateTime.Now - reflexionDepuis).TotalSeconds.ToString(StringResources.GetString236())
            + StringResources.GetString721()), false);
        // ResetReflection forces coupe to true, so it must run before ApplyVoiceSettings, which
        // then sets coupe from the fresh settings.
        ResetReflection(elapsed);
        AppSettings verdict = AppSettings.LoadSettings();
        ApplyVoiceSettings(verdict);
        StartReading(elapsed, verdict);
    }

    private void ApplyVoiceSettings(AppSettings verdict)
    {
        // coupe and veilleSeule are kept opposite. In standby mode coupe is false, which lets
        // ShouldWatchRest start the rest watcher; otherwise coupe blocks it.
        veilleSeule = VoiceAssistant.NeedsMicStandby(verdict);
        coupe = !veilleSeule;
    }

    private void ResetReflection(string elapsed)
    {
        if (etape != ChatState.Reflexion)
        {
            return;
        }
        // Calling Cancel on a disposed token source throws, so that case is ignored and the reset
        // carries on.
        try { arretReflexion?.Cancel(); } catch (ObjectDisposedException) { }
        // Bumping the turn makes HandleRecognizedText reject text tagged with the old turn number.
        tours++;
        StopVoiceWatch();
        SpeechPlayer.StopSpeech();
        // Clearing the session makes the next turn's first recognized text open a new speech
        // session.
        lectureTour = null;
        resteCoupe = null;
        routeFinieLe = null;
        fil.SetCurrentLine(null);
        fil.Reflechit = false;
        etape = ChatState.Pret;
        coupe = true;
        fermerApres = false;
        AddMessage(StringResources.GetString666(), elapsed, null);
        Dictation.Jalon?.Invoke(StringResources.GetString722());
        saisie.Focus();
    }

    /// <summary>
    /// Inside Reflexion, paused reading comes first, then search, then an instruction in progress.
    /// For example, reading paused while recherche is true shows the same text as the Reponse
    /// state.
    /// </summary>
    private string GetStatusText()
    {
        bool enLecture = IsReadingPaused();
        return etape switch
        {
            ChatState.Ecoute => Dictation.EnTraitement
                ? (WhisperEngine.Avancement is not null ? Translator.Translate(StringResources.GetString723())
                    : Translator.Translate(StringResources.GetString724()))
                : Dictation.EnEnregistrement ? Translator.Translate(StringResources.GetString725())
                    : Translator.Translate(StringResources.GetString730()),
            ChatState.Reponse => Translator.Translate(StringResources.GetString726()),
            ChatState.Reflexion => enLecture ? Translator.Translate(StringResources.GetString726())
                : recherche ? Translator.Translate(StringResources.GetString727())
                : consigneEnRoute ? Translator.Translate(StringResources.GetString728()) : Translator.Translate(StringResources.GetString729()),
            _ => Translator.Translate(StringResources.GetString730()),
        };
    }

    private void StopProcessing()
    {
        if (!Dictation.EnTraitement)
        {
            return;
        }
        // coupe is set before cancelling so the rest watcher does not start again right away.
        coupe = true;
        Dictation.CancelProcessing();
    }

    private void UpdateCloseAfter(AppSettings verdict, string elapsed)
    {
        // The panel closes after the reply only if the setting is on, mic standby is not needed,
        // nothing is pending and the reply is not a pause request.
        fermerApres = verdict.ConversationFermerFin && !VoiceAssistant.NeedsMicStandby(verdict)
            && EnAttente == null && !VoiceAssistant.IsPauseRequest(elapsed);
    }

    private void CheckClosing()
    {
        // The flag is cleared first. With standby needed the voice settings are reapplied;
        // otherwise a close countdown may start.
        fermerApres = false;
        AppSettings verdict = AppSettings.LoadSettings();
        if (VoiceAssistant.NeedsMicStandby(verdict))
        {
            ApplyVoiceSettings(verdict);
        }
        else
        {
            if (!Visible || mouvement != null || IsDisposed || !verdict.ConversationFermerFin || EnAttente != null)
            {
                return;
            }
            // RefreshClosingOverlay measures elapsed time from this start to decide when to close.
            fermetureLe = DateTime.Now;
            minuterieFermeture.Start();
            StartInterruptWatch();
            bottomPanel.Invalidate();
        }
    }

    private void CancelClosing(bool nePasEcouter = false)
    {
        fermerApres = false;
        if (fermetureLe is null)
        {
            return;
        }
        fermetureLe = null;
        minuterieFermeture.Stop();
        // The watcher stays on when nePasEcouter is true, or while speech plays, because it still
        // handles interruptions of playback.
        if (!nePasEcouter && !SpeechPlayer.EnLecture)
        {
            StopVoiceWatch();
        }
        bottomPanel.Invalidate();
    }

    private void RefreshClosingOverlay()
    {
        // Stops the timer when no countdown is set, or the panel is hidden or disposed.
        if (fermetureLe is not DateTime commencee || IsDisposed || !Visible)
        {
            minuterieFermeture.Stop();
            return;
        }
        // Only the top strip, Scale(8) high, is repainted on each tick; that is where
        // DrawClosingBar draws.
        bottomPanel.Invalidate(new Rectangle(0, 0, bottomPanel.Width, Scale(8)));
        // Until FermetureAnnonce has passed, a tick only repaints.
        if (DateTime.Now - commencee < FermetureAnnonce)
        {
            return;
        }
        fermetureLe = null;
        minuterieFermeture.Stop();
        AppSettings verdict = AppSettings.LoadSettings();
        bool relanceVeille = VoiceAssistant.NeedsMicStandby(verdict);
        // Standby is restarted only when the panel is idle in Pret and not recording.
        if (relanceVeille && etape == ChatState.Pret && !Dictation.EnEnregistrement)
        {
            ApplyVoiceSettings(verdict);
        }
        // Any of these conditions cancels the close. A standby restart also keeps the panel open.
        if (etape != ChatState.Pret || EnAttente != null || mouvement != null || Dictation.EnEnregistrement
            || !verdict.ConversationFermerFin || relanceVeille)
        {
            // The watcher is kept while speech plays or while listening, since it is still in use
            // then.
            if (!SpeechPlayer.EnLecture && etape != ChatState.Ecoute)
            {
                StopVoiceWatch();
            }
            bottomPanel.Invalidate();
            return;
        }
        ClosePanel();
    }

    /// <summary>
    /// Un fin trait d'état qui se réduit pendant l'annonce de fermeture.
    /// </summary>
    private void DrawClosingBar(Graphics g)
    {
        if (fermetureLe is not DateTime annonce)
        {
            return;
        }
        try
        {
            double ecoule = (DateTime.Now - annonce).TotalMilliseconds;
            // The width shrinks linearly, and Math.Max(1, …) avoids dividing by zero when
            // FermetureAnnonce is zero. Example: a width of 400, a total of 3000 ms and 750 ms
            // elapsed give 400 × 0.75 = 300 px, drawn from x = 50.
            float largeur = (float)(bottomPanel.ClientSize.Width * (1 - Math.Clamp(ecoule / Math.Max(1, FermetureAnnonce.TotalMilliseconds), 0, 1)));
            // Below 2 px the countdown is nearly over and nothing is drawn.
            if (largeur < 2)
            {
                return;
            }
            using SolidBrush pinceau = new SolidBrush(Color.FromArgb(170, Palette2.Bleu));
            // Drawing errors of the listed kinds are swallowed, so a failed paint only skips the
            // bar.
            g.FillRectangle(pinceau, (bottomPanel.ClientSize.Width - largeur) / 2, Scale(3), largeur, Math.Max(2, Scale(2)));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OutOfMemoryException)
        {
        }
    }

    private void HandleRecognizedText(string brut, int tour)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        if (InvokeRequired)
        {
            // Re-enters on the UI thread. An InvalidOperationException from a handle that is
            // already gone is ignored.
            try { BeginInvoke(new Action(() => HandleRecognizedText(brut, tour))); }
            catch (InvalidOperationException) { }
            return;
        }
        // The instruction flag is set before the display checks, so the status text reflects it
        // even when nothing is spoken.
        if (tour == tours && etape == ChatState.Reflexion && !consigneEnRoute && SentenceParser.StartsWithInstruction(brut))
        {
            consigneEnRoute = true;
        }
        // Stale turns, muted voice, a hidden panel or a closing animation all stop speech here.
        if (!Visible || tour != tours || voixCoupee || etape != ChatState.Reflexion || mouvement?.Fermeture == true)
        {
            return;
        }
        (string detail, bool echec) = SentenceParser.ReadQuotedText(brut);
        string entendu = SentenceParser.ExtractFirstSentence(detail, echec);
        if (entendu == StringResources.GetString138())
        {
            return;
        }
        // The first speakable text of a turn opens the session, records when reading was requested
        // and starts the interrupt watcher.
        if (lectureTour == null)
        {
            lectureTour = SpeechPlayer.StartSession(AppSettings.LoadSettings());
            lectureVue = false;
            lectureDemandee = DateTime.Now;
            StartInterruptWatch();
        }
        if (lectureTour.Terminee)
        {
            return;
        }
        string simplifie = SpeechPlayer.CleanText(entendu);
        // Text arrives in cumulative form. Only text that is strictly longer and extends what was
        // already given is accepted. Example: with Donne "Hello" and new text "Hello there", only
        // " there" is queued; rewritten text is dropped.
        if (simplifie.Length <= lectureTour.Donne.Length
            || !simplifie.StartsWith(lectureTour.Donne, StringComparison.Ordinal))
        {
            return;
        }
        (AiProvider moi, string etiquette) = VoiceAssistant.PrepareReplyForProject(AppSettings.LoadSettings(), contexte().Item1);
        // The transcript shows the normalized text as heard, while speech receives the cleaned
        // version.
        fil.SetCurrentLine(new TranscriptView.Ligne(StringResources.GetString663(), VoiceAssistant.NormalizeQuotes(entendu), etiquette,
            ColorOf(new ChatMessage { Ia = moi.ToString(), Nom = etiquette })));
        fil.Update();
        lectureTour.Enqueue(simplifie[lectureTour.Donne.Length..]);
    }

    /// <summary>The level of the voice being played, so the microphone can tell it from the user's.</summary>
    private static float ReadOutputLevel() => SpeechPlayer.NiveauSortie;

    private void StartInterruptWatch()
    {
        AppSettings verdict = AppSettings.LoadSettings();
        // At most one interrupt watcher exists at a time. It is skipped when interruption is off
        // or when the dictation engine matches GetString670.
        if (veilleVoix != null || !verdict.ConversationInterruption || verdict.DicteeMoteur == StringResources.GetString670())
        {
            return;
        }
        SpeechRecorder? nouvelle = SpeechRecorder.Create(verdict, ReadOutputLevel);
        if (nouvelle == null)
        {
            return;
        }
        // Parole may fire off the UI thread, so the handling is marshalled through BeginInvoke
        // with the recorder that fired.
        nouvelle.Parole += () => BeginInvoke(new Action(() => ProcessVoiceAsync(nouvelle)));
        veilleVoix = nouvelle;
    }

    private void StopVoiceWatch()
    {
        // Nulling after Dispose lets StartInterruptWatch create a new recorder later.
        veilleVoix?.Dispose();
        veilleVoix = null;
    }

    private bool ShouldWatchRest(AppSettings verdict)
    {
        if (!verdict.ConversationVeille || verdict.DicteeMoteur == StringResources.GetString670() || !Visible || IsDisposed
            || mouvement != null || enMouvement)
        {
            return false;
        }
        // && binds tighter than ||. This reads as (Pret and not playing) or a waiting reflection.
        if (!(etape == ChatState.Pret && !SpeechPlayer.EnLecture || IsReflectionWaiting()) || fermetureLe != null
            || coupe || EnAttente != null || fermerApres || reponsePrete != null
            || Dictation.EnEnregistrement || Dictation.EnTraitement || verifieEuh)
        {
            return false;
        }
        // The rest watcher never runs while an interrupt watcher exists.
        return veilleVoix == null;
    }

    private bool IsReflectionWaiting() => etape == ChatState.Reflexion && !IsReadingPaused() && !voixCoupee
        && !attendAvant;

    private void UpdateRestWatch(AppSettings verdict)
    {
        // While the rest watcher is the one held in mainPassee, or verifieRepos is set, nothing is
        // changed.
        if (mainPassee != null && ReferenceEquals(mainPassee, veilleRepos) || verifieRepos)
        {
            return;
        }
        // Settings are compared after clamping to 1–50, so an out-of-range setting such as 80
        // compares as 50 and does not call SetThreshold on every update.
        if (veilleRepos != null
            && veilleRepos.SeuilRegle != Math.Clamp(verdict.ConversationVeilleSeuil, 1, 50))
        {
            veilleRepos.SetThreshold(verdict.ConversationVeilleSeuil);
        }
        if (veilleVoix != null && veilleVoix.SeuilRegle != Math.Clamp(SpeechRecorder.ComputeThreshold(verdict), 1, 50))
        {
            veilleVoix.SetThreshold(SpeechRecorder.ComputeThreshold(verdict));
        }
        if (!ShouldWatchRest(verdict))
        {
            // Losing eligibility restarts the 400 ms idle wait from zero.
            reposDepuis = null;
            StopRestWatch();
            return;
        }
        if (reposDepuis is null)
        {
            reposDepuis = DateTime.Now;
        }
        // The idle state must last 400 ms. With eligibility at t = 0, calls at 150 and 300 ms
        // return, and a call at 450 ms creates the watcher.
        if (veilleRepos != null || reposDepuis is DateTime debut && DateTime.Now - debut < TimeSpan.FromMilliseconds(400))
        {
            return;
        }
        SpeechRecorder? nouvelle = SpeechRecorder.CreateForConversation(verdict, ReadOutputLevel);
        if (nouvelle == null)
        {
            return;
        }
        // The recorder is captured so the handler knows which watcher heard speech.
        nouvelle.Parole += () => BeginInvoke(new Action(() => RunRestWatchAsync(nouvelle)));
        veilleRepos = nouvelle;
        StatusDisplay.ApplyDictation(saisie, verdict);
        Dictation.Jalon?.Invoke(StringResources.GetString731());
    }

    private void StopRestWatch()
    {
        reposDepuis = null;
        if (veilleRepos == null)
        {
            return;
        }
        veilleRepos.Dispose();
        veilleRepos = null;
    }

    /// <summary>
    /// A short utterance counts as a command unless its text is a yes or a no; null text counts as
    /// a command.
    /// </summary>
    private static bool IsShortCommand(SpeechRecorder veilleur, string? entendu) =>
        veilleur.Courte && (entendu == null || !FillerWords.IsYesOrNo(entendu));

    private void SubmitInput()
    {
        if (etape == ChatState.Reflexion || Dictation.EnEnregistrement || Dictation.EnTraitement)
        {
            return;
        }
        // Empty text with attachments still submits, using a translated default prompt.
        if (saisie.Text.Trim() == StringResources.GetString138() && saisie.Pieces.Chemins.Count == 0)
        {
            return;
        }
        HideCard();
        if (etape == ChatState.Reponse)
        {
            // Speech from the previous reply is stopped before the new request is sent.
            SpeechPlayer.StopSpeech();
        }
        string brut = saisie.Text.Trim();
        SubmitTextAsync(brut.Length > 0 ? brut : Translator.Translate(StringResources.GetString732()));
    }

    private bool IsReadingSilent()
    {
        SpeechPlayer.SpeechSession? lecture = lectureTour;
        // The session counts as silent when it is active but has not advanced for longer than
        // SilenceMax.
        return lecture is not null && lecture.Active
            && DateTime.Now - lecture.Avancee > SilenceMax;
    }

    private bool IsReadingPaused()
    {
        if (!SpeechPlayer.EnLecture)
        {
            return false;
        }
        SpeechPlayer.SpeechSession? lecture = lectureTour;
        // This is true while speech plays unless the session is waiting for more text; it is also
        // true when playing with no session.
        return lecture is not { AttendLaSuite: true };
    }

    private bool IsActiveSession() => etape == ChatState.Reflexion || IsSearchRunning();

    /// <summary>
    /// La veille vocale n'est arrêtée qu'après deux constats d'absence de
    /// lecture espacés d'au moins 400 ms.
    /// </summary>
    private void CheckVoiceTimeout()
    {
        // Any other state resets the pending check.
        if (etape != ChatState.Reflexion || verifieEuh)
        {
            voixTueeLe = 0;
            return;
        }
        if (IsReadingPaused())
        {
            voixTueeLe = 0;
            // While speech is playing, a missing interrupt watcher is restarted for an active
            // session.
            if (veilleVoix is null && !voixCoupee && lectureTour is { Active: true })
            {
                StartInterruptWatch();
            }
            return;
        }
        if (veilleVoix is null)
        {
            return;
        }
        if (voixTueeLe == 0)
        {
            // TickCount64 is monotonic, so changes to the wall clock cannot distort the 400 ms
            // gap.
            voixTueeLe = Environment.TickCount64;
            return;
        }
        // Example: a first check at 10000 ms, then a call at 10250 waits and a call at 10450 stops
        // the watcher.
        if (Environment.TickCount64 - voixTueeLe < 400)
        {
            return;
        }
        voixTueeLe = 0;
        StopVoiceWatch();
        Dictation.Jalon?.Invoke(StringResources.GetString733());
    }
}
