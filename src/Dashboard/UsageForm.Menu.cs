/*
 * Builds the menu for a project or global session cap and saves the chosen value. ShowQuotaMenu
 * lists preset values and checks the current one. Each item calls SetQuota, which either writes a
 * global override and reloads settings or stores the project's quota, and then redraws the panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using AiSelection;
using Resources;

namespace Dashboard;

sealed partial class UsageForm
{
	private void ShowQuotaMenu(bool quotaGlobal)
	{
		var menu = new ContextMenuStrip();
		double? actuel = quotaGlobal ? reglages.QuotaGlobalSessions : projet.QuotaSessions;
		var titre = new ToolStripMenuItem(Translator.Translate(quotaGlobal ? StringResources.aIj() : StringResources.aIJ())) { Enabled = false };
		menu.Items.Add(titre);

		// An item is checked when its value equals the current one; the null item, for projects
		// only, clears the project's own quota.
		void Ajouter(string texte, double? valeur)
		{
			var item = new ToolStripMenuItem(texte) { Checked = valeur == actuel };
			item.Click += (_, _) => SetQuota(quotaGlobal, valeur);
			menu.Items.Add(item);
		}

		if (!quotaGlobal)
			Ajouter(string.Format(Translator.Translate(StringResources.aIK()), reglages.QuotaProjetSessions > 0 ? string.Format(Translator.Translate(StringResources.pK()), ClaudeUsage.FormatNumber(reglages.QuotaProjetSessions)) : Translator.Translate(StringResources.GetString139())), null);
		double[] valeurs = quotaGlobal ? new double[] { 5, 10, 15, 20, 30, 50 } : new double[] { 1, 2, 3, 5, 10, 20 };
		// A custom current value missing from the presets is inserted in order so it also appears
		// checked.
		if (actuel is { } courant && courant > 0 && !valeurs.Contains(courant))
			valeurs = [.. valeurs.Append(courant).Order()];
		foreach (double valeur in valeurs)
			Ajouter(string.Format(Translator.Translate(valeur < 2 ? StringResources.aIL() : StringResources.aIk()), ClaudeUsage.FormatNumber(valeur)), valeur);
		menu.Items.Add(new ToolStripSeparator());
		// The 0 item is added last, after the separator.
		Ajouter(Translator.Translate(StringResources.aIl()), 0);
		ContextMenuForm.Show(menu, Cursor.Position, true);
	}

	private void SetQuota(bool quotaGlobal, double? valeur)
	{
		try
		{
			if (quotaGlobal)
			{
				// A null value is saved as 0, written with the invariant culture.
				Dictionary<string, string> valeurs = new() { [StringResources.Ns()] = valeur.GetValueOrDefault().ToString(CultureInfo.InvariantCulture) };
				AppSettings.SaveOverrides(valeurs);
				reglages = AppSettings.LoadSettings();
			}
			else
			{
				projet.QuotaSessions = valeur;
				ProjectFolderService.Enregistrer?.Invoke();
				// Clears the per-project ranking so it is recomputed; the cached weekly total is
				// kept.
				parProjet = null;
			}
		}
		catch (Exception erreur) when (erreur is IOException || erreur is UnauthorizedAccessException)
		{
			// Only file and permission errors are reported here; any other exception propagates,
			// and the redraw below is then skipped.
			ErrorReporter.Report(erreur, true);
		}
		if (!IsDisposed) contenu.RefreshContent();
	}
}
