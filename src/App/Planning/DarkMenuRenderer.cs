/*
 * Draws WinForms menus in a dark theme: the renderer hands a custom color table to the
 * professional renderer base and overrides how text, arrows and checks are painted. Item text is
 * colored by enabled state and translated, unless the item opts out through the TelQuel tag. The
 * color table uses one dark fill for backgrounds, one gray for borders and separators, and the
 * selection color for hovered and pressed items.
 */
using System.Windows.Forms;
using IdeaBoard2;
namespace App.Planning;
internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer {
 static readonly System.Drawing.Color Grise = System.Drawing.Color.FromArgb(110, 110, 116);
 public DarkMenuRenderer() : base(new DarkColorTable()) {}
 protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs aa) {
  aa.TextColor = aa.Item.Enabled ? Palette2.Texte : Grise;
  // Tag is compared by reference, so only items whose Tag is TelQuel keep their text untranslated.
  if (aa.Item.Tag != TelQuel) aa.Text = Translator.Translate(aa.Text); base.OnRenderItemText(aa); }
 protected override void OnRenderArrow(ToolStripArrowRenderEventArgs aa) {
  // With a null Item, null == false is false, so the arrow gets TexteDiscret.
  aa.ArrowColor = aa.Item?.Enabled == false ? Grise : Palette2.TexteDiscret; base.OnRenderArrow(aa); }
 // Coche : pastille verte + check vert → survolée ou non, l'état reste lisible.
 protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs aa) {
  // Grows the box by 2 px per side, so a 16x16 image area becomes 20x20.
  System.Drawing.Rectangle r = System.Drawing.Rectangle.Inflate(aa.ImageRectangle, 2, 2);
  aa.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
  // Alpha 60 of 255 leaves the fill translucent over the item background.
  using (var pinceau = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(60, Palette2.Vert))) aa.Graphics.FillRectangle(pinceau, r);
  using var stylo = new System.Drawing.Pen(Palette2.Vert, 2f);
  // The tick is placed by fractions of r; for a 20x20 box at the origin, the points are
  // (4.8,10.4), (8.6,14.4) and (15.6,6).
  aa.Graphics.DrawLines(stylo, [
   new System.Drawing.PointF(r.X + r.Width * 0.24f, r.Y + r.Height * 0.52f),
   new System.Drawing.PointF(r.X + r.Width * 0.43f, r.Y + r.Height * 0.72f),
   new System.Drawing.PointF(r.X + r.Width * 0.78f, r.Y + r.Height * 0.30f)]);
 }
 /// <summary>
 /// Only this object's identity matters, as a marker for Tag.
 /// </summary>
 public static readonly object TelQuel = new();
}
internal sealed class DarkColorTable : ProfessionalColorTable {
 /// <summary>
 /// Survol is read from Palette2 once, when the type is initialized.
 /// </summary>
 static readonly System.Drawing.Color Fond = System.Drawing.Color.FromArgb(36, 36, 40), Bord = System.Drawing.Color.FromArgb(72, 72, 80), Survol = Palette2.Selection;
 public override System.Drawing.Color ToolStripDropDownBackground => Fond; public override System.Drawing.Color ImageMarginGradientBegin => Fond; public override System.Drawing.Color ImageMarginGradientMiddle => Fond; public override System.Drawing.Color ImageMarginGradientEnd => Fond;
 public override System.Drawing.Color MenuBorder => Bord; public override System.Drawing.Color MenuItemBorder => Survol;
 public override System.Drawing.Color MenuItemSelected => Survol; public override System.Drawing.Color MenuItemSelectedGradientBegin => Survol; public override System.Drawing.Color MenuItemSelectedGradientEnd => Survol;
 public override System.Drawing.Color MenuItemPressedGradientBegin => Survol; public override System.Drawing.Color MenuItemPressedGradientMiddle => Survol; public override System.Drawing.Color MenuItemPressedGradientEnd => Survol;
 public override System.Drawing.Color SeparatorDark => Bord; public override System.Drawing.Color SeparatorLight => Fond;
 public override System.Drawing.Color CheckBackground => Fond; public override System.Drawing.Color CheckSelectedBackground => Survol; public override System.Drawing.Color CheckPressedBackground => Survol; }
