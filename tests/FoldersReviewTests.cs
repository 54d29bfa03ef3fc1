using System.Drawing;
using System.Windows.Forms;
using AiSelection;
using App.Drawing;
using App.Planning;
using App.Planning2;
using Domain;
using Resources;

namespace Tests;

/// <summary>
/// The task detail where a value was read that nothing set: the files listed as produced
/// since the last message typed to the task.
/// </summary>
public class FoldersReviewTests
{
    static FoldersReviewTests()
    {
        TestData.UseTempFolder();
        Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.Config)!);
    }

    [Fact]
    public void AppliedTaskListsOnlyFilesWrittenSinceTheLastTypedMessage()
    {
        string dossier = Path.Combine(TestData.UseTempFolder(), "produits-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dossier);
        string ext = StringResources.GetString6125();
        DateTimeOffset maintenant = DateTimeOffset.Now;
        var tache = new Config2 { Consigne = "essai", Statut = JobState.Appliquee, DebutLe = maintenant.AddHours(-3) };
        // What Submit makes for a message typed to the task, then one the program sent by itself.
        tache.Echanges.Add(new Exchange2 { Message = "corrige", Timestamp = maintenant.AddHours(-1), EnvoyeLe = maintenant.AddHours(-1) });
        tache.Echanges.Add(new Exchange2 { Message = "suite", Auto = true, Timestamp = maintenant.AddMinutes(-30) });
        var projet = new Project { Nom = "produits", Dossier = dossier, Multitache = false, Taches = { tache } };
        string ancien = Path.Combine(dossier, "avant" + ext), nouveau = Path.Combine(dossier, "apres" + ext);
        File.WriteAllText(ancien, "a");
        File.WriteAllText(nouveau, "b");
        File.SetLastWriteTime(ancien, maintenant.AddHours(-2).LocalDateTime);
        File.SetLastWriteTime(nouveau, maintenant.AddMinutes(-10).LocalDateTime);

        // The task's detail as the project page places it (the detail, then its header), shown with
        // the task chosen; the product search runs in the background.
        var orchestrateur = new TaskOrchestrator(new List<Project> { projet }, () => new AppSettings(), () => "bloque");
        using var fenetre = new Form { ClientSize = new Size(900, 3000), ShowInTaskbar = false };
        var detail = new TaskTimelinePanel(projet, orchestrateur, _ => (Color.Gray, "tâche")) { Dock = DockStyle.Fill };
        fenetre.Controls.Add(detail);
        fenetre.Controls.Add(detail.Entete);
        fenetre.Show();
        detail.SetTask(tache);
        for (int i = 0; i < 200 && !detail.Textes.Any(t => t.Texte.EndsWith("apres" + ext)); i++)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        List<string> textes = detail.Textes.Select(t => t.Texte).ToList();

        Assert.Contains(textes, t => t.EndsWith("apres" + ext));
        Assert.DoesNotContain(textes, t => t.EndsWith("avant" + ext));
    }
}
