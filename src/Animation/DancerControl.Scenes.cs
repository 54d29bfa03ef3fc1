/*
 * Draws the props and small scenes shown around the dancer figure: an open book with turning
 * leaves, a held screen whose light beam reaches the head, a speech bubble that grows in, and
 * miniature scenes drawn inside that bubble. DrawCharacter is the instance entry point. It fades
 * everything with Envelope over the prop's routine period, then draws the beam and the bubble. It
 * clips to the bubble's inner rectangle, picks a scene by prop, and finally draws a floating word.
 * The static helpers take a Graphics, positions in the control's drawing units and an opacity or
 * light level, and create and dispose their own pens and brushes; DrawBook passes one local
 * LightState by ref to every FadedColor call.
 */
namespace Animation;

internal sealed partial class DancerControl : System.Windows.Forms.Control
{

    /// Livre ouvert dans la main : bloc de pages, couverture rouge, dorures,
    /// feuilles qui se tournent (tourne > 0) et signet qui ondule.
    private static void DrawBook(System.Drawing.Graphics g, System.Drawing.PointF origine, float niveau, float tourne, float temps)
    {
        // Only Level is set, and the same lumiere is passed by ref to every FadedColor call, so
        // every colour of the book is dimmed by the same niveau.
        LightState lumiere;
        lumiere.Level = niveau;
        // Every polygon below (page block, cover, edge strip, leaves) is built from these six
        // corners derived from origine.
        var (dosBas, dosHaut, couvHaut, couvBas, pageHaut, pageBas) = BuildBookCorners(origine);
        // The pen is created before the using block so its initializer sets round joins and caps
        // once; it is then reused for every stroke by changing Color and Width, and disposed when
        // the block ends.
        System.Drawing.Pen stylo = new(FadedColor(0, 0, 0, 1f, ref lumiere))
        {
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round
        };
        using (stylo)
        {
            // The gradient runs from the spine top to the page top, so the page block goes from a
            // darker tone at the spine to a lighter one at the fore-edge.
            using (System.Drawing.Drawing2D.LinearGradientBrush pages = new(dosHaut, pageHaut, FadedColor(222, 210, 182, 1f, ref lumiere), FadedColor(248, 240, 220, 1f, ref lumiere)))
                g.FillPolygon(pages, new System.Drawing.PointF[] { dosBas, dosHaut, pageHaut, pageBas });
            // Lignes de texte sur la page.
            stylo.Color = FadedColor(150, 138, 118, 0.85f, ref lumiere);
            stylo.Width = 0.17f;
            // Rows sit at t = 0.12 + 0.095 × ligne down the spine, so row 0 is at 0.12 and row 8
            // at 0.88.
            for (int ligne = 0; ligne < 9; ligne++)
            {
                float t = 0.12f + ligne * 0.095f;
                // Lengths cycle 0.85, 0.9, 0.95 because (ligne × 7 % 3) gives 0, 1, 2 for rows 0,
                // 1, 2 and repeats; row 8 is forced short at 0.6 as a paragraph end.
                float longueur = ligne == 8 ? 0.6f : 0.85f + 0.1f * (ligne * 7 % 3) / 2f;
                // Each row starts 45% of the way from spine to fore-edge and spans 0.47 ×
                // longueur, so row 2 ends at 0.45 + 0.47 × 0.95 ≈ 0.90 of the width.
                g.DrawLine(stylo, Lerp(Lerp(dosHaut, dosBas, t), Lerp(pageHaut, pageBas, t), 0.45f), Lerp(Lerp(dosHaut, dosBas, t), Lerp(pageHaut, pageBas, t), 0.45f + 0.47f * longueur));
            }
            stylo.Color = FadedColor(150, 32, 32, 1f, ref lumiere);
            stylo.Width = 0.34f;
            // An open red polyline pushed just outside the top, fore-edge and bottom of the page
            // block; the spine side is left unstroked.
            g.DrawLines(stylo, new System.Drawing.PointF[] { dosHaut + new System.Drawing.SizeF(0f, -0.15f), pageHaut + new System.Drawing.SizeF(0.15f, -0.15f), pageBas + new System.Drawing.SizeF(0.15f, 0.12f), dosBas + new System.Drawing.SizeF(0f, 0.12f) });
            stylo.Color = FadedColor(200, 186, 156, 1f, ref lumiere);
            stylo.Width = 0.12f;
            // A thin line just under the top edge, from 8% to 96% of the way across.
            g.DrawLine(stylo, Lerp(dosHaut, pageHaut, 0.08f) + new System.Drawing.SizeF(0f, 0.12f), Lerp(dosHaut, pageHaut, 0.96f) + new System.Drawing.SizeF(0f, 0.12f));
            if (tourne > 0f)
            {
                // Deux feuilles en cours de rotation, la première légèrement en retard.
                foreach (var (retard, ampleur) in new (float, float)[] { (0.16f, 0.45f), (0f, 1f) })
                {
                    // Each leaf's progress is tourne minus its delay, clamped to 0..1; with tourne
                    // = 0.1 the delayed leaf gets 0 and is skipped, so only the full-amplitude
                    // leaf shows. The delayed, smaller leaf is drawn first and so lies underneath.
                    float avance = System.Math.Clamp(tourne - retard, 0f, 1f);
                    if (avance <= 0f) continue;
                    // The leaf's free corner is taken from BookPoint at this progress.
                    System.Drawing.PointF coin = BookPoint(origine, avance);
                    // Lift is zero when Smoothstep(avance) is 0 or 1 and peaks at ampleur when it
                    // is 0.5, so a leaf rises mid-turn and settles flat.
                    float levee = System.MathF.Sin(Smoothstep(avance) * System.MathF.PI) * ampleur;
                    // The lower corner sits HauteurLivre × (0.9 − 0.12 × lift) below the free
                    // corner, so a lifted leaf looks shorter; its x shifts by Fondu × lift.
                    System.Drawing.PointF bas = new(coin.X - 0.2f + Fondu * levee, coin.Y + HauteurLivre * (0.9f - 0.12f * levee));
                    using System.Drawing.Drawing2D.GraphicsPath feuille = new();
                    // The outline runs along a curved top edge from the spine top to the corner,
                    // with control points raised by the lift. It then follows a curved fore-edge
                    // down to bas and a straight bottom back to the spine bottom, and is closed.
                    feuille.AddBezier(dosHaut, new System.Drawing.PointF(dosHaut.X + 0.9f, dosHaut.Y - 1.9f * levee), new System.Drawing.PointF(coin.X - VersMur, coin.Y - 0.5f * levee), coin);
                    feuille.AddBezier(coin, new System.Drawing.PointF(coin.X + 0.25f * levee, coin.Y + 2f), new System.Drawing.PointF(bas.X + 0.2f * levee, bas.Y - 2f), bas);
                    feuille.AddLine(bas, dosBas);
                    feuille.CloseFigure();
                    // Paper darkens by up to 10% at full lift: with lift 1 the red channel is
                    // (int)(252 × 0.9) = 226.
                    float teinte = 1f - 0.1f * levee;
                    using (System.Drawing.SolidBrush papier = new(FadedColor((int)(252f * teinte), (int)(246f * teinte), (int)(228f * teinte), 1f, ref lumiere)))
                        g.FillPath(papier, feuille);
                    // The outline alpha is scaled by ampleur, so the smaller leaf's edge is
                    // fainter.
                    stylo.Color = FadedColor(180, 165, 135, 0.9f * ampleur, ref lumiere);
                    stylo.Width = 0.12f;
                    g.DrawPath(stylo, feuille);
                }
            }
            // A cream strip along the cover edge, offset by (0.42, −0.28), gives the closed side
            // its thickness; it is drawn before the cover so the cover hides its inner side.
            using (System.Drawing.SolidBrush tranche = new(FadedColor(236, 226, 200, 1f, ref lumiere)))
                g.FillPolygon(tranche, new System.Drawing.PointF[] { couvHaut, couvBas, couvBas + new System.Drawing.SizeF(0.42f, -0.28f), couvHaut + new System.Drawing.SizeF(0.42f, -0.28f) });
            stylo.Color = FadedColor(196, 180, 150, VersMur, ref lumiere);
            stylo.Width = 0.08f;
            // Two page lines across that strip, at fractions Fondu and 0.6 of the same offset.
            foreach (float part in new float[] { Fondu, 0.6f })
                g.DrawLine(stylo, couvHaut + new System.Drawing.SizeF(0.42f * part, -0.28f * part), couvBas + new System.Drawing.SizeF(0.42f * part, -0.28f * part));
            // The cover is filled after the pages and leaves, so it overlays them wherever they
            // overlap.
            using (System.Drawing.Drawing2D.LinearGradientBrush couverture = new(dosHaut, couvHaut, FadedColor(205, 56, 50, 1f, ref lumiere), FadedColor(150, 32, 32, 1f, ref lumiere)))
                g.FillPolygon(couverture, new System.Drawing.PointF[] { dosBas, dosHaut, couvHaut, couvBas });
            stylo.Color = FadedColor(110, 22, 24, 1f, ref lumiere);
            stylo.Width = 0.16f;
            g.DrawPolygon(stylo, new System.Drawing.PointF[] { dosBas, dosHaut, couvHaut, couvBas });
            // Dorures du titre et médaillon.
            stylo.Color = FadedColor(232, 192, 92, 1f, ref lumiere);
            stylo.Width = Fondu;
            // Gilt title bars at 24% and 33% down the cover, spanning Fondu to 0.78 and 0.38 to
            // 0.68 across it.
            g.DrawLine(stylo, Lerp(Lerp(dosHaut, dosBas, 0.24f), Lerp(couvHaut, couvBas, 0.24f), Fondu), Lerp(Lerp(dosHaut, dosBas, 0.24f), Lerp(couvHaut, couvBas, 0.24f), 0.78f));
            g.DrawLine(stylo, Lerp(Lerp(dosHaut, dosBas, 0.33f), Lerp(couvHaut, couvBas, 0.33f), 0.38f), Lerp(Lerp(dosHaut, dosBas, 0.33f), Lerp(couvHaut, couvBas, 0.33f), 0.68f));
            using (System.Drawing.SolidBrush dorure = new(FadedColor(232, 192, 92, 0.85f, ref lumiere)))
            {
                // The medallion centre sits VersDanse down and 55% across the cover; the 0.9-wide
                // ellipse is offset by 0.45 to centre on it.
                System.Drawing.PointF medaillon = Lerp(Lerp(dosHaut, dosBas, VersDanse), Lerp(couvHaut, couvBas, VersDanse), 0.55f);
                g.FillEllipse(dorure, medaillon.X - 0.45f, medaillon.Y - 0.45f, 0.9f, 0.9f);
            }
            // Dos du livre et nervures.
            stylo.Color = FadedColor(118, 24, 26, 1f, ref lumiere);
            // The thick spine stroke is drawn after the cover so it covers the cover's spine edge.
            stylo.Width = 0.75f;
            g.DrawLine(stylo, dosBas, dosHaut);
            stylo.Color = FadedColor(225, 95, 82, VersDanse, ref lumiere);
            stylo.Width = 0.16f;
            // A highlight 0.15 left of the spine, from 10% to 90% of its length.
            g.DrawLine(stylo, Lerp(dosBas, dosHaut, 0.1f) + new System.Drawing.SizeF(-0.15f, 0f), Lerp(dosBas, dosHaut, 0.9f) + new System.Drawing.SizeF(-0.15f, 0f));
            stylo.Color = FadedColor(232, 192, 92, 0.9f, ref lumiere);
            stylo.Width = 0.14f;
            // Gilt bands at 0.2 and VersMur along the spine, each 0.7 wide and tipped down by
            // 0.05.
            foreach (float t in new float[] { 0.2f, VersMur })
            {
                System.Drawing.PointF nervure = Lerp(dosBas, dosHaut, t);
                g.DrawLine(stylo, nervure.X - 0.35f, nervure.Y, nervure.X + 0.35f, nervure.Y + 0.05f);
            }
            // Signet qui pend et ondule.
            stylo.Color = FadedColor(250, 225, 120, 1f, ref lumiere);
            stylo.Width = 0.24f;
            // The bookmark hangs from 18% of the way along the bottom edge from the spine.
            System.Drawing.PointF signet = Lerp(dosBas, couvBas, 0.18f);
            // The lower control point and the end swing with sin(2·temps) at amplitudes 0.35 and
            // 0.45, with the end 0.6 radians ahead, so the ribbon ripples instead of swinging
            // rigidly; it hangs 2 units down.
            g.DrawBezier(stylo, signet, signet + new System.Drawing.SizeF(0.1f, VersDanse), signet + new System.Drawing.SizeF(System.MathF.Sin(temps * 2f) * 0.35f, 1.3f), signet + new System.Drawing.SizeF(0.15f + System.MathF.Sin(temps * 2f + 0.6f) * 0.45f, 2f));
        }
    }

    /// Tige tenue en main et halo bleuté qui s'évase vers la tête.
    private static void DrawLightBeam(System.Drawing.Graphics g, System.Drawing.PointF main, float longueur, float opacite, float temps, System.Drawing.PointF tete)
    {
        // The rod runs from just below and right of the hand up to longueur above it and 0.75 to
        // the left.
        System.Drawing.PointF bas = new(main.X + 0.15f, main.Y + 0.5f), haut = new(main.X - 0.75f, main.Y + 0.5f - longueur);
        using (System.Drawing.Drawing2D.GraphicsPath faisceau = new())
        {
            // The halo fans out from the rod's top and bottom to a span 6.6 units tall just left
            // of the head.
            faisceau.AddPolygon(new System.Drawing.PointF[] { new(haut.X + 0.6f, haut.Y), new(tete.X - 1.5f, tete.Y - 3.2f), new(tete.X - 1.5f, tete.Y + 3.4f), new(bas.X + 0.6f, bas.Y) });
            using System.Drawing.Drawing2D.LinearGradientBrush degrade = new(new System.Drawing.RectangleF(main.X, tete.Y - 4f, System.Math.Max(1f, tete.X - main.X), 8f),
                System.Drawing.Color.FromArgb((int)(70f * opacite * (0.85f + 0.15f * System.MathF.Sin(temps * 2.3f))), 140, 200, 255), System.Drawing.Color.FromArgb(0, 140, 200, 255), 0f);
            // The gradient is horizontal from main.X, and Math.Max keeps its rectangle at least 1
            // unit wide when the head is at or left of the hand. Alpha goes from 70 × opacite ×
            // (0.85..1) at the hand down to 0 at the head; at opacite 1 it pulses between about 59
            // and 70.
            g.FillPath(degrade, faisceau);
        }
        using System.Drawing.Pen tige = new(System.Drawing.Color.FromArgb((int)(255f * opacite), 28, 30, 38), DureeDepart) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        // The rod is drawn after the halo so it sits on top; its width is DureeDepart.
        g.DrawLine(tige, bas, haut);
        using System.Drawing.Pen reflet = new(System.Drawing.Color.FromArgb((int)(230f * opacite), 150, 205, 255), 0.35f);
        // A light reflection 0.55 right of the rod, inset by Fondu at both ends.
        g.DrawLine(reflet, bas.X + 0.55f, bas.Y - Fondu, haut.X + 0.55f, haut.Y + Fondu);
    }

    /// Bulle arrondie avec pointe vers la cible ; grossit et apparaît avec la
    /// progression. Renvoie la zone intérieure, ou null tant qu'elle est invisible.
    private static System.Drawing.RectangleF? DrawSpeechBubble(System.Drawing.Graphics g, ref System.Drawing.RectangleF zone, System.Drawing.PointF cible, float progression)
    {
        // At or below 0.03 progress nothing is drawn and null is returned, so callers skip the
        // bubble contents.
        if (progression <= 0.03f) return null;
        // zone is by ref, so clamping X and Y to at least 0.6 also changes the caller's rectangle.
        if (zone.X < 0.6f) zone.X = 0.6f;
        if (zone.Y < 0.6f) zone.Y = 0.6f;
        // Scale grows linearly from VersDanse to VersDanse + Fondu, plus an overshoot of 0.06 ×
        // sin(π·progress) that peaks mid-way and is zero at progress 1.
        float echelle = VersDanse + Fondu * progression + 0.06f * System.MathF.Sin(progression * System.MathF.PI);
        System.Drawing.PointF centre0 = new(zone.X + zone.Width / 2, zone.Y + zone.Height / 2);
        // The frame is scaled about the centre of zone, so the bubble grows in place.
        System.Drawing.RectangleF cadre = new(centre0.X - zone.Width * echelle / 2, centre0.Y - zone.Height * echelle / 2, zone.Width * echelle, zone.Height * echelle);
        // Alpha reaches full at progress ≈ 0.77 (1/1.3); at 0.5 it is (int)(255 × 0.65) = 165.
        int alpha = (int)(255f * System.Math.Clamp(progression * 1.3f, 0f, 1f));
        // The shadow uses a quarter of the alpha and is offset by (0.4, 0.6).
        using (System.Drawing.SolidBrush ombre = new(System.Drawing.Color.FromArgb(alpha / 4, 0, 0, 0)))
        using (System.Drawing.Drawing2D.GraphicsPath forme = global::IdeaBoard2.PathHelper.CreateRoundedRect(new(cadre.X + 0.4f, cadre.Y + 0.6f, cadre.Width, cadre.Height), DureeRetour))
            g.FillPath(ombre, forme);
        using System.Drawing.SolidBrush brosse = new(System.Drawing.Color.FromArgb(alpha, 40, 42, 50));
        using System.Drawing.Pen trait = new(System.Drawing.Color.FromArgb(alpha, 96, 104, 122), Fondu);
        using System.Drawing.Drawing2D.GraphicsPath chemin = global::IdeaBoard2.PathHelper.CreateRoundedRect(cadre, DureeRetour);
        // The tail's base follows the target's x but is clamped 2 units inside the frame's sides,
        // on its bottom edge.
        System.Drawing.PointF point = new(System.Math.Clamp(cible.X, cadre.X + 2f, cadre.Right - 2f), cadre.Bottom - 0.2f);
        // The tail tip stops 55% of the way to the target. The tail is filled before the body so
        // the body covers its base, and the outline is drawn last.
        g.FillPolygon(brosse, [new(point.X - 1.1f, point.Y), new(point.X + 1.1f, point.Y), Lerp(point, cible, 0.55f)]);
        g.FillPath(brosse, chemin);
        g.DrawPath(trait, chemin);
        // Returns the frame shrunk by 0.8 on every side as the area for the contents.
        return System.Drawing.RectangleF.Inflate(cadre, -0.8f, -0.8f);
    }

    /// <summary>
    /// The hash of graine, attentes × 31 + tourMoment and the prop is scaled by 3 for Jeu and 6
    /// otherwise, then truncated. The integer chooses the variant passed to SceneRenderer and the
    /// matching banner or tile word.
    /// </summary>
    private int PickFrameCount(Prop prop) => (int)(global::ClaudeRunner.SeasonalTheme.HashNoise(graine, attentes * 31 + tourMoment, (int)prop)
        * (prop == Prop.Jeu ? 3 : 6));

    /// Écran tenu en main : faisceau vers la tête, bulle avec la scène du
    /// support (jeu, vidéo ou fenêtre de discussion), puis mot flottant.
    private void DrawCharacter(System.Drawing.Graphics g, CharacterFigure figure, Prop prop, float instant, float temps)
    {
        // The routine period is looked up in DureeRoutine by the prop's enum value.
        float periode = DureeRoutine[(int)prop];
        float opacite = Envelope(instant, 0.2f, VersMur, periode - 2.8f, VersMur);
        // Below 0.15 opacity nothing at all is drawn.
        if (opacite < 0.15f) return;
        // Remaps opacity 0.15..0.55 to 0..1 for the beam; for example 0.35 gives 0.5.
        float sortie = System.Math.Clamp((opacite - 0.15f) / 0.4f, 0f, 1f);
        System.Drawing.PointF main = figure.MainB;
        // The beam is longer for Crew (4.6) than for other props (3.4).
        DrawLightBeam(g, main, prop == Prop.Crew ? 4.6f : 3.4f, sortie, temps, figure.Tete);
        System.Drawing.PointF pouce = new(main.X - 0.4f, main.Y - 2);
        // poing is only used to place the sparks at its top.
        System.Drawing.RectangleF poing = new(pouce.X - 1f, pouce.Y - 2.3f, 2f, 4.6f);
        // The bubble has its own envelope, starting later than the beam's.
        float etai = Envelope(instant, 0.9f, 0.45f, periode - 4f, 0.4f);
        // Crew gets a narrower slot (22 × 15) placed further left and higher than other props (25
        // × 15), relative to the head.
        System.Drawing.RectangleF dispo = prop == Prop.Crew
            ? new(figure.Tete.X - 36, figure.Tete.Y - 25, 22, 15)
            : new(figure.Tete.X - 34, figure.Tete.Y - 21, 25, 15);
        // The index is computed once so the scene inside the bubble and the floating word below
        // use the same variant.
        int i = PickFrameCount(prop);
        // The tail points just left of and above the hand; dispo may be clamped by the call.
        if (DrawSpeechBubble(g, ref dispo, new System.Drawing.PointF(main.X - 1.2f, main.Y - 3), etai) is { } cadre)
        {
            // Saving the state before clipping lets Restore below remove the clip, so later
            // drawing is not confined to the bubble.
            System.Drawing.Drawing2D.GraphicsState etat = g.Save(); g.SetClip(cadre);
            switch (prop)
            {
                case Prop.Jeu:
                    global::ClaudeRunner.SceneRenderer.DrawScene(g, cadre, i, instant, temps, etai);
                    (string mot, float debutMot) = global::ClaudeRunner.SceneRenderer.GetBannerInfo(i);
                    // The banner inside the bubble shows for 1.9 time units after its start, with
                    // progress (instant − debutMot) / 1.9.
                    if (instant > debutMot && instant < debutMot + 1.9f) global::ClaudeRunner.SceneRenderer.DrawBanner(g, cadre, (instant - debutMot) / 1.9f, mot, etai);
                    break;
                case Prop.Video:
                    global::ClaudeRunner.SceneRenderer.DrawBlock(g, cadre, i, instant, temps, etai, periode);
                    break;
                default:
                    // Chat window: a 2.6-high title bar with a green dot and a title string, with
                    // the nested panel filling the remaining height.
                    var tete = new System.Drawing.RectangleF(cadre.X, cadre.Y, cadre.Width, 2.6f);
                    using (System.Drawing.SolidBrush noir = new(System.Drawing.Color.FromArgb((int)(255f * etai), 22, 22, 26))) g.FillRectangle(noir, tete);
                    using (System.Drawing.SolidBrush vert = new(System.Drawing.Color.FromArgb((int)(255f * etai), 67, 160, 71))) g.FillEllipse(vert, tete.X + VersDanse, tete.Y + 0.75f, 1.1f, 1.1f);
                    using (System.Drawing.SolidBrush blanc = new(System.Drawing.Color.FromArgb((int)(255f * etai), 235, 235, 240)))
                        g.DrawString(global::Resources.StringResources.GetString161(), PoliceTitre, blanc, tete.X + 2.1f, tete.Y + 0.25f);
                    // Depth 3 allows up to four nested panels, fewer if they get too small.
                    DrawNestedPanel(g, new System.Drawing.RectangleF(cadre.X, tete.Bottom, cadre.Width, cadre.Height - 2.6f), temps, etai, 3);
                    break;
            }
            g.Restore(etat);
        }
        // Each prop supplies a word and its start time; props other than Jeu and Video use
        // GetString616 and GetActivityOffset.
        var (texte, debut) = prop switch
        {
            Prop.Jeu => global::ClaudeRunner.SceneRenderer.GetBannerInfo(i),
            Prop.Video => global::ClaudeRunner.SceneRenderer.GetTileInfo(i),
            _ => (global::Resources.StringResources.GetString616(), GetActivityOffset(prop)),
        };
        if (instant > debut && instant < debut + 1.9f)
        {
            // it runs 0..1 over 1.9 units; at it = 0.5 alpha is (int)(235 × 0.5) = 117 and the
            // word has drifted 1 left and 2.5 up.
            float it = (instant - debut) / 1.9f;
            using System.Drawing.SolidBrush marqueur = new(System.Drawing.Color.FromArgb((int)(235f * (1f - it)), 255, 220, 120));
            // Any other word is drawn once; only Jeu adds sparks at the top of poing.
            if (texte != global::Resources.StringResources.GetString616())
            {
                g.DrawString(texte, PoliceMot, marqueur, figure.Tete.X - 11f - it * 2, figure.Tete.Y - 8f - it * 5);
                if (prop == Prop.Jeu) DrawSparks(g, new System.Drawing.PointF(pouce.X, poing.Top), it);
            }
            else
            {
                // The GetString616 word is drawn once, then a second copy higher and further right
                // appears once it passes 0.25.
                g.DrawString(global::Resources.StringResources.GetString616(), PoliceMot, marqueur, figure.Tete.X - 10f - it * 2, figure.Tete.Y - 7f - it * 5);
                if (it > 0.25f) g.DrawString(global::Resources.StringResources.GetString616(), PoliceMot, marqueur, figure.Tete.X - 6f - it * 2, figure.Tete.Y - 10f - it * 5);
            }
        }
        if (prop == Prop.Crew)
        {
            // Crew also gets a second bubble by the head with GetString670, through the
            // DrawSpeechBubble overload that takes an anchor point and text.
            DrawSpeechBubble(g, new System.Drawing.PointF(figure.Tete.X - 1, figure.Tete.Y - 6), global::Resources.StringResources.GetString670(), Envelope(instant, 5, 0.25f, 2.2f, Fondu), Mur - 1f);
        }
    }

    /// Ciel violet, sol vert, deux marcheurs qui défilent, un sauteur et un
    /// compteur de points en haut à droite.
    private static void DrawNightScene(System.Drawing.Graphics g, System.Drawing.RectangleF zone, float compteur, float temps, float opacite)
    {
        // A 90° gradient runs top to bottom, from dark violet to a lighter violet.
        using (System.Drawing.Drawing2D.LinearGradientBrush ciel = new(zone, System.Drawing.Color.FromArgb((int)(255f * opacite), 40, 30, 90), System.Drawing.Color.FromArgb((int)(255f * opacite), 90, 50, 140), 90f))
            g.FillRectangle(ciel, zone);
        // The ground is a strip VersMur tall at the bottom of the zone.
        float sol = zone.Bottom - VersMur;
        using (System.Drawing.SolidBrush herbe = new(System.Drawing.Color.FromArgb((int)(255f * opacite), 80, 200, 120)))
            g.FillRectangle(herbe, zone.Left, sol, zone.Width, VersMur);
        const float vitesse = 2.6f;
        using (System.Drawing.SolidBrush brosse = new(System.Drawing.Color.FromArgb((int)(255f * opacite), 255, 120, 90)))
            for (int d = 0; d < 2; d++)
            {
                // Walkers move left at 2.6 units per time unit, half a width apart, wrapping over
                // width + 1. Each slides to one unit past the left edge before reappearing at the
                // right.
                float x = zone.Right - (temps * vitesse + d * zone.Width / 2) % (zone.Width + 1);
                g.FillRectangle(brosse, x, sol - 0.9f, 0.6f, 0.9f);
            }
        // |sin| repeats every (width/2 + 0.5)/2.6 time units; for width 20 that is about 4.04,
        // with a peak hop of 1.5.
        float saut = System.MathF.Abs(System.MathF.Sin(temps * vitesse / (zone.Width / 2 + 0.5f) * System.MathF.PI)) * 1.5f;
        using (System.Drawing.SolidBrush jaune = new(System.Drawing.Color.FromArgb((int)(255f * opacite), 255, 230, 120)))
            g.FillRectangle(jaune, zone.Left + 1.2f, sol - 1f - saut, VersMur, 1f);
        // The dot count is (int)(compteur × 3) % 8, so 0 to 7 for non-negative counters; 2.5 gives
        // 7 and 3.0 wraps to 1.
        int n = (int)(compteur * 3) % 8;
        using System.Drawing.SolidBrush point = new(System.Drawing.Color.FromArgb((int)(220f * opacite), 255, 255, 255));
        // Dots run leftward from the right edge, 0.5 apart.
        for (int d = 0; d < n; d++) g.FillRectangle(point, zone.Right - 0.6f - d * 0.5f, zone.Top + 0.4f, Fondu, Fondu);
    }

    /// Lecteur vidéo : écran de lecture au départ, puis crépuscule avec soleil
    /// qui descend, balle qui rebondit et barre de progression.
    private static void DrawDuskScene(System.Drawing.Graphics g, System.Drawing.RectangleF zone, float instant, float temps, float opacite, float duree)
    {
        // Maps instant from 1.4 onward over duree − 4.2 units to 0..1; with duree 10 and instant
        // 4.3 this gives 2.9 / 5.8 = 0.5.
        float capture = System.Math.Clamp((instant - 1.4f) / (duree - 4.2f), 0f, 1f);
        using (System.Drawing.Drawing2D.LinearGradientBrush degrade = new(zone, System.Drawing.Color.FromArgb((int)(255f * opacite), 255, 140, 90), System.Drawing.Color.FromArgb((int)(255f * opacite), 90, 60, 160), 90f))
            g.FillRectangle(degrade, zone);
        // For the first 1.6 units only a dimmed frame and a play triangle are shown, then the
        // method returns.
        if (instant < 1.6f)
        {
            using (System.Drawing.SolidBrush noir = new(System.Drawing.Color.FromArgb((int)(120f * opacite), 0, 0, 0))) g.FillRectangle(noir, zone);
            using System.Drawing.SolidBrush fleche = new(System.Drawing.Color.FromArgb((int)(240f * opacite), 255, 255, 255));
            System.Drawing.PointF centre = new(zone.X + zone.Width / 2, zone.Y + zone.Height / 2);
            g.FillPolygon(fleche, new System.Drawing.PointF[] { new(centre.X - 0.6f, centre.Y - 0.9f), new(centre.X + 0.9f, centre.Y), new(centre.X - 0.6f, centre.Y + 0.9f) });
            return;
        }
        // The sun sits 62% across and sinks 1.2 units as capture goes from 0 to 1.
        using (System.Drawing.SolidBrush lampe = new(System.Drawing.Color.FromArgb((int)(230f * opacite), 255, 230, 140))) g.FillEllipse(lampe, zone.X + zone.Width * 0.62f, zone.Y + 0.5f + capture * 1.2f, 1.4f, 1.4f);
        // Aller-retour sur la largeur.
        float e = temps * 0.5f % 2;
        // e wraps over 0..2 and is folded into a triangle wave, so e = 1.5 maps to 0.5. The ball
        // crosses from X + 0.5 across Width − 1.6 and back.
        float x = zone.X + 0.5f + (e < 1 ? e : 2 - e) * (zone.Width - 1.6f);
        // The ball hops up to 1.4 units, repeating every π/4 time units.
        float y = zone.Bottom - 1.4f - System.MathF.Abs(System.MathF.Sin(temps * 4)) * 1.4f;
        using (System.Drawing.SolidBrush bleu = new(System.Drawing.Color.FromArgb((int)(255f * opacite), 120, 220, 255))) g.FillEllipse(bleu, x, y, VersMur, VersMur);
        // A pale 0.35-high track, overdrawn in red to capture × width as the progress bar.
        using (System.Drawing.SolidBrush film = new(System.Drawing.Color.FromArgb((int)(120f * opacite), 255, 255, 255))) g.FillRectangle(film, zone.X, zone.Bottom - 0.35f, zone.Width, 0.35f);
        using System.Drawing.SolidBrush progression = new(System.Drawing.Color.FromArgb((int)(255f * opacite), 235, 50, 50));
        g.FillRectangle(progression, zone.X, zone.Bottom - 0.35f, zone.Width * capture, 0.35f);
    }

    /// Fenêtre de discussion qui montre la scène en miniature : le panneau
    /// contient un écran qui répète le panneau, sur « profondeur » niveaux.
    private static void DrawNestedPanel(System.Drawing.Graphics g, System.Drawing.RectangleF zone, float temps, float opacite, int profondeur)
    {
        // Dark background, a blue header over the top 8%, and a grey column over the right 12%
        // below it.
        using (System.Drawing.SolidBrush fond = new(System.Drawing.Color.FromArgb((int)(255f * opacite), 34, 34, 38))) g.FillRectangle(fond, zone);
        using (System.Drawing.SolidBrush bandeau = new(System.Drawing.Color.FromArgb((int)(255f * opacite), 66, 133, 244))) g.FillRectangle(bandeau, zone.X, zone.Y, zone.Width, zone.Height * 0.08f);
        using (System.Drawing.SolidBrush colonne = new(System.Drawing.Color.FromArgb((int)(255f * opacite), 70, 70, 80))) g.FillRectangle(colonne, zone.Right - zone.Width * 0.12f, zone.Y + zone.Height * 0.08f, zone.Width * 0.12f, zone.Height * 0.92f);
        Projection proj;
        // ProjectPoint maps the fixed figure coordinates below into the panel; the scale fits
        // HauteurBase to the panel height, with the baseline 4% above the bottom and x anchored at
        // the column's left edge.
        proj.Scale = zone.Height / HauteurBase;
        proj.OriginX = zone.Right - zone.Width * 0.12f;
        proj.Baseline = zone.Bottom - zone.Height * 0.04f;
        // The stroke scales with the panel but never drops below 0.12, so deep levels still show a
        // figure.
        using (System.Drawing.Pen silhouette = new(System.Drawing.Color.FromArgb((int)(255f * opacite), 230, 235, 245), System.Math.Max(0.12f, 2.2f * proj.Scale)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
        {
            // Legs, then torso, then the arm reaching toward the held screen.
            g.DrawLines(silhouette, [ProjectPoint(-14, 0, ref proj), ProjectPoint(-11, -4.5f, ref proj), ProjectPoint(-6.5f, -9, ref proj), ProjectPoint(-9.5f, 0, ref proj)]);
            g.DrawLine(silhouette, ProjectPoint(-6.5f, -9, ref proj), ProjectPoint(-2.1f, -18.4f, ref proj));
            g.DrawLines(silhouette, [ProjectPoint(-2.7f, -16.5f, ref proj), ProjectPoint(-8.5f, -15, ref proj), ProjectPoint(-11, -12.5f, ref proj)]);
        }
        // The projected point is used as the head ellipse's top-left corner, with size 8.4 ×
        // scale.
        using (System.Drawing.SolidBrush tete = new(System.Drawing.Color.FromArgb((int)(255f * opacite), 230, 235, 245))) g.FillEllipse(tete, ProjectPoint(-10.4f, -26.6f, ref proj).X, ProjectPoint(-10.4f, -26.6f, ref proj).Y, 8.4f * proj.Scale, 8.4f * proj.Scale);
        // The screen the small figure holds, 5.6 × 8.6 figure units.
        var vitre = new System.Drawing.RectangleF(ProjectPoint(-14.5f, -16, ref proj).X, ProjectPoint(-14.5f, -16, ref proj).Y, 5.6f * proj.Scale, 8.6f * proj.Scale);
        using (System.Drawing.SolidBrush vitrage = new(System.Drawing.Color.FromArgb((int)(255f * opacite), 20, 20, 26))) g.FillRectangle(vitrage, vitre);
        var interieur = System.Drawing.RectangleF.Inflate(vitre, -0.6f * proj.Scale, -0.6f * proj.Scale);
        // Recurses into the screen's interior, shrunk by 0.6 × scale, while depth remains and the
        // interior is taller than 0.6. Otherwise it fills the interior with a glow whose alpha is
        // opacite × (150 + 100·sin 5t), ranging from 50 to 250 at full opacity.
        if (profondeur > 0 && interieur.Height > 0.6f) DrawNestedPanel(g, interieur, temps, opacite, profondeur - 1); else using (System.Drawing.SolidBrush lueur = new(System.Drawing.Color.FromArgb((int)(opacite * (150 + 100 * System.MathF.Sin(temps * 5))), 140, 190, 255))) g.FillRectangle(lueur, interieur);
    }

    /// Gerbe de six étincelles dorées qui s'écartent vers le haut et s'éteignent.
    private static void DrawSparks(System.Drawing.Graphics g, System.Drawing.PointF centre, float progression)
    {
        using System.Drawing.Pen trait = new(System.Drawing.Color.FromArgb((int)(230f * (1f - progression)), 255, 215, 90), VersDanse) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        for (int n = 0; n < 6; n++)
        {
            // Angles fan symmetrically around straight up, at offsets ±0.225, ±0.675 and ±1.125
            // radians. Each ray spans 1.5 to 2.6 from the centre at progress 0 and 6.5 to 8.1 at
            // progress 1, while alpha falls from 230 to 0.
            float angle = -System.MathF.PI / 2 + (n - 2.5f) * 0.45f, recul = 1.5f + 5 * progression, longueur = 2.6f + 5.5f * progression;
            g.DrawLine(trait, centre.X + System.MathF.Cos(angle) * recul, centre.Y + System.MathF.Sin(angle) * recul, centre.X + System.MathF.Cos(angle) * longueur, centre.Y + System.MathF.Sin(angle) * longueur);
        }
    }
}
