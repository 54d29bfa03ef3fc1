/*
 * Animates a stick-figure dancer and a timed side scene with GDI+. Tick reads the beat detector
 * and hands its tempo, strength and level to Update, which eases them into smoothed fields. PoseAt
 * reads those fields, turns clock time into dance time, and runs the dance in eight-beat phrases:
 * ChooseStep picks the next move and the pose crossfades into it over the phrase's last beat.
 * BuildSkeleton and SolveLimb turn hand and foot targets into bent joints. The Draw helpers paint
 * a small lit stick as it is thrown, lands, and is crushed under the figure's foot, with sparks,
 * ash, smoke, dust and speed lines. ResetPhrase clears the shared state so the next calls seed it
 * again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ClaudeRunner;

namespace Animation;

internal sealed partial class DancerControl : Control
{

    /// <summary>
    /// Paints a small red block at the tip; with flamme set, it adds a flickering flame on top. The
    /// flame is an outer ellipse and a brighter core, drawn above the tip.
    /// </summary>
    private static void DrawEmber(Graphics g, PointF bout, float t, bool flamme)
    {
        using (var fond = new SolidBrush(Color.FromArgb(229, 72, 77)))
        {
            g.FillRectangle(fond, bout.X - 1.2f, bout.Y - 1f, 2.4f, 3.4f);
        }

        if (!flamme)
        {
            return;
        }

        // The sum of two sines at unrelated rates gives a flicker that does not visibly repeat. It
        // stays within ±0.9, and the core moves less than the outer flame.
        float vacille = (float)Math.Sin(t * 37f) * 0.5f + (float)Math.Sin(t * 23f) * 0.4f;
        using var exterieur = new SolidBrush(Color.FromArgb(230, 255, 150, 40));
        using var coeur = new SolidBrush(Color.FromArgb(255, 255, 230, 140));
        g.FillEllipse(exterieur, bout.X - 1.6f + vacille * 0.4f, bout.Y - 6.5f, 3.2f, 5.2f);
        g.FillEllipse(coeur, bout.X - 0.8f + vacille * 0.3f, bout.Y - 4.6f, 1.6f, 3f);
    }

    /// <summary>
    /// Draws a short pale dash 4 units long, with a glowing dot at its left end.
    /// </summary>
    private static void DrawFootMark(Graphics g, float x, float y, float lueur)
    {
        using (var trait = new Pen(Color.FromArgb(200, 230, 230, 226), 1.6f))
        {
            g.DrawLine(trait, x, y, x + 4f, y);
        }

        // A glow at or below 0.02 would be close to invisible, so the dot is skipped.
        if (lueur <= 0.02f)
        {
            return;
        }

        using var feu = new SolidBrush(Color.FromArgb((int)(255f * lueur), Braise));
        g.FillEllipse(feu, x - 1f, y - 1f, 2f, 2f);
    }

    /// <summary>
    /// Plays the stick's timeline in phase windows Jete, Tombe, AuSol, PiedPose, Visse and Remis.
    /// Each branch returns, so only one phase is drawn per frame. The phases are flight, bounce,
    /// lying lit, being ground under the foot, and crushed.
    /// </summary>
    private void DrawLegs(Graphics g, CharacterFigure pose, float t, float opacite)
    {
        float sol = Sol;
        float megotX = MegotSolX;

        if (t < Tombe)
        {
            // k runs from 0 at Jete to 1 at Tombe. x moves linearly to MegotSolX. y uses k², so
            // the stick falls faster as it goes, and the sine term adds a lift of 2.4 at
            // mid-flight. The stick spins 320° along the way. At k = 0.5 it is a quarter of the
            // way down, minus that 2.4 lift.
            float k = (t - Jete) / (Tombe - Jete);
            PointF depart = new(Mur - 12.5f, sol - 8.6f);
            DrawLimb(g,
                depart.X + (megotX - depart.X) * k,
                depart.Y + (sol - 0.8f - depart.Y) * k * k - 2.4f * MathF.Sin(k * MathF.PI),
                k * 320f);
            return;
        }

        if (t < AuSol)
        {
            // Small bounce of height 1.4 while the stick turns its last 40° to lie flat at 360°.
            // Four sparks are thrown from the landing point.
            float k = (t - Tombe) / (AuSol - Tombe);
            DrawLimb(g, megotX, sol - 0.8f - 1.4f * MathF.Sin(k * MathF.PI), 320f + k * 40f);
            DrawParticles(g, new PointF(megotX - 2f, sol - 0.5f), t - Tombe, 4, 11);
            return;
        }

        if (t < PiedPose)
        {
            DrawGlint(g, megotX, sol, 1f, opacite, 0f);
            DrawSmoke(g, new PointF(megotX - 2.2f, sol - 0.9f), opacite, 0.55f);
            // The landing sparks continue here. DrawParticles stops them 0.55 after Tombe.
            DrawParticles(g, new PointF(megotX - 2f, sol - 0.5f), t - Tombe, 4, 11);
            DrawArm(g, pose.PiedB, t);
            return;
        }

        if (t < Visse)
        {
            // k tracks how far the grinding has gone. It fades the orange glow under the stick and
            // crossfades DrawGlint from intact to crushed.
            float k = (t - PiedPose) / (Visse - PiedPose);
            using (var lueur = new SolidBrush(Color.FromArgb((int)(110f * (1f - k)), 255, 130, 40)))
            {
                g.FillEllipse(lueur, megotX - 4.2f, sol - 1.7f, 8.4f, 2.6f);
            }

            DrawGlint(g, megotX, sol, 1f, opacite, k);
            // For the first 0.4 after the foot lands, a grey ring expands from 4 to 14 units wide
            // and fades out.
            if (t < PiedPose + 0.4f)
            {
                float onde = (t - PiedPose) / 0.4f;
                using var anneau = new Pen(Color.FromArgb((int)(130f * (1f - onde)), 170, 170, 178), 0.7f);
                g.DrawEllipse(anneau, megotX - 2f - 5f * onde, sol - 0.9f - 0.8f * onde, 4f + 10f * onde, 1.4f + 1.2f * onde);
            }

            DrawArm(g, pose.PiedB, t);
            DrawParticles(g, new PointF(megotX - 1.5f, sol - 0.4f), t - PiedPose, 9, 23);
            // Three ash puffs start 0.1, 0.5 and 0.9 after the foot lands. Their seeds 38, 42 and
            // 46 give each puff its own scatter.
            foreach (float decalage in new[] { 0.1f, 0.5f, 0.9f })
            {
                DrawParticles(g, new PointF(megotX - 2.2f, sol - 0.3f), t - PiedPose - decalage, 4, 37 + (int)(decalage * 10f), true);
            }
            return;
        }

        DrawGlint(g, megotX, sol, 1f, opacite, 1f);
        if (t < Remis)
        {
            DrawArm(g, pose.PiedB, t);
        }

        // Leftover smoke fades linearly over 1.3 after Visse. At Visse + 0.65 its strength is 0.45
        // × 0.5 = 0.225.
        if (t < Visse + 1.3f)
        {
            DrawSmoke(g, new PointF(megotX - 0.8f, sol - 0.6f), opacite, 0.45f * (1f - (t - Visse) / 1.3f));
        }
    }

    /// <summary>
    /// Draws a 4-unit stick centred on (x, y) and rotated by degres. bout is the lit end and filtre
    /// the other end. The last 30% toward filtre is drawn in a band colour, and an ember dot is
    /// drawn at bout.
    /// </summary>
    private static void DrawLimb(Graphics g, float x, float y, float degres)
    {
        float angle = degres * MathF.PI / 180f;
        float dx = MathF.Cos(angle) * 2f;
        float dy = MathF.Sin(angle) * 2f;
        PointF bout = new(x - dx, y - dy);
        PointF filtre = new(x + dx, y + dy);

        using (var papier = new Pen(Color.FromArgb(240, 240, 236), 1.5f) { StartCap = LineCap.Round })
        {
            g.DrawLine(papier, bout, filtre);
        }

        using (var bague = new Pen(Color.FromArgb(214, 150, 70), 1.5f))
        {
            g.DrawLine(bague, Lerp(filtre, bout, 0.3f), filtre);
        }

        using var feu = new SolidBrush(Braise);
        g.FillEllipse(feu, bout.X - 0.9f, bout.Y - 0.9f, 1.8f, 1.8f);
    }

    /// <summary>
    /// Draws the stick lying flat, crossfaded between intact and crushed by ecrase. Example: with
    /// opacite 1 and ecrase 0.25, the intact layer has alpha 191 and the crushed layer 63.
    /// </summary>
    private static void DrawGlint(Graphics g, float x, float y, float opacite, float temps, float ecrase)
    {
        if (opacite <= 0.02f)
        {
            return;
        }

        int entier = (int)(255f * opacite * (1f - ecrase));
        int ecrasee = (int)(255f * opacite * ecrase);

        // Layers with alpha of 2 or less are skipped because they would not show.
        if (entier > 2)
        {
            using (var papier = new Pen(Color.FromArgb(entier, 236, 236, 230), 1.4f) { StartCap = LineCap.Round })
            {
                g.DrawLine(papier, x - 2.2f, y - 0.8f, x + 1.2f, y - 0.8f);
            }

            using (var bague = new Pen(Color.FromArgb(entier, 214, 150, 70), 1.4f))
            {
                g.DrawLine(bague, x + 1.2f, y - 0.8f, x + 2.4f, y - 0.8f);
            }

            // The ember brightness pulses between 50% and 100% of the layer alpha.
            float pulsation = 0.75f + 0.25f * MathF.Sin(temps * 9f);
            using var feu = new SolidBrush(Color.FromArgb((int)(entier * pulsation), Braise));
            g.FillEllipse(feu, x - 3f, y - 1.65f, 1.7f, 1.7f);
        }

        if (ecrasee <= 2)
        {
            return;
        }

        // The crushed layer has a shadow at 40% alpha, a zigzag crease, a flattened end, and five
        // ash dots at 75% alpha.
        using (var ombre = new SolidBrush(Color.FromArgb(ecrasee * 2 / 5, 10, 10, 12)))
        {
            g.FillEllipse(ombre, x - 3.6f, y - 1.1f, 5.2f, 1.3f);
        }

        using (var pli = new Pen(Color.FromArgb(ecrasee, 200, 198, 190), 0.9f) { LineJoin = LineJoin.Round })
        {
            g.DrawLines(pli,
            [
                new PointF(x - 2.6f, y - 0.4f),
                new PointF(x - 1.5f, y - 1f),
                new PointF(x - 0.5f, y - 0.45f),
                new PointF(x + 0.6f, y - 0.75f),
            ]);
        }

        using (var filtre = new SolidBrush(Color.FromArgb(ecrasee, 176, 118, 56)))
        {
            g.FillEllipse(filtre, x + 0.3f, y - 1f, 2.3f, 0.85f);
        }

        using var cendre = new SolidBrush(Color.FromArgb(ecrasee * 3 / 4, 120, 120, 126));
        foreach (var (dx, dy) in new (float, float)[] { (-3.4f, -0.5f), (-2.9f, -0.9f), (-0.9f, -0.25f), (1.9f, -0.35f), (-4.2f, -0.3f) })
        {
            g.FillEllipse(cendre, x + dx - 0.25f, y + dy - 0.25f, 0.5f, 0.5f);
        }
    }

    /// <summary>
    /// Draws the foot's small ink stroke. Its length grows from 0 over 0.25 after AuSol and shrinks
    /// back over 0.25 before Remis. The two clamped ramps are multiplied, so it is 0 outside
    /// [AuSol, Remis] and 2.9 in between.
    /// </summary>
    private void DrawArm(Graphics g, PointF pied, float t)
    {
        float longueur = 2.9f * Math.Clamp((t - AuSol) / 0.25f, 0f, 1f) * Math.Clamp((Remis - t) / 0.25f, 0f, 1f);
        if (longueur <= 0.1f)
        {
            return;
        }

        // The base angle π points the stroke left. It turns by up to 0.35 rad with easing during
        // the first 0.5, and holds there until PiedLeve.
        float angle = MathF.PI;
        if (t < PiedLeve)
        {
            angle -= 0.35f * Smoothstep((t - AuSol) / 0.5f);
        }
        else if (t < PiedPose)
        {
            // Between PiedLeve and PiedPose, the angle returns linearly to π.
            angle -= 0.35f * (1f - (t - PiedLeve) / (PiedPose - PiedLeve));
        }
        else if (t < Visse)
        {
            // While grinding, the stroke swings ±0.7 rad. The sine covers 6π over the phase, which
            // is three full twists.
            angle += 0.7f * MathF.Sin((t - PiedPose) / (Visse - PiedPose) * MathF.PI * 6f);
        }

        using var encre = CreateInkPen();
        g.DrawLine(encre, pied, new PointF(pied.X + MathF.Cos(angle) * longueur, pied.Y + MathF.Sin(angle) * longueur));
    }

    /// <summary>
    /// Sprays a burst that lives from t = 0 to t = 0.55. Each particle's angle and speed come from
    /// an integer hash of germe and its index, so the same seed gives the same pattern every frame
    /// and the burst moves smoothly.
    /// </summary>
    private static void DrawParticles(Graphics g, PointF origine, float t, int nombre, int germe, bool cendre = false)
    {
        if (t < 0f || t > 0.55f)
        {
            return;
        }

        float k = t / 0.55f;
        for (int i = 0; i < nombre; i++)
        {
            uint h = unchecked((uint)(germe * -1640531535 ^ (i + 1) * 40503 * -2048144777));
            // The low 16 hash bits pick an angle between 1.08π and 1.92π. With screen y pointing
            // down, these all point upward, fanned left to right.
            float angle = MathF.PI * (1.08f + 0.84f * ((h & 0xFFFFu) / 65535f));
            // Hash bits 16–23 pick the speed: 6 to 13 for sparks, 3 to 6 for ash.
            float vitesse = (cendre ? 3f : 6f) + (cendre ? 3f : 7f) * (((h >> 16) & 0xFFu) / 255f);
            float px = origine.X + MathF.Cos(angle) * vitesse * t;
            // 14·t² pulls particles back down. Ash rises only half as much before falling.
            float py = origine.Y + MathF.Sin(angle) * vitesse * t * (cendre ? 0.5f : 1f) + 14f * t * t;
            // The radius shrinks to 40% by the end of the burst. Sparks fade in alpha and go from
            // pale yellow (255,220,120) toward orange-red (255,80,40). Ash fades from alpha 170.
            float rayon = (cendre ? 0.65f : 0.55f) * (1f - k * 0.6f);
            Color couleur = cendre
                ? Color.FromArgb((int)(170f * (1f - k)), 140, 140, 146)
                : Color.FromArgb((int)(255f * (1f - k)), 255, (int)(220f - 140f * k), (int)(120f - 80f * k));
            using var pinceau = new SolidBrush(couleur);
            g.FillEllipse(pinceau, px - rayon, py - rayon, rayon * 2f, rayon * 2f);
        }
    }

    /// <summary>
    /// Builds a simple figure at x facing sens. The feet swing in opposite phase, and each hand
    /// moves opposite to its foot. Knees and elbows are plain midpoints, so the limbs stay
    /// straight. vif makes the figure faster, wider and more forward-leaning.
    /// </summary>
    private CharacterFigure MakePose(float x, int sens, float t, bool vif)
    {
        float frequence = vif ? 21f : 18f;
        float balancement = vif ? 0.95f : 0.65f;
        // |sin| peaks twice per swing cycle, so the body bobs on every step. It lifts by up to
        // 1.6, or 2.4 when vif is set.
        float sol = Sol - Math.Abs((float)Math.Sin(t * frequence)) * (vif ? 2.4f : 1.6f);
        float pas = (float)Math.Sin(t * frequence) * balancement;
        PointF hanche = new(x, sol - 9f);
        PointF cou = new(x + sens * (vif ? 3.5f : 1.5f), sol - 18f);
        PointF epaule = new(x + sens * (vif ? 3f : 1.2f), sol - 16f);
        PointF piedA = new(x + (float)Math.Sin(pas) * 7f, sol);
        PointF piedB = new(x + (float)Math.Sin(-pas) * 7f, sol);
        PointF mainA = new(epaule.X + (float)Math.Sin(-pas) * (vif ? 8 : 6), epaule.Y + 6f);
        PointF mainB = new(epaule.X + (float)Math.Sin(pas) * (vif ? 8 : 6), epaule.Y + 6f);
        return new CharacterFigure
        {
            Hanche = hanche,
            Cou = cou,
            Epaule = epaule,
            Tete = new PointF(x + sens * (vif ? 4.5f : 2.5f), sol - 23f),
            GenouA = Lerp(hanche, piedA, 0.5f),
            PiedA = piedA,
            GenouB = Lerp(hanche, piedB, 0.5f),
            PiedB = piedB,
            CoudeA = Lerp(epaule, mainA, 0.5f),
            MainA = mainA,
            CoudeB = Lerp(epaule, mainB, 0.5f),
            MainB = mainB,
            Sens = sens,
        };
    }

    /// <summary>
    /// Three puffs start 0.084 apart (0.12 × 0.7), each lasting 0.7. Each grows in radius from 1.5
    /// to 5, drifts 4 right and 3 up, and fades from alpha 120. A puff is not drawn before it
    /// starts or after it ends.
    /// </summary>
    private void DrawDust(Graphics g, float x, float t)
    {
        for (int i = 0; i < 3; i++)
        {
            float k = Math.Clamp(t / 0.7f - i * 0.12f, 0f, 1f);
            if (k <= 0f || k >= 1f)
            {
                continue;
            }

            float rayon = 1.5f + k * 3.5f;
            using var nuage = new SolidBrush(Color.FromArgb((int)(120f * (1f - k)), 150, 150, 160));
            g.FillEllipse(nuage, x - 4f + i * 4 + k * 4f - rayon, Sol - 1f - k * 3f - rayon, rayon * 2f, rayon * 2f);
        }
    }

    /// <summary>
    /// Draws three stacked speed lines right of x. Each higher line is offset further and is
    /// longer. Alpha is 110 at t = 0 and 55 at t = 1.
    /// </summary>
    private void DrawRail(Graphics g, float x, float t)
    {
        using var trait = new Pen(Color.FromArgb((int)(110f * (1f - t * 0.5f)), 200, 210, 230), 1.2f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
        };
        for (int i = 0; i < 3; i++)
        {
            float y = Sol - 8f - i * 5;
            g.DrawLine(trait, x + 8f + i * 2, y, x + 18f + i * 4, y);
        }
    }

    /// <summary>
    /// Enumerable.First throws InvalidOperationException if no entry in Panoplie has this step.
    /// </summary>
    private static Beat FindMove(Motion pas)
    {
        return Panoplie.First(b => b.Pas == pas);
    }

    /// <summary>
    /// The NaN values make PoseAt and ToDanceTime re-anchor on their next call. The negative
    /// derniereEcoute makes Update seed its smoothed values again.
    /// </summary>
    private void ResetPhrase()
    {
        debutPhrase = double.NaN;
        origineTemps = double.NaN;
        rapport = 1;
        tempsIntenses = 0;
        pasActuel = Motion.Balancement;
        derniereEcoute = -1f;
    }

    private void Tick(float t)
    {
        DateTime maintenant = DateTime.Now;
        // When the detector reports no tempo, 110 bpm is used.
        Update(t, BeatDetector.Bpm ?? 110, (float)BeatDetector.GetSmoothedStrength(maintenant),
            (float)BeatDetector.Niveau, BeatDetector.IsBeatRecent(maintenant));
    }

    private void Update(float t, int bpm, float force, float niveau, bool battement)
    {
        // dt is 0 on the first call after a reset. Otherwise it is capped at 0.25, so a long gap
        // between frames cannot jump the smoothed values.
        float dt = derniereEcoute < 0f ? 0f : Math.Clamp(t - derniereEcoute, 0f, 0.25f);
        if (derniereEcoute < 0f)
        {
            // Seeding from the first reading avoids easing up from stale or zero values.
            bpmLisse = bpm;
            forceLongue = force;
            niveauCourt = niveauLong = niveau;
        }

        derniereEcoute = t;
        bpmLisse = Approach(bpmLisse, Math.Clamp(bpm, 50, 220), dt, 2.5f);
        forceLongue = Approach(forceLongue, force, dt, 2f);
        // The short and long level averages are compared in ChooseStep to notice when the music
        // drops.
        niveauCourt = Approach(niveauCourt, niveau, dt, 0.4f);
        niveauLong = Approach(niveauLong, niveau, dt, 8f);
        rythme = battement;

        // The target amplitude is 0.42 + 0.58 × max(strength, 0.85 × level), kept within [0.4, 1],
        // and cut by 20% for calm moves. Example: strength 0.5 and level 0.3 give 0.42 + 0.29 =
        // 0.71.
        float cible = Math.Clamp(0.42f + 0.58f * Math.Max(force, niveau * 0.85f), 0.4f, 1f)
            * (FindMove(pasActuel).Style == Tempo.Calme ? 0.8f : 1f);
        ampleur = Approach(ampleur, cible, dt, 0.6f);

        // Hysteresis: entering the heavy-kick style needs a long-term strength above 0.62, and
        // staying needs only 0.5. Both also require the long-term level above 0.28. This stops
        // flickering at the boundary.
        bool grosKick = forceLongue > (style == Tempo.GrosKick ? 0.5f : 0.62f) && niveauLong > 0.28f;
        var seuil = new Threshold { Form = this, marge = 5f };
        style = grosKick ? Tempo.GrosKick : ClassifyTempo(bpmLisse, ref seuil);
    }

    /// <summary>
    /// Maps clock time to dance time. On the first call it anchors both origins and picks rapport 2
    /// above 150 bpm, which halves the dance rate. Example: with rapport 2, 4 units after the
    /// anchor, dance time has advanced 2.
    /// </summary>
    private double ToDanceTime(double t)
    {
        if (double.IsNaN(origineTemps))
        {
            origineTemps = origineDanse = t;
            rapport = bpmLisse > 150f ? 2 : 1;
        }

        return origineDanse + (t - origineTemps) / rapport;
    }

    private Motion ChooseStep()
    {
        var choix = new MoveChooser { Owner = this, actuel = FindMove(pasActuel) };
        // The choice goes calm when the short-term level falls below 55% of a non-trivial
        // long-term level, after 32 or more intense beats, or when no beat was heard recently.
        bool retombe = niveauCourt < niveauLong * 0.55f && niveauLong > 0.05f;
        bool lasse = tempsIntenses >= 32;
        choix.voulu = retombe | lasse || !rythme ? Tempo.Calme : style;
        if (choix.voulu == Tempo.Calme)
        {
            tempsIntenses = 0;
        }

        // If no move fits the energy and novelty rules, the choice falls back to any move of the
        // wanted tempo, which may include the current one.
        List<Beat> candidats = Panoplie.Where(choix.IsCompatible).ToList();
        if (candidats.Count == 0)
        {
            candidats = Panoplie.Where(choix.MatchesTempo).ToList();
        }

        // The seed is graine plus the phrase count, so each phrase gets a fixed draw. hasard must
        // be set before Cost runs; the filters above do not use it.
        choix.hasard = new Random(HashCode.Combine(graine, phrases));
        return candidats.OrderBy(choix.Cost).First().Pas;
    }

    private CharacterFigure PoseAt(double t, float horloge)
    {
        // A phrase is 8 dance beats starting at debutPhrase. A jump outside [start − 0.5, start +
        // 9] restarts the phrase at the floor of the current dance time.
        double danse = ToDanceTime(t);
        if (double.IsNaN(debutPhrase) || danse < debutPhrase - 0.5 || danse > debutPhrase + 8d + 1d)
        {
            // After a jump, the figure fades from the stored last pose over 0.35 clock time
            // instead of snapping.
            if (!double.IsNaN(debutPhrase) && aDerniere)
            {
                departDanse = derniere;
                fonduDanseLe = horloge;
            }

            if (double.IsNaN(debutPhrase))
            {
                pasActuel = ChooseStep();
            }

            debutPhrase = Math.Floor(danse);
            suivantChoisi = false;
        }

        // The next move is chosen once, one beat before the phrase ends, so the last beat can
        // blend into it.
        if (!suivantChoisi && danse - debutPhrase >= 7d)
        {
            pasSuivant = ChooseStep();
            suivantChoisi = true;
        }

        if (danse - debutPhrase >= 8d)
        {
            if (FindMove(pasActuel).Energie >= 7)
            {
                // A high-energy phrase adds 8 × rapport intense beats. At half speed, each dance
                // beat spans two music beats.
                tempsIntenses += 8 * rapport;
            }

            pasAvant = pasActuel;
            pasActuel = pasSuivant;
            phrases++;
            debutPhrase += 8d;
            suivantChoisi = false;

            // Switching tempo ratio needs over 155 bpm to go up and no more than 145 to go back.
            // Re-anchoring both origins at this instant keeps dance time continuous across the
            // change.
            int nouveauRapport = bpmLisse > (rapport == 2 ? 145 : 155) ? 2 : 1;
            if (nouveauRapport != rapport)
            {
                origineTemps = t;
                origineDanse = danse;
                rapport = nouveauRapport;
            }
        }

        double dansPhrase = danse - debutPhrase;
        CharacterFigure pose = ComputePose(pasActuel, danse, ampleur);
        if (suivantChoisi)
        {
            // Over beat 7 to 8, the pose blends into the next move with easing. At dansPhrase 7.5
            // the weight is 0.5. The blend ends fully on the next move, which becomes the current
            // one, so there is no seam.
            pose = CharacterFigure.Blend(pose, ComputePose(pasSuivant, danse, ampleur),
                Smoothstep((float)Math.Clamp((dansPhrase - 7d) / 1d, 0d, 1d)));
        }

        if (horloge - fonduDanseLe < 0.35f)
        {
            pose = CharacterFigure.Blend(departDanse, pose, Smoothstep((horloge - fonduDanseLe) / 0.35f));
        }

        return pose;
    }

    /// <summary>
    /// Finds the middle joint of a two-segment limb. With the target on the origin, it places the
    /// joint along vers at the upper length.
    /// </summary>
    private static PointF SolveLimb(PointF origine, PointF cible, float longueurHaut, float longueurBas, PointF vers)
    {
        var membre = new Limb { Origin = origine, Length = longueurHaut, vers = vers };
        float dx = cible.X - membre.Origin.X;
        float dy = cible.Y - membre.Origin.Y;
        float distance = MathF.Sqrt(dx * dx + dy * dy);
        if (distance < 0.01f)
        {
            return new PointF(membre.Origin.X + membre.vers.X * membre.Length, membre.Origin.Y + membre.vers.Y * membre.Length);
        }

        // The reach is capped just below full extension, which keeps the law-of-cosines angle
        // defined.
        float portee = Math.Min(distance, membre.Length + longueurBas - 0.001f);
        membre.angle = MathF.Acos(Math.Clamp(
            (membre.Length * membre.Length + portee * portee - longueurBas * longueurBas) / (2f * membre.Length * portee), -1f, 1f));
        membre.direction = (float)Math.Atan2(dy, dx);
        PointF plie = PointOnLimb(1f, ref membre);
        PointF inverse = PointOnLimb(-1f, ref membre);
        membre.milieu = new PointF((membre.Origin.X + cible.X) / 2f, (membre.Origin.Y + cible.Y) / 2f);
        // Both bend solutions are computed. The difference of their ProjectOnAxis values, divided
        // by 3 and centred on 0.5, picks between them with easing. A difference of 1.5 or more
        // picks plie outright, and 0 gives the midpoint, so near-ties blend instead of flipping.
        float poids = Smoothstep(Math.Clamp(0.5f + (ProjectOnAxis(plie, ref membre) - ProjectOnAxis(inverse, ref membre)) / 3f, 0f, 1f));
        return Lerp(inverse, plie, poids);
    }

    /// <summary>
    /// The torso is 9 long and tilted by inclinaison from vertical. The shoulder sits 20% of the
    /// way from neck to hip, and the head is 3.7 − baisse beyond the neck. Legs are 4.75 + 4.75 and
    /// arms 5 + 5. By default, knees bend outward left and right, and elbows bend outward and down.
    /// </summary>
    private static CharacterFigure BuildSkeleton(PointF hanche, float inclinaison, float tete, PointF mainA, PointF mainB,
        PointF piedA, PointF piedB, float sens = -1f, float baisse = 0f, PointF? versGenouA = null, PointF? versGenouB = null,
        PointF? versCoudeA = null, PointF? versCoudeB = null)
    {
        PointF cou = new(hanche.X + MathF.Sin(inclinaison) * 9f, hanche.Y - MathF.Cos(inclinaison) * 9f);
        PointF epaule = Lerp(cou, hanche, 0.2f);
        float longueurTete = 3.7f - baisse;
        PointF positionTete = new(cou.X + MathF.Sin(inclinaison + tete) * longueurTete, cou.Y - MathF.Cos(inclinaison + tete) * longueurTete);

        return new CharacterFigure
        {
            Hanche = hanche,
            Cou = cou,
            Tete = positionTete,
            Epaule = epaule,
            GenouA = SolveLimb(hanche, piedA, 4.75f, 4.75f, versGenouA ?? new PointF(-1f, 0f)),
            PiedA = piedA,
            GenouB = SolveLimb(hanche, piedB, 4.75f, 4.75f, versGenouB ?? new PointF(1f, 0f)),
            PiedB = piedB,
            CoudeA = SolveLimb(epaule, mainA, 5f, 5f, versCoudeA ?? new PointF(-1f, 0.5f)),
            MainA = mainA,
            CoudeB = SolveLimb(epaule, mainB, 5f, 5f, versCoudeB ?? new PointF(1f, 0.5f)),
            MainB = mainB,
            Sens = sens,
        };
    }

    /// <summary>
    /// Angle in degrees, clockwise from straight up. Example: 90° and length 5 from (0, 0) give (5,
    /// 0).
    /// </summary>
    private static PointF RotatePoint(PointF origine, float direction, float longueur)
    {
        float r = direction * 3.1415927f / 180f;
        return new PointF(
            origine.X + MathF.Sin(r) * longueur,
            origine.Y - MathF.Cos(r) * longueur);
    }

    /// <summary>
    /// Picks the next move: one of the wanted tempo other than the current move and close to it in
    /// energy, the closest first, with a little seeded chance between close ones.
    /// </summary>
    private sealed class MoveChooser
    {
        public DancerControl Owner = null!;
        public Beat actuel;
        public Tempo voulu;
        public Random hasard = null!;

        public bool MatchesTempo(Beat b) => b.Style == voulu;

        public bool IsCompatible(Beat b) => MatchesTempo(b) && b.Pas != actuel.Pas && Math.Abs(b.Energie - actuel.Energie) <= 3;

        /// <summary>
        /// Random noise in [0, 2) lets a move one energy step farther still win. Example: energy
        /// gaps of 1 and 2 give costs in [1, 3) and [2, 4).
        /// </summary>
        public double Cost(Beat b) => Math.Abs(b.Energie - actuel.Energie) + hasard.NextDouble() * 2;
    }

    /// <summary>
    /// Zero at 0 and 1. The 1.6 power delays the peak to t ≈ 0.65, so the arc rises slowly and
    /// falls fast.
    /// </summary>
    private static float ArcCurve(float t) => MathF.Sin(3.1415927f * MathF.Pow(Math.Clamp(t, 0f, 1f), 1.6f));
}
