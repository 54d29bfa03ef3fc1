using System.Drawing;
using System.Windows.Forms;
using App.Planning;
using ClaudeRunner;
using IdeaBoard2;
using Resources;

namespace Dashboard;

/// <summary>A 0–100 slider of the settings window.</summary>
internal sealed class SliderControl : TrackBar
{
    public SliderControl()
    {
        Minimum = 0;
        Maximum = 100;
        TickStyle = TickStyle.None;
        SmallChange = 1;
        LargeChange = 10;
        BackColor = Palette2.FondBloc;
    }
}

/// <summary>A text box that reports Enter as <see cref="Valide"/> and Escape as <see cref="Abandon"/>.</summary>
internal sealed class CommitTextBox : TextBox
{
    public event Action? Valide;
    public event Action? Abandon;

    public CommitTextBox()
    {
        Width = 220;
        BackColor = Palette2.FondBloc;
        ForeColor = Palette2.Texte;
        BorderStyle = BorderStyle.FixedSingle;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Valide?.Invoke(); return; }
        if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Abandon?.Invoke(); return; }
        base.OnKeyDown(e);
    }
}

/// <summary>A small text link of the settings window: a label in the accent colour that underlines on hover.</summary>
internal sealed class HyperlinkLabel : Label
{
    public HyperlinkLabel(string texte)
    {
        Text = texte;
        AutoSize = true;
        Cursor = Cursors.Hand;
        ForeColor = Color.FromArgb(95, 208, 104);
        Font = new Font(StringResources.GetString162(), 9f);
        Margin = new Padding(0, 9, 10, 0);
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Font = new Font(Font, FontStyle.Underline); }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Font = new Font(Font, FontStyle.Regular); }
}

/// <summary>
/// The list of the dictation dictionary: one line per pair (heard → meant). A click picks a
/// pair for editing (<see cref="Choisir"/>), Delete removes the selected one
/// (<see cref="Supprimer"/>); <see cref="Choisie"/> marks the pair being edited.
/// </summary>
internal sealed class HistoryList : ListBox
{
    private List<(string, string)> entrees = [];

    public event Action<(string, string)>? Choisir;
    public event Action<(string, string)>? Supprimer;

    public HistoryList()
    {
        BackColor = Palette2.FondBloc;
        ForeColor = Palette2.Texte;
        BorderStyle = BorderStyle.None;
        IntegralHeight = false;
        Height = 160;
    }

    public string? Choisie
    {
        get => SelectedIndex >= 0 && SelectedIndex < entrees.Count ? entrees[SelectedIndex].Item1 : null;
        set => SelectedIndex = value is null ? -1 : entrees.FindIndex(e => e.Item1 == value);
    }

    public void SetEntries(List<(string, string)> nouvelles, string? choisie)
    {
        entrees = nouvelles;
        BeginUpdate();
        Items.Clear();
        foreach (var (entendu, voulu) in entrees) Items.Add(entendu + "  →  " + voulu);
        EndUpdate();
        Choisie = choisie;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        int rang = IndexFromPoint(e.Location);
        if (rang >= 0 && rang < entrees.Count) Choisir?.Invoke(entrees[rang]);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Delete && SelectedIndex >= 0 && SelectedIndex < entrees.Count) Supprimer?.Invoke(entrees[SelectedIndex]);
    }
}

/// <summary>
/// The folding header of an effects group: its icon and name, a box that ticks or unticks all
/// the group's effects, and an arrow that shows or hides the group's rows.
/// </summary>
internal sealed class CollapsibleGroup : Panel
{
    private readonly CheckBox tous = new() { AutoSize = true, Margin = Padding.Empty };
    private readonly Label fleche = new() { AutoSize = true, Cursor = Cursors.Hand };
    private List<CheckBox> cases = [];
    private List<Control> lignes = [];
    private bool ouvert;
    private bool miseAJour;

    public CollapsibleGroup(EffectCatalog.Groupe groupe)
    {
        Height = 30;
        BackColor = Color.Transparent;
        var titre = new Label { AutoSize = true, Text = groupe.Icone + "  " + Translator.Translate(groupe.Nom), ForeColor = groupe.Teinte, Font = new Font(StringResources.GetString164(), 10.5f), Cursor = Cursors.Hand, Location = new Point(0, 5) };
        var resume = new Label { AutoSize = true, Text = Translator.Translate(groupe.Resume), ForeColor = Palette2.TexteDiscret, Location = new Point(0, 5) };
        fleche.Location = new Point(0, 5);
        fleche.ForeColor = Palette2.TexteDiscret;
        tous.Location = new Point(0, 6);
        var rangee = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Color.Transparent };
        rangee.Controls.AddRange([fleche, tous, titre, resume]);
        Controls.Add(rangee);
        fleche.Click += (_, _) => Ouvert = !Ouvert;
        titre.Click += (_, _) => Ouvert = !Ouvert;
        tous.CheckedChanged += (_, _) =>
        {
            if (miseAJour) return;
            foreach (var c in cases) c.Checked = tous.Checked;
        };
        Ouvert = false;
    }

    public bool Ouvert
    {
        get => ouvert;
        set
        {
            ouvert = value;
            fleche.Text = value ? "▾" : "▸";
            foreach (Control ligne in lignes) ligne.Visible = value;
        }
    }

    /// <summary>Ties the header to the group's boxes and rows: the header box follows the boxes, the rows follow the arrow.</summary>
    public void Bind(IEnumerable<CheckBox> boites, List<Control> rangees)
    {
        cases = boites.ToList();
        lignes = rangees;
        foreach (var c in cases) c.CheckedChanged += (_, _) => Suivre();
        Suivre();
        Ouvert = ouvert;
    }

    private void Suivre()
    {
        miseAJour = true;
        tous.Checked = cases.Count > 0 && cases.All(c => c.Checked);
        miseAJour = false;
    }
}
