/*
 * Draws a WinForms side panel with the desk presets as clickable tiles, a search field, and the
 * windows and modules the host can place, grouped in foldable sections. The panel never changes
 * host state directly: it reads and acts only through the delegates in PanelActions. LayoutContent
 * paints everything with the PanelBase primitives and returns the content height, and
 * ComputeStateKey builds the fingerprint that LireEmpreinte hands to the base class. The preset
 * list is loaded from DeskPresets at construction. Every edit to it goes through SaveAndReload,
 * which writes the list, reloads it and lays the panel out again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using AiSelection;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace Workbench.Ui;

/// <summary>
/// Holds the preset list and the search state. All drawing and click zones are rebuilt in
/// LayoutContent each time the base class asks for a layout.
/// </summary>
internal sealed class DeskPresetPanel : PanelBase
{
    /// <summary>
    /// Every member is required, so a caller must supply every delegate in the object initializer;
    /// the panel calls nothing else on the host.
    /// </summary>
    public sealed class PanelActions
    {
        /// <summary>
        /// Read afresh in each layout, state key and preset lookup, so it must always report what
        /// is on screen now: page name, desk name, and whether the page is a project.
        /// </summary>
        public required Func<(string Page, string Bureau, bool SurProjet)> Contexte { get; init; }
        public required Action Fermer { get; init; }
        public required Action<string, bool> Regler { get; init; }
        public required Func<IReadOnlyList<FenetreModule>> Fenetres { get; init; }
        public required Action<string> MettreIci { get; init; }
        public required Action<string> Ranger { get; init; }
        public required Action<string> BureauAPart { get; init; }
        public required Action<string> Sortir { get; init; }
        public required Action<string> Aller { get; init; }
        public required Action<string> Ajouter { get; init; }
        public required Action<string, Point> Glisser { get; init; }
        public required Action<string, Point> Lacher { get; init; }
        /// <summary>
        /// The returned value is compared with StringResources.ow() in SortWindows and
        /// DrawSectionHeader; ReglerTri receives the next value when the sort link is clicked.
        /// </summary>
        public required Func<string> SortOrder { get; init; }
        public required Action<string> ReglerTri { get; init; }
        /// Sections d'ajouts repliées, repliables en cliquant sur leur titre.
        public required Func<ISet<string>> Repliees { get; init; }
        /// <summary>
        /// Receives a section key and its new folded state; the header click relays the panel out
        /// itself right after calling it.
        /// </summary>
        public required Action<string, bool> ReglerRepliee { get; init; }
        public required Action ParDefaut { get; init; }
        public required Action<WorkspaceSettings> Appliquer { get; init; }
        public required Func<WorkspaceSettings> EtatActuel { get; init; }
        public required Action Creer { get; init; }
        public required Action<ModuleManifest> Retoucher { get; init; }
        public required Action<ModuleManifest> Supprimer { get; init; }
        public required Action<ModuleManifest> Partager { get; init; }
        public required Action Importer { get; init; }
        /// <summary>
        /// Backs the checkbox at the bottom of the panel; its value is part of the state key.
        /// </summary>
        public required Func<bool> NouveauxActifs { get; init; }
        public required Action<bool> ReglerNouveaux { get; init; }
    }
    private const string AideWorkspace =
        "Chaque page (le Workspace, chaque projet) a ses bureaux, et chaque bureau ses modules.\n" +
        "• Un preset arrange le bureau affiché (ses fenêtres, leurs proportions) ; les autres bureaux ne bougent pas.\n" +
        "• « Mettre ici » amène une fenêtre sur ce bureau : Claude.ai, le quota, tes projets, l'historique, le dessin, tes modules.\n" +
        "• Glisse une fenêtre par son titre pour la placer ; tire entre deux fenêtres pour changer leur taille.\n" +
        "• Ctrl+Z défait, Ctrl+Y refait. « ⋯ Gérer » remet l'affichage de départ.";
    private const string AideProjet =
        "La page d'un projet a un seul bureau, avec ses modules (les bureaux sont ceux du Workspace).\n" +
        "• Un preset arrange cette page (ses fenêtres, leurs proportions).\n" +
        "• « Mettre ici » amène une fenêtre sur cette page : Claude.ai, le quota, tes projets, l'historique, le dessin, tes modules.\n" +
        "• Glisse une fenêtre par son titre pour la placer.\n" +
        "• Ctrl+Z défait, Ctrl+Y refait. « ⋯ Gérer » remet l'affichage de départ (les tâches et leur dialogue côte à côte).";
    private const string TexteCreer =
        "Décris ce que tu veux : Claude écrit le module, une petite page qui parle à l'application (projets, tâches, historique, IA), et il s'ouvre sur un bureau à part.";

    private readonly PanelActions actions;
    /// <summary>
    /// Replaced wholesale by Reload and changed in place by create, delete and restore before
    /// saving, so tiles compare presets by reference within one layout only.
    /// </summary>
    private List<WorkspaceSettings> presets = DeskPresets.LoadPresets();
    /// <summary>
    /// Built-in module keys in this set are left out of the built-in module checkbox list in
    /// LayoutContent.
    /// </summary>
    private static readonly HashSet<string> AvecFenetre = new() { StringResources.arK(), StringResources.aqi(), StringResources.Jp(), StringResources.aqp() };
    /// <summary>
    /// A real TextBox kept as a child control; DrawSearchField moves it onto the painted frame on
    /// every layout, and its background matches the frame.
    /// </summary>
    private readonly TextBox champ = new() { BorderStyle = BorderStyle.None, BackColor = FondChamp, ForeColor = Palette2.Texte };
    /// <summary>
    /// The trimmed search text. Wherever it equals StringResources.GetString138(), its initial
    /// value, the panel behaves as if no search is running.
    /// </summary>
    private string recherche = StringResources.GetString138();
    /// <summary>
    /// Eight accent colours handed to window cards in turn by compteur % 8, so the ninth card gets
    /// the first colour again.
    /// </summary>
    private static readonly Color[] Teintes =
    {
        Color.FromArgb(66, 133, 244), Color.FromArgb(67, 160, 71), Color.FromArgb(245, 150, 30),
        Color.FromArgb(142, 36, 170), Color.FromArgb(0, 172, 193), Color.FromArgb(229, 72, 72),
        Color.FromArgb(236, 64, 122), Color.FromArgb(121, 134, 203),
    };

    /// La casse et les accents ne comptent jamais pour rater une recherche.
    private static string Normalize(string ai) => new(ai.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD).Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray());

    /// <summary>
    /// Shared by the TextBox background and the painted frame so the control blends into the frame
    /// around it.
    /// </summary>
    private static readonly Color FondChamp = Color.FromArgb(40, 40, 46);

    /// <summary>
    /// Stores the host delegates, then wires the four search-field events; the handlers only relay
    /// out or repaint.
    /// </summary>
    public DeskPresetPanel(PanelActions ai)
    {
        actions = ai;
        BackColor = Palette2.Fond;
        champ.PlaceholderText = Translator.Translate(StringResources.bZx());
        champ.TextChanged += OnSearchTextChanged;
        champ.KeyDown += OnSearchKeyDown;
        champ.GotFocus += OnSearchGotFocus;
        champ.LostFocus += OnSearchLostFocus;
        Controls.Add(champ);
    }

    /// <summary>
    /// Each time the panel is shown again, any leftover search is cleared; Clear raises
    /// TextChanged, which resets recherche and relays the panel out.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs ai)
    {
        if (Visible && champ.Text != StringResources.GetString138()) champ.Clear();
        base.OnVisibleChanged(ai);
    }

    /// <summary>
    /// Layout is recomputed before the repaint because the search changes which sections, cards and
    /// messages exist and how tall they are.
    /// </summary>
    private void OnSearchTextChanged(object? ai, EventArgs aj)
    {
        recherche = champ.Text.Trim();
        RecomputeLayout();
        RefreshContent();
    }

    /// <summary>
    /// Escape clears the field only when it holds text; SuppressKeyPress stops that key press going
    /// any further.
    /// </summary>
    private void OnSearchKeyDown(object? ai, KeyEventArgs aj)
    {
        if (aj.KeyCode != Keys.Escape || champ.Text == StringResources.GetString138()) return;
        champ.Clear();
        aj.SuppressKeyPress = true;
    }

    /// <summary>
    /// Focus changes the frame border colour, and champ.Focused is part of the state key, so both
    /// focus events repaint.
    /// </summary>
    private void OnSearchGotFocus(object? ai, EventArgs aj) => RefreshContent();
    private void OnSearchLostFocus(object? ai, EventArgs aj) => RefreshContent();

    /// Fenêtre qui correspond, par son nom ou le texte qui l'anime.
    private bool Matches(string ai, string aj)
    {
        if (recherche == StringResources.GetString138()) return true;
        string bidule = Normalize(ai + StringResources.bu() + aj + StringResources.bu() + Translator.Translate(ai) + StringResources.bu() + Translator.Translate(aj));
        return Normalize(recherche).Split(' ', StringSplitOptions.RemoveEmptyEntries).All(bidule.Contains);
    }

    /// <summary>
    /// Hands the base class the string from ComputeStateKey.
    /// </summary>
    protected override string LireEmpreinte() => ComputeStateKey();

    /// <summary>
    /// Concatenates with '|' every input the layout depends on: page, desk, preset names, search
    /// text, focus, the new-modules flag, sort order, folded sections, each built-in module's
    /// allowed flag, and per window its key, name, place, elsewhere text, description length and
    /// allowed flag. Only the description's length is included, not its text.
    /// </summary>
    private string ComputeStateKey()
    {
        (string page, string bureau, bool surProjet) = actions.Contexte();
        StringBuilder état = new StringBuilder(page).Append('|').Append(bureau).Append('|').Append(string.Join(StringResources.PK(), presets.Select(bidule => bidule.Nom)));
        état.Append('|').Append(recherche).Append('|').Append(champ.Focused);
        // Order() sorts the folded set so that two sets holding the same members give the same key
        // whatever their enumeration order.
        état.Append('|').Append(actions.NouveauxActifs()).Append('|').Append(actions.SortOrder()).Append('|').Append(string.Join(StringResources.PK(), actions.Repliees().Order()));
        foreach (Module module in ModuleRegistry.Integres) état.Append('|').Append(module.Cle).Append(ModuleRegistry.IsModuleAllowed(module.Cle));
        foreach (FenetreModule bidule1 in actions.Fenetres()) état.Append('|').Append(bidule1.Cle).Append(bidule1.Nom).Append(bidule1.Lieu).Append(bidule1.Ailleurs).Append(bidule1.Description.Length).Append(bidule1.Module == null || ModuleRegistry.IsModuleAllowed(bidule1.Module));
        return état.ToString();
    }

    /// Le preset qui correspond à l'affichage sous les yeux.
    private WorkspaceSettings? FindCurrentPreset()
    {
        (string _, string bureau, bool surProjet) = actions.Contexte();
        // On a workspace page, a preset tied to a desk wins when its Bureau equals the shown desk
        // name, raw or translated, ignoring case.
        if (!surProjet)
        {
            WorkspaceSettings? exact = VisiblePresets().FirstOrDefault(preset => preset.Bureau is not null && (preset.Bureau.Equals(bureau, StringComparison.OrdinalIgnoreCase) || Translator.Translate(preset.Bureau).Equals(bureau, StringComparison.OrdinalIgnoreCase)));
            if (exact is not null) return exact;
        }
        // Falls back to the first desk-less preset whose Actifs, cut down to built-in module keys,
        // is exactly the set of allowed built-in modules. For example, if A and B are allowed, a
        // preset listing A, B and a non-built-in X matches, but one listing only A does not.
        HashSet<string> actifs = ModuleRegistry.Integres.Where(module => ModuleRegistry.IsModuleAllowed(module.Cle)).Select(module => module.Cle).ToHashSet();
        return VisiblePresets().FirstOrDefault(preset => preset.Bureau is null && preset.Actifs.Where(c => ModuleRegistry.Integres.Any(module => module.Cle == c)).ToHashSet().SetEquals(actifs));
    }

    /// <summary>
    /// Builds a new list on each call: on a project page every preset is shown, elsewhere presets
    /// flagged PourProjets are hidden.
    /// </summary>
    private List<WorkspaceSettings> VisiblePresets()
    {
        bool surProjet = actions.Contexte().SurProjet;
        return presets.Where(preset => surProjet || !preset.PourProjets).ToList();
    }

    /// <summary>
    /// Dragging a card's title is passed to the host with the window key and the point.
    /// </summary>
    protected override void OnWindowDrag(string ai, Point aj) => actions.Glisser(ai, aj);

    protected override void OnWindowDrop(string ai, Point aj) => actions.Lacher(ai, aj);

    /// Rangée à deux ou trois colonnes, décidée par la largeur du panneau.
    protected override int PoserContenu(int ai) => LayoutContent(ai);

    /// <summary>
    /// ai is the panel width; the return value is the total content height. X holds the running y
    /// coordinate through the header, and Y_originel takes over from the tiles onward.
    /// </summary>
    private int LayoutContent(int ai)
    {
        // A 16-pixel margin on each side: a width of 400 leaves 368 for content.
        int contenu = ai - 32, X = 10;
        (string page, string bureau, bool surProjet) = actions.Contexte();
        // DrawLink takes the link's right edge and returns its width, which the link rows below
        // subtract to move leftward.
        DrawLink(StringResources.bZY(), 16 + contenu, X + 4, actions.Fermer, Palette2.TexteDiscret);
        // The title stops 90 pixels short of the right edge to leave room for the close link;
        // DrawText returns the height it used.
        X += DrawText(StringResources.aTb(), Fonts.Titre, Palette2.Texte, 16, X, contenu - 90, true) + 2;
        DrawText((surProjet ? StringResources.bZy() + page + StringResources.fV() : StringResources.bZy() + page + StringResources.BLK() + bureau), Fonts.Normale, Palette2.Bleu, 16, X, contenu - 40, true);
        // A 22-by-22 square with corner radius 11, so it is drawn as a circle at the right of the
        // subtitle line; clicking it opens the project or workspace help text.
        Rectangle aide = new Rectangle(16 + contenu - 22, X - 1, 22, 22);
        Remplir(aide, Color.FromArgb(52, 52, 58), 11);
        DrawText(StringResources.KF(), Fonts.PetiteGras, Palette2.Texte, aide.X + (aide.Width - PanelBase.MeasureWidth(StringResources.KF(), Fonts.PetiteGras)) / 2, aide.Y + (aide.Height - PanelBase.LineHeight(Fonts.PetiteGras)) / 2, 14, true);
        ZoneClic(aide, () => MessageDialog.Ask(FindForm()!, surProjet ? StringResources.bZz() : StringResources.bZZ(), StringResources.GetText11760()), surProjet ? StringResources.bZz() : StringResources.bZZ(), null);
        // Steps past the subtitle line to the top of the preset tiles.
        X += PanelBase.LineHeight(Fonts.Normale) + 14;

        WorkspaceSettings? actuel = FindCurrentPreset();
        List<WorkspaceSettings> tuilesVisibles = VisiblePresets();
        // Three columns once the content is at least 300 wide. With 368, each tile is (368 - 16) /
        // 3 = 117 wide.
        int colonnes = contenu >= 300 ? 3 : 2;
        int largeurTuile = (contenu - (8 * (colonnes - 1))) / colonnes;
        int ligne = PanelBase.LineHeight(Fonts.Gras);
        // Labels are wrapped before anything is drawn so each row's height can be known in
        // advance. The current preset's label carries the gU prefix both here and when drawn, so
        // the measured lines are the lines drawn.
        List<List<string>> lignesDe = tuilesVisibles.Select(preset => PanelBase.WrapLines((preset == actuel ? StringResources.gU() : StringResources.GetString138()) + Translator.Translate(preset.Nom), Fonts.Gras, largeurTuile - 16).Select(morceau => morceau.Item1).ToList()).ToList();
        // Ceiling division: 7 tiles in 3 columns need 3 rows.
        int lignes = (tuilesVisibles.Count + colonnes - 1) / colonnes;
        // Each row is as tall as its longest label, in lines times line height, plus 18 of
        // padding.
        List<int> hauteurDeLigne = Enumerable.Range(0, lignes).Select(rang => lignesDe.Skip(rang * colonnes).Take(colonnes).Max(bidule => bidule.Count) * ligne + 18).ToList();
        int Y_originel = X;
        for (int i = 0; i < tuilesVisibles.Count; i++)
        {
            WorkspaceSettings preset = tuilesVisibles[i];
            bool choisi = preset == actuel;
            int rangee = i / colonnes;
            // A tile's top is the tiles' top plus the heights of earlier rows plus an 8-pixel gap
            // per earlier row.
            Rectangle bidule = new Rectangle(16 + (i % colonnes) * (largeurTuile + 8), Y_originel + hauteurDeLigne.Take(rangee).Sum() + (rangee * 8), largeurTuile, hauteurDeLigne[rangee]);
            Remplir(bidule, choisi ? Color.FromArgb(34, 64, 40) : Color.FromArgb(40, 52, 74), 12);
            DrawRoundedBorder(bidule, choisi ? Palette2.Vert : Color.FromArgb(80, 110, 160), choisi ? 2f : 1f, 12);
            List<string> lignesTuile = lignesDe[i];
            // Centres the block of label lines vertically inside the tile.
            int premiere = bidule.Y + (bidule.Height - (lignesTuile.Count * ligne)) / 2;
            for (int j = 0; j < lignesTuile.Count; j++)
            {
                // Le libellé centré, clippé à la tuile.
                int logueur = Math.Min(bidule.Width - 12, PanelBase.MeasureWidth(lignesTuile[j], Fonts.Gras) + 4);
                DrawText(lignesTuile[j], Fonts.Gras, choisi ? Palette2.Vert : Palette2.Texte, bidule.X + ((bidule.Width - logueur) / 2), premiere + (j * ligne), logueur, false);
            }
            // A left click applies the preset; the last argument opens that preset's own menu.
            ZoneClic(bidule, () => actions.Appliquer(preset), Translator.Translate(preset.Description) + StringResources.GetString242() + Translator.Translate(StringResources.bzA()), () => ShowMenu(BuildPresetMenu(preset)));
        }
        // Moves below the tiles: the sum of row heights, an 8-pixel gap per row, and 8 more.
        Y_originel = X + hauteurDeLigne.Sum() + (lignes * 8) + 8;

        // actionChampId is the search field's height and largeurLien the link line's height.
        int actionChampId = PanelBase.LineHeight(Fonts.Normale) + 12, largeurLien = PanelBase.LineHeight(Fonts.Lien);
        int columnX_restant = 16 + contenu;
        // The manage and create links are placed right to left, so columnX_restant ends at the
        // left edge of the leftmost link.
        columnX_restant -= DrawLink(StringResources.bza(), columnX_restant, Y_originel, ShowManageMenu, Palette2.TexteDiscret) + 16;
        columnX_restant -= DrawLink(StringResources.bzB(), columnX_restant, Y_originel, CreatePreset, Palette2.Vert) + 16;
        // With at least 150 pixels free left of the links, the field shares their row and is
        // centred on the link line; otherwise it goes under them at full width.
        if (columnX_restant - 16 >= 150)
        {
            DrawSearchField(new Rectangle(16, Y_originel - ((actionChampId - largeurLien) / 2), columnX_restant - 16, actionChampId));
            Y_originel += Math.Max(largeurLien, actionChampId - ((actionChampId - largeurLien) / 2)) + 18;
        }
        else
        {
            Y_originel += largeurLien + 12;
            DrawSearchField(new Rectangle(16, Y_originel, contenu, actionChampId));
            Y_originel += actionChampId + 18;
        }

        // Window cards follow in three sections keyed by om, GetString276 and aRs, each with its
        // label resource.
        IReadOnlyList<FenetreModule> fenetres = actions.Fenetres();
        // Les fenêtres sans exemplaire se groupent sous des titres de section qui se plient
        string tri = actions.SortOrder();
        ISet<string> repliees = actions.Repliees();
        // compteur starts at -1 and is raised before each use, so the first card takes Teintes[0];
        // it is not reset between sections, so colours run on. ajoutsVisibles counts matching
        // entries across sections and built-ins to decide on the no-result message.
        int compteur = -1, ajoutsVisibles = 0;
        (string Section, string Libelle)[] sections = { (StringResources.om(), StringResources.bzb()), (StringResources.GetString276(), StringResources.bzC()), (StringResources.aRs(), StringResources.bzc()) };
        foreach ((string section, string libelle) in sections)
        {
            List<FenetreModule> deGroupe = fenetres.Where(bidule => bidule.Section == section && Matches(bidule.Nom, bidule.Description)).ToList();
            // An empty GetString276 section is always skipped, and so is any empty section during
            // a search; other empty sections still show a header with a zero count.
            if (deGroupe.Count == 0 && (section == StringResources.GetString276() || recherche != StringResources.GetString138())) continue; // section vide
            ajoutsVisibles += deGroupe.Count(c => !c.EnPlus);
            // Folding is ignored while searching, so a match can never be hidden inside a folded
            // section.
            bool repliee = recherche == StringResources.GetString138() && repliees.Contains(section);
            Y_originel = DrawSectionHeader(libelle, section, deGroupe.Count(bidule => !bidule.EnPlus), repliee, section != StringResources.GetString276() ? tri : null, 16, Y_originel, contenu);
            if (repliee) continue;
            if (section == StringResources.om() && recherche == StringResources.GetString138()) Y_originel = DrawCreateCard(16, Y_originel, contenu) + 8; // « Ajouter un module » n'a de sens qu'en tête des modules
            // Only windows without EnPlus get cards; each extra copy is drawn inside the card of
            // its primary.
            foreach (FenetreModule bidule2 in SortWindows(deGroupe, tri).Where(bidule => !bidule.EnPlus))
            {
                compteur++;
                // Extras are matched to a primary by the part of the key before '~', ignoring
                // case, and must also be in this section and match the search.
                List<FenetreModule> exemplaires = deGroupe.Where(bidule => bidule.EnPlus && ParentKey(bidule.Cle).Equals(ParentKey(bidule2.Cle), StringComparison.OrdinalIgnoreCase)).ToList();
                Y_originel = DrawWindowCard(bidule2, exemplaires, Teintes[compteur % Teintes.Length], 16, Y_originel, contenu) + 8;
            }
            Y_originel += 10;
        }

        // Les modules intégrés au code, les uns après les autres
        Y_originel += 6;
        // Built-in modules in AvecFenetre are left out; the others must match the search.
        List<Module> intégrés = ModuleRegistry.Integres.Where(module => !AvecFenetre.Contains(module.Cle) && Matches(module.Nom, module.Description)).ToList();
        ajoutsVisibles += intégrés.Count;
        bool pliéIntégrés = recherche == StringResources.GetString138() && repliees.Contains(StringResources.Bcn());
        // While searching with no built-in matches, the header is omitted as well as the list.
        if (intégrés.Count > 0 || recherche == StringResources.GetString138())
        {
            Y_originel = DrawSectionHeader(StringResources.bzD(), StringResources.Bcn(), intégrés.Count, pliéIntégrés, null, 16, Y_originel, contenu);
        }
        if (!pliéIntégrés)
            foreach (Module module in intégrés)
            {
                bool choisi = ModuleRegistry.IsModuleAllowed(module.Cle);
                int Y = Y_originel;
                // The checkbox reads the allowed state again at click time, so it inverts the
                // current value rather than the value drawn.
                DessinerCase(new Rectangle(16, Y + 2, 16, 16), choisi, Palette2.Vert, () => actions.Regler(module.Cle, !ModuleRegistry.IsModuleAllowed(module.Cle)));
                Y_originel += DrawText(module.Nom, Fonts.Gras, choisi ? Palette2.Texte : Palette2.TexteDiscret, 42, Y, contenu - 26, true) + 2;
                Y_originel += DrawText(module.Description, Fonts.Petite, Palette2.TexteDiscret, 42, Y_originel, contenu - 26, true) + 10;
            }

        // Shown only when a search matched nothing in any section or built-in list: a message
        // quoting the query, a link to create a module, and a link that clears the field.
        if (recherche != StringResources.GetString138() && ajoutsVisibles == 0)
        {
            Y_originel += DrawText(StringResources.bzd() + recherche + StringResources.GetString294(), Fonts.Normale, Palette2.TexteDiscret, 16, Y_originel, contenu, true) + 6;
            string creer = Translator.Translate(StringResources.bzE());
            // Giving the right edge as 16 plus the link's width plus 2 puts the create link at the
            // left margin.
            DrawLink(creer, 16 + PanelBase.MeasureWidth(creer, Fonts.Lien) + 2, Y_originel, actions.Creer, Palette2.Vert);
            DrawLink(StringResources.bze(), 16 + contenu, Y_originel, () => champ.Clear(), Palette2.TexteDiscret);
            Y_originel += PanelBase.LineHeight(Fonts.Lien) + 16;
        }
        Y_originel += 6;
        int premiereDuChoix = Y_originel;
        // The new-modules toggle relays the panel out itself after changing the flag.
        DessinerCase(new Rectangle(16, premiereDuChoix + 2, 16, 16), actions.NouveauxActifs(), Palette2.Vert, () =>
        {
            actions.ReglerNouveaux(!actions.NouveauxActifs());
            RecomputeLayout();
            RefreshContent();
        });
        Y_originel += DrawText(StringResources.bzF(), Fonts.Normale, Palette2.Texte, 42, premiereDuChoix, contenu - 26, true) + 4;
        Y_originel += DrawText(StringResources.bzf(), Fonts.Petite, Palette2.TexteDiscret, 42, Y_originel, contenu - 26, true) + 16;
        // This bottom edge is the content height given back to the base class.
        return Y_originel;
    }

    /// Clé sans le suffixe d'exemplaire.
    private static string ParentKey(string ai) => ai.Split('~')[0];

    /// <summary>
    /// Same rule as ParentKey, internal so other code can use it: "notes~3" gives "notes", and a
    /// key without '~' is returned whole.
    /// </summary>
    internal static string GetBaseName(string ai) => ai.Split('~')[0];

    /// Le cadre du champ, son texte sur sa verticale et la case d'effacement à droite — le champ se
    /// place sur sa vraie hauteur, seul moyen de centrer le texte.
    private void DrawSearchField(Rectangle ai)
    {
        // A corner radius of half the height gives the frame rounded ends.
        int coinMaximale = ai.Height / 2;
        Remplir(ai, FondChamp, coinMaximale);
        // The border has three states: solid blue at 1.5 while focused, half-transparent blue
        // while a search is active, grey otherwise.
        DrawRoundedBorder(ai, champ.Focused ? Palette2.Bleu : recherche == StringResources.GetString138() ? Color.FromArgb(72, 72, 80) : Color.FromArgb(150, Palette2.Bleu), champ.Focused ? 1.5f : 1f, coinMaximale);
        Font police = Fonts.Normale;
        DrawText(StringResources.asp(), police, recherche == StringResources.GetString138() ? Palette2.TexteDiscret : Palette2.Bleu, ai.X + 11, ai.Y + (ai.Height - PanelBase.LineHeight(police)) / 2, 24, false);
        // The 34-pixel strip at the left, over the icon, gives focus to the TextBox.
        ZoneClic(new Rectangle(ai.X, ai.Y, 34, ai.Height), () => champ.Focus(), StringResources.bzG(), null);
        // The TextBox's right limit; it moves left of the clear button when that is shown.
        int droit = ai.Right - (coinMaximale / 2);
        if (recherche != StringResources.GetString138())
        {
            // A 20-by-20 clear button 8 pixels from the right edge, vertically centred.
            Rectangle case1 = new Rectangle(ai.Right - 8 - 20, ai.Y + ((ai.Height - 20) / 2), 20, 20);
            Remplir(case1, Color.FromArgb(62, 62, 70), 10);
            DrawText(StringResources.Ye(), Fonts.Gras, Palette2.Texte, case1.X + ((case1.Width - PanelBase.MeasureWidth(StringResources.Ye(), Fonts.Gras)) / 2), case1.Y + ((case1.Height - PanelBase.LineHeight(Fonts.Gras)) / 2), 16, false);
            ZoneClic(case1, () =>
            {
                // Focus is given back after clearing so typing can continue.
                champ.Clear();
                champ.Focus();
            }, StringResources.bzg(), null);
            droit = case1.X - 6;
        }
        // Font and bounds changes are batched, and ResumeLayout(false) skips an immediate layout
        // pass.
        SuspendLayout();
        // La police se pose avant le positionnement — à l'inverse, le texte se cale sur une vieille
        // hauteur et tombe sur le rebord bas du cadre.
        if (champ.Font != police) champ.Font = police;
        int gauche = ai.X + 36;
        // Painted coordinates are content coordinates, while a child control's bounds are client
        // coordinates; adding AutoScrollPosition.Y, which is negative when scrolled, keeps the box
        // on its frame. The width never drops below 20.
        Rectangle voulu = new Rectangle(gauche, ai.Y + (ai.Height - champ.Height) / 2 + AutoScrollPosition.Y, Math.Max(20, droit - gauche), champ.Height);
        // Bounds are only set when they differ, so repeated layouts do not move the control
        // needlessly.
        if (champ.Bounds != voulu) champ.Bounds = voulu;
        ResumeLayout(false);
    }

    /// <summary>
    /// Draws an arrow and "label (count)" as a fold toggle, a sort link when tri is given and the
    /// section is open, and for the om section an import link. It returns the y just below the
    /// header plus 8.
    /// </summary>
    private int DrawSectionHeader(string libelle, string section, int nombre, bool repliee, string? tri, int x, int y, int largeur)
    {
        string fleche = repliee ? StringResources.bvE() : StringResources.bzH();
        int largeurFleche = PanelBase.MeasureWidth(fleche, Fonts.Section) + 8;
        string titre = Translator.Translate(libelle) + StringResources.aCZ() + nombre + StringResources.di();
        int largeurTitre = largeurFleche + PanelBase.MeasureWidth(titre, Fonts.PetiteGras) + 8;
        int hauteur = Math.Max(PanelBase.LineHeight(Fonts.Section), PanelBase.LineHeight(Fonts.PetiteGras));
        DrawText(fleche, Fonts.Section, repliee ? Palette2.TexteDiscret : Palette2.Vert, x, y, largeurFleche, true);
        DrawText(titre, Fonts.PetiteGras, repliee ? Palette2.TexteDiscret : Palette2.Texte, x + largeurFleche, y + (hauteur - PanelBase.LineHeight(Fonts.PetiteGras)) / 2, largeurTitre, true);
        // The click zone pads the title by 4 horizontally and 3 vertically.
        ZoneClic(new Rectangle(x - 4, y - 3, largeurTitre + 8, hauteur + 6), () =>
        {
            actions.ReglerRepliee(section, !repliee);
            RecomputeLayout();
            RefreshContent();
        }, repliee ? StringResources.bzI() : StringResources.bzh(), null);
        int droite = x + largeur;
        if (tri != null && !repliee)
        {
            string lien;
            string suivant;
            // The link always offers the other order: any value other than ow leads to ow, and ow
            // leads to oW.
            if (tri != StringResources.ow())
            {
                lien = StringResources.bzi();
                suivant = StringResources.ow();
            }
            else
            {
                lien = StringResources.bzJ();
                suivant = StringResources.oW();
            }
            droite -= DrawLink(lien, droite, y, () =>
            {
                actions.ReglerTri(suivant);
                RecomputeLayout();
                RefreshContent();
            }, Palette2.TexteDiscret) + 14;
        }
        // The import link is drawn even when the section is folded, left of the sort link when
        // that is shown.
        if (section == StringResources.om())
        {
            DrawLink(StringResources.aQM(), droite, y, actions.Importer, null);
        }
        return y + hauteur + 8;
    }

    /// <summary>
    /// Orders the windows that have no EnPlus flag, either by last use, newest first with
    /// never-used last as MinValue and then by translated name, or by translated name alone, using
    /// culture-aware comparison that ignores case. Each of those is followed by its extras.
    /// </summary>
    private static List<FenetreModule> SortWindows(List<FenetreModule> fenetres, string tri)
    {
        List<FenetreModule> premieres = fenetres.Where(fenetre => !fenetre.EnPlus).ToList();
        premieres = tri == StringResources.ow()
            ? premieres.OrderByDescending(fenetre => fenetre.UtiliseLe ?? DateTimeOffset.MinValue).ThenBy(fenetre => Translator.Translate(fenetre.Nom), StringComparer.CurrentCultureIgnoreCase).ToList()
            : premieres.OrderBy(fenetre => Translator.Translate(fenetre.Nom), StringComparer.CurrentCultureIgnoreCase).ToList();
        List<FenetreModule> triees = new();
        foreach (FenetreModule premiere in premieres)
        {
            triees.Add(premiere);
            triees.AddRange(fenetres.Where(fenetre => fenetre.EnPlus && GetBaseName(fenetre.Cle).Equals(GetBaseName(premiere.Cle), StringComparison.OrdinalIgnoreCase)));
        }
        // Anything not yet placed, such as an extra whose primary is absent, is added at the end.
        triees.AddRange(fenetres.Except(triees));
        return triees;
    }

    /// <summary>
    /// Measures the card's height first from the same texts and widths the drawing uses, then fills
    /// it in. A card is active when it has no module, or its module is allowed and its manifest is
    /// not TropRecent.
    /// </summary>
    private int DrawWindowCard(FenetreModule fenetre, IReadOnlyList<FenetreModule> exemplaires, Color teinte, int x, int y, int largeur)
    {
        bool actif = fenetre.Module == null || (ModuleRegistry.IsModuleAllowed(fenetre.Module) && fenetre.Perso?.TropRecent != true);
        int largeurTexte = largeur - 24 - 6;
        int gauche = x + 12 + 6;
        List<FenetreModule> toutes = new() { fenetre };
        toutes.AddRange(exemplaires);
        // With extras, the title is the translated name plus the count of all copies.
        string titre = toutes.Count <= 1
            ? fenetre.Nom
            : Translator.Translate(Translator.Translate(fenetre.Nom) + StringResources.GetString314() + toutes.Count + StringResources.bzj());
        bool avecActions = fenetre.Perso != null || (fenetre.Multiple && actif);
        // An active card shows one place line per copy; an inactive one shows a single status
        // line.
        int lignesLieu = actif ? toutes.Count : 1;
        // This sum mirrors the drawing steps below: 12 on top, the title at width minus 80 for the
        // state checkbox, 4, description, 8, place lines, the action row, and 12 at the bottom.
        // Any change to the drawing must change it too.
        int hauteur = 12 + PanelBase.MeasureText(titre, Fonts.Gras, largeurTexte - 80, true).Height + 4
            + PanelBase.MeasureText(fenetre.Description, Fonts.Petite, largeurTexte, true).Height + 8
            + lignesLieu * (PanelBase.LineHeight(Fonts.Lien) + 4)
            + (avecActions ? PanelBase.LineHeight(Fonts.Lien) + 4 : 0) + 12;
        Rectangle carte = new Rectangle(x, y, largeur, hauteur);
        // The card takes a greener fill when any copy sits on this desk; only active cards can be
        // dragged, by the primary's key.
        bool ici = toutes.Any(exemplaire => exemplaire.Lieu == ShareScope.Ici) && actif;
        if (actif) AddDraggable(carte, fenetre.Cle);
        Remplir(carte, ici ? Color.FromArgb(44, 52, 46) : actif ? Color.FromArgb(48, 48, 53) : Color.FromArgb(40, 40, 42), 10);
        // A 4-pixel stripe on the left in the card's colour, or grey when inactive.
        FillRect(new Rectangle(carte.X, carte.Y + 10, 4, carte.Height - 20), actif ? teinte : Palette2.Gris);
        int ligneY = carte.Y + 12;
        string? module = fenetre.Module;
        // The state checkbox appears only on module-backed primaries, and it gets no click action
        // when the manifest is TropRecent.
        if (module != null && !fenetre.EnPlus)
        {
            string etat = actif ? StringResources.aZz() : fenetre.Perso?.TropRecent == true ? StringResources.bzK() : StringResources.Bys();
            int largeurEtat = TextRenderer.MeasureText(Translator.Translate(etat), Fonts.Petite).Width;
            Rectangle caseEtat = new Rectangle(carte.Right - 12 - 18, ligneY + 1, 16, 16);
            DessinerCase(caseEtat, actif, Palette2.Vert, fenetre.Perso?.TropRecent == true ? null : () => actions.Regler(module, !ModuleRegistry.IsModuleAllowed(module)));
            DrawText(etat, Fonts.Petite, actif ? Palette2.Vert : Palette2.TexteDiscret, caseEtat.X - largeurEtat - 8, ligneY + 1, largeurEtat + 4, true);
        }
        ligneY += DrawText(titre, Fonts.Gras, actif ? Palette2.Texte : Palette2.TexteDiscret, gauche, ligneY, largeurTexte - 80, true) + 4;
        ligneY += DrawText(fenetre.Description, Fonts.Petite, Palette2.TexteDiscret, gauche, ligneY, largeurTexte, true) + 8;
        int lieuY = ligneY;
        // An inactive card shows why, plus a link to allow its module unless the manifest is
        // TropRecent.
        if (!actif)
        {
            int droite = carte.Right - 12;
            string? coupe = fenetre.Module;
            if (coupe != null && fenetre.Perso?.TropRecent != true)
            {
                droite -= DrawLink(StringResources.bzk(), droite, lieuY, () => actions.Regler(coupe, true), Palette2.Vert) + 14;
            }
            DrawText(fenetre.Perso?.TropRecent == true ? StringResources.bzl() : StringResources.bzL(), Fonts.Petite, Palette2.TexteDiscret, gauche, lieuY, Math.Max(60, droite - gauche - 4), true);
            lieuY += PanelBase.LineHeight(Fonts.Lien) + 4;
        }
        else
        {
            // One line per copy, with its place text and colour set by ShareScope. A copy here
            // gets a menu link and a put-away link; elsewhere it gets a go link unless it is in
            // Range, and a put-here link only when the window does not allow several copies.
            foreach (FenetreModule exemplaire in toutes)
            {
                int droite = carte.Right - 12;
                (string texte, Color couleur) = exemplaire.Lieu switch
                {
                    ShareScope.Ici => (StringResources.bzM(), Palette2.Vert),
                    ShareScope.AutreBureau => (StringResources.bzm() + exemplaire.Ailleurs + StringResources.fV(), Palette2.Bleu),
                    ShareScope.Fenetre => (StringResources.bzN(), Palette2.Bleu),
                    _ => (StringResources.bzn(), Palette2.TexteDiscret),
                };
                if (exemplaire.Lieu == ShareScope.Ici)
                {
                    droite -= DrawLink(StringResources.bzO(), droite, lieuY, () => ShowWindowMenu(exemplaire), null) + 14;
                    droite -= DrawLink(exemplaire.EnPlus ? StringResources.bzo() : StringResources.bEM(), droite, lieuY, () => actions.Ranger(exemplaire.Cle), null) + 14;
                }
                else
                {
                    if (exemplaire.Lieu != ShareScope.Range)
                    {
                        droite -= DrawLink(StringResources.bzP(), droite, lieuY, () => actions.Aller(exemplaire.Cle), null) + 14;
                    }
                    if (!fenetre.Multiple)
                    {
                        droite -= DrawLink(exemplaire.Lieu == ShareScope.Range ? StringResources.aRK() : StringResources.bzp(), droite, lieuY, () => actions.MettreIci(exemplaire.Cle), Palette2.Vert) + 14;
                    }
                }
                DrawText(texte, Fonts.Petite, couleur, gauche, lieuY, Math.Max(60, droite - gauche - 4), true);
                lieuY += PanelBase.LineHeight(Fonts.Lien) + 4;
            }
        }
        // Custom modules get delete, share and edit links. A multi-copy active window gets a link
        // that adds another copy under its parent key.
        if (avecActions)
        {
            int droite = carte.Right - 12;
            ModuleManifest? perso = fenetre.Perso;
            if (perso != null)
            {
                droite -= DrawLink(StringResources.Pv(), droite, lieuY, () => actions.Supprimer(perso), Palette2.Rouge) + 14;
                droite -= DrawLink(StringResources.bzQ(), droite, lieuY, () => actions.Partager(perso), null) + 14;
                droite -= DrawLink(StringResources.bzq(), droite, lieuY, () => actions.Retoucher(perso), null) + 14;
            }
            if (fenetre.Multiple && actif)
            {
                DrawLink(StringResources.bzR(), droite, lieuY, () => actions.Ajouter(ParentKey(fenetre.Cle)), Palette2.Vert);
            }
        }
        return carte.Bottom;
    }

    /// <summary>
    /// A green-framed card whose whole surface calls actions.Creer; its height is measured from the
    /// same two texts it draws.
    /// </summary>
    private int DrawCreateCard(int x, int y, int largeur)
    {
        int largeurTexte = largeur - 24 - 6;
        int hauteur = 12 + PanelBase.MeasureText(StringResources.bzr(), Fonts.Gras, largeurTexte, true).Height + 4 + PanelBase.MeasureText(StringResources.bzS(), Fonts.Petite, largeurTexte, true).Height + 12;
        Rectangle carte = new Rectangle(x, y, largeur, hauteur);
        Remplir(carte, Color.FromArgb(38, 44, 38), 10);
        DrawRoundedBorder(carte, Color.FromArgb(160, Palette2.Vert), 1.5f, 10);
        int ligneY = carte.Y + 12;
        ligneY += DrawText(StringResources.bzr(), Fonts.Gras, Palette2.Vert, carte.X + 12 + 6, ligneY, largeurTexte, true) + 4;
        DrawText(StringResources.bzS(), Fonts.Petite, Palette2.TexteDiscret, carte.X + 12 + 6, ligneY, largeurTexte, true);
        ZoneClic(carte, actions.Creer);
        return carte.Bottom;
    }

    /// <summary>
    /// Menu for a copy on this desk: its own desk, take it out, and put away, labelled by whether
    /// it is an extra.
    /// </summary>
    private void ShowWindowMenu(FenetreModule fenetre)
    {
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add(StringResources.aRo(), null, (_, _) => actions.BureauAPart(fenetre.Cle));
        menu.Items.Add(StringResources.bzs(), null, (_, _) => actions.Sortir(fenetre.Cle));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(fenetre.EnPlus ? StringResources.bzo() : StringResources.bEM(), null, (_, _) => actions.Ranger(fenetre.Cle));
        ShowMenu(menu);
    }

    /// Un nouveau preset prend l'affichage courant ; il remplace celui du même nom.
    private void CreatePreset()
    {
        // The suggested name is the page name, except on the aqF page, where it is GetString138.
        string page = actions.Contexte().Page;
        string? nom = InputDialog.ShowInputDialog(FindForm()!, StringResources.bzT(), StringResources.bzt(), page == StringResources.aqF() ? StringResources.GetString138() : page, false, false);
        // Cancelling or confirming an empty name leaves the presets untouched.
        if (nom is null or { Length: 0 }) return;
        WorkspaceSettings preset = actions.EtatActuel();
        preset.Nom = nom.Trim();
        preset.Description = Describe(preset);
        // A preset with the same name, ignoring case, is replaced; the new one goes at the end.
        presets.RemoveAll(bidule => bidule.Nom.Equals(preset.Nom, StringComparison.OrdinalIgnoreCase));
        presets.Add(preset);
        SaveAndReload();
    }

    /// Ce que le preset montre d'un coup d'œil : ses modules.
    private static string Describe(WorkspaceSettings preset)
    {
        // The description lists the translated names of the active modules, with a prefix chosen
        // by the interface language.
        string Logiciels = string.Join(StringResources.dB(), preset.Actifs.Select(cle => Translator.Translate(ModuleRegistry.GetModuleName(cle))));
        if (!Translator.Anglais) return StringResources.bzU() + Logiciels + StringResources.GetString232();
        return StringResources.bzu() + Logiciels + StringResources.GetString232();
    }

    /// La description du preset est encore celle qu'on génère.
    private static bool IsAutoDescription(WorkspaceSettings preset) => preset.Description.StartsWith(StringResources.bzV(), StringComparison.Ordinal) || preset.Description.StartsWith(StringResources.bzv(), StringComparison.Ordinal);

    /// <summary>
    /// Offers create, the default layout, a submenu of actions for each preset, and restoring the
    /// default presets.
    /// </summary>
    private void ShowManageMenu()
    {
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add(StringResources.bzW(), null, (_, _) => CreatePreset());
        menu.Items.Add(StringResources.bzw(), null, (_, _) => actions.ParDefaut());
        menu.Items.Add(new ToolStripSeparator());
        foreach (WorkspaceSettings preset in presets)
        {
            ToolStripMenuItem element1 = new ToolStripMenuItem(preset.Nom) { Tag = DarkMenuRenderer.TelQuel };
            element1.DropDownItems.AddRange(BuildPresetItems(preset));
            menu.Items.Add(element1);
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(StringResources.bzX(), null, (_, _) => RestoreDefaultPresets());
        ShowMenu(menu);
    }

    /// <summary>
    /// After confirmation, drops presets whose names exactly match a default, case-sensitively, and
    /// inserts all defaults at the front. For example, defaults A and B with presets A and Mine
    /// give A, B, Mine.
    /// </summary>
    private void RestoreDefaultPresets()
    {
        if (MessageDialog.Ask(FindForm()!, StringResources.bzy(), StringResources.bzZ(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        List<WorkspaceSettings> deBase = DeskPresets.DefaultPresets();
        presets.RemoveAll(preset => deBase.Any(defaut => defaut.Nom == preset.Nom));
        presets.InsertRange(0, deBase);
        SaveAndReload();
    }

    /// Menu propre à un preset, repris du clic droit d'une tuile quand on n'agit que sur lui.
    private ContextMenuStrip BuildPresetMenu(WorkspaceSettings preset)
    {
        // A disabled title item naming the preset, a separator, then the shared actions.
        ContextMenuStrip menu = new ContextMenuStrip();
        ToolStripItemCollection elements = menu.Items;
        ToolStripMenuItem titre = new ToolStripMenuItem(preset.Nom) { Enabled = false, Tag = DarkMenuRenderer.TelQuel };
        elements.Add(titre);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.AddRange(BuildPresetItems(preset));
        return menu;
    }

    /// <summary>
    /// Builds new items on each call, since a WinForms ToolStripItem belongs to only one collection
    /// at a time and is used both here and in the manage menu.
    /// </summary>
    private ToolStripItem[] BuildPresetItems(WorkspaceSettings preset) =>
        [
            new ToolStripMenuItem(StringResources.aHV(), null, (_, _) => actions.Appliquer(preset)),
            new ToolStripMenuItem(StringResources.bzx(), null, (_, _) => UpdatePreset(preset)),
            new ToolStripMenuItem(StringResources.aRd(), null, (_, _) => RenamePreset(preset)),
            new ToolStripMenuItem(StringResources.bzY(), null, (_, _) => EditDescription(preset)),
            new ToolStripSeparator(),
            new ToolStripMenuItem(StringResources.Pv(), null, (_, _) => DeletePreset(preset)),
        ];

    /// <summary>
    /// Copies the current layout onto this preset object, then clears Disposition and Bureau, so
    /// the preset is no longer tied to a desk and is matched by its module set.
    /// </summary>
    private void UpdatePreset(WorkspaceSettings preset)
    {
        WorkspaceSettings courant = actions.EtatActuel();
        preset.Actifs = courant.Actifs;
        preset.Connus = courant.Connus;
        preset.Disposition = null;
        preset.Bureaux = courant.Bureaux;
        preset.BureauActif = courant.BureauActif;
        preset.Fenetres = courant.Fenetres;
        preset.PourProjets = courant.PourProjets;
        // Read before Bureau is cleared: a preset that had a desk, or one whose description is
        // still generated, gets a fresh description, while a hand-written one stays.
        bool avaitBureau = preset.Bureau != null;
        preset.Bureau = null;
        if (avaitBureau || IsAutoDescription(preset)) preset.Description = Describe(preset);
        SaveAndReload();
    }

    private void RenamePreset(WorkspaceSettings preset)
    {
        // Cancelling or an empty name leaves the preset unchanged; otherwise the trimmed name is
        // saved.
        string? nom = InputDialog.ShowInputDialog(FindForm()!, StringResources.GetText11761(), StringResources.GetText11762(), preset.Nom, false, false);
        if (nom is null or { Length: 0 }) return;
        preset.Nom = nom.Trim();
        SaveAndReload();
    }

    private void EditDescription(WorkspaceSettings preset)
    {
        // Only cancelling aborts; an empty answer is saved and clears the description.
        string? description = InputDialog.ShowInputDialog(FindForm()!, StringResources.GetText11763(), StringResources.GetText11764(), preset.Description, false, true);
        if (description is null) return;
        preset.Description = description.Trim();
        SaveAndReload();
    }

    private void DeletePreset(WorkspaceSettings preset)
    {
        // Asks for confirmation with the preset's name in the message, then removes that exact
        // object.
        if (MessageDialog.Ask(FindForm()!, StringResources.GetText11765() + preset.Nom + StringResources.aTy(), StringResources.bzZ(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        presets.Remove(preset);
        SaveAndReload();
    }

    /// <summary>
    /// Reloading after saving makes the list reflect what was stored, and it replaces the list
    /// object, so preset references from the previous layout are not reused.
    /// </summary>
    private void SaveAndReload()
    {
        DeskPresets.SavePresets(presets);
        Reload();
    }

    /// <summary>
    /// Also callable by the host when presets change outside the panel; it relays out as well as
    /// repainting.
    /// </summary>
    public void Reload()
    {
        presets = DeskPresets.LoadPresets();
        RecomputeLayout();
        RefreshContent();
    }

    /// <summary>Repose le panneau : les fenêtres, les bureaux ou les modules de l'hôte ont changé.</summary>
    public void RefreshWindows() => RefreshContent();

    /// <inheritdoc cref="RefreshWindows"/>
    public void Rafraichir() => RefreshContent();

    /// <inheritdoc cref="RefreshWindows"/>
    public void RefreshPanel() => RefreshContent();

    /// <summary>
    /// The menu disposes itself once closed; BeginInvoke defers this until the Closed handlers have
    /// returned. It opens at the mouse position.
    /// </summary>
    private void ShowMenu(ContextMenuStrip ai)
    {
        ai.Closed += (_, _) => BeginInvoke(ai.Dispose);
        Placement.ShowDropDownAt(ai, Cursor.Position);
    }
}
