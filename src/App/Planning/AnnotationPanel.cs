/*
 * Builds an annotation toolbox around a DrawingSurface. A top toolbar holds the tools, palette
 * colours, thicknesses, the fill toggle and edit actions. A scrolling area holds the canvas, and a
 * bottom bar is exposed for hosts to add their own buttons. Tool, colour, thickness and fill are
 * kept in static fields, so the next panel that opens starts with the same choices. Canvas events
 * are mirrored back into the button highlights and the undo/redo states. ProcessCmdKey routes
 * shortcuts to the canvas, and CaptureBoard gives the copy, save and host paths a committed bitmap
 * cropped to the drawn content.
 */
namespace App.Planning;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Drawing;
using ClaudeRunner;
using IdeaBoard2;
using Resources;

/// <summary>Boîte à outils d'annotation, réutilisable par les fenêtres hôtes.</summary>
sealed class AnnotationPanel : UserControl
{
	/// <summary>
	/// Hosts reach the canvas directly through this property, for example to commit, copy the sheet
	/// or check whether it was modified.
	/// </summary>
	public DrawingSurface Toile { get; }

	static readonly Color[] Palette =
	[
		Color.FromArgb(20, 20, 20), Color.White,
		Color.FromArgb(128, 128, 128), Color.FromArgb(229, 57, 53),
		Color.FromArgb(251, 140, 0), Color.FromArgb(253, 216, 53),
		Color.FromArgb(67, 160, 71), Color.FromArgb(0, 172, 193),
		Color.FromArgb(30, 136, 229), Color.FromArgb(57, 73, 171),
		Color.FromArgb(142, 36, 170), Color.FromArgb(236, 64, 122),
		Color.FromArgb(121, 85, 72)
	];
	/// <summary>
	/// Each value gets a button drawn as a dot of diameter min(value + 1, 18). For example, 16
	/// gives a 17-pixel dot.
	/// </summary>
	static readonly int[] Epaisseurs = [2, 4, 8, 16];
	/// <summary>
	/// Each entry becomes a toolbar button. ProcessCmdKey compares its key against the full key
	/// value, so only an unmodified letter switches tools: P selects the first tool, Shift+P does
	/// nothing.
	/// </summary>
	static readonly (DrawingTool Outil, string Libelle, Keys Touche, string Infobulle)[] Outils =
	[
		(DrawingTool.Pinceau, "Stylo", Keys.P, "Surlignage large et transparent du texte"),
		(DrawingTool.Surligneur, "Marqueur", Keys.H, "Trait plein plus épais en feutre"),
		(DrawingTool.Gomme, "Gomme", Keys.E, "Efface un segment ou l'objet sur lequel on clique"),
		(DrawingTool.Ligne, "Ligne", Keys.L, "Segment droit"),
		(DrawingTool.Fleche, "Flèche", Keys.F, "Flèche droite"),
		(DrawingTool.Rectangle, "Rectangle", Keys.R, "Rectangle"),
		(DrawingTool.Ellipse, "Ellipse", Keys.O, "Ellipse ou cercle"),
		(DrawingTool.Texte, "Aa T", Keys.T, "T zone de texte : tracer une boîte, cliquer dedans pour écrire"),
		(DrawingTool.Remplir, "Seau ", Keys.B, "Peindre à pleine page (R recolore aussi un texte)"),
		(DrawingTool.Pipette, "Pipette", Keys.I, "Prendre la couleur d'un pixel"),
		(DrawingTool.Selection, "Sélect.", Keys.S, "Sélectionner une forme ou une zone : pendant la sélection, Ctrl+C / Ctrl+X / Ctrl+V / Suppr agissent, maintiens Ctrl pour en ajouter, la poignée pivote et Ctrl+L l'oriente à plat")
	];

	/// <summary>
	/// These statics are shared by every panel instance and outlive it, so each new panel is
	/// initialised from them in its constructor.
	/// </summary>
	static Color couleurGardee = Color.FromArgb(229, 57, 53);
	static int epaisseurGardee = 4;
	static bool pleinGarde;
	static DrawingTool outilGarde = DrawingTool.Pinceau;

	readonly Button boutonAnnuler;
	readonly Button boutonRefaire;

	/// <summary>
	/// Ensures keyboard focus is handed to the canvas only the first time the panel becomes
	/// visible.
	/// </summary>
	bool affichee;
	/// <summary>
	/// True while a sheet resize is posted but has not yet run, so repeated events queue only one.
	/// </summary>
	bool remplissagePrevu;

	readonly Panel defilement = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(58, 58, 58) };
	public FlowLayoutPanel BottomBar { get; } = new()
	{
		Dock = DockStyle.Bottom, AutoSize = true, BackColor = Palette2.Barre,
		Padding = new(10, 8, 10, 6), WrapContents = true
	};

	/// <summary>
	/// Keyed by tool, used for highlighting and to place a row break after the selection button.
	/// </summary>
	readonly Dictionary<DrawingTool, Button> boutonsOutils = [];
	readonly List<(Button Bouton, Color Couleur)> boutonsCouleurs = [];
	readonly List<(Button Bouton, int Epaisseur)> boutonsEpaisseurs = [];
	readonly Panel couleurActuelle = new()
	{
		Size = new(30, 30), Margin = new(4, 2, 10, 2), BorderStyle = BorderStyle.FixedSingle,
	};
	readonly ToolTip bulles = new();

	public AnnotationPanel(Image? image = null)
	{
		Dock = DockStyle.Fill;
		BackColor = Palette2.Fond;
		ForeColor = Palette2.Texte;
		Font = new(StringResources.GetString162(), 9.5f);

		// The saved DessinSombre setting chooses the starting background, and the remembered
		// colour, thickness and fill are applied at once.
		Toile = new(image, AppSettings.LoadSettings().DessinSombre)
		{
			Couleur = couleurGardee, Epaisseur = epaisseurGardee, Plein = pleinGarde
		};

		var plein = new CheckBox
		{
			Text = "Plein", AutoSize = true, Checked = pleinGarde, Margin = new(10, 7, 14, 2)
		};
		// Updates both the canvas and the remembered value, so the next panel opens with the same
		// fill state.
		plein.CheckedChanged += (_, _) => Toile.Plein = pleinGarde = plein.Checked;

		defilement.Controls.Add(Toile);
		// Resize, reparenting and handle creation can each be the first moment the viewport size
		// is meaningful. ScheduleFill collapses them into a single pending resize.
		defilement.Resize += (_, _) => ScheduleFill();
		ParentChanged += (_, _) => ScheduleFill();
		HandleCreated += (_, _) => ScheduleFill();

		// The undo and redo buttons are created further down. This handler reads those fields only
		// when the event fires.
		Toile.Change += () =>
		{
			boutonAnnuler.Enabled = Toile.PeutAnnuler;
			boutonRefaire.Enabled = Toile.PeutRefaire;
		};
		// The canvas raises this after the pipette picks a colour. Routing it through SelectColor
		// stores the colour and moves the palette highlight.
		Toile.CouleurChoisie += () => SelectColor(Toile.Couleur);
		Toile.OutilChange += RefreshToolButtons;

		var barre = new FlowLayoutPanel
		{
			Dock = DockStyle.Top, AutoSize = true, WrapContents = true, BackColor = Palette2.Barre,
			Padding = new(8, 6, 8, 4)
		};
		foreach (var (outil, libelle, touche, aide) in Outils)
		{
			var bouton = CreateToolbarButton(libelle, delegate { Toile.Outil = outil; });
			bulles.SetToolTip(bouton, $"{Translator.Translate(aide)}. Raccourci : {touche}.");
			boutonsOutils[outil] = bouton;
			barre.Controls.Add(bouton);
		}
		// Forces the colour and thickness controls onto a new row after the last tool.
		barre.SetFlowBreak(boutonsOutils[DrawingTool.Selection], true);
		barre.Controls.Add(couleurActuelle);
		bulles.SetToolTip(couleurActuelle, Translator.Translate("Couleur actuelle, copiée avec la pipette"));
		foreach (var c in Palette)
		{
			var bouton = new Button
			{
				Size = new(24, 24), BackColor = c, FlatStyle = FlatStyle.Flat,
				Margin = new(1, 5, 1, 2), Cursor = Cursors.Hand
			};
			bouton.FlatAppearance.BorderColor = Palette2.Gris;
			bouton.FlatAppearance.MouseOverBackColor = c;
			bouton.Click += delegate
			{
				SelectColor(c);
			};
			boutonsCouleurs.Add((bouton, c));
			barre.Controls.Add(bouton);
		}
		var autre = CreateToolbarButton("Autre", (_, _) =>
		{
			using var boite = new ColorDialog { Color = Toile.Couleur, FullOpen = true };
			if (boite.ShowDialog(FindForm()) == DialogResult.OK) SelectColor(boite.Color);
		});
		autre.Margin = new(4, 2, 14, 2);
		barre.Controls.Add(autre);
		foreach (var epaisseur in Epaisseurs)
		{
			var bouton = new Button
			{
				Size = new(32, 30), FlatStyle = FlatStyle.Flat, BackColor = Palette2.FondBloc,
				Margin = new(1, 2, 1, 2), Cursor = Cursors.Hand
			};
			bouton.FlatAppearance.BorderColor = Palette2.Gris;
			var taille = Math.Min(epaisseur + 1, 18);
			bouton.Paint += delegate(object? _, PaintEventArgs niv2)
			{
				niv2.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
				using var brosse = new SolidBrush(Palette2.Texte);
				niv2.Graphics.FillEllipse(brosse, (bouton.Width - taille) / 2f,
					(bouton.Height - taille) / 2f, taille, taille);
			};
			bouton.Click += delegate
			{
				// Updates both the canvas and the remembered thickness, then moves the highlight
				// to the clicked button.
				Toile.Epaisseur = epaisseurGardee = epaisseur;
				RefreshThicknessButtons();
			};
			bulles.SetToolTip(bouton, Translator.Translate("Épaisseur du trait et identifiants"));
			boutonsEpaisseurs.Add((bouton, epaisseur));
			barre.Controls.Add(bouton);
		}
		barre.Controls.Add(plein);
		boutonAnnuler = CreateToolbarButton("Annuler", delegate { Toile.Undo(); });
		boutonRefaire = CreateToolbarButton("Refaire", delegate { Toile.Redo(); });

		bulles.SetToolTip(boutonAnnuler, "Retirer la dernière modification");
		bulles.SetToolTip(boutonRefaire, "Rétablir la modification annulée");
		var coller = CreateToolbarButton("Coller", (_, _) => Toile.PasteFromClipboard());
		bulles.SetToolTip(coller, Translator.Translate("Colle l'image du presse-papiers dans la feuille"));
		var choisir = CreateToolbarButton("Choisir l'image…", (_, _) => OpenImage());
		bulles.SetToolTip(choisir, Translator.Translate("Charge une image depuis un fichier"));
		var effacer = CreateToolbarButton("Effacer", (_, _) => Toile.ClearSheet());
		var fond = CreateToolbarButton("Fond", (_, _) => ToggleBackground());
		bulles.SetToolTip(fond, Translator.Translate("Bascule le fond entre sombre et clair"));
		barre.Controls.AddRange([boutonAnnuler, boutonRefaire, coller, choisir, effacer, fond]);

		Controls.Add(defilement);
		Controls.Add(barre);
		Controls.Add(BottomBar);

		// The pipette is never restored. Reopening after using it starts on the pen instead.
		Toile.Outil = outilGarde == DrawingTool.Pipette ? DrawingTool.Pinceau : outilGarde;
		SelectColor(couleurGardee);
		RefreshThicknessButtons();
		RefreshUndoButtons();

		VisibleChanged += delegate
		{
			ScheduleFill();
			// Runs only the first time the panel is visible with a handle. The focus call is
			// posted, so it runs after the current visibility change has been processed.
			if (!Visible || affichee || !IsHandleCreated) return;
			affichee = true;
			BeginInvoke((Action)delegate { Toile.Focus(); });
		};
	}

	// Un seul ajustement en attente à la fois : Resize, ParentChanged et HandleCreated peuvent se succéder.
	void ScheduleFill()
	{
		// BeginInvoke needs a handle, and the viewport size means nothing while the panel or its
		// form is hidden, so those cases are skipped. A later event reschedules the resize.
		if (remplissagePrevu || !IsHandleCreated || !Visible || FindForm() is not { Visible: true }) return;
		remplissagePrevu = true;
		BeginInvoke((Action)delegate
		{
			// The flag is cleared before the work runs, so later events can queue a new resize.
			remplissagePrevu = false;
			// Checked again because the panel may have been disposed or hidden between posting and
			// running.
			if (!IsDisposed && Visible) Toile.EnsureSheetSize(defilement.ClientSize);
		});
	}

	/// <summary>Consigne courte affichée dans la barre du bas.</summary>
	public Label CreateHintLabel() =>
		new()
		{
			Text = "Texte : clic droit parler, gauche écrire  ·  Points : clic droit parler, gauche numéroter  ·  Logo : parler puis Placer sur Crew",
			AutoSize = true, MaximumSize = new(560, 0), ForeColor = Palette2.TexteDiscret,
			Font = new(StringResources.GetString162(), 8.5f), Margin = new(8, 2, 0, 0)
		};

	/// <summary>Outil restitué à la prochaine ouverture. À appeler avant l'élimination, sans quoi
	/// tout retour ramènerait le stylo par défaut.</summary>
	public void SaveCurrentTool() => outilGarde = Toile.Outil;

	/// <summary>Bouton de barre d'outils à hauteur fixe, largeur ajustée au libellé.</summary>
	public static Button CreateToolbarButton(string libelle, EventHandler? clic)
	{
		// A width of 0 is only a starting value. AutoSize then fits the button to its label, while
		// the minimum size keeps the 30-pixel height.
		var bouton = Palette2.CreateBarButton(libelle, 0, clic);
		bouton.AutoSize = true;
		bouton.Height = 30;
		bouton.MinimumSize = new(0, 30);
		bouton.Padding = new(4, 0, 4, 0);
		bouton.Margin = new(0, 2, 4, 2);
		return bouton;
	}

	void SelectColor(Color couleur)
	{
		Toile.Couleur = couleurGardee = couleur;
		couleurActuelle.BackColor = couleur;
		foreach (var (bouton, element) in boutonsCouleurs)
		{
			// Colours are compared by ARGB value, because Color equality also compares names:
			// Color.White and FromArgb(255, 255, 255) are not Equal but share one ARGB. A custom
			// colour that matches no entry leaves every border grey.
			var actuelle = element.ToArgb() == couleur.ToArgb();
			bouton.FlatAppearance.BorderColor = actuelle ? Color.White : Palette2.Gris;
			bouton.FlatAppearance.BorderSize = actuelle ? 2 : 1;
		}
	}
	void RefreshThicknessButtons()
	{
		foreach (var (bouton, epaisseur) in boutonsEpaisseurs)
		{
			var actuel = epaisseur == Toile.Epaisseur;
			bouton.BackColor = actuel ? Palette2.Selection : Palette2.FondBloc;
			bouton.FlatAppearance.BorderColor = actuel ? Palette2.Vert : Palette2.Gris;
		}
	}
	void RefreshToolButtons()
	{
		foreach (var (outil, bouton) in boutonsOutils)
		{
			// Also runs through the OutilChange event, so keyboard tool switches update the
			// highlight too.
			var actif = outil == Toile.Outil;
			bouton.BackColor = actif ? Palette2.Selection : Palette2.FondBloc;
			bouton.FlatAppearance.BorderColor = actif ? Palette2.Vert : Palette2.Gris;
		}
	}
	void RefreshUndoButtons()
	{
		boutonAnnuler.Enabled = Toile.PeutAnnuler;
		boutonRefaire.Enabled = Toile.PeutRefaire;
	}
	void OpenImage()
	{
		using var boite = new OpenFileDialog { Filter = $"{Translator.Translate("Images")}|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
		if (boite.ShowDialog(FindForm()) is not DialogResult.OK) return;
		// A null result means the file could not be read. The user gets a one-button warning and
		// the canvas is left unchanged.
		var image = DrawingSurface.LoadImageFile(boite.FileName);
		if (image is null)
		{
			MessageDialog.Ask(FindForm(), "Image illisible.", "Annotation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}
		// The loaded image is disposed once it has been pasted onto the sheet.
		using (image) Toile.PasteImage(image, null);
	}
	void ToggleBackground()
	{
		// Any background other than exactly the dark one switches to dark, otherwise to light. The
		// choice is saved as the DessinSombre override that the constructor reads next time.
		var sombre = Toile.Fond.ToArgb() != DrawingSurface.FondSombre.ToArgb();
		Toile.ChangeBackground(sombre ? DrawingSurface.FondSombre : DrawingSurface.FondClair);
		AppSettings.SaveOverrides(new Dictionary<string, string>
		{
			["DessinSombre"] = sombre ? StringResources.GetString217() : StringResources.GetString216()
		});
	}

	/// <summary>Résultat finalisé, recadré sur le contenu. Null si aucun visuel.</summary>
	public Bitmap? CaptureBoard(bool avertir = true)
	{
		// Floating content is committed first so it is included in the crop.
		Toile.CommitFloating();
		var resultat = Toile.CropToContent();
		// Passing false lets callers skip the message box and handle a null result themselves.
		if (resultat is null && avertir) MessageDialog.Ask(FindForm(), "Aucun visuel à partager.", "Annotation", MessageBoxButtons.OK, MessageBoxIcon.Information);
		return resultat;
	}

	/// <summary>Image annotée vers le presse-papiers.</summary>
	public void CopyToClipboard()
	{
		// The capture is disposed after copying. An ExternalException from a busy clipboard is
		// reported instead of being thrown.
		using var image = CaptureBoard();
		if (image is null) return;
		try
		{
			Clipboard.SetImage(image);
		}
		catch (ExternalException fiasco)
		{
			ErrorReporter.Report(fiasco, true);
		}
	}

	public void SaveImage()
	{
		using var image = CaptureBoard();
		if (image is null) return;
		using var boite = new SaveFileDialog
		{
			Filter = "PNG|*.png|Tous|*.*", FileName = $"Annotation {DateTime.Now:yyyy-MM-dd HHmmss}.png"
		};
		// If the user cancels, nothing is written. The capture is disposed either way.
		if (boite.ShowDialog(FindForm()) is DialogResult.OK) image.Save(boite.FileName, ImageFormat.Png);
	}

	protected override bool ProcessCmdKey(ref Message när, Keys touche)
	{
		// Pendant la saisie de texte, les touches vont au texte et ne changent pas d'outil.
		if (Toile.EcritTexte || ActiveControl is TextBoxBase) return base.ProcessCmdKey(ref när, touche);
		// These shortcuts take precedence over the single-letter tool keys checked below.
		switch (touche)
		{
			case Keys.Control | Keys.Z: Toile.Undo(); return true;
			case Keys.Control | Keys.Y: case Keys.Control | Keys.Shift | Keys.Z: Toile.Redo(); return true;
			case Keys.Shift | Keys.Insert: case Keys.Control | Keys.V: Toile.PasteFromClipboard(); return true;
			case Keys.Control | Keys.C: Toile.CopyToClipboard(false); return true;
			case Keys.Control | Keys.X: Toile.CopyToClipboard(true); return true;
			case Keys.Control | Keys.A: Toile.SelectAll(); return true;
			case Keys.Delete: Toile.DeleteSelection(); return true;
			// TryClearSelection returns false when there was nothing to clear. Only then is the
			// host notified.
			case Keys.Escape:
				// Rien à retirer : l'hôte décide (en général, fermeture).
				if (!Toile.TryClearSelection()) EchapSansEffet?.Invoke();
				return true;
			case Keys.Enter:
				// Enter commits whatever is floating on the canvas and is consumed, so it does not
				// reach a form's accept button.
				Toile.CommitFloating();
				return true;
		}
		foreach (var (outil, _, touche2, _) in Outils)
		{
			if (touche != touche2) continue;
			Toile.Outil = outil;
			return true;
		}
		// Keys that match nothing go to the default handling.
		return base.ProcessCmdKey(ref när, touche);
	}

	/// <summary>Rappelé quand Échap arrive alors qu'il n'y a rien à retirer sur la feuille.</summary>
	public event Action? EchapSansEffet;

	protected override void Dispose(bool disposing)
	{
		// The ToolTip is a component, not a child control, so it is not disposed along with the
		// Controls collection.
		if (disposing) bulles.Dispose(); base.Dispose(disposing);
	}
}
