/*
 * Shows one consumption window as a clickable card with a percentage, a colored gauge, reset
 * details, the remaining share and an estimate line, optionally preceded by a TrendIndicator.
 * UpdateFromWindow chooses between three states (no data, inactive window, active window) and
 * passes the texts to ShowValues. For an active window it then gets the estimate from
 * UsageCalculator.BuildDisplay, colors it and moves it right to make room for the sign.
 * AdjustHeight sizes the card to fit the estimate, or the details when the estimate is empty, and
 * also runs when the estimate label resizes. Each resize rebuilds the rounded region and repaints
 * the border and the gradient band. Clicks on the card or any child raise the static
 * ConsommationDemandee action, which every card shares.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace Dashboard;

/// <summary>
/// Une carte du tableau pour une fenêtre de consommation : pourcentage, jauge, reset et estimation du reste.
/// Un clic sur la carte ou sur l'un de ses éléments déclenche <see cref="ConsommationDemandee"/>.
/// </summary>
internal sealed class UsageCard : Panel
{
    /// <summary>
    /// Total length of the window, passed to UsageCalculator.BuildDisplay with each update.
    /// </summary>
    private readonly TimeSpan duree;
    private readonly Label pourcentage = new Label();
    private readonly Label restant = new Label();
    private readonly Label details = new Label();
    private readonly Label estimation = new Label();
    private readonly TrendIndicator signe = new TrendIndicator();
    private readonly ShimmerProgressBar jauge = new ShimmerProgressBar();

    public UsageCard(string identifiant, TimeSpan duree, int largeurDispo)
    {
        this.duree = duree;
        // 80 is also the minimum height AdjustHeight keeps.
        Size = new Size(largeurDispo, 80);
        Margin = new Padding(0, 0, 10, 0);
        BackColor = Palette2.FondBloc;

        var libelle = new Label { Text = identifiant, AutoSize = true, Location = new Point(10, 9),
                                  ForeColor = Palette2.TexteDiscret };
        pourcentage.AutoSize = true;
        pourcentage.Location = new Point(76, 5);
        pourcentage.Font = new Font(StringResources.GetString164(), 11.5f);
        // Rangé en haut à droite.
        restant.AutoSize = true;
        restant.Font = new Font(StringResources.GetString164(), 9f);
        restant.ForeColor = Palette2.TexteDiscret;
        // Only the vertical position is fixed here; ShowValues computes x from the text width.
        restant.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        jauge.Location = new Point(12, 33);
        // The gauge leaves a 12 px margin on each side.
        jauge.Size = new Size(largeurDispo - 24, 8);
        details.AutoSize = true;
        details.Location = new Point(10, 45);
        details.Font = new Font(StringResources.GetString162(), 8.5f);
        details.ForeColor = Palette2.TexteDiscret;
        signe.Font = details.Font;
        // Header mode narrows the sign to 22 px and draws it shifted left, with no separator.
        signe.EnTete = true;
        signe.Location = new Point(10, 62);
        estimation.AutoSize = true;
        estimation.Font = details.Font;
        // A MaximumSize height of 0 limits only the width, so long text wraps and the label grows
        // taller.
        estimation.MaximumSize = new Size(largeurDispo - 22, 0);
        estimation.Location = new Point(10, 62);
        // That growth in height is what re-runs AdjustHeight.
        estimation.SizeChanged += OnEstimationSizeChanged;

        Controls.AddRange(new Control[] { libelle, pourcentage, restant, jauge, details, estimation, signe });

        Cursor = Cursors.Hand;
        // Clicks on child controls do not reach the panel's own Click, so each of the seven
        // children gets its own handler.
        foreach (Control c in Controls) c.Click += (_, _) => ConsommationDemandee?.Invoke();

        Click += (_, _) => ConsommationDemandee?.Invoke();
    }

    /// <summary>Clic sur le bloc ou sur la carte : consommation demandée par l'utilisateur.</summary>
    public static Action? ConsommationDemandee { get; set; }

    public void UpdateFromWindow(SuiviClaude.Fenetre? fenetre, DateTimeOffset? horodatage)
    {
        // A missing window or timestamp shows the placeholder state; the pattern also binds the
        // timestamp as maintenant.
        if (fenetre is null || horodatage is not { } maintenant)
        {
            ShowValues(StringResources.Jc(), Palette2.Texte, 0, StringResources.awj(), StringResources.GetString138());
            return;
        }

        if (!fenetre.Active)
        {
            // An inactive window shows an empty gauge in green.
            ShowValues(StringResources.awK(), Palette2.Vert, 0, StringResources.awk(), StringResources.GetString138());
            return;
        }

        var toujoursOk = fenetre.Pourcentage;
        // The remaining share is clamped at 0, so 112 % shows 0 rather than -12. The time until
        // reset uses DateTimeOffset.Now, not the given timestamp.
        ShowValues($"{toujoursOk.ToString(StringResources.GetString236())}{StringResources.awL()}",
          Palette2.ColorFor(toujoursOk), toujoursOk,
          $"{StringResources.awl()}{TextFormatter.FormatTimestamp(fenetre.Reset)}{StringResources.ahb()}{TextFormatter.FormatDuration(fenetre.Reset - DateTimeOffset.Now)}{StringResources.di()}",
          $"{Math.Max(0d, 100d - toujoursOk).ToString(StringResources.GetString236())}{StringResources.awM()}");

        // Reste estimé depuis %, reset et durée.
        var (texte, signeAffiche, ecoule, moyenne) = UsageCalculator.BuildDisplay(fenetre, duree, maintenant);

        // With an elapsed value: 40 min gives red and 3 h gives orange. Without one, the average
        // decides: 95 gives orange, 70 gives green, 30 gives the discreet color.
        estimation.ForeColor = ecoule is { } e
            ? e < TimeSpan.FromHours(1) ? Palette2.Rouge : Palette2.Orange
            : moyenne > 90 ? Palette2.Orange : moyenne > 50 ? Palette2.Vert : Palette2.TexteDiscret;
        signe.SetSign(signeAffiche, estimation.ForeColor);
        // In header mode the sign is 22 px wide, so the offset is 25 and the estimate starts at x
        // = 35.
        var decalageSigne = signeAffiche is null ? 0 : signe.Width + 3;
        estimation.Location = new Point(10 + decalageSigne, 62);
        // Example: a 200 px card with a sign allows 200 - 22 - 25 = 153 px; narrow cards never go
        // below 60.
        estimation.MaximumSize = new Size(Math.Max(60, Width - 22 - decalageSigne), 0);
        estimation.Text = texte;
        AdjustHeight();
    }

    /// <summary>
    /// Clears the estimate and hides the sign; for an active window, UpdateFromWindow sets both
    /// again right after.
    /// </summary>
    private void ShowValues(string texte, Color couleur, double valeur, string detail, string reste = "")
    {
        pourcentage.Text = texte;
        pourcentage.ForeColor = couleur;
        restant.Text = reste;
        // Right-aligned 12 px from the current edge, using the text's preferred width.
        restant.Location = new Point(Width - 12 - restant.PreferredWidth, 9);
        jauge.SetValueAndColor(valeur, couleur);
        details.Text = detail;
        estimation.Text = StringResources.GetString138();
        signe.SetSign(null, couleur);
        AdjustHeight();
    }

    private void AdjustHeight()
    {
        // Hauteur minimale 80 ; grandit pour laisser voir l'estimation, ou à défaut les détails.
        var bas = estimation.Text.Length > 0 ? estimation.Bottom : details.Bottom;
        // Example: an estimate bottom of 77 gives a height of 85, while a bottom of 70 keeps 80.
        var hauteur = Math.Max(80, bas + 8);
        // Height is set only when it changes, so an unchanged height does not trigger
        // OnSizeChanged and a rebuild of the region.
        if (Height != hauteur) Height = hauteur;
    }

    // Angles arrondis : région repassée au redimensionnement.
    private const int RayonCoins = 9;

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Skips building the rounded path while the card has no area.
        if (Width <= 0 || Height <= 0) return;
        using var chemin = PathHelper.CreateRoundedRect(new RectangleF(0, 0, Width, Height), RayonCoins);
        // The region clips the card and its children to the rounded shape.
        Region = new Region(chemin);
        Invalidate(); // tracé du bord, qui suit le rayon
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Léger bord clair (distingue la carte du fond sombre), sur les angles arrondis.
        using (var stylo = new Pen(Color.FromArgb(22, 255, 255, 255)))
        using (var chemin = PathHelper.CreateRoundedRect(new RectangleF(.5f, .5f, Width - 2, Height - 2), RayonCoins - 1))
            g.DrawPath(stylo, chemin);
        // Bandeau en dégradé sur le bord du haut, suivant les coins arrondis.
        var bandeau = new RectangleF(RayonCoins, 0, Math.Max(1, Width - 18), 2);
        // The two end stops are fully transparent, so the band fades out toward the rounded
        // corners.
        using var degrade = new LinearGradientBrush(bandeau,
            Color.FromArgb(150, 67, 196, 90), Color.FromArgb(150, 66, 133, 244), 0f)
        {
            InterpolationColors = new ColorBlend
            {
                Colors = new[] { Color.FromArgb(0, 67, 196, 90), Color.FromArgb(150, 67, 196, 90),
                                 Color.FromArgb(150, 43, 181, 160), Color.FromArgb(150, 66, 133, 244),
                                 Color.FromArgb(0, 66, 133, 244) },
                Positions = new[] { 0f, 0.15f, 0.5f, 0.85f, 1f },
            },
        };
        g.FillRectangle(degrade, bandeau);
    }

    /// <summary>
    /// Wrapping or clearing the estimate changes its size, and the card height follows.
    /// </summary>
    private void OnEstimationSizeChanged(object? sender, EventArgs e) => AdjustHeight();
}
