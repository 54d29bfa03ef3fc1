/*
 * Four independent xUnit facts, each checking one behaviour: a save while the account store file
 * is locked must keep the accounts already saved; a runner call with no progress callback finishes
 * without error; the improvement dialog holds its analysis button; and a drive root given as move
 * target resolves to a named folder under it.
 */
using System.Windows.Forms;
using App.Drawing;
using ClaudeRunner;
using Dashboard;
using Domain;
using Resources;
using SuiviClaude;

namespace Tests;

/// <summary>
/// The account store, the task runner and the dashboard dialogs, each on a fault that once lost data,
/// stopped a run or left a job out of reach.
/// </summary>
public class ClaudeRunnerDashboardTests
{
    static ClaudeRunnerDashboardTests()
    {
        TestData.UseTempFolder();
        Directory.CreateDirectory(App.Planning.AppPaths.Dossier);
    }

    [Fact]
    public void ASaveWhileTheStoreCannotBeReadKeepsTheOtherAccounts()
    {
        var garde = new ProviderAccount { AccountId = "garde-" + Guid.NewGuid().ToString("N") };
        var nouveau = new ProviderAccount { AccountId = "nouveau-" + Guid.NewGuid().ToString("N") };
        AccountStore.SaveAccount(garde);
        // The finally block removes both test accounts even when the assertion fails.
        try
        {
            // Another program holds the store for a moment, so it cannot be read.
            using (new FileStream(AccountStore.Fichier, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                try { AccountStore.SaveAccount(nouveau); }
                catch (IOException) { }
            // Whether or not the locked save threw, the account saved before the lock must still
            // be listed.
            Assert.Contains(AccountStore.LoadAccounts(), c => c.AccountId == garde.AccountId);
        }
        finally
        {
            AccountStore.RemoveAccount(garde.AccountId);
            // Removing the second account too covers the case where its save went through despite
            // the lock.
            AccountStore.RemoveAccount(nouveau.AccountId);
        }
    }

    [Fact]
    public async Task ATaskRunWithNoProgressAndNoExtraFoldersRuns()
    {
        string dossier = Path.Combine(TestData.UseTempFolder(), "runner-nu-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dossier);

        // The progress argument is null, which is the case the test name describes.
        FinClaude fin = await ClaudeRunner2.ExecuterAsync(dossier, "Ajoute un bouton Exporter", TestData.ConfigWithTool(),
            StringResources.GetString138(), StringResources.GetString138(), null, Path.Combine(dossier, "j.log"), CancellationToken.None);

        // fin.Texte is the message shown when the run reports an error.
        Assert.False(fin.Erreur, fin.Texte);
    }

    [Fact]
    public void TheImprovementDialogOffersItsAnalysis()
    {
        using var dialogue = new ImprovementForm(new Project { Nom = "analyse" }, "", new AppSettings(), () => { });

        // FindForm returning the dialog shows that the private 'analyser' button sits in the
        // dialog's control tree.
        Assert.Same(dialogue, TestData.Field<Button>(dialogue, "analyser").FindForm());
    }

    [Fact]
    public void ADriveRootAsMoveTargetGetsTheFolderAtItsRoot()
    {
        // The temp path gives a real drive root on this machine, such as "C:\".
        string racine = Path.GetPathRoot(Path.GetTempPath())!;

        Assert.Equal(Path.Combine(racine, StringResources.GetString161()), FolderRelocator.ResolveFolderPath(racine));
    }
}
