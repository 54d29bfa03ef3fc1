using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Canvas;
using App.Drawing;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

internal sealed partial class ProjectScreen : UserControl
{
    // ---- l'accueil ----

    /// <summary>
    /// L'accueil d'un onglet vide : les projets rangés par catégorie, les tâches qui tournent ou
    /// attendent, et la saisie d'une idée qui devient une tâche du projet choisi (ou un nouveau projet).
    /// </summary>
    private sealed class ProjectBar : Panel
    {
        private readonly ProjectScreen ecran;
        private readonly CategoryStrip categories;
        private readonly TaskListPanel taches;
        private readonly SpellCheckTextBox saisie;
        private readonly Control autonomie;
        private readonly Control ia;

        public Project? Choisi => categories.Choisi;

        public ProjectBar(ProjectScreen ecran, Project? choisi)
        {
            this.ecran = ecran;
            Dock = DockStyle.Fill;
            BackColor = Palette2.Fond;
            Padding = new Padding(24, 16, 24, 16);

            categories = new CategoryStrip(ecran) { Dock = DockStyle.Top, Choisi = choisi };
            // The strip's height follows its content. Resize raises HauteurChangee, so wrapping is
            // recomputed for each new width.
            categories.Height = categories.Hauteur;
            categories.HauteurChangee += () => categories.Height = categories.Hauteur;
            // "New" is passed on as a null project.
            categories.NouveauChoisi += () => Choose(null);
            categories.ProjetChoisi += Choose;

            taches = new TaskListPanel(ecran) { Dock = DockStyle.Top, Projet = choisi };
            // The task list is refreshed before its height is read.
            taches.RefreshAndNotify();
            taches.Height = taches.Hauteur;
            taches.HauteurChangee += () => taches.Height = taches.Hauteur;

            saisie = CreateInputBox(Translator.Translate(StringResources.IdeaPlaceholder()), 3);
            // Idea text left pending on the screen is put back into the box.
            saisie.Text = ecran.ideeEnAttente;
            CardPanel cadre = CreateInputFrame(saisie, 110, null, ecran.config);
            cadre.Dock = DockStyle.Fill;
            AttachInput(this, saisie);
            Button envoyer = CreatePrimaryButton(StringResources.SendButtonText(), OnSendClicked);
            envoyer.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            envoyer.Margin = new Padding(10, 0, 0, 0);
            saisie.KeyDown += OnInputKeyDown;

            // Both controls read the current choice each time they use it, not the value at
            // construction.
            autonomie = ecran.CreateProjectPicker(() => Choisi!, false);
            ia = ecran.CreateRefreshButton(() => Choisi!, 30);
            var outils = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, BackColor = Palette2.Fond, Padding = new Padding(0, 6, 0, 6) };
            outils.Controls.Add(autonomie);
            outils.Controls.Add(ia);

            var bas = new TableLayoutPanel { Dock = DockStyle.Top, Height = 130, ColumnCount = 2, BackColor = Palette2.Fond, Margin = Padding.Empty };
            bas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            bas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bas.Controls.Add(cadre, 0, 0);
            bas.Controls.Add(envoyer, 1, 0);

            // Top-docked controls added last sit highest: categories, then tools, the input, and the tasks.
            Controls.Add(taches);
            Controls.Add(bas);
            Controls.Add(outils);
            Controls.Add(categories);
            BackdropPainter.Decorate(this, 0, true);
        }

        public void FocusInput() => saisie.Focus();

        public void RefreshContent()
        {
            categories.Height = categories.Hauteur;
            categories.Invalidate();
            taches.RefreshAndNotify();
            (autonomie.Tag as Action)?.Invoke();
            (ia.Tag as Action)?.Invoke();
        }

        /// <summary>
        /// The choice goes to the strip, to the screen's return choice and to the task filter
        /// before everything is refreshed together.
        /// </summary>
        private void Choose(Project? projet)
        {
            categories.Choisi = projet;
            ecran.choixRetour = projet;
            taches.Projet = projet;
            RefreshContent();
        }

        private async void OnSendClicked(object? sender, EventArgs e)
        {
            // The text and attached paths are copied before the box is cleared, so the send uses
            // them while the box is already empty during the await.
            string idee = saisie.Text;
            List<string> pieces = saisie.Pieces.Chemins.ToList();
            saisie.Clear();
            saisie.Pieces.ClearPaths();
            // When the send comes from the keyboard, the sender is the bar itself, not the button.
            await ecran.SendIdeaAsync(Choisi!, idee, pieces, (Control)sender!);
        }

        private void OnInputKeyDown(object? sender, KeyEventArgs e)
        {
            // Enter sends; Shift+Enter keeps a new line.
            if (e.KeyCode != Keys.Enter || e.Shift)
                return;
            // Suppressing the key press keeps Enter from inserting a line break before the text is
            // taken.
            e.SuppressKeyPress = true;
            OnSendClicked(this, EventArgs.Empty);
        }
    }

    /// <summary>Les catégories de projets, puis les pastilles des projets de la catégorie ouverte.</summary>
    private sealed partial class CategoryStrip : Control
    {
        private const int EnteteSection = 26;
        private const int HauteurLigne = 26;
        private const int HauteurPastille = 28;

        private readonly ProjectScreen ecran;
        private readonly List<(Rectangle r, Action a)> zones = [];
        private readonly List<(Rectangle r, Action<Point> a)> droits = [];
        private readonly Font section = new(StringResources.GetString164(), 9f);
        private readonly Font police = new(StringResources.GetString164(), 10f);
        private readonly Font titre = new(StringResources.GetString164(), 11f);
        private readonly Font pastille = new(StringResources.GetString162(), 9.5f);
        private Point souris = new(-1, -1);
        private string? ouverte;

        public Project? Choisi { get; set; }

        public event Action? NouveauChoisi;
        public event Action<Project>? ProjetChoisi;
        public event Action? HauteurChangee;

        public CategoryStrip(ProjectScreen ecran)
        {
            this.ecran = ecran;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = Palette2.Fond;
            Disposed += OnDisposed;
            Resize += (_, _) => HauteurChangee?.Invoke();
        }

        /// <summary>La hauteur des rangées de catégories et de pastilles à la largeur actuelle.</summary>
        public int Hauteur
        {
            get
            {
                (_, int y0) = LayoutSections(Math.Max(200, Width));
                // With no open category, a fixed resource name is looked up instead. Names are
                // compared with NamesEqual, not plain equality.
                List<Project>? encours = GroupProjects(ecran).FirstOrDefault(gr => ModListStore.NamesEqual(gr.Item1, ouverte ?? StringResources.atb())).Item2;
                if (encours is null)
                    return y0 + 6;
                // A pill starts a new row when it would pass the width, unless it is first on its
                // row; pills have 8 px gaps. Example at width 300 with three 120 px pills: x goes
                // 0, 128, 256, and the third pill wraps, giving 2 rows.
                int lignes = 1, x = 0;
                foreach (Project p in encours)
                {
                    int w = MeasureProject(p);
                    if (x > 0 && x + w > Math.Max(200, Width)) { lignes++; x = 0; }
                    x += w + 8;
                }
                // Each pill row is 28 px tall plus an 8 px gap, so 2 rows add 72 px below the
                // section rows and 6 px of spacing.
                return y0 + 6 + lignes * (HauteurPastille + 8);
            }
        }

        /// <summary>Les projets ouverts, rangés par catégorie dans l'ordre de leur première apparition.</summary>
        private static List<(string, List<Project>)> GroupProjects(ProjectScreen ecran) =>
            ecran.projets.Where(p => !p.OngletFerme)
                .GroupBy(p => p.NomGroupe)
                .Select(g => (g.Key, g.ToList()))
                .ToList();

        /// <summary>Les onglets de catégorie sur la ligne de la maison, repliés à la ligne quand la largeur manque.</summary>
        private (List<(string, List<Project>, Rectangle)>, int) LayoutSections(int largeur)
        {
            string accueil = StringResources.aim() + Translator.Translate(StringResources.jG());
            // The first row of tabs starts after the home label plus 18 px, below a 26 px header.
            int x = TextRenderer.MeasureText(accueil, police).Width + 18, y = EnteteSection;
            var mises = new List<(string, List<Project>, Rectangle)>();
            foreach ((string nom, List<Project> membres) in GroupProjects(ecran))
            {
                int w = TextRenderer.MeasureText(nom, police).Width + 20;
                // A tab wraps only when it is not at the start of a row, so a name wider than the
                // strip still gets its own row.
                if (x > 0 && x + w > largeur) { x = 0; y += HauteurLigne + 4; }
                mises.Add((nom, membres, new Rectangle(x, y, w, HauteurLigne)));
                x += w + 4;
            }
            // This returns the bottom edge of the last tab row.
            return (mises, y + HauteurLigne);
        }

        private int MeasureProject(Project p) =>
            TextRenderer.MeasureText(p.Nom, pastille).Width + 24 + (HasTasksInProject(p) ? 14 : 0);

        /// <summary>Vrai quand une tâche du projet tourne ou attend son tour.</summary>
        private bool HasTasksInProject(Project p) =>
            p.Taches.Any(t => ecran.orchestrateur.IsRunning(t) || t.Statut == JobState.EnAttente && t.DebutLe != null);
    }

    // ---- contrôles simples de l'écran ----

    /// <summary>Un lien texte : souligné au survol.</summary>
    private sealed class HoverLink : Label
    {
        public HoverLink()
        {
            AutoSize = true;
            Cursor = Cursors.Hand;
            Font = new Font(StringResources.GetString162(), 9.5f);
            BackColor = Palette2.Fond;
            Anchor = AnchorStyles.Left;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            Font = new Font(Font, FontStyle.Underline);
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            Font = new Font(Font, FontStyle.Regular);
            base.OnMouseLeave(e);
        }
    }

    /// <summary>Un cadre arrondi avec son fond et son bord.</summary>
    private sealed class CardPanel : Panel
    {
        public Color Couleur { get; set; } = Palette2.FondBloc;
        public Color Bord { get; set; } = Palette2.Gris;

        public CardPanel()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The parent's background is painted first, so the corners outside the rounded shape
            // blend with it.
            g.Clear(Parent?.BackColor ?? Palette2.Fond);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // A half-pixel inset puts the 1 px border on pixel centres, fully inside the control.
            using var forme = CreateRoundedRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 12);
            using var fond = new SolidBrush(Couleur);
            g.FillPath(fond, forme);
            using var trait = new Pen(Bord);
            g.DrawPath(trait, forme);
        }
    }

    /// <summary>
    /// Une puce d'action : un pictogramme et un libellé, allumée dans sa couleur quand elle est active.
    /// </summary>
    private sealed class ActionChip : Control
    {
        private readonly Color couleur;
        private readonly Action action;
        private string glyphe;
        private bool allumee;
        private bool survol;

        public event EventHandler? ClicDroit;

        public ActionChip(string texte, string glyphe, Color couleur, Action action, bool allumee)
        {
            this.glyphe = glyphe;
            this.couleur = couleur;
            this.action = action;
            this.allumee = allumee;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            Font = new Font(StringResources.GetString162(), 9f);
            Cursor = Cursors.Hand;
            Height = 28;
            Margin = new Padding(0, 0, 6, 4);
            Text = Translator.Translate(texte);
            Width = MeasureWidth();
        }

        private int MeasureWidth() => TextRenderer.MeasureText(glyphe + StringResources.GetString197() + Text, Font).Width + 22;

        /// <summary>Change le pictogramme, le libellé et l'état allumé.</summary>
        public void Update(string nouveauGlyphe, string texte, bool active)
        {
            glyphe = nouveauGlyphe;
            Text = Translator.Translate(texte);
            allumee = active;
            Width = MeasureWidth();
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e) { survol = true; Invalidate(); base.OnMouseEnter(e); }

        protected override void OnMouseLeave(EventArgs e) { survol = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // The action runs only if the button is released inside the chip, so dragging out
            // cancels it.
            if (!ClientRectangle.Contains(e.Location))
                return;
            if (e.Button == MouseButtons.Left)
                action();
            else if (e.Button == MouseButtons.Right)
                ClicDroit?.Invoke(this, e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent?.BackColor ?? BackColor);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var forme = TaskProgress.CreatePill(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f)))
            {
                // When lit, the chip is tinted with its own colour at alpha 50; otherwise it is
                // dark grey, lighter on hover.
                using var fond = new SolidBrush(allumee ? Color.FromArgb(50, couleur) : survol ? Color.FromArgb(40, 40, 40) : Color.FromArgb(28, 28, 28));
                g.FillPath(fond, forme);
                using var bord = new Pen(allumee || survol ? couleur : Contour);
                g.DrawPath(bord, forme);
            }
            TextRenderer.DrawText(g, glyphe + StringResources.GetString197() + Text, Font, ClientRectangle, allumee || survol ? Color.White : couleur,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        }
    }

    /// <summary>Le bouton du mode de départ des tâches (une des options de départ), qui ouvre leur choix.</summary>
    private sealed class OptionPicker : Button
    {
        /// <summary>
        /// Weak references keep this static list from holding buttons alive. The lock guards it
        /// because it is shared by every instance.
        /// </summary>
        private static readonly List<WeakReference<OptionPicker>> vivants = [];
        private readonly Func<AppSettings> config;

        public OptionPicker(Func<AppSettings> config)
        {
            this.config = config;
            FlatStyle = FlatStyle.Flat;
            AutoSize = true;
            BackColor = Palette2.Fond;
            ForeColor = Palette2.Texte;
            FlatAppearance.BorderColor = Contour;
            Font = new Font(StringResources.GetString162(), 9f);
            lock (vivants) vivants.Add(new WeakReference<OptionPicker>(this));
            RefreshLabel();
        }

        private void RefreshLabel()
        {
            ClaudeRunner.StartupOptions.Option option = ClaudeRunner.StartupOptions.FindOption(config());
            Text = option.Icone + StringResources.GetString197() + Translator.Translate(option.Court);
        }

        /// <summary>Relit l'option enregistrée sur chaque bouton encore affiché.</summary>
        public static void Reload()
        {
            List<OptionPicker> boutons;
            lock (vivants)
            {
                // Entries whose button was collected or disposed are dropped.
                vivants.RemoveAll(r => !r.TryGetTarget(out OptionPicker? b) || b.IsDisposed);
                // Live buttons are copied under the lock, and their labels are refreshed after it
                // is released.
                boutons = vivants.Select(r => r.TryGetTarget(out OptionPicker? b) ? b : null).OfType<OptionPicker>().ToList();
            }
            foreach (OptionPicker bouton in boutons)
                bouton.RefreshLabel();
        }
    }

    /// <summary>Le menu des options de départ des tâches, sous le bouton qui l'ouvre.</summary>
    private static class OptionPopup
    {
        public static void Show2(Control ancre, Func<AppSettings> config, Action apres, Action? avant, string? titre)
        {
            // The caller's hook runs before the stored option is read and checked in the menu.
            avant?.Invoke();
            string actuelle = ClaudeRunner.StartupOptions.FindOption(config()).Key;
            var menu = new ContextMenuStrip { ShowImageMargin = false };
            if (titre != null)
                menu.Items.Add(new ToolStripLabel(titre));
            foreach (ClaudeRunner.StartupOptions.Option option in ClaudeRunner.StartupOptions.Choix)
            {
                var entree = new ToolStripMenuItem(option.Icone + StringResources.GetString197() + Translator.Translate(option.Titre)) { Checked = option.Key == actuelle, ToolTipText = Translator.Translate(option.Explication) };
                string cle = option.Key;
                // Picking an entry stores its key first, then lets the caller refresh.
                entree.Click += (_, _) => { ClaudeRunner.StartupOptions.StoreDepartKey(cle); apres(); };
                menu.Items.Add(entree);
            }
            // The menu opens at the bottom-left corner of its anchor.
            menu.Show(ancre, new Point(0, ancre.Height));
        }
    }

    /// <summary>Les filtres et projections de texte partagés par l'écran.</summary>
    private sealed class ControlFilters
    {
        public static readonly ControlFilters instance = new();

        internal string TrimText(string texte) => texte.Trim();

        /// <summary>
        /// Only the length is tested, so whitespace counts as text unless the caller trims first.
        /// </summary>
        internal bool HasText(string texte) => texte.Length > 0;

        internal bool HasLinesOrTitle(Partie partie) => partie.Lignes.Count > 0 || partie.Titre != null;

        internal void ShowText(string texte) => new TextViewerForm(StringResources.GetString161(), texte).Show();
    }

    /// <summary>Le texte d'une ligne de réponse, espaces insécables et blancs répétés ramenés à un espace.</summary>
    private static string NormalizeText(string texte) => App.Planning2.TaskTimelinePanel.NormalizeText(texte);

    /// <summary>Vrai quand la ligne est un élément de liste (puce ou numéro).</summary>
    private static bool MatchesPattern(string ligne) => Regex.IsMatch(ligne, StringResources.GetString6286());

    // ---- les petits porteurs d'état des gestionnaires ----

    private sealed class ProjectTaskMatcher
    {
        public Project projet;
        public ProjectScreen page2;
        public Config2? grosse;

        /// <summary>
        /// A tab matches when it has the task's id and the same folder after normalization. It
        /// never matches without a task or without a folder.
        /// </summary>
        internal bool MatchesTaskAndProject(WorkTab onglet) =>
            grosse != null && onglet.TacheId == grosse.Id && onglet.Dossier != null
            && ProjectStore.NormalizePath(onglet.Dossier) == ProjectStore.NormalizePath(projet.Dossier);

        internal void ResetFilter()
        {
            page2.ShowContent(DrawerCommand.Monter);
        }
    }

    private sealed class DeferredAction
    {
        public ProjectTaskMatcher owner;
        public int deja;

        internal void ApplyIndex()
        {
            owner.page2.ActivateTab(deja);
        }
    }

    /// <summary>Au clic, le bouton s'éclaire un instant puis reprend sa couleur.</summary>
    private sealed class ButtonFadeStarter
    {
        public Button bouton;

        internal void HandleClick(object? sender, EventArgs e)
        {
            Color depart = bouton.BackColor;
            // The button starts 25 percent toward white and loses 5 percent every 30 ms tick, so
            // it is back to its colour after about 150 ms.
            bouton.BackColor = Blend(depart, Color.White, 0.25);
            var minuterie = new System.Windows.Forms.Timer { Interval = 30 };
            double part = 0.25;
            minuterie.Tick += (_, _) =>
            {
                part -= 0.05;
                // The timer stops once the fade ends or the button is disposed; the colour is
                // restored only on a live button.
                if (bouton.IsDisposed || part <= 0)
                {
                    minuterie.Dispose();
                    if (!bouton.IsDisposed)
                        bouton.BackColor = depart;
                    return;
                }
                bouton.BackColor = Blend(depart, Color.White, part);
            };
            minuterie.Start();
        }
    }

    private sealed partial class ProjectPanel : Panel
    {
        /// <summary>Redessine l'arbre quand les idées de son projet changent.</summary>
        private sealed class TreeRefresher
        {
            public ProjectPanelHandlers handlers;
            public MindMapView arbre;

            internal void InvalidateTree(Project projet)
            {
                // Nothing happens if the tree is disposed, has no handle for BeginInvoke, or the
                // change concerns another project.
                if (arbre.IsDisposed || !arbre.IsHandleCreated || !ReferenceEquals(projet, handlers.projet))
                    return;
                // The redraw is posted to the tree's UI thread, so raising Change from any thread
                // is fine.
                arbre.BeginInvoke(new Action(arbre.Invalidate));
            }

            internal void Unsubscribe(object? sender, EventArgs e)
            {
                // Removing this handler stops the static event from keeping the tree reachable.
                IdeaTreeBuilder.Change -= InvalidateTree;
            }
        }

        private sealed partial class ProjectPanelHandlers
        {
            /// <summary>Nouvelle tâche demandée depuis l'arbre : une tâche en attente s'ouvre pour le projet.</summary>
            internal void RefreshScreen(Project choisi) => ecran.StartNewTask(choisi);

            /// <summary>Une idée de l'arbre sans tâche devient une tâche, ouverte aussitôt.</summary>
            internal void ApplyTaskTitle(Project choisi, TaskNode idee)
            {
                // An empty title falls back to the short label.
                Config2 tache = ecran.CreateTask(choisi, idee.Titre.Length > 0 ? idee.Titre : idee.Court);
                ecran.OpenTask(choisi, tache);
            }

            /// <summary>« Refaire » : la fiche du projet s'ouvre pour revoir ses réglages.</summary>
            internal void OpenTaskDialog(Project choisi) => ecran.ShowProjectDialog(choisi);

            internal void RefreshOnEvent(object? sender, EventArgs e) => ecran.ClimbTree();
        }
    }
}
