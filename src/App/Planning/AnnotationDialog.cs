/*
 * Shows an annotation panel in a modal window and returns either a cropped bitmap of the board or
 * nothing. The green button captures the board, stores the bitmap and closes the window. When a
 * full-screen handler has been set and the "Expression" module is allowed, a second button commits
 * the sheet, copies it and passes the copy to that handler once the window has closed. The closing
 * handler always saves the current tool. On an unsaved user close it asks for confirmation first.
 * ShowAndGetResult blocks until the window closes, then returns whatever was stored.
 */
namespace App.Planning;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using IdeaBoard2;
using Resources;

/// <summary>Fenêtre d'annotation d'une image.</summary>
sealed class AnnotationDialog : Form
{
	/// <summary>Résultat renvoyé à l'appelant. Null si l'utilisateur a annulé.</summary>
	private Bitmap? resultat;

	private readonly AnnotationPanel panneau;
	/// <summary>Pleine page d'annotation transmise par le point d'entrée d'un hôte.</summary>
	public static Action<Bitmap>? PleinePage { get; set; }
	/// <summary>
	/// Set when the sheet has been handed to the full-screen handler, so closing the window does
	/// not ask to discard work that was passed on.
	/// </summary>
	private bool transmise;

	 public AnnotationDialog(Image? image = null)
	{
	   Text = "Annotation";
		Icon = Palette2.Icone;
		Font = new(StringResources.GetString162(), 9.5f);
		BackColor = Palette2.Fond;
		ForeColor = Palette2.Texte;
		StartPosition = FormStartPosition.CenterParent;
		ShowInTaskbar = false;
		KeyPreview = true;
		AutoScaleDimensions = new(96, 96);
		AutoScaleMode = AutoScaleMode.Dpi;
		ClientSize = new(1240, 820);
		MinimumSize = new(760, 480);

		panneau = new(image);
		// Escape with nothing to clear goes through Close, so the discard confirmation below still
		// applies.
		panneau.EchapSansEffet += Close;

		var encadrer = Palette2.CreateBarButton("Utiliser l'image annotée", 190, (_, _) =>
		{
			var bitmap = panneau.CaptureBoard();
			// A null capture means there was nothing to share and a message has already been
			// shown, so the window stays open.
			if (bitmap is null) return;
			resultat = bitmap;
			Close();
		});
		encadrer.FlatAppearance.BorderColor = Palette2.Vert;
		panneau.BottomBar.Controls.Add(encadrer);
		var pleitePage = PleinePage;
		if (pleitePage is not null && ModuleRegistry.IsModuleAllowed("Expression"))
		{
			// Même feuille transmise telle quelle : aucune seconde capture.
			var bouton = Palette2.CreateBarButton("Annoter plein écran", 130, delegate
			{
				panneau.Toile.CommitFloating();
				// Floating content is committed first so it becomes part of the copy. The copy is
				// taken before Close, and the handler receives it only after the window has
				// closed.
				var page = new Bitmap(panneau.Toile.Feuille);
				// Must be set before Close, because the FormClosing check below reads it.
				transmise = true;
				Close();
				pleitePage(page);
			});
			new ToolTip().SetToolTip(bouton, Translator.Translate("L'annotation remplace l'aperçu de la capture ; Annuler juste après referme l'annotation."));
			panneau.BottomBar.Controls.Add(bouton);
		}
		panneau.BottomBar.Controls.AddRange(
		[
			Palette2.CreateBarButton("Copier", 130, (_, _) => panneau.CopyToClipboard()),
			Palette2.CreateBarButton("Enregistrer", 120, (_, _) => panneau.SaveImage()),
			Palette2.CreateBarButton("Fermer", 100, (_, _) => Close()),
			panneau.CreateHintLabel()
		]);
		panneau.BottomBar.WrapContents = false;
		Controls.Add(panneau);

		FormClosing += delegate(object? _, FormClosingEventArgs niv)
		{
			panneau.SaveCurrentTool();
			// The prompt appears only for a user close with no result, no handoff and a modified
			// canvas. Any answer other than Yes cancels the close.
			if (niv.CloseReason is CloseReason.UserClosing && resultat is null && !transmise && panneau.Toile.Modifie &&
				MessageDialog.Ask(this, "Fermer ? Qu'est-ce qu'on a fait ? L'annotation disparaîtra.", Text,
					MessageBoxButtons.YesNo, MessageBoxIcon.Question) is not DialogResult.Yes) niv.Cancel = true;
		};
	}

	public Bitmap? ShowAndGetResult(IWin32Window propriétaire)
	{
		// ShowDialog blocks until the window closes. The field is still null unless the green
		// button produced a capture.
		ShowDialog(propriétaire);
		return resultat;
	}
}
