/*
 * Paints a scrollable activity dashboard onto one owner-drawn child canvas and turns clicks on it
 * into state changes. Each paint rebuilds the list of clickable rectangles in unzoomed
 * coordinates. It then draws a header, a bar chart with its legend, period buttons and per-folder
 * activity rows, plus a seven-day chart and the latest sessions when a listed folder is selected.
 * Mouse handlers map the cursor back through the zoom factor, run the matching zone's action and
 * invalidate, so the new state appears on the next paint. The canvas height is measured while
 * painting and applied afterwards through a posted resize, while a 30-second timer and
 * usage-tracker changes trigger repaints.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using App.Drawing;
using ClaudeRunner;
using Dashboard;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

/// <summary>
/// Le tableau d'activité : une toile unique peinte en GDI+. Les zones cliquables sont recensées
/// dans <see cref="zones"/> pendant le dessin — en coordonnées logiques, divisées par le facteur
/// de zoom — et le clic sur la toile cherche celle qui contient le point cliqué.
/// </summary>
internal sealed class ActivityPanel : Panel
{
    /// <summary>Les quatre périodes offertes par l'activité ; <c>null</c> = depuis le début.</summary>
    private static readonly (string Code, int? Jours)[] Periodes =
    [
        ("OJourdhui", 0),
        ("A7", 7),
        ("A30", 30),
        ("Tout", null),
    ];

    /// <summary>
    /// Called anew on every paint and enumerated once per paint, so the project list is never
    /// cached between frames.
    /// </summary>
    private readonly Func<IEnumerable<Project>> projets;
    private readonly CanvasControl toile;
    /// <summary>
    /// Rebuilt on each paint, so hit-testing and the hand cursor only reflect the last painted
    /// frame.
    /// </summary>
    private readonly List<(RectangleF Zone, Action Action)> zones = [];
    private readonly Font gras = new(StringResources.GetString164(), 9.5f);
    private readonly Font normal = new(StringResources.GetString162(), 9f);
    private readonly Font petit = new(StringResources.GetString162(), 8.5f);
    private readonly Font petitGras = new(StringResources.GetString164(), 8.5f);
    /// <summary>
    /// Index into Periodes; it starts at 1, the seven-day entry, and only the period buttons change
    /// it.
    /// </summary>
    private int periode = 1;
    /// <summary>
    /// Folder key of the highlighted row, compared ignoring case everywhere; null means no row is
    /// selected.
    /// </summary>
    private string? choisi;

    /// <summary>Sur la couleur de fond par défaut, le décor commun peint d'abord le fond.</summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // The decorated backdrop replaces the default background only while the color is still the
        // default one and the painter reports that it drew.
        if (BackColor.ToArgb() == Palette2.Fond.ToArgb() && BackdropPainter.PaintIfDecorated(e.Graphics, this))
        {
            return;
        }

        base.OnPaintBackground(e);
    }

    /// <summary>Le défilement repeint la toile.</summary>
    protected override void OnScroll(ScrollEventArgs e)
    {
        base.OnScroll(e);
        toile.Invalidate();
    }

    /// <summary>La molette fait défiler le panneau : la toile est repeinte.</summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        toile.Invalidate();
    }

    internal ActivityPanel(Func<IEnumerable<Project>> projets)
    {
        this.projets = projets;
        // AutoScroll lets the panel scroll once the canvas grows taller than the panel's client
        // area.
        AutoScroll = true;
        BackColor = Palette2.Fond;
        toile = new CanvasControl { BackColor = Palette2.Fond, Location = Point.Empty };
        Controls.Add(toile);
        toile.Paint += Peindre;
        toile.MouseDown += Cliquer;
        toile.MouseMove += DeplacerSouris;
        // This subscription and the timer below are both undone in the Disposed handler.
        UsageTracker.Change += ActualiserToile;

        // Repaints every 30 seconds so time-relative text, such as the countdown in the header,
        // stays current without other events.
        var minute = new System.Windows.Forms.Timer { Interval = 30_000 };
        minute.Tick += ActualiserToile;
        minute.Start();
        Disposed += (_, _) =>
        {
            UsageTracker.Change -= ActualiserToile;
            minute.Dispose();
            // The four fonts belong to this panel and are released together with it.
            foreach (var f in new[] { gras, normal, petit, petitGras })
            {
                f.Dispose();
            }
        };
        // A panel resize passes the current canvas height, so it only brings the canvas width in
        // line with the client width.
        Resize += ReadapterHauteur;
    }

    /// <summary>
    /// Surligne le projet choisi et redessine la toile.
    /// </summary>
    public void SelectProject(string? dossier)
    {
        choisi = dossier;
        toile.Invalidate();
    }

    /// <summary>
    /// Redessine la toile depuis le fil de l'interface quand l'historique change.
    /// </summary>
    private void ActualiserToile()
    {
        // BeginInvoke needs a window handle and queues the invalidate onto the UI thread; the call
        // is skipped before the handle exists or after disposal.
        if (IsHandleCreated && !IsDisposed)
        {
            BeginInvoke(new Action(toile.Invalidate));
        }
    }

    /// <summary>La toile prend la largeur du panneau et la hauteur demandée (10 au moins).</summary>
    private void ReadapterHauteur(int hauteur)
    {
        // Width always follows the panel; only the height is requested, and a request of 5 becomes
        // 10.
        int largeur = ClientSize.Width;
        if (toile.Width != largeur || toile.Height != hauteur)
        {
            toile.Size = new Size(largeur, Math.Max(hauteur, 10));
        }
    }

    private void Peindre(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        // Everything after this is drawn in logical units, and widths are divided by the same
        // factor so the layout fills the canvas at any zoom.
        g.ScaleTransform(ZoomState.Facteur, ZoomState.Facteur);
        // Cleared before drawing so the zones always match the frame being painted.
        zones.Clear();

        List<Project> projets = this.projets().ToList();
        float largeur = toile.Width / ZoomState.Facteur;
        // marge is the usable content width, leaving 12 logical units on each side.
        float marge = largeur - 24;
        float y = 8;

        Texte(g, Translator.Translate("Aujourdhui"), gras, Palette2.Texte, 12, y);
        // Shown only while the session's second item lies in the future, right-aligned 12 units
        // from the edge.
        if (UsageTracker.Session is { } courante && courante.Item2 > DateTimeOffset.Now)
        {
            string attente = Translator.Translate(courante.Item1.ToString(StringResources.GetString236()) + "m · reprise dans " + TextFormatter.FormatTimestamp(courante.Item2) + " (" + TextFormatter.FormatDuration(courante.Item2 - DateTimeOffset.Now) + ")");
            SizeF taille = g.MeasureString(attente, petit);
            Texte(g, attente, petit, Palette2.TexteDiscret, largeur - 12 - taille.Width, y + 2);
        }

        y += 24;

        // The returned entries drive both the empty-chart message and the legend, which returns
        // the y just below itself.
        List<(string Cle, string Nom, double Points, Color Couleur)> filtres = ChartRenderer.DrawBarChart(g,
            new RectangleF(12, y, marge, 20), choisi, projets, null, petitGras, petit);
        if (filtres.Count == 0)
        {
            Texte(g, Translator.Translate("AucuneTechnique"), petit, Palette2.TexteDiscret, 20, y + 3);
        }

        y = ChartRenderer.DrawLegend(g, filtres, 12, y + 28, marge, petit, petitGras, choisi) + 12;

        float x = 12;
        // Buttons go left to right, each 18 units wider than its label and 6 apart; numero
        // captures the index so each lambda sets its own period.
        for (int i = 0; i < Periodes.Length; i++)
        {
            int numero = i;
            string etiquette = Translator.Translate(Periodes[i].Code);
            SizeF etat = g.MeasureString(etiquette, petitGras);
            float taille = etat.Width + 18;
            RectangleF zone = new(x, y, taille, 24);
            using (SolidBrush fond = new(i == periode ? Color.FromArgb(52, 86, 150) : Palette2.FondBloc))
            {
                EffortDialog.FillRounded(g, fond, zone, 7);
            }

            Texte(g, etiquette, petitGras, i == periode ? Color.White : Palette2.TexteDiscret, x + 9, y + 4);
            zones.Add((zone, () => periode = numero));
            x += taille + 6;
        }

        y += 34;
        // The start is today's midnight moved back Jours-1 days, so 7 covers today and the six
        // days before it, 0 means today only, and the all-time entry passes null.
        DateTimeOffset? depuis = Periodes[periode].Jours is int nombre ? new DateTimeOffset(DateTime.Today.AddDays(-Math.Max(0, nombre - 1))) : null;
        IEnumerable<TaskRecord> historique = UsageTracker.RecordsSince(depuis).ToList();
        // Records are grouped by folder ignoring case, named after the group's last record,
        // summed, and sorted so the busiest folder comes first.
        List<(string Dossier, string Nom, double Points)> activite = historique
            .GroupBy(o => o.Dossier, StringComparer.OrdinalIgnoreCase)
            .Select(groupe => (Dossier: groupe.Key, Nom: groupe.Last().DisplayName, Points: groupe.Sum(o => o.Points)))
            .OrderByDescending(o => o.Points)
            .ToList();
        double total = activite.Sum(o => o.Points);

        Texte(g, Translator.Translate("ActiviteRecente"), gras, Palette2.Texte, 12, y);
        if (total > 0)
        {
            // Points are divided by 100 before formatting; the second argument is true only for
            // the 30-day and all-time periods.
            string resume = ClaudeUsage.FormatPercentOfSession(total / 100.0) + " · " + ClaudeUsage.FormatSessionFraction(total / 100.0, Periodes[periode].Jours is not (0 or 7));
            SizeF taille = g.MeasureString(resume, petitGras);
            Texte(g, resume, petitGras, Palette2.TexteDiscret, largeur - 12 - taille.Width, y + 2);
        }

        y += 26;
        if (activite.Count == 0)
        {
            y += Taille(g, Translator.Translate("AucuneActivite"), petit, Palette2.TexteDiscret, 12, y, marge) + 8;
        }

        // The right-hand columns are measured first so bars stop before them: with largeur 400, an
        // "active" width of 30 and a widest points label of 40, finBarre is 400-12-30-40-22 = 296.
        float largeurActive = g.MeasureString("active", petit).Width;
        float pointsActifs = activite.Count > 0 ? activite.Max(o => g.MeasureString(ClaudeUsage.FormatPercentOfSession(o.Points / 100.0), petitGras).Width) : 0;
        float finBarre = largeur - 12 - largeurActive - pointsActifs - 22;
        foreach ((string dossier, string nom, double points) in activite)
        {
            Color couleur = ChartRenderer.GetProjectColor(dossier, projets);
            bool enSurbrillance = string.Equals(dossier, choisi, StringComparison.OrdinalIgnoreCase);
            RectangleF ligne = new(8, y - 3, marge + 8, 26);
            if (enSurbrillance)
            {
                using SolidBrush pinceau = new(Palette2.Selection);
                EffortDialog.FillRounded(g, pinceau, ligne, 6);
            }

            using (SolidBrush pastille = new(couleur))
            {
                g.FillEllipse(pastille, 12, y + 5, 10, 10);
            }

            string titre = TextFormatter.Truncate(ChartRenderer.ResolveDossierLabel(dossier, nom), 28);
            Texte(g, titre, enSurbrillance ? petitGras : petit, Palette2.Texte, 28, y + 1);
            // Bars start 40% into the content width, capped at 190 units past the margin; with
            // marge 376 the start is 162.4 and the rail is 296-162.4 = 133.6 wide.
            float debut = 12 + Math.Min(190, marge * 0.4f);
            double proportion = total > 0 ? points / total : 0;
            RectangleF rail = new(debut, y + 6, Math.Max(0, finBarre - debut), 8);
            // Rails narrower than 20 units are skipped, and the fill keeps a minimum width of 8 so
            // even a tiny share stays visible.
            if (rail.Width > 20)
            {
                using (SolidBrush fond = new(Palette2.Piste))
                {
                    EffortDialog.FillRounded(g, fond, rail, 4);
                }

                using (SolidBrush remplissage = new(couleur))
                {
                    EffortDialog.FillRounded(g, remplissage, rail with { Width = Math.Max(8, (float)(rail.Width * proportion)) }, 4);
                }
            }

            string decompte = ClaudeUsage.FormatPercentOfSession(points / 100.0);
            SizeF taillePoints = g.MeasureString(decompte, petitGras);
            Texte(g, decompte, petitGras, enSurbrillance ? Color.White : Palette2.Texte,
                largeur - 12 - largeurActive - 12 - taillePoints.Width, y + 1);
            // Shares above 0 but under 0.5 % are shown as "<0.5 %" instead of being formatted as a
            // number.
            string proportionTexte = proportion is > 0 and < 0.005 ? "<0.5 %" : (proportion * 100).ToString(StringResources.GetString236()) + " %";
            SizeF tailleProportion = g.MeasureString(proportionTexte, petit);
            Texte(g, proportionTexte, petit, Palette2.TexteDiscret, largeur - 12 - tailleProportion.Width, y + 1);
            // Clicking a row selects its folder, and clicking the already selected row clears the
            // selection.
            zones.Add((ligne, () => choisi = string.Equals(choisi, dossier, StringComparison.OrdinalIgnoreCase) ? null : dossier));
            y += 28;
        }

        // The detail section appears only when the selected folder has a row in the current
        // period; otherwise the hint text below is drawn.
        if (choisi != null && activite.Any(o => string.Equals(o.Dossier, choisi, StringComparison.OrdinalIgnoreCase)))
        {
            y += 8;
            // The detail uses every record of the folder from RecordsSince(null), independent of
            // the chosen period.
            List<TaskRecord> siennes = UsageTracker.RecordsSince(null).Where(o => string.Equals(o.Dossier, choisi, StringComparison.OrdinalIgnoreCase)).ToList();
            string nom = ChartRenderer.ResolveDossierLabel(choisi, siennes.LastOrDefault()?.DisplayName ?? StringResources.GetString138());
            Texte(g, Translator.Translate("« " + nom + " :"), gras, Palette2.Texte, 12, y);
            string historiqueComplet = Translator.Translate("Historique");
            SizeF taille = g.MeasureString(historiqueComplet, petit);
            Texte(g, historiqueComplet, petit, Palette2.TexteDiscret, largeur - 12 - taille.Width, y + 2);
            y += 40;

            Color couleur = ChartRenderer.GetProjectColor(choisi, projets);
            // Seven dates from six days ago through today, oldest first; each record counts on the
            // local date of its End.
            List<DateTime> jours = Enumerable.Range(0, 7).Select(decalage => DateTime.Today.AddDays(decalage - 6)).ToList();
            List<double> points = jours.Select(jour => siennes.Where(o => o.End.ToLocalTime().Date == jour).Sum(o => o.Points)).ToList();
            // The floor of 1 avoids dividing by zero on an empty week; bars scale to 70 units, so
            // 50 points in a week whose peak is 200 gives 17.5.
            double maximum = Math.Max(1, points.Max());
            float pas = marge / 7;
            for (int i = 0; i < 7; i++)
            {
                float hauteur = (float)(70 * points[i] / maximum);
                float mx = 12 + (i * pas);
                using (SolidBrush fond = new(Palette2.FondBloc))
                {
                    EffortDialog.FillRounded(g, fond, new RectangleF(mx + pas * 0.2f, y, pas * 0.6f, 70), 4);
                }

                // The background track is always drawn, but bars under half a unit are skipped.
                if (hauteur > 0.5f)
                {
                    using SolidBrush barre = new(couleur);
                    EffortDialog.FillRounded(g, barre, new RectangleF(mx + pas * 0.2f, y + 70 - hauteur, pas * 0.6f, hauteur), 4);
                }

                string etiquette = jours[i].ToString("dddd", Translator.Culture);
                SizeF tailleJour = g.MeasureString(etiquette, petit);
                Texte(g, etiquette, petit, Palette2.TexteDiscret, mx + (pas - tailleJour.Width) / 2, y + 70 + 2);
                if (points[i] > 0)
                {
                    string valeur = ClaudeUsage.FormatCost(points[i] / 100.0);
                    SizeF tailleValeur = g.MeasureString(valeur, petit);
                    Texte(g, valeur, petit, Palette2.Texte, mx + (pas - tailleValeur.Width) / 2, y + 70 - hauteur - tailleValeur.Height);
                }
            }

            y += 94;
            Texte(g, Translator.Translate("DernieresSessions"), petitGras, Palette2.Texte, 12, y);
            y += 20;
            // Takes the four sessions that ended most recently, although each line shows the
            // session's start time.
            foreach (TaskRecord session in siennes.OrderByDescending(o => o.End).Take(4))
            {
                string date = session.Start.ToLocalTime().ToString("dd/MM HH:mm", Translator.Culture);
                string valeur = ClaudeUsage.FormatPercentOfSession(session.Points / 100.0);
                SizeF taille_ = g.MeasureString(valeur, petitGras);

                string ligneHistorique = StringResources.GetString138();
                // Tries titles cut to 50, 44, 38 and so on down to 8 characters and keeps the
                // first line that fits beside the value; if none fits, the 8-character version is
                // drawn.
                for (int taillePixels = 50; taillePixels >= 8; taillePixels -= 6)
                {
                    ligneHistorique = date + " · " + (session.Titre is { } titre ? "« " + TextFormatter.Truncate(titre, taillePixels) + " »" : Translator.Translate("AvecImages"));
                    if (g.MeasureString(ligneHistorique, petit).Width < marge - taille_.Width - 12)
                    {
                        break;
                    }
                }

                Texte(g, ligneHistorique, petit, Palette2.TexteDiscret, 12, y);
                Texte(g, valeur, petitGras, couleur, largeur - 12 - taille_.Width, y);
                y += 19;
            }
        }
        else if (activite.Count > 0)
        {
            y += 4;
            y += Taille(g, Translator.Translate("LigneHistorique"), petit, Palette2.TexteDiscret, 12, y, marge);
        }

        y += 12;
        // The needed height goes back to device pixels, and the resize is posted rather than done
        // during paint; ResizeRedraw then repaints, and the next pass finds the height already
        // matching.
        int canevasNecessaire = (int)Math.Ceiling(y * ZoomState.Facteur);
        if (canevasNecessaire != toile.Height)
        {
            BeginInvoke(new Action(() => ReadapterHauteur(canevasNecessaire)));
        }
    }

    private static void Texte(Graphics g, string texte, Font police, Color couleur, float x, float y)
    {
        using SolidBrush pinceau = new(couleur);
        TextCapture.DrawString(g, texte, police, pinceau, x, y);
    }

    private static float Taille(Graphics g, string texte, Font police, Color couleur, float x, float y, float largeur)
    {
        // Measures the text wrapped at the given width, draws it in a rectangle 2 units taller,
        // and returns the height so callers can advance y.
        SizeF taille = g.MeasureString(texte, police, (int)largeur);
        using (SolidBrush pinceau = new(couleur))
        {
            TextCapture.DrawString(g, texte, police, pinceau, new RectangleF(x, y, largeur, taille.Height + 2));
        }

        return taille.Height;
    }

    private sealed class CanvasControl : Control
    {
        /// <summary>
        /// Double buffering avoids flicker on full-canvas repaints, and ResizeRedraw repaints
        /// whenever the canvas size changes.
        /// </summary>
        public CanvasControl() => SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (BackColor.ToArgb() == Palette2.Fond.ToArgb() && BackdropPainter.PaintIfDecorated(e.Graphics, this))
            {
                return;
            }

            base.OnPaintBackground(e);
        }
    }

    private void Peindre(object? _, PaintEventArgs e) => Peindre(e.Graphics);

    private void Cliquer(object? _, MouseEventArgs e)
    {
        // Zones are stored unzoomed, so the mouse position is divided by the same factor before
        // testing.
        PointF p = new(e.X / ZoomState.Facteur, e.Y / ZoomState.Facteur);
        // Iterates a copy; the first zone in drawing order that contains the point wins, and
        // invalidation repaints with the new state.
        foreach ((RectangleF zone, Action action) in zones.ToList())
        {
            if (zone.Contains(p))
            {
                action();
                toile.Invalidate();
                return;
            }
        }
    }

    private void DeplacerSouris(object? _, MouseEventArgs e)
    {
        PointF p = new(e.X / ZoomState.Facteur, e.Y / ZoomState.Facteur);
        toile.Cursor = zones.Any(z => z.Zone.Contains(p)) ? Cursors.Hand : Cursors.Default;
    }

    private void ActualiserToile(object? _, EventArgs __) => toile.Invalidate();

    /// <summary>
    /// Passing the current height means this handler only adjusts the canvas width.
    /// </summary>
    private void ReadapterHauteur(object? _, EventArgs __) => ReadapterHauteur(toile.Height);
}
