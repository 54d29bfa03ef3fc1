/*
 * Paints a shared decorative backdrop of soft colour spots and faint grid lines behind forms and
 * panels, rendered on the CPU into cached bitmaps. Decorate and AttachDecoration mark frames, hook
 * their Paint events and adopt Fond-coloured children. Each paint then calls DrawBackdrop, which
 * picks a variant from the seed found by FindSeed, gets a form-sized image from RenderImage, and
 * draws it offset by the control's position so neighbouring controls show one continuous picture.
 * A timer advances a shared time value that moves the spots, and RenderImage re-renders a cached
 * layer only when that time has changed. All state is static and keyed by control in weak tables.
 */
namespace ClaudeRunner
{
    using App.Planning;
    using IdeaBoard2;
    using Resources;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    /// <summary>
    /// Decor visuel generique du shell.
    /// Deux especes partagent le module : l'enveloppe d'un formulaire (aurores et grilles) et le decor d'un panneau, qui laisse voir cette enveloppe. L'un et l'autre derivent leur variante d'une graine posee sur l'arborescence.
    /// </summary>
    internal static class BackdropPainter
    {
        /// <summary>Couleurs des aurores.</summary>
        private static readonly Color Bleu = Color.FromArgb(66, 133, 244);
        private static readonly Color Vert = Color.FromArgb(63, 185, 80);
        private static readonly Color Sarcelle = Color.FromArgb(43, 181, 160);
        private static readonly Color Violet = Color.FromArgb(142, 78, 198);

        /// <summary>
        /// Variantes du motif : des aurores et deux grilles chacune.
        /// </summary>
        private static readonly Variante[] Variantes = new[]
        {
            new Variante([new Tache(0.07f, 0.08f, 0.36f, Bleu, 39), new Tache(0.99f, 0.62f, 0.36f, Vert, 31)],
                [new Grille(0.50f, 0.00f, 0.62f, 0.50f), new Grille(0.16f, 0.88f, 0.30f, 0.34f)]),
            new Variante([new Tache(0.92f, -0.06f, 0.36f, Vert, 31), new Tache(0.02f, 1.02f, 0.36f, Bleu, 39)],
                [new Grille(0.50f, 0.00f, 0.62f, 0.50f), new Grille(0.86f, 0.90f, 0.30f, 0.34f)]),
            new Variante([new Tache(0.50f, -0.18f, 0.34f, Bleu, 36), new Tache(-0.02f, 0.90f, 0.30f, Vert, 30), new Tache(1.02f, 0.85f, 0.26f, Sarcelle, 28)],
                [new Grille(0.14f, 0.18f, 0.30f, 0.36f), new Grille(0.84f, 0.50f, 0.28f, 0.40f)]),
            new Variante([new Tache(0.04f, 0.12f, 0.32f, Vert, 30), new Tache(0.98f, 0.30f, 0.30f, Sarcelle, 28), new Tache(0.6f, 1.12f, 0.34f, Bleu, 36)],
                [new Grille(0.55f, 0.00f, 0.60f, 0.45f), new Grille(0.10f, 0.92f, 0.30f, 0.32f)]),
            new Variante([new Tache(1.00f, 0.04f, 0.34f, Bleu, 38), new Tache(0.28f, 1.06f, 0.34f, Vert, 30), new Tache(-0.04f, 0.32f, 0.22f, Violet, 20)],
                [new Grille(0.30f, 0.00f, 0.50f, 0.45f), new Grille(0.90f, 0.86f, 0.30f, 0.34f)]),
            new Variante([new Tache(0.08f, 0.55f, 0.30f, Sarcelle, 28), new Tache(0.9f, -0.04f, 0.32f, Bleu, 36), new Tache(0.86f, 1.06f, 0.30f, Vert, 30)],
                [new Grille(0.62f, 0.04f, 0.50f, 0.42f), new Grille(0.06f, 0.96f, 0.28f, 0.30f)]),
        };

        /// <summary>
        /// Seed per control, set by SetSeed. ConditionalWeakTable keys are weak, so an entry goes
        /// away with its control and does not keep it alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, StrongBox<int>> graines = new();

        /// <summary>
        /// Controls marked as decorated frames by AttachDecoration or MarkDecorated. Only the
        /// presence of a key matters; the stored value is ignored.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, object> decores = new();

        /// <summary>Memo du repli : la premiere graine trouvee sous un cadre, ou 0 si aucune. Remis a zero a la pose d'une graine et quand la visibilite d'un porteur de graine change.</summary>
        private static ConditionalWeakTable<Control, StrongBox<int>> trouvees = new();

        /// <summary>
        /// Hooked to VisibleChanged of each seeded control. SearchSeedBelow skips invisible
        /// controls, so showing or hiding a seed holder can change its result, and the whole memo
        /// is replaced.
        /// </summary>
        private static void OnCacheCleared(object? sender, EventArgs e) { trouvees = new(); }

        /// <summary>
        /// Last effect-state string built by RefreshState. It is null until the first call, so that
        /// call always repaints.
        /// </summary>
        private static string? dernierEtat;

        /// <summary>
        /// Vrai quand le decor du shell n'est pas coupe par les reglages d'effets.
        /// </summary>
        public static bool Actif
        {
            // The effect key passed to EffectCatalog comes from StringResources.
            get { return !EffectCatalog.IsAnimationCut(StringResources.uz()); }
        }

        /// <summary>
        /// Signature d'une chaine, positive, pour en tirer une graine.
        /// </summary>
        public static int ComputeHash(string text)
        {
            // FNV-1a 32 bits, en comptage de caracteres.
            unchecked
            {
                var d = 0x811C9DC5u;
                foreach (var c in text) d = (d ^ c) * 0x01000193u;
                // Masking off the sign bit keeps the result nonnegative, so seed %
                // Variantes.Length in DrawBackdrop lands in 0..5.
                return (int)(d & 0x7FFFFFFF);
            }
        }

        /// <summary>
        /// Pose ou reimpose la graine d'une arborescence.
        /// </summary>
        public static void SetSeed(Control control, int seed)
        {
            // The VisibleChanged handler is attached only the first time a control gets a seed, so
            // reseeding does not stack handlers.
            if (!graines.TryGetValue(control, out _)) control.VisibleChanged += OnCacheCleared;
            // ConditionalWeakTable.Add throws on an existing key, hence the Remove first.
            graines.Remove(control); graines.Add(control, new StrongBox<int>(seed));
            // A new seed can change the fallback for any frame, so every memoised search is
            // dropped.
            trouvees = new();
        }

        /// <summary>
        /// Graine d'un panneau : la sienne ou celle d'un parent, a defaut la premiere graine trouvee sous le cadre decore le plus haut.
        /// </summary>
        private static int FindSeed(Control control)
        {
            var cadre = control;
            // Walking upward, the first seeded control wins. cadre keeps being overwritten by
            // decorated ancestors, so it ends at the topmost one, or at the control itself if none
            // is decorated.
            for (var c = control; c is not null; c = c.Parent)
            {
                if (graines.TryGetValue(c, out var enveloppe)) return enveloppe.Value;
                if (decores.TryGetValue(c, out _)) cadre = c;
            }
            // A memo hit counts even when it stores 0, so a search that found nothing is not
            // repeated until the memo is reset.
            if (trouvees.TryGetValue(cadre, out var connue)) return connue.Value;
            var retenue = SearchSeedBelow(cadre);
            trouvees.Remove(cadre); trouvees.Add(cadre, new StrongBox<int>(retenue));
            return retenue;
        }

        /// <summary>
        /// Breadth-first search for a seed among the visible descendants of root, nearest levels
        /// first. Root itself is not checked, because FindSeed already has.
        /// </summary>
        private static int SearchSeedBelow(Control root)
        {
            var file = new Queue<(Control racine, int profondeur)>();
            file.Enqueue((root, 0));
            while (file.Count > 0)
            {
                var item = file.Dequeue();
                var racine = item.racine;
                var profondeur = item.profondeur;
                foreach (Control c in racine.Controls)
                {
                    // An invisible control is skipped together with its whole subtree, since it is
                    // never enqueued.
                    if (!c.Visible) continue;
                    if (graines.TryGetValue(c, out var enveloppe)) return enveloppe.Value;
                    // Children of depth-5 nodes are still checked but not queued, so the search
                    // reaches six levels below root.
                    if (profondeur < 5) file.Enqueue((c, profondeur + 1));
                }
            }
            // When no seed is found, variant 0 is used.
            return 0;
        }

        /// <summary>
        /// Dessine l'enveloppe du formulaire sur la surface du controle, decalee de sa position dans le formulaire.
        /// </summary>
        public static bool DrawBackdrop(Graphics graphics, Control control)
        {
            // Returning false tells the caller nothing was drawn, so it can fall back to its own
            // background.
            if (!Actif) return false;
            var formulaire = control.FindForm();
            if (formulaire is null || formulaire.ClientSize.Width <= 0 || formulaire.ClientSize.Height <= 0) return false;
            // A negative seed from SetSeed gives a negative remainder here. RenderPixels and
            // BuildGridMask take its absolute value before indexing.
            var variante = FindSeed(control) % Variantes.Length;
            // While the form is being moved or resized, any cached layer that is large enough is
            // reused as is, so nothing is re-rendered at each step.
            var image = FreezeMonitor.EnDeplacement ? GetMovingImage(formulaire.ClientSize, variante) : null;
            image ??= RenderImage(formulaire.ClientSize, variante);
            // This is the offset of the control's top-left corner within the form's client area.
            // Drawing the form-sized image at minus that offset makes a nested panel show exactly
            // the part of the backdrop behind it. Example: a control at (120, 40) draws the image
            // at (-120, -40).
            var decalage = formulaire.PointToClient(control.PointToScreen(Point.Empty));
            graphics.DrawImageUnscaled(image, -decalage.X, -decalage.Y);
            // Every control that painted the backdrop joins the animation list.
            RegisterAnimated(control);
            return true;
        }

        /// <summary>
        /// Rejoue le decor sur chaque formulaire ouvert des que l'etat des effets change, et a la premiere observation.
        /// </summary>
        public static void RefreshState()
        {
            // One character per effect: '1' allowed, '0' cut, '-' neither. A change to any effect
            // therefore changes the string.
            var etat = string.Concat(EffectCatalog.Liste.Select(e => EffectCatalog.IsAnimationAllowed(e.Cle) ? '1' : EffectCatalog.IsAnimationCut(e.Cle) ? '0' : '-'));
            if (etat == dernierEtat) return;
            dernierEtat = etat;
            InvalidateAll();
        }

        private static void InvalidateAll()
        {
            // Invalidate(true) also invalidates child controls, so panels showing the backdrop
            // repaint too. Forms without a handle, or already disposed, are skipped.
            foreach (Form formulaire in Application.OpenForms)
                if (formulaire.IsHandleCreated && !formulaire.IsDisposed) formulaire.Invalidate(true);
        }

        static BackdropPainter()
        {
            // When FreezeMonitor raises Reprise and the backdrop is active, all open forms are
            // repainted so they render again at their current size.
            FreezeMonitor.Reprise += () => { if (Actif) InvalidateAll(); };
        }

        /// <summary>
        /// Image d'une couche deja rendue au moins aussi grande que la surface, sinon une nouvelle couche rendue avec une marge de 256 px.
        /// </summary>
        private static Bitmap GetMovingImage(Size size, int variante)
        {
            // Any layer of the same variant whose size covers the surface is accepted, even if its
            // picture is from an earlier time. The larger image is drawn unscaled and clipped by
            // the control.
            var image = couches.FirstOrDefault(c => c.Variante == variante && c.Image is not null && c.Taille.Width >= size.Width && c.Taille.Height >= size.Height)?.Image;
            // The 256 px margin lets the surface grow by up to 256 px on each axis before a new
            // render is needed. Example: an 800x600 form renders a 1056x856 layer.
            return image ?? RenderImage(new Size(size.Width + 256, size.Height + 256), variante);
        }

        /// <summary>Controles dont l'enveloppe est redessinee par l'animation.</summary>
        private static readonly List<WeakReference<Control>> animees = new();

        /// <summary>
        /// Controls already in animees, used to prevent registering the same control twice.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, object> retenues = new();

        /// <summary>
        /// Created on the first registration. As a WinForms timer, it ticks on the UI thread.
        /// </summary>
        private static System.Windows.Forms.Timer? horloge;
        private static readonly Stopwatch chrono = new();
        /// <summary>
        /// Animation time in seconds, fed to ComputeDrift. It advances only on ticks where the
        /// animation actually runs.
        /// </summary>
        private static double temps;

        /// <summary>Inscrit le controle a l'animation et demarre l'horloge au premier.</summary>
        private static void RegisterAnimated(Control control)
        {
            if (control is ButtonBase || retenues.TryGetValue(control, out _)) return;
            retenues.Add(control, true);
            animees.Add(new WeakReference<Control>(control));
            if (horloge is not null) return;
            // An interval of 333 ms gives about three repaints per second.
            horloge = new System.Windows.Forms.Timer { Interval = 333 };
            horloge.Tick += (_, _) => OnAnimationTick();
            horloge.Start();
            chrono.Start();
        }

        private static void OnAnimationTick()
        {
            var depuis = chrono.Elapsed.TotalSeconds;
            // The stopwatch restarts on every tick, including skipped ones, so time spent paused
            // or minimised is discarded rather than added on resume.
            chrono.Restart();
            var actif = Form.ActiveForm;
            // No animation step runs when the backdrop is off, the animation effect is not
            // allowed, FreezeMonitor is paused, or no application form is active or it is
            // minimised.
            if (!Actif || !EffectCatalog.IsAnimationAllowed(StringResources.Va()) || FreezeMonitor.EnPause || actif is null || actif.WindowState == FormWindowState.Minimized) return;
            // Capping the step at one second keeps a long stall between ticks from making the
            // spots jump.
            temps += Math.Min(depuis, 1.0);
            // Iterating backward lets dead entries be removed without skipping the next one.
            for (var i = animees.Count - 1; i >= 0; i--)
            {
                if (!animees[i].TryGetTarget(out var c) || c.IsDisposed) { animees.RemoveAt(i); continue; }
                // Only controls on the active form are repainted; the others keep their last
                // image.
                if (c.IsHandleCreated && c.Visible && c.FindForm() == actif) c.Invalidate();
            }
        }

        /// <summary>
        /// Tache animee : decalage et facteur de rayon d'une aurore, en aller-retour lent. Periodes 34 s, 42 s et 50 s selon le rang.
        /// </summary>
        private static (float dx, float dy, float f) ComputeDrift(int index, double time)
        {
            // Each spot uses its own period and phase offset (0, 12 or 25 s), chosen by index % 3,
            // so the spots drift out of step.
            ReadOnlySpan<double> periodes = [34, 42, 50];
            // tGlob runs from 0 to 2 over two periods. Folding values above 1 as 2 - tGlob turns
            // it into a 0→1→0 ping-pong, so a full back-and-forth takes twice the listed period.
            var tGlob = (time + new double[] { 0, 12, 25 }[index % 3]) / periodes[index % 3] % 2;
            if (tGlob > 1) tGlob = 2 - tGlob;
            double r;
            double dy, dx;
            // The curve has two halves that join at tGlob 0.5, where both give r 0.04, dy 0.03 and
            // scale 1.08. From 0 to 0.5 the scale grows from 1.0 to 1.08. From 0.5 to 1, r falls
            // to -0.02, dy rises to 0.06 and the scale drops to 0.95.
            if (tGlob >= 0.5)
            {
                var s = (tGlob - 0.5) * 2;
                r = 0.04 - 0.06 * SmoothStep(s);
                dy = 0.03 + 0.03 * SmoothStep(s);
                dx = 1.08 - 0.13 * SmoothStep(s);
            }
            else
            {
                var s = tGlob * 2;
                r = 0.04 * SmoothStep(s);
                dy = 0.03 * SmoothStep(s);
                dx = 1.0 + 0.08 * SmoothStep(s);
            }
            // Odd indexes mirror the horizontal offset, so neighbouring spots move opposite ways.
            // Example at time 0, index 1: tGlob = 12/42 ≈ 0.286, s ≈ 0.571, SmoothStep ≈ 0.606,
            // giving (-0.024, 0.018, 1.048).
            int signeDx = index % 2 == 0 ? 1 : -1;
            // The components are, in order, the horizontal offset, the vertical offset and the
            // radius scale. RenderPixels reads the offsets as fractions of the surface's larger
            // side.
            return ((float)(r * signeDx), (float)dy, (float)dx);
        }

        /// <summary>
        /// Peint l'enveloppe sous le controle si un ancetre decore la porte, tant qu'aucun ancetre opaque ne s'interpose entre eux.
        /// </summary>
        public static bool PaintIfDecorated(Graphics graphics, Control control)
        {
            // The walk starts at the parent, so the control's own decorated mark does not count
            // here.
            for (var c = control.Parent; c is not null; c = c.Parent)
            {
                // A decorated ancestor is checked before its own opacity, so it counts even when
                // it is opaque.
                if (decores.TryGetValue(c, out _)) return DrawBackdrop(graphics, control);
                // A fully opaque ancestor between the control and the decorated frame would hide
                // the backdrop, so nothing is drawn.
                if (c.BackColor.A == 255) return false;
            }
            return false;
        }

        /// <summary>
        /// Peint le fond d'un panneau : l'enveloppe quand il porte la couleur de Fond sous un ancetre decore, son propre fond sinon.
        /// </summary>
        public static void PaintBackground(Graphics graphics, Control control)
        {
            // Colours are compared by ARGB value because Color equality also compares names. Only
            // panels whose colour matches Fond show the backdrop.
            if (control.BackColor.ToArgb() == Palette2.Fond.ToArgb() && PaintIfDecorated(graphics, control)) return;
            // A translucent BackColor is replaced by Fond, so the clear always uses an opaque
            // colour.
            graphics.Clear(control.BackColor.A == 255 ? control.BackColor : Palette2.Fond);
        }

        /// <summary>
        /// Decore la surface d'un panneau, en posant d'abord la graine donnee. <paramref name="peindre"/> attache le dessin de l'enveloppe au Paint du panneau.
        /// </summary>
        public static void Decorate(Control control, int? seed = null, bool peindre = true)
        {
            // The seed is applied even when the control is already decorated, so Decorate can
            // reseed a frame. Everything else happens only once.
            if (seed is { } graine) SetSeed(control, graine);
            if (decores.TryGetValue(control, out _)) return;
            AttachDecoration(control, peindre);
            // A resize repaints the frame and its children, except during a move, where
            // DrawBackdrop reuses larger layers and Reprise triggers the repaint afterward.
            control.Resize += (_, _) => { if (!FreezeMonitor.EnDeplacement) control.Invalidate(true); };
        }

        /// <summary>
        /// Marque un controle comme decore sans rien y attacher.
        /// </summary>
        public static void MarkDecorated(Control control)
        {
            // Marks the frame so FindSeed and PaintIfDecorated treat it as a backdrop carrier,
            // without hooking Paint or adopting children.
            decores.Remove(control); decores.Add(control, true);
        }

        /// <summary>
        /// Win32 RedrawWindow, used by InvalidateControl to repaint a window and its children
        /// synchronously.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool RedrawWindow(nint hWnd, nint lprcUpdate, nint hrgnUpdate, uint flags);

        private const uint RdwInvalidate = 0x0001;
        private const uint RdwAllChildren = 0x0080;
        /// <summary>
        /// RDW_UPDATENOW paints before the call returns instead of waiting for WM_PAINT.
        /// </summary>
        private const uint RdwUpdateNow = 0x0100;

        /// <summary>
        /// A non-public instance method of Control, looked up by reflection under a name from
        /// StringResources. It is null when no such method exists.
        /// </summary>
        private static readonly MethodInfo? Style = typeof(Control).GetMethod(StringResources.VA(), BindingFlags.Instance | BindingFlags.NonPublic);

        private static void EnableTransparency(Control control)
        {
            // Invokes that method with the user-paint, all-painting-in-WM_PAINT and double-buffer
            // flags and true. Nothing happens if the lookup returned null.
            Style?.Invoke(control, [ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true]);
        }

        private static void AttachDecoration(Control control, bool peindre = true)
        {
            // The frame is marked before its children are adopted, so recursive AttachDecoration
            // calls and FindSeed already see it.
            decores.Remove(control); decores.Add(control, true);
            EnableTransparency(control);
            // With peindre false, the frame is still marked and its children adopted, but its own
            // Paint is left to the caller.
            if (peindre) control.Paint += (_, e) => DrawBackdrop(e.Graphics, control);

            // Scrolling moves the children relative to the form, which changes their backdrop
            // offset. An immediate full redraw keeps the picture aligned.
            if (control is ScrollableControl defile && defile.AutoScroll)
            {
                defile.Scroll += (_, _) => InvalidateControl(defile);
                defile.MouseWheel += (_, _) => InvalidateControl(defile);
            }

            // Existing children are adopted now and later ones as they are added.
            foreach (Control c in control.Controls) AdoptChild(c);
            control.ControlAdded += (_, e) => { if (e.Control is { } cc) AdoptChild(cc); };
        }

        /// <summary>Redessine aussitot le controle et tous ses enfants.</summary>
        public static void InvalidateControl(Control control)
        {
            // Without a handle there is no window to redraw, and reading Handle would create one.
            if (!control.IsHandleCreated || control.IsDisposed) return;
            RedrawWindow(control.Handle, 0, 0, RdwInvalidate | RdwAllChildren | RdwUpdateNow);
        }

        /// <summary>Adopte un enfant au fond de Fond : un libelle devient transparent et s'anime, un cadre est decore a son tour.</summary>
        private static void AdoptChild(Control control)
        {
            var fond = control.BackColor;
            // Children of any other colour keep their own background and are left alone.
            if (fond.ToArgb() != Palette2.Fond.ToArgb()) return;
            // The type must match exactly, so classes derived from Label or LinkLabel are not
            // adopted. Adopted labels become transparent and are registered for animation, so each
            // tick invalidates them.
            if (control.GetType() == typeof(Label) || control.GetType() == typeof(LinkLabel)) { control.BackColor = Color.Transparent; EnableTransparency(control); RegisterAnimated(control); return; }
            // Nested frames of these exact types are decorated recursively, Paint handler
            // included. Already decorated frames are skipped so handlers are not doubled.
            if (Cadres.Contains(control.GetType()) && !decores.TryGetValue(control, out _)) AttachDecoration(control);
        }


        private static readonly HashSet<Type> Cadres = [typeof(Panel), typeof(TableLayoutPanel), typeof(FlowLayoutPanel)];

        /// <summary>Couches de rendu reutilisees, les plus recentes en tete ; trois au plus.</summary>
        private static readonly List<Layer> couches = new();

        /// <summary>
        /// Downsampling factor: spot colours are computed on a grid of one cell per 4x4 pixels.
        /// </summary>
        private const int Pas = 4;

        /// <summary>
        /// Image de l'enveloppe pour une taille et une variante, rendue a nouveau seulement quand le temps de l'animation a change.
        /// </summary>
        private static Bitmap RenderImage(Size size, int variante)
        {
            // Layers are matched on exact size and variant. A new layer goes to the front, and
            // beyond three the last one is dropped and its bitmap disposed.
            var cache = couches.FirstOrDefault(c => c.Taille == size && c.Variante == variante);
            if (cache is null)
            {
                cache = new Layer(size, variante);
                couches.Insert(0, cache);
                while (couches.Count > 3) { couches[^1].Image?.Dispose(); couches.RemoveAt(couches.Count - 1); }
            }

            // Temps starts as NaN, which equals no value, so a new layer always renders once.
            // After that it re-renders only when temps has moved.
            if (cache.Image is not null && cache.Temps == temps) return cache.Image;

            // The grid mask and pixel buffer depend only on size and variant, so they are built
            // once per layer.
            cache.Grille ??= BuildGridMask(size, variante);
            cache.Pixels ??= new int[size.Width * size.Height];
            RenderPixels(cache, temps);
            // The format is premultiplied ARGB, but RenderPixels writes alpha 255, for which
            // premultiplied and straight colour values coincide.
            cache.Image ??= new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
            var d = cache.Image.LockBits(new Rectangle(Point.Empty, size), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try
            {
                // Pixels are copied row by row because the bitmap's Stride may exceed Width × 4
                // bytes.
                for (var y = 0; y < size.Height; y++)
                    System.Runtime.InteropServices.Marshal.Copy(cache.Pixels, y * size.Width, d.Scan0 + y * d.Stride, size.Width);
            }
            finally { cache.Image.UnlockBits(d); }
            cache.Temps = temps;
            return cache.Image;
        }

        /// <summary>Rendu CPU : aurores calculees sur une grille reduite au quart puis interpolees, eclaircies par le masque de grille et tramees par le grain.</summary>
        private static void RenderPixels(Layer cache, double t)
        {
            var grille = cache.Grille!;
            int[] pix = cache.Pixels!;
            var taille = cache.Taille;
            // Math.Abs covers a negative variant coming from a negative seed.
            var variante = Variantes[Math.Abs(cache.Variante) % Variantes.Length];
            int w = taille.Width, h = taille.Height;
            // Offsets and radii scale with the larger side, so spots stay circular on non-square
            // surfaces.
            float ech = Math.Max(w, h);
            // Two extra cells per axis keep the bilinear lookup at x / Pas + 1 and Y / Pas + 1 in
            // range at the last pixel. Example: w = 1000 gives pw = 252, and x = 999 reads columns
            // 249 and 250.
            int pw = w / Pas + 2;
            int ph = h / Pas + 2;
            int nv = variante.Taches.Length;
            float[] cx = new float[nv], cy = new float[nv], r2 = new float[nv], ac = new float[nv];
            for (int v = 0; v < nv; v++)
            {
                var tv = variante.Taches[v];
                var (dx, dy, f) = ComputeDrift(v, t);
                // Centres are fractions of width and height plus the drift offset in larger-side
                // units, all divided by Pas to give grid cells.
                cx[v] = (w * tv.CenterX + ech * dx) / Pas;
                cy[v] = (h * tv.CenterY + ech * dy) / Pas;
                // The factor 1.3 widens the stored radius, and the drift factor makes the radius
                // breathe between 0.95 and 1.08 times that.
                float rr = ech * tv.Rayon * 1.3f * f / Pas;
                r2[v] = rr * rr;
                ac[v] = tv.Alpha / 255f;
            }
            var ur = variante.Taches.Select(ta => (float)ta.Couleur.R).ToArray();
            var ug = variante.Taches.Select(ta => (float)ta.Couleur.G).ToArray();
            var ub = variante.Taches.Select(ta => (float)ta.Couleur.B).ToArray();
            float[] pr = cache.RedChannel ??= new float[pw * ph], pg = cache.GreenChannel ??= new float[pw * ph], pb = cache.BlueChannel ??= new float[pw * ph];
            for (int sy = 0; sy < ph; sy++)
                for (int sx = 0; sx < pw; sx++)
                {
                    // Each cell starts from Fond and is blended toward each spot in turn, so later
                    // spots lie over earlier ones.
                    float cr = Palette2.Fond.R, cg = Palette2.Fond.G, cb = Palette2.Fond.B;
                    for (int v = 0; v < nv; v++)
                    {
                        float dx = sx - cx[v], dy = sy - cy[v];
                        // u is the squared distance over the squared radius: 0 at the centre, 1 at
                        // the edge. Cells outside the radius contribute nothing.
                        float u = (dx * dx + dy * dy) / r2[v];
                        if (u >= 1) continue;
                        // The (1 - u)² falloff fades smoothly to zero at the edge. Example: alpha
                        // 39 gives ac ≈ 0.153; at half the radius, u = 0.25, om ≈ 0.563 and al ≈
                        // 0.086.
                        float om = (1 - u) * (1 - u), al = ac[v] * om;
                        cr += (ur[v] - cr) * al; cg += (ug[v] - cg) * al; cb += (ub[v] - cb) * al;
                    }
                    pr[sy * pw + sx] = cr; pg[sy * pw + sx] = cg; pb[sy * pw + sx] = cb;
                }

            var bayer = grains ??= BuildGrain();
            // Rows run in parallel. Each writes only its own slice of pix and reads arrays that
            // are complete before the loop starts.
            Parallel.For(0, h, Y =>
            {
                // fy and fx are the pixel's position inside its 4x4 cell (0, 0.25, 0.5 or 0.75).
                // They weight the bilinear blend with the right and lower neighbour cells.
                var fy = (Y % Pas) / (float)Pas;
                var b0 = (Y / Pas) * pw;
                var b1 = b0 + pw;
                var ligne = Y * w;
                // The grain table is 256x256, so row and column are masked to 0..255, tiling it
                // over the surface.
                var ligneGrain = (Y & 255) << 8;
                for (int x = 0; x < w; x++)
                {
                    var fx = (x % Pas) / (float)Pas;
                    var a0 = b0 + x / Pas;
                    var a1 = a0 + 1;
                    var d0 = b1 + x / Pas;
                    var d1 = d0 + 1;
                    float ar = (pr[a0] + (pr[a1] - pr[a0]) * fx) * (1 - fy) + (pr[d0] + (pr[d1] - pr[d0]) * fx) * fy;
                    float ag = (pg[a0] + (pg[a1] - pg[a0]) * fx) * (1 - fy) + (pg[d0] + (pg[d1] - pg[d0]) * fx) * fy;
                    float ab = (pb[a0] + (pb[a1] - pb[a0]) * fx) * (1 - fy) + (pb[d0] + (pb[d1] - pb[d0]) * fx) * fy;
                    var gr = grille[ligne + x];
                    // Grid lines lighten the colour toward white by the mask byte's fraction of
                    // 255. Zero bytes skip the work.
                    if (gr != 0)
                    {
                        float g = gr / 255f;
                        ar += (255 - ar) * g; ag += (255 - ag) * g; ab += (255 - ab) * g;
                    }
                    // The grain value, between -1 and 1, is added before rounding to dither
                    // banding out of the soft gradients.
                    var o = bayer[ligneGrain | (x & 255)];
                    pix[ligne + x] = unchecked((int)0xFF000000) | ClampByte(ar + o) << 16 | ClampByte(ag + o) << 8 | ClampByte(ab + o);
                }
            });
        }

        /// <summary>
        /// Rounds to nearest and clamps to 0..255, so the grain cannot wrap a channel.
        /// </summary>
        private static int ClampByte(float v) { return Math.Clamp((int)(v + 0.5f), 0, 255); }

        /// <summary>Grain du calque, 256x256, carrele sur toute la surface.</summary>
        private static float[] BuildGrain()
        {
            // Built once and cached in grains; the 65536 entries are indexed as row << 8 | column.
            var o = new float[65536];
            for (int ay = 0; ay < 256; ay++)
                for (int ax = 0; ax < 256; ax++)
                    o[ay << 8 | ax] = GrainNoise(ax, ay);
            return o;
        }

        /// <summary>Bruit d'un texel du grain, entre -1 et 1.</summary>
        private static float GrainNoise(int x, int y)
        {
            uint h = (uint)(x * 73856093 ^ y * 19349663);
            // The sum of two values in [0, 1), minus 1, has a triangular distribution centred on
            // 0, so small offsets are most common.
            return HashToUnit(h) + HashToUnit(h + 2654435769u) - 1f;
        }

        /// <summary>
        /// Grain table shared by all layers, created on first use in RenderPixels.
        /// </summary>
        private static float[]? grains;

        /// <summary>
        /// Masque des grilles, un octet d'alpha par pixel : les voiles sont dessines en GDI+ sur un Bitmap ARGB puis relus. Vide sous 80 px.
        /// </summary>
        private static byte[] BuildGridMask(Size size, int variante)
        {
            var sortie = new byte[size.Width * size.Height];
            // Surfaces under 80 px on either side get an all-zero mask, so they have no grid
            // lines.
            if (size.Width < 80 || size.Height < 80) return sortie;
            var modele = Variantes[Math.Abs(variante) % Variantes.Length];
            var bounds = new Rectangle(Point.Empty, size);
            // A new bitmap starts fully transparent, so after drawing, its alpha channel holds
            // only the grid lines.
            using var image = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(image))
                foreach (var gr in modele.Grilles)
                    DrawGridPatch(g, bounds, new PointF(size.Width * gr.OriginX, size.Height * gr.OriginY), size.Width * gr.RadiusX, size.Height * gr.RadiusY);
            var d = image.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var ligne = new int[size.Width];
                for (int y = 0; y < size.Height; y++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(d.Scan0 + y * d.Stride, ligne, 0, size.Width);
                    // In 32bppArgb, the alpha is the top byte of each pixel read as an int.
                    for (int x = 0; x < size.Width; x++) sortie[y * size.Width + x] = (byte)((uint)ligne[x] >> 24);
                }
            }
            finally { image.UnlockBits(d); }
            return sortie;
        }

        /// <summary>Voile de grille : blanc a 14/255 au centre, degrade radial, lignes tous les 34 px.</summary>
        private static void DrawGridPatch(Graphics graphics, Rectangle bounds, PointF centre, float rx, float ry)
        {
            using var chemin = new GraphicsPath();
            chemin.AddEllipse(centre.X - rx, centre.Y - ry, rx * 2, ry * 2);
            using var brosse = new PathGradientBrush(chemin)
            {
                CenterPoint = centre,
                CenterColor = Color.FromArgb(14, 255, 255, 255),
                SurroundColors = [Color.FromArgb(0, 255, 255, 255)],
            };
            // The ellipse's bounding box is clipped to the surface, and lines are drawn only
            // inside it.
            var haut = (int)Math.Max(bounds.Top, centre.Y - ry);
            var bas = (int)Math.Min(bounds.Bottom, centre.Y + ry);
            var gauche = (int)Math.Max(bounds.Left, centre.X - rx);
            var doite = (int)Math.Min(bounds.Right, centre.X + rx);
            // Lines sit on a 34 px lattice counted from the surface edge, not from the centre, so
            // all patches share one lattice. Example: centre x 500 and rx 310 give columns 190 to
            // 810, with vertical lines at 204, 238, …, 782.
            for (int x = bounds.Left + 34; x < doite; x += 34)
                if (x >= gauche) graphics.FillRectangle(brosse, x, haut, 1, bas - haut);
            for (int y = bounds.Top + 34; y < bas; y += 34)
                if (y >= haut) graphics.FillRectangle(brosse, gauche, y, doite - gauche, 1);
        }

        /// <summary>
        /// Cadre arrondi discret, avec un libelle facultatif pose sur son bord haut.
        /// </summary>
        public static void DrawBadge(Graphics g, Rectangle bounds, Color color, string? text = null, Font? font = null, Color? background = null)
        {
            // The caller's smoothing mode is saved here and restored at the end.
            var anticrenelage = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(Color.FromArgb(45, color), 1.2f))
            using (var chemin = PopupHelpers.CreateRoundedPath(bounds, 16))
                g.DrawPath(pen, chemin);
            if (text is not null && font is not null)
            {
                var taille = TextRenderer.MeasureText(text, font);
                // The label band starts 18 px in from the left and is centred vertically on the
                // top edge. Filling it hides the border line behind the text.
                var bande = new Rectangle(bounds.X + 18, bounds.Y - taille.Height / 2, taille.Width + 12, taille.Height);
                using var fond = new SolidBrush(background ?? Palette2.Fond);
                g.FillRectangle(fond, bande);
                // NoPrefix keeps an ampersand in the text from being turned into an underline
                // marker.
                TextRenderer.DrawText(g, text, font, bande, Color.FromArgb(170, color), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
            g.SmoothingMode = anticrenelage;
        }

        /// <summary>
        /// Cubic ease 3x² − 2x³: 0 at 0, 1 at 1, and flat at both ends. It expects x in 0..1.
        /// </summary>
        internal static double SmoothStep(double x) { return x * x * (3 - 2 * x); }

        /// <summary>
        /// Mixes the bits by shifts and multiplications, then returns a value in [0, 1) in steps of
        /// 1/65536 taken from the low 16 bits.
        /// </summary>
        internal static float HashToUnit(uint value)
        {
            value ^= value >> 15;
            value *= 739982445u;
            value ^= value >> 12;
            value *= 695872825u;
            value ^= value >> 15;
            return (value & 65535u) / 65536f;
        }

        /// <summary>
        /// Aurora spot. The centre is given as fractions of width and height and may lie outside
        /// 0..1, placing the spot partly off the surface. The radius is a fraction of the larger
        /// side, and the alpha (0-255) sets the blend strength.
        /// </summary>
        private sealed record Tache(float CenterX, float CenterY, float Rayon, Color Couleur, int Alpha);

        /// <summary>
        /// Grid patch: ellipse centre as fractions of width and height, with the two radii as
        /// fractions of width and height respectively.
        /// </summary>
        private sealed record Grille(float OriginX, float OriginY, float RadiusX, float RadiusY);

        /// <summary>
        /// One backdrop variant; the seed picks one of the six by remainder.
        /// </summary>
        private sealed record Variante(Tache[] Taches, Grille[] Grilles);

        /// <summary>
        /// Cached render for one size and variant: grid mask, low-resolution channels, final pixels
        /// and bitmap, plus the animation time they show.
        /// </summary>
        private sealed class Layer
        {
            public byte[]? Grille;
            public int[]? Pixels;
            public Bitmap? Image;
            public double Temps;
            public float[]? RedChannel;
            public float[]? GreenChannel;
            public float[]? BlueChannel;

            public Layer(Size taille, int variante)
            {
                Taille = taille;
                Variante = variante;
                // NaN makes the first RenderImage call on this layer always render.
                Temps = double.NaN;
            }

            public Size Taille { get; }

            public int Variante { get; }
        }
    }
}
