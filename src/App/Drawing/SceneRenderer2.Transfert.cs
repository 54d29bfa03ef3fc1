/*
 * Draws an animated, time-driven transfer scene with GDI+: a hook lifts a sheet off a small pile,
 * carries it over an active card, lowers and releases it, while up to two walkers fetch cards from
 * a folder and drop them back on the pile. Every position is recomputed from `time` on each call,
 * so no animation state survives between frames beyond the shared static settings. Helper routines
 * draw carrier rows, the small icons they carry and two figures. The figure routines return an
 * anchor point for the caller. The static properties read `StyleChoisi` and `FichiersChoisis` to
 * choose where the transfer sits and how wide the crane margin is.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace App.Drawing;

internal static partial class SceneRenderer2
{
    /// <summary>
    /// True for the Atelier style, or for any equipment other than Bande whatever the style.
    /// </summary>
    public static bool TransfertSousLaTache => StyleChoisi == SceneStyle.Atelier || FichiersChoisis != Equipment.Bande;
    /// <summary>
    /// True only when the style is Opération and the equipment is Bande.
    /// </summary>
    public static bool TransfertSousLaGrue => StyleChoisi == SceneStyle.Opération && FichiersChoisis == Equipment.Bande;
    static bool PisteGrue => FichiersChoisis == Equipment.Grue;
    /// <summary>
    /// Gives 104 when the Grue track is shown and 46 otherwise.
    /// </summary>
    static int MargeGrue => PisteGrue ? 46 + 58 : 46;

    /// <summary>
    /// Insets from the right edge by 68 on the Grue track and by 28 otherwise, so with Right = 500
    /// this returns 432 or 472.
    /// </summary>
    static float CarrierEdgeX(Rectangle bounds) => bounds.Right - (PisteGrue ? 68f : 28f);

    //Une rangée de porteurs : la liseuse (1), la disquette sur son couvercle (2), sinon le chariot.
    static void DrawCarrierRow(Graphics g, int kind, float x, float y, float raise, int count, double time)
    {
        // Kinds 1 and 2 have their own drawings and every other kind falls back to DrawCart; both
        // drawn kinds show at most three icons, and a count of zero or less draws none.
        switch (kind)
        {
            case 1:
                using (var pen = new Pen(Color.FromArgb(200, 70, 60), 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                {
                    // `raise` moves only the first point of the handle, so raise = 1 shifts it 1
                    // right and 3 down.
                    g.DrawLines(pen, [new PointF(x + 6f + raise, y - 22f + 3f * raise), new PointF(x + 10f, y - 19f), new PointF(x + 11f, y - 2f), new PointF(x + 21f, y - 2f)]);
                    g.DrawLine(pen, x + 10f, y - 10f, x + 13f, y - 6f);
                }
                using (var brush = new SolidBrush(Color.FromArgb(40, 40, 46))) g.FillEllipse(brush, x + 8f, y - 7f, 7f, 7f);
                using (var brush = new SolidBrush(Acier)) g.FillEllipse(brush, x + 10.5f, y - 4.5f, 2f, 2f);
                for (int i = 0; i < Math.Min(3, count); i++)
                    DrawBlend(g, CarrierIconBounds(1, x, y, i), 1d, time);
                break;
            case 2:
                var tailPen = new Pen(Color.FromArgb(110, 112, 120), 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                using (var pen = tailPen) g.DrawLine(pen, x + 6f, y - 11f - 1.5f * raise, x + 11f, y - 7f);
                using (var brush = new SolidBrush(Color.FromArgb(150, 116, 76))) g.FillRectangle(brush, x + 10f, y - 7f, 27f, 2.5f); //couvercle
                using (var pen = new Pen(Color.FromArgb(110, 84, 54), 1f))
                {
                    g.DrawLine(pen, x + 10f, y - 7f, x + 10f, y - 10f);
                    g.DrawLine(pen, x + 37f, y - 7f, x + 37f, y - 10f);
                }
                // Two wheels are drawn, centred 13 and 31 to the right of x, both under the
                // 27-wide lid that starts at x + 10.
                using (var brush = new SolidBrush(Color.FromArgb(40, 40, 46))) foreach (var wheelX in (float[])[13f, 31f]) g.FillEllipse(brush, x + wheelX - 2.5f, y - 5f, 5f, 5f);
                for (int i = 0; i < Math.Min(3, count); i++)
                    DrawBlend(g, CarrierIconBounds(2, x, y, i), 1d, time);
                break;
            default:
                DrawCart(g, x, y, raise, count, time);
                break;
        }
    }

    /// <summary>
    /// Draws the figure with its feet at (x, y) and returns the point (x - 2, y - 36), just below
    /// the top edge of the head.
    /// </summary>
    static PointF DrawHelmet(Graphics g, float x, float y, double time)
    {
        var legPen = new Pen(Acier, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        using (var pen = legPen)
        {
            g.DrawLine(pen, x - 7f, y - 16f, x - 9f, y);
            g.DrawLine(pen, x + 7f, y - 16f, x + 9f, y);
        }
        using (var brush = new SolidBrush(Color.FromArgb(76, 150, 96))) g.FillRectangle(brush, x - 8f, y - 26f, 16f, 11f);
        var head = new PointF[] { new PointF(x - 13f, y - 37f), new PointF(x + 13f, y - 37f), new PointF(x + 8f, y - 26f), new PointF(x - 8f, y - 26f) };
        using (var brush = new SolidBrush(Color.FromArgb(96, 176, 116))) g.FillPolygon(brush, head);
        using (var pen = new Pen(Color.FromArgb(46, 98, 60), 1f)) { g.DrawPolygon(pen, head); g.DrawRectangle(pen, x - 8f, y - 26f, 16f, 11f); }
        // side takes only -1 and +1, so the two hubs sit 3.6 on either side of x.
        for (int side = -1; side <= 1; side += 2)
        {
            var hub = new PointF(x + side * 3.6f, y - 29.5f);
            using (var brush = new SolidBrush(Color.FromArgb(60, 62, 70))) g.FillEllipse(brush, hub.X - 3f, hub.Y - 3f, 6f, 6f);
            using (var pen = new Pen(Color.FromArgb(200, 200, 208), 1f))
                for (int spoke = 0; spoke < 3; spoke++)
                {
                    // Multiplying by side makes the two hubs spin in opposite directions, and the
                    // three spokes are spaced 120 degrees apart.
                    double angle = side * time * 6.0 + spoke * Math.PI * 2 / 3;
                    g.DrawLine(pen, hub.X, hub.Y, hub.X + (float)Math.Cos(angle) * 2.8f, hub.Y + (float)Math.Sin(angle) * 2.8f);
                }
        }
        // The lamp switches between bright and dim on the sign of sin(time * 5), so one on/off
        // cycle lasts 2π/5 time units.
        using (var brush = new SolidBrush(Math.Sin(time * 5.0) > 0 ? Color.FromArgb(255, 210, 90) : Color.FromArgb(120, 100, 50)))
            g.FillEllipse(brush, x + 3f, y - 23f, 2.4f, 2.4f);
        return new PointF(x - 2f, y - 36f);
    }

    /// <summary>
    /// Draws the figure with its base at (x, y) and returns (x - 6.5, y - 28.5), the centre of the
    /// glow ellipse drawn below.
    /// </summary>
    static PointF DrawFlame(Graphics g, float x, float y, double time)
    {
        var body = Color.FromArgb(150, 82, 62);
        using (var brush = new SolidBrush(Color.FromArgb(120, 66, 50))) g.FillRectangle(brush, x + 4f, y - 40f, 5f, 14f);
        for (int puff = 0; puff < 3; puff++) //la fumée monte, grossit et se dissipe
        {
            // Adding puff / 3 spaces the three puffs a third of a cycle apart, so one is always at
            // a different height from the others.
            float rise = (float)WrapValue(time * 0.35 + puff / 3.0, 1.0);
            // As rise goes from 0 to 1 the radius grows from 1.2 to 3.6 and the alpha falls from
            // 100 to 0.
            float radius = 1.2f + rise * 2.4f;
            using (var brush = new SolidBrush(Color.FromArgb((int)(100 * (1 - rise)), 190, 190, 198)))
                g.FillEllipse(brush, x + 6.5f + rise * 4f - radius, y - 42 - rise * LBloc - radius, radius * 2, radius * 2);
        }
        using (var path = new GraphicsPath())
        {
            path.AddArc(x - 12f, y - 34f, 24f, 24f, 180f, 180f); //dôme d'un demi-disque de rayon 12
            path.AddLine(x + 12f, y - 22f, x + 12f, y);
            path.AddLine(x - 12f, y, x - 12f, y - 22f);
            path.CloseFigure();
            using (var brush = new SolidBrush(body)) g.FillPath(brush, path);
            using (var pen = new Pen(Color.FromArgb(110, 58, 44), 1f))
            {
                g.DrawPath(pen, path);
                // Rules are drawn at y - 6, y - 12, y - 18 and y - 24; y - 30 fails the loop test.
                for (float lineY = y - 6; lineY > y - 30; lineY -= 6) g.DrawLine(pen, x - 11f, lineY, x + 11f, lineY);
            }
        }
        // The product of two sines stays within ±1, so glow stays between 0.5 and 1 and the fill
        // alpha between about 127 and 255.
        var glow = 0.75 + 0.25 * Math.Sin(time * 7.0) * Math.Sin(time * 2.3);
        using (var brush = new SolidBrush(Color.FromArgb((int)(255 * glow), 255, 140, 40))) g.FillEllipse(brush, x - 10f, y - 31f, 7f, 5f);
        using (var brush = new SolidBrush(Color.FromArgb((int)(220 * glow), 250, 110, 30))) g.FillRectangle(brush, x - 4f, y - 9f, 8f, 7f);
        using (var pen = new Pen(Color.FromArgb(90, 50, 38), 1f)) g.DrawRectangle(pen, x - 4, y - 9, 8, 7);
        return new PointF(x - 6.5f, y - 28.5f);
    }

    static void DrawCarrierIcon(Graphics g, int index, RectangleF bounds, double time)
    {
        // Bounds narrower than 30 draw nothing.
        if (bounds.Width < 30) return;
        // Each icon is anchored 7 in from the right edge and drawn upward from the top edge of the
        // bounds.
        float x = bounds.Right - 7f, y = bounds.Y;
        // Six designs repeat by index; a negative index gives a negative remainder, matches no
        // case and so takes the default design.
        switch (index % 6)
        {
            case 0:
                using (var brush = new SolidBrush(Color.FromArgb(225, 225, 232))) g.FillRectangle(brush, x - 3f, y - 5f, 5f, 5f);
                using (var pen = new Pen(Color.FromArgb(225, 225, 232), 1f))
                    g.DrawArc(pen, x + 1f, y - 4.5f, 3f, 3f, -90f, 180f);
                // The smoke is drawn only while Animations is on, and the cup itself is drawn
                // either way.
                if (Animations)
                    DrawSmoke(g, x - 0.5f, y - 6f, time);
                break;
            case 1:
                using (var brush = new SolidBrush(Color.FromArgb(176, 96, 64)))
                    g.FillPolygon(brush, [new PointF(x - 3f, y - 4f), new PointF(x + 3f, y - 4f), new PointF(x + 2f, y), new PointF(x - 2f, y)]);
                using (var brush = new SolidBrush(Color.FromArgb(76, 170, 90)))
                {
                    // The leaves sway at most 0.6 to either side.
                    float sway = (float)Math.Sin(time * 1.3) * 0.6f;
                    g.FillEllipse(brush, x - 4 + sway, y - 9f, 4f, 6f); g.FillEllipse(brush, x + sway, y - 10f, 4f, 7f);
                }
                break;
            case 2:
                using (var pen = new Pen(Color.FromArgb(150, 152, 160), 1.2f))
                    g.DrawLines(pen, [new PointF(x + 2f, y), new PointF(x + 2f, y - 7f), new PointF(x - 2f, y - 9f)]);
                using (var brush = new SolidBrush(Color.FromArgb(236, 112, 162)))
                    g.FillPolygon(brush, [new PointF(x - 5f, y - 7f), new PointF(x - 1f, y - 11f), new PointF(x + 1f, y - 9f), new PointF(x - 2f, y - 6f)]);
                using (var brush = new SolidBrush(Color.FromArgb(50, 255, 230, 160))) g.FillEllipse(brush, x - 7f, y - 6f, 8f, 6f);
                break;
            case 3: //trois rayures colorées
                Color[] colors = [Color.FromArgb(62, 99, 221), Color.FromArgb(48, 164, 108), Color.FromArgb(229, 72, 77)];
                int i;
                // Each stripe sits 2 higher, 0.5 further right and 1 narrower than the one below,
                // giving widths 8, 7 and 6.
                for (i = 0; i < 3; i++)
                    using (var brush = new SolidBrush(colors[i])) g.FillRectangle(brush, x - 4f + i * 0.5f, y - 2f - i * 2, 8 - i, 2f);
                break;
            case 4:
                using (var brush = new SolidBrush(Color.FromArgb(255, 205, 60))) { g.FillEllipse(brush, x - 3.5f, y - 4f, 7f, 4f); g.FillEllipse(brush, x - 3f, y - 7f, 3.6f, 3.6f); }
                using (var brush = new SolidBrush(Color.FromArgb(245, 140, 40)))
                    g.FillPolygon(brush, [new PointF(x - 3f, y - 6f + 0.4f), new PointF(x - 5f, y - 5), new PointF(x - 3f, y - 5f + 0.4f)]);
                break;
            default:
                using (var brush = new SolidBrush(Color.FromArgb(150, 112, 74))) g.FillRectangle(brush, x - 3f, y - 8f, 6f, 8f);
                using (var brush = new SolidBrush(Color.FromArgb(120, 170, 220))) g.FillRectangle(brush, x - 2f, y - 7f, 4f, 4f);
                using (var brush = new SolidBrush(Color.FromArgb(90, 160, 90))) g.FillRectangle(brush, x - 2f, y - 3f, 4f, 2f);
                break;
        }
    }

    static RectangleF CarrierIconBounds(int kind, float x, float y, int index)
    {
        switch (kind)
        {
            case 1:
                // Kind 1 icons stack upward 5 apart with a 0.6 sideways step per index.
                return new RectangleF(x + 11.5f + index * 0.6f, y - 8f - index * 5, 8.5f, 5f);
            case 2:
                // Kind 2 icons sit side by side 8.5 apart, which equals their width, so they touch
                // without overlapping.
                return new RectangleF(x + 11f + index * 8.5f, y - 12f, 8.5f, 5f);
            default:
                return GetLabelRect(x, y, index);
        }
    }

    //La grue prend une feuille sur la pile, la monte, la porte au-dessus de la case active et l'y pose ;
    //les porteurs vont au dossier et rapportent leur fiche sur la pile.
    static void DrawCarrierScene(Graphics g, double time, float baseX, float ceilingY, float groundY, Rectangle bounds, List<(float, float, float)> actives, float cardHeight)
    {
        // A full cycle lasts 5 time units and `load.Ratio` is the position within it; each new
        // cycle targets the next entry of `actives` and wraps around. For example, time = 12 gives
        // Ratio 0.4 and target index 2 % actives.Count.
        Load2 load;
        float stackX = baseX - 20f;
        float folderX = bounds.Right - 42f;
        float hookRest = ceilingY + 12f;
        // Keeps the sheet at least 5 high even for very short cards.
        float sheetHeight = Math.Max(5f, cardHeight - 2f);
        bool hasActive = actives.Count > 0;
        load.Ratio = hasActive ? time / 5d % 1d : 0d;
        // At most two walkers are drawn, however many actives there are.
        load.porteurs = Math.Min(2, actives.Count);

        using (var brush = new SolidBrush(Bois)) g.FillRectangle(brush, stackX - LBloc, groundY - 3f, 20f, 3f);
        TextRenderer.DrawText(g, Translator.Translate(StringResources.IK()), Fonts.Get(StringResources.GetString162(), 7f, FontStyle.Regular),
            new Rectangle((int)folderX - 8, (int)groundY + 1, 46, 14), Discret,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter);

        // Before 0.12 the range since the last pick wraps past the cycle end, so it is split into
        // [0.12, 1) and [0, Ratio); later in the cycle a single range from 0.12 is enough.
        int stacked = !hasActive ? 0
            : load.Ratio < 0.12 ? CountCarriers(0.12, 1d, ref load) + CountCarriers(0d, load.Ratio, ref load)
            : CountCarriers(0.12, load.Ratio, ref load);

        // The lid rises on a half sine while any walker is between phase 0.4 and 0.55, peaking at
        // 1 at phase 0.475; the highest lift among the walkers wins.
        double lidLift = 0d;
        for (int i = 0; i < load.porteurs; i++)
        {
            double phase = PhaseOf(i, ref load);
            if (phase >= 0.4 && phase < 0.55)
                lidLift = Math.Max(lidLift, Math.Sin((phase - 0.4) / 0.15 * Math.PI));
        }
        DrawFolder(g, folderX, groundY, (float)lidLift);

        float targetX, targetY, targetWidth;
        // With no active card the target falls back to the pile, using a default width of 42.
        if (!hasActive)
        {
            targetX = stackX;
            targetY = groundY;
            targetWidth = 42f;
        }
        else
        {
            var target = actives[(int)(time / 5d) % actives.Count];
            targetX = target.Item1;
            targetY = target.Item2;
            targetWidth = target.Item3;
        }

        // A target 60 wide gives a sheet 18 wide, but never narrower than LBloc.
        float sheetWidth = Math.Max(LBloc, targetWidth / 3f - 2f);
        float pickY = groundY - 3f - sheetHeight;
        // Keeps the drop point at least 4 below the hook's rest height, so the sheet never rises
        // above the ceiling line when the target is high.
        float dropY = Math.Max(hookRest + 4f, targetY - sheetHeight);
        float hookX = stackX;
        float sheetY = pickY;
        float hookY = hookRest;
        double landing = 0d;
        double sheetAlpha = 1d;
        bool carried = false;

        // The stages split the cycle as follows: descend to the pile (below 0.12), lift (0.12 to
        // 0.3), travel (0.3 to 0.48), lower (0.48 to 0.7), then release and return.
        if (!hasActive)
            sheetAlpha = 0d;
        else if (load.Ratio < 0.12)
        {
            hookY = hookRest + (pickY - hookRest) * (float)Ease(load.Ratio / 0.12);
            // The sheet fades in only over the last third of the descent, from 0.08 to 0.12.
            sheetAlpha = Math.Clamp((load.Ratio - 0.08) / 0.04, 0d, 1d);
        }
        else if (load.Ratio < 0.3)
        {
            carried = true;
            sheetY = pickY + (hookRest - pickY) * (float)Ease((load.Ratio - 0.12) / 0.18);
        }
        else if (load.Ratio < 0.48)
        {
            carried = true;
            // Ratio 0.39 is halfway through the travel window, so the hook is at Ease(0.5) of the
            // way from pile to target.
            hookX = (float)(stackX + (targetX - stackX) * Ease((load.Ratio - 0.3) / 0.18));
            sheetY = hookRest;
        }
        else if (load.Ratio < 0.7)
        {
            carried = true;
            hookX = targetX;
            double descent = (load.Ratio - 0.48) / 0.22;
            // The smoothstep d²(3 − 2d) starts and ends the descent at zero speed.
            sheetY = hookRest + (dropY - hookRest) * (float)(descent * descent * (3d - 2d * descent));
            // Near the end of the descent the sheet bounces up by at most 1.5 before it settles.
            if (descent > FinTournee)
                sheetY -= (float)Math.Sin((descent - FinTournee) / 0.08 * Math.PI) * 1.5f;
        }
        else
        {
            sheetY = dropY;
            // The sheet fades out over 0.7 to 0.8 while the hook climbs back; from 0.8 the hook
            // travels back to the pile.
            landing = Math.Min(1d, (load.Ratio - 0.7) / 0.1);
            hookY = dropY + (hookRest - dropY) * (float)Ease(Math.Clamp((load.Ratio - 0.7) / 0.1, 0d, 1d));
            hookX = (float)(targetX + (stackX - targetX) * Ease(Math.Clamp((load.Ratio - 0.8) / 0.2, 0d, 1d)));
        }
        // While the sheet is carried the hook tip follows it, so the cable always ends on the
        // sheet.
        if (carried)
            hookY = sheetY;

        int stackCount = Math.Min(5, stacked);
        // During the pick, the pile fades out as the lifted sheet fades in, so the top sheet
        // appears to move onto the hook.
        double stackAlpha = hasActive && load.Ratio < 0.12 ? 1d - sheetAlpha : 1d;
        if (stackAlpha > 0.02)
        {
            // At most five sheets are drawn, each 2.2 higher than the last and shifted 1 sideways
            // on alternate sheets.
            for (int i = 0; i < stackCount; i++)
                using (var brush = new SolidBrush(WithAlpha(Papier, stackAlpha)))
                    g.FillRectangle(brush, stackX - 7f + i % 2, groundY - 5.2f - i * 2.2f, 14f, 2f);
        }

        using (var pen = new Pen(Color.FromArgb(180, 200, 200, 210), 1f))
        {
            g.DrawLine(pen, hookX, ceilingY, hookX, hookY);
            using (var brush = new SolidBrush(Casque)) g.FillEllipse(brush, hookX - 2f, hookY - 1f, 4f, 4f);
        }

        // landing fades the sheet during release; before it is carried, the pick fade-in alpha
        // applies instead.
        double visible = (1d - landing) * (carried || landing > 0d ? 1d : sheetAlpha);
        if (hasActive && visible > 0.02)
        {
            // The sheet stays over the pile until the hook takes it, then follows the hook's x.
            float sheetX = carried || landing > 0d ? hookX : stackX;
            var sheet = new RectangleF(sheetX - sheetWidth / 2f, sheetY + 1f, sheetWidth, sheetHeight);
            // The colour uses the same index as the target, so the sheet takes the colour of the
            // team it is heading to.
            using (var brush = new SolidBrush(Color.FromArgb((int)(215d * visible), GetTeamColor((int)(time / 5d) % actives.Count)))) g.FillRectangle(brush, sheet);
            using (var pen = new Pen(Color.FromArgb((int)(180d * visible), 190, 215, 255), 1f)) g.DrawRectangle(pen, sheet.X, sheet.Y, sheet.Width, sheet.Height);
            // Ruled lines are added only when the sheet is at least 7 high and are spaced 3 apart.
            if (sheet.Height >= 7f)
            {
                using (var pen = new Pen(Color.FromArgb((int)(120d * visible), Papier), 1f))
                    for (float lineY = sheet.Y + 3f; lineY < sheet.Bottom - 2f; lineY += 3f)
                        g.DrawLine(pen, sheet.X + 3f, lineY, sheet.Right - 3f, lineY);
            }
            SceneRenderer.DrawLightString(g, sheet, 1d - landing, time);
        }

        // Three puffs at offsets -1, 0 and +1 grow from radius 2 to 5, spread outward, rise 4 and
        // fade out as landing goes to 1.
        if (landing > 0d)
        {
            for (int i = 0; i < 3; i++)
            {
                int side = i - 1;
                float radius = 2f + (float)landing * 3f;
                using (var brush = new SolidBrush(Color.FromArgb((int)(120d * (1d - landing)), 210, 210, 220)))
                    g.FillEllipse(brush, targetX + side * (sheetWidth / 2f + 4f * (float)landing) - radius, targetY - radius - 1f - (float)landing * 4f, radius * 2f, radius * 2f);
            }
        }

        float homeX = stackX + 8f;
        float folderStop = folderX - 2f;
        float carryY = groundY - 18f - 3f;
        // Walker phases run walk to the folder (below 0.4), take a card (0.4 to 0.55), walk back
        // carrying it (0.55 to 0.9), then drop it on the pile.
        for (int i = 0; i < load.porteurs; i++)
        {
            double phase = PhaseOf(i, ref load);
            float walkerX;
            var pose = PoseKind.Court;
            PointF? card = null;
            float cardAlpha = 1f;
            if (phase < 0.4)
                walkerX = (float)(homeX + (folderStop - homeX) * Ease(phase / 0.4));
            else if (phase < 0.55)
            {
                walkerX = folderStop;
                pose = PoseKind.Bravo;
                float lift = (float)((phase - 0.4) / 0.15);
                float folderTop = groundY - HauteurDossierProjet + 2f;
                // The card slides from the folder opening up to carrying height in step with the
                // lid lift.
                card = new PointF(folderStop + (folderX + 15f - folderStop) * (1f - lift), folderTop + (carryY - folderTop) * lift);
            }
            else if (phase < 0.9)
            {
                walkerX = (float)(folderStop + (homeX - folderStop) * Ease((phase - 0.55) / 0.35));
                // The carried card bobs upward by at most 1.
                card = new PointF(walkerX, carryY + (float)Math.Abs(Math.Sin(phase * 40d)) * -1f);
            }
            else
            {
                walkerX = homeX;
                pose = PoseKind.Bravo;
                float drop = (float)Math.Clamp((phase - 0.9) / 0.08, 0d, 1d);
                // The drop target is the top of the drawn pile, which is capped at five sheets
                // like the pile itself.
                float stackTop = groundY - 5.2f - Math.Min(5, stacked) * 2.2f;
                card = new PointF(homeX + (stackX - homeX) * drop, carryY + (stackTop - carryY) * drop);
                // The card stays opaque for the first 60% of the drop and then fades out; drop =
                // 0.8 gives alpha 0.5.
                cardAlpha = 1f - Math.Max(0f, drop - 0.6f) / 0.4f;
            }
            // Adding i * 2 to the animation time keeps the two walkers out of step.
            DrawIcon(g, walkerX, groundY, 18f, Texte, time * 9d + i * 2, pose, Casque, null, 1);
            if (card.HasValue)
                DrawTiltedCard(g, card.Value, 0f, 0.8f, cardAlpha);
        }
    }
}
