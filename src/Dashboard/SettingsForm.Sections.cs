/*
 * Builds the settings window's sections. BuildLayout creates a phrase list with an entry row and a
 * footer, and hands those controls to one LayoutSizer whose methods handle every related event.
 * PopulateGroups makes one card per effect group, with a collapsible header and a checkbox per
 * effect. BuildQuotaSection adds two numeric limits and a report loaded once the form is shown.
 * The shared `grille` field is the grid that the Add helpers write into, so whichever method last
 * assigned it decides where new rows land. The nested AutoSizeLabel draws its text followed by a
 * gradient pill badge, and CardDescriptor is a rounded card whose border glows briefly after
 * StartGlow.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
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
    /// Link colour of the undo-removal link; White is used while the link is being clicked.
    /// </summary>
    private static readonly Color Accent = Color.FromArgb(95, 208, 104);

    /// <summary>
    /// Builds the phrase section inside the current `grille`: a full-width list, a wrapping entry
    /// row (heard text, arrow, wanted text, validate and cancel buttons) and a footer (counter,
    /// export and import links, status label, undo link). Controls are stored on one LayoutSizer so
    /// its handlers can reach each other's controls. All wiring is done before the first
    /// UpdateSizes and RefreshList calls.
    /// </summary>
    private void BuildLayout()
    {
        LayoutSizer sizer = new LayoutSizer();
        sizer.Owner = this;
        AddNote(StringResources.GetString4386());
        sizer.liste = new HistoryList { Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(0, 2, 0, 8) };
        grille.Controls.Add(sizer.liste);
        grille.SetColumnSpan(sizer.liste, 2);
        sizer.entendu = new CommitTextBox { PlaceholderText = Translator.Translate(StringResources.GetString4387()) };
        sizer.voulu = new CommitTextBox { PlaceholderText = Translator.Translate(StringResources.GetString4388()) };
        Label fleche = new Label { Text = StringResources.GetString4389(), AutoSize = true, ForeColor = Palette2.TexteDiscret, Margin = new Padding(2, 7, 2, 0) };
        // These start out null; valider and abandon are assigned further down once their buttons
        // exist, and enModification is left to the helper's handlers.
        sizer.enModification = null;
        sizer.valider = null;
        sizer.abandon = null;
        sizer.etat = new Label { AutoSize = true, ForeColor = Palette2.TexteDiscret, Font = new Font(StringResources.GetString162(), 9f), Margin = new Padding(0, 9, 8, 0) };
        sizer.annulerSuppression = new LinkLabel
        {
            Text = Translator.Translate(StringResources.GetString210()),
            AutoSize = true,
            Visible = false,
            Font = new Font(StringResources.GetString162(), 9f),
            Margin = new Padding(0, 9, 0, 0),
            LinkColor = Accent,
            ActiveLinkColor = Color.White,
            LinkBehavior = LinkBehavior.HoverUnderline
        };
        // The undo link is offered for six seconds: each Tick runs ClearRemovalStatus, and the
        // timer is released through DisposeUndoTimer when the form closes.
        sizer.minuterieAnnuler = new System.Windows.Forms.Timer { Interval = 6000 };
        FormClosed += sizer.DisposeUndoTimer;
        sizer.retire = null;
        sizer.compteur = new Label { AutoSize = true, ForeColor = Palette2.TexteDiscret, Font = new Font(StringResources.GetString162(), 9f), Margin = new Padding(0, 9, 10, 0) };
        sizer.minuterieAnnuler.Tick += sizer.ClearRemovalStatus;
        sizer.annulerSuppression.LinkClicked += sizer.UndoRemoval;
        sizer.valider = Palette2.CreateButton(StringResources.GetString4390(), 116, sizer.OnValidateClicked);
        sizer.valider.Margin = new Padding(8, 0, 6, 0);
        // The cancel button stays hidden until editing begins.
        sizer.abandon = Palette2.CreateButton(StringResources.GetString210(), 86, sizer.OnResetEntry);
        sizer.abandon.Visible = false;
        sizer.abandon.Margin = new Padding(0);
        // Both text boxes share one Validate handler, but their Abandon events differ: the heard
        // box calls ClearEditing while the wanted box calls ResetEditing.
        sizer.entendu.Valide += sizer.Validate;
        sizer.voulu.Valide += sizer.Validate;
        sizer.entendu.Abandon += sizer.ClearEditing;
        sizer.voulu.Abandon += sizer.ResetEditing;
        // Picking a list entry loads it for editing, and deleting one goes through RemoveEntry,
        // which is where the undo link and its timer come in.
        sizer.liste.Choisir += sizer.StartEditing;
        sizer.liste.Supprimer += sizer.RemoveEntry;
        // MaximumSize caps the row at 700 pixels wide, with height left free, so WrapContents
        // moves controls onto a new line instead of widening the card.
        sizer.saisie = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(700, 0), Margin = new Padding(0, 0, 0, 4), BackColor = Color.Transparent };
        sizer.saisie.Controls.AddRange(new Control[] { sizer.entendu, fleche, sizer.voulu, sizer.valider, sizer.abandon });
        grille.Controls.Add(sizer.saisie);
        grille.SetColumnSpan(sizer.saisie, 2);
        HyperlinkLabel exporter = new HyperlinkLabel(Translator.Translate(StringResources.GetString4391()));
        HyperlinkLabel importer = new HyperlinkLabel(Translator.Translate(StringResources.GetString4392()));
        exporter.Click += sizer.ExportEntries;
        importer.Click += sizer.ImportEntries;
        sizer.pied = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(700, 0), Margin = new Padding(0, 0, 0, 6), BackColor = Color.Transparent };
        sizer.pied.Controls.AddRange(new Control[] { sizer.compteur, exporter, importer, sizer.etat, sizer.annulerSuppression });
        grille.Controls.Add(sizer.pied);
        grille.SetColumnSpan(sizer.pied, 2);
        // The grid is kept so that OnOwnerResized can size the controls again whenever it changes
        // size; UpdateSizes applies the first sizing right away.
        sizer.cetteGrille = grille;
        sizer.cetteGrille.SizeChanged += sizer.OnOwnerResized;
        sizer.UpdateSizes();
        new ToolTip { InitialDelay = 300 }.SetToolTip(exporter, Translator.Translate(StringResources.GetString4393()));
        new ToolTip { InitialDelay = 300 }.SetToolTip(importer, Translator.Translate(StringResources.GetString4394()));
        // Store changes only schedule a refresh rather than rebuilding at once. Activating the
        // form also triggers a refresh, so edits made while the window was in the background show
        // up when it regains focus.
        PhraseStore.Change += sizer.ScheduleRefresh;
        FormClosed += sizer.OnOwnerClosed;
        Activated += sizer.OnRefreshTick;
        sizer.RefreshList();
    }

    /// <summary>
    /// Adds the composited extended style to the window, which has the system paint child controls
    /// with double buffering and reduces flicker on these heavily nested panels.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams parametres = base.CreateParams;
            parametres.ExStyle |= WsExComposited;
            return parametres;
        }
    }

    /// <summary>
    /// The ScrollMode filter is created at most once and registered after the base handler runs. It
    /// receives messages for the whole UI thread, which is why OnFormClosed removes it.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (molette == null)
        {
            molette = new ScrollMode(this);
        }
        Application.AddMessageFilter(molette);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        if (molette != null)
        {
            Application.RemoveMessageFilter(molette);
        }
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Builds one card per catalog group on `page`, plus an extra group for catalog effects that
    /// IsVisible accepts, given the set of keys every group already lists. Each effect checkbox is
    /// also reported to the caller through casesEffets as (key, checkbox), so the caller can map
    /// the boxes back to keys later.
    /// </summary>
    private void PopulateGroups(AppSettings settings, List<(string, PriorityToggle)> casesEffets)
    {
        VisibleKeyFilter filtre = new VisibleKeyFilter();
        List<EffectCatalog.Groupe> groupes = EffectCatalog.Groupes.ToList();
        filtre.rangees2 = groupes.SelectMany(DelegateCache.FeatureKeys ??= DelegateCache.Instance.KeysOf).ToHashSet();
        string[] orphelins = EffectCatalog.Liste.Where(filtre.IsVisible).Select(DelegateCache.EffectKey ??= DelegateCache.Instance.KeyOf).ToArray();
        if (orphelins != null && orphelins.Length > 0)
        {
            groupes.Add(new EffectCatalog.Groupe(StringResources.GetString2503(), StringResources.GetString1013(), StringResources.GetString4395(), Palette2.TexteDiscret, orphelins));
        }
        foreach (EffectCatalog.Groupe groupe in groupes)
        {
            ExpandHandler deplier = new ExpandHandler();
            CardDescriptor carte = new CardDescriptor(groupe.Nom, groupe.Teinte) { HautTrait = 34 };
            // Pointing `grille` at the new card's grid makes the Add helpers below write into this
            // card.
            grille = carte.Grille;
            page.Controls.Add(carte);
            cartes.Add((carte, nomPage));
            // Hides the card's own title label, which the constructor put at position 0, because
            // the collapsible header shows the group name instead.
            grille.Controls[0].Visible = false;
            deplier.entete = new CollapsibleGroup(groupe) { Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(0, 0, 0, 2) };
            grille.Controls.Add(deplier.entete);
            grille.SetColumnSpan(deplier.entete, 2);
            // Everything added from this index on is the group's body; the header itself is
            // excluded from `lignes` below.
            int debut = grille.Controls.Count;
            List<PriorityToggle> cases = new List<PriorityToggle>();
            foreach (string cle in groupe.Cles)
            {
                KeyMatcher correspondance = new KeyMatcher();
                correspondance.cle = cle;
                // Keys with no matching catalog effect are skipped silently. A box starts checked
                // unless its key appears, compared case-insensitively, in AnimationsCoupees.
                EffectCatalog.Effet effet = EffectCatalog.Liste.FirstOrDefault(correspondance.MatchesKey);
                if (effet != null)
                {
                    PriorityToggle caseEffet = new PriorityToggle { Poids = effet.Poids };
                    ConfigureCheckBox(caseEffet, effet.Nom, !settings.AnimationsCoupees.Contains(effet.Cle, StringComparer.OrdinalIgnoreCase));
                    // Tooltip text is the translated detail, a separator, then the section title
                    // chosen from the effect's weight.
                    new ToolTip { AutoPopDelay = 20000 }.SetToolTip(caseEffet, Translator.Translate(effet.Detail) + StringResources.GetString197() + Translator.Translate(GetSectionTitle(effet.Poids)));
                    casesEffets.Add((effet.Cle, caseEffet));
                    cases.Add(caseEffet);
                }
            }
            // Only the group containing this key gets an extra checkbox, which also counts as one
            // of the group's boxes, and a four-option choice field.
            if (groupe.Cles.Contains(StringResources.GetString841()))
            {
                cases.Add(AddCheckBox(StringResources.GetString1492(), StringResources.GetString4396(), settings.BonhommeVisible));
                AddChoiceField(StringResources.GetString1394(), StringResources.GetString4397(), settings.ScenesEquipe, new (string, string)[]
                {
                    (StringResources.GetString844(), StringResources.GetString4398()),
                    (StringResources.GetString842(), StringResources.GetString4399()),
                    (StringResources.GetString843(), StringResources.GetString4400()),
                    (StringResources.GetString862(), StringResources.GetString4401())
                });
            }
            List<Control> lignes = grille.Controls.Cast<Control>().Skip(debut).ToList();
            foreach (Control ligne in lignes)
            {
                // Indents every body row except combo boxes by RetraitGroupe, keeping the other
                // three margins as they were.
                ligne.Margin = new Padding(ligne is ComboBox ? 0 : RetraitGroupe, ligne.Margin.Top, ligne.Margin.Right, ligne.Margin.Bottom);
                if (ligne is ComboBox choix)
                {
                    new ToolTip().SetToolTip(choix, Translator.Translate(StringResources.GetString4402()));
                }
            }
            // The header receives the checkboxes and all body rows so it can drive them together.
            // Storing Expand on the card lets other code open the group through
            // CardDescriptor.Deplier.
            deplier.entete.Bind(cases, lignes);
            carte.Deplier = deplier.Expand;
        }
        // Widths are applied only after every card has been added to the page.
        ResizeCards(page);
    }

    /// <summary>
    /// Maps an effect weight to one of three titles: 3 or more picks the first, exactly 2 the
    /// second, and anything else, including 1, 0 or negatives, the third. For example, weight 5
    /// gets the first title.
    /// </summary>
    private static string GetSectionTitle(int poids)
    {
        if (poids >= 3)
        {
            return StringResources.GetString4403();
        }
        if (poids == 2)
        {
            return StringResources.GetString4404();
        }
        return StringResources.GetString4405();
    }

    /// <summary>
    /// Adds a quota card with a global limit, passed 0 and 500 as its bounds, a per-project limit
    /// with bounds 0 and 200, a status label, a button and a closing note. The UsageReporter holds
    /// the settings and these controls, and recomputes when either number changes.
    /// </summary>
    private void BuildQuotaSection(AppSettings settings)
    {
        UsageReporter rapport = new UsageReporter();
        rapport.config = settings;
        AddCard(StringResources.GetString4406());
        rapport.@global = AddNumericField(StringResources.GetString1389(), StringResources.GetString4407(), (decimal)rapport.config.QuotaGlobalSessions, 0, 500, 1);
        rapport.parProjet = AddNumericField(StringResources.GetString1390(), StringResources.GetString4408(), (decimal)rapport.config.QuotaProjetSessions, 0, 200, 1);
        rapport.etat = new Label
        {
            Text = Translator.Translate(StringResources.GetString4409()),
            AutoSize = true,
            MaximumSize = new Size(700, 0),
            ForeColor = Palette2.Texte,
            Font = new Font(StringResources.GetString162(), 9.5f),
            Margin = new Padding(0, 6, 0, 8)
        };
        grille.Controls.Add(rapport.etat);
        grille.SetColumnSpan(rapport.etat, 2);
        // If no project provider is registered, or it returns null, the report works on an empty
        // project list.
        rapport.projets = ProjectFolderService.Projets?.Invoke() ?? Array.Empty<Project>();
        rapport.mesure = null;
        rapport.@global.ValueChanged += rapport.OnBudgetChanged;
        rapport.parProjet.ValueChanged += rapport.OnQuotaChanged;
        // Loading is deferred to Shown so the form can appear before the usage data arrives.
        Shown += rapport.OnLoadAsync;
        Button reglages = Palette2.CreateButton(Translator.Translate(StringResources.GetString4410()), 0, rapport.OnOpenSettings);
        reglages.AutoSize = true;
        reglages.MinimumSize = new Size(0, 34);
        reglages.Padding = new Padding(8, 0, 8, 0);
        reglages.Margin = new Padding(0, 4, 0, 8);
        grille.Controls.Add(reglages);
        grille.SetColumnSpan(reglages, 2);
        AddNote(StringResources.GetString4411());
    }

    /// <summary>
    /// Wraps an async action in an ActionRunner whose RunPendingActionAsync is the click handler.
    /// The button sizes itself to its text, with a minimum height of 34.
    /// </summary>
    internal static Button CreateActionButton(string texte, Func<Task> action)
    {
        ActionRunner executant = new ActionRunner();
        executant.action = action;
        Button bouton = Palette2.CreateButton(texte, 0, executant.RunPendingActionAsync);
        bouton.AutoSize = true;
        bouton.MinimumSize = new Size(0, 34);
        bouton.Padding = new Padding(8, 0, 8, 0);
        bouton.Margin = new Padding(0, 0, 8, 6);
        return bouton;
    }

    /// <summary>
    /// Prefers the active subscription's name; with none, falls back to the display name of the
    /// provider the settings select.
    /// </summary>
    internal static string GetGroupName(AppSettings settings)
    {
        return ModelRouter.ActiveSubscription(settings)?.Nom ?? ModelRouter.ProviderDisplayName(ModelRouter.ProviderOf(settings));
    }

    /// <summary>
    /// Null or empty input returns a fixed resource string. Otherwise the first character is
    /// upper-cased in the current culture, trailing periods are trimmed from the rest and a suffix
    /// is appended: "quota reached." becomes "Quota reached" plus the suffix. A lone "." is kept,
    /// because only the text after the first character is trimmed.
    /// </summary>
    internal static string FormatReason(string raison)
    {
        if (string.IsNullOrEmpty(raison))
        {
            return StringResources.GetString138();
        }
        char premiere = char.ToUpper(raison[0], CultureInfo.CurrentCulture);
        return premiere + raison.Substring(1).TrimEnd('.') + StringResources.GetString232();
    }

    /// <summary>
    /// The translated format receives the count and the constant 100 as its two arguments.
    /// </summary>
    internal static string FormatSessionCount(int nombre)
    {
        return string.Format(Translator.Translate(StringResources.GetString4412()), nombre, 100);
    }

    /// <summary>
    /// Copies the store's entries into a new list of pairs, so later store changes do not alter the
    /// returned list.
    /// </summary>
    internal static List<(string, string)> GetEntryPairs()
    {
        return PhraseStore.GetEntries().Select(DelegateCache.EntryToPair ??= DelegateCache.Instance.ToPair).ToList();
    }

    /// <summary>
    /// Draws its text followed by a rounded badge. Its size always equals its preferred size,
    /// because SetBoundsCore ignores the width and height that layout requests.
    /// </summary>
    internal sealed class AutoSizeLabel : Label
    {
        private const TextFormatFlags Drapeaux = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;

        public AutoSizeLabel(string texte)
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            AutoSize = false;
            Text = texte;
            UpdateSize();
        }

        private void UpdateSize()
        {
            Size = GetPreferredSize(Size.Empty);
        }

        protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
        {
            Size voulue = GetPreferredSize(Size.Empty);
            base.SetBoundsCore(x, y, voulue.Width, voulue.Height, specified);
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            UpdateSize();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            UpdateSize();
        }

        /// <summary>
        /// The badge font is 75% of the label's font size; each call makes a new Font that the
        /// caller must dispose.
        /// </summary>
        private Font CreateSmallFont()
        {
            return new Font(StringResources.GetString164(), Font.Size * 0.75f);
        }

        /// <summary>
        /// The gap `marge` is half the badge height but at least 4 pixels. It separates text from
        /// badge and also pads the badge on each side.
        /// </summary>
        private (Size Texte, Size Badge, int Marge) MeasureParts(Font petite)
        {
            Size badge = TextRenderer.MeasureText(Translator.Translate(StringResources.GetString672()), petite, Size.Empty, Drapeaux | TextFormatFlags.NoPadding);
            return (TextRenderer.MeasureText(Text, Font, Size.Empty, Drapeaux), badge, Math.Max(4, badge.Height / 2));
        }

        /// <summary>
        /// Width is padding + text + gap + badge + two gaps; height is the taller of the text and
        /// the badge plus 4. Example with no padding, text 80×15, badge 30×12: gap 6, so 80+6+30+12
        /// = 128 wide and max(15,16) = 16 high.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            using (Font petite = CreateSmallFont())
            {
                (Size texte, Size badge, int marge) = MeasureParts(petite);
                return new Size(Padding.Horizontal + texte.Width + marge + badge.Width + 2 * marge, Padding.Vertical + Math.Max(texte.Height, badge.Height + 4));
            }
        }

        /// <summary>
        /// The text is centred vertically at the left padding. The pill starts one gap after the
        /// text and its corner radius is half its height, which gives fully round ends. Errors of
        /// the listed types are reported and swallowed, so a failed paint does not break the
        /// window.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                using (Font petite = CreateSmallFont())
                {
                    (Size texte, Size badge, int marge) = MeasureParts(petite);
                    Graphics g = e.Graphics;
                    TextRenderer.DrawText(g, Text, Font, new Point(Padding.Left, (Height - texte.Height) / 2), ForeColor, Drapeaux);
                    RectangleF zone = new RectangleF(Padding.Left + texte.Width + marge, (Height - badge.Height - 4) / 2f, badge.Width + 2 * marge, badge.Height + 4);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (GraphicsPath contour = PathHelper.CreateRoundedRect(zone, zone.Height / 2f))
                    {
                        using (LinearGradientBrush degrade = new LinearGradientBrush(zone, Color.FromArgb(66, 133, 244), Color.FromArgb(139, 108, 246), LinearGradientMode.Horizontal))
                        {
                            g.FillPath(degrade, contour);
                        }
                    }
                    TextRenderer.DrawText(g, Translator.Translate(StringResources.GetString672()), petite, Rectangle.Round(zone), Color.White,
                        Drapeaux | TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is OutOfMemoryException)
            {
                ErrorReporter.Report(ex, false);
            }
        }
    }

    /// <summary>
    /// A rounded panel holding a two-column grid: the first column takes all leftover width and the
    /// second fits its content. The title label sits in the first cell and spans both columns.
    /// </summary>
    internal sealed class CardDescriptor : Panel
    {
        public const string NoteMarque = "note";

        private readonly Color teinte;
        private System.Windows.Forms.Timer minuterie;

        public TableLayoutPanel Grille { get; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Action Deplier { get; set; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int HautTrait { get; set; } = 16;

        /// <summary>
        /// MinValue means the card has never glowed: the elapsed time is then huge, so the glow
        /// factor in OnPaint clamps to 0.
        /// </summary>
        private DateTime eclaireLe = DateTime.MinValue;

        public CardDescriptor(string titre, Color teinte)
        {
            this.teinte = teinte;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = Palette2.Fond;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(22, 14, 20, 8);
            Margin = new Padding(0, 0, 0, 14);
            TableLayoutPanel grille = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Fond
            };
            grille.Location = new Point(base.Padding.Left, base.Padding.Top);
            grille.Margin = Padding.Empty;
            Grille = grille;
            Grille.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Grille.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Label entete = new Label
            {
                Text = Translator.Translate(titre),
                AutoSize = true,
                Font = new Font(StringResources.GetString164(), 11.5f),
                ForeColor = Color.White,
                Margin = new Padding(0, 0, 0, 8)
            };
            Grille.Controls.Add(entete, 0, 0);
            Grille.SetColumnSpan(entete, 2);
            Controls.Add(Grille);
        }

        /// <summary>
        /// When no backdrop is painted, clears with the parent's colour only if that colour is
        /// fully opaque; otherwise the palette background is used.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (!BackdropPainter.PaintIfDecorated(e.Graphics, this))
            {
                Color? fondParent = Parent?.BackColor;
                e.Graphics.Clear(fondParent is { A: 255 } opaque ? opaque : Palette2.Fond);
            }
        }

        /// <summary>
        /// Gathers trimmed texts from labels, checkboxes and buttons placed directly in the grid,
        /// skipping any equal to a fixed resource string. For any other control, it looks one level
        /// deeper at child buttons and labels. A label whose text is skipped also falls to the
        /// child scan.
        /// </summary>
        public List<string> CollectTexts()
        {
            List<string> textes = new List<string>();
            foreach (Control controle in Grille.Controls)
            {
                if ((controle is Label || controle is CheckBox || controle is Button) && controle.Text.Trim() != StringResources.GetString138())
                {
                    textes.Add(controle.Text.Trim());
                }
                else
                {
                    foreach (Control enfant in controle.Controls)
                    {
                        if ((enfant is Button || enfant is Label) && enfant.Text.Trim() != StringResources.GetString138())
                        {
                            textes.Add(enfant.Text.Trim());
                        }
                    }
                }
            }
            return textes;
        }

        /// <summary>
        /// Restarts the two-second glow. The timer is created once at 30 ms, and the handler is
        /// removed before being added so repeated calls never stack handlers.
        /// </summary>
        public void StartGlow()
        {
            eclaireLe = DateTime.Now;
            if (minuterie == null)
            {
                minuterie = new System.Windows.Forms.Timer { Interval = 30 };
            }
            minuterie.Tick -= OnGlowTick;
            minuterie.Tick += OnGlowTick;
            minuterie.Start();
        }

        /// <summary>
        /// After two seconds the timer stops, but this tick still repaints so the border returns to
        /// its resting look.
        /// </summary>
        private void OnGlowTick(object sender, EventArgs e)
        {
            if (DateTime.Now - eclaireLe > TimeSpan.FromSeconds(2))
            {
                minuterie?.Stop();
            }
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                minuterie?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Fixes both the card and its grid to an exact width. The grid gets the width minus
        /// horizontal padding, 42 with the defaults, and labels tagged with a certain resource
        /// value wrap 8 pixels narrower. Example: 700 gives a grid of 658 and a wrap width of 650.
        /// </summary>
        public void SetWidth(int largeur)
        {
            int interieur = largeur - Padding.Horizontal;
            Grille.MinimumSize = new Size(interieur, 0);
            Grille.MaximumSize = new Size(interieur, 0);
            foreach (Control controle in Grille.Controls)
            {
                if (controle is Label etiquette && controle.Tag is string marque && marque == StringResources.GetString666())
                {
                    etiquette.MaximumSize = new Size(interieur - 8, 0);
                }
            }
            MinimumSize = new Size(largeur, 0);
            MaximumSize = new Size(largeur, 0);
        }

        /// <summary>
        /// Sizes scale by screen dpi / 96. The outline is inset half a pixel so a 1-pixel stroke
        /// lands on whole pixels. The glow factor falls linearly from 1 to 0 over two seconds, and
        /// border alpha is 60 + 195 × factor: 255 at the start and 157 after one second. While
        /// glowing, the border uses the tint at 2 × scale width; otherwise it is a faint white line
        /// of 1 pixel.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float echelle = this.ScreenDpi / 96f;
            using (GraphicsPath contour = EffortDialog.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 12f * echelle))
            {
                using (SolidBrush fond = new SolidBrush(Fond))
                {
                    g.FillPath(fond, contour);
                    float eclat = (float)Math.Clamp(1d - (DateTime.Now - eclaireLe).TotalSeconds / 2d, 0d, 1d);
                    using (Pen trait = new Pen(eclat > 0f ? Color.FromArgb((int)(60f + 195f * eclat), teinte) : Color.FromArgb(34, 255, 255, 255), eclat > 0f ? 2f * echelle : 1f))
                    {
                        g.DrawPath(trait, contour);
                    }
                }
            }
            // A 4×20 side bar in the tint at x = 9 and y = HautTrait, all scaled; at 144 dpi with
            // HautTrait 34 it starts at y = 51.
            using (GraphicsPath barre = EffortDialog.RoundedPath(new RectangleF(9f * echelle, HautTrait * echelle, 4f * echelle, 20f * echelle), 2f * echelle))
            {
                using (SolidBrush pinceau = new SolidBrush(teinte))
                {
                    g.FillPath(pinceau, barre);
                }
            }
        }

        /// <summary>
        /// Used both for the card fill and as the grid's background, so the grid blends into the
        /// card.
        /// </summary>
        private static readonly Color Fond = Color.FromArgb(36, 37, 42);
    }

    private sealed partial class PageLinkButton : Button
    {
        private readonly string titre;
        private readonly string page;
        private readonly string extrait;
        /// <summary>
        /// True while the pointer is over the button; each change calls Invalidate so the button is
        /// repainted.
        /// </summary>
        private bool survol;

        public PageLinkButton(string titre, string page, string extrait)
        {
            this.titre = titre;
            this.page = page;
            this.extrait = extrait;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            FlatStyle = FlatStyle.Flat;
            Height = 74;
            Margin = new Padding(0, 0, 0, 10);
            Cursor = Cursors.Hand;
            Font = new Font(StringResources.GetString162(), 9.5f);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            survol = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            survol = false;
            Invalidate();
            base.OnMouseLeave(e);
        }
    }
}
