using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App.Planning;

namespace Animation;

/// <summary>
/// Le témoin de la conversation : une boule dont la couleur dit l'état de l'assistant (au repos, à
/// l'écoute, en réflexion, en train de parler, en veille) et dont la taille suit le niveau du son.
/// </summary>
internal sealed class AssistantOrb : Control
{
    public enum OrbState
    {
        Repos,
        Ecoute,
        Reflexion,
        Parole,
        Veille,
    }

    private OrbState etat = OrbState.Repos;
    private float niveauLisse;
    private readonly System.Windows.Forms.Timer pas = new() { Interval = 40 };
    private readonly System.Diagnostics.Stopwatch montre = System.Diagnostics.Stopwatch.StartNew();

    public AssistantOrb()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        pas.Tick += (_, _) => Avancer();
    }

    /// <summary>Le niveau du son (0 à 1 environ) lu à chaque image ; sans lui la boule ne bat que de son propre souffle.</summary>
    public Func<float>? Niveau { get; set; }

    public OrbState EtatActuel
    {
        get => etat;
        set
        {
            if (etat == value)
                return;
            etat = value;
            Invalidate();
        }
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        pas.Enabled = Visible;
    }

    private void Avancer()
    {
        if (!Visible || IsDisposed)
            return;
        float cible = etat is OrbState.Ecoute or OrbState.Parole or OrbState.Veille ? Math.Clamp(Niveau?.Invoke() ?? 0f, 0f, 1f) : 0f;
        // The level eases toward its target so the orb does not flicker on every sample.
        niveauLisse += (cible - niveauLisse) * 0.35f;
        Invalidate();
    }

    private Color Teinte => etat switch
    {
        OrbState.Ecoute => Palette2.Rouge,
        OrbState.Reflexion => Palette2.Bleu,
        OrbState.Parole => Palette2.Vert,
        OrbState.Veille => Palette2.Orange,
        _ => Palette2.Gris,
    };

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        float t = (float)montre.Elapsed.TotalSeconds;
        float maximum = Math.Max(4f, Math.Min(Width, Height) / 2f - 2f);
        // Thinking turns a slow breath, the other active states follow the sound level.
        float souffle = etat == OrbState.Reflexion ? 0.08f * (float)Math.Sin(t * 4) : 0f;
        float rayon = maximum * Math.Clamp(0.55f + 0.45f * niveauLisse + souffle, 0.3f, 1f);
        var centre = new PointF(Width / 2f, Height / 2f);
        using (var halo = new SolidBrush(Color.FromArgb(50, Teinte)))
            e.Graphics.FillEllipse(halo, centre.X - maximum, centre.Y - maximum, maximum * 2, maximum * 2);
        using (var boule = new SolidBrush(Teinte))
            e.Graphics.FillEllipse(boule, centre.X - rayon, centre.Y - rayon, rayon * 2, rayon * 2);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            pas.Dispose();
        base.Dispose(disposing);
    }
}
