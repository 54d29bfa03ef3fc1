using System.Globalization;
using System.Text.Json;
using System.Windows.Forms;
using AiSelection;
using App.Drawing;
using App.Planning;
using Dashboard;
using Domain;
using IdeaBoard;
using RemotePhone;
using Resources;
using SuiviClaude;
using Workbench.Ui;

namespace Tests;

/// <summary>
/// The phone bridge's view and command path (uploads and photos sent from the phone), the idea board's
/// contrast rule and the desk presets' copy keys.
/// </summary>
public class DashboardPartsTests
{
    static DashboardPartsTests() => TestData.UseTempFolder();

    /// <summary>
    /// The bridge is started once for the whole class with an empty orchestrator. Start runs before
    /// the instance is created.
    /// </summary>
    private static readonly Lazy<PhoneBridge> Pont = new(() =>
    {
        PhoneBridge.Start(new Control(), new TaskOrchestrator(new List<Project>(), () => new AppSettings(), () => ""), () => { }, _ => { });
        return new PhoneBridge();
    });

    /// <summary>
    /// This builds a command body as a JSON object.
    /// </summary>
    private static JsonElement Corps(Action<Utf8JsonWriter> ecrire)
    {
        using MemoryStream flux = new();
        // The writer is disposed, which flushes it, before the stream's bytes are read.
        using (Utf8JsonWriter w = new(flux))
        {
            w.WriteStartObject();
            ecrire(w);
            w.WriteEndObject();
        }
        using JsonDocument doc = JsonDocument.Parse(flux.ToArray());
        // Clone keeps the element valid after the JsonDocument is disposed at the end of the
        // method.
        return doc.RootElement.Clone();
    }

    private static void Fichiers(Utf8JsonWriter w, string tableau, params (string Nom, byte[] Octets)[] fichiers)
    {
        w.WriteStartArray(tableau);
        foreach ((string nom, byte[] octets) in fichiers)
        {
            w.WriteStartObject();
            // File content travels as Base64.
            w.WriteString(StringResources.XW(), Convert.ToBase64String(octets));
            w.WriteString(StringResources.Lb(), nom);
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    [Fact]
    public async Task PhoneUploadIsStoredUnderTodaysPiecesWithACleanName()
    {
        // The "../../" segments and the "!" must both be stripped, leaving "note de chantier.txt".
        ReponseTelephone r = await Pont.Value.SendCommand("fichiers", Corps(w => Fichiers(w, StringResources.IK(), ("../../note de chantier!.txt", new byte[] { 1, 2, 3 }))));

        Assert.True(r.Ok, r.Message);
        Assert.Equal(StringResources.uW() + "note de chantier.txt" + StringResources.bUo(), r.Message);
        // Uploads go into one folder per day, named with the invariant culture.
        string jour = Path.Combine(AppPaths.Pieces, DateTime.Now.ToString(StringResources.BRV(), CultureInfo.InvariantCulture));
        Assert.Contains(Directory.GetFiles(jour), f => f.EndsWith("note de chantier.txt", StringComparison.Ordinal) && File.ReadAllBytes(f).SequenceEqual(new byte[] { 1, 2, 3 }));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(11)]
    public async Task PhoneUploadRefusesAnEmptyOrOversizedBatch(int nombre)
    {
        (string, byte[])[] fichiers = Enumerable.Range(0, nombre).Select(i => ($"f{i}.txt", new byte[] { 7 })).ToArray();

        ReponseTelephone r = await Pont.Value.SendCommand("fichiers", Corps(w => Fichiers(w, StringResources.IK(), fichiers)));

        Assert.False(r.Ok);
        // Zero files and eleven files are both refused, and the reported limit is 10.
        Assert.Equal(nombre == 0 ? StringResources.bUM() : "10" + StringResources.bUm(), r.Message);
    }

    [Theory]
    [InlineData(1, "not an image", false)]
    [InlineData(7, "\u0089PNG", true)]
    public async Task PhoneTaskWithBadPhotosFailsBeforeAnyTaskIsAdded(int nombre, string debut, bool tropDePhotos)
    {
        byte[] octets = debut.Select(c => (byte)c).ToArray();
        (string, byte[])[] photos = Enumerable.Range(0, nombre).Select(i => ($"p{i}", octets)).ToArray();

        ReponseTelephone r = await Pont.Value.SendCommand("tache", Corps(w =>
        {
            w.WriteString("projet", "inconnu");
            w.WriteString("texte", "refaire le menu");
            Fichiers(w, StringResources.bUp(), photos);
        }));

        Assert.False(r.Ok);
        // The project "inconnu" matches nothing, yet the photo messages are expected, so the
        // photos are checked first. Seven PNG-like photos exceed the limit of 6, and one non-image
        // photo is refused.
        Assert.Equal(tropDePhotos ? "6" + StringResources.bUQ() : StringResources.bUR(), r.Message);
    }

    [Fact]
    public async Task PhoneViewListsOpenProjectsAndTheirTasks()
    {
        using Form fenetre = new();
        // Reading Handle creates the window, so work can be sent to its thread.
        _ = fenetre.Handle;
        Project projet = new() { Nom = "Atelier", Dossier = Path.Combine(Path.GetTempPath(), "atelier-" + Guid.NewGuid().ToString("N")) };
        Config2 tache = new() { Consigne = "refaire le menu" };
        projet.Taches.Add(tache);
        // A project whose tab is closed must be left out of the list.
        Project ferme = new() { Nom = "Archive", Dossier = Path.Combine(Path.GetTempPath(), "archive-" + Guid.NewGuid().ToString("N")), OngletFerme = true };
        PhoneBridge.Start(fenetre, new TaskOrchestrator(new List<Project> { projet, ferme }, () => new AppSettings(), () => ""), () => { }, _ => { });

        // The view is built on the window's thread, so this thread pumps its messages meanwhile.
        Task<byte[]> rendu = new PhoneBridge().RenderView(new VueTelephone(null, null, 0, null, 0, 0, null));
        // Blocking on the task here would stop the messages the view is waiting for. The 5 ms
        // sleep keeps the loop from spinning.
        while (!rendu.IsCompleted)
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }
        using JsonDocument vue = JsonDocument.Parse(await rendu);

        JsonElement projets = vue.RootElement.GetProperty(StringResources.hL());
        Assert.Equal(new[] { "Atelier" }, projets.EnumerateArray().Select(p => p.GetProperty(StringResources.Lb()).GetString()));
        JsonElement recente = Assert.Single(vue.RootElement.GetProperty(StringResources.GetText11653()).EnumerateArray());
        Assert.Equal(tache.Id, recente.GetProperty(StringResources.jw()).GetString());
        Assert.Equal(tache.Titre, recente.GetProperty(StringResources.GetString326()).GetString());
        Assert.Equal(StringResources.btg(), recente.GetProperty(StringResources.btn()).GetString());
    }

    [Fact]
    public void AllProjectsUsageReportReadsTheWindowsProjectsAndAProjectCapIsSaved()
    {
        TestData.WithMainWindow(fenetre =>
        {
            // This is the window's private list. The project added to it is removed in finally and
            // the projects are saved again.
            List<Project> projets = TestData.Field<List<Project>>(fenetre, "projets");
            Project projet = new() { Nom = "rapport-" + Guid.NewGuid().ToString("N"), Dossier = Path.Combine(Path.GetTempPath(), "rapport-" + Guid.NewGuid().ToString("N")), FileActive = false };
            // A finished task with a cost gives the report a record to find.
            Config2 tache = new() { Consigne = "refaire le menu", CoutUsd = 12, FinLe = DateTimeOffset.Now, Statut = JobState.Terminee, Ia = "sonnet" };
            projet.Taches.Add(tache);
            projets.Add(projet);
            try
            {
                // The report Options opens: every project's records, its shares and its cost summary.
                UsageForm.OpenForAll(AppSettings.LoadSettings());
                // Single requires exactly one open report. Disposing each report before the next
                // opens keeps that true.
                using (UsageForm tous = Application.OpenForms.OfType<UsageForm>().Single())
                {
                    Assert.Contains(TestData.Field<List<Releve>>(tous, "tous"), r => r.Tache == tache.Id);
                    Assert.Contains(TestData.Field<List<(Project, double, double)>>(tous, "parProjet"), x => x.Item1 == projet);
                }

                // The project's own report: the cap chosen in its menu is saved with the projects.
                UsageForm.Open(projet, AppSettings.LoadSettings());
                using (UsageForm sien = Application.OpenForms.OfType<UsageForm>().Single())
                    typeof(UsageForm).GetMethod("SetQuota", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(sien, [false, (double?)5]);
                // Pending writes are flushed before the projects are read back.
                ProjectStore.FlushWrites();
                Assert.Equal(5, ProjectStore.LoadProjects().Single(p => p.Dossier == projet.Dossier).QuotaSessions);
            }
            finally
            {
                projets.Remove(projet);
                ProjectStore.SaveProjects(projets);
                ProjectStore.FlushWrites();
            }
        });
    }

    [Theory]
    [InlineData(0, 0.0)]
    [InlineData(10, 0.003035)]
    [InlineData(128, 0.215861)]
    [InlineData(255, 1.0)]
    public void IdeaBoardInkContrastUsesTheWcagLinearLight(int canal, double attendu)
    {
        // Compared to 5 decimal places. 10/255 = 0.03922 falls in the linear part, and 0.03922 /
        // 12.92 = 0.003035. 128/255 = 0.50196 takes the curve ((x + 0.055) / 1.055)^2.4 =
        // 0.215861.
        Assert.Equal(attendu, IdeaBoardPanel.Linearize(canal), 5);
    }

    [Theory]
    [InlineData("quota~3", "quota")]
    [InlineData("quota", "quota")]
    [InlineData("perso.x~a~b", "perso.x")]
    public void DeskWindowCopiesShareTheirBaseKey(string cle, string baseAttendue)
    {
        // The base is the part before the first "~", so "perso.x~a~b" gives "perso.x". A key
        // without "~" is its own base.
        Assert.Equal(baseAttendue, DeskPresetPanel.GetBaseName(cle));
    }
}
