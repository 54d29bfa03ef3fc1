using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Textes = global::Resources.StringResources;

namespace IdeaBoard2;

// Retrouver les processus lancés depuis un exécutable donné, leur demander de quitter et attendre leur fin.
internal static partial class InstallManager
{
	[DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Unicode)]
	private static extern int RegisterWindowMessage(string message);

	[DllImport("user32.dll", EntryPoint = "PostMessage")]
	private static extern bool PostMessage(nint fenetre, int message, nint wParam, nint lParam);

	[DllImport("user32.dll", EntryPoint = "EnumWindows")]
	private static extern bool EnumWindows(WindowEnumProc rappel, nint parametre);

	[DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
	private static extern uint GetWindowThreadProcessId(nint fenetre, out uint numero);

	private delegate bool WindowEnumProc(nint fenetre, nint parametre);

	/// <summary>Les autres processus qui tournent à partir de cet exécutable.</summary>
	public static List<Process> FindProcessesByExe(string exe)
	{
		try
		{
			// Processes are matched by name, then by full path, so a same-named program elsewhere
			// is left alone; the current process is excluded so it never waits on itself.
			return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe))
				.Where(processus => processus.Id != Environment.ProcessId
					&& GetProcessExePath(processus) is string chemin
					&& string.Equals(Path.GetFullPath(chemin), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase))
				.ToList();
		}
		catch (InvalidOperationException)
		{
			return new List<Process>();
		}
	}

	/// <summary>Demande aux processus lancés depuis cet exécutable de quitter, puis attend leur fin.</summary>
	/// <returns>Vrai quand tous sont partis dans le délai.</returns>
	public static bool CloseProcessesRunningFrom(string exe, int secondes = 20)
	{
		var processus = FindProcessesByExe(exe);
		if (processus.Count == 0)
			return true;

		var ancien = Path.GetFileName(exe).Equals(Textes.GetString5766(), StringComparison.OrdinalIgnoreCase);
		// The old executable is sent a different registered message than the current one.
		var quitter = RegisterWindowMessage(ancien ? Textes.GetString5804() : Textes.GetString5000());
		var numeros = processus.Select(p => (uint)p.Id).ToHashSet();
		// RegisterWindowMessage returns 0 on failure; nothing is posted and the wait below just
		// runs until the deadline.
		if (quitter != 0)
		{
			EnumWindows((fenetre, _) =>
			{
				// Every top-level window of the targeted processes gets the message; returning
				// true keeps the enumeration going.
				if (GetWindowThreadProcessId(fenetre, out var numero) != 0 && numeros.Contains(numero))
					PostMessage(fenetre, quitter, IntPtr.Zero, IntPtr.Zero);
				return true;
			}, IntPtr.Zero);
		}

		var limite = DateTime.Now.AddSeconds(secondes);
		var tousPartis = true;
		foreach (var p in processus)
		{
			using (p)
			{
				try
				{
					// One deadline is shared: with 20 seconds and three processes, all three
					// together get 20 seconds, not 20 each; a negative remainder becomes 0.
					tousPartis &= p.WaitForExit((int)Math.Max(0d, (limite - DateTime.Now).TotalMilliseconds));
				}
				catch (InvalidOperationException)
				{
					// Il avait déjà quitté.
				}
			}
		}
		return tousPartis;
	}

	/// <summary>Le chemin de l'exécutable d'un processus, ou null quand il ne peut pas être lu.</summary>
	public static string? GetProcessExePath(Process processus)
	{
		try
		{
			// Access denied or an exited process gives null, and that process is not matched.
			return processus.MainModule?.FileName;
		}
		catch (Exception Error) when (Error is Win32Exception or InvalidOperationException)
		{
			return null;
		}
	}
}
