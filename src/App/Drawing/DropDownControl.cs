/*
 * Draws a custom dropdown as a rounded pill sized to its current label, plus a chevron, with
 * optional side text. It shows no list itself. A click inside the pill, Enter or Space raises
 * Ouvrir for a handler to act on, and SelectIndex updates Index and raises Choisi. Every property
 * setter invalidates, so any change repaints. Zone recomputes the pill bounds on each mouse move,
 * click and paint, so hit testing and drawing always agree.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App.Planning;
using ClaudeRunner;
using IdeaBoard2;
using Resources;

namespace App.Drawing;

/// <summary>
/// Liste déroulante stylisée (pilule arrondie + chevron + libellé), avec un texte facultatif affiché à sa droite.
/// Composant WinForms dessiné dans OnPaint.
/// </summary>
internal sealed class DropDownControl : Control
{
	/// <summary>
	/// The static fonts are shared by every instance and never disposed.
	/// </summary>
	private static readonly Font Police = new(StringResources.GetString164(), 9f);
	private static readonly Font PoliceRemplace = new(StringResources.GetString162(), 9f);
	private static readonly Color Bord = Color.FromArgb(58, 60, 68);
	public static readonly Color BleuPuissance = Color.FromArgb(120, 200, 255);
	/// <summary>
	/// True only while the pointer is over the pill, not the whole control; it drives the fill and
	/// border colours.
	/// </summary>
	private bool survol;

	/// <summary>Libellés proposés.</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string[] Elements
	{
		get; set
		{
			field = value; Invalidate();
		}
	} = [];

	/// <summary>Élément actuel : index dans <see cref="Elements"/>, ou -1 pour le libellé libre.</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public int Index
	{
		// Setting Index directly neither validates nor raises Choisi; an out-of-range value just
		// shows the fallback label.
		get; set
		{
			field = value; Invalidate();
		}
	} = -1;

	/// <summary>Libellé affiché quand <see cref="Index"/> ne désigne aucun élément.</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string? Autre
	{
		get; set
		{
			field = value; Invalidate();
		}
	}

	/// <summary>Texte facultatif affiché à droite de la pilule ; quand il est présent, le libellé principal est grisé.</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string? Remplace
	{
		get; set
		{
			field = value; Invalidate();
		}
	}

	/// <summary>Ouverture de la fenêtre de choix (clic, Entrée ou Espace).</summary>
	public event Action? Ouvrir;

	/// <summary>Sélection d'un élément de la liste.</summary>
	public event Action<int>? Choisi;

	public DropDownControl()
	{
		SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
		Cursor = Cursors.Hand;
		TabStop = true;
	}

	/// <summary>
	/// Out-of-range and unchanged values are ignored, so Choisi fires only on a real change; with
	/// three elements, SelectIndex(3) does nothing.
	/// </summary>
	public void SelectIndex(int valeur)
	{
		if (valeur < 0 || valeur >= Elements.Length || valeur == Index) return;
		Index = valeur;
		Choisi?.Invoke(valeur);
	}

	/// <summary>
	/// Scales from 96 DPI; at 144 DPI, Echelle(42) gives 63.
	/// </summary>
	private float Echelle(float valeurRelative) => valeurRelative * this.ScreenDpi / 96f;

	/// <summary>
	/// Falls back to Autre, then to a translated default when Autre is null.
	/// </summary>
	private string Texte => Index < 0 || Index >= Elements.Length ? Autre ?? Translator.Translate(StringResources.JA()) : Elements[Index];

	private RectangleF Zone()
	{
		// A Graphics is created and disposed on every call, which is needed because measurement
		// depends on the current DPI and text.
		using var graphique = CreateGraphics();
		var mesure = TextRenderer.MeasureText(graphique, Texte, Police, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
		// The extra 42 scaled units cover the 12 left inset and the chevron area; 80 px of text at
		// 96 DPI gives a 122 px pill unless the control is narrower.
		float largeurLibre = mesure.Width + Echelle(42);
		// The half-pixel offsets keep the 1 px border inside the control bounds.
		return new(0.5f, 0.5f, Math.Min(Width - 1.5f, largeurLibre), Height - 1.5f);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		// The cursor becomes a hand only over the pill, and a repaint happens only when the hover
		// state flips, not on every move.
		bool nouveauSurvol = Zone().Contains(e.Location);
		Cursor = nouveauSurvol ? Cursors.Hand : Cursors.Default;
		if (nouveauSurvol != survol) { survol = nouveauSurvol; Invalidate(); }
	}

	protected override void OnMouseLeave(EventArgs e)
	{
		base.OnMouseLeave(e);
		survol = false;
		Invalidate();
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		base.OnMouseUp(e);
		if (e.Button == MouseButtons.Left && Zone().Contains(e.Location)) Ouvrir?.Invoke();
	}

	/// <summary>
	/// Declaring Enter and Space as input keys makes them reach OnKeyDown instead of being consumed
	/// by the form.
	/// </summary>
	protected override bool IsInputKey(Keys keyData) => keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		if (e.KeyCode is Keys.Enter or Keys.Space) Ouvrir?.Invoke();
	}

	/// <summary>
	/// The border colour depends on Focused, so focus changes must repaint.
	/// </summary>
	protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }

	protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		g.Clear(BackColor);
		g.SmoothingMode = SmoothingMode.AntiAlias;
		var zone = Zone();
		// A radius of half the height gives fully round ends.
		using (var trajet = ProviderIcons2.CreateRoundedPath(zone, zone.Height / 2f))
		using (var fond = new SolidBrush(survol ? Color.FromArgb(48, 50, 56) : Color.FromArgb(28, 29, 33)))
		{
			g.FillPath(fond, trajet);
			// Focus takes precedence over hover, and hover over the default border.
			using var contour = new Pen(Focused ? Palette2.Bleu : survol ? Color.FromArgb(96, 98, 106) : Bord);
			g.DrawPath(contour, trajet);
		}

		// The label starts 12 scaled units in and leaves 28 for the chevron side; EndEllipsis
		// trims it when the pill is capped at the control width.
		var texte = Rectangle.Round(new RectangleF(zone.Left + Echelle(12), 0, zone.Width - Echelle(28), Height));
		TextRenderer.DrawText(g, Texte, Police, texte, Remplace is null ? Color.White : Palette2.TexteDiscret, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

		// The downward chevron sits 14 scaled units from the pill's right edge, 7 wide and 3.6
		// tall.
		float flecheX = zone.Right - Echelle(14), centreY = Height / 2f;
		using (var flechePilote = new Pen(Palette2.TexteDiscret, Math.Max(1f, Echelle(1.4f))) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
			g.DrawLines(flechePilote, [new PointF(flecheX - Echelle(3.5f), centreY - Echelle(1.8f)), new PointF(flecheX, centreY + Echelle(1.8f)), new PointF(flecheX + Echelle(3.5f), centreY - Echelle(1.8f))]);
		// The side text starts 8 scaled units past the pill, and its width is clamped to zero when
		// no space remains.
		if (Remplace is not null)
			TextRenderer.DrawText(g, StringResources.Ja() + Remplace, PoliceRemplace, Rectangle.Round(new RectangleF(zone.Right + Echelle(8), 0, Math.Max(0, Width - zone.Right - Echelle(8)), Height)), BleuPuissance, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
	}
}
