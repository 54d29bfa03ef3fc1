/*
 * Keeps forms and dropdown menus inside the working area of the attached screens. Forms are shrunk
 * and then moved through ClampRectangleInside, triggered from Load and Shown handlers, from a
 * one-time Idle pass, or from TrackFormShown. Menus shown through ShowDropDownAt or
 * ShowDropDownRelative store their target zone in a weak table keyed by the menu.
 * KeepDropDownOnScreen reads that zone on Opened, and the Closed handler clears it. Every working
 * area passes through Affichage, so an environment override of its size applies to all placement.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using IdeaBoard2;

namespace ClaudeRunner;

/// <summary>Taille et position des fenêtres ramenées dans les écrans courants.</summary>
internal static class Placement
{
    /// <summary>
    /// Forms already handled by the Idle pass. ConditionalWeakTable keys do not keep a form alive,
    /// so each form is fitted at most once in its lifetime and needs no cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, object> vues = new();
    /// <summary>
    /// Menus already wired by TrackDropDown, so a repeated call does not attach its handlers twice.
    /// </summary>
    private static readonly ConditionalWeakTable<ToolStripDropDown, object> suivis = new();
    private static readonly ConditionalWeakTable<Form, object> fenetresSuivies = new();
    /// <summary>
    /// Zone requested when a menu was shown, boxed because the table needs a reference value. It is
    /// removed on Closed, so a later opening without a request falls back to the cursor's screen.
    /// </summary>
    private static readonly ConditionalWeakTable<ToolStripDropDown, StrongBox<Rectangle>> voulues = new();

    /// <summary>Zone utile de l'écran qui contient le point.</summary>
    public static Rectangle GetWorkingAreaAt(Point point)
    {
        return Affichage(Screen.FromPoint(point).WorkingArea);
    }

    private static Rectangle Affichage(Rectangle zone)
    {
        // When the variable named by Yw() holds two integers separated by 'x', such as "800x600",
        // the area keeps its origin but takes width 800 and height 600. A missing value, three
        // parts or non-numeric text leaves the real working area.
        string? valeur = Environment.GetEnvironmentVariable(Resources.StringResources.Yw());
        string[]? parties = valeur?.Split('x');
        if (parties is { Length: 2 }
            && int.TryParse(parties[0], out int largeur)
            && int.TryParse(parties[1], out int hauteur))
        {
            return new Rectangle(zone.X, zone.Y, largeur, hauteur);
        }
        return zone;
    }

    /// <summary>Recadre la fenêtre dans l'écran à son chargement et à son affichage.</summary>
    public static void AttachFormHandlers(Form fenetre)
    {
        // Fitting at both Load and Shown catches size or position changes made between the two
        // events.
        fenetre.Load += (_, _) => FitFormToScreen(fenetre);
        fenetre.Shown += (_, _) => FitFormToScreen(fenetre);
    }

    /// <summary>Recadre une seule fois chaque fenêtre ouverte et visible lorsque l'application est inactive.</summary>
    public static void RegisterIdleHandler()
    {
        // Runs on every idle cycle. A form that is minimized, maximized or hidden is not marked,
        // so a later pass still fits it once it is visible and normal.
        Application.Idle += static (_, _) =>
        {
            foreach (Form fenetre in Application.OpenForms)
            {
                if (fenetre.Visible && fenetre.WindowState == FormWindowState.Normal
                    && !vues.TryGetValue(fenetre, out _))
                {
                    // The mark is added before the border check, so a borderless form is recorded
                    // and then never fitted.
                    vues.Add(fenetre, true);
                    if (fenetre.FormBorderStyle != FormBorderStyle.None)
                    {
                        FitFormToScreen(fenetre);
                    }
                }
            }
        };
    }

    /// <summary>
    /// Réduit puis déplace la fenêtre pour qu'elle tienne dans la zone utile
    /// de son écran.
    /// </summary>
    public static void FitFormToScreen(Form fenetre)
    {
        Rectangle zone = Affichage(Screen.FromControl(fenetre).WorkingArea);
        if (fenetre.Width <= zone.Width && fenetre.Height <= zone.Height && zone.Contains(fenetre.Bounds))
        {
            return;
        }

        // Shrinking happens only when the form is larger than the zone. For example, 1400x900 in a
        // 1280x720 zone becomes 1280x720 and is then moved. AutoSize is turned off because it
        // could regrow the form to its content, and scrolling keeps the cut-off content reachable.
        if (fenetre.Width > zone.Width || fenetre.Height > zone.Height)
        {
            if (fenetre.AutoSize)
            {
                fenetre.AutoSize = false;
                fenetre.AutoScroll = true;
            }
            // MinimumSize is lowered first because WinForms raises a Size below MinimumSize back
            // up to the minimum.
            if (fenetre.MinimumSize.Width > zone.Width
                || fenetre.MinimumSize.Height > zone.Height)
            {
                fenetre.MinimumSize = new Size(
                    Math.Min(fenetre.MinimumSize.Width, zone.Width),
                    Math.Min(fenetre.MinimumSize.Height, zone.Height));
            }
            fenetre.Size = new Size(
                Math.Min(fenetre.Width, zone.Width),
                Math.Min(fenetre.Height, zone.Height));
        }
        fenetre.Bounds = ClampRectangleInside(fenetre.Bounds, zone);
    }

    /// <summary>Borne un rectangle à l'intérieur d'une zone.</summary>
    public static Rectangle ClampRectangleInside(Rectangle bornes, Rectangle zone)
    {
        // Capping the size first keeps the Clamp maximum at or above the minimum, so Math.Clamp
        // cannot throw. Example: bounds (1200,100,400,300) in zone (0,0,1280,720) give x = 880 and
        // y = 100, with the size unchanged.
        int largeur = Math.Min(bornes.Width, zone.Width);
        int hauteur = Math.Min(bornes.Height, zone.Height);
        return new Rectangle(
            Math.Clamp(bornes.X, zone.Left, zone.Right - largeur),
            Math.Clamp(bornes.Y, zone.Top, zone.Bottom - hauteur),
            largeur,
            hauteur);
    }

    /// <summary>
    /// Recadre le rectangle dans l'écran avec lequel il partage la plus grande aire.
    /// </summary>
    public static Rectangle GetLargestScreenBounds(Rectangle area)
    {
        // Rectangle.Intersect returns an empty rectangle for a screen that does not overlap, so
        // that screen scores 0. With no screens, MaxBy yields the default tuple, whose screen is
        // null.
        var meilleurEcran = Screen.AllScreens
            .Select(écran => (écran, intersection: Rectangle.Intersect(écran.WorkingArea, area)))
            .MaxBy(écran => écran.intersection.Width * écran.intersection.Height);

        // An overlap smaller than 60 by 40 pixels counts as off-screen.
        if (meilleurEcran.écran is null || meilleurEcran.intersection.Width < 60
            || meilleurEcran.intersection.Height < 40)
        {
            /* Aucun écran ne recouvre assez le rectangle : on le centre sur
               l'écran principal. */
            Rectangle primaire = Screen.PrimaryScreen?.WorkingArea
                ?? new Rectangle(0, 0, 1280, 720);
            // When the area is larger than the primary screen, the offsets go negative and the
            // clamp then shrinks it and aligns it to the top-left. The fixed 1280x720 rectangle is
            // used only when there is no primary screen.
            return ClampRectangleInside(new Rectangle(
                primaire.X + (primaire.Width - area.Width) / 2,
                primaire.Y + (primaire.Height - area.Height) / 2,
                area.Width, area.Height), primaire);
        }

        return ClampRectangleInside(area, meilleurEcran.écran.WorkingArea);
    }

    /// <summary>Affiche un menu au point donné, retourné s'il déborde de l'écran.</summary>
    public static void ShowDropDownAt(ToolStripDropDown menu, Point position)
    {
        // When TryShowContextMenu returns true, no zone is recorded and no further placement
        // happens.
        if (PopupHelpers.TryShowContextMenu(menu, position, true))
        {
            return;
        }
        Size dimension = menu.GetPreferredSize(Size.Empty);
        Rectangle zone = GetWorkingAreaAt(position);
        // Flips the menu to the other side of the point when it overflows. Example: X 1200, width
        // 200, right edge 1280 gives 1400 > 1280, so x becomes 1000. The final clamp settles cases
        // where the flipped position still overflows.
        int x = position.X + dimension.Width <= zone.Right ? position.X : position.X - dimension.Width;
        int y = position.Y + dimension.Height <= zone.Bottom ? position.Y : position.Y - dimension.Height;
        ShowDropDownInArea(menu,
            ClampRectangleInside(new Rectangle(x, y, dimension.Width, dimension.Height), zone).Location,
            zone);
    }

    /// <summary>Affiche un menu près d'un point d'un contrôle en le gardant dans l'écran.</summary>
    public static void ShowDropDownRelative(ToolStripDropDown menu, Control proprietaire, Point reference, bool droiteReference = false, bool hautReference = false)
    {
        if (PopupHelpers.TryShowContextMenu(menu, proprietaire.PointToScreen(reference), true))
        {
            return;
        }
        Point écranRéférence = proprietaire.PointToScreen(reference);
        Size dimension = menu.GetPreferredSize(Size.Empty);
        Rectangle zone = GetWorkingAreaAt(écranRéférence);

        /* Le menu peut s'aligner par son bord droit sur le point de référence. */
        int x = droiteReference ? écranRéférence.X - dimension.Width : écranRéférence.X;
        // An overflow on the right switches to right-edge alignment. If that passes the left edge,
        // x reverts to the reference point and the clamp settles the rest.
        if (x + dimension.Width > zone.Right)
        {
            x = écranRéférence.X - dimension.Width;
        }
        if (x < zone.Left)
        {
            x = écranRéférence.X;
        }

        /* Au-dessus ou au-dessous du contrôle selon la place disponible. */
        int y = hautReference ? écranRéférence.Y - dimension.Height : écranRéférence.Y;
        if (y + dimension.Height > zone.Bottom)
        {
            // Places the menu's bottom on the top of the owner's client area, so the menu opens
            // above the control.
            y = proprietaire.PointToScreen(Point.Empty).Y - dimension.Height;
        }
        if (y < zone.Top)
        {
            // Places the menu below the owner's client area when there is no room above either.
            y = proprietaire.PointToScreen(new Point(0, proprietaire.Height)).Y;
        }

        ShowDropDownInArea(menu, ClampRectangleInside(new Rectangle(x, y, dimension.Width, dimension.Height), zone).Location, zone);
    }

    private static void ShowDropDownInArea(ToolStripDropDown menu, Point position, Rectangle zone)
    {
        // Add throws for an existing key, hence the prior Remove. The zone is stored before Show
        // so that it is in place when Opened is handled.
        voulues.Remove(menu); voulues.Add(menu, new StrongBox<Rectangle>(zone));
        menu.Show(position);
    }

    /// <summary>Garde un menu et ses sous-menus dans l'écran à chaque ouverture.</summary>
    public static void TrackDropDown(ToolStripDropDown menu)
    {
        if (suivis.TryGetValue(menu, out _))
        {
            return;
        }

        suivis.Add(menu, new object());
        menu.Opened += (_, _) => KeepDropDownOnScreen(menu);
        menu.Closed += (_, _) => voulues.Remove(menu);
        // Covers the items already present. ItemAdded covers the items added later.
        foreach (ToolStripDropDownItem article in menu.Items.OfType<ToolStripDropDownItem>())
        {
            TrackDropDownItem(article);
        }
        menu.ItemAdded += static (_, o) =>
        {
            if (o.Item is ToolStripDropDownItem article)
            {
                TrackDropDownItem(article);
            }
        };
        // A menu that is already open does not raise Opened for its current display, so it is
        // placed now.
        if (menu.Visible)
        {
            KeepDropDownOnScreen(menu);
        }
    }

    private static void TrackDropDownItem(ToolStripDropDownItem article)
    {
        article.DropDownOpening += (_, _) => ChooseDropDownDirection(article);
    }

    private static void ChooseDropDownDirection(ToolStripDropDownItem article)
    {
        // Applies only to items hosted in a dropdown whose handle exists and that have subitems.
        if (article.Owner is not ToolStripDropDown parent
            || !article.Owner.IsHandleCreated
            || !article.HasDropDownItems)
        {
            return;
        }

        Rectangle écranArticle = parent.RectangleToScreen(article.Bounds);
        Rectangle zone = GetWorkingAreaAt(new Point(
            écranArticle.X + (écranArticle.Width >> 1),
            écranArticle.Y + (écranArticle.Height >> 1)));
        int largeur = article.DropDown.GetPreferredSize(Size.Empty).Width;
        Rectangle r = parent.Bounds;
        // Opens to the right when the submenu fits there, or when the left lacks room too.
        // Example: parent right 1200, width 150 and zone right 1280 give 1350 > 1280. The left
        // side gives 1000 - 150 = 850, which is not below a zone left of 0, so the submenu opens
        // to the left.
        article.DropDownDirection = (r.Right + largeur <= zone.Right || r.Left - largeur < zone.Left)
            ? ToolStripDropDownDirection.Right
            : ToolStripDropDownDirection.Left;
    }

    /// <summary>Ramène un menu racine dans la zone demandée ou dans l'écran du curseur.</summary>
    private static void KeepDropDownOnScreen(ToolStripDropDown menu)
    {
        // Submenus are skipped. ChooseDropDownDirection sets their side instead.
        if (menu.OwnerItem is not null)
        {
            return;
        }

        Rectangle actuelle = menu.Bounds;
        // A zone recorded by ShowDropDownInArea takes priority over the cursor's screen.
        if (voulues.TryGetValue(menu, out StrongBox<Rectangle>? demandée))
        {
            if (!demandée.Value.Contains(actuelle))
            {
                menu.Location = ClampRectangleInside(actuelle, demandée.Value).Location;
            }
            return;
        }

        Point point = Control.MousePosition;
        Rectangle zone = GetWorkingAreaAt(point);
        if (zone.Contains(actuelle))
        {
            return;
        }
        // The horizontal position is kept when it already lies within the zone. Otherwise the menu
        // opens at the cursor, to the right when it fits and to the left when it does not. The
        // vertical position is left to the clamp.
        int x = actuelle.Left >= zone.Left && actuelle.Right <= zone.Right
            ? actuelle.X
            : (point.X + actuelle.Width <= zone.Right ? point.X : point.X - actuelle.Width);

        menu.Location = ClampRectangleInside(
            new Rectangle(x, actuelle.Y, actuelle.Width, actuelle.Height), zone).Location;
    }

    /// <summary>Ramène la fenêtre dans l'écran à son affichage si elle en déborde.</summary>
    public static void TrackFormShown(Form fenetre)
    {
        if (fenetresSuivies.TryGetValue(fenetre, out _))
        {
            return;
        }
        fenetresSuivies.Add(fenetre, new object());

        fenetre.Shown += (_, _) => PlaceShownForm(fenetre);
        // Shown fires only on a form's first display, so an already visible form is placed
        // immediately.
        if (fenetre.Visible)
        {
            PlaceShownForm(fenetre);
        }
    }

    private static void PlaceShownForm(Form fenetre)
    {
        if (fenetre.WindowState != FormWindowState.Normal || fenetre.IsDisposed)
        {
            return;
        }
        Rectangle bornes = fenetre.Bounds;
        /* Rien à faire si la fenêtre tient déjà dans un écran. */
        if (Screen.AllScreens.Any(écran => écran.WorkingArea.Contains(bornes)))
        {
            return;
        }

        // Prefers the screen under the owner's center. Without an owner, it uses the screen that
        // holds the largest part of the form.
        Rectangle zone = fenetre.Owner is { } proprietaire
            ? GetWorkingAreaAt(new Point(
                proprietaire.Left + (proprietaire.Width >> 1),
                proprietaire.Top + (proprietaire.Height >> 1)))
            : Screen.FromRectangle(bornes).WorkingArea;
        fenetre.Bounds = ClampRectangleInside(bornes, zone);
    }
}
