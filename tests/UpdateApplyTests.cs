using System.Diagnostics;
using App.Planning;
using Resources;

namespace Tests;

/// <summary>A downloaded update, started as the restart starts it, replaces the program.</summary>
public class UpdateApplyTests
{
    [Fact]
    public void DownloadedUpdateWaitsReplacesTheProgramAndRelaunchesIt()
    {
        // The download in the data folder (with the Windows stand-in's map beside it; its other
        // libraries from the build folder), and the installed program it is to replace.
        string bin = Path.GetDirectoryName(typeof(UpdateService).Assembly.Location);
        string dossier = Path.Combine(TestData.UseTempFolder(), "maj-" + Guid.NewGuid().ToString("N"));
        string nouveau = Path.Combine(dossier, "Workbench.nouveau.exe"), cible = Path.Combine(dossier, "app", StringResources.aBh());
        Directory.CreateDirectory(Path.GetDirectoryName(cible));
        File.Copy(Path.Combine(bin, "Program.exe"), nouveau);
        File.Copy(Path.Combine(bin, "Program.exe.config"), nouveau + ".config");
        File.Copy(Path.Combine(bin, "libwindows-standin.so"), Path.Combine(dossier, "libwindows-standin.so"));
        File.WriteAllText(cible, "old version");

        // As UpdateService.RestartApplication starts it: --mise-a-jour <pid of the running one> <program>.
        using Process ancienne = Process.Start("sleep", "3");
        var info = new ProcessStartInfo(nouveau, $"--mise-a-jour {ancienne.Id} \"{cible}\"") { UseShellExecute = false, RedirectStandardError = true };
        info.EnvironmentVariables["MONO_PATH"] = bin;
        using (Process miseAJour = Process.Start(info))
        {
            Assert.True(miseAJour.WaitForExit(60000));
            // Its relaunch of the program went through (as root too, where Mono reports an administrator).
            Assert.Equal(0, miseAJour.ExitCode);
        }

        // It waited for the running one to end, and the program is now the downloaded exe, not the
        // runtime that runs it.
        Assert.True(ancienne.HasExited);
        Assert.Equal(File.ReadAllBytes(nouveau), File.ReadAllBytes(cible));
    }
}
