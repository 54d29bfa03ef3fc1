using System.Drawing;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using AiSelection;
using App.Drawing;
using App.Planning;
using App.Planning2;
using Domain;

namespace Tests;

/// <summary>
/// The usage history kept when its first read fails, and an unfolded
/// message shown whole in the task's detail.
/// </summary>
public class UsageTimelineTests
{
    static UsageTimelineTests() => TestData.UseTempFolder();

    [Fact]
    public void AMeasurementAfterAFailedFirstReadKeepsTheStoredUsage()
    {
        Directory.CreateDirectory(AppPaths.Donnees);
        string chemin = Path.Combine(AppPaths.Donnees, "sessions.json");
        // The tracker keeps what it read in this static field. Clearing it makes the next call
        // read the file for the first time.
        FieldInfo prises = typeof(UsageTracker).GetField("prises", BindingFlags.Static | BindingFlags.NonPublic)!;
        DateTimeOffset hier = DateTimeOffset.Now.AddDays(-1);
        File.WriteAllText(chemin, JsonSerializer.Serialize(new List<TaskRecord>
        {
            new() { Start = hier, End = hier, Dossier = "ancien-projet", DisplayName = "ancien", Points = 3, Reset = hier },
        }));
        prises.SetValue(null, null);
        try
        {
            // The file is held by another writer while the tracker reads it the first time.
            using (new FileStream(chemin, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                UsageTracker.RecordsSince(null).ToList();
            // This write must not replace the stored records with only the new one.
            UsageTracker.RecordUsage(2, DateTimeOffset.Now.AddHours(2), []);

            // The earlier day's record is still in the file.
            Assert.Contains("ancien-projet", File.ReadAllText(chemin));
        }
        finally
        {
            prises.SetValue(null, null);
            File.Delete(chemin);
        }
    }

    [Fact]
    public void AnUnfoldedMessageShowsItsWholeText()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.Config)!);
        string dossier = Path.Combine(TestData.UseTempFolder(), "message-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dossier);
        var tache = new Config2 { Consigne = "relis le titre", Statut = JobState.Terminee, DebutLe = DateTimeOffset.Now.AddHours(-2), FinLe = DateTimeOffset.Now.AddHours(-1) };
        string message = "corrige aussi le menu\net garde la couleur du bandeau";
        tache.Echanges.Add(new Exchange2 { Message = message, Timestamp = DateTimeOffset.Now.AddMinutes(-90), EnvoyeLe = DateTimeOffset.Now.AddMinutes(-90) });
        var projet = new Project { Nom = "message", Dossier = dossier, Multitache = false, Taches = { tache } };
        var orchestrateur = new TaskOrchestrator([projet], () => new AppSettings(), () => "bloque");
        // The window is tall enough for the whole unfolded message to be laid out.
        using var fenetre = new Form { ClientSize = new Size(900, 2000), ShowInTaskbar = false };
        var detail = new TaskTimelinePanel(projet, orchestrateur, _ => (Color.Gray, "tâche")) { Dock = DockStyle.Fill };
        fenetre.Controls.AddRange([detail, detail.Entete]);
        fenetre.Show();
        detail.SetTask(tache);
        TestData.Pump(200);

        // Unfolded, the message is drawn whole, wrapped over more than one line.
        var corps = Assert.Single(detail.Textes, t => t.Texte == message);
        // Taller than one line means the message was wrapped, not cut to its first line.
        Assert.True(corps.Zone.Height > PanelBase.LineHeight(Fonts.Normale));
    }
}
