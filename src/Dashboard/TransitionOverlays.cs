using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App.Planning;
using Domain;

namespace Dashboard;

/// <summary>
/// A picture laid over a control while it changes: it shows still images of the control and
/// repaints them on each tick, so the control underneath can change freely meanwhile.
/// </summary>
internal sealed class OverlayPicture : Control
{
    public Action<Graphics>? Peindre;

    public OverlayPicture()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e) => Peindre?.Invoke(e.Graphics);

    /// <summary>A still image of the control's client area as it is drawn now.</summary>
    public static Bitmap Capture(Control controle)
    {
        Bitmap image = new(Math.Max(1, controle.ClientSize.Width), Math.Max(1, controle.ClientSize.Height));
        if (controle is Form fenetre)
        {
            // A form draws its frame too; the client area is cut out of the full drawing.
            using Bitmap entiere = new(Math.Max(1, fenetre.Width), Math.Max(1, fenetre.Height));
            fenetre.DrawToBitmap(entiere, new Rectangle(Point.Empty, fenetre.Size));
            Point origine = fenetre.PointToScreen(Point.Empty);
            using Graphics g = Graphics.FromImage(image);
            g.DrawImage(entiere, fenetre.Left - origine.X, fenetre.Top - origine.Y);
        }
        else
        {
            controle.DrawToBitmap(image, new Rectangle(Point.Empty, controle.ClientSize));
        }
        return image;
    }
}

/// <summary>
/// Slides from one page to the next over the page area: the old page leaves on one side while
/// the new one comes in from the other, or, without a direction, the new page fades in.
/// </summary>
internal static class TransitionOverlay
{
    private const int DureeMs = 260;

    public static void PlayTransition(Control zone, DrawerCommand sens, Action bascule, int delaiMs)
    {
        if (!zone.IsHandleCreated || zone.Width <= 0 || zone.Height <= 0 || ModuleRegistry.Optimise)
        {
            bascule();
            return;
        }
        Bitmap avant = OverlayPicture.Capture(zone);
        bascule();
        zone.PerformLayout();
        Bitmap apres = OverlayPicture.Capture(zone);
        OverlayPicture voile = new() { Bounds = new Rectangle(Point.Empty, zone.ClientSize), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        DateTime debut = DateTime.Now.AddMilliseconds(Math.Max(0, delaiMs));
        voile.Peindre = g =>
        {
            double t = Math.Min(1.0, Math.Max(0.0, (DateTime.Now - debut).TotalMilliseconds / DureeMs));
            double avance = 1 - Math.Pow(1 - t, 3);
            int largeur = voile.Width;
            if (sens == DrawerCommand.VersLaGauche || sens == DrawerCommand.VersLaDroite)
            {
                int signe = sens == DrawerCommand.VersLaGauche ? -1 : 1;
                int decalage = (int)(avance * largeur) * signe;
                g.DrawImage(avant, decalage, 0);
                g.DrawImage(apres, decalage - signe * largeur, 0);
            }
            else
            {
                g.DrawImage(avant, 0, 0);
                using SolidBrush fondu = new(Color.FromArgb((int)(255 * (1 - avance)), Palette2.Fond));
                g.DrawImage(apres, 0, 0);
                g.FillRectangle(fondu, voile.ClientRectangle);
            }
        };
        System.Windows.Forms.Timer minuterie = new() { Interval = 15 };
        minuterie.Tick += (_, _) =>
        {
            voile.Invalidate();
            if ((DateTime.Now - debut).TotalMilliseconds < DureeMs) return;
            minuterie.Dispose();
            zone.Controls.Remove(voile);
            voile.Dispose();
            avant.Dispose();
            apres.Dispose();
        };
        zone.Controls.Add(voile);
        voile.BringToFront();
        minuterie.Start();
    }
}

/// <summary>
/// A ripple from a point of the window: a disc of the background colour grows until it covers
/// the window, the change runs under it, then the disc opens again from the same point.
/// </summary>
internal static class RippleOverlay
{
    public static void Show(Form fenetre, Point centre, Action auMilieu)
    {
        if (!fenetre.IsHandleCreated || fenetre.ClientSize.Width <= 0 || fenetre.ClientSize.Height <= 0)
        {
            auMilieu();
            return;
        }
        int duree = ModuleRegistry.Optimise ? 350 : 1100;
        Size taille = fenetre.ClientSize;
        // The disc must reach the farthest corner from the centre to cover everything.
        double rayonMax = new[] { Point.Empty, new Point(taille.Width, 0), new Point(0, taille.Height), new Point(taille.Width, taille.Height) }
            .Max(coin => Math.Sqrt(Math.Pow(coin.X - centre.X, 2) + Math.Pow(coin.Y - centre.Y, 2)));
        Bitmap image = OverlayPicture.Capture(fenetre);
        OverlayPicture voile = new() { Bounds = new Rectangle(Point.Empty, taille), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        DateTime debut = DateTime.Now;
        bool change = false;
        voile.Peindre = g =>
        {
            double t = Math.Min(1.0, (DateTime.Now - debut).TotalMilliseconds / duree);
            // First half: the disc grows over the old picture; second half: it shrinks over the new one.
            double part = t < 0.5 ? t * 2 : (1 - t) * 2;
            float rayon = (float)(rayonMax * (1 - Math.Pow(1 - part, 2)));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.DrawImage(image, 0, 0);
            using SolidBrush disque = new(Palette2.Fond);
            g.FillEllipse(disque, centre.X - rayon, centre.Y - rayon, 2 * rayon, 2 * rayon);
        };
        System.Windows.Forms.Timer minuterie = new() { Interval = 15 };
        minuterie.Tick += (_, _) =>
        {
            double ecoule = (DateTime.Now - debut).TotalMilliseconds;
            if (!change && ecoule >= duree / 2.0)
            {
                change = true;
                auMilieu();
                // The rest of the ripple opens over the new state.
                voile.Visible = false;
                image.Dispose();
                image = OverlayPicture.Capture(fenetre);
                voile.Visible = true;
                voile.BringToFront();
            }
            voile.Invalidate();
            if (ecoule < duree) return;
            minuterie.Dispose();
            fenetre.Controls.Remove(voile);
            voile.Dispose();
            image.Dispose();
        };
        fenetre.Controls.Add(voile);
        voile.BringToFront();
        minuterie.Start();
    }
}
