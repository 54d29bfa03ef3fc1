using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App.Planning;

namespace Domain;

/// <summary>Petite scène animée qui illustre une étape du guide : des formes simples, sans texte, rejouées en boucle.</summary>
internal sealed class ScenePanel : Control
{
    /// <summary>Ce que la scène montre.</summary>
    public enum SceneKind { Connexions, Relais, MultitacheIa, Conversation, Espaces }

    /// <summary>The drawing canvas: scenes are drawn in these units, then scaled to the control.</summary>
    public static readonly Size Toile = new(480, 200);

    private readonly System.Windows.Forms.Timer horloge = new() { Interval = 40 };
    private readonly DateTime debut = DateTime.Now;
    private SceneKind? scene;

    public ScenePanel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.FromArgb(18, 18, 18);
        horloge.Tick += (_, _) => Invalidate();
    }

    /// <summary>The scene shown; null shows nothing and stops the animation.</summary>
    public SceneKind? Scene
    {
        get => scene;
        set { scene = value; UpdateTimer(); Invalidate(); }
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        UpdateTimer();
    }

    private void UpdateTimer() => horloge.Enabled = Visible && scene != null;

    protected override void Dispose(bool disposing)
    {
        if (disposing) horloge.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (scene is not { } genre || Width <= 0 || Height <= 0) return;
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Keeps the canvas proportions, centred in the control.
        float echelle = Math.Min(Width / (float)Toile.Width, Height / (float)Toile.Height);
        g.TranslateTransform((Width - Toile.Width * echelle) / 2, (Height - Toile.Height * echelle) / 2);
        g.ScaleTransform(echelle, echelle);
        // Every scene loops over four seconds.
        float t = (float)((DateTime.Now - debut).TotalSeconds % 4 / 4);
        switch (genre)
        {
            case SceneKind.Connexions: DrawConnections(g, t); break;
            case SceneKind.Relais: DrawRelay(g, t); break;
            case SceneKind.MultitacheIa: DrawMultitask(g, t); break;
            case SceneKind.Conversation: DrawConversation(g, t); break;
            case SceneKind.Espaces: DrawSpaces(g, t); break;
        }
    }

    /// <summary>The app on the left, three AIs on the right, a pulse running along each link.</summary>
    private static void DrawConnections(Graphics g, float t)
    {
        PointF app = new(90, 100);
        Color[] couleurs = [Palette2.Orange, Palette2.Vert, Palette2.Bleu];
        using Pen lien = new(Color.FromArgb(90, Palette2.TexteDiscret), 2);
        for (int i = 0; i < 3; i++)
        {
            PointF ia = new(390, 40 + i * 60);
            g.DrawLine(lien, app, ia);
            float p = (t + i / 3f) % 1;
            Dot(g, Palette2.Texte, app.X + (ia.X - app.X) * p, app.Y + (ia.Y - app.Y) * p, 5);
            Dot(g, couleurs[i], ia.X, ia.Y, 18);
        }
        Box(g, Palette2.FondBloc, new RectangleF(app.X - 40, app.Y - 30, 80, 60));
    }

    /// <summary>One AI fills its quota, then the work passes on to the next one.</summary>
    private static void DrawRelay(Graphics g, float t)
    {
        Color[] couleurs = [Palette2.Orange, Palette2.Vert, Palette2.Bleu];
        for (int i = 0; i < 3; i++)
        {
            float x = 60 + i * 140;
            Box(g, Palette2.FondBloc, new RectangleF(x, 60, 100, 80));
            // Each AI takes a third of the loop to fill up.
            float plein = Math.Max(0, Math.Min(1, t * 3 - i));
            using SolidBrush jauge = new(couleurs[i]);
            g.FillRectangle(jauge, x + 10, 150, 80 * plein, 8);
            if (plein > 0 && plein < 1) Dot(g, couleurs[i], x + 50, 100, 14);
        }
    }

    /// <summary>Several tasks move forward side by side, each at its own pace.</summary>
    private static void DrawMultitask(Graphics g, float t)
    {
        Color[] couleurs = [Palette2.Bleu, Palette2.Vert, Palette2.Orange, Palette2.Bleu];
        float[] rythmes = [1f, 0.7f, 1.3f, 0.9f];
        for (int i = 0; i < couleurs.Length; i++)
        {
            float y = 30 + i * 40;
            Box(g, Palette2.FondBloc, new RectangleF(40, y, 400, 24));
            using SolidBrush barre = new(couleurs[i]);
            g.FillRectangle(barre, 44, y + 4, 392 * Math.Min(1, t * rythmes[i]), 16);
        }
    }

    /// <summary>Bubbles come in turn from each side while a sound wave moves.</summary>
    private static void DrawConversation(Graphics g, float t)
    {
        int montrees = (int)(t * 4) + 1;
        for (int i = 0; i < montrees; i++)
        {
            bool gauche = i % 2 == 0;
            Box(g, gauche ? Palette2.FondBloc : Color.FromArgb(40, 70, 110), new RectangleF(gauche ? 40 : 240, 20 + i * 36, 200, 28));
        }
        using Pen onde = new(Palette2.Vert, 2);
        PointF[] points = new PointF[60];
        for (int i = 0; i < points.Length; i++)
            points[i] = new(40 + i * 400 / 59f, 180 + 10 * (float)Math.Sin(i * 0.5 + t * 2 * Math.PI) * (float)Math.Sin(i * Math.PI / 59));
        g.DrawLines(onde, points);
    }

    /// <summary>Files travel from the project's folder to a linked space and back.</summary>
    private static void DrawSpaces(Graphics g, float t)
    {
        Box(g, Palette2.Orange, new RectangleF(50, 70, 110, 70));
        Box(g, Palette2.Bleu, new RectangleF(320, 70, 110, 70));
        using Pen lien = new(Color.FromArgb(90, Palette2.TexteDiscret), 2) { DashStyle = DashStyle.Dash };
        g.DrawLine(lien, 160, 105, 320, 105);
        for (int i = 0; i < 3; i++)
        {
            float p = (t + i / 3f) % 1;
            float x = i % 2 == 0 ? 170 + 130 * p : 300 - 130 * p;
            Box(g, Palette2.Texte, new RectangleF(x, 92, 14, 18));
        }
    }

    private static void Dot(Graphics g, Color couleur, float x, float y, float rayon)
    {
        using SolidBrush pinceau = new(couleur);
        g.FillEllipse(pinceau, x - rayon, y - rayon, rayon * 2, rayon * 2);
    }

    private static void Box(Graphics g, Color couleur, RectangleF zone)
    {
        using SolidBrush pinceau = new(couleur);
        g.FillRectangle(pinceau, zone);
    }
}
