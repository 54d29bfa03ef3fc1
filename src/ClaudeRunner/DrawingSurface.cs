/*
 * An editable raster canvas control that draws strokes, shapes, fills, text and selections onto
 * one bitmap sheet, Feuille, whose background color is Fond. Mouse-down sets a pressed state and
 * collects points, OnPaint previews the pending shape over the sheet, and mouse-up draws that same
 * shape into the sheet. Every committing operation first calls Enregistrer, which pushes a PNG
 * snapshot and the background color onto the undo list, so undo and redo swap whole images. A
 * selected region can be lifted into a floating bitmap, moved, and later stamped back by
 * CommitFloating, which tool changes and most document operations call first. A timer animates the
 * dashed selection border.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

using App.Planning;

using Resources;

namespace ClaudeRunner;

internal sealed class DrawingSurface : Control {

	/// <summary>
	/// Cap on stored undo snapshots; once it is exceeded the oldest entry is dropped.
	/// </summary>
	private const int EtapesMax = 50;
	public static readonly Color FondSombre = Color.FromArgb(32, 33, 36);
	public static readonly Color FondClair = Color.White;

	private DrawingTool outil;
	/// <summary>
	/// Set only when switching into Pipette from another tool, so choosing Pipette twice never
	/// stores Pipette as the tool to return to.
	/// </summary>
	private DrawingTool outilAvantPipette;
	/// <summary>
	/// Drag origin; together with courant it defines the shape that is previewed and committed.
	/// </summary>
	private Point depart;
	private Point courant;
	/// <summary>
	/// True between mouse-down and mouse-up of a drawing or rubber-band drag; OnPaint previews a
	/// shape only while it is set.
	/// </summary>
	private bool appuye;
	private Rectangle? selection;
	/// <summary>
	/// Pixels lifted from the sheet or pasted, shown at positionFlottant until CommitFloating draws
	/// them in; while non-null, its bounds replace selection as the dashed frame.
	/// </summary>
	private Bitmap? flottant;
	private Point positionFlottant;
	/// <summary>
	/// Offset of the grab point inside the floating image, so a drag keeps the same spot of the
	/// image under the cursor.
	/// </summary>
	private Point prise;
	/// <summary>
	/// True while the floating image is dragged; it takes priority over every other branch in
	/// OnMouseMove and OnMouseUp.
	/// </summary>
	private bool deplace;
	private float pointilles;
	/// <summary>
	/// Non-null while in-place text entry is open; many operations validate or cancel it before
	/// acting.
	/// </summary>
	private TextBox? saisie;
	private Point positionTexte;

	public Bitmap Feuille { get; private set; }
	public Color Fond { get; private set; }

	//  états des outils, uniques à l'objet : plusieurs éditeurs peuvent coïncider

	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public Color Couleur { get; set; }

	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public int Epaisseur { get; set; }

	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public bool Plein { get; set; }

	/// <summary>
	/// Set by each Enregistrer call and never cleared in this class, not even by undo.
	/// </summary>
	public bool Modifie { get; private set; }

	public bool PeutAnnuler => annuler.Count > 0;
	public bool PeutRefaire => refaire.Count > 0;
	public bool EcritTexte => saisie is not null;

	public event Action? Change;
	public event Action? CouleurChoisie;
	public event Action? OutilChange;

	/// <summary>
	/// Each entry holds a full PNG of the sheet and the background at that moment, so undo also
	/// restores background changes and sheet size.
	/// </summary>
	private readonly List<(byte[] Png, Color Fond)> annuler = [];
	private readonly List<(byte[] Png, Color Fond)> refaire = [];
	private readonly List<Point> trait = [];
	/// <summary>
	/// Each 120 ms tick advances the dash offset, cycling 0 to 7, and repaints only when a frame is
	/// visible.
	/// </summary>
	private readonly System.Windows.Forms.Timer fourmis = new() { Interval = 120 };

	public DrawingSurface(Image? origine, bool sombre) {
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
			| ControlStyles.UserPaint | ControlStyles.Selectable, true);
		Fond = sombre ? FondSombre : FondClair;

		//  marge de travail à droite et en bas de l'image importée
		Size feuille = origine is null ? new Size(400, 300)
			: new Size(origine.Width + 40, origine.Height + 40);
		Feuille = CreerFeuille(feuille);
		if (origine is not null) {
			using Graphics g = Graphics.FromImage(Feuille);
			g.DrawImage(origine, 0, 0, origine.Width, origine.Height);
		}
		Size = feuille;

		AllowDrop = true;
		Cursor = Cursors.Cross;
		fourmis.Tick += (_, _) => {
			pointilles = (pointilles + 1) % 8;
			if (selection is not null || flottant is not null)
				Invalidate();
		};
		fourmis.Start();
	}

	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public DrawingTool Outil {
		get => outil;
		set {
			// Any floating image and open text are committed first, because the new tool could not
			// handle them.
			CommitFloating();
			if (value == DrawingTool.Pipette && outil != DrawingTool.Pipette)
				outilAvantPipette = outil;
			if (value != DrawingTool.Selection)
				selection = null;
			outil = value;
			Cursor = value switch {
				DrawingTool.Texte => Cursors.IBeam,
				DrawingTool.Selection => Cursors.Default,
				DrawingTool.Remplir or DrawingTool.Pipette => Cursors.Hand,
				_ => Cursors.Cross
			};
			Invalidate();
			OutilChange?.Invoke();
		}
	}

	//  --- feuille -------------------------------------------------------------

	private Bitmap CreerFeuille(Size taille) {
		// Bitmap rejects zero sizes, so a request of 0×0 yields a 1×1 sheet.
		Bitmap b = new(Math.Max(1, taille.Width), Math.Max(1, taille.Height), PixelFormat.Format32bppArgb);
		using Graphics g = Graphics.FromImage(b);
		g.Clear(Fond);
		return b;
	}

	public void ChangeBackground(Color couleur) {
		// ARGB values are compared because Color equality also compares names, so a named color
		// and the same unnamed ARGB would count as different.
		if (couleur.ToArgb() == Fond.ToArgb())
			return;
		CommitFloating();
		// The snapshot comes before recoloring, so undo restores both the old pixels and the old
		// background.
		Enregistrer();
		BitmapEditor.ReplaceColor(Feuille, Fond, couleur);
		Fond = couleur;
		Invalidate();
	}

	/// <summary>Agrandit la feuille au besoin (jamais réduite).</summary>
	public void EnsureSheetSize(Size taille) {
		if (taille.Width <= Feuille.Width && taille.Height <= Feuille.Height)
			return;
		// Each dimension grows independently to the larger value: a 400×300 sheet asked for
		// 350×500 becomes 400×500, with old pixels at the origin and the new area filled with the
		// background.
		Bitmap agrandie = CreerFeuille(new Size(Math.Max(taille.Width, Feuille.Width), Math.Max(taille.Height, Feuille.Height)));
		using (Graphics g = Graphics.FromImage(agrandie))
			g.DrawImageUnscaled(Feuille, 0, 0);
		Feuille.Dispose();
		Feuille = agrandie;
		Size = agrandie.Size;
		Invalidate();
	}

	private static byte[] Png(Bitmap b) {
		using MemoryStream flux = new();
		b.Save(flux, ImageFormat.Png);
		return flux.ToArray();
	}

	private static Bitmap Depuis(byte[] png) {
		using MemoryStream flux = new(png);
		using Image source = Image.FromStream(flux);
		// Copying into a new Bitmap detaches the result from the stream, which an Image loaded
		// with FromStream needs to stay open.
		return new Bitmap(source);
	}

	/// <summary>
	/// Must run before each change to the sheet: it saves the current state as one undo step and
	/// clears redo, because a new edit invalidates any redone history.
	/// </summary>
	private void Enregistrer() {
		annuler.Add((Png(Feuille), Fond));
		if (annuler.Count > EtapesMax)
			annuler.RemoveAt(0);
		refaire.Clear();
		Modifie = true;
		Change?.Invoke();
	}

	/// <summary>
	/// Shared by Undo and Redo with the lists swapped. Open text is cancelled without drawing, and
	/// any floating image and selection are discarded. The current sheet is then pushed onto the
	/// opposite list before the last entry of the source list is restored.
	/// </summary>
	private void Permuter(List<(byte[] Png, Color Fond)> depuis, List<(byte[] Png, Color Fond)> vers) {
		if (saisie is not null)
			SaisieTexte(false);
		flottant?.Dispose();
		flottant = null;
		selection = null;
		if (depuis.Count == 0) {
			Invalidate();
			return;
		}
		vers.Add((Png(Feuille), Fond));
		(byte[] Png, Color Fond) image = depuis[^1];
		Bitmap restaurée = Depuis(image.Png);
		depuis.RemoveAt(depuis.Count - 1);
		Feuille.Dispose();
		Feuille = restaurée;
		Fond = image.Fond;
		Size = restaurée.Size;
		// A restored snapshot may be smaller than the viewport, so it is grown to at least the
		// parent's client area.
		if (Parent is not null)
			EnsureSheetSize(Parent.ClientSize);
		Invalidate();
		Change?.Invoke();
	}

	public void Undo() => Permuter(annuler, refaire);
	public void Redo() => Permuter(refaire, annuler);

	public void ClearSheet() {
		CommitFloating();
		Enregistrer();
		using (Graphics g = Graphics.FromImage(Feuille))
			g.Clear(Fond);
		selection = null;
		Invalidate();
	}

	//  --- dessin --------------------------------------------------------------

	private Pen Trait(DrawingTool outilTrait) {
		// The highlighter uses alpha 110 and width 3×Epaisseur+6, and the eraser paints the
		// background at 3×Epaisseur+4; for example, Epaisseur 4 gives widths 18 and 16.
		Color couleur = outilTrait switch {
			DrawingTool.Surligneur => Color.FromArgb(110, Couleur),
			DrawingTool.Gomme => Fond,
			_ => Couleur
		};
		int largeur = outilTrait switch {
			DrawingTool.Surligneur => Epaisseur * 3 + 6,
			DrawingTool.Gomme => Epaisseur * 3 + 4,
			_ => Epaisseur
		};
		return new Pen(couleur, largeur) {
			StartCap = LineCap.Round,
			EndCap = LineCap.Round,
			LineJoin = LineJoin.Round
		};
	}

	/// <summary>Avec Maj : carré pour les formes, angle par pas de 45° pour les segments.</summary>
	private Point Contraindre(Point origine, Point point) {
		// With Shift held, Rectangle and Ellipse take the larger delta on both axes, keeping signs
		// and treating zero as positive: origin (0,0) and point (30,-10) give (30,-30). Other
		// tools snap to the nearest 45° at the same length: dx 10, dy 3 is about 16.7°, which
		// rounds to 0°, giving length 10.44 and the point (10,0).
		if ((ModifierKeys & Keys.Shift) == 0)
			return point;
		int dx = point.X - origine.X;
		int dy = point.Y - origine.Y;
		if (outil is DrawingTool.Rectangle or DrawingTool.Ellipse) {
			int cote = Math.Max(Math.Abs(dx), Math.Abs(dy));
			return new Point(origine.X + Math.Sign(dx == 0 ? 1 : dx) * cote, origine.Y + Math.Sign(dy == 0 ? 1 : dy) * cote);
		}
		double angle = Math.Round(Math.Atan2(dy, dx) / (Math.PI / 4)) * (Math.PI / 4);
		double longueur = Math.Sqrt(dx * dx + dy * dy);
		return new Point(origine.X + (int)Math.Round(Math.Cos(angle) * longueur),
			origine.Y + (int)Math.Round(Math.Sin(angle) * longueur));
	}

	/// <summary>
	/// Normalises two corners into a rectangle; width or height is zero when the points share a
	/// coordinate.
	/// </summary>
	private static Rectangle CadreRectangle(Point a, Point b) =>
		Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

	/// <summary>Dessine le tracé en cours (main levée, segment, flèche, rectangle, ellipse).</summary>
	private void DessinerForme(Graphics g) {
		// Used both for the preview in OnPaint and for the final drawing into the sheet, so both
		// match; Contraindre reads the Shift key at call time, so the Shift state at release
		// decides the committed shape.
		g.SmoothingMode = SmoothingMode.AntiAlias;
		Point à = Contraindre(depart, courant);
		switch (outil) {
			case DrawingTool.Pinceau or DrawingTool.Surligneur or DrawingTool.Gomme when trait.Count > 0:
				using (Pen pen = Trait(outil)) {
					// A press without movement is drawn as a filled dot of pen width centred on
					// the point, instead of as a path.
					if (trait.Count == 1 || trait.All(point => point == trait[0])) {
						using SolidBrush pinceau = new(pen.Color);
						g.FillEllipse(pinceau, trait[0].X - pen.Width / 2f, trait[0].Y - pen.Width / 2f, pen.Width, pen.Width);
					} else {
						using GraphicsPath chemin = new();
						chemin.AddLines(trait.ToArray());
						g.DrawPath(pen, chemin);
					}
				}
				break;
			// A zero-length segment draws nothing.
			case DrawingTool.Ligne or DrawingTool.Fleche when à != depart:
				using (Pen pen = Trait(outil)) {
					if (outil == DrawingTool.Fleche) {
						// Arrow cap sizes are in pen widths, so dividing by Epaisseur keeps the
						// head at least 10 pixels: Epaisseur 2 gives max(10,7)/2 = 5 widths = 10
						// px, and Epaisseur 6 gives 21/6 = 3.5 widths = 21 px.
						float longueur = Math.Max(10f, 3.5f * Epaisseur) / Epaisseur;
						pen.CustomEndCap = new AdjustableArrowCap(longueur, longueur, true);
					}
					g.DrawLine(pen, depart, à);
				}
				break;
			case DrawingTool.Rectangle or DrawingTool.Ellipse: {
				Rectangle cadre = CadreRectangle(depart, Contraindre(depart, courant));
				// Shapes under 2 pixels on both axes are skipped; the fill comes before the
				// outline, so the border stays on top.
				if (cadre.Width >= 2 || cadre.Height >= 2)
					using (Pen pen = Trait(outil)) {
						pen.LineJoin = LineJoin.Miter;
						if (Plein)
							using (SolidBrush pinceau = new(Couleur))
								if (outil == DrawingTool.Rectangle) g.FillRectangle(pinceau, cadre);
								else g.FillEllipse(pinceau, cadre);
						if (outil == DrawingTool.Rectangle)
							g.DrawRectangle(pen, cadre);
						else g.DrawEllipse(pen, cadre);
					}
				break;
			}
		}
	}

	protected override void OnPaint(PaintEventArgs e) {
		// Paint order is sheet, pending shape, floating image, then the frame; a solid white line
		// under a dark dashed one shows on any background, and the timer-driven offset makes the
		// dashes crawl.
		e.Graphics.DrawImageUnscaled(Feuille, 0, 0);
		if (appuye)
			DessinerForme(e.Graphics);

		//  cadre en pointillés autour de l'image flottante ou de la sélection
		Rectangle? cadreSélection = flottant is null ? selection
			: new Rectangle(positionFlottant, flottant.Size);
		if (flottant is not null)
			e.Graphics.DrawImageUnscaled(flottant, positionFlottant);
		if (cadreSélection is Rectangle sélection) {
			using Pen blanc = new(Color.White, 1);
			using Pen pointillé = new(Color.FromArgb(30, 30, 30), 1)
				{ DashPattern = [4, 4], DashOffset = pointilles };
			e.Graphics.DrawRectangle(blanc, sélection);
			e.Graphics.DrawRectangle(pointillé, sélection);
		}
	}

	//  --- sélection -----------------------------------------------------------

	private bool DansSélection(Point point) =>
		flottant is not null
			? new Rectangle(positionFlottant, flottant.Size).Contains(point)
			: selection is Rectangle sélection && sélection.Contains(point);

	//  --- interactions --------------------------------------------------------

	protected override void OnMouseDown(MouseEventArgs e) {
		base.OnMouseDown(e);
		Focus();
		if (e.Button != MouseButtons.Left)
			return;
		// A left click while text is open only validates that text and starts no new action.
		if (saisie is not null) {
			SaisieTexte(valider: true);
			return;
		}

		Point point = e.Location;
		switch (outil) {
			case DrawingTool.Texte:
				Texte(point);
				break;
			case DrawingTool.Remplir:
				// Clicks outside the sheet bitmap are ignored, because GetPixel and the fill would
				// be given coordinates outside the image.
				if (!new Rectangle(Point.Empty, Feuille.Size).Contains(point))
					break;
				Enregistrer();
				BitmapEditor.FloodFill(Feuille, point, Couleur, 48);
				Invalidate();
				break;
			case DrawingTool.Pipette:
				if (!new Rectangle(Point.Empty, Feuille.Size).Contains(point))
					break;
				// The picked color is forced to full opacity.
				Couleur = Color.FromArgb(255, Feuille.GetPixel(point.X, point.Y));
				CouleurChoisie?.Invoke();
				Outil = outilAvantPipette;
				break;
			case DrawingTool.Selection:
				if (DansSélection(point)) {
					//  saisir le contenu de la sélection en laissant le cadre vide derrière
					if (flottant is null && selection is Rectangle cadre) {
						// On the first grab of a plain selection, a snapshot is taken, the region
						// is copied into a floating bitmap, and the hole is filled with the
						// background. Grabbing an image that already floats only recomputes the
						// offset.
						Enregistrer();
						flottant = Feuille.Clone(cadre, PixelFormat.Format32bppArgb);
						using (Graphics g = Graphics.FromImage(Feuille))
							using (SolidBrush pinceau = new(Fond))
								g.FillRectangle(pinceau, cadre);
						positionFlottant = cadre.Location;
					}
					// With the image at (50,40), a click at (70,55) gives an offset of (20,15), so
					// a move to (100,100) places the image at (80,85).
					prise = new Point(point.X - positionFlottant.X, point.Y - positionFlottant.Y);
					deplace = true;
				} else {
					// Clicking outside the selection stamps any floating image and starts a new
					// rubber band.
					CommitFloating();
					selection = null;
					depart = courant = point;
					appuye = true;
				}
				Invalidate();
				break;
			default:
				depart = courant = point;
				trait.Clear();
				trait.Add(point);
				appuye = true;
				// Capture keeps mouse events arriving when the pointer leaves the control
				// mid-stroke.
				Capture = true;
				break;
		}
	}

	protected override void OnMouseMove(MouseEventArgs e) {
		base.OnMouseMove(e);
		if (deplace) {
			positionFlottant = new Point(e.X - prise.X, e.Y - prise.Y);
			Invalidate();
		} else if (outil == DrawingTool.Selection) {
			if (appuye) {
				// The band is clipped to the sheet; with no overlap the selection becomes null.
				Rectangle cadre = Rectangle.Intersect(CadreRectangle(depart, e.Location),
					new Rectangle(Point.Empty, Feuille.Size));
				selection = cadre.Width <= 0 || cadre.Height <= 0 ? null : cadre;
				Invalidate();
			} else
				Cursor = DansSélection(e.Location) ? Cursors.SizeAll : Cursors.Default;
		} else if (appuye) {
			courant = e.Location;
			if (outil is DrawingTool.Pinceau or DrawingTool.Surligneur or DrawingTool.Gomme) {
				//  dessin à main levée : le contour se trace au vol entre deux points
				if (trait[^1] != e.Location)
					trait.Add(e.Location);
			}
			Invalidate();
		}
	}

	protected override void OnMouseUp(MouseEventArgs e) {
		base.OnMouseUp(e);
		Capture = false;
		if (deplace) {
			deplace = false;
		} else if (appuye) {
			appuye = false;
			if (outil == DrawingTool.Selection) {
				// Selections narrower or shorter than 3 pixels count as a click and are dropped.
				if (selection is Rectangle sélection && (sélection.Width < 3 || sélection.Height < 3))
					selection = null;
				Invalidate();
			} else {
				courant = e.Location;
				// The snapshot precedes drawing, and courant is set to the release point so the
				// committed shape ends there.
				Enregistrer();
				using (Graphics g = Graphics.FromImage(Feuille))
					DessinerForme(g);
				trait.Clear();
				Invalidate();
			}
		}

	}

	//  --- texte ---------------------------------------------------------------

	private Font PoliceTexte() {
		// Epaisseur maps to a pixel font size: 1–2 gives 18, 3–4 gives 26, 5–8 gives 36, and more
		// gives 54.
		int taille = Epaisseur switch { <= 2 => 18, <= 4 => 26, <= 8 => 36, _ => 54 };
		return new Font(StringResources.GetString162(), taille, GraphicsUnit.Pixel);
	}

	private void Texte(Point point) {
		positionTexte = point;
		saisie = new TextBox {
			Location = point,
			Multiline = true,
			BorderStyle = BorderStyle.None,
			BackColor = Fond,
			ForeColor = Couleur,
			Font = PoliceTexte(),
			AcceptsReturn = true
		};
		saisie.TextChanged += (_, _) => AjusterSaisie();
		saisie.KeyDown += SaisieClavier;
		// Validation on focus loss is deferred with BeginInvoke until the focus change completes.
		saisie.LostFocus += (_, _) => BeginInvoke(() => SaisieTexte(valider: true));
		AjusterSaisie();
		Controls.Add(saisie);
		saisie.Focus();
	}

	/// <summary>Redimensionne la zone de saisie à son contenu.</summary>
	private void AjusterSaisie() {
		if (saisie is null)
			return;
		// The box is at least 80 pixels wide and one line plus 6 pixels high.
		Size taille = TextRenderer.MeasureText(saisie.Text + StringResources.Xy(), saisie.Font);
		saisie.Size = new Size(Math.Max(80, taille.Width + 10), Math.Max(saisie.Font.Height + 6, taille.Height + 6));
	}

	private void SaisieClavier(object? _, KeyEventArgs e) {
		// Shift+Enter falls through, so AcceptsReturn inserts a newline; plain Enter validates and
		// Escape cancels.
		if (e.KeyCode == Keys.Enter && !e.Shift) {
			e.SuppressKeyPress = true;
			SaisieTexte(valider: true);
		} else if (e.KeyCode == Keys.Escape) {
			e.SuppressKeyPress = true;
			SaisieTexte(valider: false);
		}
	}

	private void SaisieTexte(bool valider) {
		TextBox? zone = saisie;
		if (zone is null)
			return;
		// saisie is cleared before any work, so re-entrant calls, such as LostFocus firing during
		// removal, return at once.
		saisie = null;
		string texte = zone.Text.TrimEnd();
		// Text is drawn only when validating and only if its trimmed form differs from the
		// resource string.
		if (valider && texte != StringResources.GetString138()) {
			Enregistrer();
			using (Graphics g = Graphics.FromImage(Feuille)) {
				g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
				using (SolidBrush pinceau = new(zone.ForeColor))
					//  le décalage d'un pixel reproduit la marge gauche du champ de saisie
					g.DrawString(texte, zone.Font, pinceau, positionTexte.X + 1, positionTexte.Y, StringFormat.GenericTypographic);
			}
		}
		Controls.Remove(zone);
		// The box owns the font created by PoliceTexte, so both are disposed here.
		zone.Font.Dispose();
		zone.Dispose();
		Invalidate();
		Focus();
	}

	//  --- sélection -----------------------------------------------------------

	/// <summary>Fige la sélection en cours (dessine son contenu dans la feuille).</summary>
	public void CommitFloating() {
		if (saisie is not null)
			SaisieTexte(valider: true);
		if (flottant is null)
			return;
		// The sheet grows so an image dragged past the right or bottom edge fits. The image is
		// stamped without a new snapshot, because one was taken when it was lifted or pasted, so
		// lift, move and drop form one undo step. The stamped area, clipped to the sheet, stays
		// selected.
		EnsureSheetSize(new Size(positionFlottant.X + flottant.Width, positionFlottant.Y + flottant.Height));
		using (Graphics g = Graphics.FromImage(Feuille))
			g.DrawImageUnscaled(flottant, positionFlottant);
		selection = Rectangle.Intersect(new Rectangle(positionFlottant, flottant.Size),
			new Rectangle(Point.Empty, Feuille.Size));
		flottant.Dispose();
		flottant = null;
		Invalidate();
	}

	/// <summary>Quitte la saisie ou la sélection en cours (Échap) ; indique s'il y avait quelque chose à quitter.</summary>
	public bool TryClearSelection() {
		// Order of precedence: open text is cancelled, a floating image is stamped and deselected,
		// and a plain selection is cleared; false only when none of these exists.
		if (saisie is not null) {
			SaisieTexte(valider: false);
			return true;
		}
		if (flottant is not null) {
			CommitFloating();
			selection = null;
			Invalidate();
			return true;
		}
		if (selection is null)
			return false;
		selection = null;
		Invalidate();
		return true;
	}

	/// <summary>Sélectionne l'image entière (Ctrl+A).</summary>
	public void SelectAll() {
		// The Outil setter commits floating content and text before the whole sheet is selected.
		Outil = DrawingTool.Selection;
		selection = new Rectangle(Point.Empty, Feuille.Size);
		Invalidate();
	}

	public void DeleteSelection() {
		// A floating image is discarded without a new snapshot; the one taken when it was lifted
		// already holds the state before the lift.
		if (flottant is not null) {
			flottant.Dispose();
			flottant = null;
		} else if (selection is Rectangle cadre) {
			Enregistrer();
			using Graphics g = Graphics.FromImage(Feuille);
			using SolidBrush pinceau = new(Fond);
			g.FillRectangle(pinceau, cadre);
		}
		selection = null;
		Invalidate();
	}

	/// <param name="découper">Retire la sélection de la feuille au lieu de la conserver.</param>
	public void CopyToClipboard(bool découper) {
		// Source order is the floating image, then the selected region, then the cropped content;
		// a cut with nothing selected copies nothing.
		Bitmap? image = flottant is not null
			? new Bitmap(flottant)
			: (selection is Rectangle cadre
				? Feuille.Clone(cadre, PixelFormat.Format32bppArgb)
				: (découper ? null : CropToContent()));
		if (image is null)
			return;
		using (image)
			try {
				Clipboard.SetImage(image);
			} catch (System.Runtime.InteropServices.ExternalException ex) {
				// If the clipboard fails, the error is reported and the method returns, so a cut
				// erases nothing.
				ErrorReporter.Report(ex, true);
				return;
			}
		if (découper)
			DeleteSelection();
	}

	/// <summary>Colle la dernière image du presse-papiers (Ctrl+V), au coin du défilement.</summary>
	public void PasteFromClipboard() {
		Image? image = null;
		// A clipboard bitmap wins over a file list, and from a file list the first image file that
		// loads is used.
		try {
			if (Clipboard.ContainsImage())
				image = Clipboard.GetImage();
			else if (Clipboard.ContainsFileDropList())
				image = Clipboard.GetFileDropList().Cast<string>()
					.Where(chemin => AttachmentHelper.IsImageFile(chemin))
					.Select(LoadImageFile)
					.FirstOrDefault(image => image is not null);
		} catch (System.Runtime.InteropServices.ExternalException ex) {
			ErrorReporter.Report(ex, true);
		}
		if (image is null)
			return;
		using (image)
			PasteImage(image);
	}

	public static Image? LoadImageFile(string chemin) {
		// The copy into a new Bitmap lets the file close; unreadable, unauthorised or non-image
		// files return null.
		try {
			using FileStream flux = File.OpenRead(chemin);
			using Image vue = Image.FromStream(flux);
			return new Bitmap(vue);
		} catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) {
			return null;
		}
	}

	/// <summary>Place une image flottante sur la feuille (à la position demandée, sinon au coin du défilement).</summary>
	public void PasteImage(Image image, Point? position = null) {
		CommitFloating();
		Enregistrer();
		// AutoScrollPosition is negative when scrolled, so it is negated to get the visible
		// top-left; scrolled to (-100,-50), the image is placed at (120,70).
		Point défilement = Parent is ScrollableControl zone
			? new Point(-zone.AutoScrollPosition.X, -zone.AutoScrollPosition.Y)
			: Point.Empty;
		positionFlottant = position ?? new Point(défilement.X + 20, défilement.Y + 20);
		flottant = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
		using (Graphics g = Graphics.FromImage(flottant))
			g.DrawImage(image, 0, 0, image.Width, image.Height);
		// The sheet grows to hold the image plus a 20-pixel margin right and below.
		EnsureSheetSize(new Size(positionFlottant.X + image.Width + 20, positionFlottant.Y + image.Height + 20));
		selection = null;
		if (outil != DrawingTool.Selection) {
			// The field is set directly because the Outil setter would commit the new floating
			// image at once.
			outil = DrawingTool.Selection;
			Cursor = Cursors.SizeAll;
			OutilChange?.Invoke();
		}
		Invalidate();
	}

	protected override void OnDragEnter(DragEventArgs e) {
		base.OnDragEnter(e);
		e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true || e.Data?.GetDataPresent(DataFormats.Bitmap) == true
			? DragDropEffects.Copy : DragDropEffects.None;
	}

	protected override void OnDragDrop(DragEventArgs e) {
		base.OnDragDrop(e);
		// Drop coordinates arrive in screen space, and the image's top-left goes at the drop
		// point.
		Point point = PointToClient(new Point(e.X, e.Y));
		Image? image = e.Data?.GetData(DataFormats.Bitmap) as Image
			?? (e.Data?.GetData(DataFormats.FileDrop) is string[] chemins
				? chemins.Where(chemin => AttachmentHelper.IsImageFile(chemin)).Select(LoadImageFile).FirstOrDefault(image => image is not null)
				: null);
		if (image is null)
			return;
		using (image)
			PasteImage(image, position: point);
	}

	//  --- rognage -------------------------------------------------------------

	/// <summary>Extrait la partie utile de la feuille, rognée autour des traces.</summary>
	public Bitmap? CropToContent() {
		// The bounds get a 16-pixel margin clipped to the sheet; the method returns null when
		// GetColorBounds finds no bounds.
		Rectangle? rognage = BitmapEditor.GetColorBounds(Feuille, Fond);
		if (rognage is not Rectangle boîte)
			return null;
		boîte.Inflate(16, 16);
		boîte.Intersect(new Rectangle(Point.Empty, Feuille.Size));
		return Feuille.Clone(boîte, PixelFormat.Format32bppArgb);
	}

	protected override void Dispose(bool disposing) {
		// The timer, floating image and sheet are released before the base control.
		if (disposing) {
			fourmis.Dispose();
			flottant?.Dispose();
			Feuille.Dispose();
		}
		base.Dispose(disposing);
	}
}
