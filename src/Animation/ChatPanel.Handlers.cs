/*
 * Event handlers for a chat panel that route control, mouse, keyboard and timer events into the
 * panel's own methods, along with the small value types and easing helpers used to animate its
 * bubble. Callbacks for file changes and dictation are marshalled onto the UI thread with
 * BeginInvoke, after checks that the handle exists and the panel is not disposed. OnFormDisposed
 * unsubscribes those callbacks and releases the timers, fonts and bitmaps the panel owns.
 * ComputeLevel turns microphone, standby or playback activity into a single level, scaled by the
 * orb's current state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Drawing;
using Dashboard;
using Domain;
using IdeaBoard2;
using Resources;

namespace Animation;

internal sealed partial class ChatPanel : Panel
{

    private void OnPromptChanged(object sender, EventArgs e)
    {
        // Runs on every text change, so the summary always holds the latest prompt text.
        resumeConsigne.Consigne = proposition.Text;
    }

    private void OnPendingRetry(object sender, EventArgs e)
    {
        // A retry arriving less than two seconds after revenueLe is dropped: 1.5 s after it
        // returns, while 2.5 s after it resends EnAttente.
        if (DateTime.Now - revenueLe < TimeSpan.FromSeconds(2))
        {
            return;
        }
        SendQuestion(EnAttente, null);
    }

    private void OnFormRefresh(object sender, EventArgs e)
    {
        SubmitPrompt();
    }

    private void OnRightMouseUp(object sender, MouseEventArgs e)
    {
        // Only a left-button release holds the instruction; releases of other buttons are ignored.
        if (e.Button == MouseButtons.Left)
        {
            HoldInstruction();
        }
    }

    private void OnMouseDownHide(object sender, MouseEventArgs e)
    {
        HoldInstruction();
    }

    private void OnDismissRequested(object sender, EventArgs e)
    {
        HoldInstruction();
    }

    private void OnDisplayUpdate(object sender, EventArgs e)
    {
        StepFrameGlide();
    }

    /// <summary>
    /// The handler returns to the event source at the first await, and PrepareAsync completes
    /// afterwards.
    /// </summary>
    private async void OnStartShutdownAsync(object sender, EventArgs e)
    {
        await PrepareAsync();
    }

    private void OnSubmitPrompt(object sender, EventArgs e)
    {
        SubmitInput();
    }

    private void OnOpenDialog(object sender, EventArgs e)
    {
        // A new form is opened on each call, owned by the containing form; the settings delegate
        // is evaluated when the form invokes it, not here.
        new GeneratorForm(() => AppSettings.LoadSettings(), saisie).Show(FindForm());
    }

    private void OnInputChanged(object sender, EventArgs e)
    {
        // When the trimmed input equals this resource string, the instruction stays expanded and
        // any closing continues.
        if (saisie.Text.Trim() == StringResources.GetString138())
        {
            return;
        }
        CollapseInstruction();
        CancelClosing(false);
    }

    private void OnResetRequested(object sender, EventArgs e)
    {
        FitInputHeight();
    }

    private void OnResetTick(object sender, EventArgs e)
    {
        FitInputHeight();
    }

    private void OnResetClick(object sender, EventArgs e)
    {
        FitInputHeight();
    }

    private void OnPromptKeyDown(object sender, KeyEventArgs e)
    {
        // Enter without Shift submits, and SuppressKeyPress keeps the newline out of the box;
        // Shift+Enter falls through so the control inserts a line break.
        if (e.KeyCode == Keys.Return && !e.Shift)
        {
            e.SuppressKeyPress = true;
            SubmitInput();
        }
    }

    private void OnStageTick(object sender, EventArgs e)
    {
        // The branches are tested in order and only the first match runs; the final else restores
        // erased content whenever no state condition holds.
        if (etape == ChatState.Reflexion && !IsReadingPaused())
        {
            ShowStatusLabel();
        }
        else if (etape == ChatState.Ecoute && Dictation.EnTraitement)
        {
            StopProcessing();
        }
        else if (IsWaitingForUser() && etat.Text.StartsWith(Translator.Translate(StringResources.GetString760()) + StringResources.GetString778(), StringComparison.Ordinal))
        {
            CancelAndReport();
        }
        else
        {
            RestoreErased();
        }
    }

    private void OnInstantModeChanged(object sender, EventArgs e)
    {
        coupe = false;
        // Persists the checkbox as one of two resource strings under a single key, and clears
        // coupe each time the mode is toggled.
        AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.GetString779()] = instantanee.Checked ? StringResources.GetString217() : StringResources.GetString216() });
        if (instantanee.Checked && etape == ChatState.Pret)
        {
            // Turning instant mode on while the panel is ready starts voice processing at once;
            // the returned task is not awaited.
            ProcessVoiceAsync(null);
        }
    }

    private void OnInstantDisposed(object sender, EventArgs e)
    {
        instantanee.Dispose();
    }

    private void OnConversationSwitch(object sender, EventArgs e)
    {
        // Passes 1 when ConversationVeille is currently off and 0 when it is on, so the setting is
        // flipped.
        ApplySetting(StringResources.GetString684(), !AppSettings.LoadSettings().ConversationVeille ? 1 : 0);
    }

    private void OnInstantSettingChanged(object sender, EventArgs e)
    {
        ApplySetting(StringResources.GetString683(), !instantanee.Checked ? 1 : 0);
    }

    private void OnSessionReset(object sender, EventArgs e)
    {
        ShowSettingsMenu();
    }

    private void OnFocusRequested(object sender, EventArgs e)
    {
        RestoreRetraction();
    }

    /// <summary>
    /// Level by orb state: while listening the microphone level is divided by 3, so 0.6 gives 0.2;
    /// in standby it is Niveau / Seuil / 6, so 0.3 / 0.1 / 6 gives 0.5; any other state uses the
    /// playback output level.
    /// </summary>
    private float ComputeLevel()
    {
        switch (temoin.EtatActuel)
        {
            case AssistantOrb.OrbState.Ecoute:
                return Dictation.NiveauMicro / 3f;
            case AssistantOrb.OrbState.Veille:
                {
                    // The field is copied into a local so the null check and the reads below use
                    // the same recorder; a threshold of zero or less returns 0 rather than
                    // dividing by it.
                    SpeechRecorder veilleRepos = this.veilleRepos;
                    if (veilleRepos == null || veilleRepos.Seuil <= 0f)
                    {
                        return 0f;
                    }
                    return veilleRepos.Niveau / veilleRepos.Seuil / 6f;
                }
            default:
                return SpeechPlayer.NiveauSortie;
        }
    }

    private void OnPaintPanel(object sender, PaintEventArgs e)
    {
        DrawClosingBar(e.Graphics);
    }

    private void OnRestart(object sender, EventArgs e)
    {
        RefreshClosingOverlay();
    }

    private void OnRefreshClick(object sender, EventArgs e)
    {
        FitInputHeight();
    }

    private void HideConfidentiality()
    {
        confidentialite.Visible = false;
    }

    private void OnLayoutRefresh(object sender, EventArgs e)
    {
        FitInputHeight();
    }

    private void OnLayoutTick(object sender, EventArgs e)
    {
        FitInputHeight();
    }

    private void OnLayoutChanged(object sender, EventArgs e)
    {
        FitInputHeight();
    }

    private void OnLayoutRequest(object sender, EventArgs e)
    {
        FitInputHeight();
    }

    private void OnLayoutUpdate(object sender, EventArgs e)
    {
        FitInputHeight();
    }

    private void OnLayoutSync(object sender, EventArgs e)
    {
        FitInputHeight();
    }

    private void OnListenStart(object sender, EventArgs e)
    {
        UpdateStatusView();
    }

    private void ShowPrompt(int delay, string text)
    {
        ReadAloud(text, delay);
    }

    private void OnFinished(object sender, EventArgs e)
    {
        UpdateRereadState();
    }

    private void OnNavigate(object sender, EventArgs e)
    {
        UpdateSpeechState();
    }

    private void OnAnswered(object sender, EventArgs e)
    {
        StepMovement();
    }

    private void OnFileChangedAsync(string path)
    {
        // BeginInvoke needs a created handle; the catch covers the handle being destroyed between
        // this check and the call.
        if (ignorer <= 0 && IsHandleCreated && !IsDisposed)
        {
            try
            {
                BeginInvoke((Action)delegate
                {
                    // Conditions are checked again inside the delegate because the state may
                    // change before it runs; the log is not reloaded during reflection, while a
                    // movement is playing, or for a path other than the current file.
                    if (!IsDisposed && Visible && path == fichier && etape != ChatState.Reflexion && mouvement == null)
                    {
                        memoire = LogStorage.Load(fichier);
                        RefreshLines(false);
                    }
                });
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    private void OnMicrophoneClosed()
    {
        if (etape == ChatState.Ecoute && Visible)
        {
            ToneCues.PlayFallingCue(AppSettings.LoadSettings());
        }
    }

    private void OnSessionFinished()
    {
        // Only refreshes the status while listening is visible; the same handle and disposal guard
        // as the file callback applies.
        if (IsHandleCreated && !IsDisposed && Visible && etape == ChatState.Ecoute)
        {
            try
            {
                BeginInvoke(UpdateStatusView);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    private void OnFormDisposed(object sender, EventArgs e)
    {
        // The static events are detached first so they no longer call into a disposed panel.
        Dictation.MicroFerme -= OnMicrophoneClosed;
        Dictation.Finie -= OnSessionFinished;
        StopVoiceWatch();
        StopRestWatch();
        ConversationHelper.Changee -= OnFileChangedAsync;
        CancelSearch();
        // Saves only when the conversation was loaded, so an unloaded panel does not write over
        // the stored log.
        if (chargee)
        {
            Save();
        }
        veille.Dispose();
        pas.Dispose();
        glisseCadre.Dispose();
        minuterieFermeture.Dispose();
        bulles.Dispose();
        surface?.Dispose();
        policeTitre.Dispose();
        policeMemoire.Dispose();
    }

    private void OnUpdateHeight(object sender, EventArgs e)
    {
        // Height is left alone during a movement, and it is assigned only when it differs, so an
        // unchanged height triggers no relayout.
        if (Visible && mouvement == null)
        {
            int num = ComputeListHeight();
            if (Height != num)
            {
                Height = num;
            }
        }
    }

    private void EnsurePermission()
    {
        // When no settings window takes the tab request, the voice settings dialog opens modally
        // over this form.
        if (!SettingsForm.RaiseTabRequested(StringResources.GetString780()))
        {
            VoiceSettingsForm.OpenModal(FindForm());
        }
    }

    internal static void SaveSetting(string key, string value)
    {
        AppSettings.SaveOverrides(new Dictionary<string, string> { [key] = value });
    }

    private static RectangleF ComputeBubbleBounds(double progress, ref HelperHolder holder)
    {
        // Opening bounds, interpolated from the button rectangle to the shell rectangle with a
        // smooth-step followed by an overshooting ease.
        return InterpolateRect(holder.Helper.Bouton, holder.Helper.Coque, progress, x => EaseOutBack(SmoothStep(x), 0.9), 0.16, 0.0);
    }

    private static RectangleF ComputeCoqueBounds(double progress, ref HelperHolder holder)
    {
        // Closing bounds, interpolated the other way, from shell to button, with an ease that
        // pulls back before it moves.
        return InterpolateRect(holder.Helper.Coque, holder.Helper.Bouton, progress, x => EaseInBack(x, 0.6), 0.0, 0.2);
    }

    private static double EvaluateCurve(double start, ref CurveSample sample)
    {
        // Rescales Position from [start, 1] to [0, 1] before applying the curve: with start 0.2,
        // Position 0.6 gives 0.4 / 0.8 = 0.5, and any Position below start clamps to 0.
        return sample.courbe(Math.Clamp((sample.Position - start) / (1.0 - start), 0.0, 1.0));
    }

    private void SetProvisionalText(string text)
    {
        fil.Provisoire = text;
    }

    /// <summary>
    /// Snapshot of the panel's display state, stamped with the time it was taken.
    /// </summary>
    private sealed record Retrait(string Texte, bool Reduite, bool Tenue, bool Question, DateTime Timestamp);

    /// <summary>
    /// One entry in the model choice menu; Indisponible holds the text for an unavailable entry.
    /// </summary>
    internal sealed record ChoixMenu(AiProvider Assistant, string Modele, string Name, string Detail, string Indisponible);

    /// <summary>The movement being painted, passed by reference to the bounds helpers.</summary>
    private struct HelperHolder
    {
        public BubbleAnimation Helper;
    }

    /// <summary>An easing curve and the shared position it is read at.</summary>
    private struct CurveSample
    {
        public Func<double, double> courbe;

        public double Position;
    }

    /// <summary>
    /// Per-movement state: the rectangles to interpolate between, the bubble's pixel bounds, a
    /// captured Bitmap, and a Stopwatch that is created with each instance, so every movement times
    /// itself.
    /// </summary>
    internal sealed class BubbleAnimation
    {
        public bool Fermeture;

        public int Duree;

        public int Hauteur;

        public RectangleF Bouton;

        public RectangleF Coque;

        public Rectangle Bulle;

        public float RayonBouton;

        /// <summary>
        /// Null when the bubble is drawn without a tail position.
        /// </summary>
        public float? QueueX;

        public Bitmap Image;

        public bool ContenuMontre;

        public readonly Stopwatch Montre = new Stopwatch();
    }
}
