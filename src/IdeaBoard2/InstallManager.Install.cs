/*
 * Installs the running executable into a chosen folder, registers it under the current user's
 * registry, and retires earlier installations. InstallAsync lists other installed folders first,
 * then copies with progress, creates shortcuts, writes the program key through Inscrire, moves an
 * existing startup entry to the new executable, replaces an executable under the earlier name and
 * cleans the older folders on a background thread. ReplaceFileWithRetry and RepointerAncien
 * together retire an old executable: it is deleted or overwritten, and then the old key, startup
 * value, shortcuts and pinned links that aimed at it are moved to the new one.
 * UpdateVersionRegistry keeps the registered version current, and Desinstaller reverses the
 * installation, optionally removing data. When DossierEssai is set, the startup key and pinned
 * links are left alone.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Textes = global::Resources.StringResources;

namespace IdeaBoard2;

// L'installation elle-même : les dossiers où elle se fait, la clé du programme,
// et la copie de l'exécutable d'où il était lancé jusque dans cet endroit-là.
internal static partial class InstallManager
{
	/// <summary>Les choix soumis sur la page « Installation ».</summary>
	public sealed record Choix(string Dossier, bool Bureau, bool Menu, bool Lancer);

	/// <summary>
	/// Installe le programme là où Choix.Dossier le demande et renvoie le chemin de l'exécutable installé.
	/// </summary>
	public static async Task<string> InstallAsync(Choix choix, IProgress<double> avancement)
	{
		// The process's own executable is the copy source, so without a path there is nothing to
		// install.
		var moi = Environment.ProcessPath ?? throw new InvalidOperationException(Textes.GetString10056());
		var exeCible = Path.Combine(choix.Dossier, Textes.GetString2823());
		// Collected before Inscrire rewrites the program key with the target folder; afterwards
		// the folder recorded by an earlier install could no longer be read there.
		var anciennes = Echappements(choix.Dossier);

		// Needed before the copy opens the target with FileMode.Create; an existing folder is left
		// as it is.
		Directory.CreateDirectory(choix.Dossier);

		// Lancé depuis le dossier cible lui-même : rien à copier.
		if (!string.Equals(Path.GetFullPath(moi), Path.GetFullPath(exeCible), StringComparison.OrdinalIgnoreCase))
		{
			// Une copie déjà installée qui tourne doit se fermer avant d'être remplacée.
			if (File.Exists(exeCible))
				await Task.Run(() => CloseProcessesRunningFrom(exeCible, 120));

			// Overwrites any existing target and reports the copied fraction through avancement.
			await CopyWithProgressAsync(moi, exeCible, avancement);
		}
		// Reported even when the copy was skipped, so the progress always ends at 1.
		avancement.Report(1);

		if (choix.Bureau)
			Raccourci(Path.Combine(Bureau, Textes.GetString5792()), exeCible);
		if (choix.Menu)
			Raccourci(Path.Combine(MenuDemarrer, Textes.GetString5792()), exeCible);

		// Runs after the copy because Inscrire reads the size of exeCible, which must exist by
		// then.
		Inscrire(choix.Dossier, exeCible);

		// Le lancement au démarrage, s'il était demandé, suit le nouvel exécutable.
		if (DossierEssai == null)
		{
			// The value is rewritten only if it already holds a string, so a startup entry is
			// moved but never added.
			using var installations = Registry.CurrentUser.OpenSubKey(Textes.GetString4840(), writable: true);
			if (installations?.GetValue(Textes.GetString4841()) is string)
				installations.SetValue(Textes.GetString4841(), Textes.GetString196() + exeCible + Textes.GetString4842());
		}

		// L'exécutable sous l'ancien nom, dans le même dossier, est remplacé.
		var ancien = Path.Combine(choix.Dossier, Textes.GetString5766());
		// The running executable is never replaced here, since a process cannot delete its own
		// file.
		if (File.Exists(ancien) && !string.Equals(Path.GetFullPath(ancien), Path.GetFullPath(moi), StringComparison.OrdinalIgnoreCase))
		{
			// The outcome of the wait is not checked; ReplaceFileWithRetry still retries the
			// delete for about three seconds.
			CloseProcessesRunningFrom(ancien, 20);
			ReplaceFileWithRetry(ancien, exeCible);
		}

		// Kept off the calling thread because each old executable may be waited on for up to 60
		// seconds, plus retry sleeps.
		await Task.Run(() => NettoyerAnciennes(anciennes, exeCible));

		return exeCible;
	}

	/// <summary>Les autres dossiers où le programme est installé, hors de celui qu'on vise.</summary>
	private static List<string> Echappements(string dossier)
	{
		// Full path with the trailing separator trimmed, so "C:\X\" and "C:\X" compare as the same
		// folder.
		var ici = NormalizeFolderPath(dossier);
		var trouves = new List<string>();

		// Both the current and the earlier key may name a folder from a previous install.
		foreach (var cle in new[] { Cle, AncienneCle })
		{
			using var cleInstallation = Registry.CurrentUser.OpenSubKey(cle);
			Ajouter(cleInstallation?.GetValue(Textes.GetString5764()) as string);
		}

		// The default folders under LocalApplicationData are probed only outside test mode.
		if (DossierEssai == null)
		{
			var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Textes.GetString5484());
			Ajouter(Path.Combine(local, Textes.GetString5777()));
			Ajouter(Path.Combine(local, Textes.GetString161()));
		}

		return trouves;

		// Skips empty values, the target folder and folders already found, ignoring case, and
		// keeps a folder only if one of the executable names is present in it. A malformed path
		// that makes GetFullPath throw is silently dropped.
		void Ajouter(string? candidat)
		{
			try
			{
				if (string.IsNullOrEmpty(candidat))
					return;
				var normalise = NormalizeFolderPath(candidat);
				if (normalise.Equals(ici, StringComparison.OrdinalIgnoreCase) || trouves.Contains(normalise, StringComparer.OrdinalIgnoreCase))
					return;
				if (Noms.Any(nom => File.Exists(Path.Combine(normalise, nom))))
					trouves.Add(normalise);
			}
			catch (Exception Error) when (Error is ArgumentException or NotSupportedException or PathTooLongException) { }
		}
	}

	/// <summary>Remplace les anciennes installations par le nouvel exécutable et fait le ménage derrière elles.</summary>
	private static void NettoyerAnciennes(List<string> anciennes, string nouvelExe)
	{
		// For every old folder and every executable name found there, close its processes, then
		// delete or overwrite it; a failure is reported and the loop continues.
		foreach (var dossier in anciennes)
		{
			foreach (var exe in Noms.Select(nom => Path.Combine(dossier, nom)).Where(File.Exists))
			{
				try
				{
					CloseProcessesRunningFrom(exe, 60);
					ReplaceFileWithRetry(exe, nouvelExe);
				}
				catch (Exception Error) when (Error is IOException or UnauthorizedAccessException or COMException)
				{
					global::App.Planning.ErrorReporter.Report(Error, false);
				}
			}
		}

		// The earlier key is dropped only when its folder is one of the folders just cleaned,
		// compared in the same trimmed full-path form that Echappements produces.
		foreach (var cle in new[] { AncienneCle })
		{
			try
			{
				using var cleInstallation = Registry.CurrentUser.OpenSubKey(cle);
				if (cleInstallation?.GetValue(Textes.GetString5764()) is string dossier
					&& anciennes.Contains(Path.GetFullPath(dossier).TrimEnd(Path.DirectorySeparatorChar), StringComparer.OrdinalIgnoreCase))
				{
					// The handle is closed before the tree is deleted, so the delete does not run
					// while this handle is still open.
					cleInstallation.Dispose();
					Registry.CurrentUser.DeleteSubKeyTree(cle, false);
				}
			}
			catch (Exception Error) when (Error is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
			{
				global::App.Planning.ErrorReporter.Report(Error, false);
			}
		}

		// Non-recursive delete, only on empty folders, so anything a user left there stays.
		foreach (var dossier in anciennes)
		{
			try
			{
				if (Directory.Exists(dossier) && !Directory.EnumerateFileSystemEntries(dossier).Any())
					Directory.Delete(dossier);
			}
			catch (Exception Error) when (Error is IOException or UnauthorizedAccessException) { }
		}

		// Open copies on another executable are repointed only when all their processes exited
		// within 60 seconds.
		foreach (var copie in global::App.Planning.Launcher.FindCopies().Where(copie => copie.Ouverte && !string.Equals(copie.Exe, nouvelExe, StringComparison.OrdinalIgnoreCase)))
		{
			try
			{
				if (CloseProcessesRunningFrom(copie.Exe, 60))
					RepointerAncien(copie.Exe, nouvelExe);
			}
			catch (Exception Error) when (Error is IOException or UnauthorizedAccessException or System.Security.SecurityException or COMException)
			{
				global::App.Planning.ErrorReporter.Report(Error, false);
			}
		}
	}

	/// <summary>Écrit la clé du programme, qui le fait connaître dans la liste des programmes installés.</summary>
	private static void Inscrire(string dossier, string exe)
	{
		// Opens or creates the key; every value is overwritten on each install.
		using var cle = Registry.CurrentUser.CreateSubKey(Cle);
		cle.SetValue(Textes.GetString5778(), Textes.GetString161());
		// The current version formatted with three components.
		cle.SetValue(Textes.GetString5765(), global::App.Planning.UpdateService.Actuelle.ToString(3));
		// The first segment before '/' is used as the publisher, e.g. "owner/name" gives "owner";
		// an empty segment falls back to the resource string.
		var editeur = Depot.Split('/')[0];
		cle.SetValue(Textes.GetString5779(), editeur.Length > 0 ? editeur : Textes.GetString161());
		cle.SetValue(Textes.GetString5780(), exe + Textes.GetString5781());
		cle.SetValue(Textes.GetString5764(), dossier);
		cle.SetValue(Textes.GetString5782(), Textes.GetString196() + exe + Textes.GetString5783());
		// A link value is written only when Depot differs from its default.
		if (Depot != Textes.GetString138())
			cle.SetValue(Textes.GetString5784(), Textes.GetString5785() + Depot);
		cle.SetValue(Textes.GetString5786(), 1, RegistryValueKind.DWord);
		cle.SetValue(Textes.GetString5787(), 1, RegistryValueKind.DWord);
		// Size in KiB, e.g. 5,242,880 bytes / 1024 = 5120; Math.Min caps it before the int cast so
		// the DWORD cannot overflow.
		cle.SetValue(Textes.GetString5788(), (int)Math.Min(int.MaxValue, new FileInfo(exe).Length / 1024L), RegistryValueKind.DWord);
		// The date text uses the resource's format string.
		cle.SetValue(Textes.GetString5789(), DateTime.Now.ToString(Textes.GetString5790()));
	}

	/// <summary>Met à jour la version notée dans la clé du programme, et reprend l'inscription faite sous l'ancien nom.</summary>
	public static void UpdateVersionRegistry()
	{
		try
		{
			// Only when the running executable is the registered one, under either name.
			if (!EstInstallee)
				return;

			var exe = Environment.ProcessPath;
			if (exe != null)
			{
				// Only the key's presence matters; RepointerAncien is given the same path twice,
				// so a matching old registration moves to the current key, and shortcuts aiming at
				// this executable are recreated under the current name.
				var ancienneCle = Registry.CurrentUser.OpenSubKey(AncienneCle);
				if (ancienneCle != null)
				{
					ancienneCle.Dispose();
					RepointerAncien(exe, exe);
				}
			}

			using var cle = Registry.CurrentUser.OpenSubKey(Cle, true);
			var version = global::App.Planning.UpdateService.Actuelle.ToString(3);
			// Written only when the stored version differs, so an unchanged version costs no
			// registry write.
			if (cle != null && cle.GetValue(Textes.GetString5765()) as string != version)
				cle.SetValue(Textes.GetString5765(), version);
		}
		catch (Exception Error) when (Error is UnauthorizedAccessException or IOException or System.Security.SecurityException)
		{
			global::App.Planning.ErrorReporter.Report(Error, false);
		}
	}

	/// <summary>Efface l'ancien exécutable (ou l'écrase par le nouveau s'il résiste) et repointe ce qui le visait.</summary>
	public static void ReplaceFileWithRetry(string ancienExe, string nouvelExe)
	{
		var supprime = false;
		// Up to 10 attempts 300 ms apart, so a locked file is retried for about 3 seconds.
		for (var essai = 0; essai < 10 && !supprime; essai++)
		{
			try
			{
				File.Delete(ancienExe);
				supprime = true;
			}
			catch (Exception Error) when (Error is IOException or UnauthorizedAccessException)
			{
				Thread.Sleep(300);
			}
		}

		// If the file stays undeletable, its content is overwritten so the old path runs the new
		// version.
		if (!supprime)
		{
			try
			{
				File.Copy(nouvelExe, ancienExe, true);
			}
			catch (Exception Error) when (Error is IOException or UnauthorizedAccessException)
			{
				global::App.Planning.ErrorReporter.Report(Error, false);
			}
		}

		try
		{
			// Repointing runs whether the delete or the overwrite succeeded, or neither did.
			RepointerAncien(ancienExe, nouvelExe);
		}
		catch (Exception Error) when (Error is UnauthorizedAccessException or IOException or System.Security.SecurityException or COMException)
		{
			global::App.Planning.ErrorReporter.Report(Error, false);
		}
	}

	/// <summary>Fait pointer sur le nouvel exécutable l'ancienne inscription, le lancement au démarrage et les raccourcis qui visaient l'ancien.</summary>
	private static void RepointerAncien(string ancienExe, string nouvelExe)
	{
		// The earlier key is merged only when its folder is the new executable's folder: Inscrire
		// rewrites the current key with that folder, then the earlier key is deleted.
		using (var ancienneCle = Registry.CurrentUser.OpenSubKey(AncienneCle))
		{
			var dossier = ancienneCle?.GetValue(Textes.GetString5764()) as string;
			if (dossier != null && dossier != Textes.GetString138()
				&& string.Equals(Path.GetFullPath(dossier).TrimEnd('\\'), Path.GetDirectoryName(Path.GetFullPath(nouvelExe))!.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
			{
				Inscrire(dossier, nouvelExe);
				Registry.CurrentUser.DeleteSubKeyTree(AncienneCle, false);
			}
		}

		if (DossierEssai == null)
		{
			using var demarrage = Registry.CurrentUser.OpenSubKey(Textes.GetString4840(), true);
			var valeur = demarrage?.GetValue(Textes.GetString5761()) as string;
			// A startup value under the earlier name that mentions the old executable is replaced
			// by one under the current name, and the earlier value is removed.
			if (valeur != null && valeur.Contains(ancienExe, StringComparison.OrdinalIgnoreCase))
			{
				demarrage!.SetValue(Textes.GetString4841(), Textes.GetString196() + nouvelExe + Textes.GetString4842());
				demarrage.DeleteValue(Textes.GetString5761(), false);
			}
		}

		// A shortcut under either name that aims at the old executable is deleted and recreated
		// under the current name in the same folder.
		foreach (var dossier in new[] { Bureau, MenuDemarrer })
		{
			foreach (var nom in new[] { Textes.GetString5791(), Textes.GetString5792() })
			{
				var lien = Path.Combine(dossier, nom);
				if (File.Exists(lien) && VisePrecedent(CibleRaccourci(lien)))
				{
					File.Delete(lien);
					Raccourci(Path.Combine(dossier, Textes.GetString5792()), nouvelExe);
				}
			}
		}

		if (DossierEssai != null)
			return;

		var epingles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Textes.GetString5793());
		if (!Directory.Exists(epingles))
			return;

		// Pinned links are rewritten in place, keeping their file names.
		foreach (var lien in Directory.GetFiles(epingles, Textes.GetString5794()))
		{
			if (VisePrecedent(CibleRaccourci(lien)))
				Raccourci(lien, nouvelExe);
		}

		// An empty target never matches; otherwise full paths are compared ignoring case.
		bool VisePrecedent(string? cible)
		{
			return !string.IsNullOrEmpty(cible) && string.Equals(Path.GetFullPath(cible), Path.GetFullPath(ancienExe), StringComparison.OrdinalIgnoreCase);
		}
	}

	/// <summary>Désinstalle le programme ; sans confirmation préalable, la demande d'abord et relance en administrateur si le dossier est protégé.</summary>
	private static void Desinstaller(bool confirme, bool effacerDonnees)
	{
		// With no process path, both the executable and its folder fall back to the default
		// resource string.
		var exe = Environment.ProcessPath ?? Textes.GetString138();
		var dossier = Path.GetDirectoryName(exe) ?? Textes.GetString138();

		if (!confirme)
		{
			using var dialogue = new RemoveConfirmDialog();
			if (dialogue.ShowDialog() != DialogResult.OK)
				return;
			effacerDonnees = dialogue.EffacerDonnees;
			// When the folder is not writable, the program relaunches itself elevated with the
			// uninstall arguments and this instance stops; refusing elevation throws
			// Win32Exception, which shows a message instead.
			if (!CanWriteToFolder(dossier))
			{
				try
				{
					Process.Start(new ProcessStartInfo(exe, Textes.GetString5795() + (effacerDonnees ? Textes.GetString5796() : Textes.GetString138())) { UseShellExecute = true, Verb = Textes.GetString176() });
					return;
				}
				catch (Win32Exception)
				{
					MessageDialog.Ask(null, Textes.GetString5797(), Textes.GetString161());
					return;
				}
			}
		}

		// Other instances of this executable are asked to quit first; the current process is not
		// among them.
		CloseProcessesRunningFrom(exe, 20);

		// A shortcut is removed only if its target equals this executable, ignoring case.
		foreach (var lien in new[] { Bureau, MenuDemarrer }.SelectMany(d => new[] { Path.Combine(d, Textes.GetString5792()), Path.Combine(d, Textes.GetString5791()) }))
		{
			try
			{
				if (File.Exists(lien) && string.Equals(CibleRaccourci(lien), exe, StringComparison.OrdinalIgnoreCase))
					File.Delete(lien);
			}
			catch (Exception Error) when (Error is IOException or UnauthorizedAccessException or COMException)
			{
				global::App.Planning.ErrorReporter.Report(Error, false);
			}
		}

		// Startup values under both names are removed when they mention this executable.
		if (DossierEssai == null)
		{
			using var demarrage = Registry.CurrentUser.OpenSubKey(Textes.GetString4840(), true);
			foreach (var nom in new[] { Textes.GetString4841(), Textes.GetString5761() })
			{
				var valeur = demarrage?.GetValue(nom) as string;
				if (valeur != null && valeur.Contains(exe, StringComparison.OrdinalIgnoreCase))
					demarrage!.DeleteValue(nom, false);
			}
		}

		// The current key is always removed; the earlier key only when its folder matches this
		// one.
		Registry.CurrentUser.DeleteSubKeyTree(Cle, false);
		using (var ancienneCle = Registry.CurrentUser.OpenSubKey(AncienneCle))
		{
			var ancienDossier = ancienneCle?.GetValue(Textes.GetString5764()) as string;
			if (ancienDossier != null && string.Equals(ancienDossier.TrimEnd('\\'), dossier.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
				Registry.CurrentUser.DeleteSubKeyTree(AncienneCle, false);
		}

		// Computed before any deletion so the closing message can show where kept data lives.
		var donnees = (global::App.Planning.AppPaths.Renvoi ?? global::App.Planning.AppPaths.Commun).TrimEnd(Path.DirectorySeparatorChar);
		if (effacerDonnees)
		{
			// Within a relocated data folder only the relocator's listed entries are removed, not
			// the folder itself.
			var renvoi = global::App.Planning.AppPaths.Renvoi;
			if (renvoi != null)
			{
				foreach (var element in global::ClaudeRunner.FolderRelocator.Elements)
				{
					try
					{
						var chemin = Path.Combine(renvoi, element);
						if (File.Exists(chemin))
							File.Delete(chemin);
						else if (Directory.Exists(chemin))
							Directory.Delete(chemin, true);
					}
					catch (Exception Error) when (Error is IOException or UnauthorizedAccessException)
					{
						global::App.Planning.ErrorReporter.Report(Error, false);
					}
				}
			}

			foreach (var aEffacer in new[] { global::App.Planning.AppPaths.Commun.TrimEnd(Path.DirectorySeparatorChar), Path.Combine(dossier, Textes.GetString2436()) })
			{
				try
				{
					if (Directory.Exists(aEffacer))
						Directory.Delete(aEffacer, true);
				}
				catch (Exception Error) when (Error is IOException or UnauthorizedAccessException)
				{
					global::App.Planning.ErrorReporter.Report(Error, false);
				}
			}

			// The link list holds one fixed path plus every entry of the links folder, when it
			// exists.
			var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			var liens = new List<string> { Path.Combine(local, Textes.GetString5777()) };
			if (Directory.Exists(Path.Combine(local, Textes.GetString4843())))
				liens.AddRange(Directory.GetFileSystemEntries(Path.Combine(local, Textes.GetString4843())));

			// Seuls les liens de dossier sont retirés, jamais ce vers quoi ils pointent.
			foreach (var lien in liens)
			{
				try
				{
					// The reparse-point test still catches a link that Path.Exists does not report;
					// Directory.Delete without recursion removes only the link.
					if ((Path.Exists(lien) || new DirectoryInfo(lien).Attributes.HasFlag(FileAttributes.ReparsePoint))
						&& File.GetAttributes(lien).HasFlag(FileAttributes.ReparsePoint))
						Directory.Delete(lien);
				}
				catch (Exception Error) when (Error is IOException or UnauthorizedAccessException) { }
			}

			// The links folder is removed only once it is empty.
			try
			{
				var dossierLiens = Path.Combine(local, Textes.GetString4843());
				if (Directory.Exists(dossierLiens) && !Directory.EnumerateFileSystemEntries(dossierLiens).Any())
					Directory.Delete(dossierLiens);
			}
			catch (Exception Error) when (Error is IOException or UnauthorizedAccessException) { }

			try
			{
				File.Delete(Path.Combine(dossier, Textes.GetString2435()));
			}
			catch (Exception Error) when (Error is IOException or UnauthorizedAccessException) { }
		}

		// When data is kept, the message includes its folder path.
		MessageDialog.Ask(null, effacerDonnees ? Textes.GetString5800() : Textes.GetString5798() + donnees + Textes.GetString5799(), Textes.GetString161());

		// L'exécutable ne peut pas s'effacer lui-même pendant qu'il tourne : une commande cachée s'en charge après sa sortie.
		var commande = Textes.GetString5801();
		// UseShellExecute is false so CreateNoWindow takes effect; the command gets the executable
		// and its folder.
		Process.Start(new ProcessStartInfo(commande, $"{Textes.GetString5802()}{exe}{Textes.GetString5803()}{dossier}{Textes.GetString196()}") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
	}
}
