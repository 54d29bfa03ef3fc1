using App.Planning;
using SuiviClaude;

namespace App.Drawing;

/// <summary>
/// The model menu of a provider line: a title, a short summary and a detail line, then one card
/// per allowed model (name, tier, speed, strengths, weaknesses, quota). The current model is
/// marked in the provider's colour; a click on a card picks that model and closes the menu, as
/// does leaving it.
/// </summary>
internal sealed class ModelMenuForm : Form
{
    private readonly Action<int> choisir;

    public ModelMenuForm(string titre, string resume, string detail, IReadOnlyList<FicheModele> fiches, int actuel, Color couleur, Action<int> choisir)
    {
        this.choisir = choisir;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        BackColor = Palette2.FondBloc;
        ForeColor = Palette2.Texte;
        Font = new Font(Resources.StringResources.GetString162(), 9.5f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);
        var colonne = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Palette2.FondBloc };
        colonne.Controls.Add(new Label { AutoSize = true, Text = titre, Font = new Font(Font.FontFamily, 11f, FontStyle.Bold), ForeColor = couleur });
        colonne.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(460, 0), Text = resume, Margin = new Padding(3, 4, 3, 2) });
        colonne.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(460, 0), Text = detail, ForeColor = Palette2.TexteDiscret, Margin = new Padding(3, 0, 3, 8) });
        for (int i = 0; i < fiches.Count; i++)
        {
            FicheModele fiche = fiches[i];
            int rang = i;
            var carte = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(460, 0),
                Cursor = Cursors.Hand,
                Padding = new Padding(8, 6, 8, 6),
                Margin = new Padding(0, 0, 0, 4),
                BackColor = i == actuel ? Color.FromArgb(60, couleur) : Palette2.Fond,
                Text = string.Join(Environment.NewLine, new[]
                {
                    fiche.Modele.Nom + "  ·  " + fiche.Etage + "  ·  " + fiche.VitesseTexte,
                    fiche.Bon, fiche.Moins, fiche.Quota,
                }.Where(ligne => !string.IsNullOrWhiteSpace(ligne))),
            };
            carte.Click += (_, _) => Choisir(rang);
            colonne.Controls.Add(carte);
        }
        Controls.Add(colonne);
        Deactivate += (_, _) => Close();
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    private void Choisir(int rang)
    {
        Close();
        choisir(rang);
    }

    /// <summary>Opens the menu just under <paramref name="ancre"/>, kept inside its screen.</summary>
    public void ShowUnder(Control ancre)
    {
        Rectangle zone = ancre.RectangleToScreen(ancre.ClientRectangle);
        Rectangle ecran = Screen.FromControl(ancre).WorkingArea;
        Size taille = GetPreferredSize(Size.Empty);
        Location = new Point(Math.Max(ecran.Left, Math.Min(zone.Left, ecran.Right - taille.Width)), Math.Max(ecran.Top, Math.Min(zone.Bottom + 2, ecran.Bottom - taille.Height)));
        Show(ancre.FindForm());
    }
}
