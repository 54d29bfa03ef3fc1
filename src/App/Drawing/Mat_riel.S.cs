/*
 * Draws an animated production-line scene with GDI+ and provides the small drawing helpers it
 * uses. DrawCrossingScene first derives a shared timing plan (period, cadence, arrival delay,
 * first departure) from the scene width. Every moving part then reads its position from the same
 * clock value `time` through that plan: folder, pouring wheel, press, rail blocks, pile, and the
 * left and right carriers. Each helper draws one prop at given coordinates and keeps no state. The
 * clipping and transform helpers save and restore the Graphics state so later drawing is
 * unaffected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using App.Planning;

namespace App.Drawing;

internal static partial class SceneRenderer2
{
    // Scène de passage : un porteur vide le dossier dans la roue, les blocs glissent sur le rail jusqu'au tas,
    // un second porteur les charge sur son chariot et les dépose dans la case cible.
    static void DrawCrossingScene(Graphics g, Rectangle bounds, float ground, float width, double fill, RectangleF target, double time, CrossingState state)
    {
        Schedule plan = default;
        plan.Ground = ground;
        // Example: width 400 gives reserve 100, usable 320, leftSpan 128 and rightSpan 192. Width
        // 1000 gives reserve 140, usable 880, leftSpan 352 and rightSpan 528.
        float reserve = 20f + Math.Min(width * 0.2f, 120f),
              usable = width - (reserve - 20f),
              leftSpan = usable * 0.4f, rightSpan = usable - leftSpan,
              folderX = bounds.X + 4f, walkStart = bounds.X + 46f, walkEnd = walkStart + leftSpan,
              wheelX = walkEnd + 21f, barrierX = wheelX + 23f, railEnd = barrierX + 6f + reserve, railY = plan.Ground - 14f;
        // The pile's pallet sits just past the rail end, and every slot rectangle is computed from
        // plan.TaskX.
        plan.TaskX = railEnd + 3f;
        float cartStart = plan.TaskX + 42f, cartEnd = cartStart + rightSpan;
        // A second carrier is added on a side only when that span exceeds 240 px. So width 1000
        // has two per side and width 400 has one.
        int leftWorkers = leftSpan > 240f ? 2 : 1, rightWorkers = rightSpan > 240f ? 2 : 1;
        // The period is the slower side's full round trip divided by its worker count: two walks
        // plus the fixed pick-up and drop phases (0.9 + 0.8 left, 1.1 + 1.4 right). It is clamped
        // to at most 12 s. Example: rightSpan 192 gives 384 / 46.75 + 2.5 ≈ 10.71 s.
        plan.periode = Math.Clamp(Math.Max((2f * leftSpan / MarcheBande + 0.9 + 0.8) / leftWorkers, (2f * rightSpan / 46.75 + 1.1 + 1.4) / rightWorkers), AbymeDuree, 12d);
        // Three blocks per period, which matches the three sheets a left carrier pours and the
        // three cart slots on the right.
        plan.cadence = plan.periode / 3d;
        // The rail moves blocks at 24 px/s, the same speed used for blockX below and for the
        // scrolling rail ticks.
        float railTime = (railEnd - barrierX) / 24f;
        // This is the delay from a cadence tick until its block lands on the pile: the press time,
        // the rail travel, then the 0.3 s morph.
        plan.arrivee = Pressee + railTime + 0.3;
        double offset = plan.periode * 0.37;
        // The right carriers run `offset` later than the left, and their first slot leaves the
        // pile 0.05 s into their cycle.
        plan.premierDepart = offset + 0.05;
        plan.minimum = long.MaxValue;
        // plan.minimum keeps the smallest TickCount over three arrival times and three pick-up
        // times, each wrapped into one period. The 1e-06 nudge lands each sample just after its
        // event rather than on it.
        for (int i = 0; i < 3; i++) { plan.minimum = Math.Min(plan.minimum, TickCount(WrapValue(plan.arrivee + i * plan.cadence, plan.periode) + 1e-06, ref plan)); }
        // The 0.3 s spacing here matches the per-slot delays 0.05, 0.35 and 0.65 used by the right
        // carriers' loading phase.
        for (int i = 0; i < 3; i++) { plan.minimum = Math.Min(plan.minimum, TickCount(WrapValue(plan.premierDepart + i * 0.3, plan.periode) + 1e-06, ref plan)); }

        double leftCycle = leftWorkers * plan.periode,
               walkTime = Math.Max(0.05, Math.Min((double)(leftSpan / 35f), (leftCycle - 0.9 - 0.8) / 2d));
        float blockWidth = Math.Min(LBloc, leftSpan),
              lift = 0f;
        // The folder flap rises as a sine bump during each carrier's 0.9 s pick-up: 0 at the
        // start, 1 at t = 0.45, back to 0 at 0.9. The largest bump among the workers wins.
        for (int i = 0; i < leftWorkers; i++) { double t = WrapValue(time - i * plan.periode, leftCycle); if (t < 0.9) lift = Math.Max(lift, (float)Math.Sin(Math.PI * t / 0.9)); }
        DrawFolder(g, folderX, plan.Ground, lift, 1d - fill);
        PointF anchor = ComputeAnchor(g, state.Machine, wheelX, plan.Ground, time);
        // Phase is the position inside the current cadence. The open window starts at 0.8 s and
        // lasts at least 0.2 s, so the division below never hits zero.
        double phase = WrapValue(time, plan.cadence),
               openStart = 0.8, openEnd = Math.Max(openStart + 0.2, plan.cadence - Pressee);
        float pour = (float)Math.Clamp((phase - openStart) / (openEnd - openStart), 0d, 1d);
        // Flow is drawn only while pour is strictly between 0 and 1, that is, while the chute is
        // actually emptying.
        DrawCable(g, wheelX, barrierX, plan.Ground, railY, pour > 0f && pour < 1f, time);
        DrawBarrier(g, barrierX, plan.Ground);
        DrawRail(g, barrierX - 9f, railEnd, railY, plan.Ground, time);
        if (pour > 0.05) { using var brush = new SolidBrush(Color.FromArgb(110, matiere)); g.FillRectangle(brush, barrierX - 5f, railY - 6f * pour, LBloc, Math.Max(1.5f, 6f * pour)); }

        // Blocs sur le rail : posés pendant la descente, puis transférés vers leur place dans le tas.
        double current = Math.Floor(time / plan.cadence);
        for (int i = 0; i < 40; i++)
        {
            double start = (current - i) * plan.cadence,
                   age = time - start;
            if (age > plan.arrivee) break;
            // The block waits under the press for Pressee seconds and then slides at 24 px/s.
            float blockX = barrierX + 24f * (float)Math.Max(0d, age - Pressee);
            RectangleF block = new(blockX - 5f, railY - 6f, LBloc, 6f);
            if (age < Pressee + railTime)
            { DrawBlend(g, block, 1d, time); }
            else
            { float progress = (float)((age - Pressee - railTime) / 0.3);
            RectangleF from = new(railEnd - 5f, railY - 6f, LBloc, 6f);
            // The target slot is the pile height just before this block's own arrival, capped at
            // index 4.
            DrawMorph(g, from, SlotRect(Math.Min(4, VisibleSlots(start + plan.arrivee - 0.0001, ref plan)), ref plan), progress, 2f, false, time); }
        }
        // The press is down (0) until Pressee, eases up over 0.35 s, stays up, then eases back
        // down during the last 0.22 s of the cadence. Sparks show only in the first 0.33 s.
        double gate = phase < Pressee ? 0d : phase < AlCourse ? Ease((phase - Pressee) / 0.35) : phase > plan.cadence - 0.22 ? 1d - Ease((phase - (plan.cadence - 0.22)) / 0.22) : 1d;
        DrawHelmet(g, barrierX, plan.Ground, railY, (float)gate, phase < 0.33);

        // Palette sous le tas.
        using (var brush = new SolidBrush(Palette))
        {
            g.FillRectangle(brush, plan.TaskX, plan.Ground - 3f, 34f, 2.2f);
            g.FillRectangle(brush, plan.TaskX + 1f, plan.Ground - 1f, 3f, 1f);
            g.FillRectangle(brush, plan.TaskX + 15.5f, plan.Ground - 1f, 3f, 1f);
            g.FillRectangle(brush, plan.TaskX + 30f, plan.Ground - 1f, 3f, 1f);
        }
        // Blocks already settled on the pile at this instant.
        int count = VisibleSlots(time, ref plan);
        for (int i = 0; i < count; i++) { DrawBlend(g, SlotRect(i, ref plan), 1d, time); }

        // Porteurs de gauche : prise au dossier, marche vers la roue, vidage, retour.
        float carryY = plan.Ground - 24f - 4f;
        for (int i = 0; i < leftWorkers; i++)
        {
            // Each left carrier is shifted by one period inside a cycle of workers × period, so
            // two carriers alternate.
            double t = WrapValue(time - i * plan.periode, leftCycle);
            Color colour = state.ColourFor(i);
            Emblem hat = state.HatFor(i);
            float x;
            PoseKind pose = PoseKind.Court;
            int facing = 1;
            double stride = time * 14d + i * 2;
            // Pick-up phase (0.9 s): the carrier steps back by blockWidth in the first 0.2 s,
            // facing the folder. Sheets then travel from the folder to the hand between 0.2 s and
            // 0.75 s.
            if (t < 0.9)
            {
                x = walkStart + blockWidth * (1f - (float)Ease(Math.Clamp(t / 0.2, 0d, 1d)));
                pose = PoseKind.Bravo;
                facing = -1;
                stride = time * 4d;
                float grab = (float)Ease(Math.Clamp((t - 0.2) / 0.55, 0d, 1d));
                DrawIconWithBrush(g, x, plan.Ground, 24f, colour, stride, pose, hat, null, facing);
                PointF from = new(folderX + 15f, plan.Ground - HauteurDossierProjet);
                PointF hand = new(x + facing * 2.3f, carryY);
                if (state.Contenant != 0) DrawIcon(g, state.Contenant, hand, grab >= 1f ? 3 : 0);
                if (state.Contenant == 0 || grab < 1f) DrawFootprints(g, Interpolate(from, hand, grab, 4f), 3);
            }
            else if ((t -= 0.9) < walkTime)
            {
                x = walkStart + leftSpan * (float)Ease(t / walkTime);
                DrawIconWithBrush(g, x, plan.Ground, 24f, colour, stride, pose, hat, null, 1);
                // The carried container bobs up to 1.5 px with |sin(stride)|.
                DrawIcon(g, state.Contenant, new PointF(x + 2.3f, carryY - (float)Math.Abs(Math.Sin(stride)) * 1.5f), 3);
            }
            else if ((t -= walkTime) < 0.8)
            {
                // Emptying phase (0.8 s): three sheets leave 0.15 s apart and each takes 0.45 s to
                // reach the wheel's anchor, tilting, shrinking and fading over its last 30%. The
                // last sheet finishes at 0.75 s.
                x = walkEnd;
                DrawIconWithBrush(g, x, plan.Ground, 24f, colour, time * 4d, PoseKind.Bravo, hat, null, 1);
                PointF hand = new(x + 2.3f, carryY);
                int remaining = 0;
                for (int sheet = 0; sheet < 3; sheet++)
                {
                    float progress = (float)((t - sheet * 0.15) / 0.45);
                    // Sheets whose flight has not begun still count as sitting in the container.
                    if (progress < 0f) remaining++;
                    else if (progress < 1f) DrawTiltedCard(g, Interpolate(hand, anchor, progress, 8f), progress * 5f, 0.6f * (1f - 0.6f * progress), progress < 0.7f ? 1f : (1f - progress) / 0.3f);
                }
                DrawIcon(g, state.Contenant, hand, remaining);
            }
            else if ((t -= 0.8) < walkTime)
            {
                // The return walk ends at walkStart + blockWidth, the same x where the pick-up
                // phase begins, so the loop has no jump.
                x = walkEnd - (leftSpan - blockWidth) * (float)Ease(t / walkTime);
                DrawIconWithBrush(g, x, plan.Ground, 24f, colour, stride, pose, hat, null, -1);
                if (state.Contenant != 0) DrawIcon(g, state.Contenant, new PointF(x - 2.3f, carryY + 1f - (float)Math.Abs(Math.Sin(stride)) * 1.5f), 0);
            }
            else
            {
                // The carrier idles here for whatever is left of the cycle after the two walks and
                // the fixed phases.
                DrawIconWithBrush(g, walkStart + blockWidth, plan.Ground, 24f, colour, time, PoseKind.Debout, hat, null, -1);
                if (state.Contenant != 0) DrawIcon(g, state.Contenant, new PointF(walkStart + blockWidth + 8f, plan.Ground - 3.5f), 0);
            }
        }

        // Porteurs de droite : chargement au tas, poussée du chariot, dépôt dans la case cible, retour.
        double rightCycle = rightWorkers * plan.periode,
               cartTime = Math.Max(0.05, Math.Min((double)(rightSpan / 30f), (rightCycle - 1.1 - 1.4) / 2d));
        for (int i = 0; i < rightWorkers; i++)
        {
            // cycleStart is the absolute time this carrier's current cycle began. It lets slot
            // lookups ask for the pile height at the moment each block leaves.
            double t = WrapValue(time - offset - i * plan.periode, rightCycle),
                   cycleStart = time - t;
            // Colour and hat indices start at 2, so the right carriers are styled separately from
            // the left ones at 0 and 1.
            Color colour = state.ColourFor(2 + i);
            Emblem hat = state.HatFor(2 + i);
            // Loading phase (1.1 s): slots start at 0.05, 0.35 and 0.65 s and each morph lasts 0.4
            // s, so all three are loaded by 1.05 s.
            if (t < 1.1)
            {
                float x = cartStart;
                DrawIconWithBrush(g, x, plan.Ground, 24f, colour, time * 4d, PoseKind.Bravo, hat, null, -1);
                int loaded = 0;
                var moving = new List<(RectangleF, RectangleF, float)>();
                for (int slot = 0; slot < 3; slot++)
                {
                    double delay = 0.05 + slot * 0.3;
                    float progress = (float)((t - delay) / 0.4);
                    if (progress >= 1f) loaded++;
                    else if (progress >= 0f) moving.Add((SlotRect(Math.Min(4, VisibleSlots(cycleStart + delay + 0.0001, ref plan)), ref plan), CarrierIconBounds(state.Engin, x, plan.Ground, slot), progress));
                }
                DrawCarrierRow(g, state.Engin, x, plan.Ground, 0f, loaded, time);
                // Moving blocks are drawn after the cart row so they appear on top of it.
                foreach (var (from, to, progress) in moving) DrawMorph(g, from, to, progress, 12f, false, time);
            }
            else if ((t -= 1.1) < cartTime)
            { float x = cartStart + rightSpan * (float)Ease(t / cartTime); DrawIconWithBrush(g, x, plan.Ground, 24f, colour, time * 12d + i * 2, PoseKind.Pousse, hat, null, 1); DrawCarrierRow(g, state.Engin, x, plan.Ground, 1f, 3, time); }
            else if ((t -= cartTime) < 1.4)
            {
                // Drop phase (1.4 s): slots leave in reverse order 2, 1, 0, starting 0.1 s in and
                // 0.4 s apart, each taking 0.45 s. The last one lands at 1.35 s.
                float x = cartEnd;
                DrawIconWithBrush(g, x, plan.Ground, 24f, colour, time * 4d, PoseKind.Bravo, hat, null, 1);
                int remaining = 0;
                var leaving = new List<(RectangleF, float)>();
                for (int slot = 2; slot >= 0; slot--)
                {
                    float progress = (float)((t - 0.1 - (2 - slot) * 0.4) / 0.45);
                    if (progress < 0f) remaining++;
                    else if (progress < 1f) leaving.Add((CarrierIconBounds(state.Engin, x, plan.Ground, slot), progress));
                }
                DrawCarrierRow(g, state.Engin, x, plan.Ground, 0f, remaining, time);
                // The arc height is clamped between 2 and 14 px and kept at least 4 px below the
                // top of bounds, so the flight stays inside the scene.
                foreach (var (from, progress) in leaving) { float arc = Math.Max(2f, Math.Min(14f, Math.Min(from.Y, target.Y) - bounds.Y - 4f)); DrawMorph(g, from, target, progress, arc, true, time); }
            }
            else if ((t -= 1.4) < cartTime)
            { float x = cartEnd - rightSpan * (float)Ease(t / cartTime); DrawIconWithBrush(g, x, plan.Ground, 24f, colour, time * 12d + i * 2, PoseKind.Tire, hat, null, -1); DrawCarrierRow(g, state.Engin, x, plan.Ground, 1f, 0, time); }
            else { DrawIconWithBrush(g, cartStart, plan.Ground, 24f, colour, time, PoseKind.Tient, hat, null, 1); DrawCarrierRow(g, state.Engin, cartStart, plan.Ground, 0f, 0, time); }
        }
    }

    // Petite pile de feuilles en quinconce.
    static void DrawFootprints(Graphics g, PointF at, int count)
    {
        // Cards alternate a 0.8 px x offset and rise 1.4 px each, which produces a staggered
        // stack.
        for (int i = 0; i < count; i++)
        {
            DrawTiltedCard(g, new PointF(at.X + (i % 2 == 0 ? 0f : 0.8f), at.Y - i * 1.4f), 0f, 0.6f, 1f);
        }
    }

    // Dossier projetable : fond, feuilles selon le remplissage, rabat soulevé selon l'ouverture.
    static void DrawFolder(Graphics g, float x, float ground, float lift, double fill)
    {
        float top = ground - HauteurDossierProjet;
        using (var brush = new SolidBrush(DossierFond))
        {
            g.FillRectangle(brush, x + 2f, top - 4f, 12f, 5f);
            using GraphicsPath path = CreateRoundedPath(new RectangleF(x, top, LargeurDossierProjet, HauteurDossierProjet), 3f);
            g.FillPath(brush, path);
        }
        // This gives 0 to 4 pages. Example: fill 0.3 gives ceil(1.2) = 2.
        int pages = (int)Math.Ceiling(Math.Clamp(fill, 0d, 1d) * 4d);
        using (var brush = new SolidBrush(Papier))
        using (var pen = new Pen(Color.FromArgb(150, 120, 125, 140), 1f))
        {
            for (int i = 0; i < pages; i++)
            {
                // Higher pages are lifted more: page i rises by lift × (1 + i) when the flap
                // opens.
                RectangleF page = new(x + 4f + i, top + 3f - i * 1.8f - lift * (1 + i), HauteurDossierProjet - i * 2, 3f);
                g.FillRectangle(brush, page);
                g.DrawLine(pen, page.X, page.Y, page.Right, page.Y);
            }
        }
        // At full lift the flap drops 9.9 px and widens 4 px on each side.
        float drop = 9.9f * lift,
              flare = 4f * lift,
              flapY = top + 6f + drop;
        PointF[] flap = { new(x - flare, flapY), new(x + LargeurDossierProjet + flare, flapY), new(x + LargeurDossierProjet, ground), new(x, ground) };
        using (var brush = new SolidBrush(DossierFace)) g.FillPolygon(brush, flap);
        using (var pen = new Pen(DossierBord, 1f)) g.DrawPolygon(pen, flap);
    }

    // Roue de bétonnière sur trépied ; renvoie le point de vidage.
    static PointF DrawWheel(Graphics g, float x, float ground, double time)
    {
        using (var pen = new Pen(Acier, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.DrawLine(pen, x, ground - 17f, x - 10f, ground);
            g.DrawLine(pen, x, ground - 17f, x - 2f, ground);
            g.DrawLine(pen, x, ground - 17f, x + 8.5f, ground - 3.5f);
        }
        using (var brush = new SolidBrush(Color.FromArgb(40, 40, 46))) g.FillEllipse(brush, x + 5f, ground - 7f, 7f, 7f);
        using (var brush = new SolidBrush(Acier)) g.FillEllipse(brush, x + 7.5f, ground - 4.5f, 2f, 2f);
        // Save/Restore undoes the translate and rotate below, so the caller's transform is left
        // unchanged.
        GraphicsState saved = g.Save();
        g.TranslateTransform(x, ground - 24f);
        g.RotateTransform(210f);
        using (var drum = new GraphicsPath())
        {
            drum.AddPolygon(new PointF[] { new(-12f, -6f), new(-9f, -9f), new(3f, -9.5f), new(10f, -6.5f), new(15f, -4.5f), new(15f, 4.5f), new(10f, 6.5f), new(3f, 9.5f), new(-9f, 9f), new(-12f, 6f) });
            using (var brush = new SolidBrush(TeinteBetonniere)) g.FillPath(brush, drum);
            Region oldClip = g.Clip;
            // Stripes are clipped to the drum outline. The previous clip is put back and disposed
            // afterwards.
            g.SetClip(drum, CombineMode.Intersect);
            using (var pen = new Pen(Color.FromArgb(185, 100, 22), 1.4f))
            {
                for (int i = 0; i < 4; i++)
                {
                    // Four stripes 7 px apart scroll at 12 px/s and wrap every 28 px across the
                    // drum.
                    float stripeX = -14f + (float)WrapValue(i * 7 + time * 12d, 28d);
                    g.DrawLine(pen, stripeX - 2.5f, -9f, stripeX + 2.5f, 9f);
                }
            }
            using (var pen = new Pen(Color.FromArgb(120, 255, 210, 150), 1.2f)) g.DrawLine(pen, -9f, 5.5f, 9f, 5.5f);
            g.Clip = oldClip;
            oldClip.Dispose();
            using (var pen = new Pen(Color.FromArgb(160, 88, 20), 1f)) g.DrawPath(pen, drum);
        }
        using (var brush = new SolidBrush(Color.FromArgb(46, 30, 18))) g.FillEllipse(brush, 12.5f, -4.5f, 5f, 9f);
        using (var pen = new Pen(Color.FromArgb(250, 180, 100), 1.2f)) g.DrawEllipse(pen, 12.5f, -4.5f, 5f, 9f);
        g.Restore(saved);
        // The returned point is fixed relative to x and ground and does not depend on time.
        return new PointF(x - 13f, ground - 31.5f);
    }

    // Goulotte de la roue vers la barrière, avec la coulée quand elle est ouverte.
    static void DrawCable(Graphics g, float fromX, float toX, float ground, float railY, bool pouring, double time)
    {
        using (var pen = new Pen(Color.FromArgb(120, 122, 130), 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLine(pen, fromX + 9f, ground - 28f, toX - 2f, ground - 25f);
        if (!pouring) return;
        // The stream width wobbles between 1.4 and 1.8 px.
        using var flow = new Pen(Color.FromArgb(200, matiere), 1.6f + (float)Math.Sin(time * 20d) * 0.2f);
        g.DrawLine(flow, toX - 2f, ground - 24f, toX - 1f, railY - 1f);
    }

    // Portique de la barrière.
    static void DrawBarrier(Graphics g, float x, float ground)
    {
        using (var pen = new Pen(Acier, 2f))
        {
            g.DrawLine(pen, x - 9f, ground, x - 9f, ground - 38f);
            g.DrawLine(pen, x + 9f, ground, x + 9f, ground - 38f);
        }
        using var brush = new SolidBrush(Color.FromArgb(120, 122, 130));
        g.FillRectangle(brush, x - 10.5f, ground - 40f, 21f, 3f);
    }

    // Presse du portique : descend vers le rail puis remonte ; étincelles au contact.
    static void DrawHelmet(Graphics g, float x, float ground, float railY, float raise, bool flash)
    {
        using (var brush = new SolidBrush(Casque)) g.FillRectangle(brush, x - 3f, ground - 37f, 6f, 8f);
        // raise 0 puts the plate 2.5 px above a 6 px-high block on the rail. raise 1 parks it at
        // ground − 27.5.
        float down = railY - 6f - 2.5f,
              up = ground - 27.5f,
              y = down + (up - down) * raise;
        using (var pen = new Pen(Color.FromArgb(200, 200, 210), 1.6f)) g.DrawLine(pen, x, ground - 29f, x, y);
        using (var brush = new SolidBrush(Color.FromArgb(214, 168, 20))) g.FillRectangle(brush, x - 5.5f, y, 11f, 2.5f);
        if (!flash) return;
        using var spark = new Pen(Color.FromArgb(180, 140, 190, 255), 1f);
        g.DrawLine(spark, x - 7f, railY - 3f, x - 9.5f, railY - 5f);
        g.DrawLine(spark, x + 7f, railY - 3f, x + 9.5f, railY - 5f);
    }

    // Rail sur poteaux, avec stries qui défilent.
    static void DrawRail(Graphics g, float left, float right, float y, float ground, double time)
    {
        using (var pen = new Pen(Color.FromArgb(100, 100, 108), 1.4f))
        {
            float first = left + 26f;
            // The post count is the span divided by 36, with at least 1, and posts are spaced
            // evenly from first to right − 4. The guard on first skips every post when the rail is
            // too short. Example: left 0, right 110 gives posts at 26, 66 and 106.
            for (int posts = Math.Max(1, (int)((right - 4f - first) / 36f)), i = 0; i <= posts && first <= right - 4f; i++)
            {
                float postX = first + (right - 4f - first) * i / posts;
                g.DrawLine(pen, postX, y + 3f, postX, ground);
            }
        }
        using (var brush = new SolidBrush(Color.FromArgb(60, 62, 70))) g.FillRectangle(brush, left, y, right - left, 3f);
        using (var pen = new Pen(Color.FromArgb(118, 120, 128), 1f)) g.DrawLine(pen, left, y, right, y);
        using (var pen = new Pen(Color.FromArgb(96, 98, 106), 1f))
        {
            // Ticks repeat every 8 px and scroll at 24 px/s, matching the block speed on the rail.
            for (float tickX = left + (float)WrapValue(time * 24d, 8d); tickX < right - 1f; tickX += 8f)
                g.DrawLine(pen, tickX, y + 1f, tickX - 1.5f, y + 2.6f);
        }
        using var rollers = new SolidBrush(Color.FromArgb(130, 132, 140));
        g.FillEllipse(rollers, left - 2.5f, y - 1f, 5f, 5f);
        g.FillEllipse(rollers, right - 2.5f, y - 1f, 5f, 5f);
    }

    // Emplacement d'un bloc sur le chariot.
    static RectangleF GetLabelRect(float x, float ground, int slot)
    {
        // Slots 0 and 1 sit side by side. Any other index maps to the upper slot, centred at
        // 14.25, midway between them.
        switch (slot)
        {
            case 0:
                return new RectangleF(x + 10f, ground - 17.5f, 8.5f, 5f);
            case 1:
                return new RectangleF(x + 18.5f, ground - 17.5f, 8.5f, 5f);
            default:
                return new RectangleF(x + 14.25f, ground - 22.5f, 8.5f, 5f);
        }
    }

    // Chariot à bras : poignée levée selon l'inclinaison, caisse, roue et jusqu'à trois blocs chargés.
    static void DrawCart(Graphics g, float x, float ground, float lift, int count, double time)
    {
        using (var pen = new Pen(Palette, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        {
            PointF[] handle = { new(x + 6f, ground - 9.5f - 1.5f * lift), new(x + 14f, ground - 7.5f), new(x + 25f, ground - 3.5f) };
            g.DrawLines(pen, handle);
            g.DrawLine(pen, x + 14f, ground - 7f, x + 13.5f, ground - 1.5f * lift);
        }
        PointF[] body = { new(x + 9f, ground - 12.5f), new(x + 28f, ground - 12.5f),
                          new(x + 25f, ground - 6f), new(x + 13f, ground - 6f) };
        using (var brush = new SolidBrush(Color.FromArgb(70, 130, 92))) g.FillPolygon(brush, body);
        using (var pen = new Pen(Color.FromArgb(46, 90, 62), 1f)) g.DrawPolygon(pen, body);
        using (var brush = new SolidBrush(Color.FromArgb(40, 40, 46))) g.FillEllipse(brush, x + 21.5f, ground - 7f, 7f, 7f);
        using (var brush = new SolidBrush(Acier)) g.FillEllipse(brush, x + 24f, ground - 4.5f, 2f, 2f);
        // Blocks beyond three are not drawn.
        for (int i = 0; i < Math.Min(3, count); i++) { DrawBlend(g, GetLabelRect(x, ground, i), 1d, time); }
    }

    // Case pleine bordée, à l'opacité donnée.
    static void DrawGaugeBox(Graphics g, RectangleF box, Color colour, double opacity)
    {
        // Boxes under 1.5 px in either dimension are skipped entirely.
        if (box.Width < 1.5f || box.Height < 1.5f) return;
        using (var brush = new SolidBrush(WithAlpha(colour, 0.9 * opacity))) g.FillRectangle(brush, box);
        using var pen = new Pen(WithAlpha(Joint, opacity), 1f);
        g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
    }

    // Barre de progression arrondie avec un reflet qui balaie la partie remplie.
    static void DrawProgressBar(Graphics g, RectangleF bar, double progress, double time)
    {
        using (var brush = new SolidBrush(Color.FromArgb(44, 46, 54))) using (GraphicsPath path = CreateRoundedPath(bar, bar.Height / 2f)) g.FillPath(brush, path);
        // Example: a 200 px bar at progress 0.25 fills 50 px.
        RectangleF filled = bar; filled.Width = (float)(bar.Width * progress);
        // Nothing is drawn when the filled part is narrower than the bar's height, which is the
        // diameter of its rounded ends.
        if (filled.Width < bar.Height) return;
        using (var brush = new SolidBrush(Palette2.Bleu)) using (GraphicsPath path = CreateRoundedPath(filled, bar.Height / 2f)) g.FillPath(brush, path);
        // The highlight centre moves from −0.2 to 1.2 of the filled width, so it enters and leaves
        // fully. One sweep takes 1.4 / 0.45 ≈ 3.1 s. Its width is capped at 60 px or a third of
        // the fill.
        float sweepX = filled.X + (float)(time * 0.45 % 1.4 - 0.2) * filled.Width,
              sweepWidth = Math.Min(60f, filled.Width / 3f);
        if (sweepWidth < 4f) return;
        GraphicsState saved = g.Save();
        // Clipping to the filled part keeps the gloss off the empty track. Restore below also
        // restores the previous clip.
        g.SetClip(filled);
        using (var brush = new LinearGradientBrush(new RectangleF(sweepX - sweepWidth / 2f - 1f, bar.Y, sweepWidth + 2f, bar.Height), Color.Transparent, Color.Transparent, LinearGradientMode.Horizontal)
        { InterpolationColors = new ColorBlend { Colors = new[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(110, 255, 255, 255), Color.FromArgb(0, 255, 255, 255) }, Positions = new[] { 0f, 0.5f, 1f } } })
            g.FillRectangle(brush, sweepX - sweepWidth / 2f, bar.Y, sweepWidth, bar.Height);
        g.Restore(saved);
    }
}
