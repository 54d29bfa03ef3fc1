/*
 * Shows one checkbox for each executable copy, found either by Launcher.FindCopies or from a given
 * list of paths, and updates the checked copies one after another. The constructor builds the
 * layout and passes the copies to AfficherCopies, which picks the prechecked ones and hands each
 * to AjouterCopie. MettreAJourAffichage then sets the visibility and enabled state of the controls
 * from cases and fini. DemarrerInstallation is guarded by enCours and reports through two Progress
 * objects into the bar and the status label. When a list is given, the Shown event starts the
 * installation without a click.
 */
namespace App.Planning;

using System.IO;
using IdeaBoard2;
using Resources;
using static App.Planning.Launcher;

/// <summary>Fenêtre de mise à jour : liste les copies trouvées sur la machine avec leur version et leur état, et propose de mettre à jour celles qui sont cochées.
/// Quand une liste imposée est fournie, elle est affichée telle quelle au lieu d'un nouveau scan et l'installation démarre à l'ouverture.</summary>
internal sealed partial class UpdateDialog : Form
{
	private readonly FlowLayoutPanel liste = new()
		{ FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new(0, 0, 0, 6) };

	/// <summary>
	/// Pairs each checkbox with its copy; AjouterCopie checks it for duplicates and
	/// DemarrerInstallation reads the checked pairs from it.
	/// </summary>
	private readonly List<(CheckBox coche, Copie copie)> cases = [];
	private readonly Label aucune = new() { AutoSize = true, MaximumSize = new(560, 0), ForeColor = Palette2.Orange, Margin = new(0, 0, 0, 8), Visible = false };
	/// <summary>
	/// Maximum is 1000 so AfficherProgression can show a 0–1 fraction in thousandths.
	/// </summary>
	private readonly ProgressBar barre = new() { Width = 560, Height = 10, Maximum = 1000, Visible = false, Margin = new(0, 10, 0, 4) };
	private readonly Label etat = new() { AutoSize = true, MaximumSize = new(560, 0), Margin = new(0, 4, 0, 0), Visible = false };
	private readonly Button mettreAJour, autre, installer, fermer;
	private readonly List<string>? imposees;
	/// <summary>
	/// enCours blocks a second concurrent run; fini keeps the update button disabled after every
	/// checked copy has been updated.
	/// </summary>
	private bool enCours, fini;

	public UpdateDialog(List<string>? imposees = null)
	{
		this.imposees = imposees;
		string version = UpdateService.Actuelle.ToString(3);
		Text = StringResources.MiseAJourTitre() + version;
		Icon = Palette2.Icone;
		Font = new(StringResources.GetString162(), 10f);
		BackColor = Palette2.Fond;
		ForeColor = Palette2.Texte;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		StartPosition = FormStartPosition.CenterScreen;
		AutoScaleDimensions = new(96f, 96f);
		AutoScaleMode = AutoScaleMode.Dpi;
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;

		mettreAJour = Palette2.CreerBouton(StringResources.BoutonMettreAJour(), 150, MettreAJour_Click);
		mettreAJour.BackColor = Color.FromArgb(30, 52, 34);
		mettreAJour.FlatAppearance.BorderColor = Palette2.Vert;
		mettreAJour.Height = 36;
		autre = Palette2.CreerBouton(StringResources.BoutonAutreCrew(), 130, Autre_Click);
		autre.Height = 36;
		installer = Palette2.CreerBouton(StringResources.BoutonInstallerMaintenant(), 0, Installer_Click);
		installer.AutoSize = true;
		installer.Padding = new(8, 0, 8, 0);
		installer.Height = 36;
		installer.Visible = false;
		fermer = Palette2.CreerBouton(StringResources.GetString246(), 110, Fermer_Click);
		fermer.Height = 36;

		FlowLayoutPanel boutons = new() { AutoSize = true, Margin = new(0, 14, 0, 0) };
		boutons.Controls.AddRange([mettreAJour, autre, installer, fermer]);
		AcceptButton = mettreAJour;
		CancelButton = fermer;

		FlowLayoutPanel corps = new()
		{
			FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new(24, 20, 24, 18),
			Controls =
			{
				new Label { Text = StringResources.TitreMiseAJour(), AutoSize = true, Font = new(StringResources.GetString164(), 15f), Margin = new(0, 0, 0, 2) },
				new Label { Text = StringResources.VersionActuelle() + version, AutoSize = true, ForeColor = Palette2.TexteDiscret, Margin = new(1, 0, 0, 14) },
				new Label { Text = StringResources.DescriptifMiseAJour(), AutoSize = true, MaximumSize = new(560, 0), Margin = new(0, 0, 0, 12) },
				liste, aucune, barre, etat, boutons
			}
		};
		Controls.Add(corps);

		// liste imposée : pas de nouveau scan, toutes les copies sont précochées
		AfficherCopies(imposees is null ? Launcher.FindCopies() : [.. imposees.Where(File.Exists).Select(p => new Copie(p, UpdateService.GetFileVersion(p), false, InstallManager.FindProcessesByExe(p).Count > 0))]);
		Translator.TranslateControlTree(this);
		// Hooking Shown rather than running here lets the installation start only once the window
		// is visible.
		if (imposees is not null)
			Shown += DemarrerImmediat;
	}

	/// <summary>Affiche la liste ; coche toutes les copies si la liste est imposée, sinon celles pas à jour qui sont installées ou ouvertes, à défaut la première pas à jour.</summary>
	private void AfficherCopies(List<Copie> toutes)
	{
		// Example: A out of date and installed, B out of date and neither installed nor open, C up
		// to date; only A is prechecked, and B only if A were absent.
		List<Copie> precochees = [.. toutes.Where(c => !c.AJour && (c.Installee || c.Ouverte))];
		if (precochees.Count == 0)
		{
			Copie? retardataire = toutes.FirstOrDefault(c => !c.AJour);
			if (retardataire is not null)
				precochees.Add(retardataire);
		}
		foreach (Copie copie in toutes)
			AjouterCopie(copie, imposees is not null || precochees.Contains(copie));
		MettreAJourAffichage();
	}

	private void AjouterCopie(Copie copie, bool coche)
	{
		// Paths are compared ignoring case, so choosing an already listed executable through
		// Autre_Click adds nothing.
		if (cases.Any(c => string.Equals(c.copie.Exe, copie.Exe, StringComparison.OrdinalIgnoreCase)))
			return;
		List<string> mentions = [copie.Version is { } v ? Translator.Translate(StringResources.VersionCoche() + v.ToString(3)) : Translator.Translate(StringResources.VersionInconnue())];
		if (copie.Installee)
			mentions.Add(Translator.Translate(StringResources.CopieInstallee()));
		if (copie.Ouverte)
			mentions.Add(Translator.Translate(StringResources.CopieOuverte()));
		if (copie.AJour)
			mentions.Add(Translator.Translate(StringResources.CopieAJour()));

		CheckBox c = new()
		{
			Text = copie.Exe + StringResources.GetString242() + string.Join(StringResources.GetString314(), mentions),
			AutoSize = true, MaximumSize = new(560, 0), Checked = coche && !copie.AJour, Margin = new(0, 3, 0, 3),
			ForeColor = copie.AJour ? Palette2.TexteDiscret : Palette2.Texte       // à jour : lisible, mais pas proposé
		};
		cases.Add((c, copie));
		liste.Controls.Add(c);
	}

	private void MettreAJourAffichage()
	{
		bool vide = cases.Count == 0;
		aucune.Visible = vide;
		aucune.Text = Translator.Translate(StringResources.AucuneCopieCochee());
		// The install button is offered only when no copy is listed at all.
		installer.Visible = vide;
		mettreAJour.Enabled = !vide && !fini;
	}

	private async void MettreAJour_Click(object? sender, EventArgs e)
		=> await DemarrerInstallation();

	private void Autre_Click(object? sender, EventArgs e)
	{
		using OpenFileDialog choix = new() { Title = Translator.Translate(StringResources.TitreChoisirCopieCrew()), Filter = StringResources.FiltreVersionCrew() };
		if (choix.ShowDialog(this) != DialogResult.OK)
			return;
		// A file with no readable version is refused with an orange status, and nothing is added.
		if (UpdateService.GetFileVersion(choix.FileName) is not { } version)
		{
			AfficherEtat(StringResources.FichierPasDesCrew(), Palette2.Orange);
			return;
		}

		string chemin = Path.GetFullPath(choix.FileName);
		// The copy is stored under its full path but matched to processes by the path as chosen;
		// it arrives checked unless already up to date.
		AjouterCopie(new Copie(chemin, version, false, InstallManager.FindProcessesByExe(choix.FileName).Count > 0), true);
		MettreAJourAffichage();
	}

	private void Installer_Click(object? sender, EventArgs e)
	{
		using InstallForm attente = new(null, false);
		// The dialog closes only when the install form returns OK.
		if (attente.ShowDialog(this) == DialogResult.OK)
			Close();
	}

	private void Fermer_Click(object? sender, EventArgs e) => Close();

	private void AfficherEtat(string message, Color couleur)
	{
		etat.Text = Translator.Translate(message);
		etat.ForeColor = couleur;
		etat.Visible = true;
	}

	private void AfficherEtat(string message) => AfficherEtat(message, Palette2.TexteDiscret);

	private async void DemarrerImmediat(object? sender, EventArgs e) => await DemarrerInstallation();

	/// <summary>Met à jour, l'une après l'autre, les copies cochées ; la barre et l'état suivent la copie en cours.</summary>
	private async Task DemarrerInstallation()
	{
		// Both the button and the Shown handler are async void, so this flag keeps a run from
		// overlapping a running one.
		if (enCours)
			return;
		List<Copie> cochees = [.. cases.Where(c => c.coche.Checked).Select(c => c.copie)];
		if (cochees.Count == 0)
		{
			AfficherEtat(StringResources.AucuneCopieCochee(), Palette2.Orange);
			return;
		}
		enCours = true;
		mettreAJour.Enabled = autre.Enabled = false;
		barre.Visible = true;
		// Progress<T> created here on the UI thread posts its callbacks back to it, so the label
		// and bar can be set directly.
		Progress<string> suivi = new(AfficherEtat);
		Progress<double> avancement = new(AfficherProgression);
		try
		{
			// Copies are updated in sequence; if one throws, the rest are skipped, fini stays
			// false and the exception leaves through the finally block.
			foreach (Copie copie in cochees)
				await Launcher.InstallAsync(copie, suivi, avancement);
			fini = true;
			AfficherEtat(StringResources.CopieAJour(), Palette2.Vert);
		}
		finally
		{
			// Restores the buttons whether the run succeeded or failed; MettreAJourAffichage
			// re-enables the update button only if the run did not finish.
			enCours = false;
			autre.Enabled = true;
			MettreAJourAffichage();
		}
	}

	/// <summary>
	/// Example: 0.4567 becomes 456.7, which the cast truncates to 456; fractions below 0 or above 1
	/// are clamped to the bar's range.
	/// </summary>
	private void AfficherProgression(double fraction) => barre.Value = (int)Math.Clamp(fraction * 1000, 0, 1000);
}
