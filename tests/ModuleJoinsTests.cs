using System.Reflection;
using System.Text.Json;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Dashboard;
using Domain;
using IdeaBoard2;
using Microsoft.Web.WebView2.WinForms;
using Resources;
using Workbench.Ui;

using static Tests.TestData;

namespace Tests;

/// <summary>
/// A module page's call to the host, the "create a module" card, the idea board's
/// subject bar and the big tree asked from a project page, each through the main
/// window the program creates.
/// </summary>
public class ModuleJoinsTests
{
    static ModuleJoinsTests() => TestData.UseTempFolder();

    [Fact]
    public void ModulePageCallRunsOnTheHostAndItsResultIsPostedBack()
    {
        TestData.WithMainWindowOnItsThread(fenetre =>
        {
            var module = new ModuleManifest { Key = StringResources.aqq() + "journal", Name = "journal" };
            // CreateBloc is overloaded, so the overload is chosen by its parameter types; this one
            // takes a manifest and a string.
            var bloc = (CollapsiblePanel)typeof(MainForm).GetMethod("CreateBloc", Flags, null, [typeof(ModuleManifest), typeof(string)], null)!.Invoke(fenetre, [module, null]);
            // Creating the content's handle before CoreWebView2 is read, since the next line
            // expects it to be non-null.
            _ = bloc.Contenu.Handle;
            var coeur = bloc.Contenu.Controls.OfType<WebView2>().Single().CoreWebView2!;

            // The page posts a "log" call, as window.chrome.webview.postMessage does.
            coeur.PostFromPage(JsonSerializer.Serialize(new { id = 7, action = StringResources.GetString9813(), args = new[] { "bonjour" } }));

            // The reply carries the call's id 7, which is how the page pairs an answer with its
            // call.
            Assert.Equal("{\"id\":7,\"result\":true}", Assert.Single(coeur.PostedWebMessages));
            Assert.Equal(StringResources.GetString9814() + "journal" + StringResources.GetString235() + "bonjour",
                Field<List<(DateTime qui, string texte)>>(fenetre, "evenements")[0].texte);
        });
    }

    [Fact]
    public void CreateCardMakesTheModuleWithItsPageAndTask()
    {
        TestData.WithMainWindowOnItsThread(fenetre =>
        {
            // A unique request lets the new module be found by its description among modules made
            // before.
            string demande = "un minuteur " + Guid.NewGuid().ToString("N").Substring(0, 6);
            Field<DeskPresetPanel.PanelActions>(Field<DeskPresetPanel>(fenetre, "pageModules"), "actions").Creer();
            PromptForm feuille = Application.OpenForms.OfType<PromptForm>().Single();
            TextBox texte = Field<TextBox>(feuille, "texte");
            texte.Text = demande;
            // Ctrl+Enter submits the prompt.
            typeof(Control).GetMethod("OnKeyDown", Flags)!.Invoke(texte, [new KeyEventArgs(Keys.Control | Keys.Enter)]);

            ModuleManifest module = ModuleStore.GetAllModules().Single(m => m.Description == demande);
            var pages = Field<List<TaskListPanel>>(fenetre, "pagesProjets");
            // This waits at most 600 × 20 ms = 12 s for the module's page to exist with a task.
            for (int i = 0; i < 600 && !pages.Any(p => p.Projet.Dossier == module.Dossier && p.Projet.Taches.Count > 0); i++)
                Pump(20);
            Project projet = pages.Single(p => p.Projet.Dossier == module.Dossier).Projet;
            try
            {
                Assert.True(Directory.Exists(Path.Combine(module.Dossier, ".git")));
                Assert.Equal(StringResources.ModuleRequestPrefix() + demande, Assert.Single(projet.Taches).Consigne);
            }
            finally
            {
                var orchestrateur = Field<TaskOrchestrator>(fenetre, "orchestrateur");
                // This waits at most 1200 × 50 ms = 60 s for the module's tasks to stop before the
                // project is removed.
                for (int i = 0; i < 1200 && projet.Taches.Any(orchestrateur.IsRunning); i++)
                    Pump(50);
                var projets = Field<List<Project>>(fenetre, "projets");
                projets.Remove(projet);
                ProjectStore.SaveProjects(projets);
                ProjectStore.FlushWrites();
            }
        });
    }

    [Fact]
    public void SubjectBarBesideTheIdeaBoardAddsTheTopicOnEnterAndStudiesIt()
    {
        // The tool's path is set to a stub script, so no real tool runs during the study.
        AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.GetString1365()] = TestData.Stub("claude-stub.py") });
        // The tool is signed in, as it must be for a study (a window that read it signed out closed
        // writing to it): the gate takes the account as a window reads it.
        ClaudeCli.LoginAsync(AppSettings.LoadSettings(), null).GetAwaiter().GetResult();
        WriteGate.UpdateFromAccount(ClaudeCli.GetAccountStatusAsync(AppSettings.LoadSettings()).GetAwaiter().GetResult());
        TestData.WithMainWindowOnItsThread(fenetre =>
        {
            Project projet = new() { Nom = "atelier" + Guid.NewGuid().ToString("N").Substring(0, 6), Dossier = Path.Combine(TestData.UseTempFolder(), "sujet-" + Guid.NewGuid().ToString("N")) };
            Directory.CreateDirectory(projet.Dossier);
            Field<List<Project>>(fenetre, "projets").Add(projet);
            var bloc = (CollapsiblePanel)typeof(MainForm).GetMethod("CreateBloc", Flags, null, [typeof(string)], null)!.Invoke(fenetre, [StringResources.aqi() + StringResources.aVS() + "9"]);
            TextBox barre = Field<TextBox>(fenetre, "barreSujet");
            Assert.True(bloc.Contains(barre));

            // The text before the colon names the project; the rest becomes the topic title, as
            // the next assertions show.
            barre.Text = projet.Nom + ": les armes";
            typeof(Control).GetMethod("OnKeyDown", Flags)!.Invoke(barre, [new KeyEventArgs(Keys.Enter)]);

            Topic sujet = Assert.Single(IdeaService.Etat.Projets.Single(d => d.Dossier == projet.Dossier).Sujets);
            Assert.Equal("les armes", sujet.Titre);
            Assert.Equal("", barre.Text);
            Assert.Contains(sujet.Id, IdeaService.EnCours);
            // This waits at most 1200 × 20 ms = 24 s for the study to finish.
            for (int i = 0; i < 1200 && IdeaService.EnCours.Contains(sujet.Id); i++)
                Pump(20);
            Assert.NotEmpty(sujet.Idees);
            // The test's project and its idea-board entry are removed so they do not carry over.
            IdeaService.Etat.Projets.RemoveAll(d => d.Dossier == projet.Dossier);
            Field<List<Project>>(fenetre, "projets").Remove(projet);
        });
    }

    [Fact]
    public void TreeTabClickedWhileTheTreeShowsOpensTheBigTree()
    {
        TestData.WithMainWindowOnItsThread(fenetre =>
        {
            Project projet = new() { Nom = "arbre", Dossier = Path.Combine(Path.GetTempPath(), "arbre-" + Guid.NewGuid().ToString("N")) };
            using var page = (TaskListPanel)typeof(MainForm).GetMethod("CreateProjectPage", Flags)!.Invoke(fenetre, [projet]);
            MethodInfo clic = typeof(Control).GetMethod("OnClick", Flags)!;
            Button fil = Field<Button>(page, "ongletFil");
            try
            {
                // Starting from the thread view makes the first tree click only switch the view.
                clic.Invoke(fil, [EventArgs.Empty]);
                clic.Invoke(page.OngletArbre, [EventArgs.Empty]);
                // A first click on the tree tab shows the tree on the page and opens no big
                // window; only a click while the tree shows opens one.
                Assert.Null(Field<Form>(fenetre, "fenetreArbres"));
                clic.Invoke(page.OngletArbre, [EventArgs.Empty]);

                using Form arbres = Field<Form>(fenetre, "fenetreArbres");
                Assert.True(arbres.Visible);
            }
            finally
            {
                // The chosen view is shared by every page: the thread view again, as at a start.
                clic.Invoke(fil, [EventArgs.Empty]);
            }
        });
    }

    /// <summary>
    /// These flags reach the protected and private instance members that the tests call.
    /// </summary>
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;
}
