/*
 * Draws one AI provider's quota card: a title row with a coloured dot, plan and role, then one of
 * three bodies (a notice paragraph, a Gemini status block, or a gauge for each quota window), and
 * finally a footer with the update time and a clickable login command. LayoutContent runs twice
 * over the same steps. With a null Graphics it only measures, which is how SetQuota and size
 * changes set Height. From OnPaint it draws, and because y advances identically in both passes the
 * measured height matches what is painted. Each layout pass also stores the command's hit
 * rectangle in lien, which the mouse handlers read for hover and click. StartGlow runs a 40 ms
 * timer that repaints a fading border and stops itself once GlowIntensity reaches zero.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;
using SuiviClaude;
using Timer = System.Windows.Forms.Timer;

namespace AiSelection;

/// <summary>La carte d&apos;une IA, telle qu&apos;elle se dessine sur le widget.</summary>
internal sealed class QuotaCard : Control
{
    /// <summary>Fait briller la bordure un instant.</summary>
    public void StartGlow() {
        // GlowIntensity measures elapsed time from this moment, so calling StartGlow again
        // restarts the fade at full strength.
        this.eclaireeLe = DateTime.Now;
        // The timer is created on the first glow, reused afterwards, and disposed in Dispose.
        if (this.eclat == null) {
            this.eclat = new Timer { Interval = 40 }; // 25 images/s, assez pour la lueur.
            this.eclat.Tick += this.OnGlowTick;
        }
        this.eclat.Start();
        this.Invalidate();
    }
    /// <summary>
    /// Returns the border opacity from 0 to 1: full for one second, then a linear drop over 0.8 s.
    /// For example, 1.4 s elapsed gives 1 - 0.4 / 0.8 = 0.5, and exactly 1.8 s gives 0.
    /// </summary>
    private double GlowIntensity() {
        var ecoule = (DateTime.Now - this.eclaireeLe).TotalSeconds;
        // The initial MinValue makes the elapsed time huge, so no glow shows before the first
        // StartGlow; a negative elapsed time also gives 0.
        if (ecoule is < 0 or > 1.8) {
            return 0; // jamais encore, ou assez loin derrière pour taire le timer.
        }
        // When the module check returns false, the glow holds at full strength until 1.8 s and
        // then disappears without fading.
        if (ecoule < 1 || !ModuleRegistry.IsModuleAllowed(StringResources.GetString521())) {
            return 1;
        }
        return 1 - (ecoule - 1) / 0.8;
    }
    /// <summary>
    /// This radius is also the horizontal inset of the identity stripe in OnPaint.
    /// </summary>
    private const int RayonCoins = 9;
    /// <summary>
    /// NoPrefix prints '&amp;' literally instead of as a mnemonic; measuring and drawing share
    /// these flags so their widths agree.
    /// </summary>
    private const TextFormatFlags Ligne = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
    private const TextFormatFlags Paragraphe = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;

    /// <summary>
    /// These fonts belong to the control and are released in Dispose.
    /// </summary>
    private readonly Font nom = new(StringResources.GetString164(), 10);
    private readonly Font normale = new(StringResources.GetString162(), 9);
    private readonly Font petite = new(StringResources.GetString162(), 8.5F);
    private readonly Font chiffre = new(StringResources.GetString164(), 9.5F);

    /// <summary>
    /// Stays null until SetQuota is called; until then LayoutContent reports a height of Px(60).
    /// </summary>
    private QuotaIa? quota;
    private AppSettings? config;
    /// <summary>
    /// Rebuilt on every layout pass and left empty when the card has no command, so hover and click
    /// cannot hit anything.
    /// </summary>
    private Rectangle lien = Rectangle.Empty;
    private bool surLien;
    private DateTime eclaireeLe = DateTime.MinValue;
    private Timer? eclat;

    /// <summary>
    /// The 90 px height is only a starting value until SetQuota measures the content; double
    /// buffering keeps the 25 frames per second glow repaints from flickering.
    /// </summary>
    public QuotaCard(int largeur) {
        this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        this.Size = new Size(largeur, 90);
        this.Margin = new Padding(0, 0, 10, 0);
        this.BackColor = Palette2.FondBloc;
    }

    /// <summary>L&apos;IA que montre ce bloc.</summary>
    public AiProvider CurrentProvider => this.quota?.Assistant ?? AiProvider.Claude;

    /// <summary>Le rôle dans le pont, pour les IA qui en ont un.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? Role { get; set; }

    /// <summary>Elle travaille en ce moment, côté locuteur.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Travaille { get; set; }

    /// <summary>Donne l&apos;état à afficher.</summary>
    public void SetQuota(QuotaIa quotaIa, AppSettings reglages) {
        // The settings are kept for IsWithoutQuota and for the login click.
        this.quota = quotaIa;
        this.config = reglages;
        // Measuring before Invalidate means the repaint happens at the new size.
        this.UpdateHeight();
        this.Invalidate();
    }

    /// <summary>
    /// Setting Height raises OnSizeChanged, which calls this method again; the inequality check
    /// ends that loop after one round.
    /// </summary>
    private void UpdateHeight() {
        var hauteur = this.LayoutContent(null);
        if (this.Height != hauteur) {
            this.Height = hauteur;
        }
    }

    protected override void OnSizeChanged(EventArgs e) {
        base.OnSizeChanged(e);
        // A width change rewraps the paragraphs, so the height must be measured again; this is
        // skipped until data exists and while the width is zero.
        if (this.quota != null && this.Width > 0) {
            this.UpdateHeight();
        }
    }

    /// <summary>Des pixels à 96 ppp, à la résolution de l&apos;écran.</summary>
    private int Px(int valeur) => (int)Math.Round(valeur * this.ScreenDpi / 96F);

    /// <summary>La hauteur d&apos;une ligne dans cette police.</summary>
    private static int LineHeight(Font police) => Fonts.LineHeight(police);

    /// <summary>
    /// Une ligne mesurée au pixel près : le widget ne recompte jamais plus de
    /// place que le texte n&apos;en prend.
    /// </summary>
    private static int MeasureWidth(string texte, Font police) {
        // Size.Empty imposes no width constraint, so the result is the full natural width of the
        // single line.
        return TextRenderer.MeasureText(texte, police, Size.Empty, Ligne).Width;
    }

    /// <summary>Une ligne, au TextRenderer (GDI) : dessin et mesure au pixel près.</summary>
    private void DrawLine(Graphics? g, string texte, Font police, Color couleur, int x, int y, int largeur = 0) {
        // With a null Graphics nothing is drawn, so the measuring pass can call this freely.
        if (g == null) {
            return;
        }
        if (largeur <= 0) {
            TextRenderer.DrawText(g, texte, police, new Point(x, y), couleur, Ligne);
            return;
        }
        // A positive width clips the text to that width and ends it with an ellipsis.
        TextRenderer.DrawText(g, texte, police, new Rectangle(x, y, largeur, LineHeight(police) + 2), couleur,
            Ligne | TextFormatFlags.EndEllipsis);
    }

    /// <summary>Une ligne qui se replie sur la place disponible. Rend la hauteur prise.</summary>
    private int DrawParagraph(Graphics? g, string texte, Font police, Color couleur, int x, int y, int largeur) {
        // The height is measured even without a Graphics, so both passes advance y by the same
        // amount; the width is floored at 10 for measuring.
        var hauteur = TextRenderer.MeasureText(texte, police, new Size(Math.Max(10, largeur), 0), Paragraphe).Height;
        if (g != null) {
            TextRenderer.DrawText(g, texte, police, new Rectangle(x, y, largeur, hauteur + 2), couleur, Paragraphe);
        }
        return hauteur;
    }

    /// <summary>Une ligne calée à droite sur x.</summary>
    private void DrawRightAligned(Graphics? g, string texte, Font police, Color couleur, int x, int y) {
        // The text is shifted left by its own width, so it ends exactly at x.
        this.DrawLine(g, texte, police, couleur, x - MeasureWidth(texte, police), y);
    }

    /// <summary>
    /// True for Perso, or for any defined provider that ModelRouter.HasAccess accepts; with no
    /// settings, only Perso returns true.
    /// </summary>
    private bool IsWithoutQuota(AiProvider ia) {
        return ia == AiProvider.Perso || (Enum.IsDefined(typeof(AiProvider), ia) && this.config != null && ModelRouter.HasAccess(this.config, ia));
    }

    /// <summary>La date du relevé, telle qu&apos;on l&apos;écrit en bas du bloc.</summary>
    private static string DescribeUpdate(QuotaIa quotaIa) {
        // Only cards with percentages and a timestamp get a date. A non-default Etat gives a
        // prefix plus a relative time; otherwise the absolute local time is shown.
        if (quotaIa.AvecPourcentages && quotaIa.LastUpdate is { } le) {
            if (quotaIa.Etat != default) {
                return Translator.Translate(StringResources.GetString7454()) + StringResources.GetString314()
                    + string.Format(Translator.Translate(StringResources.GetString7455()), TextFormatter.FormatRelative(le));
            }
            return string.Format(Translator.Translate(StringResources.GetString7455()),
                le.ToLocalTime().ToString(StringResources.GetString570()));
        }
        return StringResources.GetString138();
    }

    /// <summary>Dessine le contenu du bloc (ou le mesure seulement, sans Graphics). Rend la hauteur prise.</summary>
    private int LayoutContent(Graphics? g) {
        // Returns the total height in pixels, bottom margin included.
        var q = this.quota;
        if (q == null) {
            return this.Px(60);
        }
        var ia = q.Assistant;
        var couleur = BenchmarkData.ProviderColor(ia);
        var marge = this.Px(12);
        var x = marge;
        // The width is floored at Px(120). For example, a 300 px card at 96 dpi gives 300 − 24 =
        // 276.
        var largeur = Math.Max(this.Px(120), this.Width - 2 * marge);
        var y = this.Px(11);
        var hauteurNom = LineHeight(this.nom);
        var pastille = this.Px(8);
        if (g != null) {
            using (var pinceau = new SolidBrush(couleur)) {
                // The dot is centred vertically on the name line: (hauteurNom − pastille) / 2.
                g.FillEllipse(pinceau, x, y + (hauteurNom - pastille) / 2F, pastille, pastille);
            }
        }
        var xNom = x + pastille + this.Px(7);
        var nomIa = ModelRouter.ProviderDisplayName(ia);
        this.DrawLine(g, nomIa, this.nom, Palette2.Texte, xNom, y);
        // xSuite advances past the plan, so the role continues on the same line.
        var xSuite = xNom + MeasureWidth(nomIa, this.nom) + this.Px(6);
        // The small-font text is aligned to the bottom of the name line, raised by 1 px.
        var ySuite = y + hauteurNom - LineHeight(this.petite) - this.Px(1);
        var plan = q.Plan;
        if (plan != null) {
            this.DrawLine(g, plan, this.petite, Palette2.TexteDiscret, xSuite, ySuite);
            xSuite += MeasureWidth(plan, this.petite);
        }
        var role = this.Role;
        if (role != null) {
            // A separator is added only when a plan precedes the role.
            var texteRole = (q.Plan == null ? StringResources.GetString138() : StringResources.GetString314()) + role;
            this.DrawLine(g, texteRole, this.petite, Palette2.TexteDiscret, xSuite, ySuite);
            // The working marker is appended in green directly after the role text.
            if (this.Travaille) {
                this.DrawLine(g, StringResources.GetString314() + Translator.Translate(StringResources.GetString4002()),
                    this.petite, Palette2.Vert, xSuite + MeasureWidth(texteRole, this.petite), ySuite);
            }
        }
        y += hauteurNom + this.Px(9);
        // This case shows a single notice and returns early; clearing lien here disables the
        // footer command.
        if (this.IsWithoutQuota(ia)) {
            y += this.DrawParagraph(g, Translator.Translate(ia == AiProvider.Perso ? StringResources.GetString7457() : StringResources.GetString7456()),
                this.normale, Palette2.TexteDiscret, x, y, largeur) + this.Px(12);
            this.lien = Rectangle.Empty;
            return y;
        }

        // Gemini without percentages shows a status message, then either the time the limit ends
        // or a hint, and then any credits.
        if (ia == AiProvider.Gemini && !q.AvecPourcentages) {
            y += this.DrawParagraph(g, Translator.Translate(QuotaService.GetStatusMessage(q)), this.normale, Palette2.Texte, x, y, largeur) + this.Px(5);
            if (q.EstAtteint) {
                // With no known end time, the last update time (or now) is shown instead.
                var jusqua = q.AtteintJusqua is { } fin
                    ? string.Format(Translator.Translate(StringResources.GetString7459()), TextFormatter.FormatRelative(fin))
                    : string.Format(Translator.Translate(StringResources.GetString7458()),
                        (q.LastUpdate ?? DateTimeOffset.Now).ToLocalTime().ToString(StringResources.GetString570()));
                y += this.DrawParagraph(g, jusqua, this.chiffre, Palette2.Rouge, x, y, largeur) + this.Px(5);
            } else {
                y += this.DrawParagraph(g, Translator.Translate(StringResources.GetString7460()), this.petite, Palette2.TexteDiscret, x, y, largeur) + this.Px(5);
            }
            var credits = q.Credits;
            if (credits != null) {
                y += this.DrawParagraph(g, Translator.Translate(credits), this.petite, Palette2.Orange, x, y, largeur) + this.Px(5);
            }
        } else {
            // Stale data greys both the numbers and the bars.
            var aJour = q.Etat == FileStatus.AJour;
            var hauteurLigne = LineHeight(this.normale);
            foreach (var fenetre in q.Fenetres) {
                var montre = fenetre.Montre;
                var libelle = Translator.Translate(fenetre.Nom);
                this.DrawLine(g, libelle, this.normale, Palette2.TexteDiscret, x, y);
                // The number column sits at least 74 px from x, and a longer label pushes it to
                // the label width plus 10.
                var xChiffre = x + Math.Max(this.Px(74), MeasureWidth(libelle, this.normale) + this.Px(10));
                var chiffreTexte = montre is { } valeur
                    ? string.Format(Translator.Translate(StringResources.GetString7461()), valeur.ToString(StringResources.GetString236()))
                    : StringResources.GetString941();
                // 95 and above is red, 80 to 94 is orange, anything lower uses the provider
                // colour; for example, 87 is orange. A missing value or stale data is shown
                // discreet.
                var couleurChiffre = (montre is { } pourcent && aJour)
                    ? (pourcent >= 95 ? Palette2.Rouge : pourcent >= 80 ? Palette2.Orange : couleur)
                    : Palette2.TexteDiscret;
                this.DrawLine(g, chiffreTexte, this.chiffre, couleurChiffre, xChiffre, y + (hauteurLigne - LineHeight(this.chiffre)) / 2);
                // The reset time is shown only with a value and is right-aligned to the content
                // edge.
                if (montre.HasValue && fenetre.Recharge is { } recharge) {
                    this.DrawRightAligned(g, QuotaService.FormatResetTime(recharge), this.petite, Palette2.TexteDiscret,
                        x + largeur, y + (hauteurLigne - LineHeight(this.petite)) / 2);
                }
                y += hauteurLigne + this.Px(5);
                var epaisseur = this.Px(6);
                if (g != null) {
                    // With a null value the comparisons are false and the bar is drawn at 0, so
                    // only the track appears.
                    var couleurBarre = aJour
                        ? (montre >= 95 ? Palette2.Rouge : montre >= 80 ? Palette2.Orange : couleur)
                        : Palette2.Gris;
                    DrawBar(g, new Rectangle(x, y, largeur, epaisseur), montre.GetValueOrDefault(), couleurBarre);
                }
                // These ranges match the 5-hour and 7-day windows named in FenetreQuota.Noms; the
                // boolean says which one. A limit line replaces the normal spacing, and continue
                // skips the step below.
                if (fenetre.Minutes is (>= 280 and <= 320) or (>= 9800 and <= 10400)) {
                    var limite = UsageLimits.DescribeLimit(ia, fenetre.Minutes <= 320, montre);
                    if (limite != null) {
                        y += epaisseur + this.Px(5);
                        this.DrawLine(g, limite, this.petite, Palette2.TexteDiscret, x, y, largeur);
                        y += LineHeight(this.petite) + this.Px(9);
                        continue;
                    }
                }
                // This spacing applies only when no limit line was drawn under the bar.
                y += epaisseur + this.Px(11);
            }
            var creditsTexte = q.Credits;
            if (creditsTexte != null) {
                this.DrawLine(g, Translator.Translate(StringResources.GetString7462()) + StringResources.GetString235() + Translator.Translate(creditsTexte),
                    this.normale, Palette2.Texte, x, y);
                y += hauteurLigne + this.Px(7);
            }
            // This is shown only when the end of the reached limit is known.
            if (q.EstAtteint && q.AtteintJusqua is { } atteint) {
                y += this.DrawParagraph(g, string.Format(Translator.Translate(StringResources.GetString7463()), TextFormatter.FormatRelative(atteint)),
                    this.chiffre, Palette2.Rouge, x, y, largeur) + this.Px(6);
            }
            var message = q.Message;
            // The raw message appears only when the data is not up to date.
            if (message != null && !aJour) {
                y += this.DrawParagraph(g, Translator.Translate(message), this.petite, Palette2.TexteDiscret, x, y, largeur) + this.Px(6);
            }
        }
        // The command is right-aligned in the footer. Its hit rectangle is padded by 4 px on each
        // side and 3 px above, which makes it easier to hover than the text itself.
        var commande = Translator.Translate(QuotaService.GetLoginCommandLabel(ia));
        var largeurCommande = MeasureWidth(commande, this.petite);
        this.lien = new Rectangle(x + largeur - largeurCommande - this.Px(4), y - this.Px(3),
            largeurCommande + this.Px(8), LineHeight(this.petite) + this.Px(6));
        // The update text is clipped with an ellipsis Px(12) before the command so they never
        // overlap.
        this.DrawLine(g, DescribeUpdate(q), this.petite, Palette2.TexteDiscret, x, y, Math.Max(10, largeur - largeurCommande - this.Px(12)));
        // Hovering switches the command to the plain text colour; OnMouseMove triggers the
        // repaint.
        this.DrawLine(g, commande, this.petite, this.surLien ? Palette2.Texte : Color.FromArgb(125, 165, 235), x + largeur - largeurCommande, y);
        y += LineHeight(this.petite) + this.Px(12);
        return y;
    }

    /// <summary>Une barre à coins ronds.</summary>
    private static void DrawBar(Graphics g, Rectangle zone, double pourcent, Color couleur) {
        // A radius of half the height gives the bar fully round ends.
        var rayon = zone.Height / 2F;
        using (var fondPiste = new SolidBrush(Palette2.Piste)) {
            // La piste aussi bordée : elle doit laisser voir que la valeur
            // ronde serre le bord jusqu'au bout.
            using (var chemin = PathHelper.CreateRoundedRect(new RectangleF(zone.X, zone.Y, zone.Width - 0.5F, zone.Height - 0.5F), rayon)) {
                g.FillPath(fondPiste, chemin);
            }
        }
        // Zero or negative values leave just the empty track.
        if (pourcent <= 0) {
            return;
        }
        // The fill is capped at 100 % and is never shorter than the bar height, so the round cap
        // stays whole. For example, with width 276 and height 6, 1 % gives 2.76, which becomes 6,
        // and 50 % gives 138.
        var rempli = (float)Math.Max(zone.Height, zone.Width * Math.Min(100, pourcent) / 100);
        using (var pinceau = new SolidBrush(couleur))
        using (var forme = PathHelper.CreateRoundedRect(new RectangleF(zone.X, zone.Y, rempli - 0.5F, zone.Height - 0.5F), rayon)) {
            g.FillPath(pinceau, forme);
        }
    }

    protected override void OnPaint(PaintEventArgs e) {
        try {
            var g = e.Graphics;
            // The parent's colour fills the area outside the rounded corners.
            g.Clear(this.Parent?.BackColor ?? Palette2.Fond);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var fond = new SolidBrush(this.BackColor)) {
                using (var cadre = PathHelper.CreateRoundedRect(new RectangleF(0, 0, this.Width - 1, this.Height - 1), 9)) {
                    g.FillPath(fond, cadre);
                }
            }
            // The outline is white at alpha 22, a faint edge over the card background.
            using (var bord = new Pen(Color.FromArgb(22, 255, 255, 255))) {
                using (var contour = PathHelper.CreateRoundedRect(new RectangleF(0.5F, 0.5F, this.Width - 2, this.Height - 2), 8)) {
                    g.DrawPath(bord, contour);
                }
            }
            // Le filet à la couleur de l&apos;IA : c&apos;est lui qui distingue un bloc
            // d&apos;un autre d&apos;un coup d&apos;œil.
            var teinte = BenchmarkData.ProviderColor(this.CurrentProvider);
            // A 2 px stripe runs across the top, inset by the corner radius on each side, with a
            // width of at least 2.
            var filet = new RectangleF(RayonCoins, 0, Math.Max(2, this.Width - RayonCoins * 2), 2);
            // Le filet d&apos;identité : évanescent aux deux bouts.
            using (var degrade = new LinearGradientBrush(filet, Color.Transparent, Color.Transparent, 0F)) {
                // The stripe is transparent at both ends and reaches alpha 150 between 15 % and 85
                // % of its length.
                degrade.InterpolationColors = new ColorBlend {
                    Colors = [Color.FromArgb(0, teinte), Color.FromArgb(150, teinte),
                        Color.FromArgb(150, teinte), Color.FromArgb(0, teinte)],
                    Positions = [0F, 0.15F, 0.85F, 1F]
                };
                g.FillRectangle(degrade, filet);
            }

            // Le bord de la valeur qui vient de bouger : fondu, deux secondes,
            // mais jamais coupé d'un coup quand elle y reste.
            var lueur = this.GlowIntensity();
            if (lueur > 0) {
                // The alpha scales with intensity, 210 at full and 105 at 0.5; the pen is 2 px
                // scaled by dpi, never thinner than 1.5.
                using (var crayon = new Pen(Color.FromArgb((int)(210 * lueur), teinte), Math.Max(1.5F, 2 * this.ScreenDpi / 96F))) {
                    using (var contourLueur = PathHelper.CreateRoundedRect(new RectangleF(1, 1, this.Width - 3, this.Height - 3), 8)) {
                        g.DrawPath(crayon, contourLueur);
                    }
                }
            }

            // The content is drawn last, on top of the frame; this pass also refreshes lien for
            // the mouse handlers.
            this.LayoutContent(g);
        } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or ExternalException) {
            // Dessiner hors écran, ce n&apos;est pas une amende.
        }
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        // The card repaints only when the hover state changes, not on every mouse move.
        var dessus = this.lien.Contains(e.Location);
        if (dessus == this.surLien) {
            return;
        }
        this.surLien = dessus;
        this.Cursor = dessus ? Cursors.Hand : Cursors.Default;
        this.Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e) {
        base.OnMouseLeave(e);
        // Leaving the control while over the command resets the hover colour and the cursor.
        if (this.surLien) {
            this.surLien = false;
            this.Cursor = Cursors.Default;
            this.Invalidate();
        }
    }

    protected override void OnMouseClick(MouseEventArgs e) {
        base.OnMouseClick(e);
        // Only left clicks inside the command rectangle act; if no settings were stored, they are
        // loaded from disk.
        if (e.Button == MouseButtons.Left && this.lien.Contains(e.Location) && this.quota != null) {
            QuotaService.OpenLoginProcess(this.config ?? AppSettings.LoadSettings(), this.quota.Assistant);
        }
    }

    /// <summary>
    /// Releases the four fonts and the glow timer, if one was created.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            this.nom.Dispose();
            this.normale.Dispose();
            this.petite.Dispose();
            this.chiffre.Dispose();
            this.eclat?.Dispose();
        }
        base.Dispose(disposing);
    }

    private void OnGlowTick(object? sender, EventArgs e) {
        // The timer stops once the intensity reaches zero, but the Invalidate still runs so the
        // final frame erases the glow.
        if (this.GlowIntensity() <= 0) {
            this.eclat!.Stop();
        }
        this.Invalidate();
    }
}
