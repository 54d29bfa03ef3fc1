/*
 * Draws one span of the construction scene as a house at a given build progress, and holds small
 * helpers for the workers' teams and hand tools. DrawBuilding maps progress onto a fixed schedule:
 * 0 to 0.08 pours the slab, 0.08 to 0.82 lays the wall blocks row by row, and 0.82 to 0.96 builds
 * the roof, first the frame and then the tiles. At 0.96, or in the Fini phase, the house counts as
 * finished, with lit windows, chimney smoke and a flag. The geometry and opacity travel through
 * one DrawState value. RememberTeams and LookupTeam share the equipesVues cache, while DrawIcon
 * and ComputeAnchor pick a drawing by tool number.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using App.Planning;
using Resources;

namespace App.Drawing;

/// <summary>Scène de chantier : maison qui se dresse, tuiles qui se posent, ouvriers.</summary>
internal static partial class SceneRenderer2
{
    private static RectangleF DrawBuilding(Graphics g, Bay baie,
        int niveau, float x, float larg, double progression,
        BuildPhase etat, CrossingState ligne, double phase, float yBase,
        bool avecOuvriers = true, float opacite = 1f, bool avecGrue = false)
    {
        var q = new DrawState();
        q.opacite = opacite;
        // The Fini phase forces full progress whatever value was passed, so a finished house never
        // shows a partial stage.
        progression = etat == BuildPhase.Fini ? 1d : Math.Clamp(progression, 0d, 1d);
        var x2 = x + larg;
        var xm = x + larg / 2f;
        float sol = baie.Floor;
        q.bottom = sol - 3f;
        // Wall height runs from just above the slab up to 2 px below the bay's Haut line, with a
        // floor of 12 px so that very short bays still get rows.
        var hauteurMaison = Math.Max(12f, q.bottom - baie.Haut - 2f);
        // Rows per storey are about height / 2 / 6.5, with at least 3; for example, a height of 78
        // gives 6 rows per storey, each 78 / 12 = 6.5 px tall.
        q.parEtage = Math.Max(3, (int)MathF.Round(hauteurMaison / 2f / 6.5f));
        q.rang = hauteurMaison / (2 * q.parEtage);
        // Two storeys are drawn, so the wall has twice as many rows as one storey.
        var nbRangsMax = 2 * q.parEtage;
        var yFaite = q.RowY(nbRangsMax);
        // A working house counts as finished at 0.96 because the roof schedule (0.82 + 0.14) ends
        // exactly there.
        var finie = etat == BuildPhase.Fini || etat == BuildPhase.Travaille && progression >= 0.96;
        // The first and last bays stretch their roof 4 px past the wall so the outermost eaves
        // overhang.
        var gauche = niveau == 0 ? x - 4f : x;
        var droite = niveau == baie.Bays - 1 ? x2 + 4f : x2;
        // Pignon : bords latéraux + faîte ; gabarit de la maison tracé en pointillé
        var pPignon = new List<PointF> { new(gauche, baie.RoofHeightAt(gauche)) };
        // The ridge point is added only when the ridge lies strictly inside this span (with a 0.5
        // px margin); otherwise the gable is a single slope between the two edges.
        if (baie.Milieu > gauche + 0.5f && baie.Milieu < droite - 0.5f)
        {
            pPignon.Add(new PointF(baie.Milieu, baie.Faite));
        }

        pPignon.Add(new PointF(droite, baie.RoofHeightAt(droite)));
        // The contour closes the gable down to the wall top on both sides, and it serves as the
        // roof polygon for tiling.
        var contour = new List<PointF> { new(gauche, yFaite) };
        contour.AddRange(pPignon);
        contour.Add(new PointF(droite, yFaite));
        // Y grows downward, so the smallest Y is the highest point of the roof.
        var pHaut = pPignon.MinBy(p => p.Y); // sommet du toit
        using (var trait = new Pen(q.WithOpacity(Color.FromArgb(80, 150, 160, 180)), 1f) { DashStyle = DashStyle.Dot })
        {
            g.DrawRectangle(trait, x, yFaite, larg, q.bottom - yFaite);
            if (pPignon.Count > 1)
            {
                g.DrawLines(trait, [.. pPignon]);
            }
        }

        //-------------------------------- Fondations (dalle de béton) --------------------------------
        var avcFondations = (float)Math.Clamp(progression / 0.08, 0d, 1d);
        var largV = larg * avcFondations;
        // Slivers under 1.5 px are not drawn.
        if (largV >= 1.5f)
        {
            using var beton = new SolidBrush(q.WithOpacity(Beton));
            g.FillRectangle(beton, x, q.bottom, largV, 3f);
            // front de coulage
            if (avcFondations < 1f)
            {
                using var poussier = new SolidBrush(q.WithOpacity(Color.FromArgb(105, 108, 116)));
                // The darker strip marks the pouring front: it is up to 7 px wide, sits at the
                // leading edge, and disappears once the slab is complete.
                g.FillRectangle(poussier, x + largV - Math.Min(largV, 7f), q.bottom, Math.Min(largV, 7f), 3f);
            }
        }

        // Murs : rangées de parpaings
        var rangees = Math.Max(3, (int)MathF.Round(larg / Math.Max(6f, q.rang * 2.1f)));
        var lb = larg / rangees;
        var blocs = new List<RectangleF>();
        // The rows are built from r = 0 upward, so list order is laying order; the cumulative
        // counts let a block index be turned back into a row.
        var parRang = new int[nbRangsMax]; // nb de blocs (cumulé) à la fin de chaque rangée
        for (var r = 0; r < nbRangsMax; r++)
        {
            var yBloc = q.RowY(r) - q.rang;
            var decale = r % 2 == 1; // rangées décalées, appui des blocs sur les joints
            var nb = decale ? rangees + 1 : rangees;
            var xBloc = x;
            for (var b = 0; b < nb; b++)
            {
                // Offset rows have one extra block, and both end blocks are halved, so each row
                // still spans exactly larg.
                var lbb = decale && (b == 0 || b == nb - 1) ? lb / 2f : lb;
                blocs.Add(new RectangleF(xBloc, yBloc, lbb, q.rang));
                xBloc += lbb;
            }
            parRang[r] = blocs.Count;
        }

        // avancement de la pose des blocs
        var progAssemblage = Math.Clamp((progression - 0.08) / 0.74, 0d, 1d);
        q.posees = (int)Math.Floor(progAssemblage * blocs.Count);
        var parEtage = parRang.Count(q.IsPlaced); // nombre de rangées entièrement posées

        // Blocs déjà posés
        for (var i = 0; i < q.posees; i++)
        {
            DrawGaugeBox(g, blocs[i], ligne.Matiere, q.opacite);
        }

        // Here parEtage is the local count of completed rows, and q.parEtage is the number of rows
        // per storey; the slab appears once the whole lower storey is laid.
        if (parEtage >= q.parEtage)
        {
            // plancher de béton entre les deux étages
            using var beton = new SolidBrush(q.WithOpacity(Beton));
            g.FillRectangle(beton, x, q.RowY(q.parEtage), larg, 2f);
        }

        //-------------------------------- Ouvertures (par étage) --------------------------------
        var seuil = niveau == (baie.Bays - 1) / 2;
        // Odd-numbered bays get a balcony door upstairs, while even ones get plain windows.
        var alternance = niveau % 2 == 1;
        // Each opening stores its rectangle, the row index that must be completed before its frame
        // is drawn, and its kind: 1 is the door, 0 is a window with a transom, and 2 is a balcony
        // door.
        var ouvrages = new List<(RectangleF rect, int dessous, int plan)>();
        var etr = Math.Max(5f, larg * 0.13f); // largeur d'une fenêtre
        var yHaut = q.bottom - (q.parEtage - 0.5f) * q.rang;
        // Sill height is at least one row and grows with rows per storey; at 6 rows per storey it
        // is 1.98 rows.
        var dalle = q.rang * Math.Max(1f, q.parEtage * 0.33f); // hauteur d'allège
        if (seuil)
        {
            // porte centrale (+ fenêtres latérales si la maison est assez large)
            var epc = Math.Max(7f, larg * 0.17f);
            // The door starts half a row below the top of the lower storey and reaches the ground,
            // so it has no sill.
            ouvrages.Add((new RectangleF(xm - epc / 2f, yHaut, epc, q.bottom - yHaut), q.parEtage - 1, 1));
            if (larg >= 60f)
            {
                foreach (var s in new[] { -1, 1 })
                {
                    ouvrages.Add((new RectangleF(xm + s * larg * 0.32f - etr / 2f, yHaut, etr, q.bottom - dalle - yHaut), q.parEtage - 1, 0));
                }
            }
        }
        else
        {
            foreach (var frac in larg >= 84f ? new[] { -0.25f, 0.25f } : [0f])
            {
                ouvrages.Add((new RectangleF(xm + frac * larg - etr / 2f, yHaut, etr, q.bottom - dalle - yHaut), q.parEtage - 1, 0));
            }
        }

        // ouvertures de l'étage supérieur
        var yHaut2 = q.RowY(q.parEtage);
        var yHautP = yHaut2 - (q.parEtage - 0.5f) * q.rang;
        if (alternance)
        {
            // porte-fenêtre avec balcon
            var epp = Math.Max(8f, larg * 0.3f);
            // The balcony door needs the top row finished (index nbRangsMax - 1), and it stops 0.3
            // rows above the level of its storey.
            ouvrages.Add((new RectangleF(xm - epp / 2f, yHautP, epp, yHaut2 - q.rang * 0.3f - yHautP), nbRangsMax - 1, 2));
        }
        else
        {
            // The upper storey gets three, two or one window depending on whether the width
            // reaches 84, 40 or neither.
            foreach (var frac in larg >= 84f ? new[] { -0.3f, 0f, 0.3f } :
                         larg >= 40f ? new[] { -0.22f, 0.22f } :
                         [0f])
            {
                ouvrages.Add((new RectangleF(xm + frac * larg - etr / 2f, yHautP, etr, yHaut2 - dalle - yHautP), nbRangsMax - 1, 0));
            }
        }

        // Ouvertures : évidées au fur et à mesure de la pose des rangées
        if (q.posees > 0)
        {
            // Openings are hollowed only where wall exists: the clip is the band of completed rows
            // plus the laid part of the current row.
            using var clip = new Region();
            clip.MakeEmpty();
            if (parEtage > 0)
            {
                clip.Union(new RectangleF(x, q.RowY(parEtage), larg, q.bottom - q.RowY(parEtage)));
            }

            // The partial band is added only if some blocks of the next row are already laid,
            // which means posees exceeds the cumulative count of the last completed row.
            if (parEtage < nbRangsMax && q.posees > (parEtage == 0 ? 0 : parRang[parEtage - 1]))
            {
                var r = blocs[q.posees - 1]; // rangée en cours de pose
                // The partial band runs from the left edge to the right side of the last laid
                // block, so an opening fills in as the row advances.
                clip.Union(new RectangleF(x, r.Y, r.Right - x, q.rang));
            }

            var gs = g.Save();
            // The clip is intersected with the existing one and undone by Restore, so later
            // drawing is not limited by it.
            g.SetClip(clip, CombineMode.Intersect);
            using (var noir = new SolidBrush(q.WithOpacity(Interieur)))
            {
                foreach (var (rect, _, _) in ouvrages)
                {
                    g.FillRectangle(noir, rect);
                }
            }

            g.Restore(gs);
        }

        //-------------------------------- Huisserie de chaque baie --------------------------------
        using (var tr = new Pen(q.WithOpacity(Color.FromArgb(170, 205, 205, 212)), 1f))
        {
            foreach (var (rect, dessous, plan) in ouvrages)
            {
                // A frame waits until the row it rests on is completed, so frames appear storey by
                // storey.
                if (parEtage <= dessous)
                {
                    continue;
                }

                if (plan == 1)
                {
                    // porte d'entrée
                    using (var daim = new SolidBrush(q.WithOpacity(finie ? Color.FromArgb(140, 96, HauteurCase) : Interieur)))
                    {
                        g.FillRectangle(daim, rect);
                    }

                    if (finie)
                    {
                        using var bec = new SolidBrush(q.WithOpacity(Casque)); // poignée
                        g.FillEllipse(bec, rect.Right - 2.8f, rect.Y + rect.Height * 0.55f, 1.6f, 1.6f);
                    }

                    // The door frame is left open at the bottom so the opening meets the ground.
                    g.DrawLines(tr, [new PointF(rect.X, rect.Bottom), new PointF(rect.X, rect.Y),
                        new PointF(rect.Right, rect.Y), new PointF(rect.Right, rect.Bottom)]);
                    using var ach = new SolidBrush(q.WithOpacity(Color.FromArgb(120, 124, 134)));
                    g.FillRectangle(ach, rect.X - 2.5f, rect.Y - 2.5f, rect.Width + 5f, 1.8f); // linteau
                }
                else
                {
                    if (finie) // halo chaud
                    {
                        using var halo = new SolidBrush(q.WithOpacity(Color.FromArgb(45, 255, 200, 110)));
                        g.FillEllipse(halo, RectangleF.Inflate(rect, 3.5f, 3.5f));
                    }

                    using var vitre = new SolidBrush(q.WithOpacity(finie
                        ? Color.FromArgb(255, 206, 120)
                        : Color.FromArgb(48, 66, 96)));
                    g.FillRectangle(vitre, rect);
                    // meneau
                    g.DrawLine(tr, rect.X + rect.Width / 2f, rect.Y, rect.X + rect.Width / 2f, rect.Bottom);
                    if (plan == 0) // traverse
                    {
                        g.DrawLine(tr, rect.X, rect.Y + rect.Height / 2f, rect.Right, rect.Y + rect.Height / 2f);
                    }

                    g.DrawRectangle(tr, rect.X, rect.Y, rect.Width, rect.Height);
                    if (plan == 2)
                    {
                        using var feuillure = new Pen(q.WithOpacity(Color.FromArgb(200, 210, 214, 222)), 1f);
                        // The balcony rail sits at most 45 % of the opening's height, or 1.2 rows,
                        // above its base, and vertical bars every 2.5 px join it to the drip edge
                        // below.
                        var fPied = rect.Bottom - Math.Min(rect.Height * 0.45f, q.rang * 1.2f);
                        g.DrawLine(feuillure, rect.X - 3f, fPied, rect.Right + 3f, fPied); // main courante
                        g.DrawLine(feuillure, rect.X - 3f, rect.Bottom + 1f, rect.Right + 3f, rect.Bottom + 1f); // larmier
                        for (var cx = rect.X - 3f; cx <= rect.Right + 3.5f; cx += 2.5f) // barreaux
                        {
                            g.DrawLine(feuillure, cx, fPied, cx, rect.Bottom + 1f);
                        }
                    }
                }
            }
        }

        //-------------------------------- Échafaudage --------------------------------
        if (etat == BuildPhase.Travaille && progression >= 0.08 && !finie && q.opacite >= 1f)
        {
            // The scaffold reaches the top of the row being laid, or the wall top once all rows
            // are done; planks repeat every 2 rows (at least 7 px) from the ground up.
            var yTop = parEtage >= nbRangsMax ? yFaite : q.RowY(parEtage) - q.rang;
            using var cable = new Pen(Color.FromArgb(150, Acier), 1.1f);
            using var fleche = new Pen(Color.FromArgb(190, BoisCharpente), 1.6f);
            g.DrawLine(cable, x + 1.5f, sol, x + 1.5f, yTop);
            g.DrawLine(cable, x2 - 1.5f, sol, x2 - 1.5f, yTop);
            var pas = Math.Max(7f, q.rang * 2f);
            for (var yJour = sol - pas; yJour >= yTop - 0.5f; yJour -= pas)
            {
                g.DrawLine(fleche, x + 0.5f, yJour, x2 - 0.5f, yJour);
            }
        }

        //-------------------------------- Toiture --------------------------------
        if (progression >= 0.82)
        {
            // Roof progress runs from 0 to 1 over 0.82 to 0.96; the frame takes the first 30 % and
            // the tiles the remaining 70 %; at 0.89 the frame is complete and the tiles are about
            // 29 % done.
            var avcToiture = finie ? 1d : (progression - 0.82) / 0.14;
            var charpente = (float)Math.Clamp(avcToiture / 0.3, 0d, 1d); // poteaux et arbalétiers
            var tuiles = (float)Math.Clamp((avcToiture - 0.3) / 0.7, 0d, 1d); // couverture posée rang après rang
            // The bare timber is drawn only until the tiles cover it completely.
            if (tuiles < 1f)
            {
                using var pen = new Pen(q.WithOpacity(BoisCharpente), 1.6f)
                { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
                g.DrawLine(pen, gauche, yFaite, droite, yFaite);
                // Three posts stand at the left, middle and right, each rising toward the roof
                // line in step with the frame progress; posts under 1 px are skipped.
                for (var f = 0; f <= 2; f++) // poteaux (3)
                {
                    var xP = gauche + (droite - gauche) * f / 2f;
                    var yP = baie.RoofHeightAt(xP);
                    if (yFaite - yP > 1f)
                    {
                        g.DrawLine(pen, xP, yFaite, xP, yFaite - (yFaite - yP) * charpente);
                    }
                }

                if (charpente >= 1f && pPignon.Count > 1) // arbalétiers une fois les poteaux montés
                {
                    g.DrawLines(pen, [.. pPignon]);
                }
            }

            var hautCharp = yFaite - pHaut.Y;
            if (tuiles * hautCharp >= 1.5f)
            {
                var gsTuile = g.Save();
                // Tiles go on from the eaves upward: the clip is a band above the wall top whose
                // height is the tile fraction of the roof height; for example, a 20 px roof at 0.5
                // shows 10 px of tiles.
                g.SetClip(new RectangleF(gauche - 1f, yFaite - hautCharp * tuiles, droite - gauche + 2f, hautCharp * tuiles + 1f), CombineMode.Intersect);
                // pans couverts de tuiles
                using (var tuile = new SolidBrush(q.WithOpacity(Tuiles)))
                {
                    g.FillPolygon(tuile, [.. contour]);
                }

                using (var pPignonTriangle = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    pPignonTriangle.AddPolygon([.. contour]);
                    // The second clip keeps the course lines inside the roof polygon; without it
                    // they would cross the whole band.
                    g.SetClip(pPignonTriangle, CombineMode.Intersect);
                }

                using (var joint = new Pen(q.WithOpacity(Color.FromArgb(130, 50, 36)), 1f))
                {
                    // Tile courses are spaced 3 px apart, from the wall top up to the peak.
                    for (var rangee = yFaite - 3f; rangee > pHaut.Y; rangee -= 3f)
                    {
                        g.DrawLine(joint, gauche, rangee, droite, rangee);
                    }
                }

                g.Restore(gsTuile);
                if (tuiles >= 1f && pPignon.Count > 1)
                {
                    using var arete = new Pen(q.WithOpacity(Color.FromArgb(120, 44, HautSobre)), 1.2f);
                    g.DrawLines(arete, [.. pPignon]);
                }
            }
        }

        //-------------------------------- Cheminée, fumée (après achèvement) --------------------------------
        if (finie)
        {
            var cx = baie.XCheminee;
            // The half-open test means a chimney x equal to x2 belongs to the span that starts
            // there.
            if (cx >= x && cx < x2)
            {
                var yTopMur = baie.RoofHeightAt(cx);
                // The stack is 7 px tall with its top 6 px above the roof line, so it overlaps the
                // roof by 1 px.
                var chem = new RectangleF(cx - 2.5f, yTopMur - 6f, 5f, 7f);
                using (var brique = new SolidBrush(q.WithOpacity(Color.FromArgb(150, 70, 56))))
                {
                    g.FillRectangle(brique, chem);
                }

                using (var caille = new SolidBrush(q.WithOpacity(Color.FromArgb(110, 52, 42))))
                {
                    g.FillRectangle(caille, chem.X - 0.8f, chem.Y - 1f, chem.Width + 1.6f, 1.6f);
                }

                if (q.opacite >= 1f)
                {
                    for (var p = 0; p < 4; p++)
                    {
                        // Each of the four puffs has a phase offset of a quarter, so they follow
                        // one another; as va grows, a puff rises 9 px, drifts 5 px right, grows
                        // from radius 1.3 to 3.5, and fades from alpha 110 to 0.
                        var va = (float)WrapValue(phase * 0.3 + p / 4d, 1d);
                        var rp = 1.3f + va * 2.2f;
                        using var puff = new SolidBrush(Color.FromArgb((int)(110f * (1f - va)), 200, 200, 208));
                        g.FillEllipse(puff, cx + va * 5f + (float)Math.Sin(phase + p) * 0.8f - rp, chem.Y - 2f - va * 9f - rp, rp * 2f, rp * 2f);
                    }
                }
            }

            // Drapeau planté sur le toit
            if (!avecGrue)
            {
                // On wide spans the flagpole stands at the peak, kept between x + 4 and x2 -
                // LBloc; narrow spans use the centre.
                var xOuvrier = larg >= 16f ? Math.Clamp(pHaut.X, x + 4f, x2 - LBloc) : xm;
                var pOuvrier = new PointF(xOuvrier, baie.RoofHeightAt(xOuvrier));
                // The pole height is kept between 5 and 9 px.
                var hOuvrier = Math.Min(9f, Math.Max(5f, pOuvrier.Y - baie.Faite + 5f));
                using (var pen = new Pen(q.WithOpacity(Texte), 1.1f))
                {
                    g.DrawLine(pen, pOuvrier.X, pOuvrier.Y, pOuvrier.X, pOuvrier.Y - hOuvrier);
                }

                // The flag's tip flutters with a sine of the phase, offset by bay number so
                // neighbouring flags do not move in step.
                float tete = (float)Math.Sin(phase * 4d + niveau);
                using var drapeau = new SolidBrush(q.WithOpacity(Palette2.Vert));
                g.FillPolygon(drapeau,
                [
                    new PointF(pOuvrier.X, pOuvrier.Y - hOuvrier),
                    new PointF(pOuvrier.X + 7f, pOuvrier.Y - hOuvrier + 2f + tete * 0.8f),
                    new PointF(pOuvrier.X, pOuvrier.Y - hOuvrier + 4f)
                ]);
            }
        }

        if (etat == BuildPhase.Echec)
        {
            // Rubble covers the wall from the top of the last laid block down to the ground, or
            // only 6 px if no block was laid.
            var yGravats = q.posees > 0 ? blocs[q.posees - 1].Y : q.bottom - 6f;
            using (var gravats = new SolidBrush(q.WithOpacity(Color.FromArgb(40, Palette2.Rouge))))
            {
                g.FillRectangle(gravats, x, yGravats, larg, q.bottom - yGravats);
            }

            using var fissure = new Pen(q.WithOpacity(Color.FromArgb(230, 40, LigneSobre, LigneSobre)), 1.6f);
            g.DrawLines(fissure, [new PointF(x + larg * 0.4f, yGravats), new PointF(x + larg * 0.55f, yGravats + (q.bottom - yGravats) * 0.3f),
                new PointF(x + larg * 0.45f, yGravats + (q.bottom - yGravats) * 0.6f), new PointF(x + larg * 0.6f, q.bottom - 2f)]);
        }

        if (avecOuvriers && etat == BuildPhase.Travaille && !finie)
        {
            // The worker's pose follows the stage: at the slab end, at the current wall row, or on
            // the roof.
            var visuel = ligne.HatFor(4);
            var couleurBleu = ligne.ColourFor(4);
            if (progression < 0.08) // fondations : ouvrier au sol, au bout de la dalle
            {
                // The x is kept within [x + 4, x2 - 4], with the left bound winning on spans
                // narrower than 8 px.
                DrawIconWithBrush(g, Math.Max(x + 4f, Math.Min(x2 - 4f, x + largV - 5f)), q.bottom, yBase, couleurBleu, phase * 9d,
                    PoseKind.Marteau, visuel, null, 1);
            }
            else if (progAssemblage < 1d) // montage des murs
            {
                DrawCharacter(g, x, larg, q.RowY(parEtage), phase, niveau, yBase, visuel, couleurBleu);
            }
            else // toiture : l'ouvrier sur le toit
            {
                var xSur = x + larg * 0.35f;
                DrawIconWithBrush(g, xSur, baie.RoofHeightAt(xSur) + 1f, yBase, couleurBleu, phase * 9d,
                    PoseKind.Marteau, visuel, null, 1);
            }
        }

        // While walls are being laid, the method returns the next block to lay, clamped to the
        // last block once all are counted.
        if (progAssemblage < 1d)
        {
            return blocs[Math.Min(q.posees, blocs.Count - 1)];
        }

        // Once the walls are done, the result is a 6 × 4 marker near the ground if the house is
        // finished, or 40 % of the way down from the roof line to the wall top otherwise.
        return finie
            ? new RectangleF(xm - 3f, q.bottom - 6f, 6f, 4f)
            : new RectangleF(xm - 3f, baie.RoofHeightAt(xm) + (yFaite - baie.RoofHeightAt(xm)) * 0.4f - 2f, 6f, 4f);
    }

    /// <summary>Mémorise, pour chaque membre, la dernière équipe dans laquelle il a été vu.</summary>
    private static void RememberTeams(IReadOnlyList<TaskState> equipe)
    {
        // The cache is emptied in one go past 300 entries, which keeps its size bounded at the
        // cost of forgetting every team.
        if (equipesVues.Count > 300)
        {
            equipesVues.Clear();
        }

        // One snapshot array is shared by all members of the team, so each member maps to the same
        // list, and a later team overwrites earlier entries for the same id.
        var lot = equipe.ToArray();
        foreach (var visuel in lot)
        {
            // Members with no id are not cached.
            if (visuel.Id is { } id)
            {
                equipesVues[id] = lot;
            }
        }
    }

    /// <summary>Retrouve l'équipe mémorisée d'un membre et son rang dans celle-ci (-1 pour un identifiant préfixé).</summary>
    private static (int index, TaskState[] equipe) LookupTeam(string id)
    {
        // An id with the prefix is looked up without it and always reports index -1.
        var reel = id.StartsWith(StringResources.Ij(), StringComparison.Ordinal);
        var sansPrefixe = reel ? id[StringResources.Ij().Length..] : id;
        if (!equipesVues.TryGetValue(sansPrefixe, out var equipe))
        {
            // For an unknown id the result is an empty team, with index -1 or 0 depending on the
            // prefix.
            return (reel ? -1 : 0, []);
        }

        // Math.Max turns a failed FindIndex (-1) into 0, so an unprefixed id never yields a
        // negative index.
        return (reel ? -1 : Math.Max(0, Array.FindIndex(equipe, v => v.Id == sansPrefixe)), equipe);
    }

    /// <summary>Accessoire tenu en main.</summary>
    private static void DrawIcon(Graphics g, int outil, PointF main, int blocsEnMain)
    {
        // The tool number selects the drawing: 1 for a carried block, 2 for a trough, 3 for a
        // mortar bucket, and any other value for bare hands.
        switch (outil)
        {
            case 1: // parpaing porté
                {
                    var pParpaing = new RectangleF(main.X - 5f, main.Y - 3f, LBloc, 6f);
                    // Up to three extra cards are stacked before the block is painted, so the
                    // block covers their lower parts.
                    for (var k = 0; k < Math.Min(3, blocsEnMain); k++) // blocs supplémentaires portés en pile
                    {
                        DrawTiltedCard(g, new PointF(main.X - 1f + k, main.Y - 3.5f - k * 0.8f), 0f, 0.5f, 1f);
                    }

                    using (var bloc = new SolidBrush(Color.FromArgb(186, 140, 88)))
                    {
                        g.FillRectangle(bloc, pParpaing);
                    }

                    using var contour = new Pen(Color.FromArgb(130, 94, 56), 1f);
                    g.DrawRectangle(contour, pParpaing.X, pParpaing.Y, pParpaing.Width, pParpaing.Height);
                    g.DrawLine(contour, pParpaing.X, pParpaing.Y, pParpaing.X - 2.5f, pParpaing.Y - 2f); // manche
                    g.DrawLine(contour, pParpaing.Right, pParpaing.Y, pParpaing.Right + 2.5f, pParpaing.Y - 2f);
                    break;
                }
            case 2: // auge
                {
                    for (var k = 0; k < Math.Min(3, blocsEnMain); k++)
                    {
                        // Each stacked card gets its own tilt, 0.2 × (k - 1), so the pile fans out
                        // around the middle one.
                        DrawTiltedCard(g, new PointF(main.X - 1.5f + k * 1.5f, main.Y - 3f - k * 0.6f), 0.2f * (k - 1), 0.5f, 1f);
                    }

                    var palette = new[] { new PointF(main.X - 5.5f, main.Y - 2.5f), new PointF(main.X + 5.5f, main.Y - 2.5f), new PointF(main.X + 4f, main.Y + 3f), new PointF(main.X - 4f, main.Y + 3f) };
                    using (var bois = new SolidBrush(Color.FromArgb(196, 160, 96)))
                    {
                        g.FillPolygon(bois, palette);
                    }

                    using var contour = new Pen(Color.FromArgb(140, 108, 60), 1f);
                    g.DrawPolygon(contour, palette);
                    g.DrawLine(contour, main.X - 4.8f, main.Y, main.X + 4.8f, main.Y);
                    g.DrawArc(contour, main.X - 4f, main.Y - 7f, 8f, 9f, 200f, 140f);
                    break;
                }
            case 3: // seau de mortier
                {
                    using (var mortier = new SolidBrush(Color.FromArgb(200, 196, 178)))
                    {
                        g.FillEllipse(mortier, main.X - 5f, main.Y - 3.5f, LBloc, 7f);
                    }

                    using var contour = new Pen(Color.FromArgb(130, 120, 100), 1f);
                    g.DrawEllipse(contour, main.X - 5f, main.Y - 3.5f, LBloc, 7f);
                    g.DrawLine(contour, main.X - 1.5f, main.Y - 3.5f, main.X - 2.5f, main.Y - 5.5f); // anse
                    g.DrawLine(contour, main.X + 1.5f, main.Y - 3.5f, main.X + 2.5f, main.Y - 5.5f);
                    if (blocsEnMain > 0)
                    {
                        DrawTiltedCard(g, new PointF(main.X, main.Y - 4f), 0.3f, 0.45f, 1f); // une brique de tête
                    }

                    break;
                }
            default: // mains nues
                // Bare hands draw only when something is being carried.
                if (blocsEnMain > 0)
                {
                    DrawFootprints(g, main, blocsEnMain);
                }

                break;
        }
    }

    /// <summary>
    /// The same tool number as DrawIcon picks which helper draws and returns the anchor point; 0
    /// and any unknown number fall to DrawWheel.
    /// </summary>
    private static PointF ComputeAnchor(Graphics g, int outil, float phase, float entrain, double balance)
    {
        return outil switch
        {
            1 => DrawHelmet(g, phase, entrain, balance),
            2 => DrawFlame(g, phase, entrain, balance),
            _ => DrawWheel(g, phase, entrain, balance)
        };
    }
}
