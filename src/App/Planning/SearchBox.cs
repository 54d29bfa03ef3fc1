using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using IdeaBoard2;
using Resources;

namespace App.Planning;

/// <summary>
/// La barre de recherche posée sur un panneau dessiné : elle cherche le motif dans les textes
/// posés (sans tenir compte des accents ni de la casse), amène le premier trouvé à l'écran, et
/// passe au suivant à chaque Entrée ; Échap la ferme.
/// </summary>
internal sealed class SearchBox : Panel
{
    private readonly PanelBase panneau;
    private readonly TextBox saisie = new() { BorderStyle = BorderStyle.None, BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte, Width = 180 };
    private readonly Label compte = new() { AutoSize = true, ForeColor = Palette2.TexteDiscret, Padding = new Padding(6, 2, 0, 0) };
    private List<Rectangle> trouves = [];
    private int courant;

    public SearchBox(PanelBase panneau)
    {
        this.panneau = panneau;
        BackColor = Palette2.FondBloc;
        Padding = new Padding(8, 6, 8, 6);
        Size = new Size(260, 30);
        Visible = false;
        saisie.Location = new Point(8, 7);
        compte.Location = new Point(194, 5);
        Controls.Add(saisie);
        Controls.Add(compte);
        saisie.TextChanged += (_, _) => Chercher(0);
        saisie.KeyDown += OnSaisieKeyDown;
    }

    /// <summary>Montre la barre avec ce motif ; <paramref name="ouvrir"/> lui donne le clavier.</summary>
    public void Show(string? cle, bool ouvrir)
    {
        Visible = true;
        BringToFront();
        if (cle != null && cle != saisie.Text)
            saisie.Text = cle;
        else
            Chercher(courant);
        if (ouvrir)
            saisie.Focus();
    }

    private void OnSaisieKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            e.SuppressKeyPress = true;
            // Shift+Enter goes back to the previous match.
            Chercher(courant + (e.Shift ? -1 : 1));
        }
        else if (e.KeyCode == Keys.Escape)
        {
            e.SuppressKeyPress = true;
            Visible = false;
            panneau.Focus();
        }
    }

    private void Chercher(int rang)
    {
        string motif = PanelBase.NormalizeFilter(saisie.Text);
        trouves = motif.Length == 0
            ? []
            : panneau.Textes.Where(t => PanelBase.Sans(t.Texte).Contains(motif)).Select(t => t.Zone).Distinct().OrderBy(z => z.Y).ThenBy(z => z.X).ToList();
        if (trouves.Count == 0)
        {
            courant = 0;
            compte.Text = motif.Length == 0 ? StringResources.GetString138() : Translator.Translate(StringResources.SearchNoMatch());
            return;
        }
        // The count wraps around both ways.
        courant = ((rang % trouves.Count) + trouves.Count) % trouves.Count;
        compte.Text = (courant + 1) + "/" + trouves.Count;
        // The match is brought to a third of the view rather than its top edge.
        panneau.AutoScrollPosition = new Point(0, Math.Max(0, trouves[courant].Y - panneau.ClientSize.Height / 3));
    }
}
