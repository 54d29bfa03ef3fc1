/*
 * Hosts a project workspace as a row of work tabs, each pointing to a project folder and a task
 * id, with `actif` as the index of the shown tab. The display modes `arbreDe`, `consommation` and
 * `claudeAi` take priority over that tab. Keyboard shortcuts, idea submission and task navigation
 * all change this shared state and then call `ApplyActiveTab`, `RebuildTabBar` or `ShowContent` to
 * redraw. Text goes to the task orchestrator, which gets `EnableQueue` before work is added and
 * `DispatchReadyTasks` after. Static helpers build the styled buttons, input frames and shadows,
 * split a model reply into titled sections, and find or open a file path cited in text.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning2;
using Dashboard;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

sealed partial class ProjectScreen : UserControl
{
    /// <summary>
    /// Runs before the focused child sees the key. Returning true marks the key as handled. Keys
    /// are matched by exact equality, so Ctrl+Shift+T does not count as Ctrl+T, and any unmatched
    /// combination goes on to the base class.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message message, Keys touches)
    {
        if (touches == (Keys.Control | Keys.T))
        {
            OpenNewTab();
            return true;
        }
        if (touches == (Keys.Control | Keys.W))
        {
            CloseTab(actif);
            return true;
        }
        if (touches == (Keys.Control | Keys.F))
        {
            // Ctrl+F picks the first target that applies: a ProjectPanel hosted in `contenu` gets
            // its tree refreshed; otherwise a message view that is still alive and hosted in
            // `contenu` opens its search; otherwise the project picker opens. All three paths
            // consume the key.
            ProjectPanel? panneau = contenu.Controls.OfType<ProjectPanel>().FirstOrDefault();
            if (panneau != null)
            {
                panneau.RefreshTree();
            }
            else
            {
                MessagePanel? vue = CurrentView;
                if (vue != null && !vue.IsDisposed && vue.Parent == contenu)
                {
                    vue.ShowSearch(null);
                }
                else
                {
                    OpenProjectPicker(true, null);
                }
            }
            return true;
        }
        // Unlike Ctrl+F, Ctrl+Shift+F skips the panel and view checks and always opens the picker.
        if (touches == (Keys.Control | Keys.Shift | Keys.F))
        {
            OpenProjectPicker(true, null);
            return true;
        }
        return base.ProcessCmdKey(ref message, touches);
    }

    /// <summary>
    /// Enregistre une nouvelle tâche pour <paramref name="projet"/> et lance la file du projet.
    /// </summary>
    private Config2 CreateTask(Project projet, string idee, IReadOnlyList<string>? pieces = null)
    {
        // The project queue is enabled before the task is added, and dispatch runs right after, so
        // the new task can start without waiting for another trigger. The idea text is stored
        // trimmed.
        orchestrateur.EnableQueue(projet);
        Config2 tache = orchestrateur.AddTask(projet, idee.Trim(), pieces, null, null, null);
        orchestrateur.DispatchReadyTasks();
        return tache;
    }

    /// <summary>
    /// Envoie <paramref name="texte"/> : comme message dans la tâche affichée si elle est ouverte pour ce
    /// projet, sinon comme nouvelle tâche, dans un onglet ajouté si aucun ne la porte encore.
    /// </summary>
    private Config2 SubmitIdea(Project projet, string texte)
    {
        // File references are removed from the text first; only the remaining text counts as the
        // message or idea, and the extracted paths travel as attachments.
        var correspondance = new TaskTabMatcher { projet = projet };
        (string texteSeul, List<string> pieces) = AttachmentHelper.ExtractFileReferences(texte);
        texte = texteSeul;
        (Project? affiche, Config2? tacheAffichee) = Affichee;
        // The message path needs three things: a displayed task, the same Project instance
        // (reference equality, not an equal folder), and that task still open. If any of these
        // fails, a new task is created instead.
        if (affiche != null && tacheAffichee != null && ReferenceEquals(affiche, correspondance.projet)
            && TaskHelper.IsCurrentTaskOpen(correspondance.projet, tacheAffichee))
        {
            // The split check runs here on the trimmed text so the caller gets the root task when
            // a split will happen. SubmitMessage makes its own split check and its own tab switch.
            Config2 resultat = orchestrateur.IsSplitAllowed(correspondance.projet, tacheAffichee, texte.Trim())
                ? TaskOrchestrator.FindRoot(correspondance.projet, tacheAffichee)
                : tacheAffichee;
            SubmitMessage(correspondance.projet, tacheAffichee, texte, pieces, null);
            return resultat;
        }

        // On the new-task path, a tab is appended only when no tab matches the new task. The
        // active index is not changed here before the tab bar is rebuilt.
        correspondance.tache = CreateTask(correspondance.projet, texte, pieces);
        if (!onglets.Any(correspondance.MatchesTaskInFolder))
        {
            onglets.Add(new WorkTab { Dossier = correspondance.projet.Dossier, TacheId = correspondance.tache.Id });
        }

        ApplyActiveTab();
        RebuildTabBar();
        return correspondance.tache;
    }

    /// <summary>
    /// Repoints the current tab instead of adding one, so whatever that tab showed before is
    /// replaced.
    /// </summary>
    private void SetActiveTab(Project projet, Config2 tache)
    {
        onglets[actif].Dossier = projet.Dossier;
        onglets[actif].TacheId = tache.Id;
        ApplyActiveTab();
        ShowContent(DrawerCommand.Monter);
    }

    /// <summary>
    /// The return project is set before OpenNewTab runs, so it is already in place during that
    /// call.
    /// </summary>
    private void ChooseReturnProject(Project projet)
    {
        choixRetour = projet;
        OpenNewTab();
    }

    /// <summary>Active l'onglet qui porte déjà la tâche, sinon en ouvre un nouveau pour elle.</summary>
    private void OpenTask(Project projet, Config2 tache)
    {
        // An existing tab for the task wins and is just activated. Otherwise the tree, consumption
        // and Claude modes are cleared first, because Affichee resolves the tab only when all
        // three are off; then a tab is appended and made active.
        var recherche = new TaskTabFinder { tache = tache, projet = projet };
        int index = onglets.FindIndex(recherche.FindsTaskInFolder);
        if (index >= 0)
        {
            ActivateTab(index);
            return;
        }

        consommation = claudeAi = false;
        arbreDe = null;
        onglets.Add(new WorkTab { Dossier = recherche.projet.Dossier, TacheId = recherche.tache.Id });
        actif = onglets.Count - 1;
        ApplyActiveTab();
        ShowContent(DrawerCommand.Ouvrir);
    }

    private void DescendIntoTree(Project projet)
    {
        arbreDe = projet;
        consommation = claudeAi = false;
        ShowContent(DrawerCommand.Descendre);
    }

    /// <summary>
    /// Does nothing when no tree is shown. Leaving the tree records its project as the return
    /// choice before the content is redrawn with the climb command.
    /// </summary>
    private void ClimbTree()
    {
        if (arbreDe == null)
        {
            return;
        }

        choixRetour = arbreDe;
        arbreDe = null;
        ShowContent(DrawerCommand.Remonter);
    }

    private void ShowProjectDialog(Project projet)
    {
        using SkillsForm fenetre = new SkillsForm(projet, orchestrateur.RefreshAll, ControlFilters.instance.ShowText);
        fenetre.ShowDialog(FindForm());
    }

    /// <summary>
    /// Resolves the active tab only in the plain tab mode. Any other mode yields (null, null), so
    /// callers such as SubmitIdea fall back to creating a task. `actif` must be a valid index into
    /// `onglets`.
    /// </summary>
    public (Project?, Config2?) Affichee
    {
        get
        {
            if (!claudeAi && !consommation && arbreDe == null)
            {
                return ResolveTab(onglets[actif]);
            }

            return (null, null);
        }
    }

    /// <summary>
    /// Uses the displayed tab's project first. It falls back to the project bar's selection only
    /// while that bar is alive and hosted in `contenu`; otherwise it returns null.
    /// </summary>
    public Project? ProjetCourant
    {
        get
        {
            Project? projet = Affichee.Item1;
            if (projet == null)
            {
                ProjectBar? barre = accueil;
                if (barre == null || barre.IsDisposed || barre.Parent != contenu)
                {
                    return null;
                }

                projet = barre.Choisi;
            }

            return projet;
        }
    }

    /// <summary>
    /// Envoie <paramref name="texte"/> dans la tâche ; quand la tâche est scindée, l'onglet passe à sa
    /// racine.
    /// </summary>
    private void SubmitMessage(Project projet, Config2 tache, string texte, IReadOnlyList<string>? pieces = null, Exchange2? corrige = null)
    {
        // The text is trimmed and a null attachment list becomes empty before any check. When the
        // text equals the GetString138 resource but files are attached, it is replaced by the
        // GetString6271 resource so the files still go out; if it still equals GetString138,
        // nothing is sent and the queue is left untouched.
        var correspondance = new ProjectTaskMatcher { projet = projet, page2 = this };
        texte = texte.Trim();
        pieces ??= Array.Empty<string>();
        if (texte == StringResources.GetString138() && pieces.Count > 0)
        {
            texte = StringResources.GetString6271();
        }

        if (texte == StringResources.GetString138())
        {
            return;
        }

        orchestrateur.EnableQueue(correspondance.projet);
        // The root is looked up only for a normal message (no `corrige` exchange) and only when a
        // split is allowed. The check runs before Submit, so it sees the task as it was before
        // this message.
        correspondance.grosse = corrige == null && orchestrateur.IsSplitAllowed(correspondance.projet, tache, texte)
            ? TaskOrchestrator.FindRoot(correspondance.projet, tache)
            : null;
        orchestrateur.Submit(correspondance.projet, tache, texte, pieces, false, corrige, false);
        orchestrateur.DispatchReadyTasks();
        if (correspondance.grosse != null)
        {
            var differe = new DeferredAction { owner = correspondance };
            differe.deja = onglets.FindIndex(differe.owner.MatchesTaskAndProject);
            // Three outcomes: a different tab already shows the root, and the switch to it is
            // posted with BeginInvoke so it runs after the current handler returns; no tab shows
            // it, so the active tab is repointed to the root at once and only the filter reset is
            // posted; or the active tab already holds it, and nothing changes.
            if (differe.deja >= 0 && differe.deja != actif)
            {
                BeginInvoke(new Action(differe.ApplyIndex));
            }
            else if (differe.deja < 0)
            {
                onglets[actif].TacheId = differe.owner.grosse.Id;
                ApplyActiveTab();
                BeginInvoke(new Action(differe.owner.ResetFilter));
            }
        }

        // Runs on every sent message, split or not, so the current card reflects the submission.
        CurrentView?.RefreshCard();
    }

    private static Button CreateTextButton(string texte, EventHandler clic)
    {
        // Secondary bar button: auto width, fixed 34 px height, bar background, and the shared
        // click fade.
        Button bouton = Palette2.CreateBarButton(texte, 0, clic);
        bouton.AutoSize = true;
        bouton.Height = 34;
        bouton.Padding = new Padding(10, 0, 10, 0);
        bouton.BackColor = Palette2.Barre;
        bouton.FlatAppearance.BorderColor = Contour;
        HookButtonClick(bouton);
        return bouton;
    }

    /// <summary>
    /// Linear interpolation per RGB channel; alpha is dropped and the result is opaque. For
    /// example, R from 0 to 200 with part 0.25 gives 0 + 200 × 0.25 = 50. `part` is expected
    /// between 0 and 1: values outside can push a channel past 0..255, which Color.FromArgb rejects
    /// with an exception.
    /// </summary>
    private static Color Blend(Color depart, Color arrivee, double part)
    {
        return Color.FromArgb(
            (int)(depart.R + (arrivee.R - depart.R) * part),
            (int)(depart.G + (arrivee.G - depart.G) * part),
            (int)(depart.B + (arrivee.B - depart.B) * part));
    }

    private static void HookButtonClick(Button bouton)
    {
        // Each call attaches a new handler object bound to this button, so calling it twice on one
        // button runs the fade twice per click.
        var fondu = new ButtonFadeStarter { bouton = bouton };
        fondu.bouton.Click += fondu.HandleClick;
    }

    private static Button CreatePrimaryButton(string texte, EventHandler clic)
    {
        // Main action button: 40 px high, bold white text on dark green with a green border, and
        // no outer margin.
        Button bouton = Palette2.CreateBarButton(texte, 0, clic);
        bouton.AutoSize = true;
        bouton.Height = 40;
        bouton.Padding = new Padding(14, 0, 14, 0);
        bouton.BackColor = VertFonce;
        bouton.ForeColor = Color.White;
        bouton.Font = new Font(StringResources.GetString162(), 10.5f, FontStyle.Bold);
        bouton.FlatAppearance.BorderColor = Palette2.Vert;
        bouton.Margin = Padding.Empty;
        HookButtonClick(bouton);
        return bouton;
    }

    private static Button CreateStyledButton(string texte, StartupMode mode, EventHandler clic)
    {
        Button bouton = Palette2.CreateBarButton(texte, 0, clic);
        bouton.AutoSize = true;
        bouton.MinimumSize = new Size(0, 40);
        bouton.Height = 40;
        bouton.Padding = new Padding(14, 0, 14, 0);
        bouton.Font = new Font(StringResources.GetString164(), 10f);
        bouton.ForeColor = Color.White;
        (Color fond, Color bord) = mode switch
        {
            StartupMode.Principal => (Color.FromArgb(56, 142, 60), VertClair),
            StartupMode.Ouvrir => (Color.FromArgb(30, 50, 86), Palette2.Bleu),
            _ => (Color.FromArgb(50, 50, 50), Color.FromArgb(112, 112, 112)),
        };
        bouton.BackColor = fond;
        bouton.FlatAppearance.BorderColor = bord;
        HookButtonClick(bouton);
        return bouton;
    }

    private void SelectProject(Project projet)
    {
        // The pending idea and return project are set on both paths. The current tab is reused
        // only when it has no task and no special mode is showing; otherwise a new tab is opened.
        ideeEnAttente = StringResources.GetString6272();
        choixRetour = projet;
        if (onglets[actif].TacheId == null && !consommation && !claudeAi && arbreDe == null)
        {
            ShowContent(DrawerCommand.Aucun);
            return;
        }

        OpenNewTab();
    }

    private Control CreateProjectPicker(Func<Project> projet, bool texteSeul = false)
    {
        // The button is always built, because it holds the refresh logic even when a text link is
        // what gets returned.
        var vueBouton = new BarButtonView { projet = projet, Owner = this, bouton = null };
        vueBouton.texteSeul = texteSeul ? new HoverLink() : null;
        vueBouton.bouton = CreateStyledButton(StringResources.GetString138(), StartupMode.Secondaire, vueBouton.OnChangeRequested);
        vueBouton.bouton.Margin = new Padding(0, 0, 8, 0);
        vueBouton.bouton.Tag = new Action(vueBouton.RefreshButton);
        // RefreshButton runs once here, before either control is shown. Both the button and the
        // link store the same refresh delegate in Tag.
        vueBouton.RefreshButton();
        if (vueBouton.texteSeul == null)
        {
            return vueBouton.bouton;
        }

        vueBouton.texteSeul.Click += vueBouton.OnUpdateRequested;
        vueBouton.texteSeul.Tag = new Action(vueBouton.RefreshButton);
        vueBouton.texteSeul.Margin = new Padding(0, 0, 8, 0);
        return vueBouton.texteSeul;
    }

    private static GraphicsPath CreateRoundedRect(RectangleF zone, float rayon)
    {
        // The corner diameter is clamped to the smaller side, so short shapes become pill ends.
        // For example, a 100×20 zone with radius 14 gives min(28, 20) = 20. The four arcs go
        // clockwise from the top-left corner. The caller owns the returned path and must dispose
        // it.
        float diametre = Math.Min(rayon * 2f, Math.Min(zone.Width, zone.Height));
        GraphicsPath chemin = new GraphicsPath();
        chemin.AddArc(zone.X, zone.Y, diametre, diametre, 180f, 90f);
        chemin.AddArc(zone.Right - diametre, zone.Y, diametre, diametre, 270f, 90f);
        chemin.AddArc(zone.Right - diametre, zone.Bottom - diametre, diametre, diametre, 0f, 90f);
        chemin.AddArc(zone.X, zone.Bottom - diametre, diametre, diametre, 90f, 90f);
        chemin.CloseFigure();
        return chemin;
    }

    private static SpellCheckTextBox CreateInputBox(string indication, int lignes)
    {
        // The height grows by 26 px per requested line, for example 3 lines gives 78 px.
        // Scrollbars are off, so overflow is not scrollable inside the box.
        SpellCheckTextBox saisie = new SpellCheckTextBox
        {
            Multiline = true,
            AcceptsReturn = true,
            BorderStyle = BorderStyle.None,
            BackColor = Palette2.FondBloc,
            ForeColor = Color.White,
            TailleTexte = 11.5f,
            PlaceholderText = indication,
            Height = 26 * lignes,
            ScrollBars = ScrollBars.None,
            TailleMaxPieces = 524288000L,
        };
        WriteGate.BindTextBox(saisie);
        return saisie;
    }

    /// <summary>Ajoute aux pièces de la saisie les fichiers choisis dans une boîte de dialogue.</summary>
    private static void PickFiles(SpellCheckTextBox saisie)
    {
        // The dialog filter is built by joining translated labels with untranslated pattern
        // resources. On cancel, the attachments are left unchanged.
        var sources = new TextSourceFactory { saisie = saisie };
        using OpenFileDialog dialogue = new OpenFileDialog
        {
            Title = Translator.Translate(StringResources.GetString6273()),
            Multiselect = true,
            Filter = Translator.Translate(StringResources.GetString5315()) + StringResources.GetString6274()
                + Translator.Translate(StringResources.GetString1199()) + StringResources.GetString6275()
                + Translator.Translate(StringResources.GetString6276()) + StringResources.GetString6277()
                + Translator.Translate(StringResources.GetString6278()) + StringResources.GetString6279()
                + Translator.Translate(StringResources.GetString6280()) + StringResources.GetString6281(),
        };
        if (dialogue.ShowDialog(sources.saisie.FindForm()) != DialogResult.OK)
        {
            return;
        }

        // Each chosen path is wrapped by the factory, which keeps a reference to the same input
        // box, and focus then goes back to the typing area.
        sources.saisie.Pieces.AddPaths(dialogue.FileNames.Select(sources.CreateTextSource));
        sources.saisie.Focus();
    }

    /// <summary>
    /// Le cadre de la saisie : la zone de texte, le réglage facultatif, le trombone et, en dessous, les pièces.
    /// </summary>
    private static CardPanel CreateInputFrame(SpellCheckTextBox saisie, int hauteur, Action<int>? grandir = null, Func<AppSettings>? config = null)
    {
        // One PiecesHeightSync object holds the input box, frame, attachment strip, base height
        // and optional grow callback. Every handler wired below shares that object's state.
        var suivi = new PiecesHeightSync { saisie = saisie, grandir = grandir, hauteur = hauteur };
        suivi.cadre = new CardPanel { Couleur = Palette2.FondBloc, Bord = Palette2.Gris, Padding = new Padding(14, 12, 8, 8), Height = suivi.hauteur };
        var trombone = new IconButton(IconButton.Glyph.Trombone) { Text = StringResources.GetString6282(), Size = new Size(40, 40), BackColor = Palette2.FondBloc, Margin = new Padding(6, 0, 0, 0), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        trombone.Click += suivi.OnInputResized;
        suivi.pieces = suivi.saisie.Pieces;
        suivi.pieces.BackColor = Palette2.FondBloc;
        suivi.pieces.Margin = Padding.Empty;
        // Layout is a 3×2 grid. Row 0 holds the text (column 0 takes all free width), the optional
        // status button and the paperclip. Row 1 holds the attachment strip across all three
        // columns. Without `config`, column 1 stays empty and its auto size takes no width.
        var grille = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, BackColor = Palette2.FondBloc, Margin = Padding.Empty, Padding = Padding.Empty };
        grille.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grille.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        grille.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        grille.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        grille.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        suivi.saisie.Dock = DockStyle.Fill;
        suivi.saisie.Margin = Padding.Empty;
        grille.Controls.Add(suivi.saisie, 0, 0);
        if (config != null)
        {
            grille.Controls.Add(new StatusButton(suivi.saisie, config) { Margin = new Padding(6, 0, 0, 0), Anchor = AnchorStyles.Top | AnchorStyles.Right }, 1, 0);
        }

        grille.Controls.Add(trombone, 2, 0);
        grille.Controls.Add(suivi.pieces, 0, 1);
        grille.SetColumnSpan(suivi.pieces, 3);
        suivi.cadre.Controls.Add(grille);
        suivi.dernier = -1;
        suivi.pieces.VisibleChanged += suivi.OnPiecesLayout;
        suivi.pieces.SizeChanged += suivi.OnPiecesResize;
        suivi.saisie.GotFocus += suivi.OnFocusGained;
        suivi.saisie.LostFocus += suivi.OnFocusLost;
        suivi.saisie.DragEnter += suivi.OnDragEnter;
        suivi.saisie.DragLeave += suivi.OnInputFocusChanged;
        return suivi.cadre;
    }

    private static void AttachInput(Control cible, SpellCheckTextBox saisie)
    {
        AttachmentHelper.EnableDropTarget(cible, saisie, null);
    }

    /// <summary>Ouvre une tâche en attente pour <paramref name="projet"/>, dans un onglet libre.</summary>
    private void StartNewTask(Project projet)
    {
        // The active tab is reused when it has no task; otherwise a blank tab is appended and
        // the new task goes into it.
        if (onglets[actif].TacheId != null)
        {
            onglets.Add(new WorkTab());
            actif = onglets.Count - 1;
        }

        orchestrateur.EnableQueue(projet);
        // The task is created in the waiting state with a resource placeholder as its text.
        // Dispatch runs before the tab is bound, as in CreateTask.
        Config2 tache = orchestrateur.CreateTask(projet, StringResources.GetString6272(), JobState.EnAttente, null, null, null, false, null, null, null);
        orchestrateur.DispatchReadyTasks();
        onglets[actif].Dossier = projet.Dossier;
        onglets[actif].TacheId = tache.Id;
        ApplyActiveTab();
        ShowContent(DrawerCommand.Ouvrir);
    }

    private static Button CreateIconButton(Action clic)
    {
        // The relay turns the parameterless Action into the EventHandler that the button factory
        // expects.
        var relais = new ClickRelay { clic = clic };
        Button bouton = CreateTextButton(StringResources.GetString6283(), relais.OnClick2);
        bouton.BackColor = Palette2.FondBloc;
        PopupHelpers.CreateTooltip().SetToolTip(bouton, StringResources.GetString6284());
        return bouton;
    }

    private static void DrawShadow(Graphics aa, Rectangle ab)
    {
        // Sets anti-aliasing on the caller's Graphics and leaves it set.
        aa.SmoothingMode = SmoothingMode.AntiAlias;
        // Draws six nested translucent rounded rectangles from the largest to the smallest, all
        // shifted 10 px down. Overlaps add up, so the shadow is darkest near the shape. For
        // example, at ac = 6 the rectangle grows 12 px per side, starts at Y − 2 and has radius
        // 26; at ac = 1 it grows 2 px, starts at Y + 8 and has radius 16.
        for (int ac = 6; ac >= 1; ac--)
        {
            using GraphicsPath ad = CreateRoundedRect((RectangleF)new Rectangle(ab.X - ac * 2, ab.Y - ac * 2 + 10, ab.Width + ac * 4, ab.Height + ac * 4), 14 + ac * 2);
            using SolidBrush ae = new SolidBrush(Color.FromArgb(9, 0, 0, 0));
            aa.FillPath(ae, ad);
        }
    }

    /// <summary>
    /// Le chemin existant (fichier ou dossier) que <paramref name="texte"/> cite, en partant de la dernière
    /// ligne ; la ponctuation collée après le nom est retirée, et le chemin raccourci mot à mot tant qu'il
    /// n'existe pas.
    /// </summary>
    internal static string? FindPathInText(string? texte)
    {
        if (texte == null)
        {
            return null;
        }

        // Lines are checked from last to first, and only a line containing the GetString1323
        // marker (case-insensitive) is considered. The regex is matched from that marker onward.
        foreach (string ligne in texte.Split('\n').Reverse())
        {
            int debut = ligne.IndexOf(StringResources.GetString1323(), StringComparison.OrdinalIgnoreCase);
            if (debut < 0)
            {
                continue;
            }

            Match trouve = Regex.Match(ligne[debut..], StringResources.GetString6285());
            if (!trouve.Success)
            {
                continue;
            }

            string chemin = trouve.Value.Trim().TrimEnd('.', ',', ';', ')', '»', ' ', '*', '`');
            // Only cut points at the full end or just before a space are tried, longest first. For
            // example, "dir/file.txt more words" tries the whole text, then "dir/file.txt more",
            // then "dir/file.txt". Prefixes of 3 characters or fewer are never tried. The first
            // prefix that exists as a file or folder is returned; if no line yields one, the
            // result is null.
            for (int longueur = chemin.Length; longueur > 3; longueur--) // le plus long d'abord
            {
                if (longueur != chemin.Length && chemin[longueur] != ' ')
                {
                    continue;
                }

                if (File.Exists(chemin[..longueur]) || Directory.Exists(chemin[..longueur]))
                {
                    return chemin[..longueur];
                }
            }
        }

        return null;
    }

    /// <summary>Ouvre le fichier ou le dossier avec le programme associé.</summary>
    private static void OpenPath(string chemin)
    {
        // If the other-version handler takes the path, nothing more is done.
        if (TaskTimelinePanel.TenterOuvrirAutreVersion(chemin))
        {
            return;
        }

        try
        {
            // The working directory is the parent folder for a file, the folder itself for a
            // directory, and the GetString138 resource when the path exists as neither.
            string dossier = File.Exists(chemin)
                ? Path.GetDirectoryName(chemin)!
                : Directory.Exists(chemin)
                    ? chemin
                    : StringResources.GetString138();
            Process.Start(new ProcessStartInfo(chemin) { UseShellExecute = true, WorkingDirectory = dossier });
        }
        catch (Exception erreur) when (erreur is Win32Exception or FileNotFoundException)
        {
            ErrorReporter.Report(erreur, false);
        }
    }

    /// <summary>
    /// Découpe la réponse du modèle en parties : un titre et ses lignes, chaque ligne marquée quand elle
    /// est un item.
    /// </summary>
    private static List<Partie> ParseSections(string texte)
    {
        string[] marqueurs = [StringResources.GetString1315(), StringResources.GetString1316(), StringResources.GetString1317()];
        // Each marker cuts the text at its first occurrence, one after another, so the text ends
        // before the earliest marker found.
        foreach (string marqueur in marqueurs)
        {
            int position = texte.IndexOf(marqueur, StringComparison.Ordinal);
            if (position >= 0)
            {
                texte = texte[..position];
            }
        }

        string vide = StringResources.GetString138();
        string[] lignes = Regex.Replace(texte, StringResources.GetString1320(), vide).Replace(StringResources.GetString324(), vide).Split('\n');
        // Parsing starts with one untitled part, so lines that come before any heading still have
        // a place to go.
        List<Partie> parties = [new Partie(null, [], false)];
        bool avecMarqueurs = ResponseParser.HasSectionMarker(lignes);
        for (int i = 0; i < lignes.Length; i++)
        {
            string ligne = lignes[i].Trim();
            Partie courante = parties[^1];
            if (ligne.Length == 0)
            {
                // Runs of blank lines become a single blank entry, and no blank entry is added at
                // the start of a part.
                if (courante.Lignes.Count > 0 && courante.Lignes[^1].Item1 != vide)
                {
                    courante.Lignes.Add((vide, false));
                }
            }
            else
            {
                Match encadre = Regex.Match(ligne, StringResources.GetString1322(), RegexOptions.IgnoreCase);
                if (encadre.Success)
                {
                    // A boxed line opens its own flagged part titled with the GetString1323
                    // resource. Plain lines that follow go into that part until a new heading
                    // appears.
                    parties.Add(new Partie(StringResources.GetString1323(), [(NormalizeText(encadre.Groups[1].Value), false)], true));
                }
                else
                {
                    string suivante = lignes.Skip(i + 1).Select(ControlFilters.instance.TrimText).FirstOrDefault(ControlFilters.instance.HasText) ?? vide;
                    Match entete = Regex.Match(ligne, StringResources.GetString1324());
                    string? titre;
                    if (entete.Success)
                    {
                        titre = entete.Groups[1].Value;
                    }
                    else
                    {
                        Match gras = Regex.Match(ligne, StringResources.GetString1325());
                        // Without a header or bold match, a line counts as a title only when the
                        // whole reply has no section markers, the line does not match the item
                        // pattern, it is 60 characters or shorter, and it does not end with a
                        // period. It must also end with a colon or be followed by a non-blank line
                        // that matches the pattern. For example, "Next steps:" (11 characters)
                        // becomes a title when the other checks pass.
                        titre = gras.Success
                            ? gras.Groups[1].Value
                            : !avecMarqueurs && !MatchesPattern(ligne) && ligne.Length <= 60 && !ligne.EndsWith('.') && (ligne.EndsWith(':') || MatchesPattern(suivante))
                                ? ligne
                                : null;
                    }

                    if (titre != null)
                    {
                        // Colons, spaces and non-breaking spaces are trimmed from the end of the
                        // title.
                        parties.Add(new Partie(NormalizeText(titre).TrimEnd(':', ' ', '\u00A0'), [], false));
                    }
                    else
                    {
                        Match item = Regex.Match(ligne, StringResources.GetString6286());
                        // Lines that match the item regex keep only the captured group and are
                        // marked true; other lines are kept whole and marked false.
                        courante.Lignes.Add(item.Success
                            ? (NormalizeText(item.Groups[1].Value), true)
                            : (NormalizeText(ligne), false));
                    }
                }
            }
        }

        foreach (Partie partie in parties)
        {
            // Trailing blank entries are removed from every part before filtering.
            while (partie.Lignes.Count > 0 && partie.Lignes[^1].Item1 == vide)
            {
                partie.Lignes.RemoveAt(partie.Lignes.Count - 1);
            }
        }

        return parties.Where(ControlFilters.instance.HasLinesOrTitle).ToList();
    }

    private static string CleanText(string texte)
    {
        string vide = StringResources.GetString138();
        // Each replacement works on the previous one's output, so the order of these steps shapes
        // the result. The text is trimmed at the end.
        texte = Regex.Replace(texte, StringResources.GetString1320(), vide);
        texte = Regex.Replace(texte, StringResources.GetString6287(), vide, RegexOptions.Multiline);
        texte = texte.Replace(StringResources.GetString1124(), vide).Replace(StringResources.GetString1313(), vide);
        texte = Regex.Replace(texte, StringResources.GetString6288(), StringResources.GetString6289(), RegexOptions.Multiline);
        texte = Regex.Replace(texte, StringResources.GetString80(), StringResources.GetString274());
        return texte.Trim();
    }

    private Control CreateRefreshButton(Func<Project> projet, int taille = 30)
    {
        var etat = new ActionButtonState { projet = projet, Owner = this };
        // Both sides are scaled by the zoom level from the base size, 30 by default.
        etat.bouton = new ColorIndicator { Size = new Size(ZoomState.ScaleValue(taille), ZoomState.ScaleValue(taille)) };
        etat.bouton.Click += etat.OnButtonClick;
        etat.bouton.Tag = new Action(etat.UpdateButton);
        // AiSelector.Change is static, so its handler outlives this method. OnDetach is wired to
        // the indicator's disposal.
        AiSelector.Change += etat.OnProjectChanged;
        etat.bouton.Disposed += etat.OnDetach;
        etat.UpdateButton();
        return etat.bouton;
    }

    /// <summary>
    /// Does nothing unless the control is a PanelRow with a non-null Relire delegate.
    /// </summary>
    private static void ReloadIfPossible(Control controle)
    {
        (controle as PanelRow)?.Relire?.Invoke();
    }
}
