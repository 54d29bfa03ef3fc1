/*
 * Works out where the planner keeps its data, and moves older per-user folders to newer places
 * when it can. Static fields initialize in declaration order and build on each other: Commun picks
 * the shared root, Origine chooses the executable folder or Commun, Renvoi reads an optional
 * pointer file in Origine, and Dossier takes Renvoi or else Origine. Migrer moves a folder only
 * while no other matching process runs. It undoes the move if Lier cannot leave a reparse point
 * behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using Resources;

namespace App.Planning;

internal static class AppPaths
{
    public static readonly string Exe = AppContext.BaseDirectory;
    /// <summary>
    /// A non-empty CREW_DATA_FOLDER wins and skips migration. It is made absolute and given exactly
    /// one trailing separator, so "D:\crew\" and "D:\crew" both give "D:\crew\".
    /// </summary>
    public static readonly string Commun = (Environment.GetEnvironmentVariable("CREW_DATA_FOLDER") is { Length: > 0 } d ? Path.GetFullPath(d).TrimEnd(Path.DirectorySeparatorChar) : Melange()) + Path.DirectorySeparatorChar;
    /// <summary>
    /// Must stay below Commun, since ResolveSharedPath combines with it.
    /// </summary>
    public static readonly string Lancements = Environment.GetEnvironmentVariable("CREW_SHORTCUTS_FOLDER") is { Length: > 0 } s ? s : ResolveSharedPath(StringResources.BnD());
    /// <summary>
    /// Lazy, so its migration runs on the first read of ComparatifHebdo, not when the class
    /// initializes.
    /// </summary>
    private static readonly System.Lazy<string> comparatifHebdo = new(() =>
    {
        string local = System.IO.Path.Combine(AppPaths.LocalAppData, StringResources.GetString161(), "config.json");
        string shared = System.IO.Path.Combine(AppPaths.LocalAppData, "ClaudeShellCustom", "config.json");
        if (Environment.GetEnvironmentVariable("CREW_DATA_FOLDER") is not { Length: > 0 })
            Migrer(shared, local);
        // The local path is kept when it exists or the shared one is absent. The shared path is
        // returned only when it alone exists.
        return System.IO.Directory.Exists(local) || !System.IO.Directory.Exists(shared) ? local : shared;
    });
    public static string ComparatifHebdo => comparatifHebdo.Value;
    /// <summary>
    /// Uses the executable folder when it already looks like a data folder or holds the pointer
    /// file.
    /// </summary>
    public static readonly string Origine = IsDataFolder(Exe) || File.Exists(Path.Combine(Exe, StringResources.XU())) ? Exe : Commun;
    /// <summary>
    /// Reads Origine, so it must follow it. A null result makes Dossier fall back to Origine.
    /// </summary>
    public static readonly string Renvoi = LireRenvoi();
    public static readonly string Dossier = Renvoi ?? Origine;
    public static readonly string Config = Path.Combine(Dossier, StringResources.Xv()), Donnees = Path.Combine(Dossier, "Données"), Etat = Path.Combine(Donnees, "état.json"), Historique = Path.Combine(Donnees, "historique.jsonl"), Erreurs = Path.Combine(Donnees, "erreurs.jsonl"), Projets = Path.Combine(Donnees, "projets.json"), Taches = Path.Combine(Donnees, "tâches.jsonl"), Sauvegardes = Path.Combine(Donnees, "historique"), Pieces = Path.Combine(Donnees, "pièces"), Espaces = ResolveSharedPath("Espaces");

    static string LocalAppData => Environment.GetEnvironmentVariable("CREW_LOCALAPPDATA") is { Length: > 0 } s ? s : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    static string Melange()
    {
        string ancien = Path.Combine(LocalAppData, StringResources.GetString161()), nouveau = Path.Combine(LocalAppData, StringResources.Bdc());

        Migrer(nouveau, ancien);

        return Directory.Exists(ancien) || !Directory.Exists(nouveau) ? ancien : nouveau;
    }

    static void Migrer(string from, string to)
    {
        try
        {
            // Nothing moves when the target exists, the source is missing, the source is already a
            // reparse point, or another matching process is running.
            if (Path.Exists(to) || !Path.Exists(from) || Reparse(from) || !EstLePlusAncienProcessus())
                return;
            if (File.Exists(from))
            {
                File.Move(from, to);
                return;
            }
            // If no link can be made at the old location, the move is undone so the old path still
            // works.
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            Directory.Move(from, to);
            if (!Lier(from, to))
                Directory.Move(to, from);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
        }
    }

    static bool Reparse(string path) => Path.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);

    static bool Lier(string source, string destination)
    {
        string programme = StringResources.Bdo(), arguments = $"{StringResources.BnA()}{source}{StringResources.Bna()}{destination}{StringResources.GetString196()}";
        using Process? p = Process.Start(new ProcessStartInfo(programme, arguments) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        if (p is null)
            return false;

        // The wait is capped at 10 seconds. Success is judged by the source now being a
        // reparse-point folder, not by the exit code.
        p.WaitForExit(10000);
        return Directory.Exists(source) && Reparse(source);
    }

    static bool EstLePlusAncienProcessus()
    {
        int processus = Environment.ProcessId;
        if (Environment.GetEnvironmentVariable("CREW_LOCALAPPDATA") is { Length: > 0 })
            return true;

        foreach (string nom in new[] { StringResources.auc(), StringResources.BDu(), StringResources.BnB(), StringResources.Bnb(), StringResources.aud() })
        {
            // Any process with one of the listed names and a different id blocks migration. Each
            // Process is disposed after its check.
            foreach (Process autre in Process.GetProcessesByName(nom))
                using (autre)
                    if (autre.Id != processus)
                        return false;
        }

        return true;
    }

    public static string ResolveSharedPath(string sous, string ancienNom = null)
    {
        string ancien = Path.Combine(LocalAppData, StringResources.aud(), ancienNom ?? sous), partage = Path.Combine(Commun, sous);

        if (Environment.GetEnvironmentVariable("CREW_DATA_FOLDER") is not { Length: > 0 })
            Migrer(ancien, partage);

        // For ResolveSharedPath("Espaces"), Commun + "Espaces" is compared with the same name
        // under LocalAppData. The old path wins only if the shared one is missing and the old one
        // exists.
        return Path.Exists(partage) || !Path.Exists(ancien) ? partage : ancien;
    }

    public static string BuildTempPath(params string[] sous) => Path.Combine([Path.GetTempPath(), StringResources.auc(), .. sous]);

    // Path.IsPathFullyQualified is missing on net48: a drive with its separator, a UNC path, or a
    // rooted path where the separator is '/'.
    static bool IsPathFullyQualified(string chemin) =>
        Path.DirectorySeparatorChar == '/'
            ? chemin.StartsWith("/", StringComparison.Ordinal)
            : chemin.Length >= 3 && chemin[1] == ':' && (chemin[2] == '\\' || chemin[2] == '/')
              || chemin.StartsWith(@"\\", StringComparison.Ordinal) || chemin.StartsWith("//", StringComparison.Ordinal);

    static string? LireRenvoi()
    {
        try
        {
            string pointer = Path.Combine(Origine, StringResources.XU());
            // A missing, blank or relative pointer is ignored and yields null.
            if (!File.Exists(pointer) || File.ReadAllText(pointer).Trim() is not { Length: > 0 } racine || !IsPathFullyQualified(racine))
                return null;

            return Path.GetFullPath(racine).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    public static bool Portable => Origine == Exe;

    public static bool Deplace => Renvoi is not null;

    public static bool IsDataFolder(string path) => File.Exists(Path.Combine(path, StringResources.Xv())) || Directory.Exists(Path.Combine(path, "Données"));
}
