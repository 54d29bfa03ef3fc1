using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using App.Planning;
using ClaudeRunner;
using Dashboard;
using Domain;
using IdeaBoard;
using IdeaBoard2;
using SuiviClaude;
using Idea = IdeaBoard2.Idea;

using static Tests.TestData;

namespace Tests;

/// <summary>
/// The idea board's own sending of what is pending and the activation ping of the
/// 30-second tick, each through the class the program creates.
/// </summary>
public class IdeaBoardTests
{
    static IdeaBoardTests() => TestData.UseTempFolder();

    [Fact]
    public void BoardHandsOnOnlyTheVisibleEntriesNotYetSentAndNotRunning()
    {
        Project avecIdees = NewProject(), sansIdees = NewProject();
        var precisee = new Idea { Titre = "menu", Consigne = "menu", Sous = [new Idea { Titre = "a", Pour = ["b"] }] };
        var brute = new Idea { Titre = "carte", Consigne = "carte" };
        var sujet = new Topic { Titre = "armes" };
        Folder dossierA = new() { Dossier = avecIdees.Dossier, Idees = [precisee, brute] }, dossierB = new() { Dossier = sansIdees.Dossier, Sujets = [sujet] };
        IdeaService.Etat.Projets.AddRange(new[] { dossierA, dossierB });
        try
        {
            // The board as the main window builds it, showing the chosen project and its unrefined idea.
            using var panneau = new IdeaBoardPanel(new List<Project> { avecIdees, sansIdees }) { Size = new Size(900, 5000) };
            (IdeaService.Etat.ProjetChoisi, IdeaService.Etat.SujetChoisi, IdeaService.Etat.IdeeChoisie) = (avecIdees.Dossier, null, brute.Id);
            panneau.RefreshContent();
            Assert.Equal(new[] { (sansIdees, (Topic)null, (Idea)null), (avecIdees, null, brute) }, panneau.PendingIdeas());

            // A refined idea is not sent again; a subject with no ideas is, unless its study is running.
            (IdeaService.Etat.ProjetChoisi, IdeaService.Etat.SujetChoisi, IdeaService.Etat.IdeeChoisie) = (sansIdees.Dossier, sujet.Id, null);
            IdeaService.EnCours.Add(sansIdees.Dossier);
            panneau.RefreshContent();
            Assert.Equal(new[] { (sansIdees, sujet, (Idea)null) }, panneau.PendingIdeas());
            IdeaService.EnCours.Add(sujet.Id);
            Assert.Empty(panneau.PendingIdeas());
        }
        finally
        {
            IdeaService.EnCours.Remove(sansIdees.Dossier);
            IdeaService.EnCours.Remove(sujet.Id);
            IdeaService.Etat.Projets.Remove(dossierA);
            IdeaService.Etat.Projets.Remove(dossierB);
            (IdeaService.Etat.ProjetChoisi, IdeaService.Etat.SujetChoisi, IdeaService.Etat.IdeeChoisie) = (null, null, null);
        }
    }

    [Fact]
    public void TickPingsTheToolOnlyWhenNoFiveHourWindowIsActive()
    {
        // The tool setting points at a wrapper of the stand-in that notes each call's arguments.
        string dossier = Path.Combine(TestData.UseTempFolder(), "ping-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dossier);
        string journal = Path.Combine(dossier, "appels.txt"), outil = Path.Combine(dossier, "claude");
        File.WriteAllText(outil, "#!/bin/sh\necho \"$*\" >> '" + journal + "'\nexec '" + TestData.Stub("claude-stub.py") + "' \"$@\"\n");
        Process.Start("chmod", "+x " + outil)!.WaitForExit();
        Directory.CreateDirectory(AppPaths.Dossier);
        string avant = File.Exists(AppPaths.Config) ? File.ReadAllText(AppPaths.Config) : null;
        File.WriteAllText(AppPaths.Config, "getstring1365=" + outil + Environment.NewLine);
        SynchronizationContext contexte = SynchronizationContext.Current;
        try
        {
            using var fenetre = new MainForm(false);
            // The tick's awaits go on in the pool: a window context of a second test thread is never run here.
            SynchronizationContext.SetSynchronizationContext(null);
            var etat = Field<MonitorState>(fenetre, "etat");
            // The queues saved by other tests stay paused, so that no run is under way during the ticks.
            List<Project> projets = Field<List<Project>>(fenetre, "projets"), actives = projets.Where(p => p.FileActive).ToList();
            actives.ForEach(p => p.FileActive = false);
            // A five-hour window is running: the tick re-measures later and sends no ping.
            etat.Derniere = new Mesure(DateTimeOffset.Now, new Fenetre(true, 10, DateTimeOffset.Now.AddHours(2)), null, false);
            Tick(fenetre);
            Assert.DoesNotContain("-p --no-session-persistence ping", File.Exists(journal) ? File.ReadAllLines(journal) : []);

            // No window is known: the tick pings the tool, then measures.
            etat.Derniere = null;
            Tick(fenetre);
            Assert.Contains("-p --no-session-persistence ping", File.ReadAllLines(journal));
            actives.ForEach(p => p.FileActive = true);
            ProjectStore.SaveProjects(projets);
            ProjectStore.FlushWrites();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(contexte);
            if (avant is null) File.Delete(AppPaths.Config); else File.WriteAllText(AppPaths.Config, avant);
        }
    }

    [Fact]
    public void ShownBoardIsTheIdeaZoneAndShowsTheMessageOfASubjectWithNoProject()
    {
        WithMainWindow(fenetre =>
        {
            using var fermeDialogues = CloseDialogsOver(fenetre);
            fenetre.Show();
            // The user adds the idea board to the desk from the modules drawer.
            List<IdeaBoardPanel> avant = Descendants(fenetre).OfType<IdeaBoardPanel>().ToList();
            Call(fenetre, "OpenChatOnSurface", Resources.StringResources.aqi());
            IdeaBoardPanel tableau = Descendants(fenetre).OfType<IdeaBoardPanel>().Except(avant).Single();
            Assert.Contains(tableau, Field<Control[]>(fenetre, "zoneIdees"));
            // The pointer moving over it is a stay in the idea zone.
            typeof(Control).GetMethod("OnMouseMove", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(tableau, [new MouseEventArgs(MouseButtons.None, 0, 10, 10, 0)]);
            Assert.True(Field<bool>(fenetre, "dansZoneIdees"));

            // A subject naming no open project: its message shows on the board on the desk.
            Field<TextBox>(fenetre, "barreSujet").Text = "rien de connu " + Guid.NewGuid().ToString("N");
            Assert.True(((Task)Call(fenetre, "SubmitSubjectAsync")).IsCompleted);
            Pump(1500);
            Assert.Equal(Resources.StringResources.bQj(), tableau.Message);

            // Closed, the board leaves the idea zone.
            Call(fenetre, "RemoveBloc", (CollapsiblePanel)tableau.Parent);
            Assert.DoesNotContain(tableau, Field<Control[]>(fenetre, "zoneIdees"));
        });
    }

    /// <summary>One 30-second tick, with the account read just now.</summary>
    private static void Tick(MainForm fenetre)
    {
        typeof(MainForm).GetField("compteLuLe", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(fenetre, DateTimeOffset.Now);
        Assert.True(((Task)typeof(MainForm).GetMethod("Rythme", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(fenetre, null)!).Wait(TimeSpan.FromMinutes(3)));
    }

    private static Project NewProject() => new() { Nom = "idees-" + Guid.NewGuid().ToString("N"), Dossier = Path.Combine(Path.GetTempPath(), "idees-" + Guid.NewGuid().ToString("N")) };
}
