/*
 * A color picker panel: the constructor adds a neutral swatch, then one swatch per palette entry,
 * and each swatch is a self-painted control that keeps a reference back to the panel. Clicking a
 * swatch sets Choisie, which makes every swatch repaint, and then raises Change. All tooltips
 * share one ToolTip, which is disposed along with the panel.
 */
using System.ComponentModel;
using App.Planning;
using IdeaBoard2;

namespace App.Drawing;

/// <summary>Sélecteur de couleur : une pastille par couleur de la palette, plus la clé neutre.</summary>
internal sealed class ColorPalette : FlowLayoutPanel
{
    private string? choisie;

    /// <summary>Couleur sélectionnée, null pour la clé neutre.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? Choisie
    {
        get => choisie;
        set
        {
            choisie = value;
            // Every swatch must repaint, because each one decides whether it draws the ring by
            // comparing its own key with Choisie.
            foreach (Control control in Controls)
            {
                control.Invalidate();
            }
        }
    }

    public event Action? Change;

    private readonly ToolTip bulles = new();

    public ColorPalette(string? cle)
    {
        // A key that FindColor does not recognise falls back to null, so the neutral swatch starts
        // selected.
        choisie = LanguageIcons.FindColor(cle) is not null ? cle : null;
        AutoSize = true;
        WrapContents = false;
        Margin = new Padding(0, 0, 0, 6);
        AddSwatch(null, "Couleurneutre", null);
        foreach ((string Cle, string Nom, Color Couleur) in LanguageIcons.Palette)
        {
            AddSwatch(Cle, Nom, Couleur);
        }

        // The shared ToolTip is not a child control, so it is disposed here by hand.
        Disposed += DisposeToolTips;
    }

    private void AddSwatch(string? cle, string nom, Color? couleur)
    {
        ColorSwatch pastille = new(this, cle, couleur);
        bulles.SetToolTip(pastille, Translator.Translate(nom));
        Controls.Add(pastille);
    }

    private void DisposeToolTips(object? sender, EventArgs e)
    {
        bulles.Dispose();
    }

    /// <summary>Pastille de couleur, cercle barré pour la clé neutre, entourée d'un anneau
    /// blanc quand elle est choisie.</summary>
    private sealed class ColorSwatch : Control
    {
        private readonly ColorPalette choix;
        private readonly string? cle;
        private readonly Color? couleur;
        private bool survol;

        public ColorSwatch(ColorPalette palette, string? cle, Color? couleur)
        {
            choix = palette;
            this.cle = cle;
            this.couleur = couleur;
            Size = new Size(30, 30);
            Margin = new Padding(0, 0, 4, 0);
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            survol = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            survol = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // Choisie is set before Change is raised, so handlers read the new value; clicking the
            // swatch that is already selected still raises Change.
            choix.Choisie = cle;
            choix.Change?.Invoke();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graph = e.Graphics;
            // With UserPaint the control draws every pixel itself, so it first clears to the
            // parent's background, or to Palette2.Fond when there is no parent.
            graph.Clear(Parent?.BackColor ?? Palette2.Fond);
            graph.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            bool selectionnee = choix.Choisie == cle;
            // Hover or selection enlarges the disc: on a 30 px swatch, a margin of 3 gives a 23×23
            // rectangle and a margin of 5 gives 19×19.
            float marge = selectionnee || survol ? 3 : 5;
            RectangleF rect = new(marge, marge, Width - (2 * marge) - 1, Height - (2 * marge) - 1);
            if (couleur is Color teinte)
            {
                using SolidBrush brosse = new(teinte);
                graph.FillEllipse(brosse, rect);
            }
            else
            {
                // Clé neutre, cercle barré.
                using Pen crayon = new(Palette2.TexteDiscret, 1.5f);
                graph.DrawEllipse(crayon, rect);
                // The slash runs from bottom-left to top-right, inset by 4 px inside the circle.
                graph.DrawLine(crayon, rect.Left + 4, rect.Bottom - 4, rect.Right - 4, rect.Top + 4);
            }

            if (selectionnee)
            {
                // Anneau net autour de la couleur sélectionnée.
                using Pen anneau = new(Color.White, 2);
                // A 26×26 ring at offset 1.5 sits just outside the enlarged 23×23 disc that starts
                // at 3.
                graph.DrawEllipse(anneau, 1.5f, 1.5f, Width - 4, Height - 4);
            }
        }
    }
}
