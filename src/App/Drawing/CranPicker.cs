/*
 * Shows a modal dialog for picking an effort level: an automatic entry coded -1 comes first, then
 * one entry per level coded by its array index, with the current formula stated above the list.
 * ShowPicker stacks the labels, radio buttons and summaries in a top-down panel and checks the
 * radio matching the current value. It reads the checked radio's code only if the validate button
 * closed the dialog with OK. DescribeCran turns a code back into an icon-plus-name label and
 * clamps out-of-range indexes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Animation;
using App.Planning;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace App.Drawing;

/// <summary>
/// Fenêtre de choix du cran d'effort de l'IA, avec la formule en cours rappelée en tête.
/// </summary>
internal static class CranPicker
{
	/// <summary>
	/// Propose le cran automatique puis la liste des crans. Renvoie -1 pour le cran automatique,
	/// l'index du cran sinon, ou null si la fenêtre est fermée sans validation.
	/// </summary>
	public static int? ShowPicker(IWin32Window? parent, int valeurActuelle)
	{
		// The using disposes the form and its controls once the method returns; the return
		// expression reads the radios before that happens.
		using var fenetre = new Form();
		fenetre.Text = Translator.Translate(StringResources.iv());
		fenetre.Icon = Palette2.Icone;
		fenetre.Font = new Font(StringResources.GetString162(), 10f);
		fenetre.BackColor = Palette2.Fond;
		fenetre.ForeColor = Palette2.Texte;
		fenetre.FormBorderStyle = FormBorderStyle.FixedDialog;
		fenetre.MaximizeBox = false;
		fenetre.MinimizeBox = false;
		fenetre.StartPosition = FormStartPosition.CenterParent;
		// DPI scaling with GrowAndShrink auto-sizing lets the window fit the panel, so adding
		// levels needs no size change.
		fenetre.AutoScaleDimensions = new SizeF(96f, 96f);
		fenetre.AutoScaleMode = AutoScaleMode.Dpi;
		fenetre.AutoSize = true;
		fenetre.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		fenetre.ShowInTaskbar = false;

		var colonne = new FlowLayoutPanel
		{
			FlowDirection = FlowDirection.TopDown,
			WrapContents = false,
			AutoSize = true,
			Padding = new Padding(22, 16, 22, 14)
		};

		colonne.Controls.Add(new Label
		{
			Text = Translator.Translate(StringResources.iW()),
			AutoSize = true,
			Font = new(StringResources.GetString164(), 13f),
			ForeColor = Color.White,
			Margin = new(0, 0, 0, 4)
		});
		colonne.Controls.Add(new Label
		{
			Text = Translator.Translate(StringResources.iw()),
			AutoSize = true,
			MaximumSize = new(470, 0),
			ForeColor = Palette2.TexteDiscret,
			Margin = new(0, 0, 0, 10)
		});

		// The line picks one of two translated suffixes depending on whether the formula's key
		// equals a specific key.
		var formule = Autonomy.PickFormula(AppSettings.LoadSettings());
		colonne.Controls.Add(new Label
		{
			Text = Translator.Translate(formule.Cle == StringResources.eU()
				? StringResources.iX() + formule.Nom + StringResources.iY()
				: StringResources.iX() + formule.Nom + StringResources.ix()),
			AutoSize = true,
			MaximumSize = new(470, 0),
			ForeColor = Color.FromArgb(95, 208, 104),
			Margin = new(0, 0, 0, 8)
		});

		var choix = new List<(int cran, RadioButton radio)>();
		// Builds the ordered codes; with three levels this yields -1, 0, 1, 2.
		foreach (var (cran, reglage) in new[] { (-1, Autonomy.CranAuto) }.Concat(Autonomy.Crans.Select((element, i) => (i, element))))
		{
			// Only the automatic entry gets the extra translated suffix; a level with Color.Empty
			// falls back to the palette text colour.
			var radio = new RadioButton
			{
				Text = reglage.Icone + StringResources.iy() + Translator.Translate(reglage.Nom) + (cran == -1 ? Translator.Translate(StringResources.iZ()) : StringResources.GetString138()),
				AutoSize = true,
				Checked = cran == valeurActuelle,
				Font = new(StringResources.GetString164(), 10.5f),
				ForeColor = reglage.Couleur == Color.Empty ? Palette2.Texte : reglage.Couleur,
				Margin = new(0, 6, 0, 0)
			};
			choix.Add((cran, radio));
			// All radios share one parent panel, so checking one unchecks the others.
			colonne.Controls.Add(radio);
			colonne.Controls.Add(new Label
			{
				Text = Translator.Translate(reglage.Resume),
				AutoSize = true,
				MaximumSize = new(450, 0),
				ForeColor = Palette2.TexteDiscret,
				Margin = new(24, 0, 0, 2)
			});
		}
		// If the current value matches no code (say 7 with three levels), the automatic entry is
		// checked, so the First call at return always finds a radio.
		if (!choix.Any(c => c.radio.Checked)) choix[0].radio.Checked = true;

		// Setting DialogResult to OK closes the modal dialog; closing it any other way returns
		// null.
		var valider = Palette2.Bouton(Translator.Translate(StringResources.iz()), 140, (_, _) => fenetre.DialogResult = DialogResult.OK);
		valider.BackColor = Color.FromArgb(56, 142, 60);
		valider.FlatAppearance.BorderColor = Color.FromArgb(95, 208, 104);
		valider.Margin = new(0, 14, 0, 0);
		colonne.Controls.Add(valider);

		fenetre.Controls.Add(colonne);
		// Enter validates the dialog without a click.
		fenetre.AcceptButton = valider;
		return fenetre.ShowDialog(parent) != DialogResult.OK ? null : choix.First(c => c.radio.Checked).cran;
	}

	/// <summary>Nom du réglage choisi, pour affichage (cran automatique ou nom du cran).</summary>
	public static string DescribeCran(int cran) => cran == -1 ? Autonomy.CranAuto.Icone + StringResources.GetString197() + Translator.Translate(Autonomy.CranAuto.Nom) : Autonomy.Crans[Math.Clamp(cran, 0, Autonomy.Crans.Length - 1)].Icone + StringResources.GetString197() + Translator.Translate(Autonomy.Crans[Math.Clamp(cran, 0, Autonomy.Crans.Length - 1)].Nom);
}
