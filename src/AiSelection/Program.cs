/*
 * Runs the desktop program's start-up. Several command-line modes get the first look at the
 * arguments and end the process if they handle them. A named mutex keyed to the data folder then
 * lets only one instance per folder go on, and a second instance instead asks the running one to
 * show itself. The surviving instance restores settings and language, passes the licence, setup,
 * tool and connection dialogs, installs message filters and runs the main form.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Animation;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Dashboard;
using Domain;
using IdeaBoard2;
using Resources;

namespace AiSelection;

internal static class Program {
	// L'identité de ce dossier-ci : l'empreinte de son chemin, soit seize caractères hexadécimaux.
	public static readonly string InstanceKey = Convert.ToHexString(SHA256
				.HashData(Encoding.UTF8.GetBytes(AppPaths.Dossier.ToLowerInvariant())))[..16];

	/// <summary>
	/// RegisterWindowMessage returns 0 on failure, which is why the post further down checks for a
	/// non-zero value.
	/// </summary>
	public static readonly int MessageMontrer = RegisterWindowMessage(StringResources.BTd() + InstanceKey);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern int RegisterWindowMessage(
		string Message);

	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool PostMessage(
		nint WindowHandle,
		int Message,
		nint WParam,
		nint LParam);

	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool AllowSetForegroundWindow(
		int ProcessId);

	[STAThread]
	private static void Main(string[] args) {
		// Each handler returns true when it consumed the arguments, and Main then exits without
		// starting the interface.
		if (ChunkedDownloader.CreateManifest(args))
			return;
		if (CloudPaths.RunCommand(args))
			return;
		if (UpdateService.ApplyUpdateFromArgs(args))
			return;
		if (InstallManager.RunFromArguments(args))
			return;
		UpdateService.HandleInstalledArg(args);
		// Un processus précédent désigné sur la ligne de commande : on attend qu'il se termine.
		int positionAttente = Array.IndexOf(args, StringResources.GetString195());
		// The marker must be followed by an integer; GetProcessById throws ArgumentException when
		// no such process is running, so a vanished process is ignored, and the wait is capped at
		// 30 seconds.
		if (positionAttente >= 0 && positionAttente + 1 < args.Length &&
			int.TryParse(args[positionAttente + 1], out int processusPrecedent)) {
			try {
				using Process precedent = Process.GetProcessById(processusPrecedent);
				precedent.WaitForExit(30000);
			} catch (ArgumentException) {
			}
		}
		ToolInstaller.CleanPath();
		if (File.Exists(AppPaths.Config)) {
			AppSettings configPreservee = AppSettings.LoadSettings();
			if (AdminElevation.DemanderRedemarrage(configPreservee, args)) return;
			AdminElevation.Appliquer(configPreservee);
		}
		using Mutex mutexUnique = new(true, StringResources.BTC() + InstanceKey,
			out bool premiere);
		// An instance started with the admin argument waits up to 4 seconds for the current holder
		// to release the mutex; an abandoned mutex counts as acquired.
		if (!premiere && AdminElevation.HasAdminArgument(args)) {
			try {
				premiere = mutexUnique.WaitOne(4000);
			} catch (AbandonedMutexException) {
				premiere = true;
			}
		}
		if (!premiere) {
			// -1 lets any process take the foreground, and 0xFFFF is the broadcast handle, so the
			// message reaches every top-level window.
			AllowSetForegroundWindow(-1);
			// L'instance déjà lancée est priée de se montrer.
			if (MessageMontrer != 0)
				PostMessage(0xFFFF, MessageMontrer, 0, 0);
			return;
		}
		UpdateService.CleanupDownloads();
		Patterns.AppBootstrapper.Initialize();
		Application.ThreadException += static (_, evenement) => ErrorReporter.Report(evenement.Exception, true);
		AppDomain.CurrentDomain.UnhandledException +=
			static (_, evenement) => RestartWatchdog.ReportFailure(evenement.ExceptionObject as Exception);
		ToolStripManager.Renderer = new DarkMenuRenderer();
		if (FolderRelocator.TryApplyPendingMove(args))
			return;
		// Computed before CreateDirectory, so it reflects the folder as it was found.
		bool premierLancement = !AppPaths.IsDataFolder(AppPaths.Dossier);
		Directory.CreateDirectory(AppPaths.Dossier);
		AppSettings configOrigine = AppSettings.LoadSettings();
		Translator.SetLanguage(configOrigine.Langue);
		ErrorLog.ReportBuildInfo();
		BackupRecovery.LaunchHistory.LaunchRecord lancement =
			BackupRecovery.LaunchHistory.RegisterLaunch(UpdateService.Actuelle.ToString(3));
		// Après la reprise d'une copie, la configuration relue pour la langue.
		if (BackupRecovery.ProcessLaunch(premierLancement, lancement)) {
			configOrigine = AppSettings.LoadSettings();
			Translator.SetLanguage(configOrigine.Langue);
		}
		FileWriter.BackupIfNeeded(configOrigine);
		InstallManager.UpdateVersionRegistry();
		if (!LicenseGate.ValidateOrPrompt(configOrigine))
			return;
		if (!SetupWizardForm.ShowSetupDialog(AppSettings.LoadSettings()))
			return;
		switch (ToolInstaller.ShowToolDialog(AppSettings.LoadSettings())) {
			case ToolInstaller.ToolAction.Quitter:
				return;
			// Starts a new copy of the executable with this process id appended to a resource
			// prefix, then returns so this process ends.
			case ToolInstaller.ToolAction.Relancer: {
					string executable = Environment.ProcessPath!;
					Process.Start(new ProcessStartInfo(executable, $"{StringResources.BTc()}{Environment.ProcessId}") {
						UseShellExecute = false, CreateNoWindow = true
					});
					return;
				}
			default:
				AppSettings configurationConnexion = AppSettings.LoadSettings();
				// Only an explicit false from the dialog ends start-up; true or null carries on.
				if (ModelRouter.IsClaudeUnavailable(configurationConnexion) &&
					ConnectDialog.ShowIfDisconnected(configurationConnexion,
						Task.Run(() => ClaudeCli.GetAccountStatusAsync(configurationConnexion))) == false)
					return;
				ZoomState.SetPercentage(configurationConnexion.ZoomTexte);
				Application.AddMessageFilter(new ZoomMessageFilter());
				Application.AddMessageFilter(new HotkeyFilter(AppSettings.LoadSettings));
				RestartWatchdog.Start2(args, AppSettings.LoadSettings);
				Placement.RegisterIdleHandler();
				MainForm fenetre = new(args.Contains(StringResources.BTD()));
				// Created after the first form, so the hook posts to the window thread's context; the
				// native parts of every window made from here on follow the dark theme.
				ApparenceNative.Initialiser();
				// Blocks until the main form closes.
				Application.Run(fenetre);
				break;
		}
	}
}
