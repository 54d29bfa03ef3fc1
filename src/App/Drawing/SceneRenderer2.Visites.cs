/*
 * Draws the animated visit layer of a scene: messengers walking in, cards flying to screens,
 * highlight frames, sparkles, a screen switching off, and item layouts that shift while items
 * progress. Every animation compares the shared Horloge clock with a visit's Debut and splits the
 * elapsed seconds into fixed phases. The bubble label is shared state: DrawVisitorAction and
 * ShowVisitBubble store it in bulleVisite during a frame, and DrawVisitBubble draws it and then
 * clears it, so it has to be stored again on every frame to stay visible. Zoom start times live in
 * zooms, and zoomsJoues remembers which keys were already started. DrawScene keeps a cached bitmap
 * for its final cross-fade.
 */
using System.Collections.Generic;
using System.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace App.Drawing
{
    internal static partial class SceneRenderer2
    {
        /// <summary>Une fiche vole jusqu'au poussoir, puis un cadre orange pointillé monte avec une croix et des étincelles avant de s'estomper.</summary>
        private static void DrawQueueBar(Graphics aj, Rectangle ak, float al, float am, float an, double ao, PointF ap)
        {
            // The card's target is the horizontal centre of the bar, 6 px above its bottom edge.
            // During the first 0.8 s the card flies there from the start point, rising up to 26 px
            // in an arc. Its tilt shrinks to zero as the flight ends.
            PointF aq = new(al + am / 2f, an - 6f); if (ao < 0.8d)
            {
                double av = ao / 0.8d; float aw = (float)Ease(av); DrawTiltedCard(aj, new PointF(ap.X + ((aq.X - ap.X) * aw), ap.Y + ((aq.Y - ap.Y) * aw) - ((float)System.Math.Sin(av * System.Math.PI) * 26f)), (float)(System.Math.Sin(av * 9d) * AlCourse * (1d - av)), 1f, 1f); return;
            }
            // Frame height is the space above the bar minus 8, clamped to 6..14 px. For example, a
            // 30 px gap gives 22, which is clamped to 14. The frame grows over the 0.45 s after
            // the flight ends.
            float ar = System.Math.Max(6f, System.Math.Min(14f, an - ak.Y - 8f)); float @as = (float)Ease(System.Math.Clamp((ao - 0.8d) / 0.45d, 0d, 1d));
            // Opacity stays full until 2.9 s and then falls linearly to zero at 3.6 s. The visible
            // height is the full height scaled by the growth factor.
            double at = 1d - System.Math.Clamp((ao - 2.9d) / 0.70d, 0d, 1d); var au = ar * @as;
            // Drawing is skipped while the frame is under 1.5 px tall or almost fully transparent.
            if (au >= 1.5f && at > 0.02d)
            {
                using (var ax = new SolidBrush(System.Drawing.Color.FromArgb((int)(50d * at), Palette2.Orange))) { aj.FillRectangle(ax, al, an - au, am, au); }
                using var ay = new Pen(System.Drawing.Color.FromArgb((int)(235d * at), Palette2.Orange), 1.4f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash }; aj.DrawRectangle(ay, al, an - au, am, au);
                // The cross appears only after growth passes AlCourse. Its arm length is 32% of
                // the current height, capped at 4.5 px.
                if (@as > AlCourse) { float az = al + (am / 2f), ba = an - (au / 2f), bb = System.Math.Min(4.5f, au * 0.32f); using var bc = new Pen(System.Drawing.Color.FromArgb((int)(255d * at), Palette2.Orange), 2f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round }; aj.DrawLine(bc, az - bb, ba, az + bb, ba); aj.DrawLine(bc, az, ba - bb, az, ba + bb); }
            }
            if (ao >= BaLecture && ao < 1.75d) DrawSparkle(aj, new PointF(al + (am / 2f), an - (ar / 2f)), (ao - BaLecture) / AlCourse, Palette2.Orange);
        }
        /// <summary>Place de chaque poste : un poste terminé glisse vers la disposition resserrée au rythme moyen des autres, un poste en cours est décalé selon son avancement.</summary>
        private static Layout[] ComputeLayouts(Rectangle aj, IReadOnlyList<TaskState> ak)
        {
            // am holds the seats for all items. These are the positions returned when no item has
            // a weight below 1.
            int al = ak.Count; var am = LayoutSeats(aj, al);
            // This loop counts the items whose weight is below 1 and sums their weights, so that
            // their mean can drive the slide of the other items.
            double[] an = new double[al]; int ao = 0; double ap = 0d; for (int aq = 0; aq < al; aq++)
            {
                an[aq] = GetWeight(ak[aq]);
                if (an[aq] >= 1d) continue;
                ao++;
                ap += an[aq];
            }
            if (ao == 0) return am;
            // ar holds the tighter arrangement, with seats only for the items whose weight is at
            // least 1.
            var ar = LayoutSeats(aj, al - ao);
            float @as = (float)(ap / ao);
            var at = new Layout[al];
            int au = 0, av = 0;
            for (; au < al; au++)
            {
                // Example: three items weighted 1, 0.5 and 0.5 give a mean of 0.5. The first item
                // sits halfway between its single compact seat and its full seat. The other two
                // items shift by 36 × 0.5 = 18 px. If LayoutSeats returns fewer compact seats than
                // needed, the item keeps its full seat.
                if (an[au] >= 1d) { at[au] = av < ar.Length ? LerpLayout(ar[av++], am[au], @as) : am[au]; continue; }
                at[au] = OffsetLayout(am[au], 36f * (1f - (float)an[au]));
            }
            return at;
        }
        private static float Lerp(float aj, float ak, float al) => aj + ((ak - aj) * al);
        private static RectangleF LerpRectangle(RectangleF aj, RectangleF ak, float al) => new RectangleF(Lerp(aj.X, ak.X, al), Lerp(aj.Y, ak.Y, al), Lerp(aj.Width, ak.Width, al), Lerp(aj.Height, ak.Height, al));
        private static Layout LerpLayout(Layout aj, Layout ak, float al) => new Layout(Lerp(aj.Siege, ak.Siege, al), Lerp(aj.Top, ak.Top, al), LerpRectangle(aj.Plateau, ak.Plateau, al), LerpRectangle(aj.Ecran, ak.Ecran, al), LerpRectangle(aj.Zone, ak.Zone, al));
        private static Layout OffsetLayout(Layout aj, float ak) => new Layout(aj.Siege + ak, aj.Top, ShiftRect(aj.Plateau, ak), ShiftRect(aj.Ecran, ak), ShiftRect(aj.Zone, ak));

        /// <summary>
        /// Returns false when no wait time is available.
        /// </summary>
        private static bool IsDone2(TaskState aj) { double? ak = GetWaitTime(aj); return ak.HasValue && ak <= 0d; }
        private static void DrawFadingItem(Graphics aj, RectangleF ak, TaskState al)
        {
            // Nothing is drawn when there is no wait time, once it reaches 1.3, or when the screen
            // inset by 3 px on each side is too small to draw into.
            if (GetWaitTime(al) is not double am || am >= 1.3d) return; var an = RectangleF.Inflate(ak, -3f, -3f); if (an.Width < 3f || an.Height < 3f) return;
            // L'écran s'éteint : fond noir qui s'estompe en scintillant, puis trait horizontal qui s'ouvre au centre.
            double ao = am < AlCourse ? 1d : (1d - ((am - AlCourse) / 0.7d)) * (0.55d + (0.45d * System.Math.Abs(System.Math.Sin(am * 38d))));
            using (var aq = new SolidBrush(System.Drawing.Color.FromArgb((int)(255d * System.Math.Clamp(ao, 0d, 1d)), 18, 18, 22))) aj.FillRectangle(aq, an); if (am >= AlCourse && am < 0.9d)
            {
                // The line widens from the centre as the progress fraction grows. Its thickness
                // grows with the square of that fraction and never drops below 1.5 px.
                float ar = (float)((am - AlCourse) / 0.3d); float @as = an.Y + (an.Height / 2f), at = (an.Width / 2f) * ar; using var au = new Pen(System.Drawing.Color.FromArgb((int)(230d * (1d - (ar * 0.5d))), 200, 225, 255), System.Math.Max(1.5f, an.Height * 0.5f * ar * ar)); aj.DrawLine(au, an.X + (an.Width / 2f) - at, @as, an.X + (an.Width / 2f) + at, @as);
            }
        }
        private static void DrawVisitEffects(Graphics aj, IReadOnlyList<TaskState> ak, Layout[] al, PointF am)
        {
            // When there is no tracker or animations are off, the visit effects are skipped. The
            // bubble call still runs so that any stored bubble is drawn and cleared.
            var an = suiviScene; if (an is null || !Animations) { DrawVisitBubble(aj); return; } double ao = Horloge;
            // Chaque visite fait réagir l'écran des postes qu'elle vise, un poste après l'autre.
            foreach (Session2 aq in an.Visites)
            {
                for (int ar = 0; ar < aq.Ids.Count; ar++)
                {
                    // Ids that are not found, or whose index falls outside the layout array, are
                    // skipped.
                    int @as = IndexOfItem(ak, aq.Ids[ar]);
                    if (@as < 0 || @as >= al.Length) continue;
                    // Each later target starts 0.4 s after the one before it, counted from the end
                    // of the Lecture phase. For example, the third id begins 0.8 s later.
                    double at = ao - aq.Debut - Lecture - (ar * 0.4d);
                    if (at < 0d || at > DureeEffet) continue;
                    RectangleF au = al[@as].Ecran; PointF av = new PointF(au.X + (au.Width / 2f), au.Y - 2f);
                    switch (aq.Genre)
                    {
                        case MessageKind.Requete:
                            if (at >= AbymeSortie && at < 1.8d) DrawSparkle(aj, av, (at - AbymeSortie) / AlCourse, Palette2.Vert);
                            break;
                        case MessageKind.Demande:
                            // La fiche vole d'abord jusqu'à l'écran, puis l'écran s'entoure d'orange
                            // et une pastille marquée d'une croix apparaît en haut à droite.
                            if (at < 1d) { float bc = (float)Ease(at); DrawTiltedCard(aj, new PointF(am.X + ((av.X - am.X) * bc), am.Y + ((av.Y - am.Y) * bc) - ((float)System.Math.Sin(at * System.Math.PI) * 24f)), (float)(System.Math.Sin(at * 10d) * 0.7 * (1d - at)), 1f, 1f); }
                            else
                            {
                                // Once the card arrives, a sparkle plays until 1.6 s and the frame
                                // fades out between 2.9 and 3.6 s. The badge scale runs at 1.25
                                // times its ramp while the ramp lasts, so it reaches 1.25 just
                                // before the ramp ends. After that it settles at 1 with a damped
                                // wobble of up to 8%.
                                if (at < 1.6d) DrawSparkle(aj, av, (at - 1d) / AlCourse, Palette2.Orange); double aw = 1d - System.Math.Clamp((at - 2.9d) / 0.7d, 0d, 1d); float ax = (float)System.Math.Min(1d, (at - 1d) / Pressee), ay = ax < 1f ? ax * 1.25f : 1f + (0.08f * (float)System.Math.Max(0d, System.Math.Sin((at - 1.25d) * 9d) * System.Math.Exp(-((at - 1.25d) * 4d))));
                                using (var bd = CreateRoundedPath(RectangleF.Inflate(au, 1f, 1f), 4f)) using (var be = new Pen(System.Drawing.Color.FromArgb((int)(170d * aw), Palette2.Orange), 1.5f)) aj.DrawPath(be, bd);
                                // break leaves the switch, so the orange frame is still drawn even
                                // when the badge is too small or has faded out.
                                float az = 5.5f * ay; if (az < 1.5f || aw <= 0.02d) break;
                                var ba = new PointF(au.Right - 1f, au.Y + 1f);
                                using (var bf = new SolidBrush(System.Drawing.Color.FromArgb((int)(255d * aw), Palette2.Orange))) aj.FillEllipse(bf, ba.X - az, ba.Y - az, az * 2f, az * 2f);
                                {
                                    using var bb = new Pen(System.Drawing.Color.FromArgb((int)(255d * aw), 255, 255, 255), 1.6f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round }; aj.DrawLine(bb, ba.X - (az * 0.5f), ba.Y, ba.X + (az * 0.5f), ba.Y); aj.DrawLine(bb, ba.X, ba.Y - (az * 0.5f), ba.X, ba.Y + (az * 0.5f));
                                }
                            }
                            break;
                    }
                }
            }
            // La bulle préparée pendant l'image est dessinée en dernier, par-dessus le reste.
            DrawVisitBubble(aj);
        }
        // Chaque visite accompagnée d'un messager le fait venir jusqu'au poste.
        private static void DrawVisitors(Graphics aj, Rectangle ak, float al, float am, float an, PointF ao, double ap)
        {
            // Nothing is drawn when the size argument is 0. The messenger stands 0.72 of the
            // figure size to the left of the given x.
            if (ap == 0d) return;
            var aq = suiviScene;
            if (aq is null || !Animations) return; double ar = Horloge;
            foreach (Session2 at in aq.Visites)
                if (!at.SansMessager) DrawVisitorAction(aj, ak, at, ar - at.Debut, al - (an * 0.72f), am, an, ao, ap);
        }
        private static bool DrawVisitStep(Graphics aj, Rectangle ak, VisitTracker al, IReadOnlyList<TaskState> am, System.Func<int, float> an, float ao, float ap, double aq, Emblem ar, float @as)
        {
            double at = Horloge;
            Session2? au = null; // La visite en cours la plus récente l'emporte.
            // A visit without a messenger becomes active 1.8 s after its start. A visit stays
            // active until FinRetour. Because the comparison uses >=, a later visit in the list
            // wins when two start at the same time.
            foreach (Session2 az in al.Visites) if (at >= az.Debut + (az.SansMessager ? 1.8d : 0d) && at < az.Debut + FinRetour && (au is null || az.Debut >= au.Debut)) au = az;
            if (au is null)
            {
                // With no active visit, the figure holds a sheet while sorting is on. During the
                // AlCourse seconds after sorting ends, it walks back to its looping spot. It
                // returns false when it drew nothing.
                if (al.Tri) { DrawMessenger(aj, ao, ap, 38f, aq, ar, 1); ShowVisitBubble(ak, ao, ap); return true; }
                if (at - al.TriFiniLe < AlCourse) { DrawSpeechLine(aj, ao, SmoothLoop(ao, aq, @as), (at - al.TriFiniLe) / AlCourse, ap, aq, ar); return true; }
                return false;
            }
            // ax is the figure's looping position at the moment the visit became active, and it is
            // the starting point for the walk over to the post.
            double av = at - au.Debut, aw = au.SansMessager ? 1.8d : 0d; float ax = SmoothLoop(ao, au.Debut + aw, @as);
            // The walk lasts 0.4 s, and only happens when the two positions are more than 1.5 px
            // apart.
            if (av < aw + 0.4d && System.Math.Abs(ax - ao) > 1.5f) { DrawSpeechLine(aj, ax, ao, (av - aw) / 0.4d, ap, aq, ar); return true; }
            // Up to 1 s the figure stands in the default pose. From 1 s to 1.8 s it looks toward a
            // point 20 px to its left.
            if (av < 1.8d) { DrawIconWithBrush(aj, ao, ap, 38f, Texte, aq, av >= 1d ? PoseKind.Yeux : default, ar, av >= 1d ? ao - 20f : null, -1); return true; }
            if (av < Lecture) { DrawMessenger(aj, ao, ap, 38f, aq, ar, 1); return true; }
            if (au.Genre is MessageKind.Message) // Message spontané : le personnage reste jusqu'à la fin du tri.
            {
                if (al.Tri) { DrawMessenger(aj, ao, ap, 38f, aq, ar, 1); ShowVisitBubble(ak, ao, ap); return true; } if (av < FinPointe) { DrawIconWithBrush(aj, ao, ap, 38f, Texte, aq, PoseKind.Chef, ar, null, 1); return true; } DrawSpeechLine(aj, ao, SmoothLoop(ao, aq, @as), (av - FinPointe) / (FinRetour - FinPointe), ap, aq, ar); return true;
            }
            if (av < FinPointe)
            {
                // When the first id is not found, bc is null. The comparison bc < ao is then
                // false, so the figure faces right.
                int bb = IndexOfItem(am, au.Ids[0]); float? bc = bb < 0 ? null : an(bb);
                DrawIconWithBrush(aj, ao, ap, 38f, Texte, aq, PoseKind.Yeux, ar, bc, bc < ao ? -1 : 1);
                return true;
            }
            DrawSpeechLine(aj, ao, SmoothLoop(ao, aq, @as), (av - FinPointe) / (FinRetour - FinPointe), ap, aq, ar); return true;
        }
        /// <summary>
        /// This only stores the bubble, clamped 4 px inside the left edge and placed 62 px above
        /// the figure. DrawVisitBubble draws it later.
        /// </summary>
        private static void ShowVisitBubble(Rectangle aj, float ak, float al) => bulleVisite = (System.Math.Max(aj.X + 4, ak - LargeurDossierProjet), al - 62f, Translator.Translate(StringResources.GetString968()), Palette2.Bleu);
        private static void DrawVisitBubble(Graphics aj) { if (bulleVisite is { } bulle) DrawLabel(aj, bulle.Item1, bulle.Item2, bulle.Item3, bulle.Item4); bulleVisite = null; }
        /// <summary>
        /// Time is split into 7 s cells. During the first 1.4 s of a cell, the offset eases from
        /// the previous cell's pendulum offset to the current one, and then it holds. For example,
        /// ak = 14.7 gives cell 2 at Ease(0.5). A step of zero or less leaves the position
        /// unchanged.
        /// </summary>
        private static float SmoothLoop(float aj, double ak, float al) { Pace pas; pas.Step = al; if (pas.Step <= 0f) return aj; long cases = (long)System.Math.Floor(ak / 7d); double enCase = ak - (cases * 7d); double marche = enCase < 1.4d ? Ease(enCase / 1.4d) : 1d; return aj + PendulumOffset(cases - 1, ref pas) + ((PendulumOffset(cases, ref pas) - PendulumOffset(cases - 1, ref pas)) * (float)marche); }
        /// <summary>Le personnage marche de sa position de départ vers sa place, puis s'y tient au repos.</summary>
        private static void DrawSpeechLine(Graphics aj, float ak, float al, double am, float an, double ao, Emblem ap)
        {
            // Once the figure is within 1.5 px of the target, or the progress reaches 1, it stands
            // at the target. Otherwise it moves along an eased path, its animation phase runs 14
            // times faster, and it faces the way it is walking.
            if (System.Math.Abs(al - ak) < 1.5f || am >= 1d) { DrawIconWithBrush(aj, al, an, 38f, Texte, ao, PoseKind.Chef, ap, null, 1); return; } float aq = ak + ((al - ak) * (float)Ease(System.Math.Clamp(am, 0d, 1d)));
            DrawIconWithBrush(aj, aq, an, 38f, Texte, ao * 14d, PoseKind.Annonce, ap, null, al > ak ? 1 : -1);
        }
        /// <summary>Personnage debout qui tient une feuille à bout de bras, légèrement balancée.</summary>
        private static void DrawMessenger(Graphics aj, float ak, float al, float am, double an, Emblem ao, int ap)
        {
            // The figure is drawn for a reference height of 26, so a height of 38 gives a scale of
            // about 1.46.
            float ar = am / 26f;
            var (au, av) = DrawWorkerFigure(aj, ak, al, ar, Texte, ap, an, PoseKind2.Debout, ao, am);
            using var @as = CreatePen(Texte, ar); PointF at = au;
            // The sheet sways up and down by at most 0.4 scaled units.
            float al2 = (float)System.Math.Sin(an * 2.2) * 0.4f * ar;
            // The sheet is 6 × 7 units and sits in front of the hand on the side the figure faces.
            var bd = new RectangleF(ap > 0 ? at.X + (2.5f * ar) : at.X - (8.5f * ar), at.Y - (3f * ar) + al2, 6f * ar, 7f * ar);
            using (var asd = new SolidBrush(System.Drawing.Color.FromArgb(244, 244, 248))) aj.FillRectangle(asd, bd);
            using (var afg = new Pen(System.Drawing.Color.FromArgb(150, 150, 160), 1f)) aj.DrawRectangle(afg, bd.X, bd.Y, bd.Width, bd.Height);
            // Three text lines are drawn 1.4 units apart, and the last one is shorter.
            using (var ave = new Pen(System.Drawing.Color.FromArgb(150, 110, 116, 130), 1f)) for (int vx = 0; vx < 3; vx++) aj.DrawLine(ave, bd.X + (1.2f * ar), bd.Y + ((2.6f + (vx * 1.4f)) * ar), bd.Right - ((vx == 2 ? 2.4f : 1.2f) * ar), bd.Y + ((2.6f + (vx * 1.4f)) * ar));
            using (var jk = new SolidBrush(Palette2.Orange)) aj.FillRectangle(jk, ap > 0 ? bd.Right - (2.2f * ar) : bd.X + (0.6f * ar), bd.Y + (0.6f * ar), 1.6f * ar, 1.4f * ar);
            aj.DrawLine(@as, at, new PointF(ap > 0 ? bd.X + (0.4f * ar) : bd.Right - (0.4f * ar), bd.Bottom - (1.6f * ar)));
            aj.DrawLine(@as, at, new PointF(ap > 0 ? bd.Right - (0.4f * ar) : bd.X + (0.4f * ar), bd.Bottom - (2.6f * ar)));
        }
        /// <summary>Messager : arrive par la gauche, tend une enveloppe vers l'écran, attend, puis repart en saluant ; sa bulle s'affiche pendant la visite.</summary>
        private static void DrawVisitorAction(Graphics aj, Rectangle ak, Session2 al, double am, float an, float ao, float ap, PointF aq, double ar)
        {
            // Timeline: the messenger runs in from 14 px left of the area for 1 s, decelerating as
            // 1−(1−t)². It then holds out its arm until 1.8 s, waits until Lecture, and finally
            // leaves to the left, speeding up quadratically.
            if (am < 0d || am > DureeEffet) return; float @as = ak.X - 14f;
            // The card stays in the hand until 1.45 s. It then flies to the given point in 0.3 s
            // along an arc up to 4 px high.
            if (am < 1d) { double at = am / 1d; DrawGesture(aj, @as + ((an - @as) * (float)(1d - ((1d - at) * (1d - at)))), ao, ap, ar * 14d, Gesture.Court, 1, true); }
            else if (am < 1.8d) { bool au = am >= 1.45d; DrawGesture(aj, an, ao, ap, ar, Gesture.Tend, 1, !au); if (au && am < 1.75d) { float av = (float)Ease((am - 1.45d) / 0.3d), aw = ap / 26f; PointF ax = new PointF(an + (11.2f * aw), ao - (15.5f * aw)); DrawNoteCard(aj, new PointF(ax.X + ((aq.X - ax.X) * av), ax.Y + ((aq.Y - ax.Y) * av) - (float)System.Math.Sin(av * System.Math.PI) * 4f), aw, 1f); } } // L'enveloppe quitte la main et vole jusqu'à l'écran.
            else if (am < Lecture) { DrawGesture(aj, an, ao, ap, ar, Gesture.Attend, 1, false); }
            else { double ay = (am - Lecture) / 1d; DrawGesture(aj, an + ((@as - 6f - an) * (float)(ay * ay)), ao, ap, ar * 14d, Gesture.Salue, -1, false); }
            // The bubble text depends on the message kind. Tache uses a second string when the
            // visit has several ids. The bubble sits at whichever is higher: 1.75 figure sizes
            // above the messenger, or 36 px above the target point.
            if (am >= 0.55d && am < 2.45d) // Bulle du messager
            {
                string az, ba; switch (al.Genre) { case MessageKind.Tache: ba = Translator.Translate(al.Ids.Count > 1 ? StringResources.GetString970() : StringResources.GetString969()); break; case MessageKind.Demande: ba = Translator.Translate(StringResources.GetString971()); break; default: ba = Translator.Translate(StringResources.GetString972()); break; }
                az = ba; bulleVisite = (System.Math.Max(ak.X + 4, an - 14f), System.Math.Min(ao - (ap * 1.75f), aq.Y - 36f), az, Palette2.Orange);
            }
        }
        private static void DrawGesture(Graphics aj, float ak, float al, float am, double an, Gesture ao, int ap, bool aq)
        {
            // Only the standing and waving gestures bob, lifting the figure by up to 1.6 units
            // following |sin|. All other gestures use the walking pose.
            float ar = am / 26f; bool @as = ao is Gesture.Debout or Gesture.Salue; float at = (float)System.Math.Sin(an), au = @as ? System.Math.Abs(at) * 1.6f * ar : 0f;
            var (av, aw) = DrawWorkerFigure(aj, ak, al - au, ar, CouleurMessager, ap, an, @as ? PoseKind2.Debout : PoseKind2.Marche, CasquetteMessager, am);
            using var ax = CreatePen(CouleurMessager, ar); PointF ay = av;
            switch (ao)
            {
                // In Court, the back arm swings while the front arm is held forward. The card is
                // drawn in the front hand when the flag is set.
                case Gesture.Court: aj.DrawLine(ax, ay, new PointF(ay.X - ap * (float)System.Math.Sin(at * 0.65f) * 6f * ar - ap * 1.5f * ar, ay.Y + 5.5f * ar)); var az = new PointF(ay.X + (ap * 5.5f * ar), ay.Y + 2.5f * ar); aj.DrawLine(ax, ay, az); if (aq) DrawNoteCard(aj, new PointF(az.X + (ap * 2 * ar), az.Y - 1f * ar), ar, 1f); break;
                case Gesture.Tend: var ba = new PointF(ay.X + (ap * 8 * ar), ay.Y + 0.5f * ar); aj.DrawLine(ax, ay, ba); aj.DrawLine(ax, ay, new PointF(ay.X - (ap * 2 * ar), ay.Y + 6f * ar)); if (aq) DrawNoteCard(aj, new PointF(ba.X + (ap * 2 * ar), ba.Y - 0.5f * ar), ar, 1f); break;
                case Gesture.Salue: aj.DrawLine(ax, ay, new PointF(ay.X - (ap * 3.5f * ar) + ((float)System.Math.Sin(an * 0.8d) * 1.2f * ar), ay.Y - 6f * ar)); aj.DrawLine(ax, ay, new PointF(ay.X + (ap * (float)System.Math.Sin(at * 0.65f) * 5f * ar), ay.Y + 5.5f * ar)); break;
                default: aj.DrawLine(ax, ay, new PointF(ay.X - 2.5f * ar, ay.Y + 6f * ar)); aj.DrawLine(ax, ay, new PointF(ay.X + 2.5f * ar, ay.Y + 6f * ar)); break; // Bras pendants.
            }
        }
        // Enveloppe : rabat en V et cachet orange, opacité selon am.
        private static void DrawNoteCard(Graphics aj, PointF ak, float al, float am)
        {
            // The envelope is 6.5 × 4.5 units and centred on the given point. The V flap reaches
            // 55% of its height, and the seal sits at the tip of the flap.
            float an = 6.5f * al, ao = 4.5f * al;
            var ap = new RectangleF(ak.X - (an / 2f), ak.Y - (ao / 2f), an, ao);
            float aq = System.Math.Clamp(am, 0f, 1f);
            using (var ar = new SolidBrush(System.Drawing.Color.FromArgb((int)(245f * aq), 244, 244, 248))) aj.FillRectangle(ar, ap);
            using (var @as = new Pen(System.Drawing.Color.FromArgb((int)(200f * aq), 140, 140, 152), 1f))
            {
                aj.DrawRectangle(@as, ap.X, ap.Y, ap.Width, ap.Height);
                aj.DrawLines(@as, [new PointF(ap.X, ap.Y), new PointF(ap.X + an / 2f, ap.Y + ao * 0.55f), new PointF(ap.Right, ap.Y)]);
            }
            using var at = new SolidBrush(System.Drawing.Color.FromArgb((int)(255f * aq), Palette2.Orange)); aj.FillEllipse(at, ap.X + an / 2f - (1.1f * al), ap.Y + ao * 0.55f - (1.1f * al), 2.2f * al, 2.2f * al);
        }
        // Rayons colorés et étincelles autour d'un point, pour al allant de 0 à 1.
        private static void DrawSparkle(Graphics aj, PointF ak, double al, System.Drawing.Color am)
        {
            // Outside progress 0..1 nothing is drawn. The spread eases out as 1−(1−p)². The halo
            // is visible during the first 30% and fades over that time.
            if (al < 0d || al >= 1d) return; float an = (float)(1d - ((1d - al) * (1d - al)));
            if (al < 0.3d) using (var aq = new SolidBrush(System.Drawing.Color.FromArgb((int)(60d * (1d - (al / 0.3d))), am))) aj.FillEllipse(aq, ak.X - 5f - (an * 6f), ak.Y - 5f - (an * 6f), LBloc + (an * 12f), LBloc + (an * 12f));
            using var ao = new Pen(System.Drawing.Color.FromArgb((int)(245d * (1d - al)), am), 2f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round }; using var ap = new SolidBrush(System.Drawing.Color.FromArgb((int)(230d * (1d - al)), 255, 250, 225));
            // There are eight rays, 45° apart and turned by 0.2 rad. Even rays grow 13 px and odd
            // rays 8 px, and each odd ray has a dot 3 px past its end.
            for (int ar = 0; ar < 8; ar++) { double @as = ar * System.Math.PI / 4d + 0.2d; float at = 4f + (an * 6f), au = 8f + (an * (ar % 2 == 0 ? 13 : 8)); float av = (float)System.Math.Cos(@as), aw = (float)System.Math.Sin(@as); aj.DrawLine(ao, ak.X + (av * at), ak.Y + (aw * at), ak.X + (av * au), ak.Y + (aw * au)); if (ar % 2 == 1) aj.FillEllipse(ap, ak.X + (av * (au + 3f)) - 1f, ak.Y + (aw * (au + 3f)) - 1f, 2f, 2f); }
        }
        internal static double? TryStartZoom(string aj, double ak = 0d, bool al = true)
        {
            // A running zoom reports how many seconds have passed until ak + 2.7 s. The first call
            // after that removes it and returns null. With ak = 0, a zoom started at 10 s reports
            // values up to 12.7.
            if (!Animations) return null; double am = Horloge; if (zooms.TryGetValue(aj, out double an)) { if (am - an < ak + 2d + 1d - 0.3d) return am - an; zooms.Remove(aj); return null; }
            // The set of already-played keys is emptied once it holds more than 400 entries, so
            // old keys can play again.
            if (zoomsJoues.Count > 400) zoomsJoues.Clear();
            // The key is marked as played before the flag is checked. A call with the flag false
            // therefore stops the key from ever starting later.
            if (!zoomsJoues.Add(aj) || !al) return null; zooms[aj] = am; return 0d;
        }
        internal static double GetZoomRemaining(string aj, double ak = 0d)
        {
            // With no start time recorded this returns ak + 2. Otherwise it returns the elapsed
            // time, capped at ak + 2.7.
            if (!zooms.TryGetValue(aj, out double al)) return ak + 2d;
            return System.Math.Min(ak + 2d + 1d - 0.3d, Horloge - al);
        }
        internal static void DrawScene(Graphics aj, Rectangle ak, double al, double am, System.DateTimeOffset an, System.Action<Graphics, Rectangle>? interieur = null)
        {
            if (al < 1.7d) { DrawCard(aj, ak, al, am, an, interieur); return; }
            // Au-delà de 1.7 s, la scène figée à 2 s est rendue hors écran puis fondue pendant une seconde.
            double bc = System.Math.Clamp((al - 1.7d) / 1d, 0d, 1d);
            // The bitmap is rebuilt whenever the size changes, and the old one is disposed first.
            if (imageFin is null || imageFin.Size != ak.Size) { imageFin?.Dispose(); imageFin = new Bitmap(ak.Width, ak.Height); }
            // The translation moves the rectangle's corner to the bitmap's origin. The card is
            // rendered at no later than 2 s, so the faded image stays still. For example, at 2.2 s
            // the blend fraction is 0.5.
            using (var bd = Graphics.FromImage(imageFin)) { bd.TranslateTransform(-ak.X, -ak.Y); DrawCard(bd, ak, System.Math.Min(al, 2d), am, an, interieur); }
            DrawBlurredPanel(aj, ak, imageFin, bc);
        }
    }
}
