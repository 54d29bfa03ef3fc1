namespace Animation;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

using AiSelection;
using App.Drawing;
using App.Planning;
using Dashboard;
using Domain;
using IdeaBoard2;
using SuiviClaude;

using Str = Resources.StringResources;

/// <summary>
/// Niveau d'autonomie de Claude Code sur chaque projet : le cran porte le modèle, la réflexion et le budget des tâches.
/// Regroupe aussi l'estimation du temps et du coût d'une tâche, le choix du modèle selon le fournisseur d'IA
/// et les conseils de cran selon l'état du quota.
/// </summary>
static class Autonomy
{
    /// <summary>Rang du mode <c>« Conseils »</c> dans <see cref="Crans"/>.</summary>
    public const int Conseils = 0;

    /// <summary>Rang du mode <c>« Guidé »</c>.</summary>
    public const int Guide = 1;

    /// <summary>Rang du mode <c>« Équilibré »</c>.</summary>
    public const int Equilibre = 2;

    /// <summary>Rang du mode <c>« Jusqu'au bout »</c>.</summary>
    public const int JusquAuBout = 3;

    /// <summary>Rang du mode <c>« Open bar »</c>.</summary>
    public const int OpenBar = 4;

    /// <summary>Consigne du mode « Conseils » : un tuto au lieu de modifications faites.</summary>
    private const string ConsigneConseils = "Niveau d'autonomie « Conseils », choisi par l'utilisateur sur ce projet : il veut économiser ses crédits et faire lui-même. Réponds par un tuto clair et court : les étapes dans l'ordre, où cliquer, le code à copier avec le fichier où le mettre, et comment vérifier que ça marche. Lis seulement ce qu'il faut du projet pour être précis, sans tout parcourir ni lancer de longues vérifications. Laisse-lui les modifications, sauf s'il te demande clairement de les faire toi-même dans sa consigne ou sa réponse : alors fais-les simplement.";

    /// <summary>Consigne du mode « Guidé ».</summary>
    private const string ConsigneGuide = "Niveau d'autonomie « Guidé », choisi par l'utilisateur sur ce projet pour garder ses crédits : fais directement les changements simples et sûrs, en restant économe (lis seulement les fichiers utiles, pas d'exploration ni de vérification coûteuse). Pour un gros changement (refonte, beaucoup de fichiers, nouvel outil), fais d'abord la partie la plus utile, puis décris en quelques lignes la suite que tu proposes : il te répondra pour la lancer.";

    /// <summary>Consigne du mode « Open bar ».</summary>
    private const string ConsigneOpenBar = "Niveau d'autonomie « Open bar », choisi par l'utilisateur sur ce projet : il te donne carte blanche et ne compte pas ses crédits. Prends le temps de bien faire : vérifie à fond (compile, lance, teste), corrige ce que tu trouves autour de la demande quand c'est utile, et applique ton travail au projet à chaque étape réussie.";

    /// <summary>Dernière formule détectée et déjà enregistrée, pour ne pas la réenregistrer à chaque appel.</summary>
    private static string formuleRetenue;

    /// <summary>Cran <c>-1</c> : <b>Auto</b>.</summary>
    public const int Auto = -1;

    /// <summary>Consigne du classeur qui choisit le cran d'après le dernier message d'un projet.</summary>
    private const string ConsigneChoix = """
        Tu règles l'autonomie de Claude Code pour le dernier message de l'utilisateur sur un de ses projets.
        Décide d'abord : veut-il UNE RÉPONSE (une question, une explication, un avis, « comment faire », un point sur le projet « sans le modifier ») ou UN TRAVAIL FAIT (il décrit ce qu'il veut voir changer, un défaut à corriger, un ajout ; « il faudrait », « ce serait bien », « mets », « le bouton n'est pas centré », un retour sur ce que Claude vient de faire) ? Un travail demandé n'est jamais des conseils, même petit : l'utilisateur veut que Claude le fasse. En cas de doute, c'est un travail.
        Les crans, du moins cher au plus cher :
        - {simple}- conseils : une réponse : Claude explique en tuto, l'utilisateur fait lui-même ;
        - guide : une réponse avec de petites modifications sûres, il propose la suite des gros changements (Sonnet, budget réduit) ;
        - equilibre : un travail précis (retouches, un ajout, une correction, plusieurs petites retouches d'un coup) : il le fait et s'arrête à la fin ;
        - jusquaubout : un gros travail clair, en plusieurs étapes, qu'il peut finir sans aide ;
        - openbar : Opus, budget ×3, vérifications poussées (seulement un gros chantier : refonte, programme complet, et un quota large).
        Parmi ceux qui vont (réponse ou travail), prends le moins cher qui fera bien : le modèle et la réflexion suivent le cran, et le mode économe s'y ajoute s'il est allumé. Tiens compte des habitudes de l'utilisateur sur ce projet. Quota presque vide : reste économe, mais un travail demandé reste au moins equilibre. Réponds sur une seule ligne, sans rien d'autre : le mot du cran ({mots}), « : », puis pourquoi en 8 mots au plus, en tutoyant (sans parler d'enchaîner).
        """;

    /// <summary>Cran supplémentaire proposé au classeur quand le mode langage simple est allumé.</summary>
    private const string ChoixSimple = """
        simple : une question simple et générale qui se répond en quelques phrases (un fait, une définition, un calcul, une petite recherche sur internet, une question générale sur le projet), sans rien modifier ni enquêter dans le code : un modèle ultra léger répond tout de suite. Pas pour une actualité très récente ni un détail précis du code ;

        """;

    /// <summary>Cran <c>-2</c> : réponses simples.</summary>
    public const int Simple = -2;

    /// <summary>Modèle des réponses simples.</summary>
    public const string ModeleSimple = "haiku";

    /// <summary>Valeur de réflexion « auto ».</summary>
    public const string EffortAutomatique = "auto";

    /// <summary>Formule de l'abonnement : celle choisie dans les réglages, sinon celle détectée (enregistrée si elle est nouvelle), sinon la dernière vue.</summary>
    public static Formule PickFormula(AppSettings config)
    {
        Formule chosen = Formules.FirstOrDefault((Formule formule) => formule.Cle == config.Formule);
        if (chosen is not null) return chosen;

        var detected = CurrentFormula();
        if (detected is not null)
        {
            // Saves only when the detected key differs from both the last seen one and the one
            // already remembered this run, so repeated calls write the overrides at most once per
            // change.
            if (detected.Cle != config.FormuleVue && detected.Cle != Autonomy.formuleRetenue) { Autonomy.formuleRetenue = detected.Cle; AppSettings.SaveOverrides(new Dictionary<string, string> { [Str.GetString441()] = detected.Cle }); }
            return detected;
        }
        // Without a chosen or detected formula, falls back to the one remembered in memory, then
        // the last one seen in settings, then the first entry of Formules, so the result is never
        // null.
        return Formules.FirstOrDefault((Formule formule) => formule.Cle == (Autonomy.formuleRetenue ?? config.FormuleVue)) ?? Formules[0];
    }

    /// <summary>
    /// Redétecte la formule de l'abonnement et l'enregistre. Renvoie le message de changement si elle diffère de la précédente, sinon <c>null</c>.
    /// </summary>
    public static string FormulaChangeMessage(AppSettings config)
    {
        // Clears the cached state first so detection runs again instead of returning the
        // previously retained formula.
        ClaudeCli.Reset();
        Autonomy.formuleRetenue = null;
        var detected = CurrentFormula();
        if (detected is null) return null;

        // The previous formula is the chosen one if set, otherwise the last seen one; it is read
        // before the overrides are saved so the comparison uses the old values.
        var previous = Formules.FirstOrDefault((Formule formule) => formule.Cle == (config.Formule ?? config.FormuleVue));
        var overrides = new Dictionary<string, string> { [Str.GetString441()] = detected.Cle };
        var chosen = config.Formule;
        // A manually chosen formula that no longer matches the detected one is cleared in the same
        // save, so the detected formula takes over.
        if (chosen is not null && chosen != detected.Cle) overrides[Str.GetString442()] = Str.GetString138();
        AppSettings.SaveOverrides(overrides);
        Autonomy.formuleRetenue = detected.Cle;

        // Returns a message only when there was a known previous formula and its key changed; a
        // first detection returns null.
        return previous is not null && previous.Cle != detected.Cle
            ? $"{Str.GetString443()}{detected.Nom}{Str.GetString444()}{previous.Nom}{Str.GetString445()}" : null;
    }

    public static Formule CurrentFormula()
    {
        string cle = AiAuthReader.NormalizeModel(Autonomy.Abonnement() ?? AiAuthReader.GetClaudeAccount().Item1, ClaudeCli.GetFormula());
        return Formules.FirstOrDefault((Formule formule) => formule.Cle == cle);
    }

    /// <summary>Coût relatif d'un modèle et d'une réflexion pour une tâche (Haiku = 1).</summary>
    private static double CostFactor(string model, string effort) => (model.Contains(Str.GetString223(), StringComparison.OrdinalIgnoreCase) ? 0.2 : model.Contains(Str.GetString222(), StringComparison.OrdinalIgnoreCase) ? 0.6 : model.Contains(Str.GetString221(), StringComparison.OrdinalIgnoreCase) ? 3.3 : 1.0)
        * (model.Contains(Str.GetString223(), StringComparison.OrdinalIgnoreCase) ? 1.0 : effort switch { _ when effort == Str.GetString446() => 0.5, _ when effort == Str.GetString447() => 0.55, _ when effort == Str.GetString448() => 0.65, _ when effort == Str.GetString449() => 3.0, _ => 1.0 });

    /// <summary>Médiane du coût réel des tâches, ramené au coût relatif de leur modèle ; <c>2,5</c> non mesuré tant qu'il y a moins de trois tâches.</summary>
    public static (double Dollars, bool Mesure) MedianCostPerToken()
    {
        var ratios = new List<double>();
        // Tasks under five cents or without a recorded model are skipped so near-free runs don't
        // pull the median toward zero.
        foreach (var task in Autonomy.Tous().SelectMany((Project project) => project.Taches).Where((Config2 task) => task.CoutUsd > 0.05 && task.Ia is not null))
        {
            string[] parts = task.Ia.Split(Str.GetString314());
            // The stored model is split into model and effort; with no effort part, the default
            // effort string is used. Dividing by the factor brings every task back to the Haiku
            // scale, e.g. a 3.30 dollar task on a 3.3 model counts as 1.0.
            ratios.Add(task.CoutUsd / CostFactor(parts[0], parts.Length > 1 ? parts[1] : Str.GetString450()));
        }

        // Fewer than three samples give no meaningful median, so a fixed 2.5 is returned and
        // flagged as not measured.
        if (ratios.Count < 3) return (2.5, false);
        ratios.Sort();
        // Upper middle element: with four ratios this takes index 2, not the mean of the two
        // middle ones.
        return (ratios[ratios.Count / 2], true);
    }

    /// <summary>Coût relatif d'un modèle et d'une réflexion pour le temps d'une tâche (Haiku = 1).</summary>
    private static double TimeFactor(string model, string effort) => (model.Contains(Str.GetString223(), StringComparison.OrdinalIgnoreCase) ? 0.4 : model.Contains(Str.GetString222(), StringComparison.OrdinalIgnoreCase) ? 0.7 : model.Contains(Str.GetString221(), StringComparison.OrdinalIgnoreCase) ? 2.3 : 1.0)
        * (model.Contains(Str.GetString223(), StringComparison.OrdinalIgnoreCase) ? 1.0 : effort switch { _ when effort == Str.GetString446() => 0.6, _ when effort == Str.GetString447() => 0.65, _ when effort == Str.GetString448() => 0.7, _ when effort == Str.GetString449() => 3.0, _ => 1.0 });

    /// <summary>
    /// Médiane des minutes de travail réel par tâche, ramenées au temps relatif de leur modèle ;
    /// <c>15</c> non mesuré tant qu'il y a moins de trois tâches.
    /// </summary>
    public static (double Minutes, bool Mesure) MedianMinutesPerToken()
    {
        var ratios = new List<double>();
        // Runs under 0.3 minutes or of ten hours or more are left out as not real work time.
        foreach (var task in Autonomy.Tous().SelectMany((Project project) => project.Taches).Where((Config2 task) => task.MinutesTravail > 0.3 && task.MinutesTravail < 600 && task.Ia is not null))
        {
            string[] parts = task.Ia.Split(Str.GetString314());
            ratios.Add(task.MinutesTravail / TimeFactor(parts[0], parts.Length > 1 ? parts[1] : Str.GetString450()));
        }

        // Same threshold as the cost median: below three samples the fixed 15 minutes is used,
        // flagged as not measured.
        if (ratios.Count < 3) return (15, false);
        ratios.Sort();
        return (ratios[ratios.Count / 2], true);
    }

    /// <summary>Temps probable d'une tâche du projet, en minutes, selon son modèle et sa réflexion.</summary>
    public static double EstimateTaskCost(Project project, AppSettings config, int? rank = null, string effort = null) => MedianMinutesPerToken().Minutes * TimeFactor(ModelNameFor(project, config, rank), effort ?? DefaultModelName(project, config));

    /// <summary>Libellé affiché d'une valeur de réflexion.</summary>
    public static string EffortForModel(string effort) =>
        effort == Str.GetString446() ? Str.GetString451()
        : effort == Str.GetString447() ? Str.GetString452()
        : effort == Str.GetString448() ? Str.GetString453()
        : effort == Str.GetString449() ? Str.GetString454()
        : Str.GetString455();

    /// <summary>Part de la session (en %) que prendrait une tâche du projet : <c>Attendre</c> le coût probable plafonné par le budget, <c>Executer</c> le budget.</summary>
    public static (double Attendre, double Executer) SessionUsagePercent(Project project, AppSettings config, int? rank = null, string effort = null)
    {
        // Converts dollars into a share of the session, e.g. with 17 dollars per session one
        // dollar is about 5.9 %.
        double percentPerDollar = 100.0 / PickFormula(config).DollarsParSession;
        double budget = TaskBudget(project, config, rank) * percentPerDollar;
        // The expected cost is capped by the budget, since a task is stopped at its budget; the
        // second value is the full budget.
        return (Math.Min(MedianCostPerToken().Dollars * CostFactor(ModelNameFor(project, config, rank), effort ?? DefaultModelName(project, config)) * percentPerDollar, budget), budget);
    }

    /// <summary>Texte du coût probable d'une tâche, en pour cent de la session (au moins 1).</summary>
    public static string FormatEstimate(Project project, AppSettings config, int? rank = null, string effort = null)
    {
        var usage = SessionUsagePercent(project, config, rank, effort);

        // Shown as at least 1 % so a very cheap task never reads as free.
        return $"{Str.GetString456()}{Math.Max(1, usage.Attendre).ToString(Str.GetString236())}{Str.GetString457()}";
    }

    /// <summary>Rang effectif d'un projet : le cran de l'Auto ou celui choisi ; « Équilibré » par défaut, ou quand le module est désactivé.</summary>
    public static int AutonomyIndex(Project project)
    {
        if (!ModuleRegistry.IsModuleAllowed(Str.GetString458())) return Autonomy.Equilibre;

        // Auto uses the rank it last picked; a manual setting uses the stored rank, and older
        // projects that only have the automatic flag map to Jusqu'au bout.
        int level = Autonomy.IsAutoAutonomy(project)
            ? project.NiveauAuto ?? Autonomy.Equilibre
            : project.NiveauAutonomie ?? (project.Automatique ? Autonomy.JusquAuBout : Autonomy.Equilibre);
        // Clamped so a stored rank outside the table (from an older or hand-edited setting) never
        // indexes past Crans; the module check above wins over any stored choice.
        return Math.Clamp(level, 0, Autonomy.Crans.Length - 1);
    }

    /// <summary>Le cran effectif d'un projet (voir <see cref="AutonomyIndex"/>).</summary>
    public static Cran AutonomyLevelOf(Project project) => Autonomy.Crans[Autonomy.AutonomyIndex(project)];

    /// <summary>
    /// Vrai si le projet suit l'Auto : choisi explicitement, ou par défaut tant qu'aucun cran n'a été fixé.
    /// </summary>
    public static bool IsAutoAutonomy(Project project) => ModuleRegistry.IsModuleAllowed(Str.GetString458())
        && (project.AutonomieAuto ?? !project.NiveauAutonomie.HasValue);

    /// <summary>
    /// Fixe le cran d'un projet (ou l'Auto avec <c>-1</c>) ; les tâches en attente prennent le nouveau cran.
    /// </summary>
    public static void SetAutonomyLevel(Project project, int level)
    {
        // Switching to Auto keeps the stored manual rank, so switching back restores it.
        if (level == Autonomy.Auto) { project.AutonomieAuto = true; return; }

        project.AutonomieAuto = false;
        project.NiveauAutonomie = Math.Clamp(level, 0, Autonomy.Crans.Length - 1);
        // The automatic flag follows the rank: only ranks with steps (Jusqu'au bout, Open bar)
        // chain steps on their own.
        project.Automatique = Autonomy.Crans[project.NiveauAutonomie.Value].Etapes > 0;

        // Tasks tied to an improvement keep their own rank; other waiting or running tasks are
        // moved to the new one.
        foreach (var task in project.Taches.Where((Config2 task) => task.Statut is JobState.EnAttente or JobState.EnCours && task.Amelioration is null))
        {
            task.Cran = project.NiveauAutonomie;
        }
    }

    /// <summary>
    /// Cran choisi par l'Auto pour le projet, avec sa raison.
    /// </summary>
    public static void SetAutoAutonomyLevel(Project project, int level, string reason)
    {
        project.NiveauAuto = Math.Clamp(level, 0, Autonomy.Crans.Length - 1);
        project.RaisonAuto = reason;
        // Auto decides rank by rank, so chaining steps on its own is turned off.
        project.Automatique = false;
    }

    /// <summary>
    /// Légende du cran d'un projet : l'icône et le nom du cran, précédés de l'Auto quand il le suit, et la marque du mode économe.
    /// </summary>
    public static string AutonomyLabel(Project project)
    {
        // A waiting task's rank takes precedence over the project's, so the label matches what
        // will actually run next.
        int? pending = project.Taches.FirstOrDefault((Config2 task) => task.Statut == JobState.EnAttente)?.Cran;
        string suffix = Autonomy.IsLedgerMode(project, AppSettings.LoadSettings()) ? Str.GetString459() : Str.GetString138();
        if (!Autonomy.IsAutoAutonomy(project))
        {
            Cran cran = Autonomy.Crans[Math.Clamp(pending ?? Autonomy.AutonomyIndex(project), 0, Autonomy.Crans.Length - 1)];
            return cran.Icone + Str.GetString197() + Translator.Translate(cran.Nom) + suffix;
        }

        // Under Auto, the rank shown after the Auto label is the pending task's, otherwise the
        // last one Auto picked; with neither, only Auto is shown.
        int? shown = pending ?? project.NiveauAuto;
        return Autonomy.CranAuto.Icone + Str.GetString197() + Translator.Translate(Str.GetString460())
            + (shown is { } level ? Str.GetString314() + Autonomy.Crans[Math.Clamp(level, 0, Autonomy.Crans.Length - 1)].Icone + Str.GetString197() + Translator.Translate(Autonomy.Crans[Math.Clamp(level, 0, Autonomy.Crans.Length - 1)].Nom) : Str.GetString138())
            + suffix;
    }

    /// <summary>
    /// Vrai si le projet suit l'Auto sans limite de session ni de semaine.
    /// </summary>
    public static bool HasNoUsageLimit(Project project) => Autonomy.IsAutoAutonomy(project)
        ? project.LimiteSession is null && project.LimiteSemaine is null
        : false;

    /// <summary>
    /// Vrai si le projet accepte les réponses simples (par défaut oui).
    /// </summary>
    public static bool UsesSimpleAnswers(Project project) => project.ReponsesSimples ?? true;

    /// <summary>
    /// Crans des quinze dernières tâches terminées du projet, regroupés et comptés, le plus fréquent en premier.
    /// </summary>
    private static string RecentRequests(Project project)
    {
        // Only finished tasks with a real rank (not Auto or Simple, which are negative) and not
        // improvements count toward the user's habits.
        var levels = project.Taches
            .Where((Config2 task) => task.FinLe.HasValue && task.Cran >= 0 && task.Amelioration is null)
            .OrderByDescending((Config2 task) => task.FinLe)
            .Take(15)
            .Select((Config2 task) => Autonomy.Cles[Math.Clamp(task.Cran.Value, 0, Autonomy.Cles.Length - 1)])
            .GroupBy((string key) => key)
            .OrderByDescending((IGrouping<string, string> group) => group.Count())
            .Select((IGrouping<string, string> group) => $"{group.Key}{Str.GetString8617()}{group.Count()}")
            .ToList();

        // With no history a fixed text is returned so the prompt never gets an empty field.
        return levels.Count != 0
            ? string.Join(Str.GetString366(), levels)
            : Str.GetString461();
    }

    /// <summary>
    /// Profil de l'utilisateur enregistré sur disque, coupé à 900 caractères ; <c>null</c> s'il manque, est vide ou illisible.
    /// </summary>
    private static string ReadProfile()
    {
        try
        {
            string text = File.Exists(ProfileMemory.Profil) ? File.ReadAllText(ProfileMemory.Profil).Trim() : null;
            return string.IsNullOrEmpty(text) ? null : TextFormatter.Truncate(text, 900);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Modèle d'une tâche du projet : celui imposé par le routeur, sinon celui du cran ou du projet ; en mode économe, les gros modèles cèdent la place au modèle intermédiaire.</summary>
    public static string ModelNameFor(Project project, AppSettings config, int? rank = null)
    {
        // A model forced by the router takes precedence over both the rank and economy mode.
        string forced = ModelRouter.NoModelNote(project);
        if (forced != null) return forced;

        string model = Autonomy.Crans[rank ?? Autonomy.AutonomyIndex(project)].Modele ?? project.ResolveModel(config);
        // Outside economy mode the model is returned as is; in economy mode an empty model or one
        // of the two large models is replaced by the intermediate one.
        if (!Autonomy.IsLedgerMode(project, config) || model != Str.GetString138() && !model.Contains(Str.GetString220(), StringComparison.OrdinalIgnoreCase) && !model.Contains(Str.GetString221(), StringComparison.OrdinalIgnoreCase))
            return model;
        return Str.GetString222();
    }

    /// <summary>Réflexion des tâches du projet, réduite en mode économe.</summary>
    public static string DefaultModelName(Project project, AppSettings config) => ApplyEffortOverride(project.ResolveEffort(config), IsLedgerMode(project, config));

    /// <summary>
    /// Modèle d'un autre fournisseur (ChatGPT, Gemini) pour une tâche du projet, selon le cran et le mode économe ; <c>null</c> pour Claude ou un modèle introuvable.
    /// </summary>
    public static ModeleIa PickModelInfo(Project project, AppSettings config, AiProvider provider, int? rank = null)
    {
        // Only ChatGPT and Gemini are handled; returns null when the router reports access for the
        // provider.
        if (provider is not (AiProvider.ChatGpt or AiProvider.Gemini) || ModelRouter.HasAccess(config, provider)) return null;

        AppSettings providerConfig = ModelRouter.ConfigForProvider(config, project, provider);
        string wanted = provider == AiProvider.Gemini ? providerConfig.ModeleGemini : providerConfig.ModeleChatGpt;
        // An explicitly chosen model that is no longer known cancels the pick instead of
        // substituting another.
        if (wanted != Str.GetString138() && ModelRouter.FindModelById(provider, wanted) is null) return null;

        ModeleIa fallback = ModelRouter.ModelForProvider(config, project, provider) ?? RankingEngine.PickDefault(config, provider);
        // A provider that is not the project's main one never gets the top model, even on the Open
        // bar rank.
        bool secondary = provider != ModelRouter.ResolveProvider(config, project);

        string cranModel = Autonomy.Crans[Math.Clamp(rank ?? Autonomy.AutonomyIndex(project), 0, Autonomy.Crans.Length - 1)].Modele;
        // Ranks that ask for the large Claude models get the provider's top-range model, then the
        // first available one, then the fallback.
        ModeleIa chosen = (cranModel == Str.GetString220() || cranModel == Str.GetString221()) && !secondary
            ? RankingEngine.PickTopRange(config, provider) ?? PlanResolver.GetAvailableModels(config, provider).FirstOrDefault() ?? fallback
            : fallback;
        // In economy mode the model is swapped for its lighter counterpart when the plan resolver
        // finds one.
        if (Autonomy.IsLedgerMode(project, config) && PlanResolver.ResolveModel(config, provider, chosen?.Id) is { } light) chosen = light;
        return chosen;
    }

    /// <summary>
    /// Remplace dans un texte les marques du modèle et du fournisseur par leurs noms.
    /// </summary>
    public static string ReplaceModelPlaceholders(string text, Project project, AppSettings config, AiProvider provider, int? rank = null, bool ledger = false)
    {
        // Without Claude access through the router, text for Claude is returned unchanged.
        if (provider == AiProvider.Claude && !ModelRouter.HasAccess(config, provider)) return text;

        string providerName = ModelRouter.ProviderDisplayName(provider);
        if (text.Contains(Str.GetString462(), StringComparison.Ordinal) || text.Contains(Str.GetString463(), StringComparison.Ordinal))
        {
            // When no model name can be found, the placeholders become a generic label followed by
            // the provider name.
            string model = (ledger ? Autonomy.ModelNameInLedgerMode(project, config, provider) : Autonomy.ModelDisplayName(project, config, provider, rank)) ?? Str.GetString464() + providerName;
            text = text.Replace(Str.GetString462(), model).Replace(Str.GetString463(), model);
        }
        return text.Replace(Str.GetString465(), providerName);
    }

    /// <summary>Nom du modèle au cran « Équilibré », le mode économe forcé le temps du calcul.</summary>
    public static string ModelNameInLedgerMode(Project project, AppSettings config, AiProvider provider)
    {
        // The project's economy setting is restored in finally, so an exception while naming the
        // model cannot leave it forced on.
        bool? previous = project.ModeLeger;
        project.ModeLeger = true;
        try { return ModelDisplayName(project, config, provider, Autonomy.Equilibre); }
        finally { project.ModeLeger = previous; }
    }

    /// <summary>
    /// Nom affiché du modèle d'une tâche du projet chez ce fournisseur ; <c>null</c> s'il n'y en a pas.
    /// </summary>
    public static string ModelDisplayName(Project project, AppSettings config, AiProvider provider, int? rank = null)
    {
        // Without router access for Claude, the raw model name is returned without a display
        // lookup.
        if (provider == AiProvider.Claude && !ModelRouter.HasAccess(config, provider)) return ModelNameFor(project, config, rank);

        ModeleIa info = PickModelInfo(project, config, provider, rank);
        if (info is not null) return info.Nom;

        AppSettings providerConfig = ModelRouter.ConfigForProvider(config, project, provider).WithLightMode(IsLedgerMode(project, config));
        string id = ModelRouter.ResolveModelName(providerConfig, ModelNameFor(project, providerConfig, rank));
        // An empty resolved id means no model, so null is returned instead of a blank name.
        if (id == Str.GetString138()) return null;
        return ModelRouter.FindModelById(provider, id)?.Nom ?? AiProvidersForm.FormatModelName(id);
    }

    /// <summary>Réflexion des tâches, plafonnée selon l'usage du quota (cinq heures et sept jours).</summary>
    public static string DominantEffort(AppSettings config)
    {
        Mesure mesure = EffortDialog.Mesure();
        double session = mesure?.CinqHeures is { Active: true } fiveHours ? fiveHours.Pourcentage : 0,
            week = mesure?.SeptJours is { Active: true } sevenDays ? sevenDays.Pourcentage : 0;
        // The effort ceiling goes down as the quota fills: 90 % of either window forces the lowest
        // effort, 75 % the next, and a week at 50 % the middle one; below that the highest is
        // allowed.
        string cap = session >= 90 || week >= 90 ? Str.GetString446() : session >= 75 || week >= 75 ? Str.GetString447() : week >= 50 ? Str.GetString448() : Str.GetString449();
        int current = Array.IndexOf(AppSettings.Efforts, config.EffortTaches),
            limit = Array.IndexOf(AppSettings.Efforts, cap);
        // Efforts are ordered from low to high, so the smaller index wins. An effort not in the
        // list is returned unchanged.
        return current >= 0 ? AppSettings.Efforts[Math.Min(current, limit)] : config.EffortTaches;
    }

    /// <summary>
    /// En mode économe, une réflexion vide ou élevée est ramenée à la valeur économe.
    /// </summary>
    public static string ApplyEffortOverride(string effort, bool ledger) => ledger && (effort == "" || effort == Str.GetString448() || effort == Str.GetString450() || effort == Str.GetString449()) ? Str.GetString447() : effort;

    /// <summary>
    /// Budget d'une tâche du projet en dollars : le budget des réglages fois celui du cran, divisé par deux en mode économe, sans descendre sous <c>min(5, budget)</c>.
    /// </summary>
    public static double TaskBudget(Project project, AppSettings config, int? rank = null) => Math.Round(Math.Max(config.BudgetTacheUsd * Crans[rank ?? Autonomy.AutonomyIndex(project)].Budget * (Autonomy.IsLedgerMode(project, config) ? 0.5 : 1), Math.Min(5.0, config.BudgetTacheUsd)), 2);

    /// <summary>Vrai si le mode économe est allumé pour le projet (sinon la valeur des réglages).</summary>
    public static bool IsLedgerMode(Project project, AppSettings config) => project.ModeLeger ?? config.ModeLeger;

    /// <summary>
    /// Ranks without chained steps still count as one step.
    /// </summary>
    public static int StepCount(Project project) => Math.Max(1, Autonomy.AutonomyLevelOf(project).Etapes);

    /// <summary>Libellé complet d'une tâche : modèle, réflexion (sauf pour le plus léger) et coût probable.</summary>
    public static string FullEstimateLabel(Project project, AppSettings config, int? rank = null, string effort = null)
    {
        string model = Autonomy.ModelNameFor(project, config, rank);
        effort ??= Autonomy.DefaultModelName(project, config);
        // The lightest model has no effort setting, so the effort is left out of its label.
        string effortPart = model.Contains(Str.GetString223(), StringComparison.OrdinalIgnoreCase) ? Str.GetString138() : Str.GetString314() + effort;
        return model + effortPart + Str.GetString314() + Autonomy.FormatEstimate(project, config, rank, effort);
    }

    /// <summary>
    /// Cran conseillé pour le projet selon le quota des cinq heures et des sept jours et la consommation de ses tâches,
    /// avec le rythme conseillé en minutes selon le nombre de projets actifs, et l'explication.
    /// </summary>
    public static (int Cran, double? DecantationParHeure, string Explication) BuildUsageAdvice(Project project, IEnumerable<Project> projects, Mesure mesure)
    {
        double session = mesure?.CinqHeures is { Active: true } fiveHours ? fiveHours.Pourcentage : 0,
            week = mesure?.SeptJours is { Active: true } sevenDays ? sevenDays.Pourcentage : 0;
        // Only tasks with a recorded consumption above zero count; with none, the average is null
        // and does not drive the choice.
        var consumptions = project.Taches.Where((Config2 task) => task.Consommation > 0).Select((Config2 task) => task.Consommation!.Value).ToList();
        double? average = consumptions.Count > 0 ? consumptions.Average() : null;
        // A project counts as active only when its queue is on and it has a waiting or running
        // task.
        int activeProjects = projects.Count((Project other) => other.FileActive && other.Taches.Any((Config2 task) => task.Statut is JobState.EnAttente or JobState.EnCours));
        var reasons = new List<string>();
        int rank;

        // Thresholds are checked from the fullest quota down, so the first match wins; the week is
        // checked at a lower level than the session because it takes longer to recover.
        if (week >= 85 || session >= 90)
        {
            rank = Autonomy.Conseils;
            reasons.Add(Str.GetString466()
                + (week >= 85
                    ? $"{Str.GetString468()}{week.ToString(Str.GetString236())}{Str.GetString383()}"
                    : $"{Str.GetString467()}{session.ToString(Str.GetString236())}{Str.GetString383()}")
                + Str.GetString469());
        }
        else if (week >= 65 || session >= 70)
        {
            rank = Autonomy.Guide;
            reasons.Add(Str.GetString470()
                + (week >= 65
                    ? $"{Str.GetString468()}{week.ToString(Str.GetString236())}{Str.GetString383()}"
                    : $"{Str.GetString467()}{session.ToString(Str.GetString236())}{Str.GetString383()}")
                + Str.GetString471());
        }
        else if (average > 40)
        {
            rank = Autonomy.Guide;
            reasons.Add($"{Str.GetString472()}{average.Value.ToString(Str.GetString236())}{Str.GetString473()}");
        }
        else if (week <= 40 && session <= 50 && (average is null || average < 20))
        {
            rank = Autonomy.JusquAuBout;
            // This branch requires week ≤ 40, so the first text is the one always used here.
            reasons.Add(week <= 40 ? $"{Str.GetString475()}{week.ToString(Str.GetString236())}{Str.GetString405()}" : Str.GetString474());
            reasons.Add(average.HasValue ? $"{Str.GetString476()}{average.Value.ToString(Str.GetString236())}{Str.GetString477()}" : Str.GetString478());
        }
        else
        {
            rank = Autonomy.Equilibre;
            reasons.Add(Str.GetString479());
        }

        // With one active project, a pace of 30 minutes is advised only at Guidé or below. With
        // several, the hour is shared between them, rounded to 5 and kept between 15 and 60, e.g.
        // 3 projects give 100/3/5 ≈ 6.7, rounded to 35.
        double? pace = activeProjects < 2
            ? (rank > Autonomy.Guide ? null : 30)
            : Math.Clamp(Math.Round(100.0 / activeProjects / 5) * 5, 15, 60);

        if (pace is double minutes)
        {
            reasons.Add(activeProjects < 2
                ? $"{Str.GetString480()}{minutes.ToString(Str.GetString236())}{Str.GetString481()}"
                : $"{activeProjects}{Str.GetString482()}{minutes.ToString(Str.GetString236())}{Str.GetString483()}");
        }

        return (rank, pace, string.Join(Str.GetString314(), reasons));
    }

    /// <summary>Rapport des projets : pour chacun son cran, son libellé de coût et, s'il en a une, sa limite de session.</summary>
    public static string BuildProjectsReport(IEnumerable<Project> projects, AppSettings config) => Str.GetString484()
        + string.Join(Str.GetString242(), projects.Select((Project project) => $"{Str.GetString1626()}{project.Nom}{Str.GetString413()}{(Autonomy.IsAutoAutonomy(project) ? Str.GetString8618() : Str.GetString138())}{Autonomy.AutonomyLevelOf(project).Nom}{Str.GetString262()}{Autonomy.FullEstimateLabel(project, config)}{Str.GetString381()}"
            + (project.LimiteSession is { } limit ? $"{Str.GetString8619()}{limit.ToString(Str.GetString236())}{Str.GetString8620()}{UsageTracker.ProjectSessionShare(project).ToString(Str.GetString387())}{Str.GetString405()}" : Str.GetString138())));

    /// <summary>
    /// Row order must match the rank constants Conseils to OpenBar and the keys in Cles. A null
    /// model defers to the project's model; the number after the color multiplies the budget, and
    /// the next one is the step count.
    /// </summary>
    public static readonly Cran[] Crans =
    [
        new Cran(Str.GetString485(), Str.GetString486(), Str.GetString487(), Str.GetString488(), Color.FromArgb(67, 160, 71), Str.GetString222(), 0.2, 0, Str.GetString489()),
        new Cran(Str.GetString490(), Str.GetString491(), Str.GetString492(), Str.GetString493(), Color.FromArgb(150, 190, 60), Str.GetString222(), 0.5, 0, Str.GetString494()),
        new Cran(Str.GetString495(), Str.GetString496(), Str.GetString497(), Str.GetString498(), Color.FromArgb(240, 200, 60), null, 1.0, 0, null),
        new Cran(Str.GetString499(), Str.GetString500(), Str.GetString501(), Str.GetString502(), Color.FromArgb(245, 150, 30), null, 1.0, 20, null),
        new Cran(Str.GetString503(), Str.GetString504(), Str.GetString505(), Str.GetString506(), Color.FromArgb(229, 72, 72), Str.GetString220(), 3.0, 40, Str.GetString507()),
    ];

    /// <summary>
    /// The first number is the dollars per session used to turn cost into a share of the session.
    /// </summary>
    public static readonly Formule[] Formules =
    [
        new Formule(Str.GetString508(), Str.GetString509(), 17.0, 20.0),
        new Formule(Str.GetString510(), Str.GetString511(), 85.0, 100.0),
        new Formule(Str.GetString512(), Str.GetString513(), 340.0, 200.0),
    ];

    /// <summary>Clé de l'abonnement imposée, ou <c>null</c> pour la détecter.</summary>
    public static Func<string> Abonnement { get; set; } = () => null;

    /// <summary>Tous les projets connus.</summary>
    public static Func<IEnumerable<Project>> Tous { get; set; } = () => Array.Empty<Project>();

    /// <summary>
    /// The Auto label sits outside Crans so rank indexes stay from 0 to 4.
    /// </summary>
    public static readonly Cran CranAuto = new Cran(Str.GetString460(), Str.GetString514(), Str.GetString515(), Str.GetString516(), Color.FromArgb(120, 200, 255), null, 1.0, 0, null);

    /// <summary>
    /// One key per rank, in the same order as Crans; these are the words shown in the
    /// recent-requests summary.
    /// </summary>
    private static readonly string[] Cles = [Str.GetString517(), Str.GetString278(), Str.GetString518(), Str.GetString519(), Str.GetString520()];


    /// <summary>
    /// Le cran d'une demande en autonomie automatique : l'IA classe la demande (et la consigne qu'elle
    /// prolonge) de 0 à 4, sans dépasser le cran que conseille l'état du quota, et en donne la raison.
    /// Rend -2 avec la raison de l'échec quand le classement n'a pas pu se faire.
    /// </summary>
    public static async System.Threading.Tasks.Task<(int Niveau, string Raison)> RouteRequestAsync(Project project, string request, AppSettings config, IEnumerable<Project> projects, Mesure mesure, string previous)
    {
        (int plafond, _, string explication) = BuildUsageAdvice(project, projects, mesure);
        string contenu = previous == null ? request : previous + Str.GetString274() + request;
        try
        {
            string reponse = await ContextResolver.GenerateAsync(config, Str.RoutingInstruction(), contenu, 200, project);
            System.Text.RegularExpressions.Match chiffre = System.Text.RegularExpressions.Regex.Match(reponse ?? "", "[0-4]");
            if (!chiffre.Success)
                return (-2, explication);
            // Open bar stays reachable only when the quota advice is already "to the end".
            int niveau = Math.Min(int.Parse(chiffre.Value), plafond == JusquAuBout ? OpenBar : plafond);
            string raison = reponse!.Substring(chiffre.Index + 1).Trim(' ', '-', ':', '.', '\r', '\n');
            return (niveau, raison.Length > 0 ? raison : explication);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Threading.Tasks.TaskCanceledException or InvalidOperationException or IOException)
        {
            return (-2, ex.Message);
        }
    }
}
