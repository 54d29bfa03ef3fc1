/*
 * Pill-shaped toggle button that shows an icon and text in colours that depend on three state
 * flags. Each flag setter repaints only when the value changes, and changing Text resizes the
 * control to fit the text. PaintContent scales every measure by f and draws the frame, a
 * circular-arrow or bulb icon, the label, and a blue dot when Nouveau is set. The font is disposed
 * when the control is disposed.
 */
using System;
using System.ComponentModel;
using Drawing2D = System.Drawing.Drawing2D;
using System.Drawing;
using System.Windows.Forms;
using Palette2 = App.Planning.Palette2;
using ProviderIcons2 = ClaudeRunner.ProviderIcons2;
using SettingsPanel = AiSelection.SettingsPanel;
using StringResources = Resources.StringResources;
using ZoomState = Domain.ZoomState;

namespace App.Controls;

internal sealed class StatusToggle : App.Drawing.HoverableControl
{
  private bool allume, enPause, nouveau;
  
  private readonly Font police = new(StringResources.GetString162(), 8.5f);
  
  public StatusToggle()
  {
    Disposed += Liberer;
  }
  
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
  
  public string Icone { get; set; } = StringResources.Gp();
  
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
  
  public bool Allume
  {
    get => allume;
    
    set
    {
      if (allume == value) return;
      
      allume = value;
      Invalidate();
    }
  }
  
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
  
  public bool EnPause
  {
    get => enPause;
    
    set
    {
      if (enPause == value) return;
      
      enPause = value;
      Invalidate();
    }
  }
  
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
  
  public bool Nouveau
  {
    get => nouveau;
    
    set
    {
      if (nouveau == value) return;
      
      nouveau = value;
      Invalidate();
    }
  }
  
  
  protected override void OnTextChanged(EventArgs e)
  {
    base.OnTextChanged(e);
    // Width follows the text: its measured width plus 40 scaled units for the icon and margins.
    Width = TextRenderer.MeasureText(Text, police, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + ZoomState.ScaleValue(40);
    Invalidate();
  }
  
  
  protected override void PaintContent(Graphics e, float f)
  {
    // The pill is at most 21 scaled units tall; at f = 1, a height of 30 gives 21 and a height of
    // 20 gives 16.
    var hauteur = Math.Min(Height - 4f * f, 21f * f);
    // The extra 0.5 puts the 1-pixel border on pixel centres; the frame is centred vertically.
    var cadre = new RectangleF(3f * f + 0.5f, (Height - hauteur) / 2f, Width - 6f * f - 1f, hauteur);
    Color coulTexte;
    using (var chemin = ProviderIcons2.CreateRoundedPath(cadre, hauteur / 2f))
    {
      // A green fill appears only when on and not paused; a paused or off toggle gets a grey fill
      // only on hover.
      if (Allume && !EnPause) { using var fond = new SolidBrush(Survol ? Color.FromArgb(38, 68, 42) : Color.FromArgb(30, 52, 34)); e.FillPath(fond, chemin); }
      else if (Survol) { using var fond = new SolidBrush(Color.FromArgb(44, 45, 51)); e.FillPath(fond, chemin); }
      using var bord = new Pen(Allume ? Color.FromArgb(67, 160, 71) : Color.FromArgb(Survol ? 110 : 78, Survol ? 112 : 80, Survol ? 120 : 88), 1f);
      e.DrawPath(bord, chemin);
      // Bright green when active, muted green when on but paused, otherwise the base Teinte.
      coulTexte = Allume && !EnPause ? Color.FromArgb(95, 208, 104) : Allume ? Color.FromArgb(150, 200, 155) : Teinte;
    }
    var pictogramme = new RectangleF(cadre.X + 8f * f, cadre.Y + (hauteur - 12f * f) / 2f, 10f * f, 12f * f);
    using (var trait = new Pen(coulTexte, 1.3f * f) { StartCap = Drawing2D.LineCap.Round, EndCap = Drawing2D.LineCap.Round, LineJoin = Drawing2D.LineJoin.Round })
    {
      if (Icone == StringResources.Gq())
      {
        var rayon = 5f * f;
        var c = new PointF(pictogramme.X + pictogramme.Width / 2f, pictogramme.Y + pictogramme.Height / 2f);
        // The arc starts at -60 degrees and sweeps 300, leaving a gap, and the arrowhead is drawn
        // at the arc's starting point.
        e.DrawArc(trait, c.X - rayon, c.Y - rayon, rayon * 2f, rayon * 2f, -60f, 300f);
        var extremite = new PointF(c.X + rayon * MathF.Cos(-MathF.PI / 3f), c.Y + rayon * MathF.Sin(-MathF.PI / 3f));
        e.DrawLines(trait, [new(extremite.X - 3.2f * f, extremite.Y - 0.6f * f), extremite, new(extremite.X + 0.4f * f, extremite.Y + 3.2f * f)]);
      }
      else SettingsPanel.DrawBulbIcon(e, trait, pictogramme, f);
    }
    TextRenderer.DrawText(e, Text, police, new Rectangle((int)(pictogramme.Right + 6f * f), (int)cadre.Y, (int)(cadre.Right - pictogramme.Right - 6f * f), (int)hauteur), coulTexte, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    // The dot sits on the frame's top-right corner, just above its top edge.
    if (Nouveau) using (var pastille = new SolidBrush(Palette2.Bleu)) e.FillEllipse(pastille, cadre.Right - 7f * f, cadre.Y - 1f * f, 7f * f, 7f * f);
  }
  
  
  private void Liberer(object? sender, EventArgs e) => police.Dispose();
}
