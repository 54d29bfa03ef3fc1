/*
 * Builds a modal settings dialog with three pages: speech output, dictation, and an access key for
 * the premium services. Its controls are seeded from one AppSettings snapshot, and what the user
 * picks is written back as a string-keyed dictionary through AppSettings.SaveOverrides. The
 * constructor lays out every page and wires local functions that recolour status labels and dim
 * the details of each engine whose radio button is unchecked. It also builds a tab bar whose last
 * chosen page is kept in a static field between openings. The voice and microphone trials first
 * save the current choices so the speech and dictation code reads them, and the key trial passes
 * the key directly. Confirm writes the full value set and returns OK to OpenModal, and OnLoad
 * shrinks the window and adds a scrollbar when it does not fit the screen.
 */
using System.Linq;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using Resources;

namespace IdeaBoard2 {
    /// <summary>
    /// The fields hold the controls that CollectValues and Confirm read back later; the constructor
    /// only places them and gives them their starting state from the loaded settings.
    /// </summary>
    internal sealed class VoiceSettingsForm : System.Windows.Forms.Form {
                        /// <summary>
                        /// Added directly to the voice page alongside voixWindows and voixPremium,
                        /// so WinForms treats the three as one mutually exclusive radio group; the
                        /// per-voice Piper buttons sit in a nested panel and form a separate group.
                        /// </summary>
                        private readonly System.Windows.Forms.RadioButton voixNaturelle = new() {
                            AutoSize = true,
                            Text     = Translator.Translate(StringResources.GetString5386()),
                        };

                        /// <summary>
                        /// Natural-voice speed runs from -2 to 2; the constructor clamps the stored
                        /// value into this range before assigning it, and CollectValues saves Value
                        /// as text.
                        /// </summary>
                        private readonly System.Windows.Forms.TrackBar vitesseNaturelle = new() {
                            Minimum       = -2,
                            Maximum       = 2,
                            TickFrequency = 1,
                            Width         = 380,
                            AutoSize      = false,
                            Height        = 32,
                        };

                        private readonly System.Windows.Forms.RadioButton voixWindows = new() {
                            AutoSize = true,
                            Text     = Translator.Translate(StringResources.GetString5387()),
                        };

                        private readonly System.Windows.Forms.RadioButton voixPremium = new() {
                            AutoSize = true,
                            Text     = Translator.Translate(StringResources.GetString5388()),
                        };

                        /// <summary>
                        /// Filled in the constructor with the installed Windows voice names;
                        /// DropDownList lets the user pick only a listed name, and CollectValues
                        /// falls back to GetString138 when nothing is selected.
                        /// </summary>
                        private readonly System.Windows.Forms.ComboBox voix = new() {
                            DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
                            Width         = 380,
                        };

                        /// <summary>
                        /// Windows voice rate runs from -10 to 10, and CreateSliderLabel buckets it
                        /// into six captions; a tick mark appears every 2 steps.
                        /// </summary>
                        private readonly System.Windows.Forms.TrackBar vitesse = new() {
                            Minimum       = -10,
                            Maximum       = 10,
                            TickFrequency = 2,
                            Width         = 380,
                            AutoSize      = false,
                            Height        = 32,
                        };

                        /// <summary>
                        /// Premium speed uses the same -2..2 range and the same captions as the
                        /// natural voice slider.
                        /// </summary>
                        private readonly System.Windows.Forms.TrackBar vitessePremium = new() {
                            Minimum       = -2,
                            Maximum       = 2,
                            TickFrequency = 1,
                            Width         = 380,
                            AutoSize      = false,
                            Height        = 32,
                        };

                        /// <summary>
                        /// Read-only so typed characters never land in the box; the KeyDown handler
                        /// installed by CreateHotkeyRow writes the formatted hotkey text instead.
                        /// </summary>
                        private readonly System.Windows.Forms.TextBox touche = new() {
                            Width    = 200,
                            ReadOnly = true,
                            Tag      = StringResources.GetString5389(),
                            Cursor   = System.Windows.Forms.Cursors.Hand,
                        };

                        /// <summary>
                        /// Same capture behaviour as touche, but it holds the dictation hotkey and
                        /// gets a different default in CreateHotkeyRow.
                        /// </summary>
                        private readonly System.Windows.Forms.TextBox toucheDictee = new() {
                            Width    = 200,
                            ReadOnly = true,
                            Tag      = StringResources.GetString5389(),
                            Cursor   = System.Windows.Forms.Cursors.Hand,
                        };

                        /// <summary>
                        /// Lists SpeechPlayer.VoixPremium; when nothing is selected, CollectValues
                        /// saves the first entry of that list.
                        /// </summary>
                        private readonly System.Windows.Forms.ComboBox voixOpenRouter = new() {
                            DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
                            Width         = 380,
                        };

                        private readonly System.Windows.Forms.TextBox modeleVoix = new() { Width = 380 };

                        private readonly System.Windows.Forms.CheckBox auto = new() {
                            AutoSize = true,
                            Text     = Translator.Translate(StringResources.GetString5390()),
                        };

                        /// <summary>
                        /// Added directly to the dictation page with dicteeWindows and
                        /// dicteePremium, so these three form their own radio group, separate from
                        /// the voice engines on the other page.
                        /// </summary>
                        private readonly System.Windows.Forms.RadioButton dicteeIntegree = new() {
                            AutoSize = true,
                            Text     = Translator.Translate(StringResources.GetString5391()),
                        };

                        /// <summary>
                        /// Lives with precisionRapide in a nested panel, which makes the two a
                        /// separate group from the dictation engine buttons.
                        /// </summary>
                        private readonly System.Windows.Forms.RadioButton precisionPrecise = new() {
                            AutoSize = true,
                            Text     = Translator.Translate(StringResources.GetString5392()),
                        };

                        private readonly System.Windows.Forms.RadioButton precisionRapide = new() {
                            AutoSize = true,
                            Text     = Translator.Translate(StringResources.GetString5393()),
                        };

                        private readonly System.Windows.Forms.RadioButton dicteeWindows = new() {
                            AutoSize = true,
                            Text     = Translator.Translate(StringResources.GetString5394()),
                        };

                        private readonly System.Windows.Forms.RadioButton dicteePremium = new() {
                            AutoSize = true,
                            Text     = Translator.Translate(StringResources.GetString5395()),
                        };

                        /// <summary>
                        /// Its text and colour are set by RefreshDictationHelp from the selected
                        /// dictation engine.
                        /// </summary>
                        private readonly System.Windows.Forms.Label aideDictee = new() {
                            AutoSize    = true,
                            // Allonge en hauteur au lieu de déborder du panel.
                            MaximumSize = new System.Drawing.Size(476, 0),
                            Font        = new System.Drawing.Font(StringResources.GetString162(), 9f),
                            Margin      = new System.Windows.Forms.Padding(0, 0, 0, 8)
                        };

                        /// <summary>
                        /// Item 0 is a default entry and device names follow it, so a list index is
                        /// the device number plus one; the constructor and CollectValues shift by
                        /// one in each direction.
                        /// </summary>
                        private readonly System.Windows.Forms.ComboBox micro = new() {
                            DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
                            Width         = 380,
                        };

                        private readonly System.Windows.Forms.TextBox modele = new() { Width = 380 };
                        /// <summary>
                        /// Its items are two raw resource values; the Format handler installed in
                        /// the constructor shows translated captions, while SelectedItem keeps the
                        /// raw value that Confirm saves.
                        /// </summary>
                        private readonly System.Windows.Forms.ComboBox modeDictee = new() {
                            DropDownStyle     = System.Windows.Forms.ComboBoxStyle.DropDownList,
                            FormattingEnabled = true,
                            Width             = 380,
                            FlatStyle         = System.Windows.Forms.FlatStyle.Flat,
                            BackColor         = Palette2.FondBloc,
                            ForeColor         = Palette2.Texte
                        };

                        /// <summary>
                        /// The silence setting allows 1 to 15, and the constructor clamps the
                        /// stored value first because assigning a NumericUpDown value outside its
                        /// range throws.
                        /// </summary>
                        private readonly System.Windows.Forms.NumericUpDown silenceDictee = new() {
                            Minimum = 1m, Maximum = 15m, Width = 56,
                            BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte
                        };

                        /// <summary>
                        /// The threshold allows 1 to 50 and is clamped the same way before
                        /// assignment; Confirm saves it truncated to an int.
                        /// </summary>
                        private readonly System.Windows.Forms.NumericUpDown seuilDictee = new() {
                            Minimum = 1m, Maximum = 50m, Width = 56,
                            BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte
                        };

                        /// <summary>
                        /// Masked key entry; Cle and CollectValues use it only when its trimmed
                        /// text differs from GetString138, otherwise the stored key stands.
                        /// </summary>
                        private readonly System.Windows.Forms.TextBox cle = new() {
                            Width = 380, PasswordChar = '*'
                        };

                        /// <summary>
                        /// The key as loaded when the dialog opened; Cle falls back to it, and the
                        /// key page uses it to show the last characters and to decide which
                        /// controls are visible.
                        /// </summary>
                        private readonly string cleEnregistree;

                        /// <summary>
                        /// Static so the selected tab outlives each form instance; ShowTab stores
                        /// it, and the next constructor clamps it back into range.
                        /// </summary>
                        private static int dernierOnglet;

                        /// <summary>
                        /// Holds the first Piper voice only until the constructor swaps in
                        /// GetChosenVoice; CollectValues, the status refresh and the voice trial
                        /// all call it.
                        /// </summary>
                        private System.Func<SuiviClaude.VoixPiper> voixNaturelleChoisie = () =>
                            PiperVoices.Toutes[0];

                        /// <summary>
                        /// Maps the two precision radios to one of two resource values, which are
                        /// saved and passed to WhisperEngine.IsModelInstalled.
                        /// </summary>
                        private string Precision => precisionRapide.Checked ? StringResources.GetString696() : StringResources.GetString1550();

                        /// <summary>
                        /// With none of the three dictation radios checked, this yields
                        /// GetString1343, the same value that dicteePremium stands for.
                        /// </summary>
                        private string MoteurDictee => dicteeIntegree.Checked ? StringResources.GetString1351() : (dicteeWindows.Checked ? StringResources.GetString670() : StringResources.GetString1343());

        /// <summary>
        /// Builds the dialog from freshly loaded settings and disposes it on exit; the result is
        /// true only when Confirm set DialogResult to OK.
        /// </summary>
        public static bool OpenModal(System.Windows.Forms.IWin32Window owner) {
            // The using block disposes the form after ShowDialog returns, so the async trial
            // handlers check IsDisposed before touching controls.
            using (VoiceSettingsForm form = new VoiceSettingsForm(AppSettings.LoadSettings()))
                return form.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK;
        }

                private VoiceSettingsForm(AppSettings parametres) {
                    // Captured before any control is built because the key page and the Cle
                    // property both read it.
                    cleEnregistree = parametres.OpenRouterCle;
                    this.Text           = Translator.Translate(StringResources.GetString780());
                    this.Icon           = Palette2.Icone;
                    this.Font           = new System.Drawing.Font(StringResources.GetString162(), 10f);
                    this.BackColor      = Palette2.Fond;
                    this.ForeColor      = Palette2.Texte;
                    this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
                    this.MaximizeBox    = this.MinimizeBox = false;
                    this.StartPosition  = System.Windows.Forms.FormStartPosition.CenterParent;
                    // Design sizes are given at 96 DPI, and Dpi scaling multiplies them on screens
                    // with higher DPI.
                    this.AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
                    this.AutoScaleMode  = System.Windows.Forms.AutoScaleMode.Dpi;
                    int largeur = 520;
                    int hauteur = 700;

                    // Si l'écran est petit (portable, résolution élevée…), on borne la
                    // hauteur au lieu de dépasser ; OnLoad ajoute en plus un ascenseur.
                    System.Drawing.Rectangle ecranDispo = System.Windows.Forms.Screen
                        .FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
                    // Height is min(700, working-area height minus 90); for a 768-pixel working
                    // area this gives 678, and for 1040 it stays 700.
                    this.ClientSize  = new System.Drawing.Size(largeur,
                                           System.Math.Min(hauteur, ecranDispo.Height - 90));
                    // Keeps the window from being dragged smaller than a usable size.
                    this.MinimumSize = new System.Drawing.Size(520, 360);

                    // Stacks the three pages top to bottom; ShowTab hides all pages but one, so
                    // only the active page takes up space.
                    var lignePages = new System.Windows.Forms.FlowLayoutPanel {
                        FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
                        WrapContents  = false,
                        AutoSize      = true,
                        Padding       = new System.Windows.Forms.Padding(22, 16, 22, 12)
                    };
                    var voixOnglet     = CreateColumn();
                    var dicteeOnglet   = CreateColumn();
                    var cleOnglet      = CreateColumn();

                    // Applies the dark palette to the inputs built as fields; the combo boxes also
                    // get a flat style and the text boxes a single border.
                    foreach (var c in new System.Windows.Forms.Control[] {
                                 voix, voixOpenRouter, modeleVoix, cle, micro, modele, touche, toucheDictee
                             }) {
                        c.BackColor = Palette2.FondBloc; c.ForeColor = Palette2.Texte;
                        if (c is System.Windows.Forms.ComboBox combo) combo.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
                        if (c is System.Windows.Forms.TextBox box) box.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
                    }

                    voixOnglet.Controls.Add(CreateHeading(StringResources.GetString5396()));
                    // Each engine radio is checked only if the stored VoixMoteur equals its value,
                    // so a stored value matching none leaves all three unchecked.
                    voixNaturelle.Checked = parametres.VoixMoteur == StringResources.GetString1353();
                    voixWindows.Checked   = parametres.VoixMoteur == StringResources.GetString670();
                    voixPremium.Checked   = parametres.VoixMoteur == StringResources.GetString1343();
                    voixOnglet.Controls.Add(voixNaturelle);
                    var detailsNaturelle = CreateDetailsPanel();
                    detailsNaturelle.Controls.Add(CreateHint(StringResources.GetString5397()));
                    // The nested panel makes the per-voice radios a separate group from the three
                    // engine radios.
                    var voieNaturelle = new System.Windows.Forms.FlowLayoutPanel {
                        FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
                        WrapContents = false, AutoSize = true,
                        Margin = new System.Windows.Forms.Padding(0, 0, 0, 4)
                    };
                    // The voice stored in settings; each generated button is checked when its
                    // voice equals this one.
                    SuiviClaude.VoixPiper voixChoisie = PiperVoices.FindVoice(parametres.VoixNaturelle);
                    var boutonsVoix = new System.Collections.Generic.List<(
                        System.Windows.Forms.RadioButton Bouton, SuiviClaude.VoixPiper Voix)>();
                    // One radio button per entry in PiperVoices.Toutes, captioned with the
                    // translated voice name.
                    foreach (SuiviClaude.VoixPiper v in PiperVoices.Toutes) {
                        var b = new System.Windows.Forms.RadioButton {
                            AutoSize = true, Text = Translator.Translate(v.Nom),
                            Checked = v == voixChoisie,
                            Margin = new System.Windows.Forms.Padding(0, 1, 0, 1)
                        };
                        boutonsVoix.Add((b, v));
                        voieNaturelle.Controls.Add(b);
                    }
                    // Returns the voice of the first checked button; when none is checked,
                    // FirstOrDefault yields a default tuple whose Voix is null, so the stored
                    // voice is used instead.
                    SuiviClaude.VoixPiper GetChosenVoice() =>
                        boutonsVoix.FirstOrDefault(paire => paire.Bouton.Checked).Voix ?? voixChoisie;
                    // Replaces the field's placeholder delegate, so every later caller reads the
                    // live radio selection.
                    voixNaturelleChoisie = GetChosenVoice;
                    detailsNaturelle.Controls.Add(voieNaturelle);
                    var etatNaturelle = new System.Windows.Forms.Label {
                        AutoSize    = true,
                        MaximumSize = new System.Drawing.Size(420, 0),
                        Font        = new System.Drawing.Font(StringResources.GetString162(), 9f),
                        Margin      = new System.Windows.Forms.Padding(0, 0, 0, 6)
                    };
                    // Colours the label green and shows GetString9953 when the selected Piper
                    // voice is installed; otherwise it uses the discreet colour and GetString9952.
                    void RefreshNaturalStatus() {
                        bool installee = PiperVoices.IsVoiceInstalled(voixNaturelleChoisie());
                        etatNaturelle.ForeColor = installee ? Palette2.Vert : Palette2.TexteDiscret;
                        etatNaturelle.Text = Translator.Translate(installee ? StringResources.GetString9953() : StringResources.GetString9952());
                    }

                    // CheckedChanged fires both on the button that loses the check and on the one
                    // that gains it, so a single click runs the refresh twice.
                    foreach (var (bouton, _) in boutonsVoix)
                        bouton.CheckedChanged += (_, _) => RefreshNaturalStatus();
                    // Sets the label for the starting selection, since no CheckedChanged event has
                    // fired yet.
                    RefreshNaturalStatus();

                    detailsNaturelle.Controls.Add(etatNaturelle);
                    // Clamped because TrackBar.Value throws outside Minimum..Maximum; a stored 5
                    // becomes 2.
                    vitesseNaturelle.Value = System.Math.Clamp(parametres.VoixNaturelleVitesse,
                        vitesseNaturelle.Minimum, vitesseNaturelle.Maximum);
                    // Values -2 through 1 each get their own caption, and the default arm covers
                    // 2, the only other value the range allows.
                    detailsNaturelle.Controls.Add(CreateSliderLabel(vitesseNaturelle, s => {
                        return s switch
                        {
                            -2 => StringResources.GetString9941(),
                            -1 => StringResources.GetString9942(),
                             0 => StringResources.GetString1353(),
                             1 => StringResources.GetString9943(),
                             _ => StringResources.GetString696()
                        };
                    }));

                    detailsNaturelle.Controls.Add(vitesseNaturelle);
                    voixOnglet.Controls.Add(detailsNaturelle);

                    voixOnglet.Controls.Add(voixWindows);
                    var detailsVoixWindows = CreateDetailsPanel();
                    // Installed Windows voice names; the code uses Count and Contains on the
                    // result and copies it into the combo box.
                    var voixWindowsDispo     = SpeechPlayer.GetVoiceNames();
                    voix.Items.AddRange(voixWindowsDispo.Cast<object>().ToArray());
                    // Selection order: the stored name if it is installed, else the first name
                    // containing GetString8352 ignoring case, else the first name, else null when
                    // the list is empty.
                    voix.SelectedItem        = voixWindowsDispo.Contains(parametres.VoixNom)
                                                  ? parametres.VoixNom
                                                  : (voixWindowsDispo.FirstOrDefault(v => v.Contains(StringResources.GetString8352(),
                                                        System.StringComparison.OrdinalIgnoreCase))
                                                     ?? voixWindowsDispo.FirstOrDefault());
                    // With no Windows voices installed, a hint is shown along with a button that
                    // opens the system voice settings.
                    if (voixWindowsDispo.Count == 0) {
                        detailsVoixWindows.Controls.Add(CreateHint(StringResources.GetString5398()));
                        var installer = Palette2.CreateButton(Translator.Translate(StringResources.GetString5399()), 170,
                            (_, _) => SpeechPlayer.OpenVoiceSettings());
                        installer.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
                        detailsVoixWindows.Controls.Add(installer);
                    }
                    detailsVoixWindows.Controls.Add(voix);
                    // Clamped into -10..10 for the same reason as the other sliders.
                    vitesse.Value = System.Math.Clamp(parametres.VoixVitesse, vitesse.Minimum, vitesse.Maximum);
                    // Buckets by value and appends the number: -8 uses 9944, -3 uses 9945, 0 uses
                    // 9946 with no number, 2 uses 9947, 5 uses 9948, and 9 uses 9949.
                    detailsVoixWindows.Controls.Add(CreateSliderLabel(vitesse, s =>
                        s switch
                        {
                            <= -6 => StringResources.GetString9944() + s + StringResources.GetString381(),
                            < 0   => StringResources.GetString9945() + s + StringResources.GetString381(),
                            0     => StringResources.GetString9946(),
                            <= 3  => StringResources.GetString9947() + s + StringResources.GetString381(),
                            <= 6  => StringResources.GetString9948() + s + StringResources.GetString381(),
                            _     => StringResources.GetString9949() + s + StringResources.GetString381()
                         }));
                    detailsVoixWindows.Controls.Add(vitesse);
                    detailsVoixWindows.Controls.Add(CreateHint(StringResources.GetString5400()));
                    voixOnglet.Controls.Add(detailsVoixWindows);

                    voixOnglet.Controls.Add(voixPremium);
                    var detailsVoixPremium = CreateDetailsPanel();
                    voixOpenRouter.Items.AddRange(SpeechPlayer.VoixPremium.Cast<object>().ToArray());
                    // Keeps the stored premium voice if it is still in the list, otherwise selects
                    // the first entry.
                    voixOpenRouter.SelectedItem = SpeechPlayer.VoixPremium.Contains(parametres.VoixPremiumNom)
                                                  ? parametres.VoixPremiumNom
                                                  : SpeechPlayer.VoixPremium[0];
                    detailsVoixPremium.Controls.Add(CreateHint(StringResources.GetString5401()));
                    detailsVoixPremium.Controls.Add(voixOpenRouter);
                    vitessePremium.Value = System.Math.Clamp(parametres.VoixPremiumVitesse, vitessePremium.Minimum, vitessePremium.Maximum);
                    detailsVoixPremium.Controls.Add(CreateSliderLabel(vitessePremium, s => s switch
                    {
                        -2 => StringResources.GetString9941(),
                        -1 => StringResources.GetString9942(),
                         0 => StringResources.GetString1353(),
                         1 => StringResources.GetString9943(),
                         _ => StringResources.GetString696()
                    }));
                    detailsVoixPremium.Controls.Add(vitessePremium);
                    detailsVoixPremium.Controls.Add(CreateHint(StringResources.GetString5402()));
                    // The premium voice model text box; CollectValues substitutes GetString1547
                    // when its trimmed text equals GetString138.
                    modeleVoix.Text = parametres.VoixPremiumModele;
                    detailsVoixPremium.Controls.Add(modeleVoix);
                    voixOnglet.Controls.Add(detailsVoixPremium);
                    var resultatEssai = new System.Windows.Forms.Label {
                        AutoSize = true,
                        MaximumSize = new System.Drawing.Size(420, 0),
                        Font = new System.Drawing.Font(StringResources.GetString162(), 9f),
                        Margin = new System.Windows.Forms.Padding(0, 0, 0, 6)
                    };
                    // Declared as null first so the async handler can refer to the button it
                    // belongs to.
                    System.Windows.Forms.Button essayer = null;
                    essayer = Palette2.CreateButton(Translator.Translate(StringResources.GetString5403()), 120, async (_, _) => {
                        // Disabled while the trial runs so it cannot overlap with itself.
                        essayer.Enabled = false;
                        resultatEssai.ForeColor = Palette2.TexteDiscret;
                        // The preliminary message depends on the engine: GetString11597 for
                        // premium, GetString11596 for a natural voice that is not installed yet,
                        // and GetString138 otherwise.
                        resultatEssai.Text = voixPremium.Checked
                            ? Translator.Translate(StringResources.GetString11597())
                            : voixNaturelle.Checked && !PiperVoices.IsVoiceInstalled(voixNaturelleChoisie()) ? Translator.Translate(StringResources.GetString11596()) : StringResources.GetString138();
                        // SaveCurrentChoices writes the form's current values to settings before
                        // speaking, so the trial hears the unconfirmed choices, and those values
                        // stay saved even if the dialog is then cancelled.
                        string erreur = await SpeechPlayer.SpeakAsync(StringResources.GetString11598(), SaveCurrentChoices());
                        // The form may have been closed during the await; in that case nothing is
                        // updated and the button stays disabled.
                        if (!IsDisposed) {
                            // Reads the install status again after the attempt.
                            RefreshNaturalStatus();
                            // No error string counts as success (green); any error is shown in
                            // orange after the translated GetString11125 prefix.
                            resultatEssai.ForeColor = erreur == null
                                ? Palette2.Vert
                                : Palette2.Orange;
                            resultatEssai.Text = erreur == null
                                ? voixPremium.Checked ? Translator.Translate(StringResources.GetString11599()) : StringResources.GetString138()
                                : Translator.Translate(StringResources.GetString11125()) + Translator.Translate(erreur);
                            essayer.Enabled = true;
                        }
                    });
                    essayer.Margin = new System.Windows.Forms.Padding(0, 2, 0, 2);
                    voixOnglet.Controls.Add(essayer);
                    voixOnglet.Controls.Add(resultatEssai);
                    // Saved only by Confirm, not by CollectValues, so a trial does not persist it.
                    auto.Checked = parametres.VoixAuto;
                    voixOnglet.Controls.Add(auto);
                    // The voice hotkey row; GetString1570 is shown when the stored hotkey does not
                    // parse.
                    voixOnglet.Controls.Add(CreateHotkeyRow(StringResources.GetString5404(), touche, parametres.VoixTouche, StringResources.GetString1570()));
                    voixOnglet.Controls.Add(CreateHint(StringResources.GetString5405()));

                    // ─── Dictée ──────────────────────────────────────────────
                    dicteeOnglet.Controls.Add(CreateHeading(StringResources.GetString5406()));
                    dicteeOnglet.Controls.Add(aideDictee);
                    // Like the voice engines, each dictation radio is checked only on an exact
                    // match with DicteeMoteur.
                    dicteeIntegree.Checked = parametres.DicteeMoteur == StringResources.GetString1351();
                    dicteeWindows.Checked = parametres.DicteeMoteur == StringResources.GetString670();
                    dicteePremium.Checked = parametres.DicteeMoteur == StringResources.GetString1343();
                    dicteeOnglet.Controls.Add(dicteeIntegree);
                    var detailsIntegree = CreateDetailsPanel();
                    detailsIntegree.Controls.Add(CreateHint(StringResources.GetString5407()));
                    // Both radios come from one comparison, so exactly one of them starts checked:
                    // rapid when the stored precision equals GetString696, precise otherwise.
                    precisionPrecise.Checked = parametres.DicteePrecision != StringResources.GetString696();
                    precisionRapide.Checked = parametres.DicteePrecision == StringResources.GetString696();
                    var voiePrecision = new System.Windows.Forms.FlowLayoutPanel {
                        FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
                        WrapContents = false, AutoSize = true,
                        Margin = new System.Windows.Forms.Padding(0, 0, 0, 2)
                    };
                    voiePrecision.Controls.AddRange(new System.Windows.Forms.Control[] { precisionPrecise, precisionRapide });
                    detailsIntegree.Controls.Add(voiePrecision);
                    var etatIntegree = new System.Windows.Forms.Label {
                        AutoSize    = true,
                        MaximumSize = new System.Drawing.Size(420, 0),
                        Font        = new System.Drawing.Font(StringResources.GetString162(), 9f),
                        Margin      = new System.Windows.Forms.Padding(0, 2, 0, 6)
                    };
                    // Shows whether the Whisper model for the current Precision is installed,
                    // using the same colour scheme as the natural voice status.
                    void RefreshBuiltInStatus() {
                        bool installe = WhisperEngine.IsModelInstalled(Precision);
                        etatIntegree.ForeColor = installe ? Palette2.Vert : Palette2.TexteDiscret;
                        etatIntegree.Text = Translator.Translate(installe ? StringResources.GetString9953() : StringResources.GetString9954());
                    }

                    // Only precisionRapide is hooked; because the two radios share a group, any
                    // change flips its Checked state, so this one handler covers both.
                    precisionRapide.CheckedChanged += (_, _) => RefreshBuiltInStatus();
                    RefreshBuiltInStatus();
                    detailsIntegree.Controls.Add(etatIntegree);
                    dicteeOnglet.Controls.Add(detailsIntegree);
                    dicteeOnglet.Controls.Add(dicteeWindows);
                    var detailsDicteeWindows = CreateDetailsPanel();
                    // The Windows dictation details hold only a hint, because that engine has no
                    // settings of its own here.
                    detailsDicteeWindows.Controls.Add(CreateHint(StringResources.GetString5408()));
                    dicteeOnglet.Controls.Add(detailsDicteeWindows);

                    dicteeOnglet.Controls.Add(dicteePremium);
                    var detailsDicteePremium = CreateDetailsPanel();
                    detailsDicteePremium.Controls.Add(CreateHint(StringResources.GetString5409()));
                    // CollectValues and Confirm both substitute GetString1573 when this text trims
                    // to GetString138.
                    modele.Text = parametres.DicteeModele;
                    detailsDicteePremium.Controls.Add(modele);
                    dicteeOnglet.Controls.Add(detailsDicteePremium);

                    // Le micro ne vaut que pour les deux dictées qui enregistrent — la
                    // dictée Windows est celle du système et n'en a pas de propre.
                    dicteeOnglet.Controls.Add(CreateHeading(StringResources.GetString5410()));
                    var detailsMicro = CreateDetailsPanel();
                    detailsMicro.Margin = new System.Windows.Forms.Padding(0, 0, 0, 4);
                    // The default entry is inserted before the device names, which produces the
                    // index shift by one.
                    micro.Items.Add(Translator.Translate(StringResources.GetString5411()));
                    micro.Items.AddRange(Dictation.GetMicrophoneNames().Cast<object>().ToArray());
                    // A stored -1 selects the default entry at index 0; a stored 7 with three
                    // microphones (Count 4) clamps to index 3.
                    micro.SelectedIndex = System.Math.Clamp(parametres.DicteeMicro + 1, 0, micro.Items.Count - 1);
                    detailsMicro.Controls.Add(micro);
                    detailsMicro.Controls.Add(CreateHint(StringResources.GetString5412()));
                    modeDictee.Items.AddRange(new object[] { StringResources.GetString1548(), StringResources.GetString1549() });
                    // If the stored mode is neither item, nothing is selected, and Confirm then
                    // saves GetString1548.
                    modeDictee.SelectedItem = parametres.DicteeMode;
                    // Changes only the displayed text: GetString1549 shows as GetString9951, and
                    // anything else as GetString9950.
                    modeDictee.Format += (_, e) =>
                        e.Value = Translator.Translate(e.ListItem as string == StringResources.GetString1549() ? StringResources.GetString9951() : StringResources.GetString9950());
                    detailsMicro.Controls.Add(modeDictee);
                    var voiePointsMicro = new System.Windows.Forms.FlowLayoutPanel {
                        AutoSize = true, WrapContents = false,
                        Margin = new System.Windows.Forms.Padding(0, 6, 0, 0)
                    };
                    // Clamped to the same bounds as the control's Minimum and Maximum, which
                    // avoids the out-of-range exception.
                    silenceDictee.Value = System.Math.Clamp(parametres.DicteeSilence, 1, 15);
                    seuilDictee.Value = System.Math.Clamp(parametres.DicteeSeuil, 1, 50);
                    voiePointsMicro.Controls.AddRange(new System.Windows.Forms.Control[] {
                        new System.Windows.Forms.Label {
                            Text = Translator.Translate(StringResources.GetString5413()),
                            AutoSize = true, Margin = new System.Windows.Forms.Padding(0, 5, 4, 0)
                        },
                        silenceDictee,
                        new System.Windows.Forms.Label {
                            Text = Translator.Translate(StringResources.GetString5414()),
                            AutoSize = true, Margin = new System.Windows.Forms.Padding(4, 5, 4, 0)
                        },
                        seuilDictee,
                        new System.Windows.Forms.Label {
                            Text = StringResources.GetString5415(),
                            AutoSize = true, Margin = new System.Windows.Forms.Padding(2, 5, 0, 0)
                        }
                    });
                    detailsMicro.Controls.Add(voiePointsMicro);
                    detailsMicro.Controls.Add(CreateHint(StringResources.GetString5416()));
                    dicteeOnglet.Controls.Add(detailsMicro);
                    var resultatMicro = new System.Windows.Forms.Label {
                        AutoSize = true, MaximumSize = new System.Drawing.Size(420, 0),
                        ForeColor = Palette2.TexteDiscret,
                        Font = new System.Drawing.Font(StringResources.GetString162(), 9f),
                        Margin = new System.Windows.Forms.Padding(0, 2, 0, 6)
                    };
                    // Declared as null first so the async handler can disable and re-enable its
                    // own button.
                    System.Windows.Forms.Button testerMicro = null;
                    testerMicro = Palette2.CreateButton(Translator.Translate(StringResources.GetString5417()), 190, async (_, _) => {
                        // The premium engine with no key typed and none stored exits early with a
                        // warning; the button is not disabled on this path.
                        if (dicteePremium.Checked && Cle == StringResources.GetString138()) {
                            resultatMicro.ForeColor = Palette2.Orange;
                            resultatMicro.Text = Translator.Translate(StringResources.GetString11600());
                            return;
                        }
                        testerMicro.Enabled = false;
                        resultatMicro.ForeColor = Palette2.Vert;
                        // The built-in engine without its model installed gets message 11601;
                        // every other case gets 11126.
                        resultatMicro.Text = Translator.Translate(dicteeIntegree.Checked && !WhisperEngine.IsModelInstalled(Precision) ? StringResources.GetString11601() : StringResources.GetString11126());
                        try {
                            // The device index is the list index minus one. Windows dictation gets
                            // null settings, while the other engines get freshly saved current
                            // choices; the call returns the number of attempts and the recognised
                            // text.
                            var (essais, texte) = await Dictation.MeasureMicrophone(micro.SelectedIndex - 1,
                                dicteeWindows.Checked ? null : SaveCurrentChoices());
                            RefreshBuiltInStatus();
                            string moteur = Translator.Translate(dicteeIntegree.Checked
                                ? StringResources.GetString11602() : StringResources.GetString3956());
                            // A null text becomes GetString138 after the trim, so entendu is never
                            // null.
                            string entendu = texte?.Trim() ?? StringResources.GetString138();
                            // Treated as empty only when nothing was heard within fewer than two
                            // attempts.
                            bool vide = entendu == StringResources.GetString138() && essais < 2;
                            // Orange for the empty case, or when text came back but trimmed to
                            // GetString138; green otherwise.
                            resultatMicro.ForeColor = (vide || (texte != null && entendu == StringResources.GetString138()))
                                ? Palette2.Orange : Palette2.Vert;
                            // Four outcomes: the heard text in quotes with the attempt count; the
                            // empty case; a null text; and text that trimmed to nothing, which
                            // also names the engine.
                            resultatMicro.Text = entendu != StringResources.GetString138()
                                ? Translator.Translate(dicteeIntegree.Checked ? StringResources.GetString11610() : StringResources.GetString11609()) + StringResources.GetString2176() + entendu + StringResources.GetString614()
                                  + Translator.Translate(StringResources.GetString11611() + essais + StringResources.GetString405())
                                : vide
                                    ? Translator.Translate(StringResources.GetString11607() + essais + StringResources.GetString11608())
                                    : texte == null
                                        ? Translator.Translate(StringResources.GetString11603() + essais + StringResources.GetString408())
                                        : Translator.Translate(StringResources.GetString11604() + essais + StringResources.GetString11605() + moteur + StringResources.GetString11606());
                        } catch (System.Exception ex) when (dicteeIntegree.Checked) {
                            // With the built-in engine selected, the filter catches every
                            // exception type, reports it, and shows a fixed message.
                            ErrorReporter.Report(ex, false);
                            resultatMicro.ForeColor = Palette2.Orange;
                            resultatMicro.Text = Translator.Translate(StringResources.GetString11612());
                        } catch (System.Exception ex) when (ex is System.Net.Http.HttpRequestException
                                                               or System.InvalidOperationException
                                                               or System.Text.Json.JsonException
                                                               or System.Threading.Tasks.TaskCanceledException
                                                               or NAudio.MmException) {
                            // For the other engines, only these listed exception types are caught,
                            // and their message is appended to GetString11613.
                            resultatMicro.ForeColor = Palette2.Orange;
                            resultatMicro.Text = Translator.Translate(StringResources.GetString11613()) + ex.Message;
                        } finally {
                            // Runs on success and on caught errors; the IsDisposed check skips
                            // re-enabling once the form has been closed.
                            if (!testerMicro.IsDisposed) testerMicro.Enabled = true;
                        }
                    });
                    testerMicro.Margin = new System.Windows.Forms.Padding(0, 4, 0, 2);
                    dicteeOnglet.Controls.Add(testerMicro);
                    dicteeOnglet.Controls.Add(resultatMicro);
                    dicteeOnglet.Controls.Add(CreateHotkeyRow(StringResources.GetString5418(), toucheDictee, parametres.DicteeTouche, StringResources.GetString1571()));
                    dicteeOnglet.Controls.Add(CreateHint(StringResources.GetString5419()));
                    // ─── Onglet Clé ──────────────────────────────────────────
                    cleOnglet.Controls.Add(CreateHeading(StringResources.GetString5420()));
                    var voieCle = new System.Windows.Forms.FlowLayoutPanel {
                        FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
                        WrapContents = false, AutoSize = true,
                        Margin = new System.Windows.Forms.Padding(0, 0, 0, 4)
                    };
                    var etatCle = new System.Windows.Forms.Label {
                        AutoSize = true, ForeColor = Palette2.Vert,
                        Font = new System.Drawing.Font(StringResources.GetString162(), 9.5f),
                        Margin = new System.Windows.Forms.Padding(0, 2, 0, 6)
                    };
                    // Created with an empty handler; the Click handler that switches to key
                    // editing is attached a few lines below.
                    var changer = Palette2.CreateButton(Translator.Translate(StringResources.GetString3940()), 140, (_, _) => { });
                    changer.Margin = new System.Windows.Forms.Padding(0, 0, 0, 6);
                    // Shows GetString138 when no key is stored; otherwise shows the prefix and the
                    // last up to four characters, so a 10-character key shows 4 and a 3-character
                    // key shows all 3.
                    etatCle.Text = cleEnregistree == StringResources.GetString138()
                        ? StringResources.GetString138()
                        : Translator.Translate(StringResources.GetString4374()) + StringResources.GetString5421() + cleEnregistree[^System.Math.Min(4, cleEnregistree.Length)..];
                    // With a stored key, false shows the status and the change button and hides
                    // the box, while true swaps them; with no stored key, the box is visible and
                    // the status hidden either way.
                    void SetKeyEditing(bool edition) {
                        etatCle.Visible = changer.Visible = !edition && cleEnregistree != StringResources.GetString138();
                        cle.Visible = edition || cleEnregistree == StringResources.GetString138();
                    }
                    changer.Click += (_, _) => {
                        SetKeyEditing(true);
                        cle.Focus();
                    };
                    voieCle.Controls.Add(etatCle);
                    voieCle.Controls.Add(changer);
                    voieCle.Controls.Add(cle);
                    var resultatCle = new System.Windows.Forms.Label {
                        AutoSize = true, MaximumSize = new System.Drawing.Size(420, 0),
                        Font = new System.Drawing.Font(StringResources.GetString162(), 9f),
                        Margin = new System.Windows.Forms.Padding(0, 2, 0, 4)
                    };
                    System.Windows.Forms.Button testerCle = null;
                    // Tests Cle, meaning the typed key or else the stored one, without saving
                    // anything first.
                    testerCle = Palette2.CreateButton(Translator.Translate(StringResources.GetString5422()), 150, async (_, _) => {
                        testerCle.Enabled = false;
                        resultatCle.ForeColor = Palette2.TexteDiscret;
                        resultatCle.Text = Translator.Translate(StringResources.GetString11614());
                        var (valide, message) = await SpeechPlayer.TestPremiumAccess(Cle);
                        // As with the other trials, the result is dropped if the dialog closed
                        // during the await.
                        if (!IsDisposed) {
                            resultatCle.ForeColor = valide ? Palette2.Vert : Palette2.Orange;
                            resultatCle.Text = Translator.Translate(message);
                            testerCle.Enabled = true;
                        }
                    });
                    testerCle.Margin = new System.Windows.Forms.Padding(0, 4, 0, 2);
                    voieCle.Controls.Add(testerCle);
                    voieCle.Controls.Add(resultatCle);
                    voieCle.Controls.Add(OpenRouterLinks.BuildCreditLinksPanel());
                    voieCle.Controls.Add(CreateHint(StringResources.GetString4229()));
                    cleOnglet.Controls.Add(voieCle);
                    // Starts in display mode, so a stored key is masked behind its last characters
                    // until the user clicks the change button.
                    SetKeyEditing(false);

                    // Covers both pages: it dims each engine's details unless that engine is
                    // selected, keeps the microphone section active for every engine except
                    // Windows dictation, and updates the dictation hint.
                    void RefreshDictationHelp() {
                        SetSectionEnabled(detailsVoixWindows, voixWindows.Checked);
                        SetSectionEnabled(detailsNaturelle, voixNaturelle.Checked);
                        SetSectionEnabled(detailsVoixPremium, voixPremium.Checked);
                        SetSectionEnabled(detailsIntegree, dicteeIntegree.Checked);
                        SetSectionEnabled(detailsDicteeWindows, dicteeWindows.Checked);
                        SetSectionEnabled(detailsDicteePremium, dicteePremium.Checked);
                        SetSectionEnabled(detailsMicro, !dicteeWindows.Checked);
                        string moteur = MoteurDictee;
                        // The hint text and accent colour both come from StatusDisplay for the
                        // current MoteurDictee value.
                        aideDictee.Text = StatusDisplay.LocalizedHint(moteur);
                        aideDictee.ForeColor = StatusDisplay.AccentColor(moteur);
                    }

                    // Each radio group raises CheckedChanged twice per switch (old and new
                    // button), so the refresh runs twice; it only sets state, so the result is the
                    // same.
                    voixNaturelle.CheckedChanged += (_, _) => RefreshDictationHelp();
                    voixWindows.CheckedChanged += (_, _) => RefreshDictationHelp();
                    voixPremium.CheckedChanged += (_, _) => RefreshDictationHelp();
                    dicteeIntegree.CheckedChanged += (_, _) => RefreshDictationHelp();
                    dicteeWindows.CheckedChanged += (_, _) => RefreshDictationHelp();
                    dicteePremium.CheckedChanged += (_, _) => RefreshDictationHelp();
                    // Applies the starting dimming before the form is shown.
                    RefreshDictationHelp();

                    var onglets = new System.Windows.Forms.FlowLayoutPanel {
                        AutoSize = true, WrapContents = false,
                        Margin = new System.Windows.Forms.Padding(0, 0, 0, 6)
                    };
                    (string Nom, System.Windows.Forms.FlowLayoutPanel Page)[] pages = {
                        (StringResources.GetString5423(), voixOnglet), (StringResources.GetString5424(), dicteeOnglet),
                        (StringResources.GetString5425(), cleOnglet)
                    };
                    var boutonsOnglets = new System.Collections.Generic.List<System.Windows.Forms.Button>();
                    // The loop variable is copied into index because the for variable is a single
                    // variable shared by every closure; without the copy, every button would call
                    // ShowTab with pages.Length.
                    for (int rang = 0; rang < pages.Length; rang++) {
                        int index = rang;
                        // ShowTab is a local function declared further down; C# allows calling it
                        // here, and it runs only on click or through the explicit call after its
                        // declaration.
                        var bouton = Palette2.CreateButton(Translator.Translate(pages[rang].Nom), 0, (_, _) => ShowTab(index));
                        bouton.AutoSize = true; bouton.MinimumSize = new System.Drawing.Size(0, 34);
                        bouton.Padding = new System.Windows.Forms.Padding(10, 0, 10, 0);
                        bouton.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
                        boutonsOnglets.Add(bouton);
                        onglets.Controls.Add(bouton);
                    }

                    onglets.Margin = new System.Windows.Forms.Padding(22, 12, 22, 8);
                    var barreOnglets = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, AutoSize = true, BackColor = Palette2.Fond };
                    barreOnglets.Controls.Add(onglets);

                    // All pages are in the layout from the start; ShowTab toggles their Visible
                    // flags instead of adding and removing them.
                    foreach (var (_, page) in pages) lignePages.Controls.Add(page);
                    // Records the tab in the static field, shows only that page, and styles its
                    // button (dark green fill, green border, white text) while the others get
                    // block colours.
                    void ShowTab(int actif) {
                        dernierOnglet = actif;
                        // Suspends layout so the visibility changes and restyling reflow once at
                        // ResumeLayout instead of once per change.
                        SuspendLayout();
                        for (int i = 0; i < pages.Length; i++) {
                            pages[i].Page.Visible = i == actif;
                            boutonsOnglets[i].BackColor = i == actif
                                ? System.Drawing.Color.FromArgb(38, 66, 42)
                                : Palette2.FondBloc;
                            boutonsOnglets[i].FlatAppearance.BorderColor = i == actif ? Palette2.Vert : Palette2.Gris;
                            boutonsOnglets[i].ForeColor = i == actif ? System.Drawing.Color.White : Palette2.TexteDiscret;
                        }

                        ResumeLayout();
                    }

                    // Reopens on the tab used last, clamped in case the stored index is out of
                    // range.
                    ShowTab(System.Math.Clamp(dernierOnglet, 0, pages.Length - 1));
                    var valider = Palette2.CreateButton(Translator.Translate(StringResources.GetString209()), 130, valider_Click);
                    valider.BackColor = System.Drawing.Color.FromArgb(56, 142, 60);
                    valider.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(95, 208, 104);
                    var annuler = Palette2.CreateButton(Translator.Translate(StringResources.GetString210()), 110, annuler_Click);
                    var boutons = new System.Windows.Forms.FlowLayoutPanel {
                        Dock = System.Windows.Forms.DockStyle.Bottom, Height = 58, Padding = new System.Windows.Forms.Padding(22, 10, 22, 0),
                        BackColor = Palette2.Barre
                    };
                    // The confirm button is placed before cancel in the bottom bar.
                    boutons.Controls.AddRange(new System.Windows.Forms.Control[] { valider, annuler });

                    var corps = new System.Windows.Forms.Panel {
                        Dock = System.Windows.Forms.DockStyle.Fill,
                        AutoScroll = true, BackColor = Palette2.Fond
                    };
                    corps.Controls.Add(lignePages);
                    // Docking handles the last-added controls first, so the bottom buttons and top
                    // tab bar claim their edges and corps fills the space left between them.
                    Controls.Add(corps);
                    Controls.Add(barreOnglets);
                    Controls.Add(boutons);

                    // Walks the whole control tree; combo boxes, numeric boxes and sliders get a
                    // wheel handler that cancels their own value change and scrolls corps instead.
                    void HookMouseWheel(System.Windows.Forms.Control parent) {
                        foreach (System.Windows.Forms.Control enfant in parent.Controls) {
                            if (enfant is System.Windows.Forms.ComboBox or System.Windows.Forms.NumericUpDown or System.Windows.Forms.TrackBar)
                                enfant.MouseWheel += (_, ev) => {
                                    // Setting Handled stops the control from stepping its value on
                                    // the wheel.
                                    if (ev is System.Windows.Forms.HandledMouseEventArgs manipulé)
                                        manipulé.Handled = true;
                                    // AutoScrollPosition reads back negative; at scroll offset 200
                                    // it reads -200, and a wheel-up Delta of 120 sets it to 200 -
                                    // 120 = 80.
                                    corps.AutoScrollPosition = new System.Drawing.Point(
                                        0, -corps.AutoScrollPosition.Y - ev.Delta);
                                };
                            // Recursion also reaches the children of the controls just hooked,
                            // such as the panels nested inside details sections.
                            HookMouseWheel(enfant);
                        }
                    }

                    HookMouseWheel(lignePages);
                    // Moving focus to the scroll panel on hover lets wheel events over the body
                    // reach it.
                    corps.MouseEnter += (_, _) => corps.Focus();
                    lignePages.MouseEnter += (_, _) => corps.Focus();
                    Shown += (_, _) => corps.Focus();
            // Enter runs valider_Click and thus Confirm, and Escape runs annuler_Click.
            AcceptButton = valider;
            CancelButton = annuler;
            // Stops any trial speech still playing once the dialog is closed.
            FormClosed += (_, _) => SpeechPlayer.StopSpeech();
        }

        protected override void OnLoad(System.EventArgs e) {
            base.OnLoad(e);

            System.Drawing.Rectangle zone = System.Windows.Forms.Screen.FromControl(this).WorkingArea;
            // Nothing happens if the window fits within the working area minus 40 pixels; a
            // 720-pixel-high window on a 700-pixel area exceeds 660 and is adjusted.
            if (Height <= zone.Height - 40) return;
            int largeur = Width;
            // Auto-sizing is turned off so the explicit Size below sticks, and auto-scroll shows a
            // scrollbar over the clipped content.
            this.AutoSize = false;
            this.AutoScroll = true;
            // Width grows by the scrollbar width so the scrollbar does not cover content, and
            // height becomes the working height minus 40.
            Size = new System.Drawing.Size(largeur + System.Windows.Forms.SystemInformation.VerticalScrollBarWidth, zone.Height - 40);
            // Places the top edge 20 pixels below the working area's top and keeps the left edge
            // no further left than the area.
            Location = new System.Drawing.Point(System.Math.Max(zone.Left, Location.X), zone.Top + 20);
        }

        /// <summary>
        /// The trimmed typed key when it differs from GetString138, otherwise the key stored at
        /// open.
        /// </summary>
        private string Cle => cle.Text.Trim() != StringResources.GetString138() ? cle.Text.Trim() : cleEnregistree;

        /// <summary>
        /// Shared by SaveCurrentChoices for the trials and by Confirm; it gathers every value both
        /// paths need, and Confirm adds the rest.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> CollectValues() {
            var valeurs = new System.Collections.Generic.Dictionary<string,string> {
                [StringResources.GetString1425()] = voixPremium.Checked ? StringResources.GetString217() : StringResources.GetString216(),
                [StringResources.GetString1450()] = voix.SelectedItem as string ?? StringResources.GetString138(),
                [StringResources.GetString1433()] = vitesse.Value.ToString(),
                [StringResources.GetString1496()] = voixOpenRouter.SelectedItem as string ?? SpeechPlayer.VoixPremium[0],
                [StringResources.GetString1521()] = modeleVoix.Text.Trim() == StringResources.GetString138() ? StringResources.GetString1547() : modeleVoix.Text.Trim(),
                [StringResources.GetString1418()] = vitessePremium.Value.ToString(),
                [StringResources.GetString1473()] = touche.Text,
                [StringResources.GetString1406()] = toucheDictee.Text,
                [StringResources.GetString1410()] = modele.Text.Trim() == StringResources.GetString138() ? StringResources.GetString1573() : modele.Text.Trim(),
                [StringResources.GetString1409()] = MoteurDictee,
                [StringResources.GetString1497()] = Precision,
                [StringResources.GetString1472()] = voixNaturelle.Checked ? StringResources.GetString1353() : voixWindows.Checked ? StringResources.GetString670() : StringResources.GetString1343(),
                [StringResources.GetString1380()] = voixNaturelleChoisie().Cle,
                [StringResources.GetString1526()] = vitesseNaturelle.Value.ToString(),
                [StringResources.GetString1434()] = (micro.SelectedIndex - 1).ToString()
            };
            // On ne pousse dans les valeurs que sur saisie explicite, pour ne pas
            // effacer une clé déjà enregistrée par inadvertance à la validation.
            if (cle.Text.Trim() != StringResources.GetString138())
                valeurs[StringResources.GetString1357()] = cle.Text.Trim();
            // The key entry is present only when something was typed, so saving without a typed
            // key keeps the stored one.
            return valeurs;
        }

        /// <summary>
        /// Saves, then reloads, so the trials get an AppSettings object that reflects the
        /// unconfirmed form values.
        /// </summary>
        private AppSettings SaveCurrentChoices() {
            AppSettings.SaveOverrides(CollectValues());
            return AppSettings.LoadSettings();
        }

        private void Confirm() {
            // A premium voice or premium dictation with no typed and no stored key shows a message
            // and returns, leaving the dialog open.
            if ((voixPremium.Checked || dicteePremium.Checked) && Cle == StringResources.GetString138()) {
                MessageDialog.Ask(this, StringResources.GetString5426(), Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            // Starts from the shared values and adds entries that only confirmation writes: the
            // auto flag, the premium-dictation flag, the mode, silence, threshold, and the
            // GetString1471 entry.
            var valeurs = CollectValues();
            valeurs[StringResources.GetString1373()] = auto.Checked ? StringResources.GetString217() : StringResources.GetString216();
            valeurs[StringResources.GetString1384()] = dicteePremium.Checked ? StringResources.GetString217() : StringResources.GetString216();
            valeurs[StringResources.GetString1474()] = modeDictee.SelectedItem as string ?? StringResources.GetString1548();
            // Truncates the decimal to an int; with no decimal places shown, the value is already
            // whole.
            valeurs[StringResources.GetString1381()] = ((int)silenceDictee.Value).ToString();
            valeurs[StringResources.GetString1422()] = ((int)seuilDictee.Value).ToString();
            // Writes the same value CollectValues already placed under this key.
            valeurs[StringResources.GetString1410()] = modele.Text.Trim() == StringResources.GetString138() ? StringResources.GetString1573() : modele.Text.Trim();
            valeurs[StringResources.GetString1471()] = StringResources.GetString217();
            // One save call holds everything, so the trial saves and this final save go through
            // the same override mechanism.
            AppSettings.SaveOverrides(valeurs);

            // Setting DialogResult on a modal form closes it and makes OpenModal return true.
            DialogResult = System.Windows.Forms.DialogResult.OK;
        }

        /// <summary>
        /// Section title in white at 12 points; Translate runs here, so callers pass untranslated
        /// resource text.
        /// </summary>
        internal static System.Windows.Forms.Label CreateHeading(string texte) => new System.Windows.Forms.Label {
            Text = Translator.Translate(texte), AutoSize = true,
            Font = new System.Drawing.Font(StringResources.GetString164(), 12f),
            ForeColor = System.Drawing.Color.White,   // titres de section blancs
            Margin = new System.Windows.Forms.Padding(0, 10, 0, 4)
        };

        /// <summary>
        /// A MaximumSize of 420 wide and 0 high wraps the hint at 420 pixels and lets it grow
        /// downward.
        /// </summary>
        internal static System.Windows.Forms.Label CreateHint(string texte) => new System.Windows.Forms.Label {
            Text = Translator.Translate(texte), AutoSize = true,
            MaximumSize = new System.Drawing.Size(420, 0),
            ForeColor = Palette2.TexteDiscret,
            Font = new System.Drawing.Font(StringResources.GetString162(), 9f),
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 6)
        };

        /// <summary>
        /// Indents engine details 20 pixels under their radio; SetSectionEnabled later dims panels
        /// built this way.
        /// </summary>
        internal static System.Windows.Forms.FlowLayoutPanel CreateDetailsPanel() => new() {
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            WrapContents  = false,
            AutoSize      = true,
            Margin        = new System.Windows.Forms.Padding(20, 0, 0, 4)
        };

        /// <summary>
        /// Subscribes to ValueChanged and also writes the caption once immediately, so the caption
        /// matches whatever Value the slider holds at the time of the call.
        /// </summary>
        internal static System.Windows.Forms.Label CreateSliderLabel(System.Windows.Forms.TrackBar regle, System.Func<int, string> nom) {
            var etiquette = new System.Windows.Forms.Label {
                AutoSize  = true,
                ForeColor = Palette2.Vert,
                Font      = new System.Drawing.Font(StringResources.GetString164(), 9.5f),
                Margin    = new System.Windows.Forms.Padding(0, 0, 0, 2)
            };

            // The caption is the translated GetString9955 prefix followed by the caller's text for
            // the current value.
            void UpdateText() => etiquette.Text = Translator.Translate(StringResources.GetString9955()) + nom(regle.Value);
            regle.ValueChanged += (_, _) => UpdateText();
            UpdateText();
            return etiquette;
        }

        /// <summary>
        /// Fills the box from the stored hotkey, or with parDefaut when the stored hotkey parses to
        /// Keys.None, and installs key capture on it.
        /// </summary>
        internal static System.Windows.Forms.FlowLayoutPanel CreateHotkeyRow(string libelle, System.Windows.Forms.TextBox caseTouche, string valeur, string parDefaut) {
            var panel = new System.Windows.Forms.FlowLayoutPanel {
                AutoSize      = true,
                WrapContents  = false,
                Margin        = new System.Windows.Forms.Padding(0, 6, 0, 0)
            };
            panel.Controls.Add(new System.Windows.Forms.Label {
                Text      = Translator.Translate(libelle),
                AutoSize  = true,
                Margin    = new System.Windows.Forms.Padding(0, 5, 8, 0)
            });
            // When parsing fails, the default text goes into the box unparsed, and CollectValues
            // later saves the box text as shown.
            caseTouche.Text = HotkeyFilter.ParseHotkey(valeur) is var parsed && parsed != System.Windows.Forms.Keys.None
                      ? HotkeyFilter.FormatHotkey(parsed)
                      : parDefaut;
            // Every keystroke is suppressed, and the box changes only on a combination that
            // includes Ctrl or Alt: Ctrl+Shift+K is written, while plain K or Shift+K leaves the
            // box unchanged.
            caseTouche.KeyDown += (_, ev) => {
                ev.SuppressKeyPress = true;
                // A keystroke of Shift, Ctrl or Alt alone is ignored so the capture waits for the
                // main key of the combination.
                if (ev.KeyCode is System.Windows.Forms.Keys.ShiftKey or System.Windows.Forms.Keys.ControlKey
                                  or System.Windows.Forms.Keys.Menu)
                    return; // attend la touche principale
                if (ev.Modifiers.HasFlag(System.Windows.Forms.Keys.Control)
                 || ev.Modifiers.HasFlag(System.Windows.Forms.Keys.Alt)) {
                    caseTouche.Text = HotkeyFilter.FormatHotkey(ev.KeyData);
                }
            };
            panel.Controls.Add(caseTouche);
            return panel;
        }

        /// <summary>
        /// The page column has a 440-pixel minimum width so pages keep the same width whatever
        /// their content.
        /// </summary>
        internal static System.Windows.Forms.FlowLayoutPanel CreateColumn() => new() {
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            WrapContents = false, AutoSize = true,
            Margin = System.Windows.Forms.Padding.Empty,
            MinimumSize = new System.Drawing.Size(440, 0)
        };

        /// <summary>
        /// Labels are dimmed by colour instead of Enabled; panels are recursed into, and every
        /// other control is enabled or disabled.
        /// </summary>
        internal static void SetSectionEnabled(System.Windows.Forms.Control section, bool actif) {
            foreach (System.Windows.Forms.Control enfant in section.Controls) {
                if (enfant is System.Windows.Forms.Label label) {
                    // The first visit saves the label's colour in Tag via ??=, so later calls dim
                    // from that saved colour, not from an already dimmed one.
                    var clair = (System.Drawing.Color)(label.Tag ??= label.ForeColor);
                    // Dimming takes two thirds of each channel with integer division: (90, 180,
                    // 60) becomes (60, 120, 40).
                    label.ForeColor = actif ? clair : System.Drawing.Color.FromArgb(clair.R * 2 / 3, clair.G * 2 / 3, clair.B * 2 / 3);
                } else if (enfant is System.Windows.Forms.FlowLayoutPanel or System.Windows.Forms.Panel) {
                    SetSectionEnabled(enfant, actif);
                } else {
                    enfant.Enabled = actif;
                }
            }
        }

        /// <summary>
        /// The confirm button runs Confirm, which may keep the dialog open when a required key is
        /// missing.
        /// </summary>
        private void valider_Click(object sender, System.EventArgs e) => Confirm();

        /// <summary>
        /// Closing without setting DialogResult makes OpenModal return false, and nothing beyond
        /// the trials' earlier saves is written.
        /// </summary>
        private void annuler_Click(object sender, System.EventArgs e) => Close();
    }
}
