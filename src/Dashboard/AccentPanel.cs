/*
 * Card-style panel that stacks its children vertically and paints its own background: a rounded,
 * outlined card in a fixed dark fill with a short colored stripe near the left edge.
 */
using App.Planning;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Dashboard
{
    // FlowLayoutPanel arrondi + liseré latéral de teinte.
    // Teinte = la couleur "propriétaire" de la carte. Défaut = Bleu.
    internal sealed class AccentPanel : FlowLayoutPanel
    {
        /// <summary>
        /// Hidden from designer serialization, so Teinte is never written into designer code;
        /// setting it does not itself trigger a repaint.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color Teinte { get; set; } = Palette2.Bleu;

        public AccentPanel()
        {
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.FromArgb(36, 37, 42);
            // The left padding of 22 keeps children clear of the stripe, which spans x 9 to 13.
            Padding = new Padding(22, 12, 16, 10);
            Margin = new Padding(0, 0, 0, 12);
            // ResizeRedraw repaints everything on resize so the rounded outline follows the new
            // size.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
        }

        protected override void OnPaintBackground(PaintEventArgs aa)
        {
            // PaintBackground peut etre appele avec des dimensions degradees pendant la
            // construction/redimensionnement -> ArgumentException. Garde defensive.
            try
            {
                // Corners outside the rounded path take the parent's color, or Palette2.Fond when
                // there is no parent.
                Graphics g = aa.Graphics; g.Clear(Parent?.BackColor ?? Palette2.Fond);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The half-pixel inset puts the 1-pixel outline on pixel centers; a 200-wide panel
                // gives a 198.5-wide path starting at 0.5.
                using (GraphicsPath gp = IdeaBoard2.PathHelper.CreateRoundedRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 8))
                using (SolidBrush bg = new SolidBrush(BackColor))
                using (Pen p = new Pen(Color.FromArgb(34, 255, 255, 255)))
                {
                    g.FillPath(bg, gp); g.DrawPath(p, gp);
                    // Liseré de teinte sur le bord gauche
                    using (GraphicsPath liseré = IdeaBoard2.PathHelper.CreateRoundedRect(new RectangleF(9, 14, 4, 20), 2))
                    using (SolidBrush pb = new SolidBrush(Teinte)) g.FillPath(pb, liseré);
                }
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
        }
    }
}
