/*
 * Paints a small office scene with GDI+: a planning board whose drawing builds up with a progress
 * value, plus a cone, wall clock, bulb, sticky notes, mug, plant and visitors. It also turns
 * orchestrator task data into the TaskState cards that the board shows. DrawPlanningBoard passes
 * the phase through SmoothPlan, draws the frame and surface, then hands the inner surface to
 * DrawBoardContent, where each element appears once progress passes fixed thresholds between 0 and
 * 1. The bulb halo, the clock hands and the plant leaves take a clock value and treat 0 as a still
 * frame. NeedsSummaryCached keeps one shared tuple, so a summary check for the same root is reused
 * for 250 ms.
 */
using System.Drawing.Drawing2D;
using AiSelection;
using App.Planning;
using ClaudeRunner;
using Domain;

namespace App.Drawing;

internal static partial class SceneRenderer2
{
    /// <summary>
    /// Un cône de chantier posé au sol : corps orange, bande blanche, socle sombre.
    /// </summary>
    private static void DrawCone(Graphics graphics, float x, float y)
    {
        // y is the ground point: the body is a trapezoid 9 wide just above it that narrows to 2
        // wide at y - 12.
        using (SolidBrush bodyBrush = new(Color.FromArgb(240, 128, 40)))
            graphics.FillPolygon(bodyBrush, [new PointF(x - 4.5f, y - 1), new PointF(x + 4.5f, y - 1), new PointF(x + 1, y - 12), new PointF(x - 1, y - 12)]);
        // The stripe is filled after the body so that it lies on top of it.
        using (SolidBrush stripeBrush = new(Color.FromArgb(236, 236, 240)))
            graphics.FillPolygon(stripeBrush, [new PointF(x - 3.1f, y - 5.5f), new PointF(x + 3.1f, y - 5.5f), new PointF(x + 2.4f, y - 8), new PointF(x - 2.4f, y - 8)]);
        using SolidBrush baseBrush = new(Color.FromArgb(70, 70, 76));
        // The base is 12 wide and 1.8 tall, and its bottom edge lies exactly on y.
        graphics.FillRectangle(baseBrush, x - 6, y - 1.8f, 12, 1.8f);
    }

    /// <summary>
    /// Le tableau : un cadre gris arrondi, une surface en dégradé avec un reflet, son contenu, puis le rebord avec deux marqueurs et une horloge à droite.
    /// </summary>
    private static void DrawPlanningBoard(Graphics graphics, Rectangle bounds, float baseline, IReadOnlyList<TaskState> tasks, double clock, double phase)
    {
        // The smoothed phase, not the raw one, becomes the progress that drives the order of
        // reveals in DrawBoardContent.
        double rhythm = SmoothPlan(phase);
        // The Count check matters because All returns true on an empty list; without it the bulb
        // would light with no tasks.
        bool allFinalized = tasks.Count > 0 && tasks.All(SelectorCache.Instance.IsFinalized);

        RectangleF board = GetCompactBounds(bounds);
        // The rounded frame is filled first; the surface is then painted over it, leaving a
        // 2.5-wide grey border.
        using (GraphicsPath boardPath = CreateRoundedPath(board, 3))
        {
            using SolidBrush frameBrush = new(Color.FromArgb(146, 152, 164));
            graphics.FillPath(frameBrush, boardPath);
        }

        RectangleF surface = RectangleF.Inflate(board, -2.5f, -2.5f);
        using (LinearGradientBrush surfaceBrush = new(surface, Color.FromArgb(218, 222, 230), Color.FromArgb(192, 198, 208), LinearGradientMode.ForwardDiagonal))
            graphics.FillRectangle(surfaceBrush, surface);
        // A faint translucent parallelogram that leans from x + 30..42 at the top to x + 12..24 at
        // the bottom, giving a slanted reflection.
        using (SolidBrush glareBrush = new(Color.FromArgb(28, 255, 255, 255)))
            graphics.FillPolygon(glareBrush, [new PointF(surface.X + 30, surface.Y), new PointF(surface.X + 42, surface.Y), new PointF(surface.X + 24, surface.Bottom), new PointF(surface.X + 12, surface.Bottom)]);

        // Content is drawn before the tray and markers, so these overlap the bottom edge of the
        // board.
        DrawBoardContent(graphics, surface, tasks, rhythm, allFinalized, clock);

        // The tray hangs just below the board and is inset by 6 on each side.
        using (SolidBrush trayBrush = new(Color.FromArgb(120, 126, 138)))
            graphics.FillRectangle(trayBrush, board.X + 6, board.Bottom, board.Width - 12, 2.5f);
        // Both markers straddle the bottom edge (from Bottom - 1.5, height 2), as if resting on
        // the tray.
        using (SolidBrush redMarkerBrush = new(Palette2.Rouge))
            graphics.FillRectangle(redMarkerBrush, board.X + 12, board.Bottom - 1.5f, 7, 2);
        using (SolidBrush greenMarkerBrush = new(Palette2.Vert))
            graphics.FillRectangle(greenMarkerBrush, board.X + 21, board.Bottom - 1.5f, 7, 2);
        // Centre 13 right of the board with radius 7, which leaves a 6-unit gap to the frame.
        DrawClock(graphics, board.Right + 13, board.Y + 7, 7, clock);
    }

    /// <summary>
    /// Checks run in priority order: Echec wins over Fini, which wins over Travaille, so a task
    /// that is both finished and failed shows red. An idle task is orange if Apres is set, grey
    /// otherwise.
    /// </summary>
    private static Color StatusColor(TaskState task)
    {
        if (task.Echec)
            return Color.FromArgb(205, 52, 52);
        if (task.Fini)
            return Color.FromArgb(34, 150, 70);
        if (task.Travaille)
            return MarqueurBleu;
        return task.Apres ? Color.FromArgb(214, 120, 20) : Color.FromArgb(128, 132, 146);
    }

    /// <summary>
    /// Le contenu du tableau : un titre griffonné, une case source d'où partent des flèches vers une case par tâche (quatre au plus), colorée selon son état, puis des notes et, en fin de parcours, l'ampoule.
    /// </summary>
    /// <param name="progress">L'avancement du dessin, entre 0 et 1.</param>
    private static void DrawBoardContent(Graphics graphics, RectangleF area, IReadOnlyList<TaskState> tasks, double progress, bool highlighted, double clock)
    {
        using Pen inkPen = new(EncreTableau, 1.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        // Seven points 2.6 apart (15.6 wide) with a sine wobble of amplitude 1.1, drawn as a
        // scribbled title.
        PointF[] scribble = new PointF[7];
        for (int i = 0; i < scribble.Length; i++)
            scribble[i] = new PointF(area.X + 4 + i * 2.6f, area.Y + 5.5f + (float)Math.Sin(i * 1.7) * 1.1f);
        graphics.DrawLines(inkPen, scribble);

        graphics.DrawLine(inkPen, area.X + 3, area.Y + 9.5f, area.X + HauteurDossierProjet, area.Y + 9.5f);

        // The source box is 18 by 11. The arrows to every task box start from its right edge.
        RectangleF sourceBox = new(area.X + 4, area.Y + 14, 18, 11);

        using Pen bluePen = new(MarqueurBleu, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        // The source outline is traced while progress moves through the 0.01 to 0.12 window, and
        // the wave inside is added only once it completes.
        double sourceProgress = NormalizeClamped(progress, 0.01, 0.12);
        if (sourceProgress > 0)
            DrawPartialPolyline(graphics, bluePen, GetRectangleOutline(sourceBox), sourceProgress);
        if (sourceProgress >= 1)
        {
            using Pen wavePen = new(Color.FromArgb(200, MarqueurBleu), 1.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            graphics.DrawBezier(wavePen, sourceBox.X + 4, sourceBox.Y + 6.5f, sourceBox.X + 8, sourceBox.Y + 2, sourceBox.X + 12, sourceBox.Y + 10, sourceBox.Right - 4, sourceBox.Y + 5);
        }

        // Zero tasks still give one placeholder row in ink colour. More than four tasks show only
        // the first four.
        int rows = Math.Clamp(tasks.Count, 1, 4);
        // The 14-wide task boxes are right-aligned with a 3-unit margin.
        float rowX = area.Right - 14 - 3;
        // The height left after 12 units of top and bottom margin is split evenly between the
        // rows.
        float rowHeight = (area.Height - 12) / rows;

        for (int row = 0; row < rows; row++)
        {
            // The rows share the window 0.12 to 0.50. With four rows, row 0 covers 0.12 to 0.215
            // and row 3 covers 0.405 to 0.50. The arrow takes the first half of each slice and the
            // box the second.
            double start = 0.12 + row * 0.38 / rows;
            double end = start + 0.38 / rows;
            double arrowProgress = NormalizeClamped(progress, start, (start + end) / 2);
            // Row windows start later as row grows, so once one arrow has not begun, no later row
            // can have begun either.
            if (arrowProgress <= 0)
                break;
            // Centres the 5.5-high box within its row slot, below a 4-unit top offset.
            float rowY = area.Y + 4 + rowHeight * row + (rowHeight - 5.5f) / 2;
            PointF from = new(sourceBox.Right + 1.5f, sourceBox.Y + sourceBox.Height / 2);
            // The arrow stops 2.5 short of the box at its vertical middle (half of 5.5 is 2.75).
            PointF to = new(rowX - 2.5f, rowY + 2.75f);
            DrawPartialPolyline(graphics, inkPen, [from, to], arrowProgress);
            if (arrowProgress >= 1)
            {
                // The arrowhead is two 3.2-long strokes at ±0.5 rad either side of the backward
                // shaft direction, added only when the shaft is complete.
                float angle = MathF.Atan2(to.Y - from.Y, to.X - from.X);
                graphics.DrawLines(inkPen, [new PointF(to.X - 3.2f * MathF.Cos(angle - 0.5f), to.Y - 3.2f * MathF.Sin(angle - 0.5f)), to, new PointF(to.X - 3.2f * MathF.Cos(angle + 0.5f), to.Y - 3.2f * MathF.Sin(angle + 0.5f))]);
            }
            double boxProgress = NormalizeClamped(progress, (start + end) / 2, end);
            if (boxProgress <= 0)
                continue;
            // Placeholder rows beyond the task count get a default TaskState. They are only
            // outlined in ink and never filled.
            TaskState task = row < tasks.Count ? tasks[row] : default;
            Color color = row < tasks.Count ? StatusColor(task) : EncreTableau;
            RectangleF box = new(rowX, rowY, 14, 5.5f);
            // Only a fully drawn box of a finished task gets a translucent fill, at alpha 80 of
            // its status colour.
            if (boxProgress >= 1 && row < tasks.Count && task.Fini)
            {
                using SolidBrush fillBrush = new(Color.FromArgb(80, color));
                graphics.FillRectangle(fillBrush, box);
            }
            using Pen boxPen = new(color, 1.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            DrawPartialPolyline(graphics, boxPen, GetRectangleOutline(box), boxProgress);
        }

        (float, float, Color, float)[] notes = [(area.X + 3, area.Bottom - 11, Color.FromArgb(250, 222, 90), -0.08f), (area.X + 14, area.Bottom - LBloc, Color.FromArgb(250, 160, 190), 0.1f), (area.X + 26, area.Bottom - 9, Color.FromArgb(140, 210, 240), -0.05f)];
        // The notes appear at progress 0.45, 0.58 and 0.71. The thresholds rise, so break stops at
        // the first note not yet due.
        for (int i = 0; i < notes.Length; i++)
        {
            if (progress < 0.45 + i * 0.13)
                break;
            DrawStickyNote(graphics, notes[i].Item1, notes[i].Item2, notes[i].Item3, notes[i].Item4);
        }
        // A highlighted board shows the lit bulb at any progress. Otherwise an unlit bulb appears
        // from 0.85 on.
        if (progress >= 0.85 || highlighted)
            DrawBulb(graphics, new PointF(area.X + 31, area.Y + 7.5f), highlighted, clock);
    }

    /// <summary>
    /// Une note adhésive tournée, ombre comprise, avec deux lignes d'écriture.
    /// </summary>
    private static void DrawStickyNote(Graphics graphics, float x, float y, Color color, float rotation)
    {
        // The transform is saved here and restored at the end, so the translate and rotate below
        // do not leak into later drawing.
        GraphicsState state = graphics.Save();
        // The origin moves to about the centre of the 7.5-unit square so that the rotation pivots
        // around the note.
        graphics.TranslateTransform(x + 3.5f, y + 3.5f);
        // rotation is given in radians and converted to the degrees RotateTransform expects. For
        // example, -0.08 rad is about -4.6°.
        graphics.RotateTransform(rotation * 180f / MathF.PI);
        // The shadow is the same square shifted 0.5 right and 1 down. It is drawn first so the
        // note covers it.
        using (SolidBrush shadowBrush = new(Color.FromArgb(40, 0, 0, 0)))
            graphics.FillRectangle(shadowBrush, -3, -2.5f, 7.5f, 7.5f);
        using (SolidBrush noteBrush = new(color))
            graphics.FillRectangle(noteBrush, -3.5f, -3.5f, 7.5f, 7.5f);
        using (Pen linePen = new(Color.FromArgb(120, 60, 60, 70), 1))
        {
            graphics.DrawLine(linePen, -2.2f, -1, 2.6f, -1);
            graphics.DrawLine(linePen, -2.2f, 1.4f, 1.4f, 1.4f);
        }
        graphics.Restore(state);
    }

    /// <summary>
    /// L'ampoule : allumée, elle rayonne d'un halo jaune qui palpite avec le temps ; éteinte, seul son contour est tracé.
    /// </summary>
    private static void DrawBulb(Graphics graphics, PointF center, bool lit, double clock)
    {
        if (lit)
        {
            // With a running clock, pulse swings between 0.7 and 1.0, so the halo alpha ranges
            // from 63 to 90. At clock 0 it stays at 1 for a steady still image.
            double pulse = clock == 0 ? 1 : 0.85 + 0.15 * Math.Sin(clock * 4);
            using (SolidBrush haloBrush = new(Color.FromArgb((int)(90 * pulse), 255, 214, 60)))
                graphics.FillEllipse(haloBrush, center.X - 8.8f, center.Y - 8.8f, 17.6f, 17.6f);
            using (SolidBrush glassBrush = new(Color.FromArgb(250, 205, 40)))
                graphics.FillEllipse(glassBrush, center.X - 4, center.Y - 4, 8, 8);
            using Pen rayPen = new(Color.FromArgb(230, 230, 160, 20), 1.3f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            for (int ray = 0; ray < 7; ray++)
            {
                // Seven rays step 30° from π to 2π. With y pointing down, they fan over the upper
                // half of the bulb.
                double angle = Math.PI + ray * Math.PI / 6;
                float inner = 5.8f;
                // The rays start 5.8 from the centre, just outside the glass, and lengthen by up
                // to 2.6 with the pulse.
                float outer = 5.8f + 2.6f * (float)pulse;
                graphics.DrawLine(rayPen, center.X + (float)Math.Cos(angle) * inner, center.Y + (float)Math.Sin(angle) * inner, center.X + (float)Math.Cos(angle) * outer, center.Y + (float)Math.Sin(angle) * outer);
            }
        }

        // The outline is drawn in both states, over the glass when lit, so the bulb shape is
        // always visible.
        Color outlineColor = lit ? Color.FromArgb(200, 150, 100, 10) : EncreTableau;
        using Pen outlinePen = new(outlineColor, 1.3f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        graphics.DrawEllipse(outlinePen, center.X - 4, center.Y - 4, 8, 8);
        // Le culot de l'ampoule.
        graphics.DrawLine(outlinePen, center.X - 1.6f, center.Y + 4 + 1.2f, center.X + 1.6f, center.Y + 4 + 1.2f);
        // The second base line is shorter and lower, which tapers the base.
        graphics.DrawLine(outlinePen, center.X - 1.2f, center.Y + 4 + 2.6f, center.X + 1.2f, center.Y + 4 + 2.6f);
    }

    /// <summary>
    /// Une horloge murale : cadran, quatre graduations, aiguilles des heures et des minutes, trotteuse rouge.
    /// </summary>
    private static void DrawClock(Graphics graphics, float centerX, float centerY, float radius, double clock)
    {
        // The context carries the Graphics and the centre to DrawClockHand, which receives it by
        // ref for each hand.
        DrawingContext context = new() { Canvas = graphics, CenterX = centerX, CenterY = centerY };
        using (SolidBrush faceBrush = new(Color.FromArgb(222, 224, 230)))
            graphics.FillEllipse(faceBrush, centerX - radius, centerY - radius, radius * 2, radius * 2);
        using (Pen rimPen = new(Color.FromArgb(96, 100, 110), 1.6f))
            graphics.DrawEllipse(rimPen, centerX - radius, centerY - radius, radius * 2, radius * 2);
        using (Pen tickPen = new(Color.FromArgb(120, 124, 134), 1))
            for (int tick = 0; tick < 4; tick++)
            {
                // Four ticks at 0°, 90°, 180° and 270°, each spanning radius - 2.2 to radius - 1.
                double angle = tick * Math.PI / 2;
                graphics.DrawLine(tickPen, centerX + (float)Math.Cos(angle) * (radius - 2.2f), centerY + (float)Math.Sin(angle) * (radius - 2.2f), centerX + (float)Math.Cos(angle) * (radius - 1), centerY + (float)Math.Sin(angle) * (radius - 1));
            }

        // At clock 0 the hands show a fixed 10:10 with the second hand at 0. Otherwise clock
        // counts seconds: for 3725, minutes is 62.08 % 60 = 2.08 and hours is 1.03.
        double seconds = clock == 0 ? 0 : Math.Floor(clock);
        // Minutes and hours are not floored, so those hands move smoothly; only the second hand
        // jumps in whole steps.
        double minutes = clock == 0 ? 10 : clock / 60 % 60;
        double hours = clock == 0 ? 10 : clock / 3600 % 12;

        using (Pen hourPen = new(Color.FromArgb(50, 52, 60), 1.8f) { EndCap = LineCap.Round })
            DrawClockHand(hourPen, hours / 12, radius * 0.5f, ref context);
        using (Pen minutePen = new(Color.FromArgb(50, 52, 60), 1.3f) { EndCap = LineCap.Round })
            DrawClockHand(minutePen, minutes / 60, radius * 0.78f, ref context);

        using Pen secondPen = new(Palette2.Rouge, 1f);
        DrawClockHand(secondPen, seconds / 60, radius * 0.85f, ref context);
    }

    /// <summary>
    /// Les détails du bureau autour du tableau : une tasse fumante, les visiteurs et une plante en pot.
    /// </summary>
    private static void DrawDeskDetails(Graphics graphics, Rectangle bounds, float baseline, RectangleF board, double clock)
    {
        // The mug sits on the top edge of the board, 7 in from the left. Its 6-high body extends
        // upward from board.Y.
        float mugX = board.X + 7;
        float mugY = board.Y;

        using (SolidBrush mugBrush = new(Color.FromArgb(228, 228, 234)))
            graphics.FillRectangle(mugBrush, mugX, mugY - 6, 5, 6);
        using (SolidBrush bandBrush = new(Color.FromArgb(62, 99, 221)))
            graphics.FillRectangle(bandBrush, mugX, mugY - 4, 5, 1.6f);
        // An arc from -90° to +90° forms a handle on the right side of the mug.
        using (Pen handlePen = new(Color.FromArgb(228, 228, 234), 1.2f))
            graphics.DrawArc(handlePen, mugX + 3.4f, mugY - 5.2f, 3.6f, 3.4f, -90, 180);
        DrawSmoke(graphics, mugX + 2.5f, mugY - 7, clock);

        float visitorsX = board.X + 46;
        // The visitors stand 46 right of the board's left edge, and the extra point is placed 10
        // left of them and 48 above the baseline.
        DrawVisitors(graphics, bounds, visitorsX, baseline - 3, 34, new PointF(visitorsX - 10, baseline - 48), clock);
        DrawPlant(graphics, bounds.X + 7, baseline - 4, clock);
    }

    /// <summary>
    /// Une plante en pot : cinq feuilles alternant deux verts, qui oscillent légèrement, au-dessus d'un pot en terre cuite.
    /// </summary>
    private static void DrawPlant(Graphics graphics, float x, float y, double clock)
    {
        (float, float, Color)[] leaves = [(-2.3f, 13, Color.FromArgb(70, 150, 86)), (-1.85f, 17, Color.FromArgb(92, 172, 100)), (-1.45f, 19, Color.FromArgb(70, 150, 86)), (-1.1f, 15, Color.FromArgb(92, 172, 100)), (-0.75f, 12, Color.FromArgb(70, 150, 86))];
        // All leaves grow from one point at the top of the pot, 9 above y.
        PointF stem = new(x, y - 9);
        for (int i = 0; i < leaves.Length; i++)
        {
            (float baseAngle, float length, Color color) = leaves[i];
            // Base angles from -2.3 to -0.75 rad all point upward in y-down space. With a running
            // clock each leaf sways by ±0.07 rad, offset 1.1 in phase per leaf, so the leaves do
            // not move in step.
            float angle = baseAngle + (clock == 0 ? 0 : (float)Math.Sin(clock * 1.3 + i * 1.1) * 0.07f);
            PointF tip = new(stem.X + MathF.Cos(angle) * length, stem.Y + MathF.Sin(angle) * length);
            // The perpendicular of length 2.6 sets the leaf's half-width at its middle.
            PointF normal = new(-MathF.Sin(angle) * 2.6f, MathF.Cos(angle) * 2.6f);
            PointF middle = new((stem.X + tip.X) / 2, (stem.Y + tip.Y) / 2);
            using GraphicsPath leaf = new();
            // The two Beziers bulge to opposite sides of the stem-to-tip line, closing a
            // lens-shaped leaf.
            leaf.AddBezier(stem, new PointF(middle.X + normal.X, middle.Y + normal.Y), new PointF(middle.X + normal.X, middle.Y + normal.Y), tip);
            leaf.AddBezier(tip, new PointF(middle.X - normal.X, middle.Y - normal.Y), new PointF(middle.X - normal.X, middle.Y - normal.Y), stem);
            using SolidBrush leafBrush = new(color);
            graphics.FillPath(leafBrush, leaf);
        }

        using SolidBrush potBrush = new(Color.FromArgb(172, 98, 66));
        // The pot is drawn after the leaves so that it hides their bases.
        graphics.FillPolygon(potBrush, [new PointF(x - 5, y - 9), new PointF(x + 5, y - 9), new PointF(x + 3.8f, y), new PointF(x - 3.8f, y)]);
        using SolidBrush rimBrush = new(Color.FromArgb(148, 82, 54));
        graphics.FillRectangle(rimBrush, x - 5.5f, y - 10.5f, 11, 2);
    }

    /// <summary>
    /// Builds the card for one task. Progress: 1 when finished. When working, the estimator value
    /// is used if present; otherwise worked minutes over planned minutes, capped at 0.95 (30 of 40
    /// gives 0.75, 50 of 40 gives 0.95); otherwise 0. A failed task that is not working gets 0.5.
    /// </summary>
    public static TaskState ToTaskState(TaskOrchestrator orchestrator, Project project, Config2 task)
    {
        TaskSummary.TaskState state = TaskSummary.BuildTaskState(orchestrator, project, task);
        double progress;
        if (state.Fini)
            progress = 1;
        else if (state.Travaille)
            progress = orchestrator.GetProgress(task) is ProgressEstimator2 estimator ? estimator.Valeur : task.MinutesPrevues is > 0 and var planned ? Math.Min(0.95, TaskEstimator.GetTotalWorkTime(task).TotalMinutes / planned) : 0;
        else
            progress = state.Echec ? 0.5 : 0;
        // The root supplies the card's team id, the sorted-message check and the summary check.
        Config2 root = TaskOrchestrator.FindRoot(project, task);
        double? remaining;
        // Remaining minutes: 0 when finished or failed, planned minutes when idle (possibly null),
        // and, when working, the estimator's value or planned minus worked, or null when neither
        // is available.
        if (state.Fini || state.Echec)
            remaining = 0;
        else if (!state.Travaille)
            remaining = task.MinutesPrevues;
        else
            remaining = orchestrator.GetProgress(task) is ProgressEstimator2 current ? current.MinutesRestantes : task.MinutesPrevues is > 0 and var left ? left - TaskEstimator.GetTotalWorkTime(task).TotalMinutes : null;
        // Clamping keeps any estimator value within 0..1. Apres counts only when the array exists
        // and is non-empty.
        TaskState card = new(TaskSummary.TaskTitle(task), Math.Clamp(progress, 0, 1), state.Travaille, state.Fini, state.Echec, task.Apres?.Length > 0);
        card.Debut = task.DebutLe;
        card.Id = task.Id;
        card.Equipe = root.Id;
        card.Demandes = CountEchanges(task);
        card.Tri = orchestrator.GetSortedMessages(root).Count > 0;
        // An overrun such as 40 planned and 50 worked gives -10, which is shown as 0.
        card.Reste = remaining is { } value ? Math.Max(0, value) : null;
        card.Pause = state.Pause;
        // The short-circuit means the summary check runs only for finished or failed tasks.
        card.Resume = (state.Fini || state.Echec) && NeedsSummaryCached(orchestrator, project, root);
        return card;
    }

    /// <summary>
    /// Le besoin de résumé d'une tâche racine n'est recalculé qu'une fois toutes les 250 ms ; entre-temps, la dernière réponse est reprise.
    /// </summary>
    private static bool NeedsSummaryCached(TaskOrchestrator orchestrator, Project project, Config2 root)
    {
        // TickCount64 is a monotonic millisecond counter, so changes to the wall clock do not
        // affect the 250 ms window.
        long now = Environment.TickCount64;
        // The cache holds a single entry. Alternating between two roots therefore misses every
        // time and recomputes.
        if (resumeVu.Item1 == root.Id && now - resumeVu.Item2 < 250)
            return resumeVu.Item3;
        bool needed = SessionDigest.NeedsSummary(orchestrator, project, root);
        resumeVu = (root.Id, now, needed);
        return needed;
    }

    /// <summary>
    /// Averages SafeAdvance over the cards, giving 0 for an empty list. While any card HasResumed,
    /// the result is capped at 0.99.
    /// </summary>
    public static double OverallProgress(IReadOnlyList<TaskState> tasks)
    {
        double average = tasks.Count == 0 ? 0 : tasks.Sum(SelectorCache.Instance.SafeAdvance) / tasks.Count;
        return tasks.Any(SelectorCache.Instance.HasResumed) ? Math.Min(0.99, average) : average;
    }
}
