/*
 * Draws the timed scene of this control: a visitor who walks in from x = −12, stops 27 units left
 * of Mur, gestures and trades speech bubbles with the main figure, then walks out. Around a given
 * CharacterFigure it also draws props and effects: a cigarette with smoke, a wrist watch, a clock
 * bubble, floating letters, notes, and a pink bubble that grows and bursts. Each drawing method
 * takes the scene time in seconds and derives its own visibility from time windows, mostly through
 * Envelope. That 0–1 value then scales opacity, weights a Lerp between poses or feeds Smoothstep
 * easing. Apart from the cached visitor hat, nothing is kept between frames, so every frame is
 * redrawn from the time alone. Brushes and pens are created and disposed inside each call, and the
 * two clocks read DateTime.Now rather than scene time.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace Animation;

internal sealed partial class DancerControl : Control
{

    /// <summary>Le couvre-chef du visiteur — le sien, distinct de celui du personnage principal.</summary>
    private Emblem ChapeauVisiteur
    {
        get
        {
            // The hat is chosen once and cached in chapeauVisiteur, so later calls return it
            // unchanged even if graine or chapeau change afterwards.
            if (chapeauVisiteur is { } c) return c;
            // Starting from Emblems.Aucun, keys 0, 1, 2… are tried with seed graine + 7919 until
            // the hat has a non-negative Modele different from chapeau.Modele; if Aucun already
            // passes that test, no key is tried.
            Emblem b = Emblems.Aucun;
            // On tire jusqu'à tomber sur un modèle valide qui n'est pas celui du personnage principal.
            for (long cle = 0; cle < 40 && (b.Modele < 0 || b.Modele == chapeau.Modele); cle++)
                b = Emblems.GenerateEmblem(graine + 7919, cle);
            // After 40 failed keys the last emblem drawn is cached anyway, whatever its Modele.
            chapeauVisiteur = b;
            return b;
        }
    }

    /// <summary>
    /// Draws a rounded text box with a small tail pointing at pointe. visible (0–1) sets both its
    /// fade and its slide. The text is translated before it is measured, so the box fits the string
    /// actually shown, and bordDroit caps the box's right edge.
    /// </summary>
    private static void DrawSpeechBubble(Graphics g, PointF pointe, string texte, float visible, float bordDroit = float.MaxValue)
    {
        // Nearly invisible bubbles are skipped entirely, so no text is measured outside a bubble's
        // window.
        if (visible <= 0.05f) return;
        string t = Translator.Translate(texte);
        var taille = g.MeasureString(t, PoliceBulle);
        // The box is centred on the tip unless that pushes its right edge past bordDroit: tip X
        // 50, width 10, bordDroit 52 gives min(45, 42) = 42. Its bottom sits 2.2 above the tip,
        // raised a further (1 − visible) × 1.5, so at visible 0.5 it is 0.75 higher and settles as
        // it turns opaque.
        var bulle = new RectangleF(Math.Min(pointe.X - taille.Width / 2, bordDroit - taille.Width), pointe.Y - taille.Height - 2.2f - (1 - visible) * 1.5f, taille.Width, taille.Height + 0.4f);
        // Fill, tail and text share this alpha, peaking at 235.
        int opa = (int)(235 * visible);
        using (var fond = new SolidBrush(Color.FromArgb(opa, 245, 247, 252)))
        using (var pull = PathHelper.CreateRoundedRect(bulle, 1.4f))
        {
            g.FillPath(fond, pull);
            // The tail stays under pointe.X even when the box was pushed left, so it still points
            // at the speaker.
            g.FillPolygon(fond, new[] { new PointF(pointe.X - 0.9f, bulle.Bottom - 0.1f), new PointF(pointe.X + 0.9f, bulle.Bottom - 0.1f), new PointF(pointe.X + 0.2f, bulle.Bottom + 1.4f) });
        }
        using var enc = new SolidBrush(Color.FromArgb(opa, 30, 34, 44));
        // The 0.2 offset centres the text in the 0.4 of extra height added to the box.
        g.DrawString(t, PoliceBulle, enc, bulle.X, bulle.Y + 0.2f);
    }

    /// <summary>
    /// Draws the visitor only between 3 s and VisiteParti, adding gestures, a bounce, a nodding
    /// head and three speech bubbles; personnage is used only to anchor the main figure's bubble.
    /// </summary>
    private void DrawFigure(Graphics g, CharacterFigure personnage, float temps, float phase)
    {
        if (temps < 3f || temps >= VisiteParti) return;
        float arretX = Mur - 27f;

        // Trois temps : il arrive (3–5 s), reste sur place (5–12 s), puis repart (12–14,2 s).
        float x; int sensToile; bool debout = true;
        if (temps < 5f)
        {
            // u runs 0→1 over 3–5 s and Smoothstep eases both ends; at u = 1, x = arretX − 12 +
            // VisitePart.
            float u = (temps - 3f) / 2f;
            x = -12f + (arretX + VisitePart) * Smoothstep(u);
            sensToile = 1;
        }
        else if (temps < VisitePart)
        {
            x = arretX;
            // Standing still: the pose gets a fixed 0.05 instead of a time-driven value, and
            // nodding is enabled below.
            debout = false;
            sensToile = 1;
        }
        else
        {
            // From VisitePart to VisiteParti, x eases from arretX to −14, with the figure facing
            // −1.
            float u = Smoothstep((temps - VisitePart) / (VisiteParti - VisitePart));
            x = arretX - (arretX + 14f) * u;
            sensToile = -1;
        }

        // The third argument is temps × 2 while walking and a constant 0.05 while standing, so
        // only the two walks animate through it.
        var pos = MakePose(x, sensToile, debout ? temps * 2f : 0.05f, false);
        var ep = pos.Epaule;

        // Les gestes : un bras levé, un bras qui se balance, l'autre main ramenée vers la hanche.
        float jete = Math.Max(Envelope(temps, 4.3f, 0.25f, 0.9f, 0.25f), Envelope(temps, 11.3f, 0.2f, 0.6f, 0.2f));
        // Windows: throws at 4.3–5.7 s and 11.3–12.3 s, swings at 5.2–7.1 s and 9.4–11.4 s, and
        // hand to hip at 7.2–9.6 s. Each value is the Lerp weight from the plain pose to the
        // gesture target.
        float bal = Math.Max(Envelope(temps, 5.2f, 0.2f, 1.5f, 0.2f), Envelope(temps, 9.4f, 0.2f, 1.6f, 0.2f));
        float coucou = Envelope(temps, 7.2f, 0.3f, 1.6f, 0.3f);
        // A throw takes priority over a swing, so where they overlap (5.2–5.7 s, 11.3–11.4 s) arm
        // A follows the throw; arm B's hip gesture is independent.
        if (jete > 0f)
        {
            pos.CoudeA = Lerp(pos.CoudeA, new PointF(ep.X + sensToile * 4.6f, ep.Y - 0.2f), jete);
            // While raised 4.2 above the shoulder, the hand circles through sin/cos of phase × 14.
            pos.MainA = Lerp(pos.MainA, new PointF(ep.X + sensToile * (8.2f + MathF.Sin(phase * 14f) * 0.6f), ep.Y - 4.2f + MathF.Cos(phase * 14f) * 0.9f), jete);
        }
        else if (bal > 0f)
        {
            pos.CoudeA = Lerp(pos.CoudeA, new PointF(ep.X + sensToile * 2.4f, ep.Y + 3.2f), bal);
            // The absolute sine makes the hand bob in one direction only, by up to 3.
            pos.MainA = Lerp(pos.MainA, new PointF(ep.X + sensToile * (5f + MathF.Sin(phase * 6f) * 1.2f), ep.Y + 1.5f - MathF.Abs(MathF.Sin(phase * 6f)) * 3f), bal);
        }
        if (coucou > 0f)
        {
            pos.CoudeB = Lerp(pos.CoudeB, new PointF(ep.X - sensToile * 3.6f, ep.Y + 4.2f), coucou);
            // Hand B is drawn to 1.6 behind the hip, against the facing direction.
            pos.MainB = Lerp(pos.MainB, new PointF(pos.Hanche.X - sensToile * 1.6f, pos.Hanche.Y - 0.6f), coucou);
        }

        // Vers 8,4 s, le haut du corps sautille.
        float lev = Envelope(temps, 8.4f, 0.15f, VersMur, 0.2f) * Math.Abs(MathF.Sin(phase * 16f)) * 0.5f;
        // Subtracting from Y raises points, since screen Y grows downward; only upper-body points
        // move, and by at most 0.5, so hips and legs stay planted.
        if (lev > 0f) { pos.Cou.Y -= lev; pos.Epaule.Y -= lev; pos.Tete.Y -= lev; pos.MainA.Y -= lev; pos.MainB.Y -= lev; pos.CoudeA.Y -= lev; pos.CoudeB.Y -= lev; }

        if (!debout)
        {
            // À l'arrêt, la tête dodeline par moments.
            var tetePendu = pos.Tete;
            // The head drops by up to 0.35.
            float batement = Math.Abs(MathF.Sin(phase * 5f)) * 0.35f;
            // Nodding happens only in 5.2–7 s and 9.4–11.4 s, roughly while the visitor's own
            // bubbles are shown.
            bool tantotGauche = temps > 5.2f && (temps < 7f || (temps > 9.4f && temps < 11.4f));
            pos.Tete = new PointF(tetePendu.X, tetePendu.Y + batement * (tantotGauche ? 1 : 0));
        }

        // The colour is the palette entry after rangEncre, wrapping round: with 5 colours and
        // rangEncre 4 it is index 0.
        DrawFigure(g, ClampNeck(pos), phase, PanelBase.CouleursBonshommes[(rangEncre + 1) % PanelBase.CouleursBonshommes.Count], ChapeauVisiteur);

        // Les bulles de la conversation : deux pour le visiteur, une pour le personnage principal.
        var t = ClampNeck(pos).Tete;
        // The three bubble windows, 5.2–7.2 s, 7.2–9.3 s and 9.4–11.5 s, follow one another
        // without overlap; the visitor's are anchored 1.5 right of and 4.5 above the clamped head.
        DrawSpeechBubble(g, new PointF(t.X + 1.5f, t.Y - 4.5f), StringResources.Fx(), Envelope(temps, 5.2f, 0.25f, 1.5f, 0.25f), float.MaxValue);
        // The main figure's bubble is kept left of the wall by passing Mur − 1 as the right
        // limit.
        DrawSpeechBubble(g, new PointF(personnage.Tete.X - 2f, personnage.Tete.Y - 4.5f), StringResources.FY(), Envelope(temps, 7.2f, 0.25f, 1.6f, 0.25f), Mur - 1f);
        // This is the visitor's second line, using the same anchor as the first.
        DrawSpeechBubble(g, new PointF(t.X + 1.5f, t.Y - 4.5f), StringResources.Fy(), Envelope(temps, 9.4f, 0.25f, 1.6f, 0.25f), float.MaxValue);
    }

    /// <summary>
    /// La montre au poignet : bracelet, boîtier, cadran à quatre repères et aiguilles à l'heure réelle.
    /// </summary>
    private static void DrawWristWatch(Graphics g, CharacterFigure personnage, float visible, float phase)
    {
        // Clamping keeps the alpha within 0–255 for out-of-range visible values.
        int opa = (int)(255f * Math.Clamp(visible, 0f, 1f));
        float dx = personnage.MainB.X - personnage.CoudeB.X;
        float dy = personnage.MainB.Y - personnage.CoudeB.Y;
        // These give the forearm direction from elbow B to hand B; the 0.01 floor avoids dividing
        // by zero when both points coincide.
        float longueur = MathF.Max(0.01f, MathF.Sqrt(dx * dx + dy * dy));
        dx /= longueur;
        dy /= longueur;
        // The watch sits 1.3 back from the hand along the forearm, and (nx, ny) is perpendicular
        // to it, so the strap crosses the arm.
        var centre = new PointF(personnage.MainB.X - dx * 1.3f, personnage.MainB.Y - dy * 1.3f);
        float nx = -dy, ny = dx;
        const float r = 1.55f;

        using (var bracelet = new Pen(Color.FromArgb(opa, 92, 64, 44), 1.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLine(bracelet, centre.X - nx * 2.3f, centre.Y - ny * 2.3f, centre.X + nx * 2.3f, centre.Y + ny * 2.3f);
        // An offset of r + 0.45 = 2 with size 4 makes a radius-2 disc on the same centre, 0.45
        // wider than the dial.
        using (var boitier = new SolidBrush(Color.FromArgb(opa, 214, 168, 52)))
            g.FillEllipse(boitier, centre.X - r - 0.45f, centre.Y - r - 0.45f, 4f, 4f);
        using (var cadran = new SolidBrush(Color.FromArgb(opa, 250, 246, 232)))
            g.FillEllipse(cadran, centre.X - r, centre.Y - r, r * 2f, r * 2f);
        using (var reperes = new SolidBrush(Color.FromArgb(opa, 120, 110, 90)))
        {
            for (int i = 0; i < 4; i++)
            {
                // Markers are at multiples of 90°; sin for X and −cos for Y put angle 0 at the top
                // and turn clockwise on screen, as the hands do.
                float angle = i * MathF.PI / 2f;
                g.FillEllipse(reperes, centre.X + MathF.Sin(angle) * r * 0.78f - 0.18f, centre.Y - MathF.Cos(angle) * r * 0.78f - 0.18f, 0.36f, 0.36f);
            }
        }
        using var aiguille = new Pen(Color.FromArgb(opa, 40, 40, 46), 0.32f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        var (heure, minute, _) = ClockHandAngles(DateTime.Now);
        // The minute hand reaches 0.82 r; the same pen is then thickened for the shorter hour hand
        // at 0.5 r.
        g.DrawLine(aiguille, centre.X, centre.Y, centre.X + MathF.Sin(minute) * r * 0.82f, centre.Y - MathF.Cos(minute) * r * 0.82f);
        aiguille.Width = 0.42f;
        g.DrawLine(aiguille, centre.X, centre.Y, centre.X + MathF.Sin(heure) * r * 0.5f, centre.Y - MathF.Cos(heure) * r * 0.5f);
        using var reflet = new Pen(Color.FromArgb(opa / 2, 255, 255, 255), 0.25f);
        // A half-opacity highlight arc runs from 200° to 250° at 0.7 r.
        g.DrawArc(reflet, centre.X - r * 0.7f, centre.Y - r * 0.7f, r * 0.7f * 2f, r * 0.7f * 2f, 200f, 50f);
    }

    /// <summary>Les angles (en radians) des aiguilles des heures, des minutes et des secondes.</summary>
    private static (float Heure, float Minute, float Seconde) ClockHandAngles(DateTime instant)
    {
        const float tour = 2f * MathF.PI;
        // Fractional seconds make every hand sweep smoothly rather than jump.
        float secondes = instant.Second + instant.Millisecond / 1000f;
        float minutes = instant.Minute + secondes / 60f;
        // For 15:30:00.000 this gives hour (3 + 0.5) / 12 × 2π ≈ 1.83 rad, minute π and second 0,
        // all measured from 12 o'clock.
        return ((instant.Hour % 12 + minutes / 60f) / 12f * tour, minutes / 60f * tour, secondes / 60f * tour);
    }

    /// <summary>Une bulle avec une horloge à gauche et l'heure écrite à côté.</summary>
    private static void DrawClockFace(Graphics g, CharacterFigure personnage, float visible)
    {
        if (visible <= 0.02f) return;
        // A 24 × 10 frame is placed 30 left of and 16 above the head, then passed by ref so the
        // bubble routine can adjust it.
        var cadre = new RectangleF(personnage.Tete.X - 30f, personnage.Tete.Y - 16f, 24f, 10f);
        // The tail aims 1 unit up-left of hand B; if no rectangle comes back nothing else is
        // drawn, otherwise the layout below uses the returned one.
        if (DrawSpeechBubble(g, ref cadre, new PointF(personnage.MainB.X - 1f, personnage.MainB.Y - 1f), visible) is not { } bulle) return;

        // The ×1.4 factor makes the contents fully opaque once visible reaches about 0.71.
        int opa = (int)(255f * Math.Clamp(visible * 1.4f, 0f, 1f));
        // The dial fills the bubble's height less a 0.4 margin and sits 0.5 from its left edge.
        float rayon = bulle.Height / 2f - 0.4f;
        var centre = new PointF(bulle.X + rayon + 0.5f, bulle.Y + bulle.Height / 2f);
        using (var boitier = new SolidBrush(Color.FromArgb(opa, 214, 168, 52)))
            g.FillEllipse(boitier, centre.X - rayon, centre.Y - rayon, rayon * 2f, rayon * 2f);
        float r = rayon * 0.86f;
        using (var cadran = new SolidBrush(Color.FromArgb(opa, 250, 247, 236)))
            g.FillEllipse(cadran, centre.X - r, centre.Y - r, r * 2f, r * 2f);
        using (var graduation = new Pen(Color.FromArgb(opa, 90, 84, 70), 0.22f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            for (int i = 0; i < 12; i++)
            {
                float angle = i * (2f * MathF.PI) / 12f;
                // Every third tick (12, 3, 6, 9) starts further in at 0.72 r and is thicker; all
                // ticks end at 0.92 r.
                float debut = r * (i % 3 == 0 ? 0.72f : 0.82f);
                graduation.Width = i % 3 == 0 ? 0.42f : 0.22f;
                g.DrawLine(graduation, centre.X + MathF.Sin(angle) * debut, centre.Y - MathF.Cos(angle) * debut, centre.X + MathF.Sin(angle) * r * 0.92f, centre.Y - MathF.Cos(angle) * r * 0.92f);
            }
        }

        var (heure, minute, seconde) = ClockHandAngles(DateTime.Now);
        using (var aiguille = new Pen(Color.FromArgb(opa, 34, 34, 40), 0.62f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.DrawLine(aiguille, centre.X, centre.Y, centre.X + MathF.Sin(heure) * r * 0.5f, centre.Y - MathF.Cos(heure) * r * 0.5f);
            aiguille.Width = 0.42f;
            g.DrawLine(aiguille, centre.X, centre.Y, centre.X + MathF.Sin(minute) * r * 0.78f, centre.Y - MathF.Cos(minute) * r * 0.78f);
        }
        using (var trotteuse = new Pen(Color.FromArgb(opa, 220, 60, 50), 0.18f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLine(trotteuse, centre.X - MathF.Sin(seconde) * r * 0.15f, centre.Y + MathF.Cos(seconde) * r * 0.15f, centre.X + MathF.Sin(seconde) * r * 0.85f, centre.Y - MathF.Cos(seconde) * r * 0.85f);
        using (var pivot = new SolidBrush(Color.FromArgb(opa, 34, 34, 40)))
            g.FillEllipse(pivot, centre.X - 0.45f, centre.Y - 0.45f, 0.9f, 0.9f);

        // L'heure en texte, réduite si besoin pour tenir dans la bulle.
        string heureTexte = DateTime.Now.ToString(StringResources.FZ());
        var taille = g.MeasureString(heureTexte, PoliceHeure);
        using var encre = new SolidBrush(Color.FromArgb(opa, 240, 240, 245));
        float gauche = centre.X + rayon + 0.9f;
        float place = bulle.Right - 0.3f - gauche;
        // The scale only ever shrinks the text: with 12 units of room and a width of 16 it is
        // 0.75; the 0.1 floor avoids dividing by zero on empty text.
        float echelle = Math.Min(1f, place / Math.Max(0.1f, taille.Width));
        var etat = g.Save();
        // The scaled text is centred in the room right of the dial and vertically on the dial's
        // centre.
        g.TranslateTransform(gauche + (place - taille.Width * echelle) / 2f, centre.Y - taille.Height * echelle / 2f);
        g.ScaleTransform(echelle, echelle);
        g.DrawString(heureTexte, PoliceHeure, encre, 0f, 0f);
        // Restoring the saved state keeps the translation and scale from reaching later drawing.
        g.Restore(etat);
    }

    /// <summary>Des lettres qui montent en flottant au-dessus de sa tête, puis une note vers 13 s.</summary>
    private void DrawFloatingSymbols(Graphics g, CharacterFigure personnage, float temps)
    {
        // fin fades every letter out between 12.9 and 13.15 s.
        float fin = 1f - Math.Clamp((temps - 12.9f) / 0.25f, 0f, 1f);
        // Letters launch every 1.4 s from 2.4 s (seven launches, the last at 10.8 s), and each
        // lives 3.4 s.
        for (float depart = 2.4f; depart < 11.6f; depart += 1.4f)
        {
            float age = temps - depart;
            if (age < 0f || age > 3.4f || fin <= 0f) continue;
            float u = age / 3.4f;
            // Opacity rises over the first fifth of a letter's life and then falls with 1 − u: u =
            // 0.1 gives 240 × 0.5 × 0.9 = 108.
            int opa = (int)(240f * Math.Min(1f, u * 5f) * (1f - u) * fin);
            float x = personnage.Tete.X - 4f - u * 7.5f + MathF.Sin(age * 2.2f) * 0.9f;
            float y = personnage.Tete.Y - 6.5f - u * 10f;
            var etat = g.Save();
            g.TranslateTransform(x, y);
            // Each letter grows from 0.7 to 1.6 and tilts −12° ± 18° around its own position.
            g.ScaleTransform(0.7f + u * 0.9f, 0.7f + u * 0.9f);
            g.RotateTransform(-12f + 18f * MathF.Sin(age * 1.6f));
            using (var encre = new SolidBrush(Color.FromArgb(opa, 175, 200, 255)))
                g.DrawString((int)((depart - 2.4f) / 1.4f) % 2 == 0 ? StringResources.fA() : StringResources.Fz(), PoliceZ, encre, -1.2f, -2.4f);
            g.Restore(etat);
        }

        // The note shows from 13 to 13.9 s; alpha 255 × (1 − f²) stays high, then drops fast while
        // the note rises 2.
        if (temps > 13f && temps < 13.9f)
        {
            float f = (temps - 13f) / 0.9f;
            using var paint = new SolidBrush(Color.FromArgb((int)(255f * (1f - f * f)), 255, 214, 90));
            g.DrawString(StringResources.FW(), PoliceNote, paint, personnage.Tete.X - 6.5f, personnage.Tete.Y - 13.5f - f * 2f);
        }
    }

    /// <summary>
    /// Jusqu'à 13,25 s, la cigarette à la main (allumée près de la flamme) et sa fumée ; ensuite, les jambes.
    /// Autour, l'étincelle dans l'autre main et les bouffées qui partent de la flamme.
    /// </summary>
    private void DrawArms(Graphics g, CharacterFigure personnage, float temps, float phase, PointF flamme)
    {
        // The IsMidStep result decides both whether the tip glows and whether smoke is drawn.
        bool tenant = IsMidStep(temps);
        // Before Jete, hand A holds the cigarette; afterwards, legs are drawn instead.
        if (temps < Jete)
        {
            PointF bout = new PointF(personnage.MainA.X - 4.5f, personnage.MainA.Y - 0.6f);
            // Hand A is the filter end and bout the lit end, which burns bright when hand A is
            // within 1.5 of flamme after 2 s.
            DrawCigarette(g, personnage.MainA, bout, tenant, Distance(personnage.MainA, flamme) < 1.5f && temps > 2f);
            if (tenant) DrawSmoke(g, bout, phase, 1f);
        }
        else DrawLegs(g, personnage, temps, phase);

        // The envelope exceeds 0.6 from about 1.1 to 2.4 s; the spark is flagged bright only
        // between 1.3 and 2.2 s.
        if (Envelope(temps, 0.9f, 0.4f, 0.9f, 0.4f) > 0.6f)
            DrawEmber(g, personnage.MainB, phase, temps > 1.3f && temps < 2.2f);

        // Each Souffles time begun within the last DureeRetour draws a puff with progress 0→1, so
        // several can overlap.
        foreach (float souffle in Souffles)
            if (temps >= souffle && temps < souffle + DureeRetour) DrawDust(g, flamme, (temps - souffle) / DureeRetour);
    }

    /// <summary>Le faisceau depuis sa main, des mots qui s'envolent, un ovale clignotant et une note finale.</summary>
    private void DrawFaceEffects(Graphics g, CharacterFigure personnage, float temps, float phase)
    {
        // danse rises from 0.2 s over VersMur, holds 13.2, then falls over VersMur; below 0.15
        // nothing here is drawn.
        float danse = Envelope(temps, 0.2f, VersMur, 13.2f, VersMur);
        if (danse < 0.15f) return;
        PointF p = personnage.MainB;

        // danse 0.15–0.55 maps onto 0–1, so 0.35 gives 0.5.
        float parti = Math.Clamp((danse - 0.15f) / 0.4f, 0f, 1f);
        DrawLightBeam(g, p, 4.6f, parti, phase, personnage.Tete);

        if (temps > 6f && temps < 7.9f)
        {
            // f runs 0→1 over 6–7.9 s; the second copy appears once f passes 0.25 (about 6.48 s),
            // and both drift up-left and fade.
            float f = (temps - 6f) / 1.9f;
            using var paint = new SolidBrush(Color.FromArgb((int)(235 * (1 - f)), 255, 220, 120));
            g.DrawString(StringResources.Fw(), PoliceMot, paint, personnage.Tete.X - 10f - f * 2f, personnage.Tete.Y - 7f - f * 5f);
            if (f > 0.25f) g.DrawString(StringResources.Fw(), PoliceMot, paint, personnage.Tete.X - 6f - f * 2f, personnage.Tete.Y - 10f - f * 5f);
        }

        // De 9 à 12,9 s, un ovale sombre au-dessus de la main, avec trois points qui s'allument tour à tour.
        float bascule = Envelope(temps, 9f, 0.4f, 3.1f, 0.4f);
        if (bascule > 0.1f)
        {
            // The oval is Cuisse wide and 3.2 tall, set 7.5 left of and 10.5 above hand B, and
            // shown while the 9–12.9 s envelope exceeds 0.1.
            var rTalon = new RectangleF(p.X - 7.5f, p.Y - 10.5f, Cuisse, 3.2f);
            // Inside it, (int)(phase × 4) % 3 picks the dot drawn at 255 while the other two use
            // 130, all scaled by bascule.
            using (var semelle = new SolidBrush(Color.FromArgb((int)(220 * bascule), 70, 74, 86)))
                g.FillEllipse(semelle, rTalon);
            for (int t = 0; t < 3; t++)
                using (var orteil = new SolidBrush(Color.FromArgb((int)((((int)(phase * 4)) % 3 == t ? 255 : 130) * bascule), 220, 225, 235)))
                    g.FillEllipse(orteil, rTalon.X + 1.3f + t * 1.45f, rTalon.Y + 1.15f, 0.9f, 0.9f);
        }

        if (temps > 12.9f && temps < PiedLeve)
        {
            // The final note fades over 1.4 time units from 12.9 s and rises 6 × f.
            float f = (temps - 12.9f) / 1.4f;
            using var paint = new SolidBrush(Color.FromArgb((int)(240 * (1 - f)), 255, 110, 150));
            g.DrawString(StringResources.fa(), PoliceNote, paint, p.X - 4f, p.Y - 11f - f * 6f);
        }
    }

    /// <summary>Un billet vert dans une main, un ruban rose dans l'autre, puis une bulle rose qui gonfle
    /// près de la lanterne (6,6–9,8 s) et éclate (9,8–10,5 s).</summary>
    private void DrawHeartsAndStars(Graphics g, CharacterFigure personnage, float temps, float phase, PointF lanterne)
    {
        // The banknote's envelope spans 0.1 to 3.0 s.
        float billet = Envelope(temps, 0.1f, 0.9f, 1.4f, 0.6f);
        if (billet > 0.2f)
        {
            // Opacity ramps as billet goes from 0.2 to 0.6: 0.4 gives 127.
            int opa = (int)(255f * Math.Clamp((billet - 0.2f) / 0.4f, 0f, 1f));
            using var fond = new SolidBrush(Color.FromArgb(opa, 70, 195, 140));
            g.FillRectangle(fond, personnage.MainB.X - 2f, personnage.MainB.Y - 1.4f, 3.6f, 2f);
            using var bande = new SolidBrush(Color.FromArgb(opa, 235, 250, 240));
            g.FillRectangle(bande, personnage.MainB.X - 2f, personnage.MainB.Y - 0.7f, 3.6f, 0.5f);
        }

        // The ribbon is held in hand A from 1 to 2 s at a fixed alpha.
        if (temps > 1f && temps < 2f)
        {
            using var ruban = new SolidBrush(Color.FromArgb(240, 255, 150, 200));
            g.FillRectangle(ruban, personnage.MainA.X - 1.6f, personnage.MainA.Y - 0.9f, 1.8f, 0.9f);
        }

        if (temps >= 6.6f && temps < 9.8f)
        {
            // The bubble grows over 3 s (6.6–9.6 s), then stays at full size until the burst at
            // 9.8 s.
            float u = Smoothstep(Math.Clamp((temps - 6.6f) / 3f, 0f, 1f));
            // The radius goes from 0.6 to 5; its wobble is scaled by u, so it starts still.
            float rayon = 0.6f + 4.4f * u + MathF.Sin(phase * 7f) * 0.15f * u;
            // The centre sits 0.85 r left of the lantern, so the bubble's right edge overlaps the
            // lantern by 0.15 r.
            PointF centre = new PointF(lanterne.X - rayon * 0.85f, lanterne.Y + 0.2f);
            using (var glace = new SolidBrush(Color.FromArgb(215, 255, 120, 190)))
                g.FillEllipse(glace, centre.X - rayon, centre.Y - rayon, rayon * 2f, rayon * 2f);
            using var eclat = new SolidBrush(Color.FromArgb(150, 255, 232, 246));
            g.FillEllipse(eclat, centre.X - rayon * 0.55f, centre.Y - rayon * 0.62f, rayon * 0.5f, rayon * 0.36f);
        }
        else if (temps >= 9.8f && temps < 10.5f)
        {
            float agg = (temps - 9.8f) / 0.7f;
            // The burst centre at lantern.X − 4.2 lies close to the full-size bubble's centre
            // (0.85 × 5 = 4.25).
            PointF p = new PointF(lanterne.X - 4.2f, lanterne.Y + 0.2f);
            using (var flash = new Pen(Color.FromArgb((int)(230 * (1 - agg)), 255, 120, 190), 0.9f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                for (int i = 0; i < 7; i++)
                {
                    // Seven rays start 0.3 rad from the axis; each 1.6-long segment moves out 4
                    // units as agg goes 0→1.
                    float angle = i * MathF.PI * 2 / 7 + 0.3f;
                    float r1 = 2f + 4f * agg;
                    float r2 = 3.6f + 4f * agg;
                    g.DrawLine(flash, p.X + MathF.Cos(angle) * r1, p.Y + MathF.Sin(angle) * r1, p.X + MathF.Cos(angle) * r2, p.Y + MathF.Sin(angle) * r2);
                }
            }
            using (var tonnerre = new SolidBrush(Color.FromArgb((int)(255 * (1 - agg)), 255, 175, 215)))
                g.DrawString(StringResources.fB(), PoliceMot, tonnerre, p.X - 5f, p.Y - 10f - agg * 3f);
            using var lueur = new SolidBrush(Color.FromArgb((int)(210 * (1 - agg)), 255, 120, 190));
            // The glow at the lantern fades out with the burst.
            g.FillEllipse(lueur, lanterne.X - 1.7f, lanterne.Y - 0.7f, 2.6f, 1.7f);
        }
    }

    /// <summary>
    /// Plain Euclidean distance, used here for the cigarette-to-flame test.
    /// </summary>
    private static float Distance(PointF a, PointF b)
        => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>Une enveloppe 0 → 1 → 0 : montée douce, palier, descente douce.</summary>
    private static float Envelope(float t, float debut, float montee, float palier, float descente)
    {
        // Example Envelope(t, 5.2, 0.25, 1.5, 0.25): 0 before 5.2, eases up to 5.45, stays 1 until
        // 6.95, eases down to 7.2, then 0.
        if (t < debut) return 0f;
        t -= debut;
        // A zero montee never divides, because t ≥ 0 here and t < 0 is false.
        if (t < montee) return Smoothstep(t / montee);
        t -= montee;
        if (t < palier) return 1f;
        t -= palier;
        // The negated test also yields 0 when t is NaN or descente is 0.
        if (!(t < descente)) return 0f;
        return 1f - Smoothstep(t / descente);
    }

    /// <summary>La cigarette : le papier, le filtre, et au bout la braise (plus vive quand elle est près de la flamme).</summary>
    private static void DrawCigarette(Graphics g, PointF nez, PointF main, bool tenant, bool braise)
    {
        using (var paint = new Pen(Color.FromArgb(240, 240, 236), 1.6f) { StartCap = LineCap.Round })
            g.DrawLine(paint, nez, main);
        // The first quarter from nez is redrawn in filter orange over the white paper.
        using (var crayon = new Pen(Color.FromArgb(214, 150, 70), 1.6f))
            g.DrawLine(crayon, nez, Lerp(nez, main, 0.25f));

        // Without tenant, only the unlit stick is drawn.
        if (!tenant) return;
        // The 2.2-wide tip at main is bright yellow when braise is set and the Braise colour
        // otherwise.
        using var point = new SolidBrush(braise ? Color.FromArgb(255, 200, 80) : Braise);
        g.FillEllipse(point, main.X - 1.1f, main.Y - 1.1f, 2.2f, 2.2f);
        if (braise)
        {
            using var lueur = new SolidBrush(Color.FromArgb(70, 255, 160, 60));
            // When lit, a faint glow of radius 3 surrounds the tip.
            g.FillEllipse(lueur, main.X - 3f, main.Y - 3f, 6f, 6f);
        }
    }

    /// <summary>La fumée : trois volutes qui montent en ondulant, grossissent et s'effacent.</summary>
    private static void DrawSmoke(Graphics g, PointF bout, float temps, float opacite)
    {
        for (int i = 0; i < 3; i++)
        {
            // Each puff cycles u 0→1 every 1/0.55 ≈ 1.8 time units; the three are a third of a
            // cycle apart, so one is always starting.
            float u = (temps * 0.55f + i / 3f) % 1f;
            // The sideways sway grows with u while the puff drifts 2 units left and rises 13.
            float x = bout.X + (float)Math.Sin((temps + i) * 2.4) * 1.6f * u - u * 2f;
            float y = bout.Y - 2f - u * 13f;
            float taille = 0.9f + u * 1.8f;
            // Alpha 110 × (1 − u) × opacite fades each puff out by the top.
            using var m = new SolidBrush(Color.FromArgb((int)(110 * (1 - u) * opacite), 200, 200, 210));
            g.FillEllipse(m, x - taille, y - taille, taille * 2f, taille * 2f);
        }
    }

    /// <summary>Des bouffées qui partent vers la gauche en grossissant et s'estompent.</summary>
    private static void DrawDust(Graphics g, PointF pied, float avance)
    {
        for (int i = 0; i < 10; i++)
        {
            // Puff i starts once avance reaches i/10 × 0.38 (the last at 0.342); starts only
            // increase, so the first unstarted puff ends the loop.
            float decor = i / 10f * 0.38f;
            if (avance < decor) break;
            // Progress is rescaled over what remains: i = 5, decor 0.19, avance 0.6 gives u ≈
            // 0.506.
            float u = Math.Clamp((avance - decor) / (1f - decor), 0f, 1f);
            // Each puff travels VisitePart units left over its life.
            float x = pied.X - 0.6f - u * VisitePart;
            // Y adds Fondu, a 2.2 × sin(uπ) × (1 − u) bump, a u² × 9 rise and a small wiggle that
            // grows with u.
            float y = pied.Y + Fondu + 2.2f * MathF.Sin(u * MathF.PI) * (1 - u) - u * u * 9f + MathF.Sin(u * 6f + i) * 0.8f * u;
            float rayon = 0.6f + u * 3.4f;
            // Alpha jumps in fast (0.45 + 5u, capped at 1) and fades with 1 − u.
            using var poussiere = new SolidBrush(Color.FromArgb((int)(175 * (1 - u) * Math.Min(1f, 0.45f + u * 5f)), 215, 215, 225));
            g.FillEllipse(poussiere, x - rayon, y - rayon, rayon * 2f, rayon * 2f);
        }
    }
}
