namespace App.Planning;

using System;
using System.IO;
using System.Threading.Tasks;
using global::App.Drawing;
using global::IdeaBoard2;

// Modèle de dictée et voix naturelle : état de leur installation, préparation en tâche de
// fond avec annulation, et classement des échecs pour l'affichage.
internal static class VoiceModelManager
{
	/// Marge ajoutée à la taille du modèle de dictée avant de comparer à la place libre.
	private const long Marge = 50_000_000;

	private static Task enCours;

	private static global::System.Threading.CancellationTokenSource annulation;

	private static readonly object verrou = new object();

	/// <summary>Remplace la préparation du modèle de dictée quand il est défini ; la
	/// vérification du modèle est alors sautée. Nul par défaut.</summary>
	internal static global::System.Func<string, global::System.Threading.CancellationToken, Task> Telechargement;

	/// <summary>Avancement pris quand le moteur de dictée n'en annonce pas. Nul par
	/// défaut.</summary>
	internal static double? AvancementEssai;

	/// <summary>Vrai pendant la vérification du modèle de dictée préparé.</summary>
	public static bool Verification { get; private set; }

	/// <summary>
	/// Despite the name, this returns true when nothing needs preparing: another engine is chosen,
	/// or the model for this precision is installed.
	/// </summary>
	public static bool DictationNeedsUpdate(AppSettings reglages) => reglages.DicteeMoteur != global::Resources.StringResources.mz() || global::ClaudeRunner.WhisperEngine.IsModelInstalled(reglages.DicteePrecision);

	/// <summary>
	/// Same inverted sense as the dictation check; an engine choice made explicitly by the user
	/// also counts as needing nothing.
	/// </summary>
	public static bool VoiceNeedsUpdate(AppSettings reglages) => reglages.VoixMoteur != global::Resources.StringResources.Na() || reglages.VoixMoteurChoisi || global::Domain.PiperVoices.IsVoiceInstalled(global::Domain.PiperVoices.FindVoice(reglages.VoixNaturelle));

	/// <summary>
	/// Preparation is offered only while voices are not refused for good and at least one of the
	/// two checks reports something missing.
	/// </summary>
	public static bool NeedsDownload(AppSettings reglages) => !reglages.PaquetVoixJamais && (!DictationNeedsUpdate(reglages) || !VoiceNeedsUpdate(reglages));

	// Remplace, quand il est défini, le test de présence de la voix française.
	internal static bool? VoixFrancaiseEssai;

	public static bool IsFrenchVoiceUnavailable(AppSettings reglages) => reglages.VoixMoteur == global::Resources.StringResources.GX()
		&& !(VoixFrancaiseEssai ?? global::Domain.SpeechPlayer.IsVoiceInstalled());

	public static void PlayVoiceTest()
	{
		if (ActionVoixEssai is { } action)
		{
			action(global::Resources.StringResources.BRA());
			return;
		}
		global::Domain.SpeechPlayer.OpenVoiceSettings();
	}

	public static void OpenVoiceHelp()
	{
		if (ActionVoixEssai is { } action)
		{
			action(global::Resources.StringResources.BRa());
			return;
		}
		try
		{
			global::System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo(global::Resources.StringResources.BRB()) { UseShellExecute = true });
		}
		catch (Exception erreur) when (erreur is global::System.ComponentModel.Win32Exception or InvalidOperationException)
		{
			ErrorReporter.Report(erreur, true);
		}
	}

	// Remplace, quand il est défini, l'ouverture des réglages ou de l'aide des voix.
	internal static Action<string> ActionVoixEssai;

	public static bool Annulee => annulation?.IsCancellationRequested == true;

	/// <summary>Vrai entre StartDownload et l'achèvement de la tâche.</summary>
	public static bool EnCours => enCours is { IsCompleted: false };

	public static double? Avancement => global::ClaudeRunner.WhisperEngine.Avancement ?? AvancementEssai;

	public static Task StartDownload()
	{
		lock (verrou)
		{
			// A second call while a run is still going returns the same task instead of starting
			// another run.
			if (enCours is { IsCompleted: false } deja) return deja;
			// The previous source is disposed only after its task has completed, so no running
			// preparation still holds its token.
			annulation?.Dispose();
			annulation = new global::System.Threading.CancellationTokenSource();
			var jeton = annulation.Token;
			// Passing the token to Task.Run too means a cancel before the work starts leaves the
			// task cancelled without running it.
			return enCours = Task.Run(() => PreparerAsync(jeton), jeton);
		}
	}

	/// <summary>Annule la préparation en cours, s'il y en a une.</summary>
	public static void CancelDownload()
	{
		// Under the lock, so StartDownload cannot dispose this source between the null check and
		// Cancel.
		lock (verrou) annulation?.Cancel();
	}

	private static async Task PreparerAsync(global::System.Threading.CancellationToken jeton)
	{
		AppSettings reglages = AppSettings.LoadSettings();
		// The settings are read once here, so both flags reflect the same snapshot for the save at
		// the end.
		bool dictee = !DictationNeedsUpdate(reglages);
		bool voix = !VoiceNeedsUpdate(reglages);
		if (dictee)
		{
			string precision = reglages.DicteePrecision;
			// Example: a 1,500,000,000 byte model needs 1,550,000,000 bytes free; the message
			// rounds both figures down to whole megabytes.
			long besoin = global::ClaudeRunner.WhisperEngine.GetModelSize(precision) + Marge;
			// When free space cannot be measured, the check is skipped rather than failing.
			if (PlaceLibre() is { } libre && libre < besoin)
				throw new DownloadException(FailureKind.Disque, string.Format(Translator.Translate(global::Resources.StringResources.Cat()),
					besoin / 1_000_000, libre / 1_000_000));
			if (Telechargement is { } telechargement)
			{
				await telechargement(precision, jeton);
			}
			else
			{
				await global::ClaudeRunner.WhisperEngine.StartPreparationAsync(precision, jeton);
				// Checked before loading, so a cancel that came in during preparation does not
				// start the verification.
				jeton.ThrowIfCancellationRequested();
				Verification = true;
				try { await global::ClaudeRunner.WhisperEngine.LoadFactoryAsync(precision); }
				finally { Verification = false; }
			}
		}
		// Nothing is saved after a cancel, so the next run makes the same checks again.
		jeton.ThrowIfCancellationRequested();
		global::System.Collections.Generic.Dictionary<string, string> supp = new();
		if (dictee) supp[global::Resources.StringResources.nc()] = global::Resources.StringResources.mz();
		if (voix) supp[global::Resources.StringResources.OI()] = global::Resources.StringResources.GX();
		// Only the parts that were prepared switch engine; with no override nothing is written.
		if (supp.Count != 0) AppSettings.SaveOverrides(supp);
	}

	/// <summary>L'espace disponible sur la partition du dossier commun ; nul quand on ne
	/// peut le mesurer.</summary>
	private static long? PlaceLibre()
	{
		try
		{
			return Path.GetPathRoot(AppPaths.Commun) is { Length: > 0 } racine
				? new global::System.IO.DriveInfo(racine).AvailableFreeSpace
				: null;
		}
		catch (Exception erreur) when (erreur is ArgumentException or global::System.IO.IOException
			or UnauthorizedAccessException) { return null; }
	}

	public static (FailureKind, string) ClassifyError(Exception erreur)
	{
		// Only the first inner exception of an aggregate is classified.
		Exception cause = erreur is AggregateException { InnerException: { } interne } ? interne : erreur;
		if (cause is DownloadException telechargement)
			return (telechargement.Probleme, telechargement.Message);
		if (cause is global::ClaudeRunner.WhisperEngine.ModelIntegrityException)
			return (FailureKind.Fichier, Translator.Translate(global::Resources.StringResources.BRb()));
		if (EstDisquePlein(cause))
			return (FailureKind.Disque, Translator.Translate(global::Resources.StringResources.BRC()));
		// Cancellations count as network failures because OperationCanceledException is caught in
		// this check.
		if (EstReseau(cause))
			return (FailureKind.Reseau, Translator.Translate(global::Resources.StringResources.BRc()));
		return (FailureKind.Autre, Translator.Translate(global::Resources.StringResources.BRD()));
	}

	// Disque plein : ERROR_HANDLE_DISK_FULL ou ERROR_DISK_FULL, ici ou dans une cause interne.
	private static bool EstDisquePlein(Exception erreur)
	{
		// Both HRESULTs wrap Win32 codes 39 and 112 under the 0x8007 prefix.
		if (erreur is IOException && erreur.HResult is unchecked((int)0x80070027) or unchecked((int)0x80070070))
			return true;
		return erreur.InnerException is { } interne && EstDisquePlein(interne);
	}

	private static bool EstReseau(Exception erreur)
	{
		// A broken download reads as an IOException around a SocketException, found through the
		// inner exception below.
		if (erreur is global::System.Net.Http.HttpRequestException
			or global::System.Net.Sockets.SocketException or TimeoutException or OperationCanceledException)
			return true;
		return erreur.InnerException is { } interne && EstReseau(interne);
	}

	private sealed class DownloadException : Exception
	{
		public DownloadException(FailureKind probleme, string message) : base(message)
		{
			Probleme = probleme;
		}

		public FailureKind Probleme { get; }
	}

	public enum FailureKind
	{
		Reseau = 0,
		Disque = 1,
		Autre = 2,
		Fichier = 3,
	}
}
