using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using App.Planning2;
using ClaudeRunner;
using Dashboard;
using Domain;
using IdeaBoard2;
using Resources;

namespace Cloud.Providers;

/// <summary>Le compte rendu d'une <strong>livraison</strong>, intégré à l'historique de la
/// tâche plutôt qu'épinglé au-dessus : statut, version, modèle, consommation du projet
/// et les passages de l'agent, un seul visible à la fois, avec leurs boutons.</summary>
internal sealed class TaskDetailPanel : PanelBase
{
    /// <summary>
    /// Returns the colour and label of a task's status. The label is part of Empreinte, so a change
    /// of status text alone forces a redraw.
    /// </summary>
    private readonly Func<Config2, (Color Couleur, string Libelle)> apparence;
    private Config2? tache;
    private int hauteurVoulue;
    private int hauteurAuDepart;
    private bool tire;
    private readonly TaskOrchestrator orchestrateur;
    private int rang;
    private Rectangle zonePasses;
    private Rectangle zoneLigne;
    private Rectangle zoneFrise;
    private Rectangle zoneConso;
    private bool glisseFrise;
    private bool survolFrise;
    private bool survolConso;
    private int apercuBoutons;
    private Exchange2? apercuVise;
    private bool deroule;
    private FlyoutPanel? apercu;
    private string apercuTitre = "";
    private string apercuTexte = "";
    private List<SuiviClaude.BoutonClaude> apercuListe = new();
    private DateTime eclaireLe = DateTime.MinValue;
    /// <summary>
    /// 60 ms per step. The flash lasts 1200 ms in total (see EclatPas), so it runs about 20 frames.
    /// </summary>
    private readonly System.Windows.Forms.Timer animationEclat = new() { Interval = 60 };
    /// <summary>
    /// The hover delay before the preview opens. Any mouse move off the line, mouse down or leave
    /// stops it first.
    /// </summary>
    private readonly System.Windows.Forms.Timer attenteApercu = new() { Interval = 220 };

    /// <summary>Valeur du bouton de réponse cliqué dans un passage.</summary>
    public event Action<string>? ReponseChoisie;

    /// <summary>Le passage visé par un clic sur sa ligne, son texte ou son aperçu.</summary>
    public event Action<Exchange2>? PassageVise;

    public TaskDetailPanel(
        TaskOrchestrator ai,
        Func<Config2, (Color, string)> apparence)
    {
        orchestrateur = ai;
        this.apparence = apparence;
        Dock = DockStyle.Top;
        AutoScroll = false;
        Height = 1;
        Visible = false;
    }

    /// <summary>Recharge la carte depuis la tâche courante.</summary>
    public void SetTask(Config2? ai)
    {
        // Only a different instance resets the position. Calling SetTask again with the same task
        // keeps the passage being viewed.
        if (!ReferenceEquals(ai, tache))
            // Changement de tâche : retour au passage le plus récent.
            rang = 0;
        tache = ai;
        Visible = ai is not null;
        Invalider();
    }

    protected override string LireEmpreinte()
    {
        Config2? tc = tache;
        // Every field that changes the drawing goes into the fingerprint. The current time to the
        // minute makes the card redraw once a minute, and EclatPas changes on each fade step, so
        // every frame of the flash redraws.
        return tc is null
            ? ""
            : $"{tc.Id}\u241f{tc.Titre}\u241f{apparence(tc).Libelle}\u241f{tc.Version}\u241f{tc.VersionLivree}\u241f{tc.Ia}\u241f{tc.Cran}\u241f{tc.FinLe}\u241f{tc.MinutesTravail.ToString(StringResources.GetString236())}\u241f{DateTime.Now:yyyy-MM-dd HH:mm}\u241f{tc.Resultat is null}\u241f{tc.ConclusionAvant}\u241f{tc.BoutonsAvant.Count}\u241f{tc.Echanges.Count}\u241f{ouvert}\u241f{rang}\u241f{hauteurTexte}\u241f{tc.Apres}\u241f{tc.Statut}\u241f{tc.Finie}\u241f{EclatPas}\u241f{deroule}\u241f{glisseFrise}\u241f{survolFrise}\u241f{survolConso}";
    }

    protected override int PoserContenu(int largeur)
    {
        Config2? tc = tache;
        // Returning 0 with no task keeps the panel at no height while it is hidden.
        if (tc is null) return 0;

        int px = 16, l = largeur - 32, y = 10;
        // Found by membership, so a task that belongs to no project gets no usage gauge and no
        // path line.
        Project? projetDeLaTache = orchestrateur.ListeProjets.FirstOrDefault(p => p.Taches.Contains(tc));
        int largeurTitre = l;

        // Une puce de plus sur la ligne, renvoyée à la ligne suivante si elle déborde.
        void AjouterPuce(string texte, Color couleur)
        {
            int largeurPuce = TextRenderer.MeasureText(texte, Fonts.PetiteGras).Width + 22;
            // px > 16 means the first chip on a row never wraps, even when it is wider than the
            // row. This prevents endless wrapping.
            if (px > 16 && px + largeurPuce > 16 + l)
            {
                px = 16;
                y += HauteurPuce + 4;
            }
            px += Puce(texte, couleur, px, y, false, null) + 6;
        }

        // La consommation du projet passe en tête de carte, à droite : curseur dessiné
        // à la main, pas de glyphe.
        zoneConso = Rectangle.Empty;
        if (projetDeLaTache is not null)
        {
            Rectangle conso = new(16 + l - 30, y + (HauteurLigne(Fonts.Titre) - 30) / 2, 30, 30);
            zoneConso = conso;
            Remplir(conso, survolConso ? Color.FromArgb(58, 58, 64) : Color.FromArgb(44, 44, 48), 7);
            Tracer(conso, survolConso ? Color.FromArgb(130, 130, 140) : Color.FromArgb(78, 78, 88), 1f, 7);
            int[] barres = { 7, 11, 14 };
            for (int i = 0; i < 3; i++)
            {
                Rectangle barre = new(conso.X + 8 + (i * 5), conso.Bottom - 8 - barres[i], 3, barres[i]);
                Color col = survolConso ? Palette2.Texte : Palette2.Bleu;
                Remplir(barre, col, 1);
            }
            ZoneClic(zoneConso, () => UsageForm.Open(projetDeLaTache, AppSettings.LoadSettings(), this, conso),
                StringResources.InfobulleConsommation(), null);
            // The title leaves room for the 30 px gauge plus a 12 px gap.
            largeurTitre = l - 30 - 12;
        }

        // Titre de la tâche
        y += Ecrire(tc.Titre, Fonts.Titre, Palette2.Texte, 16, y, largeurTitre, false) + 6;

        // Statut, puis la version mise en évidence.
        (Color couleur, string libelle) = apparence(tc);
        px = 16;
        AjouterPuce(TextFormatter.Abreger(libelle, 70), couleur);

        // La version réellement livrée (mesurée) prime : Version n'est que ce que le
        // moteur a demandé.
        string? version = tc.VersionLivree ?? tc.Version;
        if (version is not null)
            AjouterPuce(tc.VersionLivree is not null ? version + " (mesurée)" : version + StringResources.SuffixeVersionDemandee(), Palette2.Vert);
        if (tc.Ia is not null)
            AjouterPuce(tc.Ia, Palette2.TexteDiscret);
        if (tc.Cran is { } cran)
            AjouterPuce(Autonomy.Crans[Math.Clamp(cran, 0, Autonomy.Crans.Length - 1)].Icone + " " + Translator.Translate(Autonomy.Crans[Math.Clamp(cran, 0, Autonomy.Crans.Length - 1)].Nom), Autonomy.Crans[Math.Clamp(cran, 0, Autonomy.Crans.Length - 1)].Couleur);
        if (tc.FinLe.HasValue && TaskEstimator.GetObservedMinutes(tc) is { } restees)
            AjouterPuce("⏳ limite " + TaskEstimator.FormatMinutes(restees), Palette2.TexteDiscret);
        y += HauteurPuce + 10;

        // Le chemin dans le projet, ou la boucle automatique qui attend.
        if (!TaskOrchestrator.IsDone(tc) && !tc.EnAmelioration)
        {
            Project? projet = orchestrateur.ListeProjets.FirstOrDefault(p => p.Taches.Contains(tc));
            if (projet is not null)
            {
                Config2? courant = TaskOrchestrator.GetFirstBlocker(projet, tc);
                int nbAttente = TaskListing.OrderedVisibleTasks(orchestrateur, projet, tc).Count;
                if (courant is not null || nbAttente > 0)
                {
                    string entete = courant is not null
                        ? TaskListing.BuildProjectSummary(projet, tc, 50).Replace(" › ", "/") + Translator.Translate(" · boucle automatique, soi-même")
                        : Translator.Translate("boucle automatique (elle, pas soi) · personne ne manque");
                    int larg = LargeurTexte(entete, Fonts.Petite) + 8;
                    Rectangle rEnt = new(14, y - 2, Math.Min(l, larg + 4), HauteurLigne(Fonts.Petite) + 6);
                    Ecrire(entete, Fonts.Petite, courant is not null ? Palette2.Bleu : Palette2.TexteDiscret, 16, y, larg, false);
                    ZoneClic(rEnt, () => TaskPickerForm.ShowAt(FindForm(), Cursor.Position, orchestrateur, projet, tc));
                    y += HauteurLigne(Fonts.Petite) + 10;
                }
            }
        }

        // Le compte-rendu d'une livraison : conclusion + choix du passage.
        List<PassageEntry> passages = Passages(tc);
        if (passages.Count > 0)
            y = DessinerPassages(tc, passages, 16, y, l) + 8;

        // Trait de séparation avec l'historique
        TracerLigne(16, y - 1, l, Palette2.Piste);

        // Si la hauteur voulue diffère de la hauteur réellement rendue, on la redemande
        // au panneau, jamais pendant le rendu lui-même.
        if (y != hauteurVoulue)
        {
            hauteurVoulue = y;
            BeginInvoke(() =>
            {
                if (!IsDisposed)
                    Height = hauteurVoulue;
            });
        }
        return y;
    }

    /// <summary>Le texte du compte rendu, ligne par ligne, sans marques de titre ni lignes vides.</summary>
    private static string? TexteLisible(string? texte)
    {
        if (string.IsNullOrEmpty(texte)) return null;
        // Heading marks and empty lines are dropped. A text made only of those returns an empty
        // string, not null.
        return string.Join(StringResources.SeparateurLignes(), texte.Replace(StringResources.CaractereIgnore(), "").Split('\n')
            .Select(ligne => ligne.TrimEnd().TrimStart('#', ' ').Replace(StringResources.MarqueIgnoree1(), "").Replace(StringResources.MarqueIgnoree2(), ""))
            .Where(ligne => ligne.Length > 0));
    }

    /// <summary>Les passages de la tâche, du plus récent au plus ancien. Le plus récent
    /// porte la conclusion et les boutons de la tâche.</summary>
    private static List<PassageEntry> Passages(Config2 tc)
    {
        // Replaced exchanges are dropped, and so are exchanges with neither text nor buttons.
        // Echanges is taken oldest first, so [^1] is the newest.
        List<PassageEntry> passages = tc.Echanges
            .Where(e => !e.Remplace && (!string.IsNullOrEmpty(e.CompteRenduAvant) || e.Boutons.Count > 0))
            .Select(e => new PassageEntry(TaskOrchestrator.Summarize(e.CompteRenduAvant), e.Boutons, e.Timestamp, e, TexteLisible(e.CompteRenduAvant)))
            .ToList();
        if (passages.Count > 0)
        {
            PassageEntry dernier = passages[^1];
            // The task-level conclusion overrides the newest exchange's own summary. The
            // task-level buttons fill in only when that exchange has none.
            passages[^1] = dernier with
            {
                Conclusion = tc.ConclusionAvant ?? dernier.Conclusion,
                Boutons = dernier.Boutons.Count > 0 ? dernier.Boutons : tc.BoutonsAvant,
            };
        }
        else if (tc.ConclusionAvant is not null || tc.BoutonsAvant.Count > 0)
        {
            // With no usable exchange, a single passage made from the task's conclusion and
            // buttons still shows, with no time and no exchange.
            passages.Add(new PassageEntry(tc.ConclusionAvant, tc.BoutonsAvant, null));
        }
        // After this, index 0 is the newest passage. rang counts back from it: 0 is newest, Count
        // - 1 is oldest.
        passages.Reverse();
        return passages;
    }

    /// <summary>Raccourcit le texte à la largeur donnée.</summary>
    private static string Tronquer(string texte, Font police, int largeur)
    {
        if (LargeurTexte(texte, police) <= largeur)
            return texte;
        int bas = 0;
        int haut = texte.Length;
        while (bas < haut)
        {
            // Rounds up so the loop always ends when haut = bas + 1. bas ends as the longest
            // prefix that still fits with the suffix, and may be 0.
            int milieu = (bas + haut + 1) / 2;
            if (LargeurTexte(texte.Substring(0, milieu).TrimEnd() + StringResources.SuffixeTronque(), police) <= largeur)
                bas = milieu;
            else
                haut = milieu - 1;
        }
        return texte.Substring(0, bas).TrimEnd() + StringResources.SuffixeTronque();
    }

    /// <summary>Le cadre de passages, un seul passage visible. La conclusion du passage
    /// de fin vaut pour la fiche entière ; les boutons du passage suivent son texte
    /// quand le volet est déplié.</summary>
    private int DessinerPassages(Config2 tc, List<PassageEntry> passages, int px, int y, int l)
    {
        // The clamp keeps rang valid when the list shrank, for example after a passage was
        // replaced. It also saves any rang that Decaler pushed out of range.
        rang = Math.Clamp(rang, 0, passages.Count - 1);
        PassageEntry p = passages[rang];
        List<SuiviClaude.BoutonClaude> boutons = p.Boutons
            .Select(SuiviClaude.BoutonClaude.Lire)
            .OfType<SuiviClaude.BoutonClaude>()
            .Where(b => b.Utilisable)
            .Take(6)
            .ToList();

        int fond = PositionFond;
        int debutCadre = y;
        int hLigne = HauteurLigne(Fonts.Petite) + 10;
        int xTexte = px + 10;
        int largeurTexte = l - 20;

        // Le fil de la livraison : repère, chevrons pour se déplacer, frise.
        int total = passages.Count - rang;
        string repere = StringResources.EnTeteRepere() + Translator.Translate(StringResources.LibelleRepere()) + " · "
            + (rang != 0 ? Translator.Translate($"passage {total} sur {passages.Count}") : Translator.Translate("plus récent"));
        if (p.Timestamp is { } passageLe)
            repere += " · " + passageLe.ToLocalTime().ToString(passageLe.ToLocalTime().Date == DateTime.Today ? "yyyy-MM-dd HH:mm" : "dd/MM HH:mm");
        int xR = xTexte + largeurTexte;
        int ligneCompte = y + 5;

        string flecheProlo = Translator.Translate(ouvert ? "    déplier ▴" : "    déplier");
        int flechePlusLarg = LargeurTexte(flecheProlo, Fonts.Petite) + 8;
        Ecrire(flecheProlo, Fonts.Petite, ouvert ? Accent : Palette2.TexteDiscret, xR - flechePlusLarg + 4, ligneCompte, flechePlusLarg, false);
        xR -= flechePlusLarg + 10;
        // The controls are laid out right to left from xR: the unfold toggle, then the "newer"
        // arrow, the slider, and the "older" arrow. xR ends at the left edge of what remains for
        // the text.
        if (passages.Count > 1)
        {
            Rectangle rGauche = new(xR - 18, y, 22, hLigne);
            Ecrire(StringResources.FlecheGauche(), Fonts.Gras, rang > 0 ? Palette2.Texte : Palette2.Gris, rGauche.X + 6, ligneCompte - 2, 14, false);
            if (rang > 0)
                ZoneClic(rGauche, () => Decaler(-1), StringResources.InfobulleFlecheGauche(), null);
            int largeurFrise = Math.Clamp(l / 6, 90, 180);
            Rectangle frise = new(rGauche.X - 6 - largeurFrise, y + (hLigne / 2) - 2, largeurFrise, 4);
            zoneFrise = frise;
            // The newest passage sits at the right end. With 5 passages, rang 2 gives total 3 and
            // fraction (3-1)/4 = 0.5. The Count == 1 case cannot happen inside this branch.
            double fraction = passages.Count == 1 ? 1 : (double)(total - 1) / (passages.Count - 1);
            int posX = frise.X + (int)(frise.Width * fraction);
            Remplir(frise, Color.FromArgb(60, 64, 70), 2);
            // The filled part is drawn only when it has width. The oldest passage leaves it empty.
            if (posX > frise.X)
            {
                Rectangle vue = frise;
                vue.Width = posX - frise.X;
                Remplir(vue, Color.FromArgb(170, Accent), 2);
            }
            bool visee = glisseFrise || survolFrise;
            int rayon = visee ? 7 : 5;
            Rectangle pastille = new(posX - rayon, frise.Y + 2 - rayon, 2 * rayon, 2 * rayon);
            Remplir(pastille, Accent, rayon);
            if (visee)
                Tracer(pastille, Color.FromArgb(200, Color.White), 1.4f, rayon);
            // La frise se manipule au glisser ; le clic seul ne fait rien.
            ZoneClic(Rectangle.Inflate(frise, 4, 9), () => { }, Translator.Translate($"Passage de fond {total} sur {passages.Count} — clic sur l'historique pour le détail"), null);
            Rectangle rDro = new(frise.X - 26, y, 22, hLigne);
            Ecrire(StringResources.FlecheDroite(), Fonts.Gras, rang < passages.Count - 1 ? Palette2.Texte : Palette2.Gris, rDro.X + 6, ligneCompte - 2, 14, false);
            if (rang < passages.Count - 1)
                ZoneClic(rDro, () => Decaler(1), "Passage suivant", null);
            xR = rDro.X - 6;
        }

        // Repère, puis la conclusion de ce passage sur la ligne de compte.
        string texte = repere + (ouvert || p.Conclusion is null ? "" : " … " + p.Conclusion);
        zoneLigne = new Rectangle(px, y, xR - px, hLigne);
        if (EclatPas > 0)
            Remplir(new Rectangle(px + 2, y + 2, l - 4, hLigne - 4), Color.FromArgb(EclatPas * 16, Accent), 6);
        Ecrire(Tronquer(texte, Fonts.Petite, xR - xTexte), Fonts.Petite, Accent, xTexte, ligneCompte, xR - xTexte, false);
        Exchange2? vise = p.Echange;
        ZoneClic(zoneLigne, () =>
        {
            AnnulerApercu();
            EclairerCourant();
            // vise is null only for the fallback passage built from the task alone. Subscribers
            // receive that null.
            PassageVise?.Invoke(vise!);
        });

        ZoneClic(new Rectangle(xTexte + largeurTexte - flechePlusLarg, y, flechePlusLarg + 10, hLigne),
            DeplierRendu,
            ouvert ? "Replier la livraison" : "Déplier la livraison", null);
        apercuTitre = repere;
        apercuTexte = p.Texte ?? p.Conclusion ?? "";
        apercuBoutons = boutons.Count;
        apercuListe = boutons;
        apercuVise = vise;
        y += hLigne;
        if (ouvert)
        {
            int hLigne2 = HauteurLigne(Fonts.Petite);
            // The default height of the open pane is half the parent, less what the frame already
            // uses, less 60, but never below four lines. For example, a 600 px parent with 30 px
            // used gives 300 - 30 - 60 = 210.
            int borne = Math.Max(hLigne2 * 4, (Parent?.Height ?? 600) / 2 - (y - debutCadre) - 60);
            // hauteurTexte 0 means no height has been chosen, so the computed default applies.
            int hauteurVolet = hauteurTexte > 0 ? hauteurTexte : borne;
            // Le compte-rendu est dépliable pour être lu en entier.
            string? exemplaire = p.Texte ?? p.Conclusion;
            if (exemplaire is not null)
            {
                List<(string Segment, int Largeur)> affiche = WrapLines(exemplaire, Fonts.Petite, largeurTexte);
                int lignes = Math.Max(1, hauteurVolet / hLigne2);
                for (int i = 0; i < Math.Min(lignes, affiche.Count); i++)
                {
                    // The ellipsis goes on the last visible line only when more lines are cut off
                    // below.
                    string ligne = affiche[i].Segment + (i == lignes - 1 && affiche.Count > lignes ? "…" : "");
                    Ecrire(ligne, Fonts.Petite, Color.FromArgb(206, 212, 216), xTexte, y + (i * hLigne2), largeurTexte + 40, false);
                }
                int hauteurLignes = Math.Min(lignes, affiche.Count) * hLigne2;
                ZoneClic(new Rectangle(xTexte, y, largeurTexte, hauteurLignes), () =>
                {
                    AnnulerApercu();
                    EclairerCourant();
                    PassageVise?.Invoke(vise!);
                });
                y += hauteurLignes + 8;
            }
            // Les suggestions n'apparaissent qu'aux passages où Claude en a posé.
            if (boutons.Count > 0)
            {
                int x = xTexte;
                int hauteurBouton = HauteurLigne(Fonts.Petite) + 10;
                foreach (SuiviClaude.BoutonClaude b in boutons)
                {
                    string texteBouton = TextFormatter.Abreger(b.Texte, 36);
                    int largeurBouton = Math.Min(largeurTexte, LargeurTexte(texteBouton, Fonts.Petite) + 22);
                    // As with the chips, the first button on a row never wraps, and its width is
                    // already capped at the text width.
                    if (x > xTexte && x + largeurBouton > xTexte + largeurTexte)
                    {
                        x = xTexte;
                        y += hauteurBouton + 4;
                    }
                    Rectangle rect = new(x, y, largeurBouton, hauteurBouton);
                    (Color fondBouton, Color bordure) = b.Type == StringResources.TypeBoutonVert()
                        ? (Color.FromArgb(32, 56, 38), Palette2.Vert)
                        : b.Type == StringResources.TypeBoutonBleu1() || b.Type == StringResources.TypeBoutonBleu2()
                            ? (Color.FromArgb(30, 50, 86), Palette2.Bleu)
                            : (Color.FromArgb(44, 44, 50), Color.FromArgb(90, 90, 98));
                    Remplir(rect, fondBouton, 8);
                    Tracer(rect, bordure, 1f, 8);
                    Ecrire(texteBouton, Fonts.Petite, Palette2.Texte, x + 11, y + 5, largeurBouton - 14, false);
                    ZoneClic(rect, () => CliquerBouton(b));
                    x += largeurBouton + 6;
                }
                y += hauteurBouton + 8;
            }
            else
            {
                y += 2;
            }
            // Poignée de redimensionnement, accrochée juste sous le volet.
            Rectangle poignee = new(px, y - 2, l, 12);
            Remplir(new Rectangle(px + (l / 2) - 20, y + 2, 40, 4), Color.FromArgb(hauteurTexte > 0 ? 170 : 110, Accent), 2);
            ZoneGlisser(poignee,
                delta =>
                {
                    // The height at the start of the drag is captured on the first move, so delta
                    // is measured from where the drag began and not added up on every move.
                    if (!tire)
                    {
                        tire = true;
                        hauteurAuDepart = hauteurVolet;
                    }
                    int maximum = Math.Max(120, (Parent?.Height ?? 600) * 3 / 4);
                    // Kept between two lines and max(120, three quarters of the parent).
                    hauteurTexte = Math.Clamp(hauteurAuDepart + delta, hLigne2 * 2, maximum);
                    Invalider();
                },
                () =>
                {
                    tire = false;
                    AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.GetString1408()] = hauteurTexte.ToString() });
                },
                () =>
                {
                    hauteurTexte = 0;
                    AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.GetString1408()] = StringResources.GetString236() });
                    Invalider();
                },
                StringResources.InfobullePoignee());
            y += 10;
        }

        // Cadre du volet
        zonePasses = new Rectangle(px, debutCadre, l, y - debutCadre);
        Remplir(zonePasses, Color.FromArgb(31, 34, 37), 8, fond);
        // Bandeau : le passage se repère d'un coup d'œil.
        Remplir(new Rectangle(px, debutCadre + 6, 3, zonePasses.Height - 12), Accent);
        if (deroule)
            Tracer(zonePasses, Color.FromArgb(170, Accent), 1.4f, 8);
        else
            Cadre(zonePasses, Color.FromArgb(80, Accent), 1f, 8);
        // Un aperçu épinglé suit l'affichage du panneau.
        if (apercu is { Visible: true, Epingle: true })
            PeindreApercu();
        return y;
    }

    /// <summary>Affiche dans le volet le passage de cet échange.</summary>
    public void SelectPassage(Exchange2 ai)
    {
        if (tache is not { } t) return;
        // Looked up by instance. An exchange that is not a shown passage, for example one that was
        // replaced, leaves the view unchanged.
        int index = Passages(t).FindIndex(p => ReferenceEquals(p.Echange, ai));
        if (index < 0) return;

        // Navigation seule : l'orchestre ne redémarre pas pour un choix de vue.
        rang = index;
        EclairerCourant();
    }

    /// <summary>Intensité de l'éclat du passage qu'on vient de viser, de 10 à 0.</summary>
    private int EclatPas => Math.Clamp(10 - (int)((DateTime.Now - eclaireLe).TotalMilliseconds / 120), 0, 10);

    /// <summary>Relance la passe d'estompage, du tout-plein jusqu'à zéro.</summary>
    private void EclairerCourant()
    {
        eclaireLe = DateTime.Now;
        CreerAnimation();
        animationEclat.Start();
        Invalider();
    }

    private void MontrerApercu()
    {
        if (apercu is null)
        {
            apercu = new FlyoutPanel();
            // The handlers are attached only once, when the flyout is first created, so repeated
            // previews do not stack them.
            apercu.Renroule += FermerApercu;
            apercu.Molette += FeuilleterPasse;
        }
        deroule = true;
        Invalider();
        PeindreApercu();
    }

    /// <summary>Le passage visé, tel qu'il est rendu à sa ligne de compte, avec les
    /// boutons du cadre dans leurs couleurs.</summary>
    private void PeindreApercu()
    {
        if (apercu is null) return;
        List<(string Segment, Color Couleur, Color Bord, Action Action)> boutons = apercuListe.Select(b =>
        {
            string texte = TextFormatter.Abreger(b.Texte, 36);
            (Color, Color) couleurs =
                b.Type == StringResources.TypeBoutonVert() ? (Color.FromArgb(32, 56, 38), Palette2.Vert) :
                b.Type == StringResources.TypeBoutonBleu1() || b.Type == StringResources.TypeBoutonBleu2() ? (Color.FromArgb(30, 50, 86), Palette2.Bleu) :
                (Color.FromArgb(52, 46, 38), Color.FromArgb(120, 100, 72));
            return (texte, couleurs.Item1, couleurs.Item2, (Action)(() => CliquerBouton(b)));
        }).ToList();
        Exchange2? vise = apercuVise;
        apercu.ShowAt(this, RectangleToScreen(new Rectangle(zonePasses.X, zoneLigne.Y, zonePasses.Width, zoneLigne.Height)), apercuTexte, boutons, () => { EclairerCourant(); PassageVise?.Invoke(vise!); },
            Translator.Translate(StringResources.TitreApercu()));
    }

    /// <summary>Les minuteries sont branchées la première fois qu'on en a besoin, pas au démarrage.</summary>
    private void CreerAnimation()
    {
        // The Tag marks that this was already done. Without it, each flash or hover would add
        // another Tick and Disposed handler.
        if (animationEclat.Tag is not null) return;
        animationEclat.Tag = true;
        animationEclat.Tick += AnimerEclat;
        attenteApercu.Tick += AttenteEcoulee;
        // The timers and the flyout are released with the panel, but only once this has run.
        Disposed += Liberer;
    }

    /// <summary>Ferme l'aperçu et oublie le survol en attente.</summary>
    private void AnnulerApercu()
    {
        attenteApercu.Stop();
        apercu?.Dismiss(false);
    }

    /// <summary>Amène la frise à la position horizontale donnée.</summary>
    private void APeindreJusqu(int ai)
    {
        Config2? tc = tache;
        if (tc is null || zoneFrise.Width <= 0) return;
        int total = Passages(tc).Count;
        if (total < 2) return;
        // Maps a pointer x to a passage. With total 5, the left edge gives rangVoulu 1 and so rang
        // 4 (oldest). The right edge gives rang 0 (newest). Positions outside the slider are
        // clamped.
        double fraction = Math.Clamp((ai - zoneFrise.X) / (double)zoneFrise.Width, 0, 1);
        int rangVoulu = 1 + (int)Math.Round(fraction * (total - 1));
        int vers = total - rangVoulu;
        if (vers == rang) return;
        rang = vers;
        Invalider();
        // An open preview follows the slider to the new passage.
        if (apercu is { Visible: true }) MontrerApercu();
    }

    /// <summary>Un clic appuyé sur la frise l'attrape le temps du glissement.</summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && Rectangle.Inflate(zoneFrise, 6, 10).Contains(e.Location))
        {
            glisseFrise = true;
            attenteApercu.Stop();
            // Capture keeps move and up events coming while the pointer leaves the slider during
            // the drag.
            Capture = true;
            APeindreJusqu(e.X);
            Invalider();
            return;
        }
        base.OnMouseDown(e);
    }

    /// <summary>Le lâcher met fin au glissement.</summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (glisseFrise)
        {
            glisseFrise = false;
            Capture = false;
            Invalider();
            return;
        }
        base.OnMouseUp(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (glisseFrise)
        {
            APeindreJusqu(e.X);
            return;
        }
        bool survolFriseMaintenant = Rectangle.Inflate(zoneFrise, 6, 10).Contains(e.Location);
        bool survConsoNow = zoneConso.Contains(e.Location);
        if (survolFriseMaintenant != survolFrise || survConsoNow != survolConso)
        {
            survolFrise = survolFriseMaintenant;
            survolConso = survConsoNow;
            Invalider();
        }
        base.OnMouseMove(e);
        // Le survol seul suffit : l'aperçu s'ouvre après un court repos sur la ligne.
        if (!ouvert && zoneLigne.Contains(e.Location) && Control.MouseButtons == MouseButtons.None)
        {
            if (apercu is not { Visible: true } && !attenteApercu.Enabled)
            {
                CreerAnimation();
                attenteApercu.Start();
            }
        }
        else
            attenteApercu.Stop();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Le pointeur quittant la ligne emporte aussi le délai du survol : l'aperçu ne peut
        // pas arriver après avoir vu partir le curseur.
        attenteApercu.Stop();
        if (survolConso)
        {
            survolConso = false;
            Invalider();
        }
    }

    /// <summary>Le double-clic sur la ligne du compte déplie ou replie la livraison.</summary>
    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && zoneLigne.Contains(e.Location))
        {
            AnnulerApercu();
            DeplierRendu();
            return;
        }
        base.OnMouseDoubleClick(e);
    }

    private void DeplierRendu()
    {
        ouvert = !ouvert;
        // The folded or unfolded state is static and saved, so it applies to every panel and
        // survives a restart.
        AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.CleVoletOuvert()] = ouvert ? "oui" : "non" });
        AnnulerApercu();
        Invalider();
    }

    /// <summary>Aller d'un cran avec les chevrons.</summary>
    private void Decaler(int sens)
    {
        // This is not clamped here. The arrows register only when the move is possible, and
        // DessinerPassages clamps again.
        rang += sens;
        Invalider();
    }

    /// <summary>L'action d'un bouton de passage : réponse, dossier, copie ou ouverture.</summary>
    private void CliquerBouton(SuiviClaude.BoutonClaude bouton)
    {
        string type = bouton.Type;
        if (type == StringResources.TypeBoutonReponse())
        {
            ReponseChoisie?.Invoke(bouton.Valeur);
        }
        else if (type == StringResources.TypeBoutonDossier())
        {
            if (tache is not null)
                ProjectFolderService.AssignTaskFolder(tache, bouton.Valeur);
        }
        else if (type == StringResources.TypeBoutonCopie())
        {
            try
            {
                // The clipboard can be held by another process. That ExternalException is reported
                // instead of being thrown.
                Clipboard.SetText(bouton.Valeur);
            }
            catch (ExternalException ex)
            {
                ErrorReporter.Signaler(ex, false);
            }
        }
        else
        {
            // Any type not recognised above is treated as a path to open.
            TaskTimelinePanel.OuvrirChemin(bouton.Valeur);
        }
    }

    /// <summary>Molette sur le cadre : parcourt les passages.</summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        AnnulerApercu();
        if (zonePasses.Contains(e.Location) && tache is { } tc)
        {
            // Wheel up moves toward older passages (rang + 1). It is clamped at both ends, and a
            // wheel over the frame is always consumed.
            int vise = Math.Clamp(rang + (e.Delta > 0 ? 1 : -1), 0, Math.Max(0, Passages(tc).Count - 1));
            if (vise != rang)
            {
                rang = vise;
                Invalider();
            }
            return;
        }
        base.OnMouseWheel(e);
    }

    /// <summary>La hauteur du volet et son état déplié sont mémorisés d'une tâche à l'autre.</summary>
    private static int hauteurTexte = AppSettings.LoadSettings().VoletHauteur;
    private static readonly Color Accent = PopupHelpers.VertClair;
    private static bool ouvert = AppSettings.LoadSettings().VoletOuvert;

    private void FermerApercu()
    {
        deroule = false;
        Invalider();
    }

    /// <summary>Molette dans l'aperçu : parcourt les passages et le suit.</summary>
    private void FeuilleterPasse(int sens)
    {
        if (tache is not { } tc) return;
        int vise = Math.Clamp(rang + (sens > 0 ? 1 : -1), 0, Math.Max(0, Passages(tc).Count - 1));
        if (vise == rang) return;
        rang = vise;
        Invalider();
        MontrerApercu();
    }

    private void AnimerEclat(object? ai, EventArgs aj)
    {
        Invalider();
        if (EclatPas == 0) animationEclat.Stop();
    }

    private void AttenteEcoulee(object? ai, EventArgs aj)
    {
        attenteApercu.Stop();
        // La dernière position souris peut n'être plus sur la ligne quand le délai
        // est écoulé : le survol est re-vérifié.
        if (IsDisposed || ouvert || !zoneLigne.Contains(PointToClient(Cursor.Position)) || apercuTexte.Trim() == "") return;
        MontrerApercu();
    }

    /// <summary>Les poignées posées à la dernière pose : par clé, ce qu'elles font en glissant et au lâcher.</summary>
    private readonly Dictionary<string, (Action<int> Glisser, Action Lacher)> glissoires = new();
    private int? departGlisse;

    /// <summary>
    /// Une poignée à tirer verticalement : <paramref name="glisser"/> reçoit le décalage depuis le début du
    /// geste, <paramref name="lacher"/> le termine ; le clic droit lance <paramref name="forcer"/>.
    /// </summary>
    private void ZoneGlisser(Rectangle zone, Action<int> glisser, Action lacher, Action forcer, string aide)
    {
        string cle = TimelineTexts.Passage + aide;
        glissoires[cle] = (glisser, lacher);
        AddDraggable(zone, cle);
        ZoneClic(zone, null, aide, forcer);
    }

    protected override void OnWindowDrag(string cle, Point ecran)
    {
        if (!glissoires.TryGetValue(cle, out var poignee)) return;
        departGlisse ??= ecran.Y;
        poignee.Glisser(ecran.Y - departGlisse.Value);
    }

    protected override void OnWindowDrop(string cle, Point ecran)
    {
        if (!glissoires.TryGetValue(cle, out var poignee)) return;
        departGlisse = null;
        poignee.Lacher();
    }

    private void Liberer(object? ai, EventArgs aj)
    {
        animationEclat.Dispose();
        attenteApercu.Dispose();
        apercu?.Dispose();
    }

    /// <summary>
    /// Echange is null only for the passage built from the task when there are no exchanges. Texte
    /// is the readable full report, and Conclusion its summary.
    /// </summary>
    private readonly record struct PassageEntry(
        string? Conclusion,
        List<string> Boutons,
        DateTimeOffset? Timestamp,
        Exchange2? Echange = null,
        string? Texte = null);
}
