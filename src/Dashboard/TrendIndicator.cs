using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Resources;

namespace Dashboard;

/// <summary>
/// Petit signe placé devant l'estimation d'une carte : un texte coloré, ou un zigzag bleu.
/// En en-tête, le signe est décalé à gauche et sans trait de séparation.
/// </summary>
internal sealed class TrendIndicator : Control
{
    private const int Trait = 3;    // abscisse du trait de séparation
    private const int Decalage = 9; // décalage horizontal du signe

    private string? signe;
    private Color couleur;
    private bool enTete;

    public TrendIndicator()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint, true);
        Size = new Size(31, 16);
        // The indicator stays hidden until SetSign receives a non-null sign.
        Visible = false; // caché tant qu'aucun signe n'est donné
    }

    public void SetSign(string? texteSigne, Color couleurSigne)
    {
        signe = texteSigne;
        couleur = couleurSigne;
        // A null sign hides the control. OnPaint also draws nothing in that case.
        Visible = signe != null;
        Invalidate();
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool EnTete
    {
        get => enTete;
        // In header mode the control is 9 px narrower, matching the left shift applied when
        // painting.
        set { enTete = value; Width = value ? 22 : 31; }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (signe is null) return;
        var g = e.Graphics;
        // Header mode shifts the drawing 9 px left and skips the separator line.
        if (enTete)
            g.TranslateTransform(-Decalage, 0);
        else using (var bord = new Pen(Separation))
            g.DrawLine(bord, Trait, 2, Trait, 14);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // One specific sign string is drawn as the blue zigzag. Every other string is drawn as
        // text.
        if (signe == StringResources.awm())
        {
            foreach (var (brins, largeur) in Zs)
                using (var stylo = new Pen(Bleu, largeur) { LineJoin = LineJoin.Round,
                                                            StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLines(stylo,
                    new[] { new PointF(11 + brins[0], 8 + brins[1]), new PointF(11 + brins[2], 8 + brins[3]),
                            new PointF(11 + brins[4], 8 + brins[5]), new PointF(11 + brins[6], 8 + brins[7]) });
        }
        else TextRenderer.DrawText(g, signe!, Font, new Point(Decalage, 0), couleur);
    }

    // Zigzag bleu : quatre sommets (x, y) par trait, puis l'épaisseur du trait.
    private static readonly (float[] Brins, float Largeur)[] Zs =
    [
        ([0, 0, 6, 0, 0, 7, 6, 7], 1.8f),
        ([7.5f, -3, 11.5f, -3, 7.5f, 2, 11.5f, 2], 1.5f),
        ([13, -6, 16, -6, 13, -2.5f, 16, -2.5f], 1.3f),
    ];

    private static readonly Color Bleu = Color.FromArgb(110, 170, 255);
    private static readonly Color Separation = Color.FromArgb(85, 88, 95);
}
