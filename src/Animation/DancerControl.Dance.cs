/*
 * Poses and draws a small dancing figure on a WinForms control, with time passed in as a double
 * called temps. ComputePose turns temps, a Motion and a force amount into a CharacterFigure by
 * computing a few shared oscillators and handing joint positions to BuildSkeleton. DrawKickTrails
 * and DrawNotes read that figure and the same temps to add short effects near the feet and head.
 * In each of them the whole part of temps picks alternating or repeating variants, and the
 * fractional part is the phase inside the current unit. Dispose releases the timers and other
 * members the control owns.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Animation;

internal sealed partial class DancerControl : Control
{

    /// <summary>
    /// Draws ground trails only while the current move's style is GrosKick, and only during the
    /// first 0.28 of each unit of temps. The trails fade linearly to nothing across that window.
    /// Their opacity is also scaled by ampleur.
    /// </summary>
    private void DrawKickTrails(Graphics g, CharacterFigure figure, double temps)
    {
        if (FindMove(this.pasActuel).Style != Tempo.GrosKick)
        {
            return;
        }
        float phase = (float)(temps - Math.Floor(temps));
        // Example: temps 3.14 gives phase 0.14, which is under 0.28. That makes avance 0.5, so the
        // alpha is 75 × ampleur and ecart is 4.
        if (phase > 0.28f)
        {
            return;
        }
        float avance = phase / 0.28f;
        using Pen pen = new Pen(Color.FromArgb((int)(150f * (1f - avance) * this.ampleur), 200, 210, 230), 1f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        foreach (PointF pied in new PointF[] { figure.PiedA, figure.PiedB })
        {
            // A foot is treated as grounded when its Y is at or below Sol - 0.6, since Y grows
            // downward in GDI+. A foot lifted above that line gets no trails.
            if (!(pied.Y < this.Sol - 0.6f))
            {
                // Each grounded foot gets two mirrored strokes that slant outward and upward from
                // it. At avance 0 the left stroke runs from (x-2, Sol-0.6) to (x-4, Sol-2.2). At
                // avance 1 it runs from (x-6, Sol-2.1) to (x-8, Sol-4.2).
                float ecart = 2f + 4f * avance;
                g.DrawLine(pen, pied.X - ecart, this.Sol - 0.6f - avance * 1.5f, pied.X - ecart - 2f, this.Sol - 2.2f - avance * 2f);
                g.DrawLine(pen, pied.X + ecart, this.Sol - 0.6f - avance * 1.5f, pied.X + ecart + 2f, this.Sol - 2.2f - avance * 2f);
            }
        }
    }

    /// <summary>
    /// Returns the figure's pose for one move at time temps. Every position is built from Piste
    /// (horizontal centre) and Sol (ground line). force scales most offsets, so force 0 gives a
    /// near-static stance. Each case passes hip, lean, head tilt, two hands and two feet to
    /// BuildSkeleton in that order, followed by further arguments.
    /// </summary>
    private CharacterFigure ComputePose(Motion mouvement, double temps, float force)
    {
        float piste = this.Piste;
        float sol = this.Sol;
        float phase = (float)(temps - Math.Floor(temps));
        // rebond is 1 at the start of each unit and 0 at its midpoint. arc is 0 at both ends of a
        // unit and 1 at its midpoint. balance has a period of two units: +1 at even whole values
        // of temps and -1 at odd ones. lent has a period of four units.
        float rebond = (MathF.Cos(phase * ((float)Math.PI * 2f)) + 1f) / 2f;
        float arc = MathF.Sin(phase * (float)Math.PI);
        float balance = MathF.Cos((float)(temps * Math.PI));
        float lent = MathF.Sin((float)(temps * Math.PI / 2.0));
        bool pair = (long)Math.Floor(temps) % 2 == 0;
        // epaule is fixed at 16.2 above Sol, not tied to the hip. Hands placed from it therefore
        // stay at a steady height while the hip bounces.
        float epaule = sol - 16.2f;
        switch (mouvement)
        {
            case Motion.Respire:
                {
                    PointF hanche = new PointF(piste + 0.8f * force * balance, sol - 9.0f + 0.6f * force * rebond);
                    return BuildSkeleton(hanche, -0.04f * force * balance, 0.12f * force * balance, new PointF(hanche.X - 2.6f, hanche.Y + 0.6f), new PointF(hanche.X + 2.6f, hanche.Y + 0.6f), new PointF(piste - 3f, sol), new PointF(piste + 3f, sol), -1f, 0.5f * force * rebond, null, null, null, null);
                }
            case Motion.Clap:
                {
                    // claque is 0 when balance is +1 and 1 when balance is -1, cubed so the hands
                    // close late. The hand spread ecart then runs from 6 down to 0.8.
                    float claque = MathF.Pow((1f - balance) / 2f, 3f);
                    PointF hanche = new PointF(piste + 1.2f * force * balance, sol - 9.0f + 0.8f * force * rebond);
                    float ecart = 6f - 5.2f * claque;
                    return BuildSkeleton(hanche, -0.05f * force * balance, 0.1f * force * balance, new PointF(hanche.X - ecart, sol - 11.2f - 0.8f * claque), new PointF(hanche.X + ecart, sol - 11.2f - 0.8f * claque), new PointF(piste - 3.2f + 0.8f * Math.Min(0f, balance), sol), new PointF(piste + 3.2f + 0.8f * Math.Max(0f, balance), sol), -1f, 0.6f * claque, null, null, null, null);
                }
            case Motion.Balancement:
                {
                    PointF hanche = new PointF(piste + 2.2f * force * balance, sol - 9.0f + 1f * force * rebond);
                    return BuildSkeleton(hanche, -0.08f * force * balance, 0.18f * force * balance, new PointF(hanche.X - 4f - 1.5f * force * balance, hanche.Y - 0.5f), new PointF(hanche.X + 4f - 1.5f * force * balance, hanche.Y - 0.5f), new PointF(piste - 3.5f, sol), new PointF(piste + 3.5f, sol), -1f, 0f, null, null, null, null);
                }
            case Motion.Doigts:
                {
                    // gauche takes only the positive half of balance and droite only the negative
                    // half, each squared. At most one of them is non-zero at any moment, so only
                    // one hand rises at a time.
                    float gauche = MathF.Pow(Math.Max(0f, balance), 2f);
                    float droite = MathF.Pow(Math.Max(0f, 0f - balance), 2f);
                    PointF hanche = new PointF(piste + 1.5f * force * balance, sol - 9.0f + 0.8f * force * rebond);
                    float inclinaison = -0.05f * force * balance;
                    float tete = -0.2f * force * (gauche - droite);
                    return BuildSkeleton(hanche, inclinaison, tete, new PointF(piste - 5f, epaule + 3f - 5f * force * gauche), new PointF(piste + 5f, epaule + 3f - 5f * force * droite), new PointF(piste - 3.4f, sol), new PointF(piste + 3.4f, sol), -1f, 0f, null, null, null, null);
                }
            case Motion.Vague:
                {
                    // Vague moves on lent instead of balance, so the sway takes four units per
                    // cycle. The two hands move opposite ways: when one rises by 3 × force × lent,
                    // the other falls by the same amount.
                    PointF hanche = new PointF(piste + 0.8f * force * lent, sol - 9.0f + 0.9f * force * rebond);
                    float inclinaison = 0.07f * force * lent;
                    float tete = 0.15f * force * lent;
                    return BuildSkeleton(hanche, inclinaison, tete, new PointF(piste - 9.5f, epaule - 1f - 3f * force * lent), new PointF(piste + 9.5f, epaule - 1f + 3f * force * lent), new PointF(piste - 3.4f, sol), new PointF(piste + 3.4f, sol), -1f, 0f, null, null, new PointF(0f, -1f), new PointF(0f, -1f));
                }
            case Motion.Epaules:
                {
                    PointF hanche = new PointF(piste, sol - 9.0f + 1.2f * force * rebond);
                    float inclinaison = 0.04f * force * balance;
                    float tete = 0f;
                    return BuildSkeleton(hanche, inclinaison, tete, new PointF(piste - 3.2f, epaule + 2f - 2.8f * force * (1f + balance) / 2f), new PointF(piste + 3.2f, epaule + 2f - 2.8f * force * (1f - balance) / 2f), new PointF(piste - 3.4f, sol), new PointF(piste + 3.4f, sol), -1f, 0.9f * force * rebond, null, null, null, null);
                }
            case Motion.Cote:
                {
                    PointF hanche = new PointF(piste + 3.2f * force * balance, sol - 9.0f + 1f * force * rebond);
                    // A foot lifts only on the side where balance has that sign, peaking mid-unit
                    // through arc. DureeRetour sets the lift height. With force 1, balance 1 and
                    // arc 1, foot A rises by DureeRetour and foot B stays on the ground.
                    float leveA = DureeRetour * force * arc * Math.Max(0f, balance);
                    float leveB = DureeRetour * force * arc * Math.Max(0f, 0f - balance);
                    float inclinaison = -0.06f * force * balance;
                    float tete = 0.1f * force * balance;
                    PointF mainA = new PointF(piste - 3f - 3.5f * force * balance, epaule + 7f);
                    PointF mainB = new PointF(piste + 3f - 3.5f * force * balance, epaule + 7f);
                    PointF piedA = new PointF(piste - 3.6f + 3f * force * Math.Min(0f, balance), sol - leveA);
                    PointF posteBas = new PointF(piste + 3.6f + 3f * force * Math.Max(0f, balance), sol - leveB);
                    return BuildSkeleton(hanche, inclinaison, tete, mainA, mainB, piedA, posteBas, -1f, 0f, null, null, null, null);
                }
            case Motion.Disco:
                {
                    PointF hanche = new PointF(piste + 2f * force * MathF.Sin((float)(temps * Math.PI)), sol - 9.0f + 1f * force * rebond);
                    PointF cou = new PointF(hanche.X, hanche.Y - 7.2f);
                    float allonge = 0.7f + 0.3f * arc;
                    float inclinaison = 0.05f * force * balance;
                    float tete = 0.15f * balance;
                    // The swing angle passed to RotatePoint widens as force drops. At force 1 it
                    // is ±35 × balance, and at force 0 it is ±50 × balance. The arm length shrinks
                    // to 0.7 × 9.5 at the unit edges.
                    PointF origine = RotatePoint(cou, balance * (35f + 15f * (1f - force)), 9.5f * allonge);
                    return BuildSkeleton(hanche, inclinaison, tete, origine, new PointF(hanche.X - balance * 3.5f, hanche.Y - 1.5f), new PointF(piste - 4f, sol), new PointF(piste + 4f, sol), balance, 0f, new PointF(-1f + Math.Max(0f, balance), 0f), new PointF(1f - Math.Max(0f, 0f - balance), 0f), null, null);
                }
            case Motion.Twist:
                {
                    PointF hanche = new PointF(piste + 0.8f * force * balance, sol - 8.3f + 0.6f * force * rebond);
                    // The same point goes in both of these argument slots, so both sides receive
                    // identical values. Its X follows balance.
                    PointF coude = new PointF(balance, 0.15f);
                    float inclinaison = -0.12f * force * balance;
                    float tete = 0.1f * force * balance;
                    return BuildSkeleton(hanche, inclinaison, tete, new PointF(piste - 4f - 2.5f * force * balance, sol - 13f), new PointF(piste + 4f - 2.5f * force * balance, sol - 13f), new PointF(piste - 3.6f, sol), new PointF(piste + 3.6f, sol), -1f, 0f, coude, coude, null, null);
                }
            case Motion.Toit:
                {
                    PointF hanche = new PointF(piste, sol - 9.0f + 3.2f * force * rebond);
                    float poussee = 0.4f + 0.6f * arc;
                    return BuildSkeleton(hanche, 0f, 0f, new PointF(piste - 6f, epaule + 3.2f * force * rebond - 4f - 6f * poussee * force), new PointF(piste + 6f, epaule + 3.2f * force * rebond - 4f - 6f * poussee * force), new PointF(piste - 4.5f, sol), new PointF(piste + 4.5f, sol), -1f, 0.8f * force * rebond, null, null, new PointF(-1f, 0f), new PointF(1f, 0f));
                }
            case Motion.Genoux:
                {
                    // genouA and genouB are complementary. Balance +1 gives genouA 1 and genouB 0,
                    // which lifts foot A by 4.8 × force and raises the opposite hand (hand B).
                    float genouA = MathF.Pow((1f + balance) / 2f, 1.5f);
                    float genouB = MathF.Pow((1f - balance) / 2f, 1.5f);
                    PointF hanche = new PointF(piste, sol - 9.0f - 0.6f * force * arc);
                    return BuildSkeleton(hanche, 0f, 0.06f * force * balance, new PointF(piste - 4.5f, epaule + 5f - 6f * force * genouB), new PointF(piste + 4.5f, epaule + 5f - 6f * force * genouA), new PointF(piste - 2.6f, sol - 4.8f * force * genouA), new PointF(piste + 2.6f, sol - 4.8f * force * genouB), -1f, 0f, new PointF(-0.4f, -1f), new PointF(0.4f, -1f), null, null);
                }
            case Motion.Pompe:
                {
                    // Smoothstep eases each arm's share, and the two shares are mirrored. At
                    // balance +1, brasA is full force and brasB is 0, so the arm angles are -12
                    // and 150.
                    float brasA = Smoothstep((1f + balance) / 2f) * force;
                    float brasB = Smoothstep((1f - balance) / 2f) * force;
                    // appui is the height the feet stand at. It rises by up to 2.5 × force
                    // mid-unit, and the hip keeps its offset from it, so the whole body hops.
                    float appui = sol - 2.5f * force * arc;
                    PointF hanche = new PointF(piste, appui - 9.0f + 0.8f * rebond);
                    PointF cou = new PointF(piste, hanche.Y - 7.2f);
                    return BuildSkeleton(hanche, 0f, 0.1f * balance * force, RotatePoint(cou, -150f + 138f * brasA, 8f + brasA), RotatePoint(cou, 150f - 138f * brasB, 8f + brasB), new PointF(piste - 3.2f, appui), new PointF(piste + 3.2f, appui), -1f, 0f, null, null, null, null);
                }
            case Motion.Saut:
                {
                    // The jump peaks at 6.5 × force mid-unit. The feet and hands spread wider at
                    // the same moment, by 4 × force and 3 × force.
                    float appui = sol - 6.5f * force * arc;
                    PointF hanche = new PointF(piste, appui - 9.0f + 2f * force * rebond);
                    float ecartPieds = 3f + 4f * force * arc;
                    float ecartMains = 7f + 3f * force * arc;
                    float cou = hanche.Y - 7.2f;
                    return BuildSkeleton(hanche, 0f, 0f, new PointF(piste - ecartMains, cou - 9.0f - 2f * arc), new PointF(piste + ecartMains, cou - 9.0f - 2f * arc), new PointF(piste - ecartPieds, appui), new PointF(piste + ecartPieds, appui), -1f, 0f, null, null, new PointF(-1f, -0.3f), new PointF(1f, -0.3f));
                }
            case Motion.Shuffle:
                {
                    // glisseA and glisseB are the positive and negative halves of balance. Only
                    // one foot slides out and lifts at a time, and the hand on the other side
                    // lifts with it.
                    float glisseA = Math.Max(0f, balance);
                    float glisseB = Math.Max(0f, 0f - balance);
                    PointF hanche = new PointF(piste - 0.6f * force * balance, sol - 8.4f + 1f * force * rebond);
                    return BuildSkeleton(hanche, 0.06f * force * balance, -0.08f * force * balance, new PointF(piste - 4.5f + 2f * force * balance, epaule + 6.5f - 2.5f * force * glisseB), new PointF(piste + 4.5f + 2f * force * balance, epaule + 6.5f - 2.5f * force * glisseA), new PointF(piste - 3f - 3f * force * glisseA, sol - 1.4f * force * glisseA * arc), new PointF(piste + 3f + 3f * force * glisseB, sol - 1.4f * force * glisseB * arc), -1f, 0f, null, null, null, null);
                }
            case Motion.Tour:
                {
                    float appui = sol - 3f * force * arc;
                    PointF hanche = new PointF(piste, appui - 9.0f);
                    // With balance = cos(πt), profil equals |sin(πt)|. The Math.Max guard stops
                    // rounding from handing MathF.Sqrt a tiny negative value, which would return
                    // NaN. Example: balance 0 gives profil 1, and balance ±1 gives 0.
                    float profil = MathF.Sqrt(Math.Max(0f, 1f - balance * balance));
                    PointF cou = new PointF(piste, hanche.Y - 7.2f);
                    return BuildSkeleton(hanche, 0f, 0f, RotatePoint(cou, -90f * balance - 70f * profil, 9f), RotatePoint(cou, 90f * balance - 110f * profil, 9f), new PointF(piste - 3.5f * balance, appui), new PointF(piste + 3f, appui), balance, 0f, new PointF(0f - balance, 0f), new PointF(1f, 0f), new PointF(-0.3f, 1f), new PointF(0.3f, 1f));
                }
            case Motion.CoupsDePied:
                {
                    float coupA = MathF.Pow(Math.Max(0f, balance), 1.5f) * force;
                    float coupB = MathF.Pow(Math.Max(0f, 0f - balance), 1.5f) * force;
                    float appui = sol - 1.5f * force * arc;
                    PointF hanche = new PointF(piste, appui - 9.0f);
                    float cou = hanche.Y - 7.2f;
                    return BuildSkeleton(hanche, 0.16f * (coupA - coupB), -0.1f * (coupA - coupB), new PointF(piste - 8.5f, cou + 1f - 2f * coupB), new PointF(piste + 8.5f, cou + 1f - 2f * coupA), Lerp(new PointF(piste - 3f, appui), new PointF(piste - 8.5f, appui - 7.5f), coupA), Lerp(new PointF(piste + 3f, appui), new PointF(piste + 8.5f, appui - 7.5f), coupB), -1f, 0f, null, null, new PointF(0f, -1f), new PointF(0f, -1f));
                }
            case Motion.Headbang:
                {
                    PointF hanche = new PointF(piste + 1f, sol - 9.0f + 1.6f * force * rebond);
                    float inclinaison = -(0.18f + 0.5f * force * rebond);
                    return BuildSkeleton(hanche, inclinaison, -0.55f * force * rebond, new PointF(hanche.X - 6.5f, hanche.Y - 2f + 2f * force * rebond), new PointF(hanche.X - 1f, hanche.Y + 0.5f - 2.5f * force * rebond), new PointF(piste - 3f, sol), new PointF(piste + 3.5f, sol), -1f, 0f, new PointF(-1f, 0f), new PointF(-1f, 0f), new PointF(0.3f, 1f), new PointF(1f, 0.5f));
                }
            case Motion.Stomp:
                {
                    // Stomp picks the striking foot by the parity of the whole part of temps. Even
                    // units lift foot B and odd units lift foot A. ArcCurve(phase) shapes the lift
                    // within the unit.
                    float frappeA = pair ? 0f : 4.5f * force * ArcCurve(phase);
                    float frappeB = pair ? 4.5f * force * ArcCurve(phase) : 0f;
                    PointF hanche = new PointF(piste, sol - 8f + 1.3f * force * rebond);
                    // Dividing by 4.5 cancels the stomp height from the lean, leaving ±0.05 ×
                    // force × ArcCurve(phase). It tilts toward whichever foot is up.
                    return BuildSkeleton(hanche, 0.05f * (frappeB - frappeA) / 4.5f, 0f, new PointF(piste - 6f, epaule + 5f + 3f * force * rebond), new PointF(piste + 6f, epaule + 5f + 3f * force * rebond), new PointF(piste - 3.8f, sol - frappeA), new PointF(piste + 3.8f, sol - frappeB), -1f, 0.6f * force * rebond, new PointF(-1f, -0.4f), new PointF(1f, -0.4f), null, null);
                }
            case Motion.Squat:
                {
                    PointF hanche = new PointF(piste, sol - 9.0f + 4.3f * force * rebond);
                    PointF cou = new PointF(piste, hanche.Y - 7.2f);
                    // flexion eases rebond, so both arm angles sweep together between ±35 and
                    // ±160. The arm length shortens from 9 to 8 as they do.
                    float flexion = Smoothstep(rebond);
                    return BuildSkeleton(hanche, 0f, 0f, RotatePoint(cou, -35f - 125f * flexion, 9f - flexion), RotatePoint(cou, 35f + 125f * flexion, 9f - flexion), new PointF(piste - 5.2f, sol), new PointF(piste + 5.2f, sol), -1f, 0.8f * force * rebond, null, null, null, null);
                }
            default:
                {
                    // Any Motion not matched above ends up here. It does a hop of 4 × force ×
                    // arc^1.5 while the second hand is raised through RotatePoint, scaled by
                    // salut.
                    float saut = 4f * force * MathF.Pow(arc, 1.5f);
                    float appui = sol - saut;
                    PointF hanche = new PointF(piste, appui - 9.0f + DureeRetour * force * rebond);
                    PointF cou = new PointF(piste, hanche.Y - 7.2f);
                    float salut = Smoothstep(rebond) * force;
                    return BuildSkeleton(hanche, -0.05f * salut, 0.12f * salut, new PointF(hanche.X - 3f, hanche.Y - 1.2f), RotatePoint(cou, 150f - 140f * salut, 8.2f + salut), new PointF(piste - 3.5f, appui), new PointF(piste + 3.5f, appui), -1f, 0f, null, null, new PointF(-1f, -0.3f), null);
                }
        }
    }

    /// <summary>
    /// Draws a fading string beside the head during the first VersDanse fraction of each unit. The
    /// side alternates by parity of the whole part, and the text switches on whole parts divisible
    /// by 3.
    /// </summary>
    private static void DrawNotes(Graphics g, CharacterFigure figure, double temps)
    {
        long battement = (long)Math.Floor(temps);
        float phase = (float)(temps - battement);
        if (phase >= VersDanse)
        {
            return;
        }
        // cote is +1 for even units and -1 for odd ones. It decides both which side the string
        // appears on and which way it drifts.
        int cote = ((battement % 2 == 0L) ? 1 : (-1));
        using SolidBrush brosse = new SolidBrush(Color.FromArgb((int)(255f * (1f - phase / VersDanse)), 150, 200, 255));
        // The string starts 12 units to the side of the hip and 10 above the head. Over the
        // visible window it drifts outward by up to 5 × phase and upward by 9 × phase.
        g.DrawString((battement % 3 == 0L) ? Resources.StringResources.GetString576() : Resources.StringResources.GetString575(), PoliceNote, brosse, figure.Hanche.X + cote * 12 - 3f + cote * phase * 5f, figure.Tete.Y - 10f - phase * 9f);
    }

    /// <summary>
    /// Managed members are released only when disposing is true. fond is the only one here checked
    /// for null before disposal. base.Dispose runs last in both paths.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            this.minuterie.Dispose();
            this.veille.Dispose();
            this.appuiLong.Dispose();
            this.fond?.Dispose();
            this.reveil.Dispose();
            this.Dessous = null;
        }
        base.Dispose(disposing);
    }
}
