/*
 * Shows a single project: a RunnerGauge docked along the top and a CommunityPanel filling the
 * rest, both inside a padded host panel. The constructor binds the project into every panel
 * callback, so the panel never needs the project itself to call back. RefreshView asks enCours for
 * the current run, shows it in the gauge and sets the panel's busy flag. VerifierAsync and
 * Repondre both end by calling RefreshView, which keeps the gauge and panel matched to the latest
 * run.
 */
using App.Community;
using CommunityPanel = App.Community.CommunityPanel;
using App.Drawing;
using App.Planning;
using Domain;
using Resources;

namespace Dashboard;

internal sealed class ProjectForm : Form
{
    public readonly Project Projet;
    private readonly Func<Project, Task> verifier;
    private readonly Func<Project, ProjectRun> enCours;
    private readonly Action<Project> enregistrer;
    private readonly Func<AppSettings> config;
    private readonly RunnerGauge scene = new() { Dock = DockStyle.Top };
    private readonly CommunityPanel panneau;

    public ProjectForm(Project projet, Func<Project, Task> verifier, Action<Project, CommunityPost> creerTache, Action<Project, IReadOnlyList<CommunityPost>> toutConfier, Action<Project> enregistrer, Func<Project, ProjectRun> enCours, Func<AppSettings> config)
    {
        Projet = projet;
        this.verifier = verifier;
        this.enCours = enCours;
        this.enregistrer = enregistrer;
        this.config = config;
        Text = StringResources.ahm() + Feedback.ProjectDisplayName(projet);
        Icon = Palette2.Icone;
        Font = new Font(StringResources.GetString162(), 10f);
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(900, 780);
        MinimumSize = new Size(640, 480);

        panneau = new CommunityPanel(projet,
            () => _ = VerifierAsync(),
            post => creerTache(projet, post),
            posts => toutConfier(projet, posts),
            () => enregistrer(projet),
            Repondre);
        var hote = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 10), BackColor = Palette2.Fond };
        // The panel is added before the gauge on purpose. Docking lays out the last-added control
        // first, so the gauge takes its top strip and the Fill panel gets the space below it.
        hote.Controls.Add(panneau);
        hote.Controls.Add(scene);
        Controls.Add(hote);
        RefreshView();
    }

    public void RefreshView()
    {
        var analyse = enCours(Projet);
        scene.ShowItem(analyse);
        // The panel counts as analysing only while a run exists and has no EndedAt. A finished run
        // still appears in the gauge but leaves the panel idle.
        panneau.Analyse = analyse != null && !analyse.EndedAt.HasValue;
        panneau.RefreshContent();
    }

    private async Task VerifierAsync()
    {
        // Returns without starting a check if a run is already reported, so two checks never start
        // for the project from here.
        if (enCours(Projet) != null) return;
        var verification = verifier(Projet);
        // The first refresh shows what the check set up before its first await. The second
        // refresh, after the await, shows the finished state.
        RefreshView();
        await verification;
        RefreshView();
    }

    private void Repondre(CommunityPost post, Config2 tache)
    {
        // The project is saved only when the dialog reports true. The view is refreshed either
        // way.
        if (AnswerDialog.ShowAnswerDialog(this, Projet, post, tache, config))
            enregistrer(Projet);
        RefreshView();
    }
}
