/*
 * Draws a rounded panel with one row per AI provider and one column per quota-window label. Each
 * row shows a color dot, a name and a sub-label, then one of three layouts: a plain text, a status
 * message, or a percentage with a bar per column. SetData fetches one quota per provider and sizes
 * the control. Tracer both lays out and paints: with a null Graphics it only returns the needed
 * height, which SetData and OnSizeChanged use. OnPaint draws the background, border and top color
 * strip, then calls Tracer with the real Graphics. The three fonts belong to the control and are
 * released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace AiSelection;

/// <summary>Panneau des quotas : une ligne par IA, une colonne par fenêtre de quota.</summary>
internal sealed class QuotaPanel : Control
{
    /// <summary>
    /// Corner radius of the filled background; the border outline in OnPaint uses 8 instead.
    /// </summary>
    private const int RayonCoins = 9;
    /// <summary>
    /// The same flags are used for measuring and drawing, so measured widths match what is drawn.
    /// </summary>
    private const TextFormatFlags Ligne = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;

    /// <summary>
    /// Stays null until SetData, and while null SansFenetres reports only Perso as having no
    /// windows.
    /// </summary>
    private AppSettings? config;
    private readonly Font nom = new(StringResources.GetString164(), 10f);
    private readonly Font petite = new(StringResources.GetString162(), 8.5f);
    private readonly Font chiffre = new(StringResources.GetString164(), 9.5f);
    private List<(AiProvider Ia, QuotaIa Quota)> lignes = new();
    /// <summary>
    /// Default used until SetData replaces it with CreditLimitFor(null); it is passed to
    /// GetPercentColorAlt for each percentage.
    /// </summary>
    private double seuilRouge = 99.5;

    public QuotaPanel(int largeur)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Size = new Size(largeur, 90);
        BackColor = Palette2.FondBloc;
    }

    public void SetData(IReadOnlyList<AiProvider> ias, Mesure claude, AppSettings reglages)
    {
        config = reglages;
        seuilRouge = reglages.CreditLimitFor(null);
        // One quota per provider, in the order given by ias.
        lignes = ias.Select(ia => (Ia: ia, Quota: QuotaService.GetSingleQuota(reglages, ia, claude))).ToList();
        // The height is measured and applied before Invalidate, so the paint runs at the final
        // size.
        int hauteur = Tracer(null);
        if (Height != hauteur)
        {
            Height = hauteur;
        }
        Invalidate();
    }

    /// <summary>
    /// Scales a 96-DPI design size to ScreenDpi, e.g. at 144 DPI Px(14) = round(14*144/96) = 21.
    /// </summary>
    private int Px(int valeur) => (int)Math.Round((double)(valeur * this.ScreenDpi / 96f));

    private static int HauteurLigne(Font police) => Fonts.LineHeight(police);

    private static int Largeur(string texte, Font police)
        => TextRenderer.MeasureText(texte, police, Size.Empty, Ligne).Width;

    /// <summary>
    /// Returns at once when g is null, so Tracer's measuring pass runs the same layout code without
    /// drawing. A positive width clips the text to one line of that width and adds an ellipsis.
    /// </summary>
    private static void Ecrire(Graphics? g, string texte, Font police, Color couleur, int x, int y, int largeur = 0)
    {
        if (g is null)
        {
            return;
        }
        if (largeur <= 0)
        {
            TextRenderer.DrawText(g, texte, police, new Point(x, y), couleur, Ligne);
            return;
        }
        TextRenderer.DrawText(g, texte, police, new Rectangle(x, y, largeur, HauteurLigne(police) + 2), couleur,
            Ligne | TextFormatFlags.EndEllipsis);
    }

    /// <summary>Vrai pour une IA sans fenêtres de quota à afficher : un simple texte remplace les barres.</summary>
    private bool SansFenetres(AiProvider ia)
        => ia == AiProvider.Perso || ia != AiProvider.Claude && config != null && ModelRouter.HasAccess(config, ia);

    /// <summary>Dessine les lignes (ou les mesure seulement si <paramref name="g"/> est null) et renvoie la hauteur utile.</summary>
    private int Tracer(Graphics? g)
    {
        // With no rows, a fixed height is reserved.
        if (lignes.Count == 0)
        {
            return Px(60);
        }

        int marge = Px(14);
        int x0 = marge;
        // The usable width never drops below 200 scaled pixels, even in a narrow control.
        int largeurUtile = Math.Max(Px(200), Width - 2 * marge);
        int y = Px(12);
        // Columns come only from providers that show bars. Item1 is matched against each window's
        // Court, and Item2 is passed to FenetreQuota.Noms for the column title.
        List<(string, int)> colonnes = QuotaService.CountWindowsByLabel(
            lignes.Where(l => !SansFenetres(l.Ia)).Select(l => l.Quota));
        int pastille = Px(8);
        // The widest of name or sub-label plus tag, plus dot and gap, clamped to [120, max(120,
        // usable/3)]. At 96 DPI, text 90 gives 112, which becomes 120; with usable 572 and text
        // 200, 222 is capped at 190.
        int largeurNom = Math.Clamp(
            lignes.Max(l => Math.Max(
                Largeur(ModelRouter.ProviderDisplayName(l.Ia), nom),
                Largeur(Translator.Translate(QuotaService.GetBarLabel(l.Ia)) + StringResources.GetString314() +
                        Translator.Translate(StringResources.SecondaryBarTag()), petite))) + pastille + Px(14),
            Px(120),
            Math.Max(Px(120), largeurUtile / 3));
        int xBarres = x0 + largeurNom;
        int ecart = Px(16);
        // The remaining width is split evenly after the gaps, e.g. (14+572-134-16)/2 = 218 for two
        // columns. Zero columns avoids dividing by zero.
        int largeurColonne = colonnes.Count == 0 ? 0 : (x0 + largeurUtile - xBarres - ecart * (colonnes.Count - 1)) / colonnes.Count;

        for (int c = 0; c < colonnes.Count; c++)
        {
            string titre = FenetreQuota.Noms(colonnes[c].Item2).Item1;
            Ecrire(g, Translator.Translate(titre), petite, Palette2.TexteDiscret, xBarres + c * (largeurColonne + ecart), y, largeurColonne);
        }
        y += HauteurLigne(petite) + Px(10);

        for (int i = 0; i < lignes.Count; i++)
        {
            (AiProvider ia, QuotaIa quota) = lignes[i];
            Color couleur = BenchmarkData.ProviderColor(ia);
            int hNom = HauteurLigne(nom);

            // A faint separator sits 8 px above every row except the first.
            if (i > 0 && g != null)
            {
                using Pen trait = new(Color.FromArgb(20, 255, 255, 255));
                g.DrawLine(trait, x0, y - Px(8), x0 + largeurUtile, y - Px(8));
            }
            if (g != null)
            {
                using SolidBrush pinceau = new(couleur);
                g.FillEllipse(pinceau, x0, y + (hNom - pastille) / 2f, pastille, pastille);
            }

            int xNom = x0 + pastille + Px(7);
            Ecrire(g, ModelRouter.ProviderDisplayName(ia), nom, Palette2.Texte, xNom, y, largeurNom - pastille - Px(10));
            string libelle = Translator.Translate(QuotaService.GetBarLabel(ia));
            // The tag reads shared static state on QuotaService and appears only for the provider
            // in BarreTravaille while BarreSecondaires is non-empty.
            bool secondaire = QuotaService.BarreTravaille == ia && QuotaService.BarreSecondaires.Count > 0;
            int ySous = y + hNom + Px(2);
            Ecrire(g, libelle, petite, Palette2.TexteDiscret, xNom, ySous);
            if (secondaire)
            {
                // Drawn right after the label at its measured width; the name-column width already
                // includes this concatenation.
                Ecrire(g, StringResources.GetString314() + Translator.Translate(StringResources.SecondaryBarTag()),
                    petite, Palette2.Vert, xNom + Largeur(libelle, petite), ySous);
            }
            // Left block height is the name line, a 2 px gap and the sub-label line; the row uses
            // whichever side is taller.
            int hGauche = hNom + Px(2) + HauteurLigne(petite);
            int hDroite;

            // Providers without windows get a single centered text, and Perso has its own text.
            if (SansFenetres(ia))
            {
                string texte = Translator.Translate(ia == AiProvider.Perso
                    ? StringResources.PersonalPlanText()
                    : StringResources.NoQuotaText());
                Ecrire(g, texte, petite, Palette2.TexteDiscret, xBarres, y + (hNom - HauteurLigne(petite)) / 2, x0 + largeurUtile - xBarres);
                hDroite = hNom;
            }
            else if (ia == AiProvider.Gemini && !quota.AvecPourcentages)
            {
                Ecrire(g, Translator.Translate(QuotaService.GetStatusMessage(quota)), petite, Palette2.Texte,
                    xBarres, y + (hNom - HauteurLigne(petite)) / 2, x0 + largeurUtile - xBarres);
                hDroite = hNom;
                if (quota.EstAtteint)
                {
                    // Uses the end time when one is known, otherwise the generic limit text.
                    string bloque = quota.AtteintJusqua is { } fin
                        ? string.Format(Translator.Translate(StringResources.LimitReachedUntilFormat()), TextFormatter.FormatTime(fin))
                        : Translator.Translate(StringResources.LimitReachedText());
                    Ecrire(g, bloque, chiffre, Palette2.Rouge, xBarres, y + hNom + Px(2), x0 + largeurUtile - xBarres);
                    hDroite += Px(2) + HauteurLigne(chiffre);
                }
            }
            else
            {
                // Claude is always treated as current; other providers are current only when Etat
                // is AJour. Stale rows get gray bars and a "seen at" line.
                bool aJour = ia == AiProvider.Claude || quota.Etat == FileStatus.AJour;
                for (int c = 0; c < colonnes.Count; c++)
                {
                    string court = colonnes[c].Item1;
                    // A row lacking a window for this column leaves that cell empty, so the other
                    // cells stay aligned.
                    FenetreQuota? fenetre = quota.Fenetres.FirstOrDefault(f => f.Court == court);
                    if (fenetre is null)
                    {
                        continue;
                    }

                    int x = xBarres + c * (largeurColonne + ecart);
                    double? montre = fenetre.Montre;
                    Color teinte = QuotaService.GetPercentColorAlt(ia, quota, montre, seuilRouge);
                    string pourcent = montre is { } valeur
                        ? valeur.ToString(StringResources.GetString236()) + StringResources.PercentSuffix()
                        : StringResources.UnknownPercentText();
                    Ecrire(g, pourcent, chiffre, teinte, x, y + (hNom - HauteurLigne(chiffre)) / 2);

                    // The reset time is shown only with a known percentage, placed after the
                    // percentage text and given at least 10 px.
                    if (montre.HasValue && fenetre.Recharge is { } recharge)
                    {
                        string reset = QuotaService.FormatResetTime(recharge);
                        int xReset = x + Largeur(pourcent, chiffre) + Px(8);
                        Ecrire(g, reset, petite, Palette2.TexteDiscret, xReset, y + (hNom - HauteurLigne(petite)) / 2,
                            Math.Max(10, x + largeurColonne - xReset));
                    }

                    if (g != null)
                    {
                        // An unknown percentage draws as 0, which shows only the track. The bar is
                        // gray when stale or when the tint equals the discreet text color.
                        DessinerBarre(g, new Rectangle(x, y + hNom + Px(6), largeurColonne, Px(5)), montre.GetValueOrDefault(),
                            !aJour ? Palette2.Gris : teinte == Palette2.TexteDiscret ? Palette2.Gris : teinte);
                    }
                }

                // Right block height is the name line, a 6 px gap and the 5 px bar.
                hDroite = hNom + Px(6) + Px(5);
                // The blocked-until line takes precedence over the stale line; at most one is
                // added.
                if (quota.EstAtteint && quota.AtteintJusqua is { } jusqua)
                {
                    Ecrire(g, string.Format(Translator.Translate(StringResources.BlockedUntilFormat()), TextFormatter.FormatTime(jusqua)),
                        petite, Palette2.Rouge, xBarres, y + hDroite + Px(5), x0 + largeurUtile - xBarres);
                    hDroite += Px(5) + HauteurLigne(petite);
                }
                else if (!aJour && quota.LastUpdate is { } vu)
                {
                    Ecrire(g, Translator.Translate(StringResources.StaleText()) + StringResources.GetString314() +
                              string.Format(Translator.Translate(StringResources.SeenAtFormat()), TextFormatter.FormatTime(vu)),
                        petite, Palette2.TexteDiscret, xBarres, y + hDroite + Px(5), x0 + largeurUtile - xBarres);
                    hDroite += Px(5) + HauteurLigne(petite);
                }
            }

            // The row advances by the taller side plus 17 px of spacing.
            y += Math.Max(hGauche, hDroite) + Px(17);
        }

        // The last row's 17 px spacing is kept minus 3, leaving 14 px of bottom padding.
        return y - Px(3);
    }

    private static void DessinerBarre(Graphics g, Rectangle zone, double pourcent, Color couleur)
    {
        // A radius of half the height gives fully rounded ends.
        float rayon = zone.Height / 2f;
        using (SolidBrush piste = new(Palette2.Piste))
        using (GraphicsPath fond = PathHelper.CreateRoundedRect(
                   new RectangleF(zone.X, zone.Y, zone.Width - 0.5f, zone.Height - 0.5f), rayon))
        {
            g.FillPath(piste, fond);
        }

        // Zero or negative values draw only the track.
        if (pourcent <= 0d)
        {
            return;
        }

        // The fill is capped at 100% and at least as wide as it is tall, so tiny values show as a
        // round dot: 1% of 200×5 gives 2, raised to 5.
        float largeur = Math.Max(zone.Height, (float)(zone.Width * Math.Min(100d, pourcent) / 100d));
        using SolidBrush pinceau = new(couleur);
        using GraphicsPath barre = PathHelper.CreateRoundedRect(
            new RectangleF(zone.X, zone.Y, largeur - 0.5f, zone.Height - 0.5f), rayon);
        g.FillPath(pinceau, barre);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Resizing re-measures; setting Height raises this event again, which settles once the
        // measured height equals Height.
        if (lignes.Count > 0 && Width > 0)
        {
            int hauteur = Tracer(null);
            if (Height != hauteur)
            {
                Height = hauteur;
            }
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Drawing errors of the three filtered exception types are swallowed, leaving a partially
        // drawn frame instead of an exception.
        try
        {
            Graphics g = e.Graphics;
            // Clearing with the parent's color makes the area outside the rounded corners blend
            // into the parent.
            g.Clear(Parent?.BackColor ?? Palette2.Fond);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            using (SolidBrush fond = new(BackColor))
            using (GraphicsPath contour = PathHelper.CreateRoundedRect(new RectangleF(0f, 0f, Width - 1, Height - 1), RayonCoins))
            {
                g.FillPath(fond, contour);
            }

            using (Pen bord = new(Color.FromArgb(22, 255, 255, 255)))
            using (GraphicsPath trace = PathHelper.CreateRoundedRect(new RectangleF(0.5f, 0.5f, Width - 2, Height - 2), 8f))
            {
                g.DrawPath(bord, trace);
            }

            if (lignes.Count > 0)
            {
                // The top strip is split evenly across the width minus 9 px on each side, e.g.
                // width 300 with 3 rows gives 94 px per provider.
                float pas = Math.Max(2f, Width - 18f) / lignes.Count;
                for (int i = 0; i < lignes.Count; i++)
                {
                    Color teinte = BenchmarkData.ProviderColor(lignes[i].Ia);
                    // The extra 0.5 px overlaps neighboring segments. The first segment fades in
                    // from transparent and the last fades out; inner edges stay at alpha 150.
                    RectangleF bande = new(9f + i * pas, 0f, pas + 0.5f, 2f);
                    using LinearGradientBrush degrade = new(bande, Color.Transparent, Color.Transparent, 0f)
                    {
                        InterpolationColors = new ColorBlend
                        {
                            Colors = new[]
                            {
                                Color.FromArgb(i == 0 ? 0 : 150, teinte),
                                Color.FromArgb(150, teinte),
                                Color.FromArgb(i == lignes.Count - 1 ? 0 : 150, teinte)
                            },
                            Positions = new[] { 0f, 0.5f, 1f }
                        }
                    };
                    g.FillRectangle(degrade, bande);
                }
            }

            // Rows are drawn last, over the background and strip.
            Tracer(g);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or ExternalException)
        {
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The fonts are created by field initializers, so the control owns them and frees them
            // only when disposing.
            nom.Dispose();
            petite.Dispose();
            chiffre.Dispose();
        }
        base.Dispose(disposing);
    }
}
