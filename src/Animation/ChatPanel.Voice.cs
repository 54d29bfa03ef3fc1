/*
 * Runs the panel's spoken interaction. PrepareAsync moves the conversation on from whatever
 * ChatState it is in. Two SpeechRecorder watchers, veilleVoix and veilleRepos, feed async handlers
 * that can transcribe the captured audio to drop filler words and short commands before they cut
 * playback. ProcessVoiceAsync runs one dictation into saisie and can seed it with a watcher's
 * audio. These flows share etape, coupe, voixCoupee, fermerApres and the verifieEuh/verifieRepos
 * flags. Because the handlers are async void and await transcription, each checks again after the
 * await that its watcher is still current and that no dictation has started.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Domain;
using App.Drawing;
using AiSelection;
using System.Runtime.CompilerServices;
using IdeaBoard2;
using Resources;

namespace Animation
{
    internal sealed partial class ChatPanel : Panel
    {
        /// <summary>
        /// Each stage has its own step: Pret starts listening, Reflexion cuts a paused reading or
        /// shows the status label, Reponse silences speech and returns to Pret, and Ecoute ends the
        /// recording or stops processing.
        /// </summary>
        private async Task PrepareAsync()
        {
            HideCard();
            switch (etape)
            {
                case ChatState.Pret:
                    // Passes false, the same value ProcessVoiceAsync itself passes when it gets no
                    // watcher.
                    CancelClosing(false);
                    coupe = false;
                    // Not awaited. A null watcher means the dictation starts fresh, with no
                    // recorded audio carried over.
                    ProcessVoiceAsync(null);
                    break;
                case ChatState.Reflexion:
                    // Only a paused reading is cut here. Otherwise the status label is shown and
                    // nothing is stopped.
                    if (IsReadingPaused())
                    {
                        StopVoiceWatch();
                        SpeechPlayer.StopSpeech();
                        voixCoupee = true;
                        coupe = true;
                    }
                    else
                    {
                        ShowStatusLabel();
                    }
                    break;
                case ChatState.Reponse:
                    StopVoiceWatch();
                    SpeechPlayer.StopSpeech();
                    etape = ChatState.Pret;
                    // The close check runs only when a close was requested for after the answer,
                    // and etape is already Pret by then.
                    if (fermerApres)
                    {
                        CheckClosing();
                    }
                    coupe = true;
                    veilleSeule = false;
                    break;
                case ChatState.Ecoute:
                    // If Ecoute is set but the dictation neither records nor processes, nothing
                    // happens.
                    if (Dictation.EnEnregistrement)
                    {
                        coupe = true;
                        await Dictation.FinishDictation(saisie);
                    }
                    else if (Dictation.EnTraitement)
                    {
                        StopProcessing();
                    }
                    break;
            }
        }

        /// <summary>
        /// Has two paths. If the panel is idle and ready with a close pending (fermetureLe set),
        /// detected speech starts a new dictation. Otherwise, while speech is playing, it is
        /// treated as a possible interruption.
        /// </summary>
        private async void RunVoiceWatchAsync(SpeechRecorder veilleur)
        {
            AppSettings reglages = AppSettings.LoadSettings();
            if (veilleur == veilleVoix && fermetureLe.HasValue && etape == ChatState.Pret && !Dictation.EnEnregistrement && !Dictation.EnTraitement && Visible)
            {
                if (veilleur.Courte)
                {
                    // Without partial transcription entendu stays null, and IsShortCommand then
                    // decides on the watcher alone.
                    string entendu = Dictation.CanUsePartials(reglages)
                        ? await Dictation.TranscribeAudio(veilleur.GetRecordedAudio(), reglages)
                        : null;
                    Dictation.Jalon?.Invoke(StringResources.VoiceWatchShortResultPrefix() + entendu + StringResources.LogSuffix());
                    // The state may have changed during the await, so every condition is checked
                    // again, plus disposal.
                    if (veilleur != veilleVoix || IsDisposed || !fermetureLe.HasValue || etape != ChatState.Pret || Dictation.EnEnregistrement || Dictation.EnTraitement || !Visible)
                    {
                        return;
                    }
                    if (IsShortCommand(veilleur, entendu))
                    {
                        veilleur.ResetTrigger();
                        return;
                    }
                }
                // Passes true because a watcher triggered the dictation, and that watcher's audio
                // seeds it.
                CancelClosing(true);
                coupe = false;
                ProcessVoiceAsync(veilleur);
                return;
            }

            // verifieEuh is set while a transcription is running, so a second trigger cannot start
            // an overlapping check.
            if (veilleur != veilleVoix || IsDisposed || !Visible || Dictation.EnEnregistrement || Dictation.EnTraitement || !SpeechPlayer.EnLecture || verifieEuh)
            {
                return;
            }
            // While the answer is still being prepared, triggers are ignored unless the reading is
            // paused.
            if (etape == ChatState.Reflexion && !IsReadingPaused())
            {
                veilleur.ResetTrigger();
                return;
            }
            if (veilleur.Courte)
            {
                Dictation.Jalon?.Invoke(StringResources.VoiceWatchShortCheck());
            }
            // A short trigger that cannot be transcribed cannot be checked, so it is dropped.
            if (veilleur.Courte && !Dictation.CanUsePartials(reglages))
            {
                veilleur.ResetTrigger();
                return;
            }
            if (Dictation.CanUsePartials(reglages))
            {
                verifieEuh = true;
                // Only long triggers duck the playback during the check.
                if (!veilleur.Courte)
                {
                    SpeechPlayer.SetDucking(true);
                }
                Stopwatch chrono = Stopwatch.StartNew();
                Dictation.Jalon?.Invoke(StringResources.VoiceWatchCheckStart());
                string entendu;
                // verifieEuh is cleared in finally, so a failing transcription does not block
                // later checks.
                try
                {
                    entendu = await Dictation.TranscribeAudio(veilleur.GetRecordedAudio(), reglages);
                }
                finally
                {
                    verifieEuh = false;
                }
                // Stores how long the check took.
                derniereVerification = chrono.Elapsed;
                Dictation.Jalon?.Invoke(StringResources.VoiceWatchResultPrefix() + entendu + StringResources.LogSuffix());
                // A stale result only undoes the ducking.
                if (veilleur != veilleVoix || IsDisposed || !Visible || Dictation.EnEnregistrement || Dictation.EnTraitement)
                {
                    SpeechPlayer.SetDucking(false);
                    return;
                }
                // && binds tighter than ||, so this reads as "entendu is non-null and (its trimmed
                // text equals the resource string or is an incomplete token), or it is a short
                // command". A match restores the volume and ignores the trigger.
                if (entendu != null && (entendu.Trim() == StringResources.GetString138() || SpeechTextRules.IsIncompleteToken(entendu)) || IsShortCommand(veilleur, entendu))
                {
                    SpeechPlayer.SetDucking(false);
                    veilleur.ResetTrigger();
                    if (entendu != null && SpeechTextRules.IsIncompleteToken(entendu))
                    {
                        // An incomplete token also posts a translated notice, with avisLe
                        // recording when it was posted.
                        avis = Translator.Translate(StringResources.IncompleteSpeechNotice());
                        avisLe = DateTime.Now;
                    }
                    return;
                }
            }
            // The chunks already spoken are saved in resteCoupe before StopSpeech is called.
            resteCoupe = SpeechPlayer.GetSpokenChunks();
            voixCoupee = true;
            SpeechPlayer.StopSpeech();
            // Reponse drops back to Pret, while Reflexion keeps its stage. ProcessVoiceAsync then
            // sets Ecoute either way.
            if (etape == ChatState.Reponse)
            {
                etape = ChatState.Pret;
            }
            coupe = false;
            // A real interruption cancels any close requested for after the answer.
            fermerApres = false;
            ProcessVoiceAsync(veilleur);
        }

        /// <summary>
        /// Awaits one full dictation. parDessus is the watcher that triggered it, if any, and its
        /// recorded audio is handed to StartDictation.
        /// </summary>
        private async void ProcessVoiceAsync(SpeechRecorder parDessus)
        {
            if (IsDisposed || !Visible || Dictation.EnEnregistrement || Dictation.EnTraitement)
            {
                return;
            }
            veilleSeule = false;
            // The rest watcher is parked in mainPassee instead of being stopped, so it stays alive
            // until the dictation ends. Any other start stops the rest watch.
            if (parDessus != null && parDessus == veilleRepos)
            {
                mainPassee = parDessus;
            }
            else
            {
                StopRestWatch();
            }
            CancelClosing(parDessus != null);
            // In instant mode the input is cleared and provisional text goes through
            // SetProvisionalText.
            if (instantanee.Checked)
            {
                saisie.Clear();
            }
            etape = ChatState.Ecoute;
            ecouteVue = false;
            AppSettings reglages = AppSettings.LoadSettings();
            // A rising cue plays only for a manual start with a non-default engine, and the value
            // it returns is passed to StartDictation.
            DateTime? signalFin = parDessus != null || reglages.DicteeMoteur == StringResources.DefaultDictationEngine()
                ? null
                : ToneCues.PlayRisingCue(reglages);
            fil.Provisoire = null;
            // A value of zero or less means no no-voice timeout. For example, 8 gives 8 seconds.
            TimeSpan? sansVoix = reglages.ConversationSansVoix <= 0
                ? null
                : TimeSpan.FromSeconds(reglages.ConversationSansVoix);
            await Dictation.StartDictation(
                saisie,
                AppSettings.LoadSettings,
                _ => { },
                false,
                TimeSpan.FromSeconds(reglages.ConversationSilence),
                sansVoix,
                reglages.ConversationCoupeRapide,
                signalFin,
                parDessus == null ? null : new Func<byte[]>(parDessus.GetRecordedAudio),
                instantanee.Checked ? new Action<string>(SetProvisionalText) : null,
                parDessus != null || reglages.DicteeMoteur != StringResources.DefaultDictationEngine());
            // After the dictation, the voice watcher that started it is stopped.
            if (parDessus != null && parDessus == veilleVoix)
            {
                StopVoiceWatch();
            }
            // The parked rest watcher is released and stopped only if it is still the current one.
            if (parDessus != null && parDessus == mainPassee)
            {
                mainPassee = null;
                if (parDessus == veilleRepos)
                {
                    StopRestWatch();
                }
            }
            // etape stays Ecoute while a recording is still running.
            if (!Dictation.EnEnregistrement)
            {
                etape = ChatState.Pret;
            }
        }

        /// <summary>
        /// Handles the rest watcher only while ShouldWatchRest holds. It uses the same filler and
        /// short-command filter as the voice watch, with verifieRepos as its in-progress flag.
        /// </summary>
        private async void RunRestWatchAsync(SpeechRecorder veilleur)
        {
            AppSettings reglages = AppSettings.LoadSettings();
            if (veilleur != veilleRepos || IsDisposed || !ShouldWatchRest(reglages))
            {
                return;
            }
            Dictation.Jalon?.Invoke(StringResources.RestWatchTriggered());
            if (veilleur.Courte)
            {
                Dictation.Jalon?.Invoke(StringResources.RestWatchShortCheck());
            }
            if (veilleur.Courte && !Dictation.CanUsePartials(reglages))
            {
                veilleur.ResetTrigger();
                return;
            }
            if (Dictation.CanUsePartials(reglages))
            {
                verifieRepos = true;
                string entendu;
                try
                {
                    entendu = await Dictation.TranscribeAudio(veilleur.GetRecordedAudio(), reglages);
                }
                finally
                {
                    verifieRepos = false;
                }
                Dictation.Jalon?.Invoke(StringResources.RestWatchResultPrefix() + entendu + StringResources.LogSuffix());
                if (veilleur != veilleRepos || IsDisposed)
                {
                    return;
                }
                if (entendu != null && (entendu.Trim() == StringResources.GetString138() || SpeechTextRules.IsIncompleteToken(entendu)) || IsShortCommand(veilleur, entendu))
                {
                    veilleur.ResetTrigger();
                    if (entendu != null && SpeechTextRules.IsIncompleteToken(entendu))
                    {
                        avis = Translator.Translate(StringResources.IncompleteSpeechNotice());
                        avisLe = DateTime.Now;
                    }
                    return;
                }
                // Settings are loaded again because they may have changed during transcription.
                if (!ShouldWatchRest(AppSettings.LoadSettings()))
                {
                    return;
                }
            }
            // If the answer is still being prepared, the voice is marked as cut and any playback
            // stops before dictation begins.
            if (etape == ChatState.Reflexion)
            {
                voixCoupee = true;
                if (SpeechPlayer.EnLecture)
                {
                    SpeechPlayer.StopSpeech();
                }
                Dictation.Jalon?.Invoke(StringResources.RestWatchInterrupt());
            }
            ProcessVoiceAsync(veilleur);
        }
    }
}
