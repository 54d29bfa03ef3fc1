/*
 * Builds a fixed-size welcome dialog whose size comes from a single top-down FlowLayoutPanel: a
 * title, a subtitle, an orange header card, a numbered step list, a note and a row of two buttons.
 * The first button sets DialogResult.OK and is the Enter key's target. The second opens a shell
 * target and reports any exception. All text goes through Translator.Translate. The two nested
 * controls compute their own height from their wrapped text whenever their width changes, and they
 * paint with the same measurements, so sizing and painting must stay in step.
 */
using System.Diagnostics;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace Dashboard;

internal sealed class WelcomeForm : Form
{
    public WelcomeForm()
    {
        Text = Translator.Translate(StringResources.ahf());
        Icon = Palette2.Icone;
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        Font = new Font(StringResources.GetString162(), 10f);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        // With GrowAndShrink the form takes exactly the size of its content. It cannot be resized
        // by the user.
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // WrapContents false keeps every child in one column. AutoSize lets that column grow to
        // its tallest content.
        var flux = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoSize = true, Padding = new Padding(28, 24, 28, 20)
        };
        flux.Controls.Add(CreateLabel(StringResources.ahG(), 19f, Color.White, bold: true, dessous: 4));
        flux.Controls.Add(CreateLabel(StringResources.ahg(), 10.5f, Palette2.TexteDiscret, dessous: 16));
        // Setting Width in the initializer fires OnSizeChanged, which is where the card computes
        // its height. A card with no width set would keep its default height.
        flux.Controls.Add(new TitleCard(Translator.Translate(StringResources.ahH()), Translator.Translate(StringResources.ahh())) { Width = Largeur, Margin = new Padding(0, 0, 0, 18) });

        flux.Controls.Add(new StepList([(StringResources.ahI(), StringResources.ahi()), (StringResources.ahJ(), StringResources.ahj()), (StringResources.ahK(), StringResources.ahk())])
        { Width = Largeur, Margin = new Padding(0, 0, 0, 10) });
        flux.Controls.Add(CreateLabel(StringResources.ahL(), 9f, Palette2.TexteDiscret, dessous: 18));

        var ouvrir = Palette2.CreateBarButton(Translator.Translate(StringResources.ahl()), 270, Confirmer);
        ouvrir.BackColor = Palette2.Bleu; ouvrir.FlatAppearance.BorderColor = Palette2.Bleu;
        ouvrir.ForeColor = Color.White; ouvrir.Height = 40; ouvrir.Margin = new Padding(0, 0, 10, 0);
        // UseShellExecute lets the system open the target with its default handler. Any exception
        // is passed to ErrorReporter instead of escaping the click handler.
        var local = Palette2.CreateBarButton(Translator.Translate(StringResources.ahM()), 190, delegate { try { Process.Start(new ProcessStartInfo(StringResources.bNz()) { UseShellExecute = true }); } catch (Exception ex) { ErrorReporter.Report(ex, true); } });
        local.Height = 40; local.Margin = System.Windows.Forms.Padding.Empty;
        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = System.Windows.Forms.Padding.Empty };
        actions.Controls.AddRange([ouvrir, local]);
        flux.Controls.Add(actions);
        Controls.Add(flux);
        // Makes Enter act like a click on the open button.
        AcceptButton = ouvrir;
    }

    /// <summary>
    /// Shared by the header card's fill, border and badge, at different alpha levels.
    /// </summary>
    private static readonly Color Orange = Color.FromArgb(232, 140, 90);

    /// <summary>
    /// The MaximumSize width of Largeur with height 0 makes the label wrap at that width and grow
    /// freely in height. bold switches to the other font resource, and dessous sets the bottom
    /// margin.
    /// </summary>
    internal static Label CreateLabel(string texte, float taille, Color couleur, bool bold = false, int dessous = 8) => new()
    {
        Text = Translator.Translate(texte), AutoSize = true, MaximumSize = new Size(Largeur, 0), ForeColor = couleur,
        Font = new Font(bold ? StringResources.GetString164() : StringResources.GetString162(), taille), Margin = new Padding(0, 0, 0, dessous)
    };

    /// <summary>
    /// Setting DialogResult closes a dialog shown with ShowDialog and returns OK to the caller.
    /// </summary>
    private void Confirmer(object? sender, EventArgs e) => DialogResult = DialogResult.OK;

    /// <summary>Carte d'en-tête orange : pastille, titre et détail.</summary>
    private sealed class TitleCard : Control
    {
        /// <summary>
        /// Static fonts are shared by every card and live as long as the process.
        /// </summary>
        private static readonly Font PoliceTitre = new(StringResources.GetString164(), 12f);
        private static readonly Font PoliceDetail = new(StringResources.GetString162(), 9.5f);

        private readonly string titre;
        private readonly string detail;

        public TitleCard(string titre, string detail)
        {
            this.titre = titre;
            this.detail = detail;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Height is 18 (top) + wrapped title + wrapped detail + 18 (bottom), wrapped at Width
            // − 70: 58 px of left space for the badge and 12 px on the right. For example, a 22 px
            // title and a 40 px detail give 98. Setting Height fires this handler again, but then
            // Height already equals total, so the calls stop.
            var total = 18 + TextRenderer.MeasureText(titre, PoliceTitre, new Size(Width - 70, 0), TextFormatFlags.WordBreak).Height
                + TextRenderer.MeasureText(detail, PoliceDetail, new Size(Width - 70, 0), TextFormatFlags.WordBreak).Height + 18;
            if (Height != total) Height = total;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Clearing to the parent's colour lets the rounded corners blend into the background.
            var g = e.Graphics; g.Clear(Parent?.BackColor ?? Palette2.Fond);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The half-pixel offset and the 1.5 px shrink keep the 1 px border inside the
            // control's bounds.
            using (var cadre = PathHelper.CreateRoundedRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 10f))
            using (var fond = new SolidBrush(Color.FromArgb(48, Orange)))
            using (var bord = new Pen(Color.FromArgb(150, Orange)))
            {
                g.FillPath(fond, cadre);
                g.DrawPath(bord, cadre);
            }
            using (var pastille = new SolidBrush(Orange)) g.FillEllipse(pastille, 16, 16, 28, 28);
            // The icon font is created for each paint and disposed right after.
            using (var policeIcone = new Font(StringResources.fD(), 13f))
                TextCapture.DrawText(g, StringResources.FW(), policeIcone, new Rectangle(16, 16, 28, 28), Color.FromArgb(40, 24, 16), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // Measured the same way as in OnSizeChanged, so the detail starts 2 px below the title
            // (16 + h versus 18 + h).
            var h = TextRenderer.MeasureText(titre, PoliceTitre, new Size(Width - 70, 0), TextFormatFlags.WordBreak).Height;
            TextCapture.DrawText(g, titre, PoliceTitre, new Rectangle(58, 16, Width - 70, h), Color.FromArgb(255, 214, 186), TextFormatFlags.WordBreak);
            TextCapture.DrawText(g, detail, PoliceDetail, new Rectangle(58, 18 + h, Width - 70, Height), Color.FromArgb(225, 214, 206), TextFormatFlags.WordBreak);
        }
    }

    /// <summary>Étapes du parcours, numérotées d'un cercle bleu.</summary>
    private sealed class StepList : Control
    {
        private static readonly Font PoliceTitre = new(StringResources.GetString164(), 10.5f);
        private static readonly Font PoliceDetail = new(StringResources.GetString162(), 9.5f);
        private static readonly Font PoliceNumero = new(StringResources.GetString164(), 10f);

        private readonly (string Titre, string Detail)[] etapes;

        public StepList((string titre, string detail)[] étapes)
        {
            // Titles and details are translated once, here, and not on each paint.
            etapes = [.. étapes.Select(x => (Translator.Translate(x.titre), Translator.Translate(x.detail)))];
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        /// <summary>
        /// One step's block height: wrapped title plus wrapped detail at Width − 50, plus 16. Both
        /// sizing and painting use it, so their layouts agree.
        /// </summary>
        private int Hauteur(int i) => TextRenderer.MeasureText(etapes[i].Titre, PoliceTitre, new Size(Width - 50, 0), TextFormatFlags.WordBreak).Height
            + TextRenderer.MeasureText(etapes[i].Detail, PoliceDetail, new Size(Width - 50, 0), TextFormatFlags.WordBreak).Height + 16;

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // For example, three blocks of 60, 70 and 50 give a height of 180.
            var total = Enumerable.Range(0, etapes.Length).Sum(Hauteur);
            if (Height != total) Height = total;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.Clear(Parent?.BackColor ?? Palette2.Fond);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var y = 0;
            for (var i = 0; i < etapes.Length; i++)
            {
                var bloc = Hauteur(i);
                // The connector runs from just below the circle (y + 30) to 2 px into the next
                // block. It is skipped for the last step.
                if (i < etapes.Length - 1) using (var trait = new Pen(Color.FromArgb(70, Palette2.Bleu), 2f)) g.DrawLine(trait, 14, y + 30, 14, y + bloc + 2);
                // The first circle is fully opaque and later ones use alpha 170, which sets the
                // first step apart.
                using (var cercle = new SolidBrush(Color.FromArgb(i == 0 ? 255 : 170, Palette2.Bleu))) g.FillEllipse(cercle, 1, y + 2, 26, 26);
                TextCapture.DrawText(g, (i + 1).ToString(), PoliceNumero, new Rectangle(1, y + 2, 26, 26), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                var h = TextRenderer.MeasureText(etapes[i].Titre, PoliceTitre, new Size(Width - 50, 0), TextFormatFlags.WordBreak).Height;
                TextCapture.DrawText(g, etapes[i].Titre, PoliceTitre, new Rectangle(42, y + 4, Width - 50, h), Color.White, TextFormatFlags.WordBreak);
                TextCapture.DrawText(g, etapes[i].Detail, PoliceDetail, new Rectangle(42, y + 6 + h, Width - 50, bloc), Palette2.TexteDiscret, TextFormatFlags.WordBreak);
                y += bloc;
            }
        }
    }

    /// <summary>
    /// A shared width for the labels' wrap limit, the header card and the step list.
    /// </summary>
    private const int Largeur = 560;
}
