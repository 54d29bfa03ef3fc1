/*
 * Checks whether the process runs elevated and manages the ways to run it with administrator
 * rights. Executer is the common path: it starts an external program named by a resource string,
 * either hidden with its output captured or through the shell with an elevation verb, where only
 * the exit code comes back. IsTaskRegistered and CheminExecutableTache query that program and
 * compare the executable path in its output with the current one. RegisterElevationTask writes a
 * definition file and passes it to the program. DemanderRedemarrage uses the registered entry
 * first and falls back to relaunching itself elevated, while Appliquer registers the entry once
 * the process is already elevated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Principal;
using App.Drawing;
using App.Planning;
using Resources;

namespace Animation;

internal static class AdminElevation
{
    private const string NomTache = "Crew Workbench (administrateur)";
    private const string ArgumentTache = "--admin-tache";

    public static bool Actif
    {
        get
        {
            using WindowsIdentity identite = WindowsIdentity.GetCurrent();
            // Under UAC a filtered token reports false here, so this reflects actual elevation
            // rather than mere group membership.
            return new WindowsPrincipal(identite).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>
    /// Exact, case-sensitive element match; an argument that only contains the marker does not
    /// count.
    /// </summary>
    public static bool HasAdminArgument(string[] arguments) => arguments.Contains(StringResources.GetString174());

    private static (int Code, string Sortie) Executer(string arguments, bool verbRunAs = false)
    {
        ProcessStartInfo demarrage = new(StringResources.GetString175(), arguments)
        {
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        if (verbRunAs)
        {
            // Shell execution is required for a verb to apply, and it rules out stream
            // redirection.
            demarrage.UseShellExecute = true;
            demarrage.Verb = StringResources.GetString176();
        }
        else
        {
            demarrage.UseShellExecute = false;
            demarrage.RedirectStandardOutput = true;
            demarrage.RedirectStandardError = true;
        }

        using Process? processus = Process.Start(demarrage) ?? throw new InvalidOperationException(StringResources.GetString177());
        // A shell-started process has no readable output, so a resource string stands in. Output
        // is read to the end before waiting.
        string sortie = verbRunAs ? StringResources.GetString138() : processus.StandardOutput.ReadToEnd();
        // Waits at most 30 s. If the process is still running, reading ExitCode throws
        // InvalidOperationException, which the callers catch.
        _ = processus.WaitForExit(30000);
        return (processus.ExitCode, sortie);
    }

    public static bool IsTaskRegistered()
    {
        try
        {
            (int code, string sortie) = Executer(StringResources.GetString178());
            // All three must hold: a zero exit code, a known process path, and output that
            // mentions the admin argument.
            if (code == 0 && Environment.ProcessPath is string chemin && sortie.Contains(StringResources.GetString174(), StringComparison.Ordinal))
            {
                string? cheminTache = CheminExecutableTache(sortie);
                // Paths are compared in full, ignoring case.
                return cheminTache is not null && cheminTache.Equals(chemin, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    private static string? CheminExecutableTache(string sortie)
    {
        // Takes the text between a start marker and the first end marker after it. Text such as
        // &quot;C:\Apps\x.exe&quot; with spaces around it yields C:\Apps\x.exe after
        // HTML-decoding, trimming and stripping quotes. Null when either marker is missing.
        int debut = sortie.IndexOf(StringResources.GetString179(), StringComparison.Ordinal);
        int fin = debut < 0 ? -1 : sortie.IndexOf(StringResources.GetString180(), debut, StringComparison.Ordinal);
        if (fin >= 0)
        {
            // This is the index just past the start marker, not a length.
            int longueurTexte = debut + StringResources.GetString179().Length;
            return WebUtility.HtmlDecode(sortie[longueurTexte..fin]).Trim().Trim('"');
        }
        return null;
    }

    public static bool RegisterElevationTask()
    {
        string? chemin = Environment.ProcessPath;
        if (chemin is null)
        {
            return false;
        }

        string fichier = Path.Combine(Path.GetTempPath(), StringResources.GetString181());

        using (WindowsIdentity identite = WindowsIdentity.GetCurrent())
        {
            // Values are XML-escaped so that characters like & or < in the user name or path keep
            // the file well-formed. The file is written as UTF-16.
            File.WriteAllText(fichier, StringResources.GetString182()
               + SecurityElement.Escape(identite.Name) + StringResources.GetString183()
               + SecurityElement.Escape(chemin) + StringResources.GetString184()
               + StringResources.GetString174() + StringResources.GetString185()
               + SecurityElement.Escape(Path.GetDirectoryName(chemin)) + StringResources.GetString186(), System.Text.Encoding.Unicode);
        }

        try
        {
            string arguments = $"{StringResources.GetString187()}{StringResources.GetString188()}{StringResources.GetString189()}{fichier}{StringResources.GetString190()}";
            (int code, _) = Executer(arguments, verbRunAs: !Actif);
            return code == 0;
        }
        catch (Win32Exception)
        {
            return false;
        }
        finally
        {
            // The temporary file is removed on every path, and a failed delete is ignored.
            try { File.Delete(fichier); } catch (IOException) { }
        }
    }

    public static bool CanElevate()
    {
        try
        {
            // A nonzero exit from the first command already counts as able to elevate. Otherwise
            // the second command is tried hidden, then again with the elevation verb.
            if (Executer(StringResources.GetString191()).Code != 0)
            {
                return true;
            }

            return Executer(StringResources.GetString192()).Code == 0
                || Executer(StringResources.GetString192(), verbRunAs: true).Code == 0;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    public static bool DemanderRedemarrage(AppSettings options, string[] arguments)
    {
        string? chemin;
        // Returns without acting when the option is off, the process is already elevated, a
        // specific argument is present, or the admin argument is present, which stops a relaunched
        // instance from looping. It also returns when the executable path is unknown.
        if (!options.LancerAdmin || Actif || arguments.Contains(StringResources.GetString193()) || HasAdminArgument(arguments)
            || (chemin = Environment.ProcessPath) is null)
        {
            return false;
        }

        try
        {
            // A zero exit from running the registered entry counts as success. A failure is only
            // reported, and the shell relaunch is tried instead.
            if (IsTaskRegistered() && Executer(StringResources.GetString194()).Code == 0)
            {
                return true;
            }
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            ErrorReporter.Report(ex, false);
        }

        List<string> premierPlan = [];
        for (int indice = 0; indice < arguments.Length; indice++)
        {
            // The matching argument is dropped together with the value that follows it. Arguments
            // containing spaces are wrapped in the quote resource.
            if (arguments[indice] == StringResources.GetString195())
            {
                indice++;
            }
            else
            {
                premierPlan.Add(arguments[indice].Contains(' ')
                    ? StringResources.GetString196() + arguments[indice] + StringResources.GetString196()
                    : arguments[indice]);
            }
        }

        try
        {
            // The current process id is appended after a resource string. Trim removes the leading
            // separator when no arguments remain.
            string argumentsDemarrage = $"{string.Join(StringResources.GetString197(), premierPlan)}{StringResources.GetString198()}{Environment.ProcessId}";
            _ = Process.Start(new ProcessStartInfo(chemin, argumentsDemarrage.Trim())
            {
                UseShellExecute = true,
                Verb = StringResources.GetString176()
            });
            return true;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    public static void Appliquer(AppSettings options)
    {
        // Registration is only attempted from an elevated process with the option on. Errors are
        // reported without being thrown.
        if (!options.LancerAdmin || !Actif)
        {
            return;
        }

        try
        {
            if (!IsTaskRegistered())
            {
                _ = RegisterElevationTask();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        {
            ErrorReporter.Report(ex, false);
        }
    }
}
