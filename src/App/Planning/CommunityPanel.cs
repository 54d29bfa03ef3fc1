using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App.Drawing;
using Dashboard;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

/// <summary>
/// La vue « communauté » de la page d'un projet : les retours lus sur sa page (les plus récents
/// d'abord), chacun avec de quoi ouvrir sa tâche ou en faire une ; sans adresse, un lien pour la
/// donner.
/// </summary>
internal sealed class CommunityPanel : PanelBase
{
    /// <summary>Nombre de retours montrés ici ; la fenêtre de la communauté les montre tous.</summary>
    private const int Montres = 30;

    private readonly Func<Project> projet;

    public event Action? LienDemande;
    public event Action? Change;
    public event Action? ToutVoirDemande;
    public event Action<CommunityPost>? TacheDemandee;
    public event Action<CommunityPost>? ArbreDemande;

    public CommunityPanel(Func<Project> projet)
    {
        this.projet = projet;
        ContextMenuStrip = new ContextMenuStrip();
    }

    protected override string LireEmpreinte()
    {
        Project p = projet();
        string s = StringResources.GetString296();
        return $"{p.NexusUrl}{s}{p.Communaute.Count}{s}"
            + string.Join(s, p.Communaute.Select(c => $"{c.Cle}{s}{c.Etat}{s}{c.TacheId}{s}{c.Reponses}{s}{c.VuLe.Ticks}"));
    }

    protected override int PoserContenu(int largeur)
    {
        Project p = projet();
        const int x = 12;
        int y = 10, l = largeur - 2 * x;
        if (!Feedback.HasProjectUrl(p))
        {
            y += DrawText(Translator.Translate(StringResources.CommunityNoAddress()), Fonts.Normale, Palette2.TexteDiscret, x, y, l) + 6;
            DrawLinkButton(Translator.Translate(StringResources.CommunityAddAddress()), x + l, y, () => LienDemande?.Invoke(), Palette2.Vert);
            return y + LineHeight(Fonts.Normale) + 16;
        }

        var retours = p.Communaute.Where(c => c.Etat != ItemStatus.Ecarte).OrderByDescending(c => c.VuLe).ToList();
        if (retours.Count == 0)
            y += DrawText(Translator.Translate(StringResources.CommunityEmpty()), Fonts.Normale, Palette2.TexteDiscret, x, y, l) + 10;
        foreach (CommunityPost retour in retours.Take(Montres))
        {
            int haut = y;
            // The button on the right opens the task already made from the post, or makes one.
            int gauche = retour.TacheId != null
                ? DrawLinkButton(Translator.Translate(StringResources.CommunityOpenTask()), x + l, y, () => TacheDemandee?.Invoke(retour))
                : DrawLinkButton(Translator.Translate(StringResources.CommunityMakeTask()), x + l, y, () => ArbreDemande?.Invoke(retour));
            y += DrawText(retour.Titre, Fonts.Gras, retour.Etat == ItemStatus.Nouveau ? Palette2.Texte : Palette2.TexteDiscret, x, y, gauche - x - 8) + 2;
            string detail = string.Join(StringResources.GetString314(), new[] { retour.Auteur, retour.Date, retour.Reponses > 0 ? retour.Reponses.ToString() : null }
                .Where(v => !string.IsNullOrEmpty(v)));
            if (detail.Length > 0)
                y += DrawText(detail, Fonts.Petite, Palette2.TexteDiscret, x, y, l) + 2;
            if (retour.Resume is { Length: > 0 } resume)
                y += DrawText(TextFormatter.Truncate(resume, 300), Fonts.Normale, Palette2.Texte, x, y, l) + 2;
            // Reading a new post marks it as handled, which the project keeps.
            ZoneClic(new Rectangle(x, haut, gauche - x, y - haut), () =>
            {
                if (retour.Etat != ItemStatus.Nouveau)
                    return;
                retour.Etat = ItemStatus.ATraiter;
                Change?.Invoke();
            });
            y += 10;
        }
        if (retours.Count > 0)
        {
            DrawLinkButton(Translator.Translate(StringResources.CommunitySeeAll()) + retours.Count, x + l, y, () => ToutVoirDemande?.Invoke());
            y += LineHeight(Fonts.Normale) + 8;
        }
        return y + 8;
    }
}
