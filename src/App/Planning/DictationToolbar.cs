/*
 * Builds the row of tool buttons under a text box: drawing, generation, translation and
 * proofreading tools, a More menu, and optional dictation, read-aloud, conversation and
 * voice-settings buttons. RebuildControls picks which buttons appear from ModuleRegistry, the
 * saved AppSettings and whether ALire and Conversation are set. It runs again whenever either
 * property or the module registry changes. Text tools act on Cible, which follows an open
 * conversation's input and otherwise the box given at construction. A 300 ms timer restyles the
 * dictation and reading buttons from global engine state, and a second timer widens compact
 * buttons to their full label on hover.
 */
using AiSelection;
using Animation;
using App.Drawing;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace App.Planning;

// La barre d'outils sous un champ de texte.
internal sealed class DictationToolbar : FlowLayoutPanel
{
    /// <summary>
    /// The text box given at construction; Cible falls back to it whenever no conversation is open.
    /// </summary>
    private readonly SpellCheckTextBox cible;
    /// <summary>
    /// Settings are fetched through this delegate at each use rather than captured once, so
    /// hotkeys, language and proofreading options read at click time reflect the latest values.
    /// </summary>
    private readonly Func<AppSettings> config;
    private readonly ToolTip bulles = new();
    private readonly Button dessiner;
    private readonly Button generer;
    private readonly Button traduire;
    private readonly Button corriger;
    private readonly Button plus;
    private readonly Button dicter;
    private readonly Button lire;
    private readonly Button reglagesVoix;
    private readonly GlowButton parler;
    private readonly Panel separateurVoix;

    // La conversation ouverte dans la fenêtre voisine (si elle l'est) : les outils agissent sur
    // sa saisie, et se rabattent sur la cible initiale dès qu'elle se replie.
    private ChatPanel? conversation;

    /// <summary>
    /// Exposes the talk button so other code can reach it, for example to position or reference it.
    /// </summary>
    public Control BoutonConversation => parler;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ChatPanel? Conversation
    {
        get => conversation;
        // Setting the conversation rebuilds the row, because GetVoiceControls only includes the
        // talk button when a conversation exists.
        set { conversation = value; RebuildControls(); }
    }

    /// <summary>
    /// Resolved on every access, so a tool started while the conversation is open targets its
    /// input, and one started after it folds targets the original box.
    /// </summary>
    private SpellCheckTextBox Cible => conversation is {Ouverte: true} aa ? aa.Saisie : cible;

    // La source de la lecture vocale peut arriver après coup : sans elle, le bouton de
    // lecture est simplement absent.
    private Func<string>? aLire;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<string>? ALire
    {
        get => aLire;
        // Rebuilding is needed because GetVoiceControls only shows the read button when this
        // source is non-null.
        set { aLire = value; RebuildControls(); }
    }

    /// <summary>
    /// When true, RebuildControls keeps only the translate and correct tools, with no More button
    /// and no voice controls.
    /// </summary>
    private readonly bool texteSeulement;

    // Le trombone : joint des fichiers à la saisie.
    public static Button CreateAttachButton(SpellCheckTextBox aa)
    {
        // Static so it can serve any SpellCheckTextBox; the button is not registered in
        // textesComplets, so compact mode and hover expansion do not affect it.
        Button bouton = new IconButton(IconButton.Glyph.Trombone) {Text = StringResources.AttachButtonText()};
        bouton.Click += delegate
        {
            using OpenFileDialog ouvrir = new()
            {
                Multiselect = true,
                Title = Translator.Translate(StringResources.AttachDialogTitle()),
                Filter = Translator.Translate(StringResources.AttachFilterAllLabel()) + StringResources.AttachFilterAllPattern() +
                         Translator.Translate(StringResources.AttachFilterExtraLabel()) + StringResources.AttachFilterExtraPattern()
            };
            // A cancelled or closed dialog adds nothing and leaves focus where it was.
            if (ouvrir.ShowDialog(bouton.FindForm()) != DialogResult.OK) return;
            // Each chosen file is wrapped in a delegate, so PrepareAttachment (called with the
            // constant 26214400) runs only when Pieces.AddPaths invokes it, not while the dialog
            // result is being read.
            aa.Pieces.AddPaths(ouvrir.FileNames.Select<string, Func<string>>(fichier => () =>
                AttachmentHelper.PrepareAttachment(fichier, 26214400L)).ToList());
            aa.Focus();
        };
        return bouton;
    }

    // Un bouton d'envoi, mis en avant dès que la saisie porte du texte ou des pièces jointes.
    public static IconButton CreateSendButton(SpellCheckTextBox aa, string ab, EventHandler ac)
    {
        IconButton bouton = new IconButton(IconButton.Glyph.Envoi) {Text = ab};
        bouton.Click += ac;
        // The accent is recomputed from scratch: it is on when the trimmed text differs from
        // StringResources.GetString138() or when any attachment path is present.
        void rappel() => bouton.Accent = aa.Text.Trim() != StringResources.GetString138() ||
                                         aa.Pieces.Chemins.Any();
        // Listening to text changes and to attachment controls being added or removed keeps the
        // accent in step with both sources that can enable sending.
        aa.TextChanged += (_, _) => rappel();
        aa.Pieces.ControlAdded += (_, _) => rappel();
        aa.Pieces.ControlRemoved += (_, _) => rappel();
        return bouton;
    }

    /// <summary>
    /// Sums the visible children's widths plus their horizontal margins and the toolbar's own
    /// padding; with zero padding and two visible buttons 60 and 80 wide, each with a right margin
    /// of 6, this gives 66 + 86 = 152.
    /// </summary>
    public int CalculateContentWidth() => Padding.Horizontal + Controls.Cast<Control>()
        .Where(x => x.Visible).Sum(x => x.Width + x.Margin.Horizontal);

    private bool compact;

    // En mode compact, les boutons ne montrent que le premier mot de leur libellé.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Compact
    {
        get => compact;
        set
        {
            // Skipping an unchanged value avoids collapsing hover-expanded buttons for no reason.
            if (compact == value) return;
            // Expanded buttons are collapsed first, so every button is back in the
            // dictionary-driven state before the loop relabels it.
            compact = value; CollapseAll();
            SuspendLayout();
            // Only buttons registered in textesComplets are relabelled; the talk button and the
            // separator are left as they are.
            foreach ((Button bouton, string texte) in textesComplets)
                bouton.Text = ShortLabel(texte);
            ResumeLayout(true);
        }
    }

    /// <summary>
    /// Returns the text up to the first space, but only in compact mode and only when that space is
    /// past index 0: "Dictate now" becomes "Dictate", while a label with no space or a leading
    /// space is returned whole.
    /// </summary>
    private string ShortLabel(string aa)
    {
        if (compact)
        {
            int ab = aa.IndexOf(' ');
            if (ab > 0)
            {
                return aa[..ab];
            }
        }

        return aa;
    }

    // La largeur que prendrait la barre, compacte ou non.
    public int MeasureWidthCompact(bool aa)
    {
        // Temporarily switches the compact field directly, bypassing the Compact setter so no
        // button is collapsed or relabelled, and restores the previous value before returning.
        bool ab = compact;
        compact = aa;
        int ac = Padding.Horizontal;
        foreach (Control af in Controls.Cast<Control>())
        {
            int ak = ac;
            int ap;
            // Registered buttons are measured from the label they would show rather than their
            // current width, adding their padding, a 12-pixel allowance and their margins.
            if (af is Button ag && textesComplets.TryGetValue(ag, out string? ah))
            {
                ap = TextRenderer.MeasureText(ShortLabel(ah), ag.Font).Width +
                                      ag.Padding.Horizontal + 12 + ag.Margin.Horizontal;
            }
            else if (af is GlowButton ai)
            {
                // The talk button is measured from its preferred size, since its width depends on
                // its own text.
                ap = ai.GetPreferredSize(Size.Empty).Width + ai.Margin.Horizontal;
            }
            else
            {
                // Other children, such as the separator panel, count at their present width;
                // unlike CalculateContentWidth, hidden controls are included here.
                ap = af.Width + af.Margin.Horizontal;
            }

            ac = ak + ap;
        }

        compact = ab;
        return ac;
    }

    public override Size GetPreferredSize(Size aa)
    {
        int ab = CalculateContentWidth();
        // When the content is wider than a set maximum, sizing is handed to the base layout
        // constrained to that maximum width.
        if (MaximumSize.Width > 0 && ab > MaximumSize.Width)
        {
            return base.GetPreferredSize(new Size(MaximumSize.Width, 0));
        }

        // Height is the tallest visible child including vertical margins, or 0 when nothing is
        // visible, plus vertical padding.
        int ac = Controls.Cast<Control>()
            .Where(x => x.Visible)
            .Select(x => x.Height + x.Margin.Vertical)
            .DefaultIfEmpty(0)
            .Max();
        return new Size(ab, ac + Padding.Vertical);
    }

    public DictationToolbar(SpellCheckTextBox aa, Func<AppSettings> ab, bool ac = false)
    {
        cible = aa;
        config = ab;
        texteSeulement = ac;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // A single non-wrapping row that grows and shrinks with its buttons.
        WrapContents = false;
        Margin = Padding.Empty;
        Padding = Padding.Empty;

        dessiner = CreateToolButton(StringResources.DrawButtonText(), StringResources.DrawButtonHint(), delegate
        {
            using AnnotationDialog ceci = new(null);
            // A null bitmap means no drawing was produced, and nothing is attached.
            Bitmap? dessin = ceci.ShowAndGetResult(FindForm());
            if (dessin == null) return;
            // The capture is saved by the delegate inside the using block, which relies on
            // AddPaths invoking it before the bitmap is disposed.
            using (dessin)
            {
                Cible.Pieces.AddPaths([() => AttachmentHelper.SaveCapture(dessin,
                    StringResources.CaptureFileName())]);
            }
            Cible.Focus();
        });
        generer = CreateToolButton(StringResources.GenerateButtonText(), StringResources.GenerateButtonHint(), delegate
        {
            // The generator form receives the live config delegate and the current target, and is
            // shown modeless, owned by the toolbar's form.
            new GeneratorForm(config, Cible).Show(FindForm());
        });
        traduire = CreateToolButton(StringResources.TranslateButtonText(), StringResources.TranslateButtonHint(), (_, _) => ShowLanguageMenu());
        corriger = CreateToolButton(StringResources.CorrectButtonText(), StringResources.CorrectButtonHint(), async delegate
        {
            // Proofreading goes through RunTextActionAsync, which disables the button, replaces
            // the text and restores the button afterwards.
            await RunTextActionAsync(corriger, async texte => await Proofreader.ProofreadAsync(config(), texte));
        });
        dicter = CreateToolButton(StringResources.DictateButtonText(), StringResources.DictateButtonHint(), async delegate
        {
            await Dictation.StartDictation(Cible, config, _ => { }, false, null, null, false, null, null, null, false);
        });
        lire = CreateToolButton(StringResources.ReadButtonText(), StringResources.ReadButtonHint(), delegate
        {
            Form? fen = FindForm();
            string? texte = GetSelectedText();
            // À défaut de texte sélectionné dans un panneau visible, la lecture se rabat sur
            // la source fournie à la barre.
            texte ??= ALire?.Invoke();
            SpeechPlayer.ToggleSpeak(fen, texte, config);
        });
        // The talk button is a GlowButton rather than a tool button, so it has no short label and
        // no hover expansion.
        parler = new GlowButton {Text = Translator.Translate(StringResources.TalkButtonText()), Margin = new Padding(0, 0, 6, 0),
            Anchor = AnchorStyles.Left};
        // Does nothing when no conversation is attached.
        parler.Click += delegate { Conversation?.ShowAt(parler); };
        bulles.SetToolTip(parler, Translator.Translate(StringResources.TalkButtonHint()));
        plus = CreateToolButton(StringResources.MoreButtonText(), StringResources.MoreButtonHint(), (_, _) => ShowOptionsMenu());
        plus.ForeColor = Palette2.TexteDiscret;
        reglagesVoix = CreateToolButton(StringResources.VoiceSettingsButtonText(), StringResources.VoiceSettingsButtonHint(), delegate
        {
            VoiceSettingsForm.OpenModal(FindForm());
        });
        reglagesVoix.ForeColor = Palette2.TexteDiscret;
        // Un trait sépare les outils de texte des boutons vocaux.
        separateurVoix = new Panel
        {
            Width = 1, Height = 20, BackColor = Palette2.Gris,
            Margin = new Padding(4, 0, 10, 0), Anchor = AnchorStyles.Left
        };

        // The tooltip is rebuilt on each hover so it shows the hotkey currently in the settings,
        // not the one present at construction.
        dicter.MouseEnter += (_, _) =>
            bulles.SetToolTip(dicter, Translator.Translate(StringResources.DictateTooltip()) + StringResources.GetString314() + config().DicteeTouche);
        lire.MouseEnter += (_, _) =>
            bulles.SetToolTip(lire, Translator.Translate(StringResources.ReadTooltip()) + StringResources.GetString314() + config().VoixTouche);

        // L'état de la dictée et de la lecture se lit sur leurs boutons : un bord coloré et
        // un fond assombri de la même teinte.
        Color fondNormal = dicter.BackColor, bordNormal = dicter.FlatAppearance.BorderColor;
        // Applies a state to a button: it records the translated full label, shows it whole when
        // coloured or expanded, and otherwise shortens it. The background is the state colour with
        // each channel divided by 3, so (90, 180, 255) becomes (30, 60, 85), with white text and a
        // border in the full colour; with no colour it returns to the button's original background
        // and border.
        void marquer(Button aa, string ab, Color? couleur)
        {
            ab = Translator.Translate(ab);
            // Updating textesComplets keeps the Compact setter and hover expansion working from
            // the state-specific label.
            textesComplets[aa] = ab;
            // Un bouton coloré ou déplié montre son libellé en entier ; au repos il reprend
            // sa forme courte.
            ab = couleur.HasValue || ouvertures.ContainsKey(aa) ? ab : ShortLabel(ab);
            // Properties are only assigned when they differ, so a timer tick with no state change
            // does not trigger relayout or repainting.
            if (aa.Text != ab) aa.Text = ab;
            Color fond = couleur is {} cc ? Color.FromArgb(cc.R / 3, cc.G / 3, cc.B / 3) : fondNormal;
            if (aa.BackColor != fond) aa.BackColor = fond;
            aa.FlatAppearance.BorderColor = couleur ?? bordNormal;
            aa.ForeColor = couleur is null ? Palette2.Texte : Color.White;
        }

        // Le minuteur tient à jour l'état des boutons de dictée et de lecture.
        System.Windows.Forms.Timer veille = new() {Interval = 300};
        veille.Tick += (_, _) =>
        {
            // en is transcription in progress, aff is recording but not yet transcribing, and
            // revenant is true for 4 seconds after Dictation.WindowsOuverteLe.
            bool en = Dictation.EnTraitement, aff = Dictation.EnEnregistrement && !en,
                 revenant = DateTime.Now - Dictation.WindowsOuverteLe < TimeSpan.FromSeconds(4);
            // Cycles 0 to 3 dots every 350 ms of system uptime: at 1400 ms there are 0 dots, at
            // 1750 ms there is 1.
            string points = new string('.', (int) (Environment.TickCount64 / 350 % 4));
            // Priority runs from transcription progress, to transcribing with dots, to recording,
            // to the just-returned state, to idle. The colour is blue, red, green or none, in the
            // same order.
            marquer(dicter,
                en && WhisperEngine.Avancement is {} av ? Translator.Translate(StringResources.ProgressLabel()) + StringResources.GetString197() + av.ToString(StringResources.ProgressFormat()) :
                en ? StringResources.TranscribingText() + points :
                aff ? StringResources.RecordingText() :
                revenant ? StringResources.DictationReturnedText() :
                StringResources.DictateButtonText(),
                en ? Palette2.Bleu : aff ? Palette2.Rouge : revenant ? Palette2.Vert : null);
            // Reading shows playback progress when the voice engine reports it, otherwise a
            // reading label, and is green while playing.
            marquer(lire,
                SpeechPlayer.EnLecture && PiperVoices.Avancement is {} avLecture ? Translator.Translate(StringResources.ProgressLabel()) + StringResources.GetString197() + avLecture.ToString(StringResources.ProgressFormat()) :
                SpeechPlayer.EnLecture ? StringResources.ReadingText() :
                StringResources.ReadButtonText(),
                SpeechPlayer.EnLecture ? Palette2.Vert : null);
            // Le bouton de conversation s'allume quand la conversation est ouverte.
            parler.Allume = Conversation?.Ouverte ?? false;
        };
        // The timer starts only once the handle exists, so ticks never touch controls before they
        // can be drawn.
        HandleCreated += (_, _) => veille.Start();
        ModuleRegistry.Change += RebuildControls;
        // Unsubscribing from the static ModuleRegistry.Change stops it from keeping a disposed
        // toolbar reachable and calling RebuildControls on it.
        Disposed += (_, _) =>
        {
            ModuleRegistry.Change -= RebuildControls;
            veille.Dispose();
            bulles.Dispose();
        };
        RebuildControls();
    }

    /// <summary>
    /// Walks every descendant of the form and returns the first non-empty selection of a visible
    /// PanelBase, or null when there is none or no form.
    /// </summary>
    private string? GetSelectedText()
    {
        Form? aa = FindForm();
        if (aa == null)
        {
            return null;
        }

        return GetDescendantControls(aa).OfType<PanelBase>()
            .Where(x => x.Visible)
            .Select(x => x.Selection)
            .FirstOrDefault(x => x.Length > 0);
    }

    private Button CreateToolButton(string aa, string ab, EventHandler ac)
    {
        // Each tool button starts with its short label and registers its full label, which the
        // Compact setter, MeasureWidthCompact and hover expansion all read.
        Button ad = Palette2.CreateButton(ShortLabel(aa), 0, ac);
        textesComplets[ad] = aa;
        ad.AutoSize = true;
        ad.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        ad.MinimumSize = new Size(0, 28);
        ad.Height = 28;
        ad.Padding = new Padding(6, 0, 6, 0);
        ad.Margin = new Padding(0, 0, 6, 0);
        ad.Anchor = AnchorStyles.Left;
        // A new Font instance is created for each button.
        ad.Font = new Font(StringResources.GetString162(), 9f);
        AttachHover(ad);
        bulles.SetToolTip(ad, Translator.Translate(ab));
        return ad;
    }

    // Les outils de la barre, avec leur clé de module et leur nom dans le menu des options.
    private (string cle, Button bouton, string nom)[] Outils =>
    new[]
    {
        (StringResources.DrawToolKey(), dessiner, StringResources.DrawToolName()),
        (StringResources.GenerateToolKey(), generer, StringResources.GenerateToolName()),
        (StringResources.TranslateToolKey(), traduire, StringResources.TranslateToolName()),
        (StringResources.CorrectToolKey(), corriger, StringResources.CorrectToolName())
    };

    private void RebuildControls()
    {
        // Tools whose module is disallowed are dropped in both modes.
        List<Control> controles = texteSeulement ?
            Outils.Where(o => (o.cle == StringResources.TranslateToolKey() || o.cle == StringResources.CorrectToolKey()) &&
                              ModuleRegistry.IsModuleAllowed(o.cle))
                .Select<(string cle, Button bouton, string nom), Control>(o => o.bouton).ToList() :
            Outils.Where(o => ModuleRegistry.IsModuleAllowed(o.cle))
                .Select<(string cle, Button bouton, string nom), Control>(o => o.bouton)
                .Append(plus).Concat(GetVoiceControls()).ToList();
        SuspendLayout();
        // The row is cleared and refilled in one suspended layout, so children removed here stay
        // alive and can be added back on a later rebuild.
        Controls.Clear();
        Controls.AddRange(controles.ToArray());
        ResumeLayout();
    }

    private void ShowOptionsMenu()
    {
        // The menu is rebuilt each time it opens, so check marks always reflect the current
        // registry and settings.
        ContextMenuStrip menu = new();
        menu.Items.Add(new ToolStripMenuItem(StringResources.OptionsMenuHeader()) {Enabled = false});
        foreach ((string cle, Button _, string nom) in Outils)
        {
            ToolStripMenuItem item = new(nom)
            {
                Checked = ModuleRegistry.IsModuleAllowed(cle),
                CheckOnClick = false
            };
            // Clicking asks ModuleRegistry.Regleur to flip the module; when Regleur is null
            // nothing happens, and the row changes only through ModuleRegistry.Change.
            item.Click += (_, _) => ModuleRegistry.Regleur?.Invoke(cle, !ModuleRegistry.IsModuleAllowed(cle));
            menu.Items.Add(item);
        }
        menu.Items.Add(new ToolStripSeparator());
        // Settings are reloaded from storage instead of read through config, so the check marks
        // match what ajouter last saved.
        AppSettings boutons = AppSettings.LoadSettings();
        ajouter(StringResources.DictateButtonText(), boutons.DicteeBouton, StringResources.DictateButtonSettingKey(),
            StringResources.DictateOptionHint());
        ajouter(StringResources.ReadButtonText(), boutons.VoixBoutons, StringResources.ReadButtonSettingKey(),
            StringResources.ReadOptionHint());
        // The talk option is offered only when a conversation is attached, because the button
        // could not appear otherwise.
        if (Conversation != null)
            ajouter(StringResources.TalkButtonText(), boutons.ConversationBouton,
                StringResources.TalkButtonSettingKey(), StringResources.TalkOptionHint());
        ajouter(StringResources.VoiceSettingsOptionText(), boutons.VoixEngrenage, StringResources.VoiceSettingsSettingKey(),
            StringResources.VoiceSettingsOptionHint());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem(StringResources.OptionsMenuFooter())
        { Enabled = false });

        // Disposal is posted with BeginInvoke, so it runs after the Closed handlers finish instead
        // of inside them.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        Placement.ShowDropDownRelative(menu, plus, Point.Empty, false, true);

        // Adds a voice option checked from the loaded setting. On click it saves, under key ac,
        // the resource value chosen by the checked state captured when the menu was built, then
        // rebuilds the row.
        void ajouter(string aa, bool ab, string ac, string ad)
        {
            ToolStripMenuItem item = new(Translator.Translate(aa)) { Checked = ab };
            item.Click += (_, _) =>
            {
                AppSettings.SaveOverrides(new Dictionary<string, string>
                {
                    [ac] = ab ? StringResources.GetString216() : StringResources.GetString217()
                });
                RebuildControls();
            };
            item.ToolTipText = Translator.Translate(ad);
            menu.Items.Add(item);
        }
    }

    private void ShowLanguageMenu()
    {
        ContextMenuStrip menu = new();

        // The last language used is moved to the top and shown in bold; OrderBy is stable, so the
        // others keep their original order.
        string derniere = config().TraductionLangue;
        foreach ((string nom, string pourIA) in Proofreader.Langues.OrderBy(l => l.Item1 == derniere ? 0 : 1).ToList())
        {
            ToolStripMenuItem item = new(Translator.Translate(nom))
            {
                Font = nom == derniere ? new Font(menu.Font, FontStyle.Bold) : menu.Font
            };
            // Choosing a language first saves it as the new default, then runs translation with
            // that language's instruction string pourIA.
            item.Click += async (_, _) =>
            {
                AppSettings.SaveOverrides(new Dictionary<string, string>
                {
                    [StringResources.TranslationLanguageSettingKey()] = nom
                });
                await RunTextActionAsync(traduire, async texte => await Proofreader.ProofreadAsync(config(), texte, pourIA));
            };
            menu.Items.Add(item);
        }
        menu.Items.Add(new ToolStripSeparator());
        // Free-form instructions: an empty answer cancels, otherwise the trimmed text is passed in
        // place of a language instruction.
        menu.Items.Add(StringResources.CustomLanguageItem(), null!, async (_, _) =>
        {
            Form? fen = this.FindForm();
            string? mesConsignes = InputDialog.ShowInputDialog(fen, StringResources.GetText11758(),
                StringResources.GetText11759(),
                StringResources.GetString138(), false, false);
            if (string.IsNullOrEmpty(mesConsignes)) return;
            await RunTextActionAsync(traduire,
                async texte => await Proofreader.ProofreadAsync(config(), texte,
                mesConsignes.Trim()));
        });

        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        Placement.ShowDropDownRelative(menu, traduire, Point.Empty, false, true);
    }

    public static Panel WrapInTextFrame(TextBoxBase aa)
    {
        // Dock and margin are read before the frame is built, because the frame's constructor
        // resets the box to Fill and an empty margin; the frame then takes over the box's old
        // place.
        DockStyle ab = aa.Dock;
        Padding ac = aa.Margin;
        return new TextInputFrame(aa) {Dock = ab, Margin = ac};
    }

    private async Task RunTextActionAsync(Button aa, Func<string, Task<string>> travail)
    {
        // The target and its text are captured before any await, so the result goes back to the
        // box that was read even if the conversation opens or closes meanwhile.
        SpellCheckTextBox cible = Cible;
        // The button's current label is kept so the finally block can restore it after the busy
        // text.
        string texte = cible.Text, interdit = aa.Text;
        if (texte.Trim() == StringResources.GetString138())
        {
            cible.Focus();
            return;
        }

        aa.Enabled = false;
        aa.Text = StringResources.BusyText();
        try
        {
            string propose = await travail(texte);
            // A target disposed or edited during the request keeps the user's text, and the
            // proposal is discarded.
            if (cible.IsDisposed || cible.Text != texte)
            {
                return;
            }

            // The text is replaced only by a different proposal that is not the GetString138
            // resource value; the caret then moves to the end.
            if (propose != StringResources.GetString138() && propose != texte)
            {
                cible.Text = propose;
                cible.SelectionStart = cible.TextLength;
            }

            cible.Focus();
        }
        catch (Exception vrai) when (vrai is InvalidOperationException or HttpRequestException
            or TaskCanceledException or IOException)
        {
            ErrorReporter.Report(vrai, false);
            IdeaBoard2.MessageDialog.Ask(FindForm(), Translator.Translate(StringResources.ActionFailedMessage()) + Translator.Translate(vrai.Message),
                StringResources.GetString161(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // The button is re-enabled and relabelled whether the action succeeded, failed or was
            // discarded, unless it has been disposed in the meantime.
            if (!aa.IsDisposed)
            {
                aa.Text = interdit;
                aa.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Read from the settings on each access.
    /// </summary>
    public bool Minimise => config().MenuMinimise;

    /// <summary>
    /// A panel that hosts a text box without its native border and paints a rounded frame around
    /// it, highlighted while the box has focus.
    /// </summary>
    private sealed class TextInputFrame : Panel
    {
        private readonly TextBoxBase saisie;

        public TextInputFrame(TextBoxBase aa)
        {
            saisie = aa;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = aa.BackColor;
            // The padding insets the text box from the rounded border drawn in the margin around
            // it.
            Padding = new Padding(10, 7, 6, 7);
            aa.BorderStyle = BorderStyle.None;
            aa.Dock = DockStyle.Fill;
            aa.Margin = Padding.Empty;
            Controls.Add(aa);
            // The frame repaints on each focus change, because the border colour and thickness
            // depend on saisie.Focused.
            aa.GotFocus += (_, _) => Invalidate();
            aa.LostFocus += (_, _) => Invalidate();
            Cursor = Cursors.IBeam;
            // Clicks on the padding send focus to the text box.
            MouseDown += (_, _) => aa.Focus();
        }

        protected override void OnPaintBackground(PaintEventArgs aa)
        {
            Graphics af = aa.Graphics;
            // When no backdrop is painted, the corners are cleared with the parent's colour only
            // if it is fully opaque (alpha 255), otherwise with Palette2.Fond.
            if (!BackdropPainter.PaintIfDecorated(af, this)) af.Clear(Parent?.BackColor is {A: 255} cc ? cc : Palette2.Fond);
            af.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset keeps the antialiased border inside the control's bounds.
            RectangleF ag = new(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (GraphicsPath ah = new())
            {
                // Four 16-pixel arcs, one per corner, give corners with an 8-pixel radius.
                ah.AddArc(ag.X, ag.Y, 16, 16, 180, 90);
                ah.AddArc(ag.Right - 16, ag.Y, 16, 16, 270, 90);
                ah.AddArc(ag.Right - 16, ag.Bottom - 16, 16, 16, 0, 90);
                ah.AddArc(ag.X, ag.Bottom - 16, 16, 16, 90, 90);
                ah.CloseFigure();
                using (SolidBrush blanc = new(BackColor))
                {
                    af.FillPath(blanc, ah);
                    using Pen trait = new(saisie.Focused ? Color.FromArgb(150, Palette2.Vert) : Color.FromArgb(72, 72, 78), saisie.Focused ? 1.5f : 1f);
                    af.DrawPath(trait, ah);
                }
            }
        }
    }

    // Le libellé complet de chaque bouton.
    private readonly Dictionary<Button, string> textesComplets = new();
    /// <summary>
    /// Created on first use by StartAnimation and disposed with the toolbar.
    /// </summary>
    private System.Windows.Forms.Timer? animationSurvol;

    /// <summary>
    /// The animation state of one expanded button: its widths when closed and fully open, its
    /// progress Etat, and Vers, the direction it is heading (true for opening).
    /// </summary>
    private sealed class ButtonExpansion
    {
        public required Button Bouton;
        public int Ferme, Ouvert;
        public float Etat; // 0 replié, 1 déplié
        public bool Vers;
    }

    // Les boutons ouverts au survol, au compte pour l'animation qui les referme.
    private readonly Dictionary<Button, ButtonExpansion> ouvertures = new();

    // Au survol, le bouton se déplie jusqu'à dévoiler son libellé complet.
    private void AttachHover(Button aa)
    {
        // Entering and leaving only set the direction; a button already animating is reversed in
        // place instead of restarting.
        aa.MouseEnter += (_, _) => SetExpanded(aa, true);
        aa.MouseLeave += (_, _) => SetExpanded(aa, false);
        // Dropping the entry on dispose stops the animation from resizing a dead button.
        aa.Disposed += (_, _) => ouvertures.Remove(aa);
    }

    private void SetExpanded(Button aa, bool ab)
    {
        if (ouvertures.TryGetValue(aa, out ButtonExpansion? ouverture))
        {
            ouverture.Vers = ab;
            StartAnimation();
            return;
        }

        // A new expansion starts only on entry, in compact mode, for a registered button whose
        // full label is not already showing and that is placed in a parent.
        if (!ab || !compact || !textesComplets.TryGetValue(aa, out string? texteComplet) ||
            aa.Text == texteComplet || aa.Parent == null)
            return;
        int ferme = aa.Width;
        // The open width is the full label's measured width plus padding and a 14-pixel allowance;
        // when it is no wider than the current button, there is nothing to reveal.
        int ouvert = TextRenderer.MeasureText(texteComplet, aa.Font).Width +
                     aa.Padding.Horizontal + 14;
        if (ouvert <= ferme)
            return;
        // AutoSize is turned off and the width pinned before the full label is set, so the button
        // does not jump to its full width and the animation controls the growth.
        aa.AutoSize = false;
        aa.Width = ferme;
        // Le libellé complet dépasse le bouton : l'étiquette se laisse dépasser, au lieu
        // de le couper de son fond.
        if (aa is RevealButton qq)
            qq.Devoile = true;
        aa.Text = texteComplet;
        ouvertures[aa] = new ButtonExpansion
            { Bouton = aa, Ferme = ferme, Ouvert = ouvert, Vers = true };
        StartAnimation();
    }

    // Les boutons se déplient et se replient progressivement plutôt que de sauter
    // d'un coup à leur état cible.
    const float vitesseDepli = 0.095f;
    /// <summary>
    /// Per-tick steps: opening reaches 1 after 11 ticks (11 × 0.095 is clamped from 1.045), closing
    /// reaches 0 after 8 ticks, at the timer's nominal 15 ms.
    /// </summary>
    const float vitesseRepli = 0.13f;

    private void StartAnimation()
    {
        // With hover animation disallowed, every entry jumps to its target, and a zero-step pass
        // applies the widths and collapses closing entries at once.
        if (!EffectCatalog.IsAnimationAllowed(StringResources.HoverAnimationKey()))
        {
            foreach (ButtonExpansion o in ouvertures.Values)
                o.Etat = o.Vers ? 1 : 0;
            StepAnimation(0);
            return;
        }
        if (animationSurvol == null)
        {
            // A single timer serves all expanding buttons, and its disposal is tied to the
            // toolbar's.
            animationSurvol = new System.Windows.Forms.Timer {Interval = 15};
            animationSurvol.Tick += OnAnimationTick;
            Disposed += OnAnimationDisposed;
        }
        animationSurvol.Start();
    }

    private void StepAnimation(int aa)
    {
        bool encore = false;
        SuspendLayout();
        // Iterates over a copy because Collapse removes entries from the dictionary during the
        // loop.
        foreach (ButtonExpansion ouverture in ouvertures.Values.ToList())
        {
            ouverture.Etat = Math.Clamp(
                ouverture.Etat + aa * (ouverture.Vers ? vitesseDepli : -vitesseRepli), 0f, 1f);
            // Ease-out cubic: at Etat 0.5 the eased value is 1 − 0.5³ = 0.875, so a button going
            // from 40 to 80 pixels is 40 + round(40 × 0.875) = 75 wide.
            float doux = 1 - MathF.Pow(1 - ouverture.Etat, 3);
            int largeur = ouverture.Ferme + (int) MathF.Round(
                (ouverture.Ouvert - ouverture.Ferme) * doux);
            if (ouverture.Bouton.Width != largeur) ouverture.Bouton.Width = largeur;
            // A button that has fully closed is collapsed and removed; the timer keeps running
            // only while some entry has not reached its target.
            if (!ouverture.Vers && ouverture.Etat <= 0f)
                Collapse(ouverture);
            else if (ouverture.Vers ? ouverture.Etat < 1f : ouverture.Etat > 0f)
                encore = true;
        }
        ResumeLayout(true);
        if (!encore) animationSurvol?.Stop();
    }

    // Au changement de mode, les boutons dépliés reprennent aussitôt leur forme repliée.
    private void CollapseAll()
    {
        // Stops the timer and restores every expanded button at once, skipping the animation.
        if (ouvertures.Count == 0) return;
        animationSurvol?.Stop();
        foreach (ButtonExpansion ouverture in ouvertures.Values.ToList())
            Collapse(ouverture);
    }

    private void Collapse(ButtonExpansion aa)
    {
        ouvertures.Remove(aa.Bouton);
        // The entry is removed even for a disposed button, but only a live one gets its short
        // label back and returns to auto-sizing.
        if (aa.Bouton.IsDisposed) return;
        if (aa.Bouton is RevealButton qq) qq.Devoile = false;
        if (textesComplets.TryGetValue(aa.Bouton, out string? texte))
            aa.Bouton.Text = ShortLabel(texte);
        aa.Bouton.AutoSize = true;
    }

    /// <summary>
    /// Recursive pre-order walk of every descendant: each child comes before its own children.
    /// </summary>
    internal static IEnumerable<Control> GetDescendantControls(Control aa) =>
        aa.Controls.Cast<Control>().SelectMany(bb => new[] {bb}.Concat(GetDescendantControls(bb)));

    /// <summary>
    /// Reads the saved settings each time the row is rebuilt. The read button also needs a text
    /// source and the talk button a conversation; the gear is added only when another voice button
    /// is present, and the separator precedes the group only when it is non-empty.
    /// </summary>
    private IEnumerable<Control> GetVoiceControls()
    {
        List<Control> aa = new();
        AppSettings ab = AppSettings.LoadSettings();
        if (ab.DicteeBouton) aa.Add(dicter);
        if (ab.VoixBoutons && ALire != null) aa.Add(lire);
        if (ab.ConversationBouton && Conversation != null) aa.Add(parler);
        if (aa.Count > 0 && ab.VoixEngrenage) aa.Add(reglagesVoix);
        if (aa.Count != 0)
            return [separateurVoix, .. aa];
        return [];
    }

    /// <summary>
    /// Each tick advances every expansion by one step.
    /// </summary>
    private void OnAnimationTick(object? aa, EventArgs ab) =>
        StepAnimation(1);

    private void OnAnimationDisposed(object? aa, EventArgs ab) =>
        animationSurvol?.Dispose();
}
