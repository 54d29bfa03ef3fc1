using System.Net.Sockets;
using System.Reflection;
using AiSelection;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using Dashboard;
using IdeaBoard2;
using Resources;
using SuiviClaude;

using static Tests.TestData;

namespace Tests;

/// <summary>
/// The global analysis from the analysis entry, the task's spending limit handed
/// to the AI tool, and the phone server's authorization and played-file route.
/// </summary>
public class RunnerJoinsTests
{
    /// <summary>
    /// The data folders exist before any test saves settings or reads analyses.
    /// </summary>
    static RunnerJoinsTests()
    {
        TestData.UseTempFolder();
        Directory.CreateDirectory(AppPaths.Dossier);
        Directory.CreateDirectory(AppPaths.Donnees);
    }

    [Fact]
    public async Task AnalysisEntryWritesTheGlobalAnalysisIntoTheChat()
    {
        // Overrides are saved before the window is created so that the window loads them.
        AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.GetString1365()] = TestData.Stub("claude-stub.py") });
        string dossier = Path.Combine(AppPaths.Donnees, "analyses_globales");
        // The count is taken first because other runs on the same folder may have left reports.
        // The test expects exactly one more.
        int avant = Directory.Exists(dossier) ? Directory.GetFiles(dossier).Length : 0;
        // Creating a WinForms window installs its own synchronization context. The previous one is
        // put back so the test's awaits are not posted to a loop nobody pumps.
        SynchronizationContext? contexte = SynchronizationContext.Current;
        MainForm fenetre;
        try { fenetre = new MainForm(false); }
        finally { SynchronizationContext.SetSynchronizationContext(contexte); }
        using (fenetre)
        {
            // The Options entry and the chat's "analyse_globale" action both run this.
            await (Task)typeof(MainForm).GetMethod("ExecuteMaintenanceAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(fenetre, null);

            // The newest file by write time is the report this run wrote.
            string rapport = File.ReadAllText(Directory.GetFiles(dossier).OrderBy(File.GetLastWriteTimeUtc).Last());
            Assert.Equal(avant + 1, Directory.GetFiles(dossier).Length);
            var messages = (List<MessageChat>)typeof(MainForm).GetField("messages", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(fenetre)!;
            // The chat's last message holds the whole report, unchanged.
            Assert.Equal(rapport, messages[^1].Texte);
        }
    }

    [Fact]
    public async Task TaskRunEndsAtItsSpendingLimit()
    {
        string dossier = Path.Combine(TestData.UseTempFolder(), "runner-budget-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dossier);

        // 0.0001 is the only spending limit passed, and it is low enough that the run must stop on
        // it. The reply text is shown if it does not.
        FinClaude fin = await ClaudeRunner2.RunAgent(TestData.ConfigWithTool(), StringResources.GetString138(), StringResources.GetString138(),
            dossier, "Ajoute un bouton Exporter", null, null, new List<string>(), Path.Combine(dossier, "j.log"),
            new Progress<Avancement>(), CancellationToken.None, 0.0001, null, null, null);

        Assert.True(fin.BudgetAtteint, fin.Texte);
    }

    [Fact]
    public async Task PhoneServerRefusesAShortAuthorizationAndServesThePlayingTrack()
    {
        const string jeton = "jeton-fichier-0123456789";
        // Port 0 lets the system pick a free port. The listener is stopped again so the server can
        // take that port.
        var ecoute = new TcpListener(System.Net.IPAddress.Loopback, 0);
        ecoute.Start();
        int port = ((System.Net.IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();
        string piste = Path.Combine(TestData.UseTempFolder(), "piste-" + Guid.NewGuid().ToString("N") + ".wav");
        File.WriteAllBytes(piste, [1, 2, 3, 4]);
        // The track as Play records it (its file); with no sound device here, Play itself stops before.
        FieldInfo courante = typeof(MusicPlayer).GetField("piste", BindingFlags.Static | BindingFlags.NonPublic)!;
        // The field is static, so it is cleared in finally to keep later tests from seeing a
        // playing track.
        courante.SetValue(null, piste);
        try
        {
            using var serveur = new PairedPageServer(new RemotePhone.PhoneBridge(), port, jeton);

            // The scheme word alone, shorter than a scheme and its token.
            Assert.Equal(401, (await Get(port, StringResources.PhoneViewRoute(), StringResources.BSC() + ": " + StringResources.BSc())).Code);
            var fichier = await Get(port, StringResources.PhoneFileRoute() + "?" + Uri.EscapeDataString(StringResources.aWI()) + "=" + jeton
                + "&" + Uri.EscapeDataString(StringResources.PhoneOriginalParameter()) + "=1");
            // 206 is a partial answer. Headers come first, so only the last four bytes are
            // compared with the file.
            Assert.Equal(206, fichier.Code);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, fichier.Reponse.Skip(fichier.Reponse.Length - 4));
        }
        finally
        {
            courante.SetValue(null, null);
        }
    }

    [Fact]
    public void SearchHitOpensItsTaskOnItsProjectPage()
    {
        SynchronizationContext? contexte = SynchronizationContext.Current;
        var fenetre = new MainForm(false);
        // The dialogs the window opens on its own are closed as they come up.
        using var fermeDialogues = CloseDialogsOver(fenetre);
        try
        {
            // Shown as Main shows it: its pages are created when they are shown.
            fenetre.Show();
            Pump(400);
            var tache = new Config2 { Consigne = "ajoute un bouton exporter" };
            var projet = new Project { Nom = "recherche-66", Dossier = Path.GetTempPath(), Categorie = ChangeKind.Autre, Taches = [tache] };
            ((List<Project>)Membre(fenetre, "projets")).Add(projet);
            Membre(fenetre, "AddProjectPage", projet);

            // The first passage found for "exporter" lies in the task's instruction.
            Membre(fenetre, "OpenPassage", PassageFinder.FindPassages([projet], "exporter").First(), "exporter");
            Pump(300);

            TaskListPanel page = ((List<TaskListPanel>)Membre(fenetre, "pagesProjets")).Single(p => p.Projet == projet);
            Assert.Same(page, Membre(fenetre, "pageVisible"));
            Assert.Same(tache, ((ListBox)page.ListeDesTaches).SelectedItem);
        }
        finally
        {
            // The window is closed and disposed before the context it replaced is put back.
            fenetre.Close();
            fenetre.Dispose();
            SynchronizationContext.SetSynchronizationContext(contexte);
        }
    }

    /// <summary>
    /// With no arguments, a non-public instance field of that name is read if one exists. Otherwise
    /// the first method with that name and that number of parameters is invoked.
    /// </summary>
    private static object? Membre(object o, string nom, params object[] args)
    {
        const BindingFlags tous = BindingFlags.NonPublic | BindingFlags.Instance;
        return args.Length == 0 && o.GetType().GetField(nom, tous) is { } champ
            ? champ.GetValue(o)
            : o.GetType().GetMethods(tous).First(m => m.Name == nom && m.GetParameters().Length == args.Length).Invoke(o, args);
    }

    /// <summary>One GET written as the phone's page sends it; the answer's code (0 for an empty reply) and bytes.</summary>
    private static async Task<(int Code, byte[] Reponse)> Get(int port, string chemin, string? entete = null)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(System.Net.IPAddress.Loopback, port);
        using NetworkStream flux = client.GetStream();
        // The request ends with a blank line so the head reads as complete.
        byte[] tete = System.Text.Encoding.ASCII.GetBytes("GET " + chemin + " HTTP/1.1" + (entete == null ? "" : StringResources.Fp() + entete) + "\r\n\r\n");
        await flux.WriteAsync(tete, 0, tete.Length);
        using var lu = new MemoryStream();
        // This reads until the server closes the connection, so an answer that leaves it open
        // keeps the test waiting.
        await flux.CopyToAsync(lu);
        string texte = System.Text.Encoding.ASCII.GetString(lu.ToArray());
        // The code is the three characters that follow the status line's prefix.
        return (texte.Length == 0 ? 0 : int.Parse(texte.Substring(StringResources.bkr().Length, 3)), lu.ToArray());
    }
}
