using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Community;

/// <summary>
/// The content of a project's community window: every feedback post of the project, newest
/// first, with its category, state and author. A click on a post opens its task when it has one
/// (to answer it) or makes a task from it; the bar above starts a check of the project's page
/// and hands all unhandled posts over at once. <see cref="Analyse"/> is set while a check runs.
/// </summary>
internal sealed class CommunityPanel : UserControl
{
    private readonly Project projet;
    private readonly Action verifier;
    private readonly Action<CommunityPost> creerTache;
    private readonly Action<IReadOnlyList<CommunityPost>> toutConfier;
    private readonly Action enregistrer;
    private readonly Action<CommunityPost, Config2> repondre;
    private readonly ListView liste = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HeaderStyle = ColumnHeaderStyle.None,
        BorderStyle = BorderStyle.None,
        MultiSelect = false,
    };
    private readonly Button boutonVerifier;
    private readonly Button boutonConfier;
    private bool analyse;

    public CommunityPanel(Project projet, Action verifier, Action<CommunityPost> creerTache, Action<IReadOnlyList<CommunityPost>> toutConfier, Action enregistrer, Action<CommunityPost, Config2> repondre)
    {
        this.projet = projet;
        this.verifier = verifier;
        this.creerTache = creerTache;
        this.toutConfier = toutConfier;
        this.enregistrer = enregistrer;
        this.repondre = repondre;
        Dock = DockStyle.Fill;
        BackColor = liste.BackColor = Palette2.Fond;
        ForeColor = liste.ForeColor = Palette2.Texte;
        liste.Columns.Add(string.Empty, 420);
        liste.Columns.Add(string.Empty, 140);
        liste.Columns.Add(string.Empty, 120);
        liste.Columns.Add(string.Empty, 140);
        liste.ItemActivate += (_, _) => OuvrirChoisi();
        boutonVerifier = Palette2.CreateBarButton(Translator.Translate("Vérifier maintenant"), 180, (_, _) => { if (!analyse) this.verifier(); });
        boutonConfier = Palette2.CreateBarButton(Translator.Translate("Tout confier"), 180, (_, _) => ConfierTout());
        var barre = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 0, 0, 8), BackColor = Palette2.Fond };
        barre.Controls.Add(boutonVerifier);
        barre.Controls.Add(boutonConfier);
        Controls.Add(liste);
        Controls.Add(barre);
        Remplir();
    }

    /// <summary>A check of the project's page is running: the check button waits, and the list is refilled when it ends.</summary>
    public bool Analyse
    {
        get => analyse;
        set
        {
            bool fini = analyse && !value;
            analyse = value;
            boutonVerifier.Enabled = !value;
            if (fini) Remplir();
        }
    }

    /// <summary>Fills the list again from the project's posts (PanelBase-style refresh name).</summary>
    public void RefreshContent() => Remplir();

    private void Remplir()
    {
        liste.BeginUpdate();
        liste.Items.Clear();
        foreach (CommunityPost post in projet.Communaute.Where(p => !Feedback.IsAuthorBlocked(projet, p.Auteur)).OrderByDescending(p => p.VuLe))
        {
            var ligne = new ListViewItem(post.Titre) { Tag = post, ForeColor = post.Etat is ItemStatus.Corrige or ItemStatus.Ecarte ? Palette2.TexteDiscret : Palette2.Texte };
            ligne.SubItems.Add(Feedback.GetCategory(post));
            ligne.SubItems.Add(Feedback.StatusLabel(post.Etat));
            ligne.SubItems.Add(post.Auteur ?? StringResources.GetString138());
            liste.Items.Add(ligne);
        }
        liste.EndUpdate();
        boutonConfier.Enabled = Feedback.GetUnhandledFeedback(projet).Count > 0;
    }

    private void OuvrirChoisi()
    {
        if (liste.SelectedItems.Count == 0 || liste.SelectedItems[0].Tag is not CommunityPost post) return;
        // A post already linked to a task is answered from that task; otherwise a task is made from it.
        if (post.TacheId is { } id && projet.Taches.FirstOrDefault(t => t.Id == id) is { } tache)
            repondre(post, tache);
        else
            creerTache(post);
        enregistrer();
        Remplir();
    }

    private void ConfierTout()
    {
        List<CommunityPost> restants = Feedback.GetUnhandledFeedback(projet);
        if (restants.Count == 0) return;
        toutConfier(restants);
        enregistrer();
        Remplir();
    }
}
