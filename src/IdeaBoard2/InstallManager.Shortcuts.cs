/*
 * Creates and reads shortcut files through the shell's COM link object, and copies the executable
 * in chunks while reporting progress. Raccourci and CibleRaccourci each create a ShellLink, use it
 * through IShortcut and IPersistFile, and release it in a finally block.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Textes = global::Resources.StringResources;

namespace IdeaBoard2;

internal static partial class InstallManager
{
	/// <summary>Pose un raccourci vers l'exécutable.</summary>
	private static void Raccourci(string lien, string exe)
	{
		// The parent folder is created so Save does not fail when it is missing.
		Directory.CreateDirectory(Path.GetDirectoryName(lien)!);
		// Creating ShellLink makes the COM object; the cast queries it for the IShortcut
		// interface.
		var raccourci = (IShortcut)new ShellLink();
		try
		{
			raccourci.SetPath(exe);
			raccourci.SetWorkingDirectory(Path.GetDirectoryName(exe)!);
			raccourci.SetDescription(Textes.GetString161());
			raccourci.SetIconLocation(exe, 0);
			((IPersistFile)raccourci).Save(lien, true);
		}
		finally
		{
			// Releases the COM object at once rather than at garbage collection, even when Save
			// throws.
			Marshal.FinalReleaseComObject(raccourci);
		}
	}

	/// <summary>L'exécutable que vise un raccourci.</summary>
	private static string CibleRaccourci(string lien)
	{
		var raccourci = (IShortcut)new ShellLink();
		try
		{
			((IPersistFile)raccourci).Load(lien, 0);
			var cible = new StringBuilder(1024);
			// The buffer allows 1024 characters; no find data is requested and the flags are 0.
			raccourci.GetPath(cible, cible.Capacity, IntPtr.Zero, 0u);
			return cible.ToString();
		}
		finally
		{
			Marshal.FinalReleaseComObject(raccourci);
		}
	}

	/// <summary>
	/// Members must stay in the interface's vtable order; reordering or removing one would call the
	/// wrong slot.
	/// </summary>
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("000214F9-0000-0000-C000-000000000046")]
	private interface IShortcut
	{
		void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder fichier, int taille, nint donnees, uint options);
		void GetIdList(out nint liste);
		void SetIdList(nint liste);
		void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder description, int taille);
		void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);
		void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dossier, int taille);
		void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dossier);
		void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int taille);
		void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
		void GetHotkey(out short touche);
		void SetHotkey(short touche);
		void GetShowCmd(out int affichage);
		void SetShowCmd(int affichage);
		void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder chemin, int taille, out int indice);
		void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string chemin, int indice);
		void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string chemin, uint reserve);
		void Resolve(nint fenetre, uint options);
		void SetPath([MarshalAs(UnmanagedType.LPWStr)] string chemin);
	}

	/// <summary>La classe COM du raccourci de l'interpréteur de commandes Windows.</summary>
	[ComImport]
	[Guid("00021401-0000-0000-C000-000000000046")]
	private class ShellLink
	{
	}

	/// <summary>
	/// Copie l'exécutable vers sa cible par blocs, en annonçant la part copiée de 0 à 1 ; la cible
	/// est remplacée si elle existe.
	/// </summary>
	internal static async Task CopyWithProgressAsync(string source, string cible, IProgress<double> avancement)
	{
		// The source is opened with ReadWrite and Delete sharing; FileMode.Create empties an
		// existing target.
		using var lecture = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, useAsync: true);
		using var ecriture = new FileStream(cible, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
		// Math.Max avoids dividing by zero; an empty source copies nothing and reports nothing.
		long total = Math.Max(1, lecture.Length);
		long copie = 0;
		var tampon = new byte[81920];
		int lus;
		while ((lus = await lecture.ReadAsync(tampon, 0, tampon.Length).ConfigureAwait(false)) > 0)
		{
			await ecriture.WriteAsync(tampon, 0, lus).ConfigureAwait(false);
			copie += lus;
			// E.g. two 81,920-byte blocks of a 200,000-byte file report 163,840 / 200,000 =
			// 0.8192.
			avancement.Report((double)copie / total);
		}
	}
}
