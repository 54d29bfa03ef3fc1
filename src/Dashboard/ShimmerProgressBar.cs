/*
 * Draws a rounded quota bar whose fill is a vertical gradient from a lightened shade down to the
 * given colour, with a white sparkle sweeping across it. A 40 ms timer only asks for repaints near
 * the start of each 4-second cycle. OnPaint derives the sparkle position from the shared
 * stopwatch. Disposing the control also disposes the timer.
 */
using App.Planning;
using ClaudeRunner;
using IdeaBoard2;
using Resources;

namespace Dashboard;

/// <summary>Barre de progression des quotas style <c>claude.ai/settings/usage</c> : un trait
/// lisse en dégradé, traversé à intervalle régulier par une lueur d'étincelle.</summary>
internal sealed class ShimmerProgressBar : Control
{
  private double valeur;
  private Color couleur = Palette2.Vert;
  private readonly System.Windows.Forms.Timer minuterie = new() { Interval = 40 };
  private readonly System.Diagnostics.Stopwatch horloge = System.Diagnostics.Stopwatch.StartNew();
  private const double Periode = 4;
  private const double Passage = 1.1;

  public ShimmerProgressBar()
  {
    SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
      | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    minuterie.Tick += OnTick;
    minuterie.Start();
    Disposed += OnDisposed;
  }

  public void SetValueAndColor(double Percentage, Color Couleur)
  {
    // Values outside 0–100 are clamped, so a bar never overflows the track.
    valeur = Math.Clamp(Percentage, 0, 100); couleur = Couleur; Invalidate();
  }

  protected override void OnPaint(PaintEventArgs E)
  {
    var Graphics = E.Graphics;
    Graphics.Clear(Parent?.BackColor ?? Palette2.FondBloc);
    Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

    float cornerRadius = Height / 2f;
    using (var trackBrush = new SolidBrush(Palette2.Piste))
    using (var trackPath = PathHelper.CreateRoundedRect(new RectangleF(0, 0, Width - 0.5f, Height - 0.5f), cornerRadius))
      Graphics.FillPath(trackBrush, trackPath);

    var meterFillWidth = (float)(Width * valeur / 100.0);
    // Below one pixel of fill, only the empty track is drawn.
    if (meterFillWidth < 1) return;

    // The fill is at least Height wide so its rounded ends still form a full pill at small values.
    var rect = new RectangleF(0, 0, Math.Max(meterFillWidth, Height) - 0.5f, Height - 0.5f);
    using var fillPath = PathHelper.CreateRoundedRect(rect, cornerRadius);
    using (var gradient = new System.Drawing.Drawing2D.LinearGradientBrush(
      new RectangleF(0, -1, 1, Height + 2), Blend(couleur, Color.White, 0.28), couleur, 90f))
      Graphics.FillPath(gradient, fillPath);

    if (!ModuleRegistry.IsModuleAllowed(StringResources.Fa())
      || !EffectCatalog.IsAnimationAllowed(StringResources.GD())) return;
    // Elapsed 4.55 s gives 0.55 / 1.1 = 0.5, which puts the sparkle halfway across. Elapsed 5.55 s
    // gives 1.41, so no sparkle is drawn.
    double phase = horloge.Elapsed.TotalSeconds % Periode / Passage;
    if (phase >= 1) return;
    // The band's centre runs from −30 to Width + 30, so the 60-pixel glow enters and leaves fully.
    var sparkleX = (float)(-30 + phase * (rect.Width + 60));
    Graphics.SetClip(fillPath);
    using var sparkle = new System.Drawing.Drawing2D.LinearGradientBrush(
      new RectangleF(sparkleX - 30, 0, 60, Height), Color.Transparent, Color.Transparent, 0f);
    sparkle.InterpolationColors = new System.Drawing.Drawing2D.ColorBlend
    {
      Colors = [Color.FromArgb(0, Color.White), Color.FromArgb(110, Color.White),
        Color.FromArgb(0, Color.White)],
      Positions = [0, 0.5f, 1]
    };
    Graphics.FillRectangle(sparkle, sparkleX - 30, 0, 60, Height);
    Graphics.ResetClip();
  }

  /// <summary>
  /// With T = 0.28, a red of 100 becomes 100 + 155 × 0.28 = 143. The result is always opaque.
  /// </summary>
  private static Color Blend(Color a, Color b, double T) => Color.FromArgb(
    (int)(a.R + (b.R - a.R) * T), (int)(a.G + (b.G - a.G) * T), (int)(a.B + (b.B - a.B) * T));

  private void OnTick(object? Automatique, EventArgs Evenement)
  {
    if (!Visible || valeur <= 0 || FreezeMonitor.EnPause) return;
    // The extra 0.1 s allows one repaint after the sweep ends, which erases the last sparkle
    // frame.
    if (ModuleRegistry.IsModuleAllowed(StringResources.Fa())
      && EffectCatalog.IsAnimationAllowed(StringResources.GD())
      && horloge.Elapsed.TotalSeconds % Periode < (Passage + 0.1)) Invalidate();
  }

  private void OnDisposed(object? Automatique, EventArgs Evenement) => minuterie.Dispose();
}
