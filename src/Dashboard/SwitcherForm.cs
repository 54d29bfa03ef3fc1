using AiSelection;
using Domain;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace App.Planning;

/// <summary>
/// The quick switcher under the search button: the projects whose name holds the typed text
/// (a running one is marked), then the task passages that match it, then "new project" and
/// "new category". Enter or a click picks the selected line; Escape or leaving closes it.
/// </summary>
internal sealed class SwitcherForm : Form
{
    private const int PassagesAuPlus = 20;
    private readonly TextBox saisie = new() { Dock = DockStyle.Top, BorderStyle = BorderStyle.FixedSingle };
    private readonly ListBox liste = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false };
    private readonly Func<IReadOnlyList<Project>> projets;
    private readonly Func<Project, bool> occupe;
    private readonly Project? courant;
    private readonly bool ouvertsSeuls;
    private readonly bool passagesSeuls;

    public event Action<Project>? ProjetChoisi;
    public event Action<PassageTrouve, string>? PassageChoisi;
    public event Action? NouveauProjet;
    public event Action? NouvelleCategorie;

    private sealed record Action2(string Texte, Action Faire)
    {
        public override string ToString() => Texte;
    }

    private sealed record LigneProjet(Project Projet, bool Occupe)
    {
        public override string ToString() => (Occupe ? "● " : "   ") + Projet.Nom;
    }

    private SwitcherForm(Func<IReadOnlyList<Project>> projets, Func<Project, bool> occupe, Project? courant, bool ouvertsSeuls, bool passagesSeuls)
    {
        this.projets = projets;
        this.occupe = occupe;
        this.courant = courant;
        this.ouvertsSeuls = ouvertsSeuls;
        this.passagesSeuls = passagesSeuls;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        // KeyPreview lets the form see keys typed in the text box, so the arrows move the list
        // selection while the caret stays in the box.
        KeyPreview = true;
        BackColor = Palette2.FondBloc;
        ForeColor = Palette2.Texte;
        Font = new Font(StringResources.GetString162(), 10f);
        Size = new Size(ZoomState.ScaleValue(360), ZoomState.ScaleValue(380));
        Padding = new Padding(1);
        saisie.BackColor = liste.BackColor = Palette2.Fond;
        saisie.ForeColor = liste.ForeColor = Palette2.Texte;
        Controls.Add(liste);
        Controls.Add(saisie);
        saisie.TextChanged += (_, _) => Remplir();
        // IndexFromPoint gives -1 below the last item, so a click on empty space picks nothing.
        liste.MouseClick += (_, e) => { if (liste.IndexFromPoint(e.Location) >= 0) Choisir(); };
        KeyDown += OnKeyDown;
        Deactivate += (_, _) => Close();
    }

    /// <summary>Opens the switcher under <paramref name="ancre"/>, prefilled with <paramref name="texte"/>.</summary>
    public static SwitcherForm ShowPopup(Control ancre, Func<IReadOnlyList<Project>> projets, Func<Project, bool> occupe, Project? courant, bool ouvertsSeuls, string? texte, bool passagesSeuls)
    {
        SwitcherForm popup = new(projets, occupe, courant, ouvertsSeuls, passagesSeuls);
        Rectangle zone = ancre.RectangleToScreen(ancre.ClientRectangle);
        Rectangle ecran = Screen.FromControl(ancre).WorkingArea;
        // Right edges line up with the anchor, clamped to the working area, 2 px below it. For
        // example, with an anchor right edge of 500 and a 360 px width, left is 140. With an
        // anchor right edge of 200, left would be -160 and is clamped to the screen's left edge.
        popup.Location = new Point(Math.Max(ecran.Left, Math.Min(zone.Right - popup.Width, ecran.Right - popup.Width)), Math.Min(zone.Bottom + 2, ecran.Bottom - popup.Height));
        popup.saisie.Text = texte ?? StringResources.GetString138();
        popup.Remplir();
        popup.Show(ancre.FindForm());
        popup.saisie.Focus();
        popup.saisie.SelectionStart = popup.saisie.TextLength;
        return popup;
    }

    private void Remplir()
    {
        string cherche = saisie.Text.Trim();
        liste.BeginUpdate();
        liste.Items.Clear();
        if (!passagesSeuls)
        {
            // The current project comes first, then the others in list order.
            IEnumerable<Project> candidats = projets()
                .Where(p => !ouvertsSeuls || !p.OngletFerme || p == courant)
                .Where(p => cherche.Length == 0 || p.Nom.Contains(cherche, StringComparison.CurrentCultureIgnoreCase))
                .OrderBy(p => p == courant ? 0 : 1);
            foreach (Project projet in candidats)
                liste.Items.Add(new LigneProjet(projet, occupe(projet)));
        }
        // Passages are searched only for non-empty text, at most PassagesAuPlus of them. Their
        // scope drops closed tabs with no exception for the current project.
        if (cherche.Length > 0)
        {
            IEnumerable<Project> portee = ouvertsSeuls ? projets().Where(p => !p.OngletFerme) : projets();
            foreach (PassageTrouve passage in PassageFinder.FindPassages(portee, cherche, PassagesAuPlus))
                liste.Items.Add(passage);
        }
        liste.Items.Add(new Action2(Translator.Translate(StringResources.asU()), () => NouveauProjet?.Invoke()));
        liste.Items.Add(new Action2(Translator.Translate(StringResources.aTq()), () => NouvelleCategorie?.Invoke()));
        // The two action lines are always added, so the list is never empty here and the first
        // line is selected.
        liste.SelectedIndex = liste.Items.Count > 0 ? 0 : -1;
        liste.EndUpdate();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Escape:
                // SuppressKeyPress keeps Enter and Escape from reaching the text box as key
                // presses.
                e.Handled = e.SuppressKeyPress = true;
                Close();
                break;
            case Keys.Enter:
                e.Handled = e.SuppressKeyPress = true;
                Choisir();
                break;
            // At either end of the list the key is left unhandled and goes to the text box.
            case Keys.Down when liste.SelectedIndex < liste.Items.Count - 1:
                e.Handled = true;
                liste.SelectedIndex++;
                break;
            case Keys.Up when liste.SelectedIndex > 0:
                e.Handled = true;
                liste.SelectedIndex--;
                break;
        }
    }

    private void Choisir()
    {
        object? choix = liste.SelectedItem;
        // Both values are read before Close, because closing a form opened with Show disposes it
        // and its controls.
        string cherche = saisie.Text.Trim();
        // The popup closes first, so the handler runs with the main window active again.
        Close();
        switch (choix)
        {
            case LigneProjet ligne: ProjetChoisi?.Invoke(ligne.Projet); break;
            case PassageTrouve passage: PassageChoisi?.Invoke(passage, cherche); break;
            case Action2 action: action.Faire(); break;
        }
    }
}
