/*
 * Builds a single-instance dialog that shows fixed measurements (a label, a duration in seconds, a
 * cost in USD and a count of passed tests) as two tables, followed by a list of label/text rows
 * and a note. The constructor stacks its controls into one vertically scrolling panel above a
 * footer bar, using the helpers Label, Section and Tableau. ShowOrActivate is the only way in. It
 * relies on the static field ouverte, which the FormClosed handler clears. Most display text
 * passes through Translator.Translate before it is shown.
 */
using System.Drawing;
using System.Windows.Forms;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace Dashboard;

/// <summary>
/// Fenêtre qui présente les mesures du banc : durée, coût et tests réussis de
/// chaque niveau, sur des exercices faciles puis difficiles, avec la méthode.
/// </summary>
internal sealed class ResultsWindow : Form
{
    /// <summary>
    /// Vert marks full passes and one note, Orange marks bars for partial results and another note,
    /// and Rouge marks partial result text.
    /// </summary>
    private static readonly Color Vert = Color.FromArgb(95, 208, 104);
    private static readonly Color Orange = Color.FromArgb(255, 170, 70);
    private static readonly Color Rouge = Color.FromArgb(235, 100, 100);

    /// <summary>
    /// Every row here has Justes = 2, so all of these rows draw blue bars and green results. The
    /// rows are scaled against a 15 s maximum, so 14.5 s gives 14.5 / 15 × 190 ≈ 183 px.
    /// </summary>
    private static readonly Mesure[] Faciles =
    [
        new(StringResources.GetString446(), 6.4, 0.014, 2), new(StringResources.GetString447(), 6.1, 0.010, 2),
        new(StringResources.GetString448(), 7.9, 0.011, 2),
        new(StringResources.GetString449(), 14.5, 0.022, 2),
    ];

    /// <summary>
    /// These rows are scaled against 300 s. The first row (50.3 s, 1 test) gets a 31 px orange bar
    /// and red text. The second row (249.6 s) crosses the 100 s threshold, so it is shown as 249.6
    /// / 60 = 4.16 minutes.
    /// </summary>
    private static readonly Mesure[] Difficiles =
    [
        new(StringResources.GetString446(), 50.3, 0.073, 1),
        new(StringResources.GetString449(), 249.6, 0.434, 2),
    ];

    /// <summary>Une mesure : un modèle à un niveau d'effort, sa durée, son coût, ses tests passés.</summary>
    private sealed record Mesure(string Niveau, double Secondes, double CostUsd, int Justes);

    /// <summary>
    /// Holds the live window, or null once that window has closed.
    /// </summary>
    private static ResultsWindow? ouverte;

    /// <summary>Affiche la fenêtre, ou la ramène si elle est déjà ouverte.</summary>
    public static void ShowOrActivate()
    {
        // The pattern only matches a non-null instance that is not disposed, so a window that was
        // closed but not yet cleared is not reused.
        if (ouverte is { IsDisposed: false })
        {
            ouverte.Activate();
            return;
        }
        ouverte = new ResultsWindow();
        ouverte.Show();
    }

    /// <summary>
    /// The constructor is private, so ShowOrActivate controls how many instances exist.
    /// </summary>
    private ResultsWindow()
    {
        Text = Translator.Translate(StringResources.GetString5187());
        Icon = Palette2.Icone; Font = new Font(StringResources.GetString162(), 10f);
        BackColor = Palette2.Fond; ForeColor = Palette2.Texte;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false; MinimizeBox = MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(640, 800);
        // Clearing the field on close makes the next ShowOrActivate call build a fresh window.
        FormClosed += (_, _) => ouverte = null;

        // With WrapContents off, the top-down flow never wraps into a second column, so content
        // that grows taller than the client area scrolls vertically.
        var page = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoScroll = true,
            Padding = new Padding(28, 22, 20, 10), BackColor = Palette2.Fond,
        };
        page.Controls.Add(Label(StringResources.GetString5187(), 19f, Color.White, FontStyle.Bold, 2));
        page.Controls.Add(Label(StringResources.GetString5188(), 10.5f, Palette2.TexteDiscret, FontStyle.Regular, 14, 560));
        page.Controls.Add(Section(StringResources.GetString5189(), StringResources.GetString5190()));
        // The second and third arguments are the duration and cost maxima that the bars are scaled
        // against.
        page.Controls.Add(Tableau(Faciles, 15, 0.025));
        page.Controls.Add(Label(StringResources.GetString5191(), 9.5f, Vert, FontStyle.Regular, 12, 560));
        page.Controls.Add(Section(StringResources.GetString5192(), StringResources.GetString5193()));
        page.Controls.Add(Tableau(Difficiles, 300, 0.50));
        page.Controls.Add(Label(StringResources.GetString5194(), 9.5f, Orange, FontStyle.Regular, 12, 560));
        page.Controls.Add(Section(StringResources.GetString5195(), null));
        // Each tuple becomes one row: a short label followed by its translated explanation.
        foreach (var (etiquette, texte) in new[]
        {
            (StringResources.GetString446(), StringResources.GetString5196()),
            (StringResources.GetString447(), StringResources.GetString5197()),
            (StringResources.GetString448(), StringResources.GetString5198()),
            (StringResources.GetString450(), StringResources.GetString5199()),
            (StringResources.GetString449(), StringResources.GetString5200()),
        })
        {
            var rangee = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 3),
            };
            // The fixed 70 px width keeps every explanation starting in the same column.
            rangee.Controls.Add(new Label
            {
                Text = etiquette, AutoSize = false, Width = 70, Height = 22,
                Font = new Font(StringResources.GetString164(), 10f), ForeColor = Color.White,
                Margin = new Padding(0, 0, 8, 0),
            });
            // A MaximumSize height of 0 leaves the height free, so text longer than 480 px wraps
            // onto more lines.
            rangee.Controls.Add(new Label
            {
                Text = Translator.Translate(texte), AutoSize = true, MaximumSize = new Size(480, 0),
                ForeColor = Palette2.Texte, Margin = new Padding(0, 2, 0, 0),
            });
            page.Controls.Add(rangee);
        }
        page.Controls.Add(Label(StringResources.GetString5201(),
            8.5f, Palette2.TexteDiscret, FontStyle.Regular, 14, 560));

        // Fermer, dans le même style que les autres fenêtres du crew.
        var boutonFermer = Palette2.Bouton(Translator.Translate(StringResources.GetString246()), 110, (_, _) => Close());
        // RightToLeft flow places the close button against the footer's right edge.
        var pied = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 54,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(16, 10, 16, 0), BackColor = Palette2.Barre,
        };
        pied.Controls.Add(boutonFermer);
        // Setting CancelButton lets the Escape key close the window as well.
        CancelButton = boutonFermer;
        // This spacer leaves blank space below the last note when the page is scrolled to its end.
        page.Controls.Add(new Panel { Height = 24, Width = 10, Margin = Padding.Empty });

        // The footer is added after the page, so WinForms docks it first at the bottom and the
        // filled page takes only the space left above it.
        Controls.Add(page);
        Controls.Add(pied);
        // Resetting the scroll position on Shown makes the page open at its top.
        Shown += (_, _) => page.AutoScrollPosition = Point.Empty;
    }

    /// <summary>
    /// A largeur of 0 gives a MaximumSize width of 0, which means no width limit, so the label
    /// stays on one line.
    /// </summary>
    private static Label Label(string texte, float taille, Color couleur,
                              FontStyle style, int espaceDessous, int largeur = 0)
        => new()
        {
            Text = Translator.Translate(texte), AutoSize = true, MaximumSize = new Size(largeur, 0),
            ForeColor = couleur, Font = new Font(StringResources.GetString162(), taille, style),
            Margin = new Padding(0, 0, 0, espaceDessous),
        };

    /// <summary>Un titre de section avec son explication.</summary>
    private static Control Section(string titre, string? detail)
    {
        // Builds a title label, plus a wrapped detail label only when detail is non-null.
        var cadre = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true,
            WrapContents = false, Margin = new Padding(0, 10, 0, 4),
        };
        cadre.Controls.Add(new Label
        {
            Text = Translator.Translate(titre), AutoSize = true, Font = new Font(StringResources.GetString164(), 12f),
            ForeColor = Color.White, Margin = new Padding(0, 0, 0, 1),
        });
        if (detail is not null)
        {
            cadre.Controls.Add(new Label
            {
                Text = Translator.Translate(detail), AutoSize = true, MaximumSize = new Size(560, 0),
                Font = new Font(StringResources.GetString162(), 9f), ForeColor = Palette2.TexteDiscret,
                Margin = new Padding(0, 0, 0, 4),
            });
        }
        return cadre;
    }

    /// <summary>La table des mesures : une ligne par palier, avec sa durée et son coût bruts.</summary>
    private static Control Tableau(Mesure[] lignes, double tempsMax, double coutMax)
    {
        // The grid has five fixed-width columns. Cells fill in the order they are added, so the
        // header and each measurement must add exactly five controls, or later cells shift into
        // the wrong columns.
        var grille = new TableLayoutPanel
        {
            ColumnCount = 5, AutoSize = true,
            Margin = new Padding(0, 0, 0, 6),
            BackColor = Color.FromArgb(36, 37, 42), Padding = new Padding(12, 8, 12, 4),
        };
        foreach (var largeur in new[] { 64, 200, 70, 70, 90 })
            grille.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, largeur));
        foreach (var entete in new[] { StringResources.GetString939(), StringResources.GetString3642(), StringResources.GetString138(), StringResources.GetString3638(), StringResources.GetString5202() })
            grille.Controls.Add(new Label
            {
                Text = Translator.Translate(entete), AutoSize = true, Font = new Font(StringResources.GetString162(), 8.5f),
                ForeColor = Palette2.TexteDiscret, Margin = new Padding(0, 0, 0, 4),
            });

        foreach (var (niveau, secondes, usd, justes) in lignes)
        {
            // Only exactly 2 passed tests counts as a win; any other count takes the partial
            // colours.
            bool gagne = justes == 2;
            grille.Controls.Add(new Label
            {
                Text = niveau, AutoSize = true, Font = new Font(StringResources.GetString164(), 10f),
                ForeColor = Color.White, Margin = new Padding(0, 3, 0, 3),
            });
            // Bar width is proportional within the 200 px column, scaled to a 190 px maximum with
            // a 6 px floor. For example, 6.4 / 15 × 190 = 81.06 gives 81 px. A value above
            // tempsMax would produce a bar wider than 190 px.
            grille.Controls.Add(new Panel
            {
                Height = 12, Width = Math.Max(6, (int)(secondes / tempsMax * 190)),
                BackColor = gagne
                    ? Color.FromArgb(120, 170, 255)
                    : Orange,
                Margin = new Padding(0, 8, 0, 8),
            });
            // Durations of 100 s or more are divided by 60 and given the minutes format and
            // suffix; shorter ones keep seconds.
            grille.Controls.Add(new Label
            {
                Text = secondes >= 100
                    ? (secondes / 60).ToString(StringResources.GetString387()) + StringResources.GetString2293()
                    : secondes.ToString(StringResources.GetString236()) + StringResources.GetString2189(),
                AutoSize = true, Margin = new Padding(0, 3, 0, 3),
            });
            grille.Controls.Add(new Label
            {
                Text = usd.ToString(StringResources.GetString2090()) + StringResources.GetString1208(),
                AutoSize = true, Margin = new Padding(0, 3, 0, 3),
            });
            // A win shows a single fixed string. Otherwise the text is built around the passed
            // count and then translated, and it is coloured red.
            grille.Controls.Add(new Label
            {
                Text = Translator.Translate(gagne ? StringResources.GetString5204() : StringResources.GetString2699() + justes + StringResources.GetString5203()),
                AutoSize = true, Font = new Font(StringResources.GetString164(), 10f),
                ForeColor = gagne ? Vert : Rouge,
                Margin = new Padding(0, 3, 0, 3),
            });
        }
        return grille;
    }
}
