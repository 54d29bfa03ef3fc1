/*
 * Paints one numbered step of a vertical progress list and hosts a child action button and a
 * hidden link. Update is the single entry point for state: it translates the status text, starts
 * or drops the elapsed-time stopwatch, shows or hides the child controls, repositions them, and
 * requests a repaint. OnPaint draws the connector to the next step, a bullet whose look depends on
 * TaskState, the title and the status text. While the state is EnCours, OnPaint also draws an arc
 * whose angle and the displayed seconds come from the stopwatch.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App.Planning;
using ClaudeRunner;
using IdeaBoard2;
using Resources;

namespace Dashboard;

// Une etape de la colonne de droite : puce numerotee + titre + texte d'etat + lien complementaire
// + un bouton d'action qui peut etre cache.
internal sealed class StatusRow : Control
{
    private static readonly Font PoliceTitre = new Font(StringResources.GetString164(), 11.5f);
    private static readonly Font PoliceEtat = new Font(StringResources.GetString162(), 9.5f);
    private static readonly Font PoliceNumero = new Font(StringResources.GetString164(), 9.5f);
    private static readonly Color Vert = Color.FromArgb(95, 208, 104);

    // Derniere ligne ou non (pas de trait de progression en dessous)
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public bool Derniere {
        // This value is set only at creation. When false, a connector line is drawn below the
        // bullet toward the next row.
        get;
        init;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public string Titre {
        get
        {
            return titre;
        }
        set
        {
            if (titre != value)
            {
                titre = value;
                Invalidate();
            }
        }
    }

    public Button Bouton {
        get;
    }

    public LinkLabel Lien {
        get;
    }

    /// <summary>
    /// This is the number shown inside the bullet unless the step is done.
    /// </summary>
    private readonly int numero;

    private string texte = StringResources.GetString138();

    /// <summary>
    /// The stopwatch is non-null only while the state is EnCours; it drives both the rotating arc
    /// and the seconds shown.
    /// </summary>
    private Stopwatch depuis;

    public TaskState Etat {
        get;
        private set;
    } = TaskState.Attente;


    private string titre = StringResources.GetString138();

    public StatusRow(int numero)
    {
        this.numero = numero;
        base.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Palette2.Fond;
        // The button starts with an empty label and a no-op handler. Update sets its text and
        // visibility.
        Bouton = Palette2.CreateBarButton(StringResources.GetString138(), 140, delegate { });
        Bouton.Margin = Padding.Empty;
        Lien = new LinkLabel
        {
            Text = Translator.Translate(StringResources.afW()),
            AutoSize = true,
            LinkColor = Palette2.TexteDiscret,
            ActiveLinkColor = Palette2.Texte,
            LinkBehavior = LinkBehavior.HoverUnderline,
            BackColor = Palette2.Fond,
            Font = new Font(StringResources.GetString162(), 9f),
            Visible = false
        };
        // Both children are added once here and are later only shown, hidden, moved or relabelled.
        base.Controls.AddRange(new Control[2] { Bouton, Lien });
    }

    // `bouton` est le libelle du bouton ; `null` le masque. `lien` controle l'affichage du
    // LinkLabel sous le texte.
    public void Update(TaskState etat, string texteEtat, string bouton = null, bool actif = true, bool lien = false)
    {
        // The text is translated first, so the comparison below is made against the translated
        // text stored by the previous call.
        texteEtat = Translator.Translate(texteEtat);
        if (etat == TaskState.EnCours)
        {
            // The timer restarts when the step enters EnCours or its text changes while running.
            // Repeated calls with the same state and text keep counting from the first one.
            if (Etat != TaskState.EnCours || texte != texteEtat || depuis == null)
            {
                depuis = Stopwatch.StartNew();
            }
        }
        else
        {
            depuis = null;
        }
        Etat = etat;
        texte = texteEtat;
        // A null label hides the button and leaves its previous text untouched. Enabled is applied
        // even when the button is hidden.
        Bouton.Visible = bouton != null;
        if (bouton != null)
        {
            Bouton.Text = Translator.Translate(bouton);
        }
        Bouton.Enabled = actif;
        Lien.Visible = lien;
        // The children are repositioned before the repaint because the title width depends on
        // whether the button is visible.
        PlacerControles();
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        PlacerControles();
    }

    private void PlacerControles()
    {
        float k = this.ScreenDpi / 96f;
        int Px(float valeur) => (int)Math.Round(valeur * k);
        // The button is anchored to the right edge at 150×34 units. The link sits at y = 72, just
        // under the status text box, which spans y = 34 to 72.
        Bouton.Bounds = new Rectangle(base.Width - Px(150f), Px(2f), Px(150f), Px(34f));
        Lien.Location = new Point(Px(46f), Px(72f));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.Clear(BackColor);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        float k = this.ScreenDpi / 96f;
        int Px(float valeur) => (int)Math.Round(valeur * k);
        PointF centre = new PointF(16f * k, 19f * k);
        float rayon = 13f * k;
        if (!Derniere)
        {
            using Pen pen = new Pen((Etat == TaskState.Faite) ? Color.FromArgb(46, 96, 52) : Palette2.Piste, 2f * k);
            // The line starts 5 units below the bullet and runs 2 units past the bottom edge, so
            // it reaches the border even after rounding.
            graphics.DrawLine(pen, centre.X, centre.Y + rayon + 5f * k, centre.X, base.Height + 2f * k);
        }
        // Puce numerotee
        Color color = Etat switch
        {
            TaskState.EnCours => Palette2.Orange,
            TaskState.Souci => Palette2.Rouge,
            TaskState.Bloquee => Color.FromArgb(80, 80, 80),
            _ => Palette2.TexteDiscret,
        };
        if (Etat == TaskState.Faite)
        {
            ProviderIcons2.DrawBadge(graphics, centre, rayon, Color.FromArgb(56, 142, 60));
        }
        else
        {
            using Pen pen2 = new Pen(color, 1.6f * k);
            graphics.DrawEllipse(pen2, centre.X - rayon, centre.Y - rayon, rayon * 2f, rayon * 2f);
            if (Etat == TaskState.EnCours && depuis != null)
            {
                // The arc turns at 180° per second, one full turn every 2 s. For example, 2.5 s
                // gives 450 mod 360 = 90°. Its 90° sweep only moves when something repaints the
                // row.
                float startAngle = (float)(depuis.Elapsed.TotalSeconds * 180.0 % 360.0);
                using Pen pen3 = new Pen(color, 2.6f * k)
                {
                    StartCap = LineCap.Round,
                    EndCap = LineCap.Round
                };
                graphics.DrawArc(pen3, centre.X - rayon, centre.Y - rayon, rayon * 2f, rayon * 2f, startAngle, 90f);
            }
            TextRenderer.DrawText(graphics, numero.ToString(), PoliceNumero, new Rectangle((int)(centre.X - rayon), (int)(centre.Y - rayon), (int)(rayon * 2f), (int)(rayon * 2f)), (Etat == TaskState.Attente) ? Color.FromArgb(110, 110, 110) : color, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
        int gauche = Px(46f);
        // The title and status text stop short of a visible button, leaving an 18-unit gap. With
        // width 500, k = 1 and a 150 px button, they get 500 − 46 − 168 = 286 px.
        int largeur = base.Width - gauche - (Bouton.Visible ? (Bouton.Width + Px(18f)) : 0);
        TextRenderer.DrawText(graphics, Titre, PoliceTitre, new Rectangle(gauche, Px(6f), largeur, Px(26f)), (Etat == TaskState.Attente) ? Color.FromArgb(130, 130, 130) : Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        string text;
        if (Etat == TaskState.EnCours && depuis != null)
        {
            // The elapsed seconds are truncated to a whole number (12.9 s shows 12) and inserted
            // between two resource strings after the status text.
            text = $"{texte}{StringResources.afw()}{(int)depuis.Elapsed.TotalSeconds}{StringResources.Vc()}";
        }
        else
        {
            text = texte;
        }
        Color color2 = Etat switch
        {
            TaskState.Faite => Vert,
            TaskState.Souci => Color.FromArgb(240, 120, 120),
            TaskState.EnCours => Color.FromArgb(245, 180, 100),
            TaskState.Bloquee => Color.FromArgb(110, 110, 110),
            _ => Palette2.TexteDiscret,
        };
        TextRenderer.DrawText(graphics, text, PoliceEtat, new Rectangle(gauche, Px(34f), largeur, Px(38f)), color2, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}
