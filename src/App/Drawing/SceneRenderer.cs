/*
 * Draws holiday decorations over a scene: a light garland, a mascot, snow at Christmas, and, once
 * every task is finished, fireworks outdoors or confetti in the workshop style. Each public entry
 * point first reads Fete, which is null when no holiday is current or when the static flag coupe
 * is set; in that case it draws nothing. Each drawing step runs through SafeDraw, which restores
 * the Graphics state afterwards so transforms and clips set inside do not leak into later steps or
 * to the caller. Animation follows the time argument, and positions come from
 * SeasonalTheme.HashNoise with fixed per-item seeds, so the layout stays the same from one frame
 * to the next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using App.Planning;
using ClaudeRunner;

namespace App.Drawing;

/// <summary>
/// Décor éphémère de l’atelier les jours de fête : guirlande lumineuse, neige de Noël, mascotte, et
/// feux d’artifice ou confettis quand tout le travail est fini.
/// </summary>
internal static class SceneRenderer
{
    /// <summary>
    /// Set by SafeDraw when a drawing step throws one of the caught exception types. Nothing in
    /// this class clears it, so once it is true every decoration method returns without drawing.
    /// </summary>
    private static bool coupe;
    private static Holiday? Fete => coupe ? null : SeasonalTheme.Actuel;

    /// <summary>Une fête du calendrier est en cours et ses décors ne sont pas coupés.</summary>
    public static bool EnFete => Fete is not null;

    /// <summary>
    /// Un rendu ne doit pas pouvoir mourir ici : en cas d’erreur GDI+, la décoration se coupe pour le
    /// reste de la session et le journal garde la trace.
    /// </summary>
    private static void SafeDraw(Graphics g, Action draw)
    {
        // The state is saved before the delegate runs so the finally block can undo any translate,
        // scale or clip the step applied, even when it throws partway.
        GraphicsState state = g.Save();
        try
        {
            draw();
        }
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException or ExternalException or InvalidOperationException)
        {
            coupe = true;
            ErrorReporter.Report(ex, false);
        }
        finally
        {
            g.Restore(state);
        }
    }

    /// <summary>
    /// The workshop ground sits 6 px above the scene bottom and other styles 16 px, so a scene
    /// whose bottom is 200 puts the ground at 194 or 184.
    /// </summary>
    private static float GroundLine(Rectangle scene, SceneRenderer2.SceneStyle style) =>
        style == SceneRenderer2.SceneStyle.Atelier ? scene.Bottom - 6 : scene.Bottom - 16;

    public static void DrawGround(Graphics g, Rectangle scene, SceneRenderer2.SceneStyle style, double time)
    {
        // The workshop style gets no ground band here. The band helper runs its own SafeDraw
        // calls, so none is needed at this level.
        if (style == SceneRenderer2.SceneStyle.Atelier || Fete is not { } ev)
            return;
        DrawSeasonalBand(g, scene, GroundLine(scene, style), ev, time);
    }

    /// <summary>
    /// Décoration complète de la scène : guirlande, mascotte, neige à Noël, puis feux d’artifice dehors
    /// ou confettis dans l’atelier quand toutes les tâches sont finies.
    /// </summary>
    public static void DrawGroundDetails(Graphics g, Rectangle scene, SceneRenderer2.SceneStyle style,
        IReadOnlyList<SceneRenderer2.TaskState> tasks, double fill, double time)
    {
        // An empty task list draws nothing. This also prevents the All check below from passing
        // vacuously and starting the celebration with no work done.
        if (Fete is not { } ev || tasks.Count == 0)
            return;
        bool dehors = style != SceneRenderer2.SceneStyle.Atelier;
        float sol = GroundLine(scene, style);
        float remplissage = (float)Math.Clamp(fill, 0, 1);
        SafeDraw(g, () => DrawGarland(g, scene, ev, time));
        if (dehors)
        {
            SafeDraw(g, () => SeasonalTheme.DrawSeasonalMascot(g, ev, scene.X + 62, sol, remplissage, true, (float)time, 0, 0, 0));
            if (ev == Holiday.Noel)
            {
                SafeDraw(g, () => DrawSnowBank(g, scene, sol));
                SafeDraw(g, () => DrawSnowflakes(g, scene, sol, time, true));
            }
        }
        else
        {
            SafeDraw(g, () =>
            {
                // The translation is applied before the scale, so the mascot's own coordinates are
                // scaled first. Its x of -17 ends up 12.75 px left of the 99 px point, at x +
                // 86.25. SafeDraw removes both transforms afterwards.
                g.TranslateTransform(scene.X + 99f, sol - 15f);
                g.ScaleTransform(0.75f, 0.75f);
                SeasonalTheme.DrawSeasonalMascot(g, ev, -17, 0, remplissage, true, (float)time, 0, 0, 0);
            });
        }

        // Fireworks or confetti are drawn only when every task is marked Fini.
        if (tasks.All(task => task.Fini))
        {
            SafeDraw(g, () =>
            {
                if (dehors)
                    DrawFireworks(g, scene, sol, time);
                else
                    DrawConfetti(g, scene, sol, time);
            });
        }
    }

    /// <summary>
    /// With full false, only the band is drawn: particles plus background snowflakes. With full
    /// true, the garland, the mascot at 74 px with fill 0, and, at Christmas, the snow bank and
    /// foreground flakes are drawn.
    /// </summary>
    public static void DrawFrame(Graphics g, Rectangle scene, float sol, double time, bool full)
    {
        if (Fete is not { } ev)
            return;
        if (!full)
        {
            DrawSeasonalBand(g, scene, sol, ev, time);
            return;
        }

        SafeDraw(g, () => DrawGarland(g, scene, ev, time));
        SafeDraw(g, () => SeasonalTheme.DrawSeasonalMascot(g, ev, scene.X + 74, sol, 0, true, (float)time, 0, 0, 0));
        if (ev == Holiday.Noel)
        {
            SafeDraw(g, () => DrawSnowBank(g, scene, sol));
            SafeDraw(g, () => DrawSnowflakes(g, scene, sol, time, true));
        }
    }

    public static void DrawClippedFrame(Graphics g, Rectangle zone, float sol, double time, bool full)
    {
        if (Fete is not { } ev)
            return;
        // Each step intersects the current clip with the zone inside its own SafeDraw, so the
        // Restore there drops the clip again before the next step.
        void Clipped(Action draw)
        {
            SafeDraw(g, () => { g.SetClip(zone, CombineMode.Intersect); draw(); });
        }

        if (!full)
        {
            // The particles are kept 40 px inside each side of the zone.
            Clipped(() => SeasonalTheme.DrawSeasonalParticles(g, ev, zone.X + 40, zone.Right - 40, sol, (float)time));
            if (ev == Holiday.Noel)
                Clipped(() => DrawSnowflakes(g, zone, sol, time, false));
            return;
        }

        Clipped(() => DrawGarland(g, zone, ev, time));
        if (ev == Holiday.Noel)
        {
            Clipped(() => DrawSnowBank(g, zone, sol));
            Clipped(() => DrawSnowflakes(g, zone, sol, time, true));
        }
    }

    public static void DrawGlow(Graphics g, float x, float sol, float fill, double time)
    {
        if (Fete is not { } ev)
            return;
        SafeDraw(g, () => SeasonalTheme.DrawSeasonalMascot(g, ev, x, sol, Math.Clamp(fill, 0f, 1f), true, (float)time, 0, 0, 0));
    }

    /// <summary>
    /// Scans seeds 0 to 999 and returns the first whose HashNoise with key 7, times 5 and
    /// truncated, gives the target modulo 5. If no seed matches, it falls back to 0.
    /// </summary>
    private static int FindSeed(int target)
    {
        for (int seed = 0; seed < 1000; seed++)
        {
            if ((int)(SeasonalTheme.HashNoise(seed, 7) * 5) % 5 == target)
                return seed;
        }

        return 0;
    }

    public static bool DrawOrb(Graphics g, float x, float y, float rayon, float level, double phase)
    {
        if (Fete is not { } ev)
            return false;
        // A level of 36 or more marks a large orb. Small orbs are decorated only when
        // SeasonalTheme.JourMeme is true.
        bool large = level >= 36;
        if (!large && !SeasonalTheme.JourMeme)
            return false;
        // The accent is scaled relative to a radius of 4.2. A radius of 8.4 gives k = 2, and any
        // radius under 1.26 gives k below 0.3, which is skipped.
        float k = rayon / 4.2f;
        if (k < 0.3f)
            return false;
        // For Poisson, a large orb gets a fish drawn beside and below it. The method still returns
        // false, so callers see this case as not drawn.
        if (ev == Holiday.Poisson)
        {
            if (large)
                SafeDraw(g, () => SeasonalTheme.DrawFish(g, x - rayon * 1.5f, y + rayon * 4.9f, -1, Color.FromArgb(120, 200, 255), k * 0.8f));
            return false;
        }

        // For Halloween, large orbs use the pumpkin seed and small ones the witch seed. For other
        // holidays, large orbs pass 0 and small ones pass the level truncated to an int.
        int n = ev == Holiday.Halloween ? large ? GraineCitrouille : GraineSorciere : large ? 0 : (int)level;
        bool dessinee = false;
        SafeDraw(g, () =>
        {
            g.TranslateTransform(x, y);
            g.ScaleTransform(k, k);
            SeasonalTheme.DrawHolidayAccent(g, ev, n, 0, 0, 1, (float)phase);
            // This line runs only when the delegate completes. If SafeDraw catches an exception,
            // dessinee stays false and the method reports that nothing was drawn.
            dessinee = true;
        });
        return dessinee;
    }

    public static void DrawLightString(Graphics g, RectangleF bloc, double opacity, double time)
    {
        // Blocks narrower than 6 or shorter than 4, and opacities of 0.05 or less, are skipped.
        if (Fete is not { } ev || bloc.Width < 6 || bloc.Height < 4 || opacity <= 0.05)
            return;
        // The opacity is clamped and then scaled to a byte. For example, 0.5 gives 127, and the
        // 90% brush then uses 127 * 9 / 10 = 114.
        int alpha = (int)(255 * Math.Clamp(opacity, 0, 1));
        SafeDraw(g,
            () =>
            {
                float cx = bloc.X + bloc.Width / 2f;
                float cy = bloc.Y + bloc.Height / 2f;
                using SolidBrush brush = new(Color.FromArgb(alpha * 9 / 10, Color.White));
                switch (ev)
                {
                    case Holiday.Noel or Holiday.NouvelAn:
                        // One brush is reused across shapes by changing its color. Christmas and
                        // New Year draw the same cross and two ellipses at the top, in red or
                        // gold.
                        brush.Color = ev == Holiday.Noel ? Color.FromArgb(alpha * 9 / 10, 229, 57, 53) : Color.FromArgb(alpha * 9 / 10, 250, 214, 110);
                        g.FillRectangle(brush, cx - 1, bloc.Y, 2, bloc.Height);
                        g.FillRectangle(brush, bloc.X, cy - 1, bloc.Width, 2);
                        g.FillEllipse(brush, cx - 4.2f, bloc.Y - 2.6f, 4, 3);
                        g.FillEllipse(brush, cx + 0.2f, bloc.Y - 2.6f, 4, 3);
                        // On New Year, a small spark in the top-right corner shows only while
                        // sin(time * 6) is positive, so it blinks.
                        if (ev == Holiday.NouvelAn && Math.Sin(time * 6) > 0)
                        {
                            brush.Color = Color.FromArgb(alpha, 255, 250, 220);
                            g.FillEllipse(brush, bloc.Right - 3.5f, bloc.Y + 1, 2, 2);
                        }

                        break;
                    case Holiday.Valentin:
                        DrawHeart(g, cx, bloc.Y + bloc.Height * 0.12f, Math.Min(bloc.Height, bloc.Width) * 0.38f,
                            Color.FromArgb(alpha, 235, 70, 110));
                        break;
                    case Holiday.Paques:
                        brush.Color = Color.FromArgb(alpha * 8 / 10, 250, 180, 205);
                        g.FillRectangle(brush, bloc.X, bloc.Y + bloc.Height * 0.3f, bloc.Width, bloc.Height * 0.16f);
                        brush.Color = Color.FromArgb(alpha * 8 / 10, 250, 225, 130);
                        g.FillRectangle(brush, bloc.X, bloc.Y + bloc.Height * 0.6f, bloc.Width, bloc.Height * 0.16f);
                        break;
                    case Holiday.Halloween:
                        // The flicker never falls below 60% of the block alpha.
                        double flicker = Math.Max(0.6, Math.Abs(Math.Sin(time * 7)));
                        brush.Color = Color.FromArgb((int)(alpha * flicker), 255, 200, 70);
                        float h = bloc.Height;
                        g.FillPolygon(brush, [new PointF(cx - h * 0.75f, cy - h * 0.05f),
                            new PointF(cx - h * 0.25f, cy - h * 0.05f),
                            new PointF(cx - h * 0.5f, cy - h * 0.35f)]);
                        g.FillPolygon(brush, [new PointF(cx + h * 0.25f, cy - h * 0.05f),
                            new PointF(cx + h * 0.75f, cy - h * 0.05f),
                            new PointF(cx + h * 0.5f, cy - h * 0.35f)]);
                        // The bar keeps a height of at least 1 px, so it still shows on short
                        // blocks.
                        g.FillRectangle(brush, cx - h * 0.6f, cy + h * 0.12f, h * 1.2f, Math.Max(1, h * 0.14f));
                        break;
                    case Holiday.Poisson:
                        SeasonalTheme.DrawFish(g, cx, cy, 1, Color.FromArgb(alpha, 245, 245, 250),
                            Math.Min(1, bloc.Height / 9));
                        break;
                }
            });
    }

    private static void DrawSeasonalBand(Graphics g, Rectangle scene, float sol, Holiday ev, double time)
    {
        SafeDraw(g, () =>
        {
            // The particle scale follows the space between the scene top and the ground: (sol - Y
            // - 4) / 44, clamped to 1.2 to 2.6. A 92 px gap gives 88 / 44 = 2.0.
            float scale = Math.Clamp((sol - scene.Y - 4f) / 44f, 1.2f, 2.6f);
            g.TranslateTransform(scene.X, sol);
            g.ScaleTransform(scale, scale);
            // Under the scale transform, the width is divided by the scale so the particles still
            // span the whole scene once scaled back up.
            SeasonalTheme.DrawSeasonalParticles(g, ev, 0, scene.Width / scale, 0, (float)time);
        });
        if (ev == Holiday.Noel)
            SafeDraw(g, () => DrawSnowflakes(g, scene, sol, time, false));
    }

    private static void DrawSnowflakes(Graphics g, Rectangle scene, float sol, double time, bool foreground)
    {
        // The fall height reaches 6 px past the ground line, so flakes wrap around a little below
        // it.
        float height = sol - scene.Y + 6;
        // One flake per 9 px of width, clamped to 20 to 110. A 450 px scene gets 50 flakes.
        int count = Math.Clamp(scene.Width / 9, 20, 110);
        using SolidBrush brush = new(Color.White);
        for (int i = 0; i < count; i++)
        {
            float depth = SeasonalTheme.HashNoise(i, 401);
            // The foreground flag picks flakes with depth 0.55 or more, and the background pass
            // takes the rest. The two calls therefore share one flake set without drawing any
            // flake twice.
            if (depth >= 0.55f == foreground)
            {
                // Deeper flakes are larger, fall faster, sway wider and are more opaque, which
                // gives a sense of distance.
                float size = 0.7f + depth * depth * 2.2f;
                float speed = 6 + depth * 20;
                // Each flake starts at a seeded offset and moves down by time * speed, wrapping
                // modulo the height so it re-enters at the top.
                float y = scene.Y - 4 + (float)((SeasonalTheme.HashNoise(i, 402) * height + time * speed) % height);
                float x = scene.X + SeasonalTheme.HashNoise(i, 403) * scene.Width
                          + (float)Math.Sin(time * (0.6 + depth) + i) * (2 + depth * 5);
                brush.Color = Color.FromArgb((int)(70 + depth * 150), 240, 246, 255);
                g.FillEllipse(brush, x - size / 2, y - size / 2, size, size);
            }
        }
    }

    private static void DrawSnowBank(Graphics g, Rectangle scene, float sol)
    {
        List<PointF> points = [new PointF(scene.X, sol + 1.5f)];
        // A point is placed every 6 px, up to 6 px past the right edge. Each bump rises between
        // 0.8 and about 2.6 px above the ground, seeded by its 6 px column.
        for (float x = scene.X; x <= scene.Right + 6; x += 6)
            points.Add(new PointF(x, sol - 0.8f - SeasonalTheme.HashNoise((int)x / 6, 411) * 1.8f));
        points.Add(new PointF(scene.Right + 6, sol + 1.5f));
        using SolidBrush brush = new(Color.FromArgb(225, 236, 242, 250));
        // The end points sit 1.5 px below the ground, so the closed curve with tension 0.4 fills a
        // low mound along it.
        g.FillClosedCurve(brush, points.ToArray(), FillMode.Alternate, 0.4f);
    }

    private static void DrawGarland(Graphics g, Rectangle scene, Holiday ev, double time)
    {
        // The span length splits the width into a whole number of spans close to 90 px each, never
        // under 60. Width 400 gives round(4.44) = 4, so 100 px spans. Width 30 gives 0 spans,
        // raised to 1, so 30 px, then raised to 60.
        float portee = Math.Max(60f, scene.Width / MathF.Max(1, MathF.Round(scene.Width / 90f)));
        // The wire touches 0.5 px below the top at each span end and sags 5.5 px at mid-span,
        // using the absolute sine.
        float WireY(float x) => scene.Y + 0.5f + 5.5f * MathF.Abs(MathF.Sin(MathF.PI * (x - scene.X) / portee));

        // Points are placed every 4 px, with two extra, and x is clamped to the right edge. The
        // wire therefore always reaches the edge, and the final points may repeat it.
        PointF[] wire = new PointF[scene.Width / 4 + 2];
        for (int i = 0; i < wire.Length; i++)
        {
            float x = Math.Min(scene.Right, scene.X + i * 4f);
            wire[i] = new PointF(x, WireY(x));
        }

        using (Pen pen = new(Color.FromArgb(150, 20, 22, 26), 1))
            g.DrawLines(pen, wire);
        // Each holiday has its own palette. Christmas and any unlisted holiday fall back to
        // Couleurs. Valentin draws its hearts in two fixed colors rather than from the palette.
        Color[] colors = ev switch
        {
            Holiday.NouvelAn => [Color.FromArgb(250, 214, 110), Color.FromArgb(230, 232, 240),
                Color.FromArgb(250, 214, 110), Color.FromArgb(190, 120, 255)],
            Holiday.Halloween => [Color.FromArgb(245, 140, 30), Color.FromArgb(160, 90, 230),
                Color.FromArgb(120, 210, 90)],
            Holiday.Paques => [Color.FromArgb(250, 180, 205), Color.FromArgb(250, 225, 130),
                Color.FromArgb(150, 220, 185), Color.FromArgb(195, 170, 240),
                Color.FromArgb(150, 200, 245)],
            Holiday.Poisson => [Color.FromArgb(110, 180, 255), Color.FromArgb(250, 160, 80),
                Color.FromArgb(120, 210, 200)],
            _ => Couleurs
        };
        float step = ev is Holiday.Paques or Holiday.Poisson ? 18 : 14;
        // The blink counter grows 2.5 times per unit of time. Shifting it moves which bulb in each
        // group of three is dark.
        int blink = (int)(time * 2.5);
        int index = 0;
        for (float x = scene.X + step / 2; x < scene.Right - 2; x += step, index++)
        {
            float y = WireY(x);
            Color color = colors[index % colors.Length];
            switch (ev)
            {
                case Holiday.Valentin:
                    float sway = (float)Math.Sin(time * 2 + index) * 0.8f;
                    DrawHeart(g, x + sway, y + 1, 2.4f,
                        Color.FromArgb(235, index % 2 == 0 ? Color.FromArgb(235, 70, 110) : Color.FromArgb(250, 150, 180)));
                    break;
                case Holiday.Paques:
                    float tip = (float)Math.Sin(time * 1.8 + index) * 0.9f;
                    using (SolidBrush flag = new(Color.FromArgb(220, color)))
                        g.FillPolygon(flag, [new PointF(x - 4, y), new PointF(x + 4, y), new PointF(x + tip, y + 8)]);
                    break;
                case Holiday.Poisson:
                    SeasonalTheme.DrawFish(g, x, y + 3 + (float)Math.Sin(time * 2 + index) * 0.6f, index % 2 == 0 ? 1 : -1,
                        Color.FromArgb(230, color), 0.55f);
                    break;
                default:
                    // At time 0, every bulb is lit. Otherwise, one bulb in every three is dark,
                    // and the pattern walks along the string as blink advances.
                    bool lit = time == 0 || (index + blink) % 3 != 0;
                    float bulbY = y + 3.4f;
                    if (lit)
                        using (SolidBrush halo = new(Color.FromArgb(55, color)))
                            g.FillEllipse(halo, x - 4.2f, bulbY - 4.2f, 8.4f, 8.4f);
                    using (SolidBrush socket = new(Color.FromArgb(200, 40, 42, 48)))
                        g.FillRectangle(socket, x - 1, y + 0.4f, 2, 1.6f);
                    using (SolidBrush bulb = new(lit ? color : Color.FromArgb(150, 70, 70, 76)))
                        g.FillEllipse(bulb, x - 1.7f, bulbY - 2.1f, 3.4f, 4.2f);
                    if (lit)
                        using (SolidBrush shine = new(Color.FromArgb(160, 255, 255, 255)))
                            g.FillEllipse(shine, x - 1, bulbY - 1.4f, 0.9f, 1.2f);

                    break;
            }
        }
    }

    /// <summary>
    /// Two Bezier lobes meet at y + 0.35 * size, and two straight lines lead to the tip at y + 1.1
    /// * size. The heart is about 2 * size wide.
    /// </summary>
    private static void DrawHeart(Graphics g, float x, float y, float size, Color color)
    {
        using GraphicsPath path = new();
        path.AddBezier(x, y + size * 0.35f, x - size * 0.1f, y - size * 0.15f, x - size, y - size * 0.05f,
            x - size * 0.55f, y + size * 0.55f);
        path.AddLine(x - size * 0.55f, y + size * 0.55f, x, y + size * 1.1f);
        path.AddLine(x, y + size * 1.1f, x + size * 0.55f, y + size * 0.55f);
        path.AddBezier(x + size * 0.55f, y + size * 0.55f, x + size, y - size * 0.05f, x + size * 0.1f,
            y - size * 0.15f, x, y + size * 0.35f);
        using SolidBrush brush = new(color);
        g.FillPath(brush, path);
    }

    private static void DrawFireworks(Graphics g, Rectangle scene, float sol, double time)
    {
        for (int index = 0; index < 4; index++)
            DrawFirework(g, scene, sol, time, index);
    }

    /// <summary>
    /// Une gerbe de feu d’artifice en deux phases : montée depuis le sol jusqu’à un point haut, puis éclatement.
    /// </summary>
    private static void DrawFirework(Graphics g, Rectangle scene, float sol, double time, int index)
    {
        // Each of the four launches has its own period: 2.3, 2.67, 3.04 or 3.41.
        double period = 2.3 + index * 0.37;
        // At time 0, each launch is frozen at a fixed fraction of its period. Index 0 gets 2.3 *
        // 0.45 = 1.035, so phase 0.45 and a burst already under way. Otherwise, launches are
        // offset by 0.83 each.
        double clock = time == 0 ? period * (0.45 + index * 0.12) : time + index * 0.83;
        // The salve count is the number of completed periods. It reseeds the position, color and
        // branch rotation so each repeat looks different.
        int salve = (int)(clock / period);
        float phase = (float)(clock % period / period);
        float cx = scene.X + 100 + SeasonalTheme.HashNoise(salve, 500 + index) * Math.Max(40, scene.Width - 150);
        // The burst point sits at least 20 px below the scene top, within the upper quarter of the
        // space above the ground.
        float cy = scene.Y + 20 + SeasonalTheme.HashNoise(salve, 510 + index) * Math.Max(4, (sol - scene.Y) * 0.25f);
        Color color = Gerbes[(salve * 3 + index) % Gerbes.Length];
        // The first quarter of the period is the rise. The rest is the burst.
        if (phase < 0.25f)
        {
            float rise = phase / 0.25f;
            // The rise uses an ease-out curve 1 - (1 - r)^2 from just above the ground to the
            // burst point. Halfway through the rise, r = 0.5, so it has covered 75% of the
            // distance.
            float y = sol - 2 + (cy - sol + 2) * (1 - (1 - rise) * (1 - rise));
            using (Pen trail = new(Color.FromArgb(140, 255, 220, 160), 1))
                g.DrawLine(trail, cx, y, cx + MathF.Sin(phase * 90) * 0.6f, y + 9);
            using SolidBrush head = new(Color.FromArgb(240, 255, 245, 210));
            g.FillEllipse(head, cx - 1.2f, y - 1.2f, 2.4f, 2.4f);
            return;
        }

        // The burst is rescaled to run from 0 to 1 over the remaining 75% of the period.
        float burst = (phase - 0.25f) / (1 - 0.25f);
        float spread = 1 - (1 - burst) * (1 - burst);
        // The final radius is 22 to 34 px, reached with an ease-out spread. Alpha fades to 0 as
        // the burst ends.
        float radius = (22 + SeasonalTheme.HashNoise(salve, 520 + index) * 12) * spread;
        int alpha = (int)(255 * MathF.Pow(1 - burst, 1.3f));
        if (burst < 0.15f)
        {
            // Flash initial au centre de la gerbe
            float flash = 5 + burst * 50;
            using GraphicsPath path = new();
            // The flash grows from 5 to 12.5 px during the first 15% of the burst, while its
            // center alpha drops from 150 to 0.
            path.AddEllipse(cx - flash, cy - flash, flash * 2, flash * 2);
            using PathGradientBrush glow = new(path);
            glow.CenterColor = Color.FromArgb((int)(150 * (1 - burst / 0.15f)), 255, 250, 230);
            glow.SurroundColors = [Color.FromArgb(0, color)];
            g.FillPath(glow, path);
        }

        using Pen ray = new(Color.FromArgb(alpha / 2, color), 1.1f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        using SolidBrush spark = new(Color.FromArgb(alpha, color));
        using SolidBrush hot = new(Color.FromArgb(alpha, 255, 255, 240));
        for (int branch = 0; branch < 18; branch++)
        {
            // There are 18 evenly spaced rays, and the whole star turns by 0.7 rad per salve.
            float angle = branch * MathF.Tau / 18 + salve * 0.7f;
            // The sparks droop by up to 14 px, quadratically. Vertical offsets are squashed to
            // 90%.
            float fall = burst * burst * 14;
            float tipX = cx + MathF.Cos(angle) * radius;
            float tipY = cy + MathF.Sin(angle) * radius * 0.9f + fall;
            // Each ray is drawn only from 65% of the radius out to the tip, so the center stays
            // empty.
            g.DrawLine(ray, cx + MathF.Cos(angle) * radius * 0.65f, cy + MathF.Sin(angle) * radius * 0.9f * 0.65f + fall * 0.6f,
                tipX, tipY);
            float size = 2.4f - burst * 1.2f;
            // Every third branch uses the near-white brush. After 60% of the burst, one spark in
            // three is hidden in a pattern that shifts with time, which makes the sparks twinkle.
            if (burst < 0.6f || (branch + (int)(time * 12)) % 3 != 0)
                g.FillEllipse(branch % 3 == 0 ? hot : spark, tipX - size / 2, tipY - size / 2, size, size);
        }
    }

    /// <summary>
    /// Confettis qui tombent en tournoyant sur toute la scène.
    /// </summary>
    private static void DrawConfetti(Graphics g, Rectangle scene, float sol, double time)
    {
        float height = sol - scene.Y;
        // One confetto per 12 px of width, clamped to 20 to 70.
        int count = Math.Clamp(scene.Width / 12, 20, 70);
        using SolidBrush brush = new(Color.White);
        PointF[] corners = new PointF[4];
        for (int i = 0; i < count; i++)
        {
            float speed = 14 + SeasonalTheme.HashNoise(i, 421) * 18;
            // Like the snowflakes, each piece falls from a seeded offset and wraps modulo the
            // height between the scene top and the ground.
            float y = scene.Y - 4 + (float)((SeasonalTheme.HashNoise(i, 422) * height + time * speed) % height);
            float x = scene.X + SeasonalTheme.HashNoise(i, 423) * scene.Width + (float)Math.Sin(time * 1.5 + i) * 4;
            // Pirouette : le confetti se présente tantôt de face, tantôt de tranche, sans jamais
            // descendre sous ce minimum.
            float angle = (float)(time * (2 + SeasonalTheme.HashNoise(i, 424) * 4) + i);
            // The lowest value is 0.25 of the full half-length, so a piece seen edge-on keeps a
            // half-length of 0.55 px.
            float halfLength = 2.2f * MathF.Max(0.25f, MathF.Abs(MathF.Cos(angle)));
            float halfWidth = 1.3f;
            float cos = MathF.Cos(angle * 0.4f);
            float sin = MathF.Sin(angle * 0.4f);
            // The four corners are the rectangle rotated by 0.4 times the spin angle. The corner
            // array is reused on each pass.
            corners[0] = new PointF(x - halfLength * cos + halfWidth * sin, y - halfLength * sin - halfWidth * cos);
            corners[1] = new PointF(x + halfLength * cos + halfWidth * sin, y + halfLength * sin - halfWidth * cos);
            corners[2] = new PointF(x + halfLength * cos - halfWidth * sin, y + halfLength * sin + halfWidth * cos);
            corners[3] = new PointF(x - halfLength * cos - halfWidth * sin, y - halfLength * sin + halfWidth * cos);
            brush.Color = Color.FromArgb(220, Couleurs[i % Couleurs.Length]);
            g.FillPolygon(brush, corners);
        }
    }

    /// <summary>
    /// The default garland palette and the confetti colors, used in order of the item index.
    /// </summary>
    private static readonly Color[] Couleurs =
    [
        Color.FromArgb(229, 72, 77), Color.FromArgb(245, 180, 40), Color.FromArgb(63, 185, 80),
        Color.FromArgb(66, 133, 244), Color.FromArgb(170, 90, 220)
    ];

    /// <summary>
    /// Computed once when the class is first initialized, so the seed search does not run on each
    /// draw.
    /// </summary>
    private static readonly int GraineCitrouille = FindSeed(0);
    private static readonly int GraineSorciere = FindSeed(4);

    /// <summary>
    /// The firework colors, picked by (salve * 3 + index) modulo 6, so each launch changes color
    /// between salves.
    /// </summary>
    private static readonly Color[] Gerbes =
    [
        Color.FromArgb(255, 96, 96), Color.FromArgb(255, 214, 90), Color.FromArgb(110, 190, 255),
        Color.FromArgb(200, 130, 255), Color.FromArgb(120, 230, 140), Color.FromArgb(255, 160, 210)
    ];
}
