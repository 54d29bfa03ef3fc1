/*
 * Draws the easel corner of an animated scene: a board whose blueprint sketch grows with task
 * progress, the figure beside it, and small ground props. Progress goes through SmoothPlan, which
 * eases it on the shared scene tracker and, while a tracker is present, never lets it fall.
 * DrawBoardFrame then passes it to DrawGauge, which traces a building in fixed progress bands with
 * DrawPartialPolyline and puts a glow at the point where drawing stopped. DrawCard picks one
 * figure per frame and places marker strokes from the same board rectangles. A time of zero gives
 * a still frame with fixed values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using App.Planning;
using ClaudeRunner;

namespace App.Drawing;

internal static partial class SceneRenderer2
{
    /// <summary>
    /// Full board: 80x46, 6 px in from the left edge and 98 px above the bottom. DrawBoardFrame and
    /// the non-Atelier branch of DrawCard both use it, so marker strokes land on the board that is
    /// drawn.
    /// </summary>
    private static RectangleF GetPlateBounds(Rectangle bounds)
    {
        return new RectangleF(bounds.X + 6, bounds.Bottom - 98, 80f, 46f);
    }

    /// <summary>
    /// Smaller 66x44 board, set 14 px higher. DrawCard uses it for the Atelier style.
    /// </summary>
    private static RectangleF GetCompactBounds(Rectangle bounds)
    {
        return new RectangleF(bounds.X + 6, bounds.Bottom - 112, 66f, 44f);
    }

    /// <summary>
    /// Maps value to its 0..1 position between start and end and clamps it. For example, 0.05 with
    /// 0.0..0.08 gives 0.625. Anything below start gives 0, and anything above end gives 1.
    /// </summary>
    private static double NormalizeClamped(double value, double start, double end)
    {
        return Math.Clamp((value - start) / (end - start), 0.0, 1.0);
    }

    /// <summary>
    /// Returns the progress to display. With no tracker, or when SansCle is set, the target passes
    /// straight through. Otherwise tracker.Plan only moves up, and a lower target leaves it
    /// unchanged.
    /// </summary>
    private static double SmoothPlan(double target)
    {
        VisitTracker? tracker = suiviScene;
        if (tracker == null || tracker.SansCle)
        {
            return target;
        }

        double now = Horloge;
        // A negative stored value, or disabled animations, makes it jump straight to the target,
        // but never below the value already stored.
        if (tracker.Plan < 0.0 || !Animations)
        {
            tracker.Plan = Math.Max(tracker.Plan, target);
        }
        else if (target > tracker.Plan)
        {
            // Exponential approach with a 1.5 s time constant. Example: Plan 0.2, target 0.6, 1.5
            // s since the last call gives 0.2 + 0.4 × (1 − e⁻¹) ≈ 0.453. Elapsed time is clamped
            // to 0..5 s, so a long pause closes at most about 96% of the gap, and a clock that
            // runs backwards causes no movement.
            tracker.Plan += (target - tracker.Plan) * (1.0 - Math.Exp(-Math.Clamp(now - tracker.PlanVu, 0.0, 5.0) / 1.5));
            // Snaps to the target once within 0.001, so the value does not creep forever.
            if (target - tracker.Plan < 0.001)
            {
                tracker.Plan = target;
            }
        }

        // The timestamp updates on every call, even when Plan did not move, so the next step
        // measures only the time since this frame.
        tracker.PlanVu = now;
        return tracker.Plan;
    }

    /// <summary>
    /// Draws the first progress fraction of the path's total length and returns the point where
    /// drawing stopped. It expects at least one point. Example: (0,0),(10,0),(10,10) at 0.75 gives
    /// total 20 and remaining 15. The first segment is drawn whole, leaving 5, and the second is
    /// cut at half, so it ends at (10,5).
    /// </summary>
    private static PointF DrawPartialPolyline(Graphics g, Pen pen, PointF[] points, double progress)
    {
        float[] lengths = new float[points.Length - 1];
        float total = 0f;
        for (int i = 0; i < lengths.Length; i++)
        {
            float dx = points[i + 1].X - points[i].X;
            float dy = points[i + 1].Y - points[i].Y;
            total += (lengths[i] = MathF.Sqrt(dx * dx + dy * dy));
        }

        float remaining = total * (float)Math.Clamp(progress, 0.0, 1.0);
        // Under half a pixel, nothing is drawn and the start point comes back. When drawing does
        // happen, the list below holds at least two points, as DrawLines needs.
        if (remaining < 0.5f)
        {
            return points[0];
        }

        List<PointF> drawn = new List<PointF>
        {
            points[0]
        };
        for (int j = 0; j < lengths.Length; j++)
        {
            // Whole segments are appended and their length is used up. The first segment that is
            // too long is cut by linear interpolation, and the loop stops there.
            if (remaining >= lengths[j])
            {
                drawn.Add(points[j + 1]);
                remaining -= lengths[j];
                continue;
            }

            float fraction = ((lengths[j] <= 0f) ? 0f : (remaining / lengths[j]));
            drawn.Add(new PointF(points[j].X + (points[j + 1].X - points[j].X) * fraction, points[j].Y + (points[j + 1].Y - points[j].Y) * fraction));
            break;
        }

        g.DrawLines(pen, drawn.ToArray());
        // DrawGauge uses this end point as the moving chalk tip.
        return drawn[^1];
    }

    /// <summary>
    /// Closed clockwise loop, starting and ending at the top-left corner, so a partial polyline can
    /// trace a rectangle's border.
    /// </summary>
    private static PointF[] GetRectangleOutline(RectangleF rect)
    {
        return [
            new PointF(rect.X, rect.Y),
            new PointF(rect.Right, rect.Y),
            new PointF(rect.Right, rect.Bottom),
            new PointF(rect.X, rect.Bottom),
            new PointF(rect.X, rect.Y)
        ];
    }

    /// <summary>
    /// Chooses one figure per frame, in this priority: a waiting walker; a visit step taken over by
    /// the scene tracker; the periodic board-marking animation; and otherwise the normal worker
    /// row. In the Atelier style, visitors are drawn first, behind any of these.
    /// </summary>
    private static void DrawCard(Graphics g, Rectangle bounds, SceneStyle style, IReadOnlyList<TaskState> tasks, Func<int, float> slotX, float x, float groundY, double time, Emblem emblem, float? targetX, bool waiting, float spread, double? phase = null, PointF? focus = null)
    {
        if (style == SceneStyle.Atelier)
        {
            DrawVisitors(g, bounds, x, groundY, 30f, new PointF(x - 10f, groundY - 26f), time);
        }

        if (waiting)
        {
            // With no remaining wait, nothing else is drawn beyond any visitors already drawn.
            if (GetRemainingWait(tasks) is not { } remaining)
            {
                return;
            }

            int count = tasks.Count;
            if (style == SceneStyle.Atelier && count > 0)
            {
                // The bar span between the first and last slot positions feeds the offset for the
                // Atelier wobble step. Other styles, or no tasks, use the plain walker.
                var (first, last) = GetBarSpan(slotX(0), slotX(count - 1), count);
                DrawWobbleStep(g, x, ComputeSlotOffset(count, count, first, last), groundY, 38f, Texte, count, emblem, bounds.X, remaining);
            }
            else
            {
                DrawWalker(g, x, groundY, 38f, Texte, count, emblem, bounds.X, remaining);
            }

            return;
        }

        if (time != 0.0 && !waiting)
        {
            VisitTracker? tracker = suiviScene;
            // A true result means the visit step drew the figure, so the fallbacks are skipped.
            if (tracker != null && DrawVisitStep(g, bounds, tracker, tasks, slotX, x, groundY, time, emblem, spread))
            {
                return;
            }
        }

        if (time != 0.0 && !waiting && tasks.Any((TaskState task) => task.IsBusy))
        {
            RectangleF board = ((style == SceneStyle.Atelier) ? GetCompactBounds(bounds) : GetPlateBounds(bounds));
            // Time is split into 7 s cycles. Marking happens only in cycles where cycle % 3 == 1,
            // starting 1.4 s in. Example: time 9.0 gives cycle 1 and inCycle 2.0, so stroke is
            // (2.0 − 1.4) / 3.2 = 0.1875.
            long cycle = (long)Math.Floor(time / 7.0);
            double inCycle = time - cycle * 7.0;
            if (cycle % 3 == 1 && inCycle >= 1.4)
            {
                float walkerX = SmoothLoop(x, time, spread);
                // The figure writes toward the board's centre: rightward when it stands left of
                // the centre, otherwise leftward.
                int direction = ((walkerX < board.X + board.Width / 2f) ? 1 : (-1));
                bool compact = style == SceneStyle.Atelier;
                PointF strokeStart = ((style == SceneStyle.Atelier) ? new PointF(walkerX + direction * 11, board.Bottom - 4.5f) : new PointF(walkerX + direction * 12, board.Bottom - 5f));
                Color color = (compact ? MarqueurBleu : Craie);
                double stroke = (inCycle - 1.4) / 3.2;
                // The stroke completes at 4.6 s into the cycle. It then fades linearly to nothing
                // at 6.0 s.
                double opacity = ((stroke <= 1.0) ? 1.0 : (1.0 - Math.Clamp((inCycle - 4.6) / 1.4, 0.0, 1.0)));
                if (opacity > 0.02)
                {
                    DrawWaveLine(g, strokeStart, direction, Math.Min(1.0, stroke), color, opacity);
                }

                // While the stroke is still being drawn, the figure holds a marker at its moving
                // tip, which advances up to 8 px, the width of the wave. Once the stroke is
                // complete, control falls through to the normal worker row while the line fades.
                if (stroke < 1.0)
                {
                    PointF markerTip = new PointF(strokeStart.X + direction * 8 * (float)stroke, strokeStart.Y + (float)Math.Sin(stroke * 17.0) * 1.2f);
                    DrawNeedle(g, walkerX, groundY, 38f, time, emblem, markerTip, color);
                    return;
                }
            }
        }

        DrawWorkerRow(g, x, groundY, 38f, time, emblem, targetX, waiting, spread, phase, focus);
    }

    /// <summary>
    /// Nine points 1 px apart in the writing direction, with a ±1.2 px sine wiggle. Progress at or
    /// below 0.05 draws nothing, and opacity scales an alpha of up to 240.
    /// </summary>
    private static void DrawWaveLine(Graphics g, PointF origin, int direction, double progress, Color color, double opacity)
    {
        if (progress <= 0.05)
        {
            return;
        }

        PointF[] points = new PointF[9];
        for (int i = 0; i < points.Length; i++)
        {
            points[i] = new PointF(origin.X + direction * i, origin.Y + (float)Math.Sin(i * 1.5) * 1.2f);
        }

        using Pen pen = new Pen(Color.FromArgb((int)(240.0 * opacity), color), 1.8f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        DrawPartialPolyline(g, pen, points, progress);
    }

    private static void DrawNeedle(Graphics g, float x, float groundY, float height, double time, Emblem emblem, PointF target, Color color)
    {
        // The scale maps a 26-unit figure to the requested height, so a height of 38 gives about
        // 1.46.
        float scale = height / 26f;
        int facing = ((target.X >= x) ? 1 : (-1));
        var (hand, _) = DrawWorkerFigure(g, x, groundY, scale, Texte, facing, time, PoseKind2.Debout, emblem, height);
        using Pen armPen = CreatePen(Texte, scale);
        float dx = target.X - hand.X;
        float dy = target.Y - hand.Y;
        // The floor of 1 avoids dividing by zero when the hand already sits on the target.
        float distance = Math.Max(1f, MathF.Sqrt(dx * dx + dy * dy));
        float tipLength = 5f * scale;
        // The arm reaches to the target minus the marker length, clamped to 2..11.5 × scale.
        // Example at scale 1.46 and distance 12: tipLength 7.3 and reach 4.7, so the tip lands
        // exactly on the target. Very short or long distances overshoot or fall short.
        float reach = Math.Clamp(distance - tipLength, 2f * scale, 11.5f * scale);
        PointF grip = new PointF(hand.X + dx / distance * reach, hand.Y + dy / distance * reach);
        PointF tip = new PointF(hand.X + dx / distance * (reach + tipLength), hand.Y + dy / distance * (reach + tipLength));
        g.DrawLine(armPen, hand, grip);
        // Against the Craie stroke colour, the marker body is orange with a near-white tip.
        // Otherwise the body is dark grey and the tip uses the stroke colour.
        using (Pen markerPen = new Pen((color == Craie) ? Palette2.Orange : Color.FromArgb(52, 56, 66), Math.Max(1.8f, 1.6f * scale))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round
        })
        {
            g.DrawLine(markerPen, grip, tip);
        }

        using (SolidBrush brush = new SolidBrush((color == Craie) ? Color.FromArgb(240, 240, 245) : color))
        {
            g.FillEllipse(brush, tip.X - 1.2f, tip.Y - 1.2f, 2.4f, 2.4f);
        }

        // The plank and the second arm are drawn last, so they overlay the marker.
        DrawPlank(g, new PointF(hand.X - facing * scale, hand.Y + 3f * scale), scale, facing);
        g.DrawLine(armPen, hand, new PointF(hand.X + facing * 1.5f * scale, hand.Y + 5f * scale));
    }

    /// <summary>
    /// Paints back to front: legs down to the ground, lamp arm, wooden frame, blue sheet, grid,
    /// sketch, pins, light beam, shade and bulb, then the ground props. Calling SmoothPlan here
    /// also updates the shared tracker on each frame.
    /// </summary>
    private static void DrawBoardFrame(Graphics g, Rectangle bounds, float groundY, IReadOnlyList<TaskState> tasks, double time, double progress)
    {
        double plan = SmoothPlan(progress);
        // The Count guard matters because All on an empty list is true, which would otherwise mark
        // an empty task list as finished.
        bool allDone = tasks.Count > 0 && tasks.All((TaskState task) => task.IsEnded);
        bool lit = tasks.Any((TaskState task) => task.IsActive) || allDone;
        RectangleF plate = GetPlateBounds(bounds);
        using (Pen legPen = new Pen(Color.FromArgb(104, 80, 56), 2.6f))
        {
            g.DrawLine(legPen, plate.X + 11f, plate.Bottom - 2f, plate.X + 11f, groundY + 1f);
            g.DrawLine(legPen, plate.Right - 11f, plate.Bottom - 2f, plate.Right - 11f, groundY + 1f);
        }

        PointF lamp = new PointF(plate.Right - 9f, plate.Y - 11f);
        using (Pen armPen = new Pen(Color.FromArgb(110, 112, 120), 1.6f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round
        })
        {
            g.DrawLines(armPen, [
                new PointF(plate.Right - 14f, plate.Y + 1f),
                new PointF(plate.Right - 14f, plate.Y - 6f),
                lamp
            ]);
        }

        using (GraphicsPath framePath = CreateRoundedPath(plate, 2f))
        {
            using SolidBrush brush = new SolidBrush(Color.FromArgb(138, 104, 70));
            g.FillPath(brush, framePath);
        }

        // Inflating by −3 shrinks each side, so the 80x46 plate gives a 74x40 sheet.
        RectangleF sheet = RectangleF.Inflate(plate, -3f, -3f);
        using (SolidBrush sheetBrush = new SolidBrush(Color.FromArgb(30, 56, 104)))
        {
            g.FillRectangle(sheetBrush, sheet);
        }

        using (Pen gridPen = new Pen(Color.FromArgb(24, 200, 220, 255), 1f))
        {
            // Lines every 6 px stop more than 1 px short of the right and bottom edges, so no grid
            // line sits on the border.
            for (float gridX = sheet.X + 6f; gridX < sheet.Right - 1f; gridX += 6f)
            {
                g.DrawLine(gridPen, gridX, sheet.Y, gridX, sheet.Bottom);
            }

            for (float gridY = sheet.Y + 6f; gridY < sheet.Bottom - 1f; gridY += 6f)
            {
                g.DrawLine(gridPen, sheet.X, gridY, sheet.Right, gridY);
            }
        }

        DrawGauge(g, sheet, tasks.Count, plan, allDone, time);
        using (SolidBrush pinBrush = new SolidBrush(Palette2.Rouge))
        {
            g.FillEllipse(pinBrush, sheet.X + 1f, sheet.Y + 1f, 2.6f, 2.6f);
            g.FillEllipse(pinBrush, sheet.Right - 3.6f, sheet.Y + 1f, 2.6f, 2.6f);
        }

        if (lit)
        {
            // Flicker stays within 0.8..1.0 because the product of the two sines lies in −1..1.
            // That gives a beam alpha of about 56..70. A still frame uses 1.0.
            double flicker = ((time == 0.0) ? 1.0 : (0.9 + 0.1 * Math.Sin(time * 2.3) * Math.Sin(time * 0.7)));
            using GraphicsPath beamPath = new GraphicsPath();
            beamPath.AddPolygon([
                new PointF(lamp.X - 3f, lamp.Y + 2f),
                new PointF(lamp.X + 2f, lamp.Y + 3f),
                new PointF(sheet.Right - 2f, sheet.Bottom - 2f),
                new PointF(sheet.X + 22f, sheet.Bottom - 2f)
            ]);
            using PathGradientBrush beamBrush = new PathGradientBrush(beamPath)
            {
                CenterPoint = new PointF(lamp.X - 2f, lamp.Y + 4f),
                CenterColor = Color.FromArgb((int)(70.0 * flicker), 255, 226, 150),
                SurroundColors = [Color.FromArgb(0, 255, 226, 150)]
            };
            g.FillPath(beamBrush, beamPath);
        }

        using (SolidBrush shadeBrush = new SolidBrush(Casque))
        {
            g.FillPolygon(shadeBrush, [
                new PointF(lamp.X - 4f, lamp.Y + 2.5f),
                new PointF(lamp.X - 1f, lamp.Y - 3f),
                new PointF(lamp.X + 4f, lamp.Y - 1f),
                new PointF(lamp.X + 2.5f, lamp.Y + 4f)
            ]);
        }

        using (SolidBrush bulbBrush = new SolidBrush((!lit) ? Color.FromArgb(90, 90, 96) : Color.FromArgb(255, 246, 200)))
        {
            g.FillEllipse(bulbBrush, lamp.X - 2.2f, lamp.Y + 1.2f, 3.4f, 3.4f);
        }

        DrawClip(g, bounds.X + 2, groundY, time);
        // Ground decor is drawn only when no seasonal theme is active.
        if (!SeasonalTheme.Actuel.HasValue)
        {
            DrawGroundDecor(g, bounds.X + 91, groundY);
        }
    }

    /// <summary>
    /// Builds a chalk blueprint in progress bands: dimension line from 0 to 0.08, outline from 0.02
    /// to 0.25, inner walls to 0.40, two floors to 0.55, windows to 0.80 and roof to 0.97. The task
    /// count sets 1..5 columns, and zero tasks still give one. Example on a 74x40 sheet with 3
    /// tasks: wall height 18, column width min(11, 52/3) = 11, width 33, centred 20.5 px in.
    /// </summary>
    private static void DrawGauge(Graphics g, RectangleF area, int count, double progress, bool done, double time)
    {
        int columns = Math.Clamp(count, 1, 5);
        float baseY = area.Bottom - 8f;
        float wallHeight = Math.Min(18f, area.Height - 22f);
        float columnWidth = Math.Min(11f, (area.Width - 22f) / columns);
        float width = columnWidth * columns;
        float left = area.X + (area.Width - width) / 2f;
        float topY = baseY - wallHeight;
        float roofY = topY - 8f;
        using Pen chalkPen = new Pen(Color.FromArgb(230, Craie), 1.5f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        using Pen linePen = new Pen(Color.FromArgb(140, 190, 214, 255), 1f);
        Pen dashPen;
        using (dashPen = new Pen(Color.FromArgb(130, 190, 214, 255), 1f)
        {
            DashStyle = DashStyle.Dash
        })
        {
            g.DrawLine(dashPen, area.X + 4f, baseY, area.Right - 4f, baseY);
        }

        g.DrawRectangle(linePen, area.X + 4f, area.Y + 4f, 13f, 6f);
        g.DrawLine(linePen, area.X + 6f, area.Y + 7f, area.X + 14f, area.Y + 7f);
        double measure = NormalizeClamped(progress, 0.0, 0.08);
        if (measure > 0.0)
        {
            float dimensionY = baseY + 4f;
            DrawPartialPolyline(g, linePen, [new PointF(left, dimensionY), new PointF(left + width, dimensionY)], measure);
            g.DrawLine(linePen, left, dimensionY - 2f, left, dimensionY + 2f);
            if (measure >= 1.0)
            {
                g.DrawLine(linePen, left + width, dimensionY - 2f, left + width, dimensionY + 2f);
            }
        }

        PointF? tip = null;
        double outline = NormalizeClamped(progress, 0.02, 0.25);
        if (outline > 0.0)
        {
            tip = DrawPartialPolyline(g, chalkPen, [
                new PointF(left, baseY),
                new PointF(left, topY),
                new PointF(left + width, topY),
                new PointF(left + width, baseY)
            ], outline);
        }

        for (int i = 1; i < columns; i++)
        {
            // Inner walls share 0.25..0.40 evenly. With 3 columns, wall 1 spans 0.25..0.325 and
            // wall 2 spans 0.325..0.40. With one column the loop never runs, so the division by
            // columns − 1 is never reached. The loop breaks at the first stage that has not
            // started, because later walls start later.
            double wall = NormalizeClamped(progress, 0.25 + (i - 1) * 0.15 / (columns - 1), 0.25 + i * 0.15 / (columns - 1));
            if (wall <= 0.0)
            {
                break;
            }

            float wallX = left + i * columnWidth;
            tip = DrawPartialPolyline(g, linePen, [
                new PointF(wallX, topY),
                new PointF(wallX, baseY)
            ], wall);
        }

        for (int j = 1; j <= 2; j++)
        {
            double floor = NormalizeClamped(progress, 0.4 + (j - 1) * 0.075, 0.4 + j * 0.075);
            if (floor <= 0.0)
            {
                break;
            }

            // The floor lines sit at one third and two thirds of the wall height.
            float floorY = baseY - wallHeight * j / 3f;
            tip = DrawPartialPolyline(g, linePen, [
                new PointF(left, floorY),
                new PointF(left + width, floorY)
            ], floor);
        }

        int windowCount = columns * 3;
        using (SolidBrush windowBrush = new SolidBrush(Color.FromArgb(225, 255, 214, 110)))
        {
            for (int k = 0; k < windowCount; k++)
            {
                // Window k appears once progress passes 0.55 + (k+1) × 0.25 / windowCount. With 9
                // windows they come about 0.028 apart, and the last appears at 0.80. Rows fill
                // from the base upward, and each window is centred in its cell.
                if (progress < 0.55 + (k + 1) * 0.25 / windowCount)
                {
                    break;
                }

                int column = k % columns;
                int row = k / columns;
                float windowX = left + (column + 0.5f) * columnWidth;
                float windowY = baseY - wallHeight * (row + 0.5f) / 3f;
                g.FillRectangle(windowBrush, windowX - 1.6f, windowY - 1.6f, 3.2f, 3.2f);
            }
        }

        double roof = NormalizeClamped(progress, 0.8, 0.97);
        if (roof > 0.0)
        {
            // The roof overhangs each wall by 3 px, with its apex 8 px above the wall tops.
            tip = DrawPartialPolyline(g, chalkPen, [
                new PointF(left - 3f, topY),
                new PointF(left + width / 2f, roofY),
                new PointF(left + width + 3f, topY)
            ], roof);
        }

        if (done)
        {
            RectangleF badge = new RectangleF(area.Right - 13f, area.Y + 3f, 10f, 10f);
            using (SolidBrush badgeBrush = new SolidBrush(Palette2.Vert))
            {
                g.FillEllipse(badgeBrush, badge);
            }

            using Pen checkPen = new Pen(Color.White, 1.6f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            };
            g.DrawLines(checkPen, [
                new PointF(badge.X + 2.6f, badge.Y + 5.2f),
                new PointF(badge.X + 4.4f, badge.Y + 7f),
                new PointF(badge.X + 7.6f, badge.Y + 3.2f)
            ]);
        }

        // The tip is the end of the last stage drawn. It glows only mid-build, pulsing 0.6..1.0,
        // or at a fixed 0.8 in a still frame. Windows never move it.
        if (tip.HasValue && progress > 0.02 && progress < 0.97)
        {
            double glow = ((time == 0.0) ? 0.8 : (0.6 + 0.4 * Math.Abs(Math.Sin(time * 5.0))));
            using (SolidBrush haloBrush = new SolidBrush(Color.FromArgb((int)(70.0 * glow), 255, 240, 190)))
            {
                g.FillEllipse(haloBrush, tip.GetValueOrDefault().X - 3.5f, tip.GetValueOrDefault().Y - 3.5f, 7f, 7f);
            }

            using SolidBrush dotBrush = new SolidBrush(Color.FromArgb((int)(255.0 * glow), 255, 246, 210));
            g.FillEllipse(dotBrush, tip.GetValueOrDefault().X - 1.3f, tip.GetValueOrDefault().Y - 1.3f, 2.6f, 2.6f);
        }
    }

    /// <summary>
    /// A 16x9 crate on the ground with a middle slat, a capped red bottle on the left, a white cup
    /// with a handle on the right, and steam rising from the cup.
    /// </summary>
    private static void DrawClip(Graphics g, float x, float groundY, double time)
    {
        RectangleF box = new RectangleF(x, groundY - 9f, 16f, 9f);
        using (SolidBrush boxBrush = new SolidBrush(Color.FromArgb(118, 90, 62)))
        {
            g.FillRectangle(boxBrush, box);
        }

        using (Pen boxPen = new Pen(Color.FromArgb(86, 64, 44), 1f))
        {
            g.DrawRectangle(boxPen, box.X, box.Y, box.Width, box.Height);
            g.DrawLine(boxPen, box.X, box.Y + 4.5f, box.Right, box.Y + 4.5f);
        }

        using (SolidBrush bottleBrush = new SolidBrush(Color.FromArgb(196, 64, 58)))
        {
            g.FillRectangle(bottleBrush, x + 2.5f, groundY - 21f, 5f, 12f);
        }

        using (SolidBrush capBrush = new SolidBrush(Color.FromArgb(70, 72, 80)))
        {
            g.FillRectangle(capBrush, x + 2.8f, groundY - 23.5f, 4.4f, 2.5f);
        }

        using (SolidBrush cupBrush = new SolidBrush(Color.FromArgb(226, 226, 232)))
        {
            g.FillRectangle(cupBrush, x + 10f, groundY - 14f, 4.2f, 5f);
        }

        using (Pen handlePen = new Pen(Color.FromArgb(226, 226, 232), 1.1f))
        {
            g.DrawArc(handlePen, x + 12.6f, groundY - 13.2f, 3.2f, 3f, -90f, 180f);
        }

        DrawSmoke(g, x + 12f, groundY - 15f, time);
    }

    private static void DrawSmoke(Graphics g, float x, float y, double time)
    {
        for (int i = 0; i < 2; i++)
        {
            if (time == 0.0 && i == 1)
            {
                break;
            }

            // Each wisp rises 7 px over about 2.38 s (1 / 0.42), the second offset by half a
            // cycle, and fades from alpha 160 as it climbs. A still frame draws only one wisp, at
            // a fixed rise of 0.3.
            double rise = ((time == 0.0) ? 0.3 : ((time * 0.42 + i * 0.5) % 1.0));
            PointF[] points = new PointF[6];
            for (int j = 0; j < points.Length; j++)
            {
                points[j] = new PointF(x + (float)Math.Sin(j * 0.9 + time * 2.2 + i * 2.0) * 1.5f, y - (float)rise * 7f - j * 1.8f);
            }

            using Pen pen = new Pen(Color.FromArgb((int)(160.0 * (1.0 - rise)), 236, 236, 242), 1.3f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            };
            g.DrawCurve(pen, points);
        }
    }
}
