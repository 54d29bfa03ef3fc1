/*
 * Handles the mind-map view: mapping between screen and drawing coordinates, keeping the view
 * offset in bounds, drawing the projects into an off-screen bitmap, and zooming, scrolling and
 * hovering with the mouse. Two scales work together. `zoom` is the scale the bitmap is drawn at,
 * and `echelle` stretches that bitmap on screen, so the visible scale is `zoom * echelle`. A zoom
 * gesture first changes `echelle` and the offset, which only needs a repaint. The `fluide` timer
 * then runs `AnimateView`, which eases the offsets; once input pauses, it moves the remaining
 * scale into `zoom` and calls `Invalidate` to get a new drawing. `RebuildScene` refills `cibles`,
 * the hit-target list that hit testing, hover and re-centring all read.
 */
using System.Linq;

namespace App.Canvas
{
    internal sealed partial class MindMapView : System.Windows.Forms.Control, Animation.IPaintable
    {
        /// <summary>
        /// Used where only the offset, scale or a fade changed, such as drags, animation steps and
        /// hover in the card area, so the bitmap already drawn can be shown again.
        /// </summary>
        private void RepaintView()
        {
            vueSeule = true;
            Invalidate();
            vueSeule = false;
        }

        /// <summary>
        /// In free view, half the width change is added to `ViewX`. For example, going from 800 to
        /// 1000 pixels adds 100, so the content stays centred. The first resize is skipped while
        /// `largeurAvant` is still 0.
        /// </summary>
        protected override void OnResize(System.EventArgs e)
        {
            // En vue libre, le contenu reste centré quand la largeur change.
            if (Libre && largeurAvant > 0)
                ViewX += (base.Width - largeurAvant) / 2f;
            // `seule` is true only when the width actually changed, and it is handed to
            // `ScheduleRedraw`.
            var seule = largeurAvant != base.Width;
            largeurAvant = base.Width;
            // `redimension` stays true only while the base handler runs; the `finally` resets it
            // even if that handler throws.
            redimension = true;
            try { base.OnResize(e); }
            finally { redimension = false; }
            // Scheduling happens after the flag is cleared and `largeurAvant` is updated, so it
            // sees the new width.
            ScheduleRedraw(seule);
        }

        /// <summary>Position d'écran dans les coordonnées du dessin.</summary>
        private System.Drawing.Point ScreenToCanvas(System.Drawing.Point p) =>
            p.Y < Haut
                ? new System.Drawing.Point(-99999, -99999)
                : new System.Drawing.Point((int)((p.X - ViewX) / echelle), (int)((p.Y - Haut - ViewY) / echelle));

        /// <summary>
        /// Bornes du décalage de la vue. Hors vue libre, seul le défilement vertical
        /// compte, et une fiche ouverte sous le dessin en rallonge la course. En vue
        /// libre, une marge reste visible de chaque côté du dessin.
        /// </summary>
        private (float gauche, float droite, float haut, float bas) GetViewBounds()
        {
            // This is the height available below the header band `Haut`; every vertical bound is
            // measured against it.
            int visible = base.Height - Haut;
            // Height of the drawing as it appears on screen, at the current display scale.
            float heightonds = hauteurRendu * echelle;
            if (Libre)
            {
                // `contenu` is 0 when there is no bitmap, because `GetRenderedWidth` returns 0 for
                // a null `rendu`.
                float contenu = GetRenderedWidth();
                // `stack` is the margin of drawing that must stay visible at each edge in free
                // view.
                int stack = global::Domain.ZoomState.ScaleValue(80);
                // Each lower bound is the min of something and a middle value, and each upper
                // bound is the max of something and the same value, so lower never exceeds upper,
                // which `Math.Clamp` requires. For example, with width 1000, content 600 and
                // margin 80, X ranges from -520 to 920.
                return (
                    System.Math.Min(stack - contenu, (base.Width - contenu) / 2f),
                    System.Math.Max(base.Width - stack, (base.Width - contenu) / 2f),
                    System.Math.Min(stack - heightonds, 0f),
                    System.Math.Max((float)visible - stack, 0));
            }
            // The top bound is never positive, and the view can scroll up until the bottom of the
            // drawing meets the bottom of the window. For example, with 600 visible and a drawing
            // height of 1000, the limit is -400. A selected idea whose card sits below rather than
            // beside the drawing lengthens that travel by the card height plus a scaled 12.
            float haut = System.Math.Min(0f, visible - heightonds - (choisie != null && !FicheACote
                ? hauteurFiche + global::Domain.ZoomState.ScaleValue(12) : 0));
            // Outside free view, X is pinned to 0 and Y can only go from the top bound to 0.
            return (0, 0, haut, 0);
        }

        /// <summary>Ramène un décalage de vue dans ses bornes.</summary>
        private System.Drawing.PointF ClampToBounds(System.Drawing.PointF p)
        {
            // Bounds are recomputed on each call, so they follow the current `echelle`, the
            // current size and the card state.
            var (gauche, droite, haut, bas) = GetViewBounds();
            return new System.Drawing.PointF(
                System.Math.Clamp(p.X, gauche, droite),
                System.Math.Clamp(p.Y, haut, bas));
        }

        /// <summary>Remet la vue, sa cible et sa visée dans leurs bornes, au zoom courant.</summary>
        private void ClampViewport()
        {
            // Without a bitmap, there is no size to bound against, so nothing is changed.
            if (rendu == null)
                return;
            var cale = ClampToBounds(new System.Drawing.PointF(ViewX, ViewY));
            ViewX = cale.X;
            ViewY = cale.Y;
            // Only the Y of the vertical target matters outside free view; the X passed in is a
            // placeholder that is discarded.
            if (!Libre)
                vueYCible = ClampToBounds(new System.Drawing.PointF(0, vueYCible)).Y;
            // The glide target is clamped too, so an animation never heads for an offset that the
            // next clamp would undo.
            if (vueVisee is { } visee)
                vueVisee = ClampToBounds(visee);
        }

        /// <summary>Largeur du contenu, à l'échelle d'affichage.</summary>
        private float GetRenderedWidth() => ((System.Drawing.Image)rendu)?.Width * echelle ?? 0f;

        /// <summary>
        /// Order matters here. Consolidation and branch marking come before drawing, drawing
        /// refills `cibles`, and re-centring and framing read `cibles` afterwards.
        /// </summary>
        private void RebuildScene()
        {
            LoadView();
            perime = false;
            // `projets` may return null, and that is treated as no projects.
            var projetsAffiches = projets() ?? System.Array.Empty<Domain.Project>();
            // `nettoyes.Add` is true only the first time a project is seen, so each project is
            // consolidated at most once over the life of this set.
            var aRecalculer = false;
            foreach (var projet in projetsAffiches)
                if (nettoyes.Add(projet) && global::Animation.IdeaTreeBuilder.ConsolidateTree(projet))
                    aRecalculer = true;
            // Chaque projet n'est consolidé qu'une fois ; s'il a changé, on le signale
            // depuis le thread d'interface.
            if (aRecalculer && base.IsHandleCreated)
                base.BeginInvoke(new System.Action(RaiseModified));
            // `cadrer` asks for a refit. For example, a width of 1000 with a scaled 700 gives
            // 960/700 = 1.37, which is clamped to 1.1, while a width of 700 gives 0.96.
            if (cadrer && Libre && base.Width > 0)
            {
                // Libre, la carte se loge dans la largeur de la fenêtre au plus juste,
                // sans s'agrandir indéfiniment pour remplir un écran très large.
                zoom = System.Math.Clamp(base.Width * 0.96f / global::Domain.ZoomState.ScaleValue(700), 0.85f, 1.1f);
                // The refit zoom is drawn at display scale 1, so no stretch is left over from an
                // earlier gesture.
                echelle = echelleCible = 1f;
            }
            // The detail level and `totalRendu` record the scale of this drawing; `AnimateView`
            // compares against them to decide whether a redraw is needed.
            niveau = DetailForZoom(zoom * echelle);
            totalRendu = zoom * echelle;
            actuelles.Clear();
            // This dictionary only lives while the drawing runs; it is set to null again once the
            // passes end.
            index = new System.Collections.Generic.Dictionary<Domain.Project, System.Collections.Generic.Dictionary<string, Domain.Config2>>();
            // `enRendu` is true only during the passes below.
            enRendu = true;
            renduLe = System.DateTime.Now;
            foreach (var projet in projetsAffiches)
                MarkActiveBranches(projet);
            int marge = global::Domain.ZoomState.ScaleValue(12);
            // In free view, the bitmap takes the map width; otherwise it takes the control width
            // minus the card area, with a scaled 120 as the minimum.
            var largeur = System.Math.Max(global::Domain.ZoomState.ScaleValue(120), Libre ? LargeurCarte : base.Width - PlaceFiche);
            // The starting height uses the previous drawing height plus a scaled 240, with the
            // control height and 200 as minimums, so that one pass is usually enough.
            int haut = System.Math.Max(System.Math.Max(base.Height, 200), hauteurRendu + global::Domain.ZoomState.ScaleValue(240));
            // At most two passes. If the first drawing comes out taller than the bitmap, a second
            // pass runs with the height enlarged.
            for (int tour = 0; tour < 2; tour++)
            {
                // An existing bitmap of exactly the same size is reused instead of allocating a
                // new one.
                var image = rendu is { } precedente && precedente.Width == largeur && precedente.Height == haut
                    ? precedente
                    : new System.Drawing.Bitmap(largeur, haut, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                int y;
                // Drawing goes into a buffer made from a screen device context, and is then
                // rendered into the bitmap in one step.
                using (var ecran = System.Drawing.Graphics.FromHwnd(System.IntPtr.Zero))
                using (var contexte = new System.Drawing.BufferedGraphicsContext())
                {
                    contexte.MaximumBuffer = new System.Drawing.Size(largeur + 1, haut + 1);
                    using var tampon = contexte.Allocate(ecran, new System.Drawing.Rectangle(0, 0, largeur, haut));
                    var g = tampon.Graphics;
                    g.Clear(BackColor);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // Targets, halos, hints and the unfolded set are cleared on every pass,
                    // because `DrawTreeNode` adds to them again.
                    cibles.Clear();
                    halos.Clear();
                    indices.Clear();
                    depliees.Clear();
                    // `y` is the running bottom edge. Each project is drawn under the last one,
                    // with a scaled 14 of extra space between projects when `foret` is set.
                    y = global::Domain.ZoomState.ScaleValue(4);
                    foreach (var projet in projetsAffiches)
                        y = DrawTreeNode(g, projet, marge, y, largeur - 2 * marge) + (foret ? ScaleValue(14f) : 0);
                    using (var sortie = System.Drawing.Graphics.FromImage(image))
                    {
                        tampon.Render(sortie);
                    }
                }
                // The old bitmap is disposed only when a new one replaced it, never when it was
                // reused.
                if (!ReferenceEquals(image, rendu))
                    ((System.Drawing.Image)rendu)?.Dispose();
                rendu = image;
                int avant = hauteurRendu;
                // The recorded height is the bottom edge plus a scaled 24 margin. The total adds
                // the header band.
                hauteurRendu = y + global::Domain.ZoomState.ScaleValue(24);
                hauteurTotale = hauteurRendu + Haut;
                // Listeners hear about a height change only when it differs and a window handle
                // exists, and they are called asynchronously through `BeginInvoke`.
                if (avant != hauteurRendu && HauteurChangee is { } prenante && base.IsHandleCreated)
                    base.BeginInvoke(prenante);
                // A drawing that fits in the bitmap ends the loop after the first pass.
                if (hauteurRendu <= haut)
                    break;
                // The next pass uses the measured height plus the same scaled 240 margin.
                haut = hauteurRendu + global::Domain.ZoomState.ScaleValue(240);
            }
            // `enRendu` and `index` are reset once both passes are over.
            enRendu = false;
            index = null;
            signatureVivante = JoinProjectNames();
            ApplyPendingGoTo();
            RecenterOnAnchor();
            // Framing runs after re-centring, so a refit overrides any anchor placement. It
            // centres the content horizontally in free view and goes back to the top.
            if (cadrer)
            {
                cadrer = false;
                ViewX = Libre ? (base.Width - GetRenderedWidth()) / 2f : 0;
                ViewY = vueYCible = 0;
            }
            // Every path through the rebuild ends with the offset back inside the new bounds.
            ClampViewport();
        }

        /// <summary>Centre à l'écran de la cible d'une idée, si elle est dessinée.</summary>
        private System.Drawing.PointF? GetIdeaCenter(Animation.TaskNode idee)
        {
            // Only idea targets are used, meaning those with no fourth item. A missing idea yields
            // a default tuple whose empty rectangle makes the method return null.
            var cible = cibles.FirstOrDefault(y => y.Item4 == null && y.Item3 == idee).Item1;
            // The result is in view coordinates below the header, with no `Haut` added, matching
            // what `FindIdeaAt` and the zoom anchor use.
            if (!cible.IsEmpty)
                return new System.Drawing.PointF(ViewX + (cible.X + cible.Width / 2f) * echelle,
                    ViewY + (cible.Y + cible.Height / 2f) * echelle);
            return null;
        }

        /// <summary>Idée visée par un point : la plus petite cible d'idée, puis la plus
        /// proche de son centre.</summary>
        private Animation.TaskNode FindIdeaAt(System.Drawing.PointF p)
        {
            // Expects a point already relative to the area below the header; `OnMouseWheel` and
            // `ZoomBy` subtract `Haut` or use view-relative points before calling.
            var dans = new System.Drawing.PointF((p.X - ViewX) / echelle, (p.Y - ViewY) / echelle);
            // The smallest containing target wins, which picks the innermost of nested targets.
            // Area is computed as a long so the product cannot overflow an int. Equal areas fall
            // back to the squared distance from the target centre.
            return cibles.Where(y => y.Item4 == null && ((System.Drawing.RectangleF)y.Item1).Contains(dans))
                         .OrderBy(y => (long)y.Item1.Width * y.Item1.Height)
                         .ThenBy(y => (dans.X - (y.Item1.X + y.Item1.Width / 2f)) * (dans.X - (y.Item1.X + y.Item1.Width / 2f))
                             + (dans.Y - (y.Item1.Y + y.Item1.Height / 2f)) * (dans.Y - (y.Item1.Y + y.Item1.Height / 2f)))
                         .Select(y => y.Item3)
                         .FirstOrDefault();
        }

        /// <summary>
        /// The last clicked idea counts only for 3 minutes after the click and only while it still
        /// has a drawn target; otherwise the result is null.
        /// </summary>
        private Animation.TaskNode IdeeRegardee => cliquee is { } clique && (System.DateTime.Now - clique.Item2).TotalMinutes < 3
            && cibles.Any(y => y.Item3 == clique.Item1) ? clique.Item1 : null;

        /// <summary>
        /// Runs after each rebuild and from `AnimateView`. It puts the anchor idea back under the
        /// chosen screen position after the scale changed.
        /// </summary>
        private void RecenterOnAnchor()
        {
            // `recentrer` is consumed here, so each request re-centres at most once.
            if (!recentrer || ideeAncre is not { } idee)
                return;
            recentrer = false;
            // Any target of the idea is accepted here, not only idea targets.
            var cible = cibles.FirstOrDefault(y => y.Item3 == idee).Item1;
            if (cible.IsEmpty)
                return;
            var centre = new System.Drawing.PointF(cible.X + cible.Width / 2f, cible.Y + cible.Height / 2f);
            // The idea goes to the view centre, or else to where it was on screen before the zoom
            // (`placeAncre`), or else to the pointer `ancre`.
            var ou = ancreAuMilieu ? new System.Drawing.PointF(base.Width / 2f, (base.Height - Haut) / 2f)
                : placeAncre ?? ancre;
            // `placeAncre` is used once and then cleared.
            placeAncre = null;
            // The offset makes the centre land on `ou`. For example, with `ou.Y` 300, a centre Y
            // of 500 and a scale of 1, `y` is -200. X stays 0 outside free view.
            var x = Libre ? ou.X - centre.X * echelle : 0f;
            var y = ou.Y - centre.Y * echelle;
            // A centred anchor glides there through `vueVisee` when smooth animation is allowed;
            // every other case jumps directly.
            if (ancreAuMilieu && global::ClaudeRunner.EffectCatalog.IsAnimationAllowed(global::Resources.StringResources.SmoothAnimationKey()))
            {
                vueVisee = new System.Drawing.PointF(x, y);
                vueYCible = y;
                fluide.Start();
            }
            else
            {
                ViewX = x;
                ViewY = vueYCible = y;
            }
            ClampViewport();
        }


        /// <summary>
        /// Zoom autour d'un point, borné entre 0,3 et 2. Le dessin n'est refait qu'entre
        /// 0,6 et 2 ; au-delà, seule l'échelle d'affichage change.
        /// </summary>
        private void ZoomAround(float facteur, System.Drawing.PointF point, bool milieu = false)
        {
            // L'idée visée n'est choisie qu'au début d'une série de crans : les suivants
            // gardent le même repère.
            if ((System.DateTime.Now - dernierZoom).TotalMilliseconds > 400)
            {
                // These settings are taken only for the first notch of a series, meaning more than
                // 400 ms after the previous zoom.
                ancreAuMilieu = milieu;
                // Au centre, le repère est l'idée cliquée récemment, sinon celle sous le point.
                ideeAncre = milieu ? IdeeRegardee ?? FindIdeaAt(point) : FindIdeaAt(point);
                // For a centred zoom on a known idea, the pivot moves to that idea's on-screen
                // centre, so the idea stays put while the scale changes.
                if (milieu && ideeAncre is { } regardee)
                {
                    var cible = cibles.FirstOrDefault(y => y.Item3 == regardee).Item1;
                    if (!cible.IsEmpty)
                        point = new System.Drawing.PointF(ViewX + (cible.X + cible.Width / 2f) * echelle,
                            ViewY + (cible.Y + cible.Height / 2f) * echelle);
                }
            }
            // `avant` is the scale currently on screen, and the pivot formulas below divide by it.
            float avant = zoom * echelle;
            // The raw target is built from `echelleCible` rather than `echelle`, so quick notches
            // compound on the scale already asked for.
            float viseeBrute = zoom * echelleCible * facteur;
            // `cran` is the total visible scale, kept between 0.3 and 2.
            float cran = System.Math.Clamp(viseeBrute, 0.3f, 2);
            // The drawing scale stays between 0.6 and 2. Below 0.6, the bitmap drawn at 0.6 is
            // shrunk on screen. For example, `zoom` 0.6 times 1/1.1 gives `cran` 0.545, `apres`
            // 0.6 and `echelle` 0.909.
            float apres = System.Math.Clamp(cran, 0.6f, 2);
            ancre = point;
            dernierZoom = System.DateTime.Now;
            // For a pointer anchor, the screen position of the idea is kept before the change, so
            // the rebuild can put the idea back exactly there.
            if (ideeAncre is { } verrou && !ancreAuMilieu)
                placeAncre = GetIdeaCenter(verrou) ?? point;
            // L'appui reste sur le point visé : le zoom s'y resserre en continu.
            ViewX = ancre.X - (ancre.X - ViewX) * cran / avant;
            // The offset scales about the pivot. For example, with a pivot X of 400, `ViewX` 100
            // and scale 1 to 1.1, the new X is 400 - 300 × 1.1 = 70.
            ViewY = ancre.Y - (ancre.Y - ViewY) * cran / avant;
            // `zoom` takes the clamped drawing scale, and `Invalidate` below asks for a new
            // drawing at it.
            zoom = apres;
            // Inside the drawing range, this ratio is 1. Outside it, the ratio holds the rest of
            // the scale as a stretch of the bitmap.
            echelle = echelleCible = cran / apres;
            // Re-centring is requested only when an anchor idea was found.
            recentrer = ideeAncre != null;
            Invalidate();
            fluide.Start();
        }

        /// <summary>
        /// Prend tranquillement le zoom qui reste et replace sur l'idée visée.
        /// Appelé par le minuteur, qui s'arrête dès qu'il a fini.
        /// </summary>
        private void AnimateView()
        {
            // `bouge` records whether any offset or scale moved on this tick.
            bool bouge = false;
            // A fade is disposed once it has run longer than `DureeFondu`. The view is repainted
            // on each tick until then, including the last one.
            if (fondu is not null)
            {
                var apres = System.DateTime.Now - fonduLe;
                // Elapsed time since the fade started is compared with its duration.
                if (apres.TotalMilliseconds > DureeFondu)
                {
                    fondu.Dispose();
                    fondu = null;
                }
                RepaintView();
            }
            // Hors vue libre, la vue glisse vers sa cible verticale.
            if (!Libre && System.Math.Abs(vueYCible - ViewY) > 0.4f)
            {
                // Each tick covers 40% of the remaining gap. For example, a gap of 100 becomes 60
                // and then 36.
                ViewY += (vueYCible - ViewY) * 0.4f;
                bouge = true;
            }
            else if (!Libre && ViewY != vueYCible)
            {
                // Once the gap is within 0.4, the view snaps to the target so the easing ends.
                ViewY = vueYCible;
                bouge = true;
            }
            if (vueVisee is { } visee)
            {
                // The glide snaps and ends when the summed X and Y distance drops below 0.8;
                // otherwise it covers 22% per tick.
                if (System.Math.Abs(visee.X - ViewX) + System.Math.Abs(visee.Y - ViewY) < 0.8f)
                {
                    ViewX = visee.X;
                    ViewY = vueYCible = visee.Y;
                    vueVisee = null;
                }
                else
                {
                    // `vueYCible` follows the glide, so the vertical easing above does not pull
                    // against it.
                    ViewX += (visee.X - ViewX) * 0.22f;
                    ViewY += (visee.Y - ViewY) * 0.22f;
                    vueYCible = ViewY;
                }
                bouge = true;
            }
            // Display scale eases by 38% per tick toward its target and snaps within 0.002. The
            // offset is rescaled about `ancre` each time, so the pivot stays fixed.
            if (echelle != echelleCible)
            {
                float avant = echelle;
                echelle = System.Math.Abs(echelleCible - echelle) < 0.002f ? echelleCible : echelle + (echelleCible - echelle) * 0.38f;
                // The offset is rescaled with the same pivot formula as in `ZoomAround`, using
                // this tick's scale change.
                ViewX = ancre.X - (ancre.X - ViewX) * echelle / avant;
                ViewY = ancre.Y - (ancre.Y - ViewY) * echelle / avant;
                if (!Libre)
                    vueYCible = ViewY;
                bouge = true;
            }
            // Clamping runs on every tick, because bounds depend on the current `echelle`.
            ClampViewport();
            // Tant que la vue bouge, on ne fait que réafficher l'image déjà dessinée.
            if (bouge)
            {
                RepaintView();
                return;
            }

            // Après une pause, le dessin est refait au nouveau niveau de zoom.
            float facteur = System.Math.Clamp(zoom * echelle, 0.6f, 2);
            // A redraw is needed when the visible scale differs from the drawn one and either a
            // stretch remains that the drawing range could take in, or the detail level would
            // change.
            bool mutation = System.Math.Abs(zoom * echelle - totalRendu) > 0.001f
                && ((System.Math.Abs(echelle - 1) > 0.001f && System.Math.Abs(facteur - zoom) > 0.001f) || DetailForZoom(zoom * echelle) != niveau);
            if (mutation)
            {
                // Drawing waits until 200 ms after the last zoom notch, so a fast series of
                // notches does not redraw for each notch.
                var pause = System.DateTime.Now - dernierZoom;
                const int mutationIdleDelay = 200;
                if (pause.TotalMilliseconds > mutationIdleDelay)
                {
                    float apres = zoom * echelle;
                    float niveau = System.Math.Clamp(apres, 0.6f, 2);
                    if (System.Math.Abs(niveau - zoom) > 0.001f || DetailForZoom(apres) != this.niveau)
                    {
                        // For a pointer anchor, the idea's current screen centre is kept before
                        // the redraw.
                        if (!ancreAuMilieu && ideeAncre is { } gardee)
                            placeAncre = GetIdeaCenter(gardee);
                        // The stretch is moved into the drawing scale. For example, a visible
                        // scale of 0.5 gives `zoom` 0.6 and `echelle` 0.833.
                        zoom = niveau;
                        echelle = echelleCible = apres / niveau;
                        // After this `Invalidate`, the rebuild re-centres on the anchor, and the
                        // method returns without stopping the timer.
                        recentrer = true;
                        // Au centre, le repère est toujours le milieu de la vue.
                        if (ancreAuMilieu)
                            ancre = new System.Drawing.PointF(base.Width / 2f, (base.Height - Haut) / 2f);
                        // `Invalidate` asks for the new drawing at the updated `zoom`.
                        Invalidate();
                        return;
                    }
                }
            }
            // Une fois le zoom posé, l'idée visée au centre est recentrée une dernière fois.
            if (ancreAuMilieu && ideeAncre is not null)
            {
                // Time since the last zoom notch, used for the final re-centring below.
                var pausé = System.DateTime.Now - dernierZoom;
                const int idleDelay = 260;
                // The final re-centring waits 260 ms, and only runs with no re-centring pending,
                // no glide, and a display scale of 1.
                if (pausé.TotalMilliseconds > idleDelay && !recentrer && vueVisee == null
                    && System.Math.Abs(echelle - 1f) <= 0.001f)
                {
                    // The flag is set again so `RecenterOnAnchor` runs, and `ideeAncre` is then
                    // cleared so this happens once.
                    recentrer = true;
                    RecenterOnAnchor();
                    ideeAncre = null;
                    return;
                }
            }
            // Time since the last zoom notch, used to decide when the timer can stop.
            var au = System.DateTime.Now - dernierZoom;
            const int settleDelay = 280;
            // The timer stops only after 280 ms without zoom and with no glide, pending redraw or
            // fade left.
            if (au.TotalMilliseconds > settleDelay
                && vueVisee == null
                && !mutation
                && fondu is null)
            {
                // `fluide` is stopped here, and the guard timer is restarted.
                fluide.Stop();
                RestartGuardTimer();
            }
        }

        /// <summary>Zoom des boutons, centré sur le milieu de la vue.</summary>
        public void ZoomBy(float facteur)
        {
            // Free view uses the same display-scale path as the wheel, pivoting on the view
            // centre.
            if (Libre)
            {
                ZoomAround(facteur, new System.Drawing.PointF(base.Width / 2f, (base.Height - Haut) / 2f), true);
                return;
            }
            // Outside free view, the anchor is the recently clicked idea, or else the idea at the
            // view centre.
            ideeAncre = IdeeRegardee ?? FindIdeaAt(new System.Drawing.PointF(base.Width / 2f, (base.Height - Haut) / 2f));
            ancreAuMilieu = true;
            recentrer = true;
            // Outside free view, `zoom` changes directly within 0.6 to 2 with no stretch stage.
            // The redraw then re-centres the anchor in the middle of the view.
            zoom = System.Math.Clamp(zoom * facteur, 0.6f, 2f);
            Invalidate();
            RestartGuardTimer();
        }

        /// <summary>
        /// The wheel either scrolls, zooms, or is passed on through `ForwardWheel`.
        /// </summary>
        protected override void OnMouseWheel(System.Windows.Forms.MouseEventArgs e)
        {
            // A forwarded wheel event is marked handled and never reaches the base handler.
            if (ForwardWheel(e))
            {
                if (e is System.Windows.Forms.HandledMouseEventArgs traite)
                    traite.Handled = true;
                return;
            }
            // The point is made relative to the area below the header, as `FindIdeaAt` and the
            // zoom pivot expect.
            var point = new System.Drawing.PointF(e.X, e.Y - Haut);
            // Wheel gestures are tracked for zooming only (free view, or Control held), with the
            // direction of each notch.
            if (Libre || ModifierKeys.HasFlag(System.Windows.Forms.Keys.Control))
                TrackWheelGesture(e.Delta < 0);
            if (Libre)
            {
                // Each event is one 1.1 step, whatever the size of the delta.
                ZoomAround(e.Delta > 0 ? 1.1f : 1 / 1.1f, point, false);
            }
            else if (ModifierKeys.HasFlag(System.Windows.Forms.Keys.Control))
            {
                // With Control held outside free view, the idea under the pointer and its current
                // screen centre are kept, so the redraw can put it back there.
                ideeAncre = FindIdeaAt(point);
                placeAncre = ideeAncre == null ? null : GetIdeaCenter(ideeAncre);
                ancre = point;
                ancreAuMilieu = false;
                recentrer = true;
                // Each step is 1.15, and the drawing is redone at the new zoom.
                zoom = System.Math.Clamp(zoom * (e.Delta > 0 ? 1.15f : 1 / 1.15f), 0.6f, 2f);
                Invalidate();
                RestartGuardTimer();
            }
            else
            {
                // A plain wheel scrolls the vertical target. For example, a delta of 120 moves it
                // by 108.
                vueYCible += e.Delta * 0.9f;
                ClampViewport();
                // Without smooth animation, the view jumps to the target; otherwise the timer
                // eases it there.
                if (!global::ClaudeRunner.EffectCatalog.IsAnimationAllowed(global::Resources.StringResources.SmoothAnimationKey()))
                {
                    ViewY = vueYCible;
                    RepaintView();
                }
                else
                {
                    fluide.Start();
                }
            }
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// Records where a press started, which a later move may turn into a drag.
        /// </summary>
        protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // An open list is closed by a press outside it, before any drag handling.
            CloseListOutside(e.Location);
            if (CanFocus && !Focused)
                Focus();
            // The middle button can start a drag anywhere. The left button can only start one
            // below the header and outside the card and field zones.
            if (e.Button == System.Windows.Forms.MouseButtons.Middle
                || e.Button == System.Windows.Forms.MouseButtons.Left && e.Y >= Haut && !zoneFiche.Contains(e.Location) && !zoneChamp.Contains(e.Location))
            {
                appui = e.Location;
                vueAppui = new System.Drawing.PointF(ViewX, ViewY);
                // The middle button drags at once; the left button only drags after moving past
                // the threshold in `OnMouseMove`.
                glisse = e.Button == System.Windows.Forms.MouseButtons.Middle;
                glisseFini = false;
                if (glisse)
                    Cursor = System.Windows.Forms.Cursors.SizeAll;
            }
        }

        /// <summary>
        /// Ends any drag and clears the press point.
        /// </summary>
        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // `glisseFini` keeps, until the next press, whether the released press was a drag.
            glisseFini = glisse;
            if (glisse)
                RestartGuardTimer();
            glisse = false;
            appui = null;
        }

        /// <summary>
        /// Double-clicks are ignored during a drag and over the card or field zones.
        /// </summary>
        protected override void OnMouseDoubleClick(System.Windows.Forms.MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button != System.Windows.Forms.MouseButtons.Left || zoneFiche.Contains(e.Location) || zoneChamp.Contains(e.Location) || glisse)
                return;
            // `LastOrDefault` picks the target drawn last, the one on top, at the drawing point
            // under the cursor.
            var touchee = cibles.LastOrDefault(y => y.Item1.Contains(ScreenToCanvas(e.Location)));
            var idee = touchee.Item3;
            // A double-click on an idea target toggles only ideas with children, passing whether
            // the idea is currently listed as unfolded.
            if (idee != null && touchee.Item4 == null)
            {
                // `SetIdeaOpen` receives the idea and whether it is in `depliees`.
                if (idee.Enfants.Count > 0)
                    SetIdeaOpen(idee, depliees.Contains(idee));
                return;
            }
            // En vue libre, un double-clic dans le vide recadre le dessin.
            if (!Libre || cibles.Any(y => y.Item1.Contains(ScreenToCanvas(e.Location))))
                return;
            // A double-click on empty space in free view sets `cadrer`, and the next rebuild
            // refits the zoom and centres the drawing.
            cadrer = true;
            Invalidate();
        }

        /// <summary>
        /// While a press is held, this drags the view; otherwise it updates the hover.
        /// </summary>
        protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
        {
            souris = e.Location;
            if (appui is { } depart
                && (System.Windows.Forms.Control.MouseButtons & (System.Windows.Forms.MouseButtons.Left | System.Windows.Forms.MouseButtons.Middle)) != 0)
            {
                int dx = e.X - depart.X;
                int dy = e.Y - depart.Y;
                // A left press becomes a drag once it moves past a scaled 6 pixels. For example, a
                // move of (4, 5) gives 41, more than 36. The tooltip is cleared at that point.
                if (!glisse && dx * dx + dy * dy > global::Domain.ZoomState.ScaleValue(6) * global::Domain.ZoomState.ScaleValue(6))
                {
                    glisse = true;
                    bulleDe = null;
                    UpdateTooltip(null);
                }
                if (glisse)
                {
                    Cursor = System.Windows.Forms.Cursors.SizeAll;
                    // Only free view moves sideways; otherwise the drag scrolls vertically alone.
                    if (Libre)
                        ViewX = vueAppui.X + dx;
                    ViewY = vueAppui.Y + dy;
                    // The target follows the drag, so vertical easing does not pull the view back.
                    vueYCible = ViewY;
                    ClampViewport();
                    RepaintView();
                    return;
                }
            }
            UpdateHover(e.Location);
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Clears the hover state and tooltip when the pointer leaves.
        /// </summary>
        protected override void OnMouseLeave(System.EventArgs e)
        {
            souris = null;
            survolee = bulleDe = null;
            UpdateTooltip(null);
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// Calls `SetToolTip` only when the text really changes.
        /// </summary>
        private void UpdateTooltip(string texte)
        {
            // Identical text returns early without touching the tooltip.
            if (texte == texteBulle)
                return;
            texteBulle = texte;
            bulle.SetToolTip(this, texte);
        }

        /// <summary>Ce que survole un point d'écran : bouton, zone de fiche, ou cible du dessin.</summary>
        private (object cible, Animation.TaskNode idee, Domain.Project projet, string aide) GetHoverTarget(System.Drawing.Point p)
        {
            // Checked in order: toolbar buttons, then the card zone, then the zoom and layout
            // commands, then the drawing targets.
            string bouton = TooltipAt(p);
            if (bouton != null)
                return (bouton, null, null, aides.GetValueOrDefault(bouton));
            // Inside the card, the key is a resource prefix plus the index of the last sub-zone
            // hit, or null when no sub-zone contains the point.
            if (zoneFiche.Contains(p))
            {
                // `FindLastIndex` returns -1 when no sub-zone contains the point.
                int rang = zonesFiche.FindLastIndex(z => z.Item1.Contains(p));
                return (rang < 0 ? null : global::Resources.StringResources.GetString277() + rang.ToString(), null, null, null);
            }
            string commande = zonePlus.Contains(p) ? global::Resources.StringResources.ZoomInKey()
                : zoneMoins.Contains(p) ? global::Resources.StringResources.ZoomOutKey()
                : zoneListe.Contains(p) ? global::Resources.StringResources.ListKey()
                : zoneCarte.Contains(p) ? global::Resources.StringResources.MapKey()
                : zoneAgrandir.Contains(p) ? global::Resources.StringResources.ExpandKey()
                : zoneRanger.Contains(p) ? global::Resources.StringResources.ArrangeKey()
                : null;
            if (commande != null)
                return (commande, null, null, aides.GetValueOrDefault(commande));
            // When nothing is hit, the default tuple leaves every item null, so the result is
            // null.
            var touchee = cibles.LastOrDefault(y => y.Item1.Contains(ScreenToCanvas(p)));
            // For idea or project targets (no fourth item), the key is the idea, or the project
            // when there is no idea. For other targets, the key is the rectangle itself.
            object cible = touchee.Item4 == null
                ? (touchee.Item3 == null ? touchee.Item2 : touchee.Item3)
                : touchee.Item1;
            return (cible, touchee.Item3, touchee.Item2, null);
        }

        /// <summary>
        /// Updates the cursor, hover state and tooltip for a screen point.
        /// </summary>
        private void UpdateHover(System.Drawing.Point p)
        {
            var (cible, idee, projet, aide) = GetHoverTarget(p);
            bool dansFiche = zoneFiche.Contains(p);
            // The cursor is a hand over anything with a target, a move cursor over empty drawing
            // in free view, and the default elsewhere.
            Cursor = cible != null ? System.Windows.Forms.Cursors.Hand
                : !dansFiche && Libre && p.Y >= Haut ? System.Windows.Forms.Cursors.SizeAll
                : System.Windows.Forms.Cursors.Default;
            if (!object.Equals(cible, survolee))
            {
                survolee = cible;
                // `TryAdd` starts a highlight value of 0 only for a target not already tracked.
                if (cible != null)
                    eclats.TryAdd(cible, 0f);
                // Hover changes inside the card repaint the view.
                if (dansFiche)
                    RepaintView();
            }
            bulleDe = idee;
            if (idee != null && projet != null)
            {
                // At most five task titles are listed. `OfType` drops ids that `FindTaskById` does
                // not resolve.
                var titres = idee.Taches
                    .Select(id => FindTaskById(projet, id))
                    .OfType<Domain.Config2>()
                    .Select(t => t.Titre)
                    .Take(5)
                    .ToList();
                // The summary is left out when it equals one resource string. Task titles follow
                // only when at least one was found.
                UpdateTooltip(idee.Titre
                    + (idee.Resume == global::Resources.StringResources.GetString138()
                        ? global::Resources.StringResources.GetString138()
                        : global::Resources.StringResources.GetString242() + idee.Resume)
                    + (titres.Count == 0
                        ? global::Resources.StringResources.GetString138()
                        : global::Resources.StringResources.GetString274() + string.Join(global::Resources.StringResources.GetString242(), titres)));
                return;
            }
            UpdateTooltip(aide);
        }

        /// <summary>Relance le survol sous la souris si ce qui s'y trouve a changé.</summary>
        private void RefreshTooltipAt()
        {
            // Nothing happens without a known pointer, during a drag, or before a window handle
            // exists.
            if (souris is not { } p || glisse || !base.IsHandleCreated)
                return;
            var (cible, idee, _, aide) = GetHoverTarget(p);
            // Refreshing is skipped when the hovered key, the idea and the help text are
            // unchanged.
            if (object.Equals(cible, survolee) && object.Equals(idee, bulleDe) && (idee != null || aide == texteBulle))
                return;
            // The refresh is queued through `BeginInvoke` instead of run now.
            base.BeginInvoke(new System.Action(RefreshHover));
        }
    }
}
