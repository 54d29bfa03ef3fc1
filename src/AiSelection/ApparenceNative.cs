/*
 * Brings native controls into line with the dark theme by two routes: Initialiser installs a CBT
 * hook on the calling UI thread and walks the forms already open, while the hook queues each
 * window created on that thread and posts one batch to the captured synchronization context. Every
 * handle then goes through Appliquer. Appliquer translates the control, restyles combo boxes and
 * check boxes with owner drawing and paint handlers, and registers menus and forms with Placement.
 * When dark mode could be enabled, it also switches matching native window classes to a dark
 * theme. Weak tables tie per-control state to the control's lifetime, so it is attached only once.
 */
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using App.Planning;
using ClaudeRunner;
using IdeaBoard2;
using Resources;
using Drawing2D = System.Drawing.Drawing2D;
using VisualStyles = System.Windows.Forms.VisualStyles;

namespace AiSelection;

/// <summary>Harmonises la barre native interne des contrôles avec le thème sombre.</summary>
internal static class ApparenceNative {
    /// <summary>
    /// The hook is a CBT hook, and of its notifications only window creation is acted on.
    /// </summary>
    private const int WhCbt = 5;
    private const int HcbtCreateWnd = 3;
    private delegate nint ProcCbt(int code, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int type, ProcCbt proc, nint instance, uint threadId);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint handle, StringBuilder name, int maximum);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint handle);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint handle, string? appName, string? idList);

    /// <summary>
    /// Both dark-mode calls are imported by ordinal rather than by name, so a missing export
    /// surfaces as EntryPointNotFoundException in Initialiser.
    /// </summary>
    [DllImport("uxtheme.dll", EntryPoint = "#133")]
    private static extern bool AllowDarkModeForWindow(nint handle, bool allow);

    [DllImport("uxtheme.dll", EntryPoint = "#135")]
    private static extern int SetPreferredAppMode(int mode);

    /// <summary>
    /// Kept in a static field so the delegate handed to native code stays reachable and is not
    /// collected while the hook is installed.
    /// </summary>
    private static ProcCbt? proc;
    private static nint hook;
    /// <summary>
    /// Context of the thread that called Initialiser; the hook posts its batch here so styling runs
    /// after creation completes, and when it is null the queued handles are not processed.
    /// </summary>
    private static SynchronizationContext? context;
    /// <summary>
    /// Filled by the hook and drained by TraiterCreations; a thread-specific hook runs on the
    /// installing thread, so both sides touch the queue from the same thread.
    /// </summary>
    private static readonly Queue<nint> aTraiter = new();
    /// <summary>
    /// The weak tables attach the frame wrapper, or a bare marker, to a control without keeping it
    /// alive, and an entry tells the Observer overloads that the control is already set up.
    /// </summary>
    private static readonly ConditionalWeakTable<ComboBox, NativeListeSombre> cadresListes = new();
    private static readonly ConditionalWeakTable<CheckBox, object> casesSombres = new();
    /// <summary>
    /// True while a TraiterCreations call is posted but not yet run, so a burst of creations leads
    /// to a single post.
    /// </summary>
    private static bool planifie;
    /// <summary>
    /// Set only when SetPreferredAppMode succeeded; while false, Appliquer stops before the native
    /// theme calls.
    /// </summary>
    private static bool themeSombre;

    public static void Initialiser() {
        // A non-zero hook means setup already ran, so repeated calls do nothing.
        if (hook != 0) {
            return;
        }

        context = SynchronizationContext.Current;
        // The ordinal entry points are only tried on Windows 10 build 17763 or later; otherwise
        // themeSombre stays false and only the managed restyling applies.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763)) {
            try {
                SetPreferredAppMode(1);
                themeSombre = true;
            } catch (Exception theme) when (theme is EntryPointNotFoundException or DllNotFoundException) {
                // La barre native reste claire si la DLL de thème n'expose pas cet appel interne.
            }
        }

        proc = Callback;
        // Passing the current thread id limits the hook to windows created on this thread.
        hook = SetWindowsHookEx(WhCbt, proc, 0, GetCurrentThreadId());
        // Forms already open were created before the hook existed, so they are walked once here.
        foreach (Form fenetre in Application.OpenForms) {
            Observer(fenetre);
        }
    }

    public static void Observer(Control controle) {
        if (controle.IsHandleCreated) {
            // Les contrôles créés avant l'installation du hook reçoivent un premier
            // passage explicite; les fenêtres futures passent par HcbtCreateWnd.
            Appliquer(controle.Handle);
        }

        // Children are visited even when the parent has no handle yet, depth-first through the
        // whole tree.
        foreach (Control enfant in controle.Controls) {
            Observer(enfant);
        }
    }

    private static nint Callback(int code, nint wParam, nint lParam) {
        // For a creation notification, wParam is the new window's handle; the window is not
        // finished yet, so it is only queued.
        if (code == HcbtCreateWnd) {
            // La fenêtre créée est préparée après le retour du hook.
            aTraiter.Enqueue(wParam);
            if (!planifie && context is not null) {
                planifie = true;
                context.Post(_ => TraiterCreations(), null);
            }
        }

        // Every notification, handled or not, is passed on to the next hook in the chain.
        return CallNextHookEx(hook, code, wParam, lParam);
    }

    private static void TraiterCreations() {
        // Cleared first, so windows created while draining are either picked up by this loop or
        // trigger a fresh post.
        planifie = false;
        while (aTraiter.Count > 0) {
            nint handle = aTraiter.Dequeue();
            // A queued window may already be destroyed when the post runs; such handles are
            // skipped.
            if (IsWindow(handle)) {
                Appliquer(handle);
            }
        }
    }

    /// <summary>Ajoute un WndProc minimal aux listes qui exposent encore une fenêtre native claire.</summary>
    public static void Observer(ComboBox liste) {
        // Owner-drawn lists are left alone; because this method switches DrawMode away from
        // Normal, a second call for the same list also returns here and no handlers are added
        // twice.
        if (liste.DrawMode != DrawMode.Normal) {
            return;
        }

        // Popup and Standard become Flat so the frame wrapper applies; System style gets the
        // owner-drawn items but no wrapper.
        if (liste.FlatStyle is FlatStyle.Popup or FlatStyle.Standard) {
            liste.FlatStyle = FlatStyle.Flat;
        }

        if (liste.FlatStyle == FlatStyle.Flat && !cadresListes.TryGetValue(liste, out _)) {
            cadresListes.Add(liste, new NativeListeSombre(liste));
        }

        // OwnerDrawVariable makes MeasureItem fire, giving each item the font height plus 8
        // pixels.
        liste.DrawMode = DrawMode.OwnerDrawVariable;
        liste.MeasureItem += (_, e) => e.ItemHeight = liste.Font.Height + 8;
        liste.IntegralHeight = false;
        // The drop-down fits between 1 and 14 items plus 2 pixels: with a 15-pixel font and 20
        // items, 14 × 23 + 2 = 324; with no items, 1 × 23 + 2 = 25.
        void Taille() => liste.DropDownHeight = Math.Max(1, Math.Min(liste.Items.Count, 14))
            * (liste.Font.Height + 8) + 2;
        Taille();
        // Recomputed on every opening because the item count can change after setup.
        liste.DropDown += (_, _) => Taille();
        liste.DrawItem += (_, e) => {
            // A negative index means there is no item to draw, such as an empty selection.
            if (e.Index < 0) {
                return;
            }
            // The edit portion of the closed list is excluded, so only highlighted rows in the
            // open drop-down get the selection colour and the green bar.
            bool selectionne = (e.State & DrawItemState.Selected) != 0
                && (e.State & DrawItemState.ComboBoxEdit) == 0;
            using (SolidBrush fond = new(selectionne ? Palette2.Selection : liste.BackColor)) {
                e.Graphics.FillRectangle(fond, e.Bounds);
            }
            string texte = liste.GetItemText(liste.Items[e.Index]);
            // Text starts 4 pixels in and stops 2 pixels before the right edge, with an ellipsis
            // when it does not fit.
            TextRenderer.DrawText(e.Graphics, texte, e.Font ?? liste.Font,
                new Rectangle(e.Bounds.X + 4, e.Bounds.Y, e.Bounds.Width - 6, e.Bounds.Height),
                liste.Enabled ? Palette2.Texte : Palette2.TexteDiscret,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            if (selectionne) {
                using SolidBrush indicateur = new(Palette2.Vert);
                // A 3-pixel bar on the left edge, inset 3 pixels at top and bottom.
                e.Graphics.FillRectangle(indicateur, e.Bounds.X, e.Bounds.Y + 3, 3, e.Bounds.Height - 6);
            }
        };
    }


    /// <summary>Remplace le losange de CheckBox.Flat par une coche naturelle et rectangulaire.</summary>
    public static void Observer(CheckBox coche) {
        // Registering the box makes later calls for the same box return without adding handlers
        // again. Boxes with a button look are left alone.
        if (coche.Appearance != Appearance.Normal || casesSombres.TryGetValue(coche, out _)) {
            return;
        }
        casesSombres.Add(coche, new object());

        // Hover state is captured per box by these handlers and only affects the outline colour.
        bool survol = false;
        coche.MouseEnter += (_, _) => { survol = true; coche.Invalidate(); };
        coche.MouseLeave += (_, _) => { survol = false; coche.Invalidate(); };
        coche.Paint += (_, e) => {
            // Only the left-aligned, left-to-right layout is repainted, since the custom box is
            // always drawn at the left padding; other layouts keep the standard glyph.
            if (coche.Appearance != Appearance.Normal || coche.CheckAlign != ContentAlignment.MiddleLeft
                || coche.RightToLeft == RightToLeft.Yes) {
                return;
            }
            Graphics g = e.Graphics;
            // Glyph size comes from the visual style when available, otherwise 13 pixels.
            int taille = VisualStyles.VisualStyleRenderer.IsSupported
                ? CheckBoxRenderer.GetGlyphSize(g, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal).Width
                : 13;
            int x = coche.Padding.Left, y = (coche.ClientSize.Height - taille) / 2;
            Color fond = Palette2.Fond;
            // The erase colour is the first opaque BackColor starting from the box itself, falling
            // back to Palette2.Fond when none is opaque.
            for (Control? parent = coche; parent is not null; parent = parent.Parent) {
                if (parent.BackColor.A == 255) {
                    fond = parent.BackColor;
                    break;
                }
            }
            using (SolidBrush brosse = new(fond)) {
                // The fill starts one pixel before the glyph and ends two past it, covering the
                // native glyph underneath.
                g.FillRectangle(brosse, x - 1, y - 1, taille + 3, taille + 3);
            }
            g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
            // A half-pixel offset keeps thin outlines on pixel centres; with taille 13 the box is
            // 12 × 12.
            RectangleF boite = new(x + .5f, y + .5f, taille - 1, taille - 1);
            using Drawing2D.GraphicsPath chemin = new();
            // Arc size is the corner ellipse's diameter, capped at 7, so corner radii are at most
            // 3.5 pixels.
            float rayon = Math.Min(boite.Width, 7);
            chemin.AddArc(boite.X, boite.Y, rayon, rayon, 180, 90);
            chemin.AddArc(boite.Right - rayon, boite.Y, rayon, rayon, 270, 90);
            chemin.AddArc(boite.Right - rayon, boite.Bottom - rayon, rayon, rayon, 0, 90);
            chemin.AddArc(boite.X, boite.Bottom - rayon, rayon, rayon, 90, 90);
            chemin.CloseFigure();
            // Indeterminate counts as checked for fill and outline; only the mark drawn inside
            // differs.
            bool coche1 = coche.CheckState != CheckState.Unchecked;
            // Disabled boxes use a fixed muted colour instead of Palette2.Vert.
            Color actif = coche.Enabled ? Palette2.Vert : Color.FromArgb(70, 100, 75);
            using (SolidBrush remplissage = new(coche1 ? actif : Color.FromArgb(34, 34, 40)))
                g.FillPath(remplissage, chemin);
            using Pen contour = new(coche1 ? actif : (survol && coche.Enabled ? Color.FromArgb(150, 150, 160) : Color.FromArgb(96, 96, 106)), coche.Focused ? 2f : 1.2f);
            // The outline is 2 pixels wide when focused, otherwise 1.2, and lightens on hover only
            // while unchecked and enabled.
            g.DrawPath(contour, chemin);
            if (coche.CheckState == CheckState.Indeterminate) {
                using Pen tiret = new(Color.White, 2f);
                // The dash spans the middle, starting a quarter of taille in from each side.
                g.DrawLine(tiret, boite.X + taille * .25f, boite.Y + boite.Height / 2,
                    boite.Right - taille * .25f, boite.Y + boite.Height / 2);
            } else if (coche1) {
                using Pen crayon = new(Color.White, Math.Max(1.6f, taille / 7f)) {
                    StartCap = Drawing2D.LineCap.Round,
                    EndCap = Drawing2D.LineCap.Round,
                    LineJoin = Drawing2D.LineJoin.Round
                };
                // Tick width grows with the glyph but never drops below 1.6 (taille 13 gives about
                // 1.86); the points are fractions of the box, so the mark scales with it.
                g.DrawLines(crayon, [
                    new PointF(boite.X + boite.Width * .22f, boite.Y + boite.Height * .52f),
                    new PointF(boite.X + boite.Width * .42f, boite.Y + boite.Height * .72f),
                    new PointF(boite.X + boite.Width * .78f, boite.Y + boite.Height * .30f)
                ]);
            }
        };
        // Forces a first paint with the custom glyph.
        coche.Invalidate();
    }

    private static void Appliquer(nint handle) {
        // Each type test calls Control.FromHandle again; windows not backed by a WinForms control
        // skip straight to the theme step.
        if (Control.FromHandle(handle) is Control controle) {
            Translator.TranslateControl(controle);
        }
        if (Control.FromHandle(handle) is ComboBox liste) {
            Observer(liste);
        }
        if (Control.FromHandle(handle) is CheckBox coche) {
            Observer(coche);
        }
        // Menus and forms are registered with Placement, and a drop-down is checked first.
        if (Control.FromHandle(handle) is ToolStripDropDown menu) {
            Placement.TrackDropDown(menu);
        } else if (Control.FromHandle(handle) is Form fenetre) {
            Placement.TrackFormShown(fenetre);
        }

        // The native theme calls depend on the app mode set in Initialiser.
        if (!themeSombre) {
            return;
        }

        // Class names longer than the 256-character buffer are truncated by GetClassName.
        StringBuilder classe = new(256);
        GetClassName(handle, classe, classe.Capacity);
        string nom = classe.ToString();
        // Only windows whose class matches a name from StringResources get the dark theme,
        // compared by substring, exact match or prefix, ignoring case; others return unchanged.
        if (!(nom.Contains(StringResources.aBY(), StringComparison.OrdinalIgnoreCase)
            || nom.Contains(StringResources.bar(), StringComparison.OrdinalIgnoreCase)
            || nom.Equals(StringResources.baS(), StringComparison.OrdinalIgnoreCase)
            || nom.Contains(StringResources.bas(), StringComparison.OrdinalIgnoreCase)
            || nom.StartsWith(StringResources.baT(), StringComparison.OrdinalIgnoreCase)
            || nom.Equals(StringResources.bat(), StringComparison.OrdinalIgnoreCase)
            || nom.StartsWith(StringResources.baU(), StringComparison.OrdinalIgnoreCase)
            || nom.StartsWith(StringResources.bau(), StringComparison.OrdinalIgnoreCase))) {
            return;
        }

        // Dark mode is allowed on the window before its theme is switched to the name from
        // StringResources.
        AllowDarkModeForWindow(handle, true);
        SetWindowTheme(handle, StringResources.baV(), null);
    }

    /// <summary>Peint le cadre et les boutons volontairement absents de ComboBoxStyle.DropDownList.</summary>
    private sealed class NativeListeSombre : NativeWindow {
        /// <summary>
        /// Client and non-client paint messages; after either one, the wrapper draws over what
        /// Windows painted.
        /// </summary>
        private const int WmPaint = 0x000F;
        private const int WmNcPaint = 0x0085;
        private readonly ComboBox liste;
        private bool survol;

        public NativeListeSombre(ComboBox liste) {
            this.liste = liste;
            // A list that already has a handle is subclassed now; HandleCreated covers later
            // creation and any recreation of the handle.
            if (liste.IsHandleCreated) {
                AssignHandle(liste.Handle);
            }
            liste.HandleCreated += (_, _) => AssignHandle(liste.Handle);
            // Released on destruction so the wrapper never keeps a stale handle.
            liste.HandleDestroyed += (_, _) => ReleaseHandle();
            // These events invalidate the list so the outline colour follows hover, focus,
            // drop-down and enabled state.
            liste.MouseEnter += (_, _) => { survol = true; Peindre(); };
            liste.MouseLeave += (_, _) => { survol = false; Peindre(); };
            liste.GotFocus += (_, _) => Peindre();
            liste.LostFocus += (_, _) => Peindre();
            liste.DropDownClosed += (_, _) => Peindre();
            liste.EnabledChanged += (_, _) => Peindre();
        }

        private void Peindre() => liste.Invalidate();

        protected override void WndProc(ref Message message) {
            // The default handler paints first, and Dessiner then draws over its result.
            base.WndProc(ref message);
            if (message.Msg is WmPaint or WmNcPaint) {
                Dessiner();
            }
        }

        private Color Fond() {
            // Starts at the parent, not the list, because the corners outside the rounded outline
            // must match the container behind the list.
            for (Control? parent = liste.Parent; parent is not null; parent = parent.Parent) {
                if (parent.BackColor.A == 255) {
                    return parent.BackColor;
                }
            }
            return Palette2.Fond;
        }

        private void Dessiner() {
            // Lists too small for the corners and chevron are left as Windows drew them.
            if (!liste.IsHandleCreated || liste.Width < 12 || liste.Height < 8) {
                return;
            }
            using Graphics g = Graphics.FromHwnd(liste.Handle);

            // A 3-pixel pen in the list's BackColor covers the native frame.
            int lar = liste.Width, haut = liste.Height;
            // Le cadre et le bouton dessinés par Windows sont recouverts de la couleur de fond.
            using (Pen cadre = new(liste.BackColor, 3))
                g.DrawRectangle(cadre, 1, 1, lar - 3, haut - 3);
            // The button area is one pixel wider than a vertical scroll bar and is filled with
            // BackColor to hide the native arrow.
            int largeurBouton = SystemInformation.VerticalScrollBarWidth + 1;
            using (SolidBrush fondBouton = new(liste.BackColor))
                g.FillRectangle(fondBouton, lar - largeurBouton - 2, 2, largeurBouton, haut - 4);

            g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
            // For a width of 200 and a 17-pixel scroll bar, largeurBouton is 18 and centre is 200
            // − 9 − 3 = 188; the chevron is 8 pixels wide and 4 high around mid-height.
            float centre = lar - largeurBouton / 2f - 3;
            float y = haut / 2f;
            using (Pen chevron = new(liste.Enabled ? Color.FromArgb(175, 175, 182) : Palette2.Gris, 1.6f) {
                       StartCap = Drawing2D.LineCap.Round,
                       EndCap = Drawing2D.LineCap.Round,
                       LineJoin = Drawing2D.LineJoin.Round
                   }) {
                g.DrawLines(chevron, [
                    new PointF(centre - 4, y - 2),
                    new PointF(centre, y + 2),
                    new PointF(centre + 4, y - 2)
                ]);
            }

            using Drawing2D.GraphicsPath chemin = new();
            // The outline is inset half a pixel, with corner ellipses of diameter 10.
            RectangleF r = new(.5f, .5f, lar - 1.5f, haut - 1.5f);
            chemin.AddArc(r.X, r.Y, 10, 10, 180, 90);
            chemin.AddArc(r.Right - 10, r.Y, 10, 10, 270, 90);
            chemin.AddArc(r.Right - 10, r.Bottom - 10, 10, 10, 0, 90);
            chemin.AddArc(r.X, r.Bottom - 10, 10, 10, 90, 90);
            chemin.CloseFigure();
            using Region hors = new(new Rectangle(0, 0, lar, haut));
            // Everything outside the rounded path is filled with the container colour so the
            // square corners vanish.
            hors.Exclude(chemin);
            using (SolidBrush fond = new(Fond()))
                g.FillRegion(fond, hors);
            using Pen contour = new(!liste.Enabled ? Color.FromArgb(58, 58, 64)
                : (liste.Focused || liste.DroppedDown) ? Palette2.Vert
                : (survol ? Color.FromArgb(130, 130, 140) : Color.FromArgb(78, 78, 88)), 1.2f);
            // Outline colour priority: disabled first, then focus or open drop-down in green, then
            // hover, then the default grey.
            g.DrawPath(contour, chemin);
        }
    }
}
