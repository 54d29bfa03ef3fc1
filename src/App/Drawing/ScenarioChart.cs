using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using App.Planning;
using ClaudeRunner;
using IdeaBoard2;
using Resources;

namespace App.Drawing;

/// <summary>
/// Le graphique du comparatif des IA (<see cref="BenchmarkData"/>), en trois vues : les notes par
/// domaine (une barre par fournisseur, la meilleure en couleur pleine), les modèles et leurs prix,
/// les points forts et faibles de chaque fournisseur. Un fournisseur choisi est mis en avant ; un
/// clic sur une ligne le choisit, le survol d'un domaine montre sa fiche.
/// </summary>
internal sealed class ScenarioChart : Control
{
    private const TextFormatFlags Ligne = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
    private readonly Font police = new(StringResources.GetString162(), 9f);
    private readonly Font policeTitre = new(StringResources.GetString164(), 10f);
    private readonly List<(Rectangle Zone, AiProvider Ia, IReadOnlyList<string> Fiche)> zones = new();
    private AiProvider? choisi;
    private int vue;
    /// <summary>
    /// (-1, -1) marks the pointer as gone; it lies left of every zone, since zones start at the
    /// margin.
    /// </summary>
    private Point souris = new(-1, -1);

    /// <summary>Le fournisseur cliqué.</summary>
    public event Action<AiProvider?>? IaChoisie;

    public ScenarioChart()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Palette2.Fond;
        Disposed += (_, _) => { police.Dispose(); policeTitre.Dispose(); };
    }

    /// <summary>Le fournisseur mis en avant, ou null pour tous.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
    public AiProvider? SelectedSupplier
    {
        get => choisi;
        set { choisi = value; Invalidate(); }
    }

    /// <summary>0 : notes par domaine ; 1 : modèles et prix ; 2 : points forts et faibles.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
    public int ViewMode
    {
        get => vue;
        // The value is clamped to 0..2, so 5 becomes 2 and -1 becomes 0.
        set { vue = Math.Max(0, Math.Min(2, value)); Invalidate(); }
    }

    /// <summary>
    /// This is the ratio to 96 DPI: at 144 DPI it is 1.5, and Px(24) gives 36.
    /// </summary>
    private float Echelle => this.ScreenDpi / 96f;
    private int Px(float valeur) => (int)Math.Round(valeur * Echelle);

    private IEnumerable<AiProvider> Fournisseurs => choisi is { } ia ? new[] { ia } : BenchmarkData.Toutes;

    /// <summary>La hauteur qu'il faut pour tout montrer dans la vue en cours.</summary>
    public int HauteurVoulue
    {
        get
        {
            var donnees = BenchmarkData.GetData();
            if (donnees is null) return Px(60);
            // These row counts must follow the three draw methods. View 0 has a heading row plus
            // one row per supplier for each domain, with a 10 px gap after each domain. View 1 has
            // one row per listed model, and view 2 has three rows per supplier. Example at 96 DPI
            // with 3 domains and 4 suppliers: 24 + 15 × 24 + 30 = 414.
            int lignes = vue switch
            {
                0 => donnees.Domaines.Sum(d => 1 + Fournisseurs.Count()),
                1 => donnees.Modeles.Count(m => choisi is null || m.Fournisseur == choisi),
                _ => Fournisseurs.Count() * 3,
            };
            return Px(24) + lignes * Px(24) + (vue == 0 ? donnees.Domaines.Count * Px(10) : 0);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        souris = e.Location;
        // Every move repaints, because hover decides which card is shown.
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        souris = new Point(-1, -1);
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // A click only raises the event; the highlighted supplier changes only if a handler sets
        // SelectedSupplier.
        foreach (var zone in zones)
            if (zone.Zone.Contains(e.Location))
            {
                IaChoisie?.Invoke(zone.Ia);
                return;
            }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Hit zones are rebuilt on every paint, so clicks and the tooltip always test the
        // rectangles of the last view drawn.
        zones.Clear();
        var donnees = BenchmarkData.GetData();
        int marge = Px(24), largeur = Math.Max(0, Width - 2 * marge), y = Px(12);
        if (donnees is null)
        {
            TextRenderer.DrawText(g, StringResources.KF(), police, new Rectangle(marge, y, largeur, Px(24)), Palette2.TexteDiscret, Ligne);
            return;
        }
        if (vue == 0) DrawDomains(g, donnees, marge, largeur, y);
        else if (vue == 1) DrawModels(g, donnees, marge, largeur, y);
        else DrawStrengths(g, donnees, marge, largeur, y);
        // The tooltip is drawn after every row so it lies on top of them. Only the first zone
        // under the pointer that has a card shows one.
        foreach (var zone in zones)
            if (zone.Zone.Contains(souris) && zone.Fiche.Count > 0)
            {
                BenchmarkData.DrawTooltip(g, ClientRectangle, souris, zone.Fiche, Echelle);
                break;
            }
    }

    private void DrawDomains(Graphics g, BenchmarkData.DataSet donnees, int marge, int largeur, int y)
    {
        // The label column is 180 scaled pixels, or a third of the width when that is smaller.
        int colonne = Math.Min(Px(180), largeur / 3), hauteur = Px(24);
        foreach (var domaine in donnees.Domaines)
        {
            TextRenderer.DrawText(g, BenchmarkData.DomainLabel(domaine), policeTitre, new Rectangle(marge, y, largeur, hauteur), Palette2.Texte, Ligne);
            y += hauteur;
            var meilleur = BenchmarkData.BestProvider(domaine);
            // One card, with blank fields removed, is shared by every supplier row of the domain.
            var fiche = new[] { domaine.Test, domaine.Source, domaine.Explication }.Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
            foreach (var ia in Fournisseurs)
            {
                var ligne = new Rectangle(marge, y, largeur, hauteur);
                TextRenderer.DrawText(g, ModelRouter.ProviderDisplayName(ia), police, new Rectangle(marge + Px(8), y, colonne - Px(8), hauteur), Palette2.TexteDiscret, Ligne);
                // This is the space left after the label column and 90 px for the value text; at
                // zero or below no bar is drawn.
                int zoneBarre = largeur - colonne - Px(90);
                if (domaine.ComputeRating(ia) is { } note && zoneBarre > 0)
                {
                    var couleur = ia == meilleur ? BenchmarkData.ProviderColor(ia) : BenchmarkData.BlendWithCard(BenchmarkData.ProviderColor(ia));
                    using var pinceau = new SolidBrush(couleur);
                    // The rating is capped at 100 so the bar stays inside its area. A rating of 75
                    // in a 400 px area gives 300 px.
                    g.FillRectangle(pinceau, marge + colonne, y + Px(5), (float)(zoneBarre * Math.Min(100, note) / 100), hauteur - Px(10));
                    string valeur = domaine.FindValue(ia)?.Brute is { } brute ? domaine.FormatValue(brute) : StringResources.KF();
                    TextRenderer.DrawText(g, valeur, police, new Rectangle(marge + colonne + zoneBarre + Px(6), y, Px(84), hauteur), Palette2.Texte, Ligne);
                }
                else
                    TextRenderer.DrawText(g, StringResources.KF(), police, new Rectangle(marge + colonne, y, Math.Max(0, zoneBarre), hauteur), Palette2.TexteDiscret, Ligne);
                // The row is registered even without a rating, so it stays clickable and keeps its
                // card.
                zones.Add((ligne, ia, fiche));
                y += hauteur;
            }
            y += Px(10);
        }
    }

    private void DrawModels(Graphics g, BenchmarkData.DataSet donnees, int marge, int largeur, int y)
    {
        int hauteur = Px(24), colonne = largeur / 3;
        var modeles = donnees.Modeles.Where(m => choisi is null || m.Fournisseur == choisi).ToList();
        // DefaultIfEmpty keeps Max from throwing on an empty list. A model without an index counts
        // as 0, and a maximum of 0 draws no bar, so nothing is divided by zero.
        double indiceMax = modeles.Select(m => m.Indice ?? 0).DefaultIfEmpty(0).Max();
        foreach (var modele in modeles)
        {
            var couleur = BenchmarkData.ProviderColor(modele.Fournisseur);
            using (var pinceau = new SolidBrush(couleur))
                g.FillEllipse(pinceau, marge, y + hauteur / 2f - Px(4), Px(8), Px(8));
            TextRenderer.DrawText(g, modele.Name, police, new Rectangle(marge + Px(14), y, colonne - Px(14), hauteur), Palette2.Texte, Ligne);
            TextRenderer.DrawText(g, BenchmarkData.FormatRange(modele), police, new Rectangle(marge + colonne, y, colonne, hauteur), Palette2.TexteDiscret, Ligne);
            if (modele.Indice is { } indice && indiceMax > 0)
            {
                using var pinceau = new SolidBrush(BenchmarkData.BlendWithCard(couleur));
                // The bar is relative to the largest listed index. Index 40 out of 80 in a 200 px
                // column gives (200 - 8) × 0.5 = 96 px.
                g.FillRectangle(pinceau, marge + 2 * colonne, y + Px(5), (float)((colonne - Px(8)) * indice / indiceMax), hauteur - Px(10));
            }
            var fiche = new[] { modele.Etage, modele.Note }.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t!).ToList();
            zones.Add((new Rectangle(marge, y, largeur, hauteur), modele.Fournisseur, fiche));
            y += hauteur;
        }
    }

    private void DrawStrengths(Graphics g, BenchmarkData.DataSet donnees, int marge, int largeur, int y)
    {
        int hauteur = Px(24);
        foreach (var ia in Fournisseurs)
        {
            var forces = donnees.FindProvider(ia);
            var debut = y;
            TextRenderer.DrawText(g, ModelRouter.ProviderDisplayName(ia), policeTitre, new Rectangle(marge, y, largeur, hauteur), BenchmarkData.ProviderColor(ia), Ligne);
            y += hauteur;
            TextRenderer.DrawText(g, forces?.Fort ?? StringResources.KF(), police, new Rectangle(marge + Px(8), y, largeur - Px(8), hauteur), Palette2.Texte, Ligne);
            y += hauteur;
            TextRenderer.DrawText(g, forces?.Faible ?? StringResources.KF(), police, new Rectangle(marge + Px(8), y, largeur - Px(8), hauteur), Palette2.TexteDiscret, Ligne);
            y += hauteur;
            // One zone covers the name and both text rows; its empty card means this view never
            // shows a tooltip.
            zones.Add((new Rectangle(marge, debut, largeur, y - debut), ia, Array.Empty<string>()));
        }
    }
}
