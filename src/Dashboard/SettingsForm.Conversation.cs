/*
 * Nested helper classes behind the settings dialog: audio previews, value readers that turn
 * controls into setting strings, search filtering, page links, the update check and editing of the
 * phrase correction list. Many readers compare a control with Owner.config or config and, only
 * when they are equal, reload the saved value through AppSettings.LoadSettings(), so a control
 * that still matches the in-memory config reports what is on disk. Audio sliders push their values
 * straight into the players as they move, before anything is saved. LayoutSizer wraps PhraseStore
 * around a HistoryList, two text boxes and an undo timer, and UpdateChecker shares one
 * cancellation source between the check and the form's close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AiSelection;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;

namespace Dashboard;

internal sealed partial class SettingsForm : Form
{
    /// <summary>
    /// Les réglages sonores de la conversation et le champ de recherche.
    /// </summary>
    private sealed partial class AudioSettingsHandlers
    {
        /// <summary>
        /// An edited slider wins; otherwise the saved value is read. With config at 80, a slider at
        /// 60 gives "60", and a slider at 80 gives whatever the saved settings hold. Invariant
        /// culture keeps the number format independent of the user's locale.
        /// </summary>
        internal string ConversationVolumeText()
            => (volumeVoix.Value != Owner.config.ConversationVolume ? volumeVoix.Value : AppSettings.LoadSettings().ConversationVolume)
                .ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Live preview: the speech player takes the slider value at once, before any setting is
        /// saved.
        /// </summary>
        internal void PreviewVoiceVolume(object sender, EventArgs e)
        {
            SpeechPlayer.SetVolume(volumeVoix.Value);
        }

        internal void RestoreVoiceVolumeOnClose(object sender, FormClosedEventArgs e)
        {
            // Runs on close, only when Owner.Form.choix is null and the slider was moved away from
            // config. It puts the player back on the saved volume so the preview level does not
            // stay in effect.
            if (Owner.Form.choix is null && volumeVoix.Value != Owner.config.ConversationVolume)
                SpeechPlayer.SetVolume(AppSettings.LoadSettings().ConversationVolume);
        }

        /// <summary>
        /// Same compare-then-reload rule as the volume, mapped to GetString217 for true and
        /// GetString216 for false.
        /// </summary>
        internal string CloseAtEndLabel()
            => (fermerFin.Checked != Owner.config.ConversationFermerFin ? fermerFin.Checked : AppSettings.LoadSettings().ConversationFermerFin)
                ? StringResources.GetString217()
                : StringResources.GetString216();

        /// <summary>
        /// Same rule for the search text: an edited value is returned as is, an unchanged one is
        /// reread from the saved settings.
        /// </summary>
        internal string SearchTextValue()
            => recherches.Valeur != Owner.config.ConversationRecherches
                ? recherches.Valeur
                : AppSettings.LoadSettings().ConversationRecherches;

        internal void ApplyGeneralVolume(object sender, EventArgs e)
        {
            // Each call hands the configured sound file and the current general slider value to
            // SoundFileWriter.Lire.
            SoundFileWriter.Lire(Owner.config.SonFichier, volumeGeneral.Value);
        }

        internal void ApplyAudioSettings()
        {
            // The music volume is scaled by the general volume taken as a percentage. Multiplying
            // before dividing keeps integer precision: music 80 and general 50 give 80 * 50 / 100
            // = 40.
            MusicPlayer.SetVolume(volumeMusique.Value * volumeGeneral.Value / 100);
            // All listening and shaking settings are pushed again on every call, so any one
            // control change re-applies the whole set to the static players.
            WindowShaker.AvecMusique = tremblementMusique.Checked;
            BeatDetector.Sensibilite = sensibilite.Value;
            BeatDetector.Seuil = seuilEcoute.Value;
            BeatDetector.Tremble = trembleEcoute.Checked;
        }

        /// <summary>
        /// These six handlers all re-apply the full set through ApplyAudioSettings rather than
        /// updating one value.
        /// </summary>
        internal void OnVoiceVolumeChanged(object sender, EventArgs e) => ApplyAudioSettings();

        internal void OnMusicVolumeChanged(object sender, EventArgs e) => ApplyAudioSettings();

        internal void OnMusicTrembleChanged(object sender, EventArgs e) => ApplyAudioSettings();

        internal void OnSensitivityChanged(object sender, EventArgs e) => ApplyAudioSettings();

        internal void OnThresholdChanged(object sender, EventArgs e) => ApplyAudioSettings();

        internal void OnListenTrembleChanged(object sender, EventArgs e) => ApplyAudioSettings();

        /// <summary>
        /// Recalcule la taille du dossier de données sans bloquer l’interface.
        /// </summary>
        internal async void RefreshDurationAsync(object sender, EventArgs e)
        {
            // The folder size is measured on the thread pool. The await resumes on the UI thread,
            // but the form may have closed in the meantime, hence the IsDisposed check before
            // poids is touched.
            long taille = await Task.Run<long>(DelegateCache.Instance.GetDossierSize);
            if (!Owner.Form.IsDisposed)
                poids.Text = Translator.Translate(FolderRelocator.FormatSize(taille) + StringResources.CHt());
        }

        /// <summary>
        /// An action counts as unplaced when its key is not in placees and is not the app()
        /// resource key.
        /// </summary>
        internal bool IsUnplacedAction((string, Func<Task>) action)
            => !placees.Contains(action.Item1) && action.Item1 != StringResources.app();

        internal void RedrawFieldOnClick(object sender, EventArgs e)
        {
            // Only a repaint is asked for. PaintFieldPanel reads the search box's focus on each
            // paint, so the border follows focus changes.
            champ.Invalidate();
        }

        internal void RedrawFieldOnChange(object sender, EventArgs e)
        {
            // Same repaint as on click, so the field is redrawn whenever the search value changes.
            champ.Invalidate();
        }

        internal void PaintFieldPanel(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Scale factor relative to 96 DPI; at 144 DPI echelle is 1.5, so the glyph box below
            // grows from 24 to 36 pixels.
            float echelle = champ.ScreenDpi / 96f;
            // The half-pixel inset puts the stroke on pixel centers, and a radius of half the
            // height rounds both ends into a pill shape.
            using (GraphicsPath chemin = EffortDialog.RoundedPath(new RectangleF(0.5f, 0.5f, champ.Width - 1.5f, champ.Height - 1.5f), champ.Height / 2f))
            using (SolidBrush fond = new(Owner.Form.recherche.BackColor))
            {
                g.FillPath(fond, chemin);
                // A focused search box gets the accent border at 1.5 times the scale. Otherwise
                // the border is translucent white at 1 pixel, unscaled.
                bool actif = Owner.Form.recherche.Focused;
                using Pen contour = new(actif ? Accent : Color.FromArgb(60, 255, 255, 255), actif ? 1.5f * echelle : 1f);
                g.DrawPath(contour, chemin);
            }

            using Font police = new(StringResources.GN(), 10f);
            // The glyph is centered in a box that starts 8 units in and is 24 units wide, both
            // scaled, spanning the full field height.
            TextCapture.DrawText(g, StringResources.asp(), police,
                new Rectangle((int)(8f * echelle), 0, (int)(24f * echelle), champ.Height),
                Palette2.TexteDiscret, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// A tab is selected when its name is dernierOnglet and it is either not a special page or
        /// speciale is set.
        /// </summary>
        internal bool IsSelectedTab((string, SidebarButton, FlowLayoutPanel) onglet)
            => onglet.Item1 == dernierOnglet && (speciale || !Owner.Form.pagesSpeciales.Contains(onglet.Item1));
    }

    /// <summary>
    /// Holds one delegate for a handler. The async void method awaits it, so its completion is not
    /// observed by the caller.
    /// </summary>
    private sealed class ActionRunner
    {
        public Func<Task> action;

        internal async void RunPendingActionAsync(object sender, EventArgs e)
        {
            await action();
        }
    }

    private sealed class KeyFilter
    {
        public (string, string) ExpectedKey;

        /// <summary>
        /// Only the first item of each tuple is compared; the second item of ExpectedKey is
        /// ignored.
        /// </summary>
        internal bool MatchesKey((string, Func<Task>) action) => action.Item1 == ExpectedKey.Item1;
    }

    private sealed class NewValueHolder
    {
        public string nouvelle;

        internal string GetNewValue() => nouvelle;
    }

    /// <summary>
    /// Captures one page and one tab name for click handlers: OpenPage resizes that page's cards,
    /// and OpenPageByName asks the owner to show the named tab.
    /// </summary>
    private sealed class PageLinkHandler
    {
        public FlowLayoutPanel cettePage;

        public SettingsForm Owner;

        public string PageName;

        internal void OpenPage(object sender, EventArgs e)
        {
            ResizeCards(cettePage);
        }

        internal void OpenPageByName(object sender, EventArgs e)
        {
            Owner.ShowTab(PageName);
        }
    }

    private sealed class SearchFilter
    {
        public SettingsForm Owner;

        public string[] mots;

        public Func<string, bool> WordPredicate;

        /// <summary>
        /// Cards on special pages stay hidden unless the owner has accesSpecial.
        /// </summary>
        internal bool IsVisibleItem((CardDescriptor, string) carte)
            => Owner.accesSpecial || !Owner.pagesSpeciales.Contains(carte.Item2);

        /// <summary>
        /// Builds one string from the card's keywords joined with a separator, then that separator
        /// and the card's Item2, strips accents, and requires every word to occur in it. An empty
        /// mots matches every card, since All is true on an empty sequence.
        /// </summary>
        internal bool MatchesAllWords((CardDescriptor, string, List<string>) carte)
            => mots.All(mot => RemoveAccents(string.Join(StringResources.GetString197(), carte.Item3) + StringResources.GetString197() + carte.Item2).Contains(mot));

        /// <summary>
        /// At least one word must occur in the accent-stripped text, so an empty mots matches
        /// nothing.
        /// </summary>
        internal bool MatchesAnyWord(string texte)
            => mots.Any(mot => RemoveAccents(texte).Contains(mot));
    }

    private sealed class ItemActionHandler
    {
        public string Name;

        public CardDescriptor cible;

        public SearchFilter Filter;

        /// <summary>
        /// Calls RevealCard on the owner with the stored name and card.
        /// </summary>
        internal void RemoveItem(object sender, EventArgs e)
        {
            Filter.Owner.RevealCard(Name, cible);
        }
    }

    private sealed class NameMatcher
    {
        public string Name;

        internal bool MatchesName((string, SidebarButton, FlowLayoutPanel) onglet) => onglet.Item1 == Name;
    }

    /// <summary>
    /// Vérifie en arrière-plan si une version plus récente est publiée.
    /// </summary>
    private sealed class UpdateChecker
    {
        /// <summary>
        /// Shared by CheckForUpdateAsync and CancelOnClose; closing the form cancels a check still
        /// in flight.
        /// </summary>
        public CancellationTokenSource annulation;

        public AppSettings config;

        public SettingsForm OwnerForm;

        public PillButton etat;

        public EventHandler ClickHandler;

        internal void CancelOnClose(object sender, FormClosedEventArgs e)
        {
            // Cancel comes before Dispose so the pending request sees the cancellation; the source
            // is not used again after this.
            annulation.Cancel();
            annulation.Dispose();
        }

        internal async void CheckForUpdateAsync(object sender, EventArgs e)
        {
            try
            {
                // The form may close while this awaits, and a cancellation from CancelOnClose
                // arrives here as an OperationCanceledException handled in the catch.
                UpdateService.Publication publication = await UpdateService.FindLatestPublicationAsync(config, annulation.Token);
                if (OwnerForm.IsDisposed)
                    return;
                // A null publication means nothing newer was found. The label then shows the
                // current name in green and gets no click action.
                if (publication is null)
                {
                    etat.Text = Translator.Translate(StringResources.CHU() + UpdateService.NomActuel);
                    etat.ForeColor = Palette2.Vert;
                    return;
                }

                // A newer publication turns the label orange, adds a tooltip, and makes a click
                // ask for the update.
                etat.Text = Translator.Translate(StringResources.CHu() + publication.Numero.ToString(3));
                etat.ForeColor = Palette2.Orange;
                etat.Teinte = Palette2.Orange;
                new ToolTip().SetToolTip(etat, Translator.Translate(StringResources.CHV()));
                // The handler delegate is created once and kept in ClickHandler; clicking sets
                // MiseAJourDemandee and closes the form.
                etat.Click += ClickHandler ??= OnUpdateClick;
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or InvalidOperationException)
            {
                // Failures reach this point after the form may have closed, including the
                // cancellation from closing, so the label is only touched while the form is alive.
                if (OwnerForm.IsDisposed)
                    return;
                string texte;
                // The order matters. InvalidOperationException shows its own message, and only
                // HTTP 403 or 429 (read from the message, where .NET Framework names the status) get
                // the rate-limit text. Every other caught failure gets the
                // generic text.
                if (ex is InvalidOperationException)
                    texte = Translator.Translate(StringResources.CHv() + ex.Message);
                else if (ex is HttpRequestException && (ex.Message.Contains(((int)HttpStatusCode.Forbidden).ToString()) || ex.Message.Contains("429")))
                    texte = Translator.Translate(StringResources.CHW());
                else
                    texte = Translator.Translate(StringResources.CHw());
                etat.Text = texte;
                etat.ForeColor = Palette2.Orange;
                // The tooltip carries the raw exception message, while the label keeps the
                // translated summary.
                new ToolTip().SetToolTip(etat, ex.Message);
            }
        }

        internal void OnUpdateClick(object sender, EventArgs e)
        {
            OwnerForm.MiseAJourDemandee = true;
            OwnerForm.Close();
        }
    }

    private sealed class FolderOpener
    {
        public string chemin;

        internal void OpenFolder(object sender, EventArgs e)
        {
            // Nothing happens if the folder is missing. UseShellExecute lets the shell open the
            // directory path.
            if (Directory.Exists(chemin))
                Process.Start(new ProcessStartInfo(chemin) { UseShellExecute = true });
        }
    }

    private sealed class TextValueReader
    {
        public TextBox saisie;

        public string valeur;

        /// <summary>
        /// The trimmed text is returned unless it equals the GetString138 resource, in which case
        /// the stored valeur is used instead.
        /// </summary>
        internal string GetValue()
            => saisie.Text.Trim() != StringResources.GetString138() ? saisie.Text.Trim() : valeur;

        internal string GetTrimmedText() => saisie.Text.Trim();
    }

    private sealed class ComboTextReader
    {
        public ComboBox liste;

        /// <summary>
        /// A null Text is replaced by the GetString138 resource before trimming.
        /// </summary>
        internal string GetComboText() => (liste.Text ?? StringResources.GetString138()).Trim();
    }

    private sealed class ComboSelectionReader
    {
        public string valeur;

        public (string, string)[] options;

        public ComboBox liste;

        internal bool MatchesValue((string, string) option) => option.Item1 == valeur;

        /// <summary>
        /// Math.Max maps the "no selection" index of -1 to the first option, so options must not be
        /// empty.
        /// </summary>
        internal string GetSelectedValue() => options[Math.Max(0, liste.SelectedIndex)].Item1;
    }

    private sealed class SliderValueReader
    {
        public SliderControl curseur;

        internal string GetSliderText() => curseur.Value.ToString(CultureInfo.InvariantCulture);
    }

    private sealed class DecimalFormatter
    {
        public NumericUpDown nombre;

        public int decimales;

        /// <summary>
        /// decimal.Round rounds midpoints to even by default. With decimales set to 2, 2.345
        /// becomes 2.34 and 2.355 becomes 2.36.
        /// </summary>
        internal string FormatRounded() => decimal.Round(nombre.Value, decimales).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Les options des pistes proposées pendant la conversation.
    /// </summary>
    private sealed class ConversationTrackOptions
    {
        public PriorityToggle active;

        public AppSettings config;

        public NumericUpDown max;

        public NumericUpDown importance;

        public Control libelleMax;

        public Control libelleImportance;

        /// <summary>
        /// Same compare-then-reload rule as the audio readers, with the track settings held in
        /// config.
        /// </summary>
        internal string GetActiveText()
            => (active.Checked != config.ConversationPistes ? active.Checked : AppSettings.LoadSettings().ConversationPistes)
                ? StringResources.GetString217()
                : StringResources.GetString216();

        internal string GetMaxText()
            => ((int)max.Value != config.ConversationPistesMax ? (int)max.Value : AppSettings.LoadSettings().ConversationPistesMax)
                .ToString(CultureInfo.InvariantCulture);

        internal string GetImportanceText()
            => ((int)importance.Value != config.ConversationPistesImportance ? (int)importance.Value : AppSettings.LoadSettings().ConversationPistesImportance)
                .ToString(CultureInfo.InvariantCulture);

        internal void UpdateEnabledState()
        {
            // The maximum and importance inputs and their labels are enabled only while the tracks
            // toggle is checked.
            foreach (Control controle in new Control[] { max, libelleMax, importance, libelleImportance })
                controle.Enabled = active.Checked;
        }

        internal void OnActiveChanged(object sender, EventArgs e)
        {
            UpdateEnabledState();
        }
    }

    private sealed class CheckboxValueReader
    {
        public PriorityToggle caseACocher;

        internal string GetCheckboxText()
            => caseACocher.Checked ? StringResources.GetString217() : StringResources.GetString216();
    }

    /// <summary>
    /// L’édition de la liste des corrections de phrases.
    /// </summary>
    private sealed partial class LayoutSizer
    {
        /// <summary>
        /// Bounds the undo window after a removal. RemoveEntry restarts it, and CancelRemoval stops
        /// it.
        /// </summary>
        public System.Windows.Forms.Timer minuterieAnnuler;

        public Label etat;

        public HistoryList liste;

        public string enModification;

        public Label compteur;

        public CommitTextBox entendu;

        public CommitTextBox voulu;

        public Button valider;

        public Button abandon;

        /// <summary>
        /// The last removed pair, kept only so UndoRemoval can put it back; null when there is
        /// nothing to undo.
        /// </summary>
        public (string, string)? retire;

        public LinkLabel annulerSuppression;

        public SettingsForm Owner;

        public TableLayoutPanel cetteGrille;

        public FlowLayoutPanel saisie;

        public FlowLayoutPanel pied;

        internal void DisposeUndoTimer(object sender, FormClosedEventArgs e)
        {
            minuterieAnnuler.Dispose();
        }

        internal void ShowStatus(string message, bool alerte = false)
        {
            etat.Text = Translator.Translate(message);
            etat.ForeColor = alerte ? Palette2.Orange : Palette2.TexteDiscret;
        }

        internal void RefreshList()
        {
            List<(string, string)> entrees = GetEntryPairs();
            liste.SetEntries(entrees, enModification);
            // If the entry being edited is no longer in the list, for example after a removal or
            // an import, the form leaves edit mode.
            if (enModification != null && !entrees.Any(MatchesEditing))
                SetEditedEntry(null);
            compteur.Text = FormatSessionCount(entrees.Count);
        }

        internal bool MatchesEditing((string, string) entree) => entree.Item1 == enModification;

        internal void SetEditedEntry((string, string)? ligne)
        {
            // A null line returns the form to add mode: both boxes get the GetString138 resource,
            // the button shows aQL, and the cancel button is hidden.
            enModification = ligne?.Item1;
            entendu.Text = ligne?.Item1 ?? StringResources.GetString138();
            voulu.Text = ligne?.Item2 ?? StringResources.GetString138();
            valider.Text = Translator.Translate(!ligne.HasValue ? StringResources.aQL() : StringResources.bPM());
            abandon.Visible = ligne.HasValue;
            liste.Choisie = enModification;
            // Clearing the status and focusing the wanted-text box happen only when an entry is
            // being edited.
            if (!ligne.HasValue)
                return;
            ShowStatus(StringResources.GetString138());
            voulu.Focus();
        }

        internal void RemoveEntry((string, string) ligne)
        {
            try
            {
                // A false result means nothing was removed, so no undo link or status is shown.
                if (!PhraseStore.TryRemoveEntry(ligne.Item1))
                    return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorLog.ReportException(ex);
                ShowStatus(StringResources.bPP(), true);
                return;
            }

            // Edit mode is left before the list refresh so the removed key is not still marked as
            // chosen.
            if (enModification == ligne.Item1)
                SetEditedEntry(null);
            retire = ligne;
            RefreshList();
            ShowStatus(string.Format(Translator.Translate(StringResources.bPp()), ligne.Item1));
            annulerSuppression.Visible = true;
            // Stop then Start restarts the interval, so the undo window always counts from the
            // latest removal.
            minuterieAnnuler.Stop();
            minuterieAnnuler.Start();
        }

        internal void CancelRemoval()
        {
            minuterieAnnuler.Stop();
            annulerSuppression.Visible = false;
            retire = null;
        }

        internal void ClearRemovalStatus(object sender, EventArgs e)
        {
            CancelRemoval();
            ShowStatus(StringResources.GetString138());
        }

        internal void UndoRemoval(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // The pair is re-added with its original key and value, and the out result is
                // discarded. List refresh and status follow even when the add throws an I/O error,
                // which is only logged.
                if (retire is (string, string) ligne)
                    PhraseStore.TryAddEntry(ligne.Item1, ligne.Item2, out _);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorLog.ReportException(ex);
            }

            CancelRemoval();
            RefreshList();
            ShowStatus(StringResources.bPQ());
        }

        internal void OnValidateClicked(object sender, EventArgs e)
        {
            Validate();
        }

        internal void OnResetEntry(object sender, EventArgs e)
        {
            SetEditedEntry(null);
        }

        /// <summary>
        /// Same effect as OnResetEntry, for callers that are not event handlers.
        /// </summary>
        internal void ClearEditing()
        {
            SetEditedEntry(null);
        }

        internal void ResetEditing()
        {
            SetEditedEntry(null);
        }

        internal void StartEditing((string, string) ligne)
        {
            SetEditedEntry(ligne);
        }

        internal void ExportEntries(object sender, EventArgs e)
        {
            using SaveFileDialog dialogue = new()
            {
                Title = Translator.Translate(StringResources.bPq()),
                Filter = Translator.Translate(StringResources.bPR()) + StringResources.bPr(),
                FileName = Translator.Translate(StringResources.bPS()) + StringResources.hB(),
                OverwritePrompt = true
            };
            if (dialogue.ShowDialog(Owner) != DialogResult.OK)
                return;
            try
            {
                PhraseStore.ExportTo(dialogue.FileName);
                // The count is read again after the export, so it reflects the store at that
                // moment.
                ShowStatus(string.Format(Translator.Translate(StringResources.bPs()), GetEntryPairs().Count, Path.GetFileName(dialogue.FileName)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorLog.ReportException(ex);
                ShowStatus(StringResources.bPT(), true);
            }
        }

        internal void ImportEntries(object sender, EventArgs e)
        {
            using OpenFileDialog dialogue = new()
            {
                Title = Translator.Translate(StringResources.bPt()),
                Filter = Translator.Translate(StringResources.bPR()) + StringResources.bPr()
            };
            if (dialogue.ShowDialog(Owner) != DialogResult.OK)
                return;
            // Any pending undo is dropped before the import changes the store, so it cannot re-add
            // a pair afterwards.
            CancelRemoval();
            PhraseStore.Import resultat;
            try
            {
                resultat = PhraseStore.ImportFile(dialogue.FileName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                ErrorLog.ReportException(ex);
                // Malformed JSON gets its own message, separate from read and access failures.
                ShowStatus(ex is JsonException ? StringResources.bPu() : StringResources.bPU(), true);
                return;
            }

            RefreshList();
            List<string> parties = new();
            // Each count adds a part only when it is above zero, using a singular text for 1 and a
            // formatted plural otherwise.
            if (resultat.Ajoutees > 0)
                parties.Add(resultat.Ajoutees == 1 ? Translator.Translate(StringResources.bPv()) : string.Format(Translator.Translate(StringResources.bPV()), resultat.Ajoutees));
            if (resultat.Modifiees > 0)
                parties.Add(resultat.Modifiees == 1 ? Translator.Translate(StringResources.bPw()) : string.Format(Translator.Translate(StringResources.bPW()), resultat.Modifiees));
            if (resultat.Ecartees > 0)
                parties.Add(resultat.Ecartees == 1 ? Translator.Translate(StringResources.bPx()) : string.Format(Translator.Translate(StringResources.bPX()), resultat.Ecartees));
            // With no parts, bPY is shown instead. The status is an alert only when nothing was
            // added or modified but something was discarded: 0 added, 0 modified and 3 discarded
            // gives one plural part shown as an alert.
            ShowStatus((parties.Count == 0 ? Translator.Translate(StringResources.bPY()) : string.Join(StringResources.dB(), parties)) + StringResources.GetString232(),
                resultat.Ajoutees + resultat.Modifiees == 0 && resultat.Ecartees > 0);
        }
    }
}
