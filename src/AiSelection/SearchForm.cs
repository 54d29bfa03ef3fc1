/*
 * A search window with two modes, one for text passages and one for a project list, built on one
 * owner-drawn list box. Each edit of the text box restarts a 180 ms timer, and its tick calls
 * Executer, which clears the list and refills it. In passage mode the list holds PassageTrouve
 * rows, searched either under the chosen project or across all projects whose tab is open. In
 * project mode it holds group-name strings, each followed by its Project items. The caller must
 * call OpenFor to set the mode, the project and any starting text; a click or Enter then raises
 * PassageChoisi or ProjetChoisi.
 */
using System.Diagnostics;
using Animation;
using App.Planning;
using Domain;
using IdeaBoard2;
using Patterns;
using Resources;

namespace AiSelection;

internal sealed class SearchForm : Form
{
    private readonly TextBox saisie = new()
    {
        Font = new Font(StringResources.GetString162(), 11f),
        BackColor = Palette2.FondBloc,
        ForeColor = Palette2.Texte,
        BorderStyle = BorderStyle.FixedSingle
    };

    /// <summary>
    /// Scope button for the project passed to OpenFor. It is hidden when there is no project and,
    /// through EtatModes, in project mode.
    /// </summary>
    private readonly Button ceProjet;
    private readonly Button tous;
    private readonly Button ongletMots;
    private readonly Button ongletProjets;
    private readonly ListBox resultats = new()
    {
        DrawMode = DrawMode.OwnerDrawFixed,
        BorderStyle = BorderStyle.None,
        BackColor = Palette2.Fond,
        ForeColor = Palette2.Texte,
        IntegralHeight = false
    };

    private readonly Label etat = new()
    {
        AutoSize = true,
        ForeColor = Palette2.TexteDiscret,
        Margin = new Padding(2, 6, 0, 4)
    };

    private readonly FlowLayoutPanel portees;
    /// <summary>
    /// Debounce timer. Typing restarts it, so a search runs only after 180 ms with no further edit.
    /// </summary>
    private readonly System.Windows.Forms.Timer attente = new() { Interval = 180 };
    /// <summary>
    /// False means passage search, true means the grouped project list. Executer and Dessiner both
    /// branch on it.
    /// </summary>
    private bool modeProjets;
    private readonly Func<IReadOnlyList<Project>> projets;
    /// <summary>
    /// Project given to the last OpenFor call. When it is null, the search is forced to cover every
    /// project.
    /// </summary>
    private Project? projet;
    /// <summary>
    /// Scope flag, true meaning all projects. It is not reset between OpenFor calls, so the last
    /// scope choice carries over while a project is given.
    /// </summary>
    private bool partout;

    /// <summary>
    /// The projets delegate is called again on each search, so results always reflect the current
    /// project list rather than a copy taken here.
    /// </summary>
    public SearchForm(Func<IReadOnlyList<Project>> projets)
    {
        this.projets = projets;
        Text = Translator.Translate(StringResources.Bvk());
        Icon = Palette2.Icone;
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        Font = new Font(StringResources.GetString162(), 10f);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(760, 560);
        MinimumSize = new Size(520, 360);
        // Lets the form's KeyDown handler (Echap) see Escape even when the text box or the list
        // has focus.
        KeyPreview = true;
        saisie.PlaceholderText = Translator.Translate(StringResources.BvL());
        saisie.Dock = DockStyle.Top;
        ceProjet = CreateScopeButton(StringResources.Bvl());
        tous = CreateScopeButton(StringResources.aIi());
        ceProjet.Click += (_, _) => ChoisirPortee(false);
        tous.Click += (_, _) => ChoisirPortee(true);
        portees = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = false,
            Margin = Padding.Empty
        };
        portees.Controls.AddRange([ceProjet, tous, etat]);
        ongletMots = BoutonOnglet(StringResources.BvM(), false);
        ongletProjets = BoutonOnglet(StringResources.Bvm(), true);
        var onglets = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = false,
            Margin = Padding.Empty
        };
        onglets.Controls.AddRange([ongletMots, ongletProjets]);
        resultats.Dock = DockStyle.Fill;
        // Passage rows need two text lines. EtatModes switches this between 52 and 34 when the
        // mode changes.
        resultats.ItemHeight = ZoomState.ScaleValue(52);
        resultats.DrawItem += Dessiner;
        resultats.MouseClick += Clic;
        resultats.KeyDown += TouchesLista;
        var entete = new Panel { Dock = DockStyle.Top, Height = ZoomState.ScaleValue(128), Padding = new Padding(14, 12, 14, 0) };
        // Top-docked controls are laid out from the last one added, so the tabs end up at the very
        // top, then the text box, then the scope row.
        entete.Controls.Add(portees);
        entete.Controls.Add(saisie);
        entete.Controls.Add(onglets);
        var corps = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 8, 14, 14) };
        corps.Controls.Add(resultats);
        // The Fill panel is added before the Top header, so the header is docked first and the
        // body takes only the space left over.
        Controls.Add(corps);
        Controls.Add(entete);
        // Stop then Start restarts the interval, so fast typing produces a single search.
        saisie.TextChanged += (_, _) => { attente.Stop(); attente.Start(); };
        // Stopping in the tick makes the timer fire once per pause instead of repeating.
        attente.Tick += (_, _) => { attente.Stop(); Executer(); };
        saisie.KeyDown += Fleches;
        KeyDown += Echap;
    }

    public void OpenFor(Project? projet, string? valeur = null, bool modeProjets = false)
    {
        this.modeProjets = modeProjets;
        EtatModes();
        this.projet = projet;
        // When a project is given, the earlier scope choice is kept; when there is none, the scope
        // becomes all projects.
        partout = projet is null || partout;
        ceProjet.Visible = projet is not null;
        if (projet is not null)
            ceProjet.Text = Translator.Translate(StringResources.ahc()) + TextFormatter.Truncate(projet.Nom, 30);
        // This runs a search at once. Setting saisie.Text afterwards changes the text, which
        // starts the timer, so a second search follows 180 ms later.
        ChoisirPortee(partout);
        if (valeur is not null)
            saisie.Text = valeur;
        saisie.Focus();
        saisie.SelectAll();
    }

    public event Action<SuiviClaude.PassageTrouve, string>? PassageChoisi;
    public event Action<Project>? ProjetChoisi;

    /// <summary>
    /// Clicking the tab that is already active does nothing. Otherwise the text box is cleared and
    /// results are shown at once, without waiting for the timer.
    /// </summary>
    private void ChoisirMode(bool projetsVoulus)
    {
        if (modeProjets == projetsVoulus) return;
        modeProjets = projetsVoulus;
        EtatModes();
        saisie.Clear();
        saisie.Focus();
        Executer();
    }

    /// <summary>
    /// Tab styling, scope buttons, placeholder, window title and row height all follow modeProjets,
    /// so this must run after every change of that field.
    /// </summary>
    private void EtatModes()
    {
        foreach (var (b, actif) in new[] { (ongletMots, !modeProjets), (ongletProjets, modeProjets) })
        {
            b.FlatAppearance.BorderColor = actif ? Palette2.Vert : Palette2.Gris;
            b.ForeColor = actif ? Palette2.Texte : Palette2.TexteDiscret;
            b.BackColor = actif
                ? Color.FromArgb(30, 52, 34)
                : Palette2.FondBloc;
        }

        ceProjet.Visible = !modeProjets && projet is not null;
        tous.Visible = !modeProjets;
        saisie.PlaceholderText = Translator.Translate(modeProjets ? StringResources.BvN() : StringResources.BvL());
        Text = Translator.Translate(modeProjets ? StringResources.Bvn() : StringResources.Bvk());
        resultats.ItemHeight = ZoomState.ScaleValue(modeProjets ? 34 : 52);
    }

    /// <summary>Projets filtrés par nom d'onglet ou de groupe, listés par groupe.
    /// Les onglets fermés restent listés, signalés.</summary>
    private void ListerProjets(string saisi)
    {
        // Both the search text and each name go through the same NormalizeFilter, so matching
        // ignores whatever that function normalizes as well as case.
        var cherche = PanelBase.NormalizeFilter(saisi);
        // Group names in the order ModListStore gives. This order decides where each group appears
        // in the list.
        var ordre = ModListStore.LoadOrCreateMods(projets()).Select(m => m.Nom).ToList();
        // A search equal to the GetString138 resource matches every project. Otherwise a project
        // matches when its name or group name contains the search.
        var trouves = projets().Where(p => cherche == StringResources.GetString138()
            || PanelBase.NormalizeFilter(p.Nom).Contains(cherche, StringComparison.OrdinalIgnoreCase)
            || PanelBase.NormalizeFilter(p.NomGroupe).Contains(cherche, StringComparison.OrdinalIgnoreCase)).ToList();
        // Groups absent from the order get int.MaxValue and sort last. OrderBy is stable, so those
        // groups keep the order in which they were first met.
        foreach (var g in trouves.GroupBy(p => p.NomGroupe, StringComparer.OrdinalIgnoreCase)
                     .OrderBy(g => { var i = ordre.FindIndex(n => ModListStore.NamesEqual(n, g.Key)); return i < 0 ? int.MaxValue : i; }))
        {
            // The group name is added as a plain string; Dessiner, Clic and Fleches rely on its
            // type to treat it as a header, not a choice.
            resultats.Items.Add(g.Key);
            // OngletFerme false sorts before true, so open tabs come before closed ones, then by
            // name.
            foreach (var p in g.OrderBy(p => p.OngletFerme).ThenBy(p => p.Nom, StringComparer.CurrentCultureIgnoreCase))
                resultats.Items.Add(p);
        }

        etat.Text = trouves.Count == 0
            ? Translator.Translate(StringResources.Bvo())
            : Translator.Translate($"{trouves.Count}{StringResources.BvO()}");
    }

    private void ChoisirPortee(bool ceux)
    {
        partout = ceux || projet is null;
        foreach (var (b, actif) in new[] { (ceProjet, !partout), (tous, partout) })
        {
            b.FlatAppearance.BorderColor = actif ? Palette2.Vert : Palette2.Gris;
            b.ForeColor = actif ? Palette2.Texte : Palette2.TexteDiscret;
        }

        Executer();
    }

    /// <summary>
    /// BeginUpdate is matched by EndUpdate on each of the three exits, which keeps the list from
    /// redrawing for every added item.
    /// </summary>
    private void Executer()
    {
        var cherche = saisie.Text.Trim();
        resultats.BeginUpdate();
        resultats.Items.Clear();
        if (modeProjets)
        {
            ListerProjets(cherche);
            resultats.EndUpdate();
            return;
        }

        // In passage mode, text shorter than two characters after Trim shows a hint and leaves the
        // list empty.
        if (cherche.Length < 2)
        {
            etat.Text = Translator.Translate(StringResources.Bgb());
            resultats.EndUpdate();
            return;
        }

        // The descendant scope applies only when a project is set. Otherwise all projects are
        // searched, skipping those whose tab is closed.
        IEnumerable<Project> portee = !partout && projet is not null
            ? new DescendantSource<Project>(projet)
            : projets().Where(p => !p.OngletFerme);
        // PassageFinder receives the cap. A count at or above 300 shows the limit message rather
        // than the number found.
        const int max = 300;
        var chrono = Stopwatch.StartNew();
        var trouves = PassageFinder.FindPassages(portee, cherche, max);
        foreach (var t in trouves)
            resultats.Items.Add(t);
        etat.Text = trouves.Count == 0
            ? Translator.Translate(StringResources.BgB())
            : Translator.Translate(trouves.Count >= max ? StringResources.Bvp() : $"{trouves.Count}{StringResources.BvP()}")
              + $"{StringResources.GetString314()}{chrono.ElapsedMilliseconds}{StringResources.BAn()}";
        resultats.EndUpdate();
    }

    private void ChoisirPassage(SuiviClaude.PassageTrouve bonne)
        => PassageChoisi?.Invoke(bonne, saisie.Text.Trim());

    /// <summary>
    /// There are three row kinds: a string is a group header, a Project is a project row, and a
    /// PassageTrouve is a passage row. Anything else is left blank.
    /// </summary>
    private void Dessiner(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0) return;
        if (resultats.Items[e.Index] is string groupe)
        {
            using (var fond = new SolidBrush(Palette2.Fond))
                e.Graphics.FillRectangle(fond, e.Bounds);
            TextCapture.DrawText(e.Graphics, groupe, Fonts.PetiteGras, new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 12, e.Bounds.Height), Palette2.TexteDiscret,
                TextFormatFlags.Bottom | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            return;
        }

        if (resultats.Items[e.Index] is Project onglet)
        {
            using (var fond = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(40, 52, 72) : Palette2.Fond))
                e.Graphics.FillRectangle(fond, e.Bounds);
            TextCapture.DrawText(e.Graphics, StringResources.BGX() + onglet.Nom + (onglet.OngletFerme ? StringResources.iy() + Translator.Translate(StringResources.BGz()) : StringResources.GetString138()),
                Fonts.Normale, new Rectangle(e.Bounds.X + 20, e.Bounds.Y, e.Bounds.Width - 28, e.Bounds.Height),
                onglet.OngletFerme ? Palette2.TexteDiscret : Palette2.Texte,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            return;
        }

        if (resultats.Items[e.Index] is not SuiviClaude.PassageTrouve t) return;

        var g = e.Graphics;
        // Unselected passage rows alternate background between even and odd indexes to make
        // separate results easier to tell apart.
        using (var fond = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(40, 52, 72)
            : e.Index % 2 == 0 ? Palette2.Fond : Color.FromArgb(34, 34, 38)))
            g.FillRectangle(fond, e.Bounds);
        var x = e.Bounds.X + 8;
        var ligne = new Rectangle(x, e.Bounds.Y + 5, e.Bounds.Width - 16, Fonts.Gras.Height + 2);
        var autorite = t.Projet.Nom + StringResources.GetString314() + t.Tache.Titre;
        var qui = $"{Translator.Translate(t.Ou)}{StringResources.GetString314()}{t.Le.ToLocalTime().ToString(StringResources.JW())}";
        const TextFormatFlags UneLigne = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        // The source and time text on the right is measured first, so the project and task title
        // on the left is clipped to the space that remains.
        var qLarg = TextRenderer.MeasureText(qui, Fonts.Petite).Width + 4;
        TextCapture.DrawText(g, autorite, Fonts.Gras, new Rectangle(ligne.X, ligne.Y, ligne.Width - qLarg - 8, ligne.Height), Palette2.Texte, UneLigne);
        TextCapture.DrawText(g, qui, Fonts.Petite, new Rectangle(ligne.Right - qLarg, ligne.Y + 2, qLarg, ligne.Height), Palette2.TexteDiscret, UneLigne);
        var y = ligne.Bottom + 3;
        // The excerpt is split into text before the match, the match and text after, with each
        // bound clamped. For example, with an excerpt length of 10, Debut 12 and Longueur 3, the
        // before part is all 10 characters and the match and after parts are empty.
        var debut = t.Extrait[..Math.Min(t.Debut, t.Extrait.Length)];
        var mot = t.Extrait.Substring(Math.Min(t.Debut, t.Extrait.Length), Math.Min(t.Longueur, Math.Max(0, t.Extrait.Length - t.Debut)));
        var fin = t.Extrait[Math.Min(t.Extrait.Length, t.Debut + t.Longueur)..];
        var police = Fonts.Petite;
        const TextFormatFlags suite = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        int larg(string s) => TextRenderer.MeasureText(g, s, police, new Size(10000, 100), suite).Width;
        var debutLarg = larg(debut);
        var largMax = e.Bounds.Width - 16;
        // While the before part is wider than 45% of the row and longer than 4 characters, up to 8
        // leading characters are dropped and the Gb resource is put in front. For example, 40
        // characters become the Gb text plus the last 32.
        while (debutLarg > largMax * 0.45 && debut.Length > 4)
        {
            debut = StringResources.Gb() + debut[Math.Min(debut.Length - 1, 8)..];
            debutLarg = larg(debut);
        }

        var motLarg = larg(mot);
        TextCapture.DrawText(g, debut, police, new Point(x, y), Color.FromArgb(190, 190, 196), suite);
        // A semi-transparent box, alpha 150, is drawn behind the match before its text, so the
        // match appears highlighted.
        using (var surl = new SolidBrush(Color.FromArgb(150, 255, 176, 32)))
            g.FillRectangle(surl, x + debutLarg, y, motLarg, police.Height);
        TextCapture.DrawText(g, mot, police, new Point(x + debutLarg, y), Color.White, suite);
        // The after part gets only the width left past the match, never a negative one, and is cut
        // with an ellipsis.
        TextCapture.DrawText(g, fin, police, new Rectangle(x + debutLarg + motLarg, y, Math.Max(0, largMax - debutLarg - motLarg), police.Height + 2),
            Color.FromArgb(190, 190, 196), suite);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is not in a components container, so the form has to dispose it here.
        if (disposing) attente.Dispose();
        base.Dispose(disposing);
    }

    internal static Button CreateScopeButton(string texte)
    {
        // The button is created with an empty handler; callers attach their own Click, as the
        // constructor does with ChoisirPortee.
        var bouton = Palette2.CreateBarButton(texte, 0, (_, _) => { });
        bouton.AutoSize = true;
        bouton.MinimumSize = new Size(0, 32);
        bouton.Margin = new Padding(0, 8, 8, 0);
        return bouton;
    }

    /// <summary>
    /// The projet argument chooses which mode this tab switches to when clicked.
    /// </summary>
    private Button BoutonOnglet(string texte, bool projet)
    {
        var bouton = Palette2.CreateBarButton(texte, 0, (_, _) => ChoisirMode(projet));
        bouton.AutoSize = true;
        bouton.MinimumSize = new Size(0, 32);
        bouton.Margin = new Padding(0, 0, 8, 10);
        return bouton;
    }

    private void Clic(object? sender, MouseEventArgs e)
    {
        // IndexFromPoint gives a negative index for clicks below the last row. Clicks on group
        // headers match neither type and are ignored.
        var i = resultats.IndexFromPoint(e.Location);
        if (i < 0) return;
        if (resultats.Items[i] is SuiviClaude.PassageTrouve t) ChoisirPassage(t);
        else if (resultats.Items[i] is Project p) ProjetChoisi?.Invoke(p);
    }

    private void TouchesLista(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter) return;
        if (resultats.SelectedItem is SuiviClaude.PassageTrouve t) ChoisirPassage(t);
        else if (resultats.SelectedItem is Project p) ProjetChoisi?.Invoke(p);
    }

    /// <summary>
    /// Down moves focus into the list on its first row, which in project mode is a group header.
    /// Enter in the text box picks the first passage if one leads the list; otherwise it picks the
    /// first Project, skipping headers.
    /// </summary>
    private void Fleches(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Down && resultats.Items.Count > 0)
        {
            resultats.Focus();
            resultats.SelectedIndex = 0;
            e.Handled = true;
            return;
        }

        if (e.KeyCode == Keys.Enter && resultats.Items.Count > 0)
        {
            if (resultats.Items[0] is SuiviClaude.PassageTrouve t)
            {
                ChoisirPassage(t);
                // SuppressKeyPress stops the Enter key from also reaching the text box as a key
                // press.
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
        }

        if (e.KeyCode == Keys.Enter)
        {
            var premier = resultats.Items.OfType<Project>().FirstOrDefault();
            if (premier is not null)
            {
                ProjetChoisi?.Invoke(premier);
                e.Handled = e.SuppressKeyPress = true;
            }
        }
    }

    /// <summary>
    /// This only works because KeyPreview is set in the constructor; without it, Escape would go to
    /// the focused child control.
    /// </summary>
    private void Echap(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
            Close();
    }
}
