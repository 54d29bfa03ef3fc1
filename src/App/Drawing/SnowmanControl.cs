/*
 * Draws a small stick figure whose body colour, hat colour and hat style are picked at random once
 * per instance. A Windows Forms timer repaints it about every 33 ms. Each OnPaint works out
 * breathing, a fading wave and an arm pointing toward Cible from the seconds on a stopwatch. All
 * drawing happens in a local space with its origin at the feet, scaled by 1.85 and mirrored when
 * the target is on the left. DrawLimb and DrawHat draw in that space with a shared pen, and
 * StartWave only records a time that the next paint turns into arm motion.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using App.Planning;
using ClaudeRunner;
using Resources;

namespace App.Drawing;

/// <summary>Un petit bonhomme animé qui regarde la souris.</summary>
internal sealed class SnowmanControl : Control
{
    /// <summary>
    /// The constructor picks a value by counting the members, so a new entry becomes selectable at
    /// once; DrawHat's default branch draws every value without its own case, which here is
    /// Couronne.
    /// </summary>
    private enum HatStyle
    {
        Casquette, Bonnet, Haut, Cowboy, Fete, Couronne,
    }

    private readonly Color couleur;
    private readonly Color teinte;
    private readonly HatStyle chapeau;

    /// <summary>
    /// Fills both palettes from hex strings through ColorTranslator.FromHtml before any instance
    /// exists; Couleurs and Teintes get seven entries each.
    /// </summary>
    static SnowmanControl()
    {
        Couleurs =
        [
            FromHex(StringResources.kT()), FromHex(StringResources.kt()), FromHex(StringResources.kU()), FromHex(StringResources.ku()),
            FromHex(StringResources.kV()), FromHex(StringResources.kv()), FromHex(StringResources.ks()),
        ];
        Teintes =
        [
            FromHex(StringResources.kS()), FromHex(StringResources.kW()), FromHex(StringResources.kU()), FromHex(StringResources.kw()),
            FromHex(StringResources.kV()), FromHex(StringResources.ks()), FromHex(StringResources.kR()),
        ];
    }

    private static readonly Color[] Couleurs;
    private static readonly Color[] Teintes;

    /// <summary>Point visé par la souris, en coordonnées d'écran.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Point? Cible { get; set; }

    private static Color FromHex(string html) => ColorTranslator.FromHtml(html);
    private readonly Stopwatch horloge = Stopwatch.StartNew();
    /// <summary>
    /// A Forms timer raises Tick on the UI thread; 33 ms gives roughly 30 repaints a second, and it
    /// is started only when both checks in the constructor pass.
    /// </summary>
    private readonly System.Windows.Forms.Timer minuterie = new() { Interval = 33 };
    /// <summary>
    /// Stopwatch time of the last StartWave. Starting at -10 keeps the wave off at first: at t = 0,
    /// 1 - 10/1.3 is below zero and clamps to 0.
    /// </summary>
    private double coucouLe = -10d;

    public SnowmanControl()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        couleur = Couleurs[Random.Shared.Next(Couleurs.Length)];
        teinte = Teintes[Random.Shared.Next(Teintes.Length)];
        // Keeps the hat and the body from sharing a colour by falling back to a fixed tint when
        // both picks match.
        if (teinte.ToArgb() == couleur.ToArgb())
            teinte = FromHex(StringResources.kR());
        chapeau = (HatStyle)Random.Shared.Next(Enum.GetValues<HatStyle>().Length);

        minuterie.Tick += OnTick;
        if (ModuleRegistry.IsModuleAllowed(StringResources.Fa()) && EffectCatalog.IsAnimationAllowed(StringResources.kr()))
            minuterie.Start();
    }

    private double Temps => horloge.Elapsed.TotalSeconds;

    /// <summary>Déclenche un petit coucou animé.</summary>
    public void StartWave()
    {
        coucouLe = Temps;
        Invalidate();
    }

    private void OnTick(object? sender, EventArgs e) => Invalidate();

    protected override void OnPaint(PaintEventArgs e)
    {
        DrawContext context = default;
        context.Graphics = e.Graphics;
        context.Graphics.Clear(BackColor);
        context.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

        // Sans animation autorisée, le bonhomme reste posé et fixe.
        double t = ModuleRegistry.IsModuleAllowed(StringResources.Fa()) && EffectCatalog.IsAnimationAllowed(StringResources.kr()) ? Temps : 0;
        PointF pied = new(Width / 2f, Height - 12);
        // Breathing offset in local units, swinging between -0.6 and 0.6 with a period of about
        // 2.9 s (2π / 2.2); the hip moves by 30% of it and the neck by all of it.
        float respire = (float)Math.Sin(t * 2.2) * 0.6f;
        // Wave strength falls linearly from 1 at StartWave to 0 after 1.3 s; for example, 0.65 s
        // later it is 1 - 0.5 = 0.5, which scales the arm's swing.
        double coucou = Math.Clamp(1d - ((t - coucouLe) / 1.3), 0d, 1d);

        // Point 70.3 px above the feet (38 local units times 1.85), converted to screen
        // coordinates because Cible is given in screen coordinates.
        Point tete = PointToScreen(Point.Round(new PointF(pied.X, pied.Y - 70.3f)));
        double? angle = null;
        int sens = 1;
        if (Cible is { } visee)
        {
            int dx = visee.X - tete.X, dy = visee.Y - tete.Y;
            sens = dx < 0 ? -1 : 1;
            // Angle from straight down toward the target side, using |dx| because the mirrored
            // transform handles the left side; a target level to the right (dx = 100, dy = 0)
            // gives π/2, a horizontal arm, and one straight above gives π.
            angle = Math.Atan2(Math.Abs(dx), dy);
        }

        // Saved before the transform changes so that the Restore after the hat returns to plain
        // control space.
        var grille = context.Graphics.Save();
        context.Graphics.TranslateTransform(pied.X, pied.Y);
        // A negative x scale when the target is on the left mirrors the whole figure, so every
        // local coordinate below takes the target side as +x.
        context.Graphics.ScaleTransform(1.85f * sens, 1.85f);
        // Shared with DrawLimb through the context and disposed in the finally below, even if
        // drawing throws.
        context.trait = new Pen(couleur, 4f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round,
        };
        try
        {
            using var crayons = new SolidBrush(couleur);
            PointF hanche = new(0, -22 + (respire * 0.3f));
            PointF cou = new(1.2f, -40 + respire);
            DrawLimb(hanche, 0.28, 11, -0.05, 11, ref context);
            DrawLimb(hanche, -0.28, 11, 0.05, 11, ref context);
            context.Graphics.DrawLine(context.trait, hanche, cou);

            PointF poignet = new(cou.X, cou.Y + 2);
            DrawLimb(poignet, -0.45, 9, -0.25, 9, ref context);
            // A wave in progress wins over pointing, and pointing wins over the rest pose. The
            // waving arm stays near upward and wiggles at 13 rad/s with an amplitude scaled by
            // coucou, so it calms as the wave fades; the pointing angle is clamped to 0.35–2.99
            // rad.
            if (coucou > 0)
                DrawLimb(poignet, 2.5915926535897933 + (Math.Sin(t * 13) * 0.32 * coucou), 9, 0.5 + (Math.Sin((t * 13) + 1) * 0.4), 9, ref context);
            else if (angle is { } angleVise)
                DrawLimb(poignet, Math.Clamp(angleVise, 0.35, 2.991592653589793) + (Math.Sin(t * 3) * 0.05), 9, 0.05, 9.5f, ref context);
            else
                DrawLimb(poignet, 0.45, 9, 0.3, 9, ref context);

            // La tête : un cercle plein et son chapeau.
            PointF centreTete = new(cou.X + 0.6f, cou.Y - 8);
            // Head disk of radius 8 centred on centreTete.
            context.Graphics.FillEllipse(crayons, centreTete.X - 8, centreTete.Y - 8, 16, 16);
            // Drawn before Restore so the hat uses the same scaled, mirrored space as the head.
            DrawHat(context.Graphics, centreTete, t);
            context.Graphics.Restore(grille);
        }
        finally
        {
            context.trait.Dispose();
        }
        base.OnPaint(e);
    }

    private void DrawHat(Graphics graphics, PointF head, double time)
    {
        using var porte = new SolidBrush(teinte);
        using var blanc = new SolidBrush(Color.White);
        float haut = head.Y - 7;

        switch (chapeau)
        {
            case HatStyle.Casquette:
                // Upper half of a disk slightly wider than the head (a 180° sweep starting at
                // 180°), raised 2.5 units; the visor extends toward +x, the target side.
                graphics.FillPie(porte, head.X - 8.5f, head.Y - 10.5f, 17, 17, 180, 180);
                graphics.FillRectangle(porte, head.X, head.Y - 4, 12, 3); // la visière
                break;
            case HatStyle.Bonnet:
                // Same half-disk as the cap, with a white pompom above it instead of a visor.
                graphics.FillPie(porte, head.X - 8.5f, head.Y - 10.5f, 17, 17, 180, 180);
                graphics.FillEllipse(blanc, head.X - 3, head.Y - 15, 6, 6); // le pompon
                break;
            case HatStyle.Haut:
                // haut lies 7 units above the head centre, just under the top of the radius-8
                // head, so the brim sits on the head and the crown rises 13 units above it.
                graphics.FillRectangle(porte, head.X - 11, haut, 22, 3);
                graphics.FillRectangle(porte, head.X - 7, haut - 13, 14, 13);
                using (var accent = new SolidBrush(FromHex(StringResources.kS())))
                    graphics.FillRectangle(accent, head.X - 7, haut - 4, 14, 2); // le ruban
                break;
            case HatStyle.Cowboy:
                graphics.FillEllipse(porte, head.X - 14, haut - 2, 28, 6); // les ailes
                graphics.FillRectangle(porte, head.X - 7, haut - 9, 14, 10);
                break;
            case HatStyle.Fete:
                graphics.FillPolygon(porte, [
                    new PointF(head.X - 7, haut + 1), new PointF(head.X + 1, haut - 16), new PointF(head.X + 7, haut + 1),
                ]);
                graphics.FillEllipse(blanc, head.X - 1.5f, haut - 18.5f, 5, 5); // le pompon
                break;
            default:
                // Une couronne dentée.
                using (var or = new SolidBrush(FromHex(StringResources.ks())))
                    graphics.FillPolygon(or, [
                        new PointF(head.X - 8, haut + 1), new PointF(head.X - 8, haut - 8), new PointF(head.X - 4, haut - 3),
                        new PointF(head.X, haut - 10), new PointF(head.X + 4, haut - 3), new PointF(head.X + 8, haut - 8),
                        new PointF(head.X + 8, haut + 1),
                    ]);
                break;
        }
    }

    /// <summary>
    /// Draws a two-segment limb. Angle 0 points straight down and grows toward +x because x uses
    /// sin and y uses cos; the second segment turns a further bend radians. Example: angle π/2 and
    /// length 9 from (0, 0) put the elbow at (9, 0).
    /// </summary>
    private static void DrawLimb(PointF origin, double angle, float length, double bend, float endLength, ref DrawContext context)
    {
        PointF coude = new(origin.X + ((float)Math.Sin(angle) * length), origin.Y + ((float)Math.Cos(angle) * length));
        PointF bout = new(coude.X + ((float)Math.Sin(angle + bend) * endLength), coude.Y + ((float)Math.Cos(angle + bend) * endLength));
        context.Graphics.DrawLines(context.trait, [origin, coude, bout]);
    }

    /// <summary>
    /// Bundles the graphics and the pen; passed by ref so DrawLimb reads the caller's struct rather
    /// than a copy.
    /// </summary>
    private struct DrawContext
    {
        public Graphics Graphics;
        public Pen trait;
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is the only resource held here; disposing it stops the repaint ticks.
        if (disposing)
            minuterie.Dispose();
        base.Dispose(disposing);
    }
}
