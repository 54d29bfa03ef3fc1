/*
 * Paints and handles the mouse for two owner-drawn controls of the project screen. CategoryStrip
 * draws a home pill, a row of category headers and, for the open category, wrapping pills for its
 * projects. Each paint rebuilds the left-click and right-click hit lists, and the mouse handlers
 * search those lists, so a click acts on the layout of the last paint. TaskListPanel picks up to
 * nine task rows from the screen's projects, putting pending or running work first, and reports
 * its height from the row count. Both raise HauteurChangee when their height may change, so the
 * owner can lay them out again.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App.Planning;

internal sealed partial class ProjectScreen : UserControl
{
    private sealed partial class CategoryStrip : Control
    {
        protected override void OnPaint(PaintEventArgs aa)
        {
            var g = aa.Graphics;
            global::ClaudeRunner.BackdropPainter.PaintBackground(g, this);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Both hit lists are emptied and refilled in drawing order on every paint. Left clicks
            // take the first matching entry, so the home pill wins over later entries. Right
            // clicks take the last matching entry.
            zones.Clear();
            droits.Clear();
            var sections = GroupProjects(ecran);

            global::Domain.TextCapture.DrawText(g,
                global::IdeaBoard2.Translator.Translate(global::Resources.StringResources.arC()),
                section, new Point(0, 0), Palette2.Texte, TextFormatFlags.NoPrefix);

            // La maison.
            string accueil = global::Resources.StringResources.aim()
                + global::IdeaBoard2.Translator.Translate(global::Resources.StringResources.jG());
            int xx = 6;
            var rMaison = new Rectangle(xx - 6, EnteteSection,
                TextRenderer.MeasureText(accueil, police).Width + 12, EnteteSection);
            // The home pill gets a fill in two cases: dark green when no project is chosen, or the
            // dark hover grey when it is only hovered.
            if (Choisi is null || rMaison.Contains(souris))
            {
                using (var tracee = ProjectScreen.CreateRoundedRect(new RectangleF(rMaison.X, rMaison.Y + 1,
                    rMaison.Width, rMaison.Height - 2), 8))
                {
                    using var fond = new SolidBrush(Choisi is null ? ProjectScreen.VertFonce
                        : Color.FromArgb(36, 36, 36));
                    g.FillPath(fond, tracee);
                }
            }
            global::Domain.TextCapture.DrawText(g, accueil, police, new Point(xx, EnteteSection + 5),
                Choisi is null ? Color.White : ProjectScreen.VertClair, TextFormatFlags.NoPrefix);
            // Clicking home invokes NouveauChoisi and nothing else; it does not clear Choisi here.
            zones.Add((rMaison, () => NouveauChoisi?.Invoke()));

            // LayoutSections returns the header rectangles together with y0, the bottom of the
            // header row. The project pills start from y0.
            var (mises, y0) = LayoutSections(base.Width);
            foreach (var (nom, projets, r) in mises)
            {
                var rr = r;
                int x = rr.X + 6, w = rr.Width - 12;
                // When no category has been opened yet, ouverte is null and the comparison uses a
                // fixed resource name. That way one category can count as open by default.
                bool ouvert = global::Animation.ModListStore.NamesEqual(nom,
                    ouverte ?? global::Resources.StringResources.atb());
                bool survol = rr.Contains(souris);
                // The green dot on a header marks categories where at least one project reports
                // tasks through HasTasksInProject.
                bool actif = projets.Any(HasTasksInProject);
                if (survol && !ouvert)
                {
                    using var c = ProjectScreen.CreateRoundedRect(new RectangleF(rr.X, rr.Y + 1, rr.Width, rr.Height - 2), 8);
                    using var f = new SolidBrush(Color.FromArgb(36, 36, 36));
                    g.FillPath(f, c);
                }
                global::Domain.TextCapture.DrawText(g, nom, police, new Point(x, rr.Y + 5),
                    ouvert || survol ? Color.White : Palette2.TexteDiscret, TextFormatFlags.NoPrefix);
                if (ouvert)
                {
                    using var f = new SolidBrush(ProjectScreen.VertClair);
                    g.FillRectangle(f, x, rr.Y + HauteurLigne - 7, w - 4, 2);
                }
                if (actif)
                {
                    using var f = new SolidBrush(ProjectScreen.VertClair);
                    g.FillEllipse(f, x + w - 2, rr.Y + 6, 6, 6);
                }
                // The name is copied to a local so each lambda and the local toggle keep their own
                // category.
                string ca = nom;
                droits.Add((rr, p => ecran.MenuCategorieDemande?.Invoke(ca, p)));
                zones.Add((rr, ToggleCategory));
                // Clicking the open category sets ouverte to null, which falls back to the default
                // name again. Clicking another category opens it instead. The project rows below
                // change, so the owner is told the height may differ.
                void ToggleCategory() { ouverte = global::Animation.ModListStore.NamesEqual(ca, ouverte ?? global::Resources.StringResources.atb()) ? null : ca; HauteurChangee?.Invoke(); Invalidate(); }
            }

            var encours = sections.FirstOrDefault(gr => global::Animation.ModListStore.NamesEqual(gr.Item1,
                ouverte ?? global::Resources.StringResources.atb())).Item2;
            // If no section matches the open name, no project pills are drawn.
            if (encours is null) return;
            int xx2 = 0, yy = y0 + 6;
            foreach (var p in encours)
            {
                int w = MeasureProject(p);
                // A pill only wraps when it is not first on its row, so an over-wide pill still
                // gets a row of its own. For example, with width 300 and pills 120 wide, pills go
                // at x 0 and 128; the third, at 256 + 120 > 300, moves down by HauteurPastille +
                // 8.
                if (xx2 > 0 && xx2 + w > base.Width) { yy += HauteurPastille + 8; xx2 = 0; }
                var r = new Rectangle(xx2, yy, w, HauteurPastille);
                bool survol = r.Contains(souris);
                bool actif = p == Choisi;
                using (var tracee = ProjectScreen.CreateRoundedRect(new RectangleF(r.X + 0.5f, r.Y + 0.5f,
                    r.Width - 1, r.Height - 1), 9))
                {
                    using var fond = new SolidBrush(actif ? ProjectScreen.VertFonce
                        : survol ? Color.FromArgb(44, 44, 44) : Palette2.FondBloc);
                    g.FillPath(fond, tracee);
                    using var bord = new Pen(actif ? Palette2.Vert : ProjectScreen.Contour);
                    g.DrawPath(bord, tracee);
                }
                int tx = r.X + 12;
                if (HasTasksInProject(p))
                {
                    using var f = new SolidBrush(ProjectScreen.VertClair);
                    // The offset is (14 - 7) / 2 = 3 in integer maths, so the 7-pixel dot starts
                    // 11 pixels below the pill top. The text then shifts 14 pixels right to clear
                    // it.
                    int hh = (14 - 7) / 2;
                    g.FillEllipse(f, tx, r.Y + 14 - hh, 7, 7);
                    tx += 14;
                }
                global::Domain.TextCapture.DrawText(g, p.Nom, pastille, new Rectangle(tx, r.Y,
                    r.Right - tx - 8, r.Height),
                    survol || actif ? Color.White : Palette2.Texte,
                    TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis |
                    TextFormatFlags.VerticalCenter);
                var pp = p;
                zones.Add((r, () => ProjetChoisi?.Invoke(pp)));
                droits.Add((r, aa => ecran.MenuProjetDemande?.Invoke(pp, aa)));
                xx2 += w + 8;
            }
        }

        protected override void OnMouseMove(MouseEventArgs aa)
        {
            base.OnMouseMove(aa);
            // The hovered zone index is taken before and after the move. The control only repaints
            // when the pointer crosses into a different zone, not on every pixel.
            int avant = this.zones.FindIndex(z => z.r.Contains(this.souris));
            this.souris = aa.Location;
            int apres = this.zones.FindIndex(z => z.r.Contains(this.souris));
            Cursor = apres >= 0 ? Cursors.Hand : Cursors.Default;
            if (avant != apres) Invalidate();
        }

        protected override void OnMouseLeave(EventArgs aa)
        {
            base.OnMouseLeave(aa);
            // (-1, -1) lies outside every rectangle the paint produces, since those start at x 0,
            // so no hover stays shown.
            souris = new Point(-1, -1);
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs aa)
        {
            base.OnMouseClick(aa);
            if (aa.Button == MouseButtons.Left
                && this.zones.FirstOrDefault(z => z.r.Contains(aa.Location)).a is { } action)
            {
                action();
                return;
            }
            // The right-click menu gets screen coordinates so callers can pop it up at the
            // pointer.
            if (aa.Button == MouseButtons.Right
                && this.droits.LastOrDefault(d => d.r.Contains(aa.Location)).a is { } menu)
                menu(PointToScreen(aa.Location));
        }

        /// <summary>
        /// Releases the fonts the strip draws with; this runs from the Disposed event.
        /// </summary>
        private void OnDisposed(object? aa, EventArgs ab)
        {
            police.Dispose();
            titre.Dispose();
            pastille.Dispose();
        }

        protected override void WndProc(ref Message aa)
        {
            // Messages with this id return before base handling, so the default processing never
            // sees them.
            if (aa.Msg == 0x007B) return;
            base.WndProc(ref aa);
        }

        private static List<string> ordreLu = [];
        private static long ordreLuA = long.MinValue;
    }

    // --- La liste des tâches --------------------------------------------------

    private sealed partial class TaskListPanel : Control
    {
        private readonly ProjectScreen ecran;
        private bool enCours;
        private const int HauteurTitre = 26;
        private const int HauteurRangee = 32;
        /// <summary>
        /// Height is 0 with no rows; otherwise it is the title plus one row each. For example, 3
        /// rows give 26 + 3 * 32 = 122.
        /// </summary>
        public int Hauteur => this.taches.Count == 0 ? 0
            : HauteurTitre + this.taches.Count * HauteurRangee;
        public event Action? HauteurChangee;
        private readonly List<(Rectangle r, global::Domain.Project p, global::Domain.Config2 t)> lignes = [];
        private List<(global::Domain.Project p, global::Domain.Config2 t)> taches = [];
        private Point souris = new(-1, -1);
        private readonly Font titre = new(global::Resources.StringResources.GetString164(), 9f);
        private readonly Font police = new(global::Resources.StringResources.GetString162(), 9.5f);
        private readonly Font petite = new(global::Resources.StringResources.GetString162(), 8.5f);

        /// <summary>
        /// The constructor fills the rows straight away. At that point Projet is still null, so the
        /// first fill uses the all-projects branch.
        /// </summary>
        public TaskListPanel(ProjectScreen aa)
        {
            ecran = aa;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = Palette2.Fond;
            Disposed += this.OnDisposed;
            RefreshTasks();
        }

        /// <summary>
        /// A task counts if the orchestrator runs it or its status is EnAttente.
        /// </summary>
        private bool IsTaskPendingOrRunning(global::Domain.Config2 aa)
            => this.ecran.orchestrateur.IsRunning(aa) || aa.Statut == global::AiSelection.JobState.EnAttente;

        /// <summary>
        /// Activity also covers the separated parts of a task, looked up through TaskOrchestrator
        /// only when Separees is non-empty.
        /// </summary>
        private bool IsTaskOrSubtaskActive(global::Domain.Project aa, global::Domain.Config2 ab)
            => this.IsTaskPendingOrRunning(ab) || ab.Separees.Count > 0
                && TaskOrchestrator.GetSeparatedTasks(aa, ab).Any(this.IsTaskPendingOrRunning);

        private static IEnumerable<global::Domain.Config2> GetVisibleTasks(global::Domain.Project aa)
        {
            // If no task has parts, every task is listed. Otherwise tasks whose Uid appears
            // among the parts are left out, so only top-level tasks are listed.
            var parties = aa.Taches.SelectMany(t => t.Separees).ToHashSet();
            if (parties.Count == 0) return aa.Taches;
            return aa.Taches.Where(t => !parties.Contains(t.Id));
        }

        /// <summary>
        /// With a chosen project, up to six of its own tasks come first, oldest first, followed by
        /// up to three pending or running tasks from other projects. This gives at most nine rows.
        /// </summary>
        private void RefreshTasks()
        {
            var choisi = Projet;
            if (choisi is not null)
            {
                var mes = GetVisibleTasks(choisi).ToList();
                var recues = mes.Where(t => this.IsTaskPendingOrRunning(t))
                    .OrderBy(t => t.CreeeLe);
                var attendues = mes.Where(t => !this.IsTaskPendingOrRunning(t) && t.Statut == global::AiSelection.JobState.EnAttente)
                    .OrderByDescending(t => t.CreeeLe);
                var autres = ecran.projets.Where(p => p != choisi)
                    .SelectMany(p => GetVisibleTasks(p)
                        .Where(t => this.IsTaskPendingOrRunning(t))
                        .Select(t => (p, t)))
                    .OrderBy(où => où.t.CreeeLe).Take(3);
                taches = recues.Concat(attendues).Take(6)
                    .Select(t => (choisi, t)).Concat(autres).ToList();
                // enCours also looks at the separated parts of each listed task.
                enCours = taches.Any(où => this.IsTaskOrSubtaskActive(où.p, où.t));
                return;
            }
            // With no chosen project, up to six pending or running tasks from all projects are
            // listed, oldest first. If there are none, the three newest tasks of projects that
            // have a Profil are shown, and enCours stays false.
            var en = ecran.projets.SelectMany(p => GetVisibleTasks(p)
                .Where(t => this.IsTaskPendingOrRunning(t) || t.Statut == global::AiSelection.JobState.EnAttente)
                .Select(t => (p, t)))
                .OrderBy(où => où.t.CreeeLe).Take(6).ToList();
            enCours = en.Count > 0;
            taches = enCours ? en : ecran.projets.Where(p => p.Profil is not null)
                .SelectMany(p => GetVisibleTasks(p).Select(t => (p, t)))
                .OrderByDescending(où => où.t.CreeeLe).Take(3).ToList();
        }

        public void RefreshAndNotify()
        {
            // The height is compared before and after, so HauteurChangee fires only when the row
            // count changes, while the repaint always happens.
            int avant = Hauteur;
            RefreshTasks();
            if (Hauteur != avant) HauteurChangee?.Invoke();
            Invalidate();
        }

        private static string FormatElapsed(DateTimeOffset aa)
        {
            // Units are picked by thresholds and truncated. For example, 90 minutes gives
            // TotalHours 1.5, so the hours form with 1 is used. A time in the future gives a
            // negative span, which falls into the first case.
            var ab = DateTimeOffset.Now - aa;
            return global::IdeaBoard2.Translator.Translate(ab.TotalMinutes < 1 ? global::Resources.StringResources.BPw()
                : ab.TotalHours < 1 ? $"{(global::Resources.StringResources.QG())}{(int)ab.TotalMinutes}{(global::Resources.StringResources.Wc())}"
                : ab.TotalDays < 1 ? $"{(global::Resources.StringResources.QG())}{(int)ab.TotalHours}{(global::Resources.StringResources.Bnh())}"
                : $"{(global::Resources.StringResources.QG())}{(int)ab.TotalDays}{(global::Resources.StringResources.Btq())}");
        }

        /// <summary>
        /// Setting Projet does not refresh the rows; callers need RefreshAndNotify after changing
        /// it.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public global::Domain.Project? Projet { get; set; }
    }
}
