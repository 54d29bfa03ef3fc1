/*
 * Builds the routine suggestions shown above the bar for a project and, on demand, the prompt text
 * for each one. SuggestionsPour picks one of three lists: a study list for projects with at most 8
 * source files, a non-mod list, or a mod list. It flags the recommended entry and caches the
 * result per folder for 15 s. Each suggestion holds a lambda, so its prompt is assembled only when
 * invoked. The prompt is built from finished tasks, open community posts and pending ideas through
 * shared helpers such as AjouterListe, Signalements and DecrireRetour. Source-file counts are
 * cached separately for one minute.
 */
using System.Drawing;
using System.Text;
using AiSelection;
using App.Drawing;
using Domain;
using Resources;

namespace App.Planning;

/// <summary>
/// Propose les routines à lancer sur un projet (au-dessus de la barre) et construit le texte de leur consigne
/// à partir des sessions terminées, des retours de la communauté et des idées en attente.
/// </summary>
internal static class SuggestionSource
{
    /// <summary>Marqueur de position du curseur dans un texte personnalisé d'utilisateur.</summary>
    public const char Curseur = '‸';

    // Couleurs des pastilles.
    private static readonly Color Violet = Color.FromArgb(150, 115, 235);
    private static readonly Color Cyan = Color.FromArgb(40, 170, 190);
    private static readonly Color Rose = Color.FromArgb(225, 95, 150);

    /// <summary>Cache court par dossier.</summary>
    private static readonly Dictionary<string, (DateTime Quand, string Recommandee, List<SuiviClaude.Suggestion> Suggestions)> Cache = new();
    /// <summary>
    /// Source-file counts keyed by folder path, kept one minute; a zero from a missing or
    /// unreadable folder is cached like any other count.
    /// </summary>
    private static readonly Dictionary<string, (DateTime Quand, int Nombre)> Comptes = new();

    /// <summary>Suggestions affichées au-dessus de la barre, et remplissage de la liste déroulante. Cache de 15 s par dossier.</summary>
    public static (string Recommandee, List<SuiviClaude.Suggestion> Suggestions) SuggestionsPour(Project projet, AppSettings config)
    {
        // The key is the project folder alone, so a second call within 15 s returns the same list
        // even if the settings changed.
        if (Cache.TryGetValue(projet.Dossier, out var memo) && DateTime.Now - memo.Quand < TimeSpan.FromSeconds(15))
        {
            // The first element is named Recommandee in the cache, but it holds the heading label
            // stored at the end of this method, not the recommended title.
            return (memo.Recommandee, memo.Suggestions);
        }

        string libelle;
        List<SuiviClaude.Suggestion> suggestions;
        string recommandee;
        // Order matters: the small-project test comes first, so a mod with 8 or fewer source files
        // still gets the study list.
        if (EstPetitProjet(projet))
        {
            (libelle, suggestions, recommandee) = SuggestionsEtude(projet);
        }
        else if (!projet.EstMod)
        {
            (libelle, suggestions, recommandee) = SuggestionsHorsMod(projet);
        }
        else
        {
            (libelle, suggestions, recommandee) = SuggestionsMod(projet, config);
        }

        // Flags the entry whose title equals the recommended one, then moves it to the front;
        // OrderByDescending is stable, so the other entries keep their order. If no title matches,
        // nothing is flagged and the order is unchanged.
        suggestions = suggestions.Select(s => s.Titre == recommandee ? s with { Recommandee = true } : s).OrderByDescending(s => s.Recommandee).ToList();
        // Stores the heading label, not the recommended title, alongside the flagged and sorted
        // list.
        Cache[projet.Dossier] = (DateTime.Now, libelle, suggestions);
        return (libelle, suggestions);
    }

    private static (string, List<SuiviClaude.Suggestion>, string) SuggestionsMod(Project projet, AppSettings config)
    {
        // Each lambda captures projet and config, so prompt text reflects the project's state when
        // the suggestion is launched, not when the list was built.
        List<SuiviClaude.Suggestion> suggestions =
        [
            new(StringResources.SuiviClaudeLancerNextMaintenance(), StringResources.SuiviClaudeNextMaintenanceTip(), Palette2.Rouge, () => RoutineMaintenance(projet, config)),
            new(StringResources.SuiviClaudeLancerNextFeature(), StringResources.SuiviClaudeNextFeatureTip(), Palette2.Bleu, () => RoutineFeature(projet, config)),
            new(StringResources.SuiviClaudeLancerNextDraft(), StringResources.SuiviClaudeNextDraftTip(), Violet, () => RoutineDraft(projet, config)),
            new(StringResources.SuiviClaudeLancerNextPerf(), StringResources.SuiviClaudeNextPerfTip(), Palette2.Vert, () => RoutinePerf(projet, config)),
            new(StringResources.SuiviClaudeLancerNextWorldFx(), StringResources.SuiviClaudeNextWorldFxTip(), Cyan, () => RoutineWorldFx(projet, config)),
            new(StringResources.SuiviClaudeLancerIdeasReview(), StringResources.SuiviClaudeIdeasReviewTip(), Palette2.Gris, () => RoutineIdeasReview(projet, config)),
        ];
        // Without the community base file in the base mods folder, the two suggestions that rely
        // on it are dropped. The three possible recommendations below are never removed.
        if (!File.Exists(Path.Combine(config.DossierBaseMods, StringResources.BaseCommunaute())))
        {
            suggestions.RemoveAll(s => s.Titre == StringResources.SuiviClaudeLancerNextWorldFx() || s.Titre == StringResources.SuiviClaudeLancerIdeasReview());
        }

        // Only one open bug report is needed to recommend maintenance. Otherwise, perf is
        // recommended when the newest delivered file sits outside the latest version's folder, and
        // draft in every other case.
        var recommandee = Signalements(projet, true, 1).Any() ? StringResources.SuiviClaudeLancerNextMaintenance() // un signalement ouvert = du travail identifié
            : LivraisonModifiee(projet) ? StringResources.SuiviClaudeLancerNextPerf()
            : StringResources.SuiviClaudeLancerNextDraft();
        return (StringResources.SuiviClaudeRecommandationMod(), suggestions, recommandee);
    }

    /// <summary>Le fichier livré le plus récent se trouve hors du dossier de la dernière version.</summary>
    private static bool LivraisonModifiee(Project projet)
    {
        // The file path is relative to the delivery folder, so it must begin with the version name
        // plus a separator. Example: with latest version "2.0", "2.0/a.dll" gives false, while
        // "1.9/a.dll" or a file at the root gives true. Any null along the chain gives false.
        return projet.DossierLivraison is not null
            && ModLocator.GetLatestVersion(projet.DossierLivraison) is { } nomLivraison
            && DernierFichierLivre(projet) is { } chemin
            && !chemin.StartsWith(nomLivraison + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Fichiers source du projet (hors dossiers de build, tests, git…), comptés jusqu'à 40 ; le compte est gardé une minute.</summary>
    private static int NombreDeFichiers(string chemin)
    {
        // A recent count is reused for a minute, which avoids walking the tree on every 15 s
        // refresh of the suggestions.
        if (Comptes.TryGetValue(chemin, out var memo) && DateTime.Now - memo.Quand < TimeSpan.FromMinutes(1))
        {
            return memo.Nombre;
        }

        string[] ignores = [StringResources.DossierBin(), StringResources.DossierObj(), StringResources.DossierNode(), StringResources.DossierGit(), StringResources.DossierTests(), StringResources.DossierWorklog(), StringResources.DossierIgnoreSupplementaire()];
        var nombre = 0;
        try
        {
            // Hidden and system files are skipped, and unreadable folders are passed over instead
            // of throwing.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System };
            // A file is dropped if any segment of its relative path, the file name included,
            // matches an ignored name case-insensitively. Take(40) stops the walk early, since
            // callers only compare the count with 8 and 4.
            nombre = Directory.EnumerateFiles(chemin, StringResources.ExtensionsSource(), options)
                .Where(p => !Path.GetRelativePath(chemin, p).Split(Path.DirectorySeparatorChar).Any(segment => ignores.Contains(segment, StringComparer.OrdinalIgnoreCase)))
                .Take(40)
                .Count();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // If enumeration throws, the count stays 0; for example, a missing folder raises
        // DirectoryNotFoundException, an IOException. That 0 is cached and makes the project count
        // as small.
        Comptes[chemin] = (DateTime.Now, nombre);
        return nombre;
    }

    /// <summary>
    /// Example: 3 source files gives true and the study list; 12 files gives false.
    /// </summary>
    private static bool EstPetitProjet(Project projet) => NombreDeFichiers(projet.Dossier) <= 8;

    private static string ContexteProjet(Project projet)
    {
        var description = projet.Description;
        // Adds the trimmed description after a role prefix when it is non-empty, then a note when
        // the project memory file exists in the project folder. Each missing part falls back to
        // the GetString138 resource.
        return (description is { Length: > 0 } ? StringResources.RoleDescription() + description.Trim() : StringResources.GetString138()) + (File.Exists(Path.Combine(projet.Dossier, StringResources.MemoireProjet())) ? StringResources.RoleMemoirePresente() : StringResources.GetString138());
    }

    private static (string, List<SuiviClaude.Suggestion>, string) SuggestionsEtude(Project projet)
    {
        // Routines 1, 2 and 4 end with an instruction block holding the cursor; routines 3 and 5
        // end with the role text followed by the cursor.
        List<SuiviClaude.Suggestion> suggestions =
        [
            new SuiviClaude.Suggestion(StringResources.SuiviClaudeLancerEtudierMod(), StringResources.SuiviClaudeEtudierModTip(), Violet, () => StringResources.EtudeRoutine1Debut() + projet.Nom + StringResources.EtudeRoutine1ApresNom() + ContexteProjet(projet) + BlocConsigne(StringResources.EtudeRoutine1Consigne(), StringResources.EtudeRoutine1Suite())),
            new SuiviClaude.Suggestion(StringResources.EtudeTitre2(), StringResources.EtudeTip2(), Cyan, () => StringResources.EtudeRoutine2Debut() + projet.Nom + StringResources.EtudeRoutine2ApresNom() + ContexteProjet(projet) + BlocConsigne(StringResources.EtudeRoutine2Consigne(), StringResources.EtudeRoutine2Suite())),
            new SuiviClaude.Suggestion(StringResources.EtudeTitre3(), StringResources.EtudeTip3(), Palette2.Bleu, () => StringResources.EtudeRoutine3Debut() + projet.Nom + StringResources.EtudeRoutine3ApresNom() + ContexteProjet(projet) + Orienter()),
            new SuiviClaude.Suggestion(StringResources.EtudeTitre4(), StringResources.EtudeTip4(), Palette2.Vert, () => StringResources.EtudeRoutine4Debut() + projet.Nom + StringResources.EtudeRoutine4ApresNom() + ContexteProjet(projet) + BlocConsigne(StringResources.EtudeRoutine4Consigne(), StringResources.EtudeRoutine4Suite())),
            new SuiviClaude.Suggestion(StringResources.EtudeTitre5(), StringResources.EtudeTip5(), Palette2.Orange, () => StringResources.EtudeRoutine5Debut() + projet.Nom + StringResources.EtudeRoutine5ApresNom() + ContexteProjet(projet) + Orienter()),
        ];
        // With no memory file, the study routine is recommended. Otherwise the file count picks
        // the entry: for example, 3 files gives routine 3 and 6 files gives routine 4.
        var recommandee = !File.Exists(Path.Combine(projet.Dossier, StringResources.MemoireProjet())) ? StringResources.SuiviClaudeLancerEtudierMod() // sans mémoire, pas de projet étudié
            : NombreDeFichiers(projet.Dossier) <= 4 ? StringResources.EtudeTitre3()
            : StringResources.EtudeTitre4();
        // The heading differs for mods, since mods with few files also reach this list.
        return (projet.EstMod ? StringResources.SuiviClaudeRecommandationEtudeMod() : StringResources.SuiviClaudeRecommandationEtude(), suggestions, recommandee);
    }

    private static (string, List<SuiviClaude.Suggestion>, string) SuggestionsHorsMod(Project projet)
    {
        // The community count is fetched only when the feedback module is allowed and the project
        // has a site URL; otherwise it is 0 and no request is made.
        var nombreFeedbacks = ModuleRegistry.IsModuleAllowed(StringResources.ModuleRetours()) && Feedback.HasProjectUrl(projet) ? Feedback.CountCommunityComments(projet) : 0;
        List<SuiviClaude.Suggestion> suggestions =
        [
            new SuiviClaude.Suggestion(StringResources.SuiviClaudeLancerVisualChainOpen(), StringResources.SuiviClaudeVisualChainOpenTip(), Violet, () => RoutineOuverture(projet)),
            new SuiviClaude.Suggestion(StringResources.SuiviClaudeLancerNextMaintenance(), StringResources.HorsModMaintenanceTip(), Palette2.Rouge, () => RoutineHorsModMaintenance(projet)),
            new SuiviClaude.Suggestion(StringResources.SuiviClaudeLancerNextFeature(), StringResources.HorsModFeatureTip(), Palette2.Bleu, () => RoutineHorsModFeature(projet)),
            new SuiviClaude.Suggestion(StringResources.HorsModTitre4(), StringResources.HorsModTip4(), Cyan, () => StringResources.HorsModRoutine4Debut() + projet.Nom + StringResources.HorsModRoutine4ApresNom() + ContexteProjet(projet) + Orienter()),
            new SuiviClaude.Suggestion(StringResources.HorsModTitre5(), StringResources.HorsModTip5(), Palette2.Vert, () => StringResources.HorsModRoutine5Debut() + projet.Nom + StringResources.HorsModRoutine5ApresNom() + ContexteProjet(projet) + Orienter()),
            new SuiviClaude.Suggestion(StringResources.HorsModTitre6(), StringResources.HorsModTip6(), Palette2.Gris, () => StringResources.HorsModRoutine6Debut() + projet.Nom + StringResources.HorsModRoutine6ApresNom() + Orienter()),
        ];
        // The feedback entry is prepended only when there is at least one comment. Its title
        // embeds the count, so it changes whenever the count does.
        if (nombreFeedbacks > 0)
        {
            suggestions.Insert(0, new SuiviClaude.Suggestion($"{StringResources.SuiviClaudeLancerProcessFeedback()}{nombreFeedbacks}{StringResources.Fermeture()}", StringResources.SuiviClaudeProcessFeedbackTipDebut() + Feedback.ProjectSiteName(projet) + StringResources.SuiviClaudeProcessFeedbackTipFin(), Rose, () => RoutineRetours(projet)));
        }
        // TachesTerminees orders by end time, newest first, so this is the most recently finished
        // task, or null when none has finished.
        var derniere = TachesTerminees(projet).FirstOrDefault();
        // Player feedback wins. Failing that, a failed last task leads to maintenance, and
        // otherwise the opening routine is recommended.
        var recommandee = nombreFeedbacks > 0 ? suggestions[0].Titre // les retours des joueurs passent en premier
            : derniere != null && derniere.Statut == JobState.Echec ? StringResources.SuiviClaudeLancerNextMaintenance()
            : StringResources.SuiviClaudeLancerVisualChainOpen();
        return (StringResources.SuiviClaudeRecommandation(), suggestions, recommandee);
    }

    private static string RoutineOuverture(Project projet)
    {
        var texte = new StringBuilder(StringResources.HorsModOuvertureDebut() + projet.Nom + StringResources.HorsModOuvertureApresNom());
        // Context and the role-with-cursor come before the lists, so the cursor lands ahead of the
        // appended summaries.
        texte.Append(ContexteProjet(projet)).Append(Orienter());
        // Up to 6 summaries and 6 pending "for you" ideas are added; AjouterListe omits either
        // heading when its list is empty.
        AjouterListe(texte, StringResources.TitreBilans(), BilansRecents(projet, 6));
        AjouterListe(texte, StringResources.TitreIdeesPourToi(), IdeesPourToi(projet, 6));
        return texte.ToString();
    }

    private static string RoutineHorsModMaintenance(Project projet)
    {
        var texte = new StringBuilder(StringResources.RoleMaintenanceDebut() + projet.Nom + StringResources.GetString232());
        texte.Append(BlocConsigne(StringResources.HorsModMaintenanceConsigne(), StringResources.HorsModMaintenanceSuite()));
        // Only open bug reports are listed, at most 6, newest first.
        AjouterListe(texte, StringResources.HorsModMaintenanceSignalements(), Signalements(projet, true, 6));
        texte.Append(StringResources.HorsModMaintenanceFin());
        return texte.ToString();
    }

    private static string RoutineHorsModFeature(Project projet)
    {
        var texte = new StringBuilder(StringResources.RoleFeatureDebut() + projet.Nom + StringResources.GetString232());
        texte.Append(BlocConsigne(StringResources.HorsModFeatureConsigne(), StringResources.HorsModFeatureSuite()));
        // At most 5 unfinished ideas are taken from finished tasks, newest task first.
        AjouterListe(texte, StringResources.HorsModFeatureIdees(), IdeesRestantes(projet, 5));
        // Open posts of the feedback type only, newest sighting first, at most 5. RoutineFeature
        // applies the same filter.
        AjouterListe(texte, StringResources.HorsModFeatureRetours(), projet.Communaute
            .Where(s => (s.Etat is ItemStatus.Nouveau or ItemStatus.EnCours) && s.Type == StringResources.TypeRetour())
            .OrderByDescending(s => s.VuLe)
            .Take(5)
            .Select(DecrireRetour));
        texte.Append(StringResources.HorsModFeatureFin());
        return texte.ToString();
    }

    private static string RoutineRetours(Project projet)
    {
        var texte = new StringBuilder($"{StringResources.RetoursDebut()}{projet.Nom}{StringResources.RetoursApresNom()}{StringResources.RetoursSite()}{Feedback.ProjectSiteName(projet)}{StringResources.GetString232()}");
        texte.Append(BlocConsigne(StringResources.RetoursConsigne(), StringResources.RetoursSuite()));
        // With bugs set to false, every open post is eligible, up to 8, and each line is prefixed
        // with its status label.
        AjouterListe(texte, StringResources.RetoursSignalements(), Signalements(projet, false, 8));
        return texte.ToString();
    }

    /// <summary>
    /// Puts the cursor marker between the block title and its body, so the user types the
    /// instruction at that point.
    /// </summary>
    private static string BlocConsigne(string titre, string texte)
        => $"{StringResources.GetString274()}{titre}{StringResources.GetString235()}{Curseur}{StringResources.ConsigneApresCurseur()}{texte}{StringResources.Fermeture()}";

    /// <summary>
    /// Role text followed by the cursor marker; prompts that end this way leave the cursor at the
    /// very end.
    /// </summary>
    private static string Orienter() => $"{StringResources.RoleIncarne()}{Curseur}";

    private static string RoutineMaintenance(Project projet, AppSettings config)
    {
        var texte = new StringBuilder($"{StringResources.RoleMaintenanceDebut()}{projet.Nom}{StringResources.RoleMaintenanceApresNom()}{Curseur}{StringResources.GetString242()}");
        texte.Append(StringResources.RoleMaintenanceRegles());
        // Falls back to the no-delivery resource when VersionLivraison returns null.
        texte.Append($"{StringResources.RoleMaintenanceVersion()}{VersionLivraison(projet) ?? StringResources.AucuneLivraison()}{StringResources.RoleMaintenanceApresVersion()}");
        AjouterListe(texte, StringResources.RoleMaintenanceSignalements(), Signalements(projet, true, 6));
        string[] motsCles = [StringResources.MotCleMaintenance1(), StringResources.MotCleMaintenance2(), StringResources.MotCleMaintenance3(), StringResources.MotCleMaintenance4()];
        // Scans up to 12 "for you" ideas and keeps those containing any of the four keywords,
        // ignoring case, stopping at 4. Example: if 5 of the 12 match, the first 4 are kept.
        AjouterListe(texte, StringResources.RoleMaintenanceIdees(), IdeesPourToi(projet, 12).Where(p => motsCles.Any(m => p.Contains(m, StringComparison.OrdinalIgnoreCase))).Take(4));
        return texte.ToString();
    }

    private static string RoutineDraft(Project projet, AppSettings config)
    {
        var texte = new StringBuilder(StringResources.RoleDraftDebut() + projet.Nom + StringResources.RoleDraftApresNom());
        // DossierLivraison is interpolated as is; a null folder adds no text.
        texte.Append($"{StringResources.RoleDraftLivraison()}{projet.DossierLivraison}{StringResources.RoleDraftApresLivraison()}");
        texte.Append(StringResources.RoleDraftRegles1());
        texte.Append(StringResources.RoleDraftRegles2());
        texte.Append(StringResources.RoleDraftRegles3());
        // Unlike the maintenance routine, a missing version falls back to the unknown-version
        // resource.
        texte.Append($"{StringResources.RoleDraftVersion()}{VersionLivraison(projet) ?? StringResources.VersionInconnue()}{StringResources.RoleDraftApresVersion()}");
        AjouterListe(texte, StringResources.TitreBilans(), BilansRecents(projet, 6));
        // The heading carries the live community comment count, and the list holds up to 8 open
        // posts of any type with their status.
        AjouterListe(texte, $"{StringResources.TitreRetoursCompte()}{Feedback.CountCommunityComments(projet)}{StringResources.Fermeture()}", Signalements(projet, false, 8));
        // The synthesis is appended, trimmed, only when it has visible text.
        if (!string.IsNullOrWhiteSpace(projet.NexusSynthese))
        {
            texte.Append($"{StringResources.TitreSyntheseNexus()}{projet.NexusSynthese.Trim()}");
        }
        AjouterListe(texte, StringResources.TitreIdeesPourToi(), IdeesPourToi(projet, 6));
        return texte.ToString();
    }

    private static string RoutineFeature(Project projet, AppSettings config)
    {
        // The version goes into the opening sentence, and the cursor follows it directly so the
        // user's request comes before the rules.
        var texte = new StringBuilder($"{StringResources.RoleFeatureDebut()}{projet.Nom}{StringResources.RoleFeatureApresNom()}{VersionLivraison(projet) ?? StringResources.VersionInconnue()}{StringResources.RoleFeatureApresVersion()}{Curseur}{StringResources.GetString242()}");
        texte.Append(StringResources.RoleFeatureRegles1());
        texte.Append(StringResources.RoleFeatureRegles2());
        AjouterListe(texte, StringResources.TitreIdeesRestantes(), IdeesRestantes(projet, 5));
        AjouterListe(texte, StringResources.TitreRetoursOuverts(), projet.Communaute
            .Where(s => (s.Etat is ItemStatus.Nouveau or ItemStatus.EnCours) && s.Type == StringResources.TypeRetour())
            .OrderByDescending(s => s.VuLe)
            .Take(5)
            .Select(DecrireRetour));
        return texte.ToString();
    }

    private static string RoutinePerf(Project projet, AppSettings config)
    {
        // The opening line holds the project name, the delivered version (or the no-delivery
        // resource) and the delivery folder.
        var texte = new StringBuilder($"{StringResources.RolePerfDebut()}{projet.Nom}{StringResources.GetString197()}{StringResources.RolePerfVersion()}{VersionLivraison(projet) ?? StringResources.AucuneLivraison()}{StringResources.GetString291()}{projet.DossierLivraison}{StringResources.RolePerfApresLivraison()}");
        texte.Append(StringResources.RolePerfRegles1());
        texte.Append(StringResources.RolePerfRegles2());
        // The mod name is inserted three times among the four resource fragments.
        texte.Append($"{StringResources.RolePerfMod1()}{projet.NomMod}{StringResources.RolePerfMod2()}{projet.NomMod}{StringResources.RolePerfMod3()}{projet.NomMod}{StringResources.RolePerfMod4()}");
        texte.Append(StringResources.RolePerfFin()).Append(Orienter());
        // The newest delivered file, relative to the delivery folder, is mentioned only when one
        // is found.
        var dernier = DernierFichierLivre(projet);
        if (dernier != null)
        {
            texte.Append($"{StringResources.RolePerfDernierFichier()}{dernier}{StringResources.RolePerfApresDernierFichier()}");
        }
        return texte.ToString();
    }

    /// <summary>
    /// Built in a single expression from the base mods folder and project name, ending with the
    /// role-and-cursor text.
    /// </summary>
    private static string RoutineWorldFx(Project projet, AppSettings config)
        => $"{StringResources.RoleWorldFxDebut()}{config.DossierBaseMods}{StringResources.RoleWorldFxApresBase()}{projet.Nom}{StringResources.RoleWorldFxApresNom()}" + StringResources.RoleWorldFxFin() + Orienter();

    /// <summary>
    /// Names the project, the base mods folder and the delivery folder, then ends with the
    /// role-and-cursor text.
    /// </summary>
    private static string RoutineIdeasReview(Project projet, AppSettings config)
        => $"{StringResources.RoleIdeasReviewDebut()}{projet.Nom}{StringResources.RoleIdeasReviewApresNom()}{config.DossierBaseMods}{StringResources.RoleIdeasReviewApresBase()}" + StringResources.RoleIdeasReviewLivraison() + projet.DossierLivraison + StringResources.RoleIdeasReviewApresLivraison() + Orienter();

    /// <summary>Ajoute une liste titrée, une ligne par élément ; rien si la liste est vide.</summary>
    private static void AjouterListe(StringBuilder texte, string titre, IEnumerable<string> elements)
    {
        // Materialising once means a lazy query runs only a single time, both for the emptiness
        // check and for the output.
        var lignes = elements.ToList();
        if (lignes.Count == 0)
        {
            return;
        }

        // Each line gets the GetString288 prefix, and lines are joined with the GetString242
        // separator, so none follows the last one.
        texte.Append($"{StringResources.GetString274()}{titre}{StringResources.TitreListeFin()}").AppendJoin(StringResources.GetString242(), lignes.Select(l => StringResources.GetString288() + l));
    }

    /// <summary>Dernière version livrée, avec la date de modification de son dossier s'il existe.</summary>
    private static string? VersionLivraison(Project projet)
    {
        // Returns null when there is no delivery folder or ModLocator finds no latest version in
        // it.
        if (projet.DossierLivraison is not { } dossierLivraison || ModLocator.GetLatestVersion(dossierLivraison) is not { } nomLivraison)
        {
            return null;
        }

        var dossier = Path.Combine(dossierLivraison, nomLivraison);
        // Adds the folder's last-write time in the GetString315 format when the version folder
        // exists; otherwise only the version name is returned.
        return Directory.Exists(dossier) ? $"{nomLivraison}{StringResources.VersionModifieeLe()}{Directory.GetLastWriteTime(dossier).ToString(StringResources.GetString315())}" : nomLivraison;
    }

    private static string DecrireRetour(CommunityPost retour)
    {
        // Null parts are dropped by OfType<string>. The type is omitted for bug posts, whether
        // detected by type or by source, and the author only appears when known.
        var details = string.Join(StringResources.SeparateurDetails(), new[]
        {
            retour.VersionMod,
            retour.Type == StringResources.TypeBug() || retour.Source == StringResources.SourceBug() ? null : retour.Type,
            retour.Auteur == null ? null : StringResources.PrefixeAuteur() + retour.Auteur,
        }.OfType<string>());
        var resume = retour.Resume;
        // Line breaks in the summary are replaced before truncation to 160 characters, so the
        // excerpt stays on the post's line.
        var extrait = resume is { Length: > 0 } ? StringResources.GetString235() + TextFormatter.Truncate(resume.ReplaceLineEndings(StringResources.GetString197()), 160) : StringResources.GetString138();
        // Details are wrapped between GetString262 and Fermeture only when they differ from the
        // GetString138 resource.
        return $"{StringResources.PuceRetour()}{retour.Titre}{StringResources.FinTitre()}{(details == StringResources.GetString138() ? StringResources.GetString138() : StringResources.GetString262() + details + StringResources.Fermeture())}{extrait}";
    }

    /// <summary>Retours encore ouverts, récents d'abord ; avec <paramref name="bugs" />, seulement les signalements.</summary>
    private static IEnumerable<string> Signalements(Project projet, bool bugs, int nombre)
    {
        // Open means Nouveau or EnCours; with bugs, a post qualifies by either its type or its
        // source. Results are newest sighting first, cut to nombre, and lazy until enumerated.
        return projet.Communaute
            .Where(s => (s.Etat is ItemStatus.Nouveau or ItemStatus.EnCours) && (!bugs || s.Type == StringResources.TypeBug() || s.Source == StringResources.SourceBug()))
            .OrderByDescending(s => s.VuLe)
            .Take(nombre)
            .Select(s => bugs ? DecrireRetour(s) : StringResources.PuceStatut() + Feedback.StatusLabel(s.Etat) + StringResources.GetString320() + DecrireRetour(s));
    }

    private static IEnumerable<Config2> TachesTerminees(Project projet)
    {
        // Only tasks with an end time are kept, newest first. This guarantees FinLe is set for
        // DecrireTache and FirstOrDefault.
        return projet.Taches.Where(t => t.FinLe != null).OrderByDescending(t => t.FinLe);
    }

    private static IEnumerable<string> BilansRecents(Project projet, int nombre)
    {
        // Up to nombre finished tasks, each turned into a dated one-line summary.
        return TachesTerminees(projet).Take(nombre).Select(DecrireTache);
    }

    private static string DecrireTache(Config2 tache)
    {
        // The FinLe! access holds because callers reach this only through TachesTerminees. The
        // time is converted to local time, and the delivered version and failure marker are added
        // only when they apply.
        var entete = $"{tache.FinLe!.Value.ToLocalTime().ToString(StringResources.GetString315())}{(tache.VersionLivree == null ? StringResources.GetString138() : StringResources.GetString314() + tache.VersionLivree)}{(tache.Statut == JobState.Echec ? StringResources.TacheEchec() : StringResources.GetString138())}{StringResources.PuceTache()}{tache.Titre}{StringResources.FinTitre()}";
        var bilan = tache.Bilan;
        // The summary is flattened to one line and truncated to 200 characters; with no summary,
        // the GetString138 resource is appended instead.
        return entete + (bilan is { Length: > 0 } ? StringResources.GetString235() + TextFormatter.Truncate(bilan.ReplaceLineEndings(StringResources.GetString197()), 200) : StringResources.GetString138());
    }

    private static IEnumerable<string> IdeesPourToi(Project projet, int nombre)
    {
        // Flattens undone "for you" items across finished tasks, newest task first, tagging each
        // with that task's delivered version when it has one.
        return TachesTerminees(projet)
            .SelectMany(t => t.PourToi.Where(i => !i.Fait).Select(i => i.Texte + (t.VersionLivree == null ? StringResources.GetString138() : StringResources.GetString262() + t.VersionLivree + StringResources.Fermeture())))
            .Take(nombre);
    }

    private static IEnumerable<string> IdeesRestantes(Project projet, int nombre)
    {
        // A task whose Idees is null contributes nothing; only unfinished ideas are kept, up to
        // nombre.
        return TachesTerminees(projet)
            .SelectMany(t => t.Idees?.Where(i => !i.Fait).Select(i => i.Texte) ?? Array.Empty<string>())
            .Take(nombre);
    }

    /// <summary>Chemin, relatif au dossier de livraison, du fichier livré le plus récemment modifié.</summary>
    private static string? DernierFichierLivre(Project projet)
    {
        try
        {
            // A missing or absent delivery folder gives null before any enumeration.
            if (projet.DossierLivraison == null || !Directory.Exists(projet.DossierLivraison))
            {
                return null;
            }

            // MaxRecursionDepth = 1 covers files at the top of the delivery folder and one level
            // of subfolders, such as each version folder.
            var fichiers = Directory.EnumerateFiles(projet.DossierLivraison, StringResources.MotifFichiersLivres(), new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 1 });
            // MaxBy returns null when no file matches, which leads to the null result below.
            var dernier = fichiers.Select(f => new FileInfo(f)).MaxBy(f => f.LastWriteTimeUtc);
            // The path is relative so LivraisonModifiee can compare its first segment with the
            // version name.
            return dernier == null ? null : Path.GetRelativePath(projet.DossierLivraison, dernier.FullName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read errors count as "no delivered file" instead of propagating to the suggestion
            // list.
            return null;
        }
    }
}
