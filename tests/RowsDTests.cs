using System.Reflection;
using System.Windows.Forms;
using App.Drawing;
using App.Planning;
using Domain;
using AiSelection;
using IdeaBoard2;

namespace Tests;

/// <summary>Rows of the wrong joins put back on the project page.</summary>
public class RowsDTests
{
    static RowsDTests() => TestData.UseTempFolder();

    [Fact]
    public async Task TakingBackASendRemovesTheLastExchangeAndItsResult()
    {
        Config2 tache = new() { Consigne = "écrire le guide", Statut = JobState.Terminee, Resultat = "r2" };
        tache.Echanges.Add(new Exchange2 { Message = "tapé", CompteRenduAvant = "r0" });
        tache.Echanges.Add(new Exchange2 { Message = "auto", CompteRenduAvant = "r1", Auto = true });
        Project projet = new() { Nom = "essai", Dossier = Path.GetTempPath(), Taches = [tache] };
        using var ecran = new ProjectScreen([projet], new TaskOrchestrator([projet], () => new AppSettings(), () => "bloque"),
            _ => Task.FromResult<Project?>(null), () => ("quota", System.Drawing.Color.Empty), () => "compte", () => null, () => new AppSettings());
        var avant = MessageDialog.Reponse;
        // The confirmation is answered Yes without showing a window. The hook is static and shared
        // with other tests, so the previous answerer is put back in finally.
        MessageDialog.Reponse = _ => DialogResult.Yes;
        try
        {
            // The task card's Remove ("reprend le dernier envoi") runs LoadTaskAsync.
            await (Task)typeof(ProjectScreen).GetMethod("LoadTaskAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(ecran, [projet, tache])!;
        }
        finally { MessageDialog.Reponse = avant; }

        // Only the last exchange, the automatic one, is taken back. The typed one stays.
        Assert.Equal("tapé", Assert.Single(tache.Echanges).Message);
        // The result returns to the report saved before the removed exchange: r1, not r0.
        Assert.Equal("r1", tache.Resultat);
    }
}
