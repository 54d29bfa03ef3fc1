/*
 * Loads the application's settings from a key = value text file into an AppSettings instance and
 * caches it, so repeated LoadSettings calls return the same object until the file's UTC write time
 * or size changes. Read walks the lines in order and passes each key through three stages: first
 * ApplyFirstKey, then a prefix rule that fills AbonnementsPrecises, then the long ApplyKey chain.
 * Keys that match nothing, and values that fail their check, are dropped; the property keeps its
 * default or the value from an earlier line. Properties have private setters, and outside Read the
 * shown code changes values only on shallow copies made by the With methods. SaveOverrides
 * rewrites chosen keys in the file and clears the cache, so the next load parses again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Resources;

namespace App.Drawing;

/// Configuration de l'application, dans un fichier texte. Les modifications à la main sont prises
/// en compte automatiquement, sans relancer l'application : le fichier est relu dès qu'il change,
/// à chaque fois que l'application le demande.
/// Lignes "cle = valeur" ; les lignes vides et celles qui commencent par ; ou # sont ignorées ;
/// une ligne inconnue ou une valeur invalide est ignorée, le reste s'applique ; un fichier absent
/// est créé.
internal sealed class AppSettings
{
    public const string DepartAuto = "auto";
    public const string DepartEnsemble = "ensemble";
    public const string DepartSuite = "suite";
    public const string ScenesHasard = "hasard";
    public const string ScenesChantier = "chantier";
    public const string ScenesAtelier = "atelier";
    public const string ScenesTableau = "tableau";
    public const string VitesseNormale = "normale";
    public const string VitessePlusRapide = "plus_rapide";
    public const string VitesseRapide = "rapide";
    public const string RecherchesChaqueFois = "chaque_fois";
    public const string Recherches10Minutes = "10_minutes";
    public const string RecherchesJournee = "journee";
    public const string DelaiRapide = "rapide";
    public const string DelaiNormal = "normal";
    public const string DelaiPatient = "patient";
    public const string ModeleVoixParDefaut = "openai/gpt-audio-mini";

    private const string Modele = "; Configuration du Crew Workbench\r\n; Les changements sont pris en compte automatiquement, pas besoin de relancer l'application.\r\n\r\n; true : l'IA de l'application (chat, point quota, résumés, idées, tri des retours) utilise tes crédits OpenRouter,\r\n; hors quota Max ; false : elle passe par Claude Code, sur ton quota Max, et la clé n'est pas nécessaire\r\nopenrouter_credits = false\r\n\r\n; Clé API OpenRouter (facultative, seulement pour openrouter_credits = true)\r\nopenrouter_cle =\r\n\r\n; Modèle de l'IA de l'application (liste et prix : https://openrouter.ai/models) ; sans OpenRouter,\r\n; Claude Code prend le même (haiku, sonnet ou opus)\r\nopenrouter_modele = anthropic/claude-haiku-5.5\r\n\r\n; Minutes entre deux actualisations automatiques\r\nintervalle_minutes = 10\r\n\r\n; Pourcentages qui déclenchent une notification\r\nseuils_alerte = 80, 90, 95, 99\r\n\r\n; Au-delà de ce pourcentage utilisé, l'application n'interroge plus Claude pour ne pas entamer ce qui reste :\r\n; elle attend le reset (déjà connu) ; avec les crédits OpenRouter, le chat et le point d'étape continuent\r\nseuil_economie = 99\r\n\r\n; true : quand la fenêtre de 5 h est finie et qu'aucune tâche ne tourne, un tout petit message à Claude (Haiku)\r\n; la redémarre aussitôt, sans attendre que tu travailles\r\nping_activation = true\r\n\r\n; Chemin de claude.exe (laisser vide pour la détection automatique)\r\nclaude_exe =\r\n\r\n; --- IA des tâches (2.0) ---\r\n\r\n; L'IA qui fait les tâches : claude, chatgpt ou gemini (vide : la fenêtre « Ton abonnement » s'ouvre au lancement)\r\nfournisseur_ia =\r\nabonnement =\r\n\r\n; Chemins de Codex CLI (ChatGPT) et d'Antigravity CLI (Gemini) ; vides = détection automatique\r\ncodex_exe =\r\nagy_exe =\r\n\r\n; Modèles de ChatGPT et de Gemini (tâches, puis décisions rapides) ; vides = celui de l'outil par défaut\r\nmodele_chatgpt =\r\nmodele_chatgpt_rapide =\r\nmodele_gemini =\r\nmodele_gemini_rapide =\r\n\r\n; Comment chaque IA est payée : abonnement, ou jetons (au token, par la clé OpenRouter, sans abonnement)\r\nacces_claude = abonnement\r\nacces_chatgpt = abonnement\r\nacces_gemini = abonnement\r\n\r\n; Au token : le modèle OpenRouter de chaque IA\r\nmodele_jetons_claude = anthropic/claude-haiku-5.5\r\nmodele_jetons_chatgpt = openai/gpt-6-luna\r\nmodele_jetons_gemini = google/gemini-3.5-flash-lite\r\n\r\n; Au token : ce qu'un passage peut dépenser au plus, en dollars ; au-delà il est arrêté (0 = sans limite)\r\nlimite_essai_usd = 0.5\r\n\r\n; --- File de tâches ---\r\n\r\n; Limiteur de crédit : au-delà de ce pourcentage du quota (5 h ou 7 jours), l'application se met en pause (les tâches\r\n; s'arrêtent là où elles en sont, plus aucun appel à Claude) jusqu'au reset, puis tout reprend ; 100 = jusqu'au bout.\r\n; Chaque projet peut avoir sa propre limite, plus basse (bouton « Réglages » de sa page)\r\nlimite_credit = 100\r\n\r\n; Nombre maximum de tâches en même temps, tous projets confondus\r\ntaches_simultanees = 6\r\n\r\n; Dont dans un même projet, chacune dans sa copie (1 à 8 ; la conversation de l'équipe, qui répond, n'y compte pas)\r\ntaches_par_projet = 4\r\nparallele_v2 = true\r\n\r\n; IA des tâches par défaut (Claude Code) : opus, sonnet, ou un identifiant exact ; haiku ne permet pas le mode auto.\r\n; Chaque mod peut avoir la sienne (bouton « Réglages » de sa page).\r\nmodele_taches = opus\r\n\r\n; Effort de réflexion par défaut : low, medium, high, xhigh ou max\r\neffort_taches = xhigh\r\n\r\n; Faire le même travail avec moins de crédit : réflexion high au lieu de xhigh (tant qu'elle n'a pas été choisie dans les Options),\r\n; sous-agents en Sonnet, guide de la catégorie réduit aux leçons utiles à la demande ; false = comme avant\r\neconomiser_credit = true\r\n\r\n; Permissions des tâches : auto (un classifieur valide chaque action) ou acceptEdits (modifier des fichiers seulement) ou bypassPermissions (tout autoriser)\r\npermissions_taches = auto\r\n\r\n; Coût estimé maximum par tâche, en dollars : arrête une tâche qui s'emballe\r\nbudget_tache_usd = 10\r\n\r\n; Quotas de consommation, en sessions de 5 h sur les 7 derniers jours (indicatifs, jamais bloquants ; 0 = aucun) :\r\n; pour tous les projets ensemble, et pour chaque projet (un projet peut avoir le sien, fenêtre « 📊 Consommation »)\r\nquota_global_sessions = 0\r\nquota_projet_sessions = 0\r\n\r\n; Chemin de git.exe (laisser vide pour la détection automatique, y compris le git de Visual Studio)\r\ngit_exe =\r\n\r\n; --- Mods RDR2 ---\r\n\r\n; Base de travail : modèle des nouveaux mods (NouveauMod.ps1), consignes.txt et Synthesis_RDR2.md de référence\r\ndossier_base_mods =\r\n\r\n; Dossier qui contient un sous-dossier de versions (v1, v2…) par mod\r\ndossier_livraisons =\r\n\r\n; SDK ScriptHookRDR2 (inc, lib)\r\ndossier_sdk =\r\n\r\n; Heures entre deux relevés automatiques de la page des retours d'un projet (Nexus, GitHub, forum…) ;\r\n; le bouton « Vérifier maintenant » de la fenêtre Communauté ne tient pas compte de ce délai\r\nnexus_intervalle_heures = 12\r\n\r\n; --- Compte Claude ---\r\n\r\n; true : à la déconnexion, au changement de compte ou en cas de souci de connexion, rien n'est perdu :\r\n; chaque compte garde sa mesure du quota, les tâches en cours sont mises en pause et reprennent ensuite\r\nconserver_compte = true\r\n\r\n; --- Analyse globale des projets (menu Options) ---\r\n\r\n; openrouter : Claude via tes crédits OpenRouter (ne touche pas au quota Max ; Claude Code si openrouter_credits = false) ;\r\n; claude : Claude Code (Sonnet, sur ton quota Max)\r\nia_analyse = openrouter\r\n\r\n; Modèle OpenRouter de l'analyse globale (le chat utilise openrouter_modele, plus rapide)\r\nmodele_analyse = anthropic/claude-sonnet-5.5\r\n\r\n; --- Son ---\r\n\r\n; true : un son est joué quand une tâche de Claude est finie (aussi réglable sur la page Workspace)\r\nson_fin_tache = true\r\n\r\n; Volume général en % (son de fin de tâche et musique ; 100 = niveaux d'origine)\r\nvolume_sons = 100\r\n\r\n; true : petite secousse de la fenêtre à la fin d'une tâche\r\nvibration_fin_tache = true";

    /// <summary>
    /// Last parsed file, keyed by path, UTC write time and length. It is static and shared by every
    /// caller. LoadSettings replaces it as a whole and SaveOverrides sets it to null. Volatile
    /// makes a new reference visible to other threads without a lock. Two threads that miss at the
    /// same moment may both parse the file, and the one that stores last stays cached.
    /// </summary>
    private static volatile ConfigSnapshot? lus;

    /// <summary>
    /// Set by ApplyKey once an explicit DepartTaches value is accepted during this Read. From then
    /// on the older boolean key in the departure branch can no longer override it, whatever the
    /// line order.
    /// </summary>
    private bool departEcrit;
    /// <summary>
    /// These three hold only what the file gave. Null means no valid line was seen, and the
    /// VoixMoteur, DicteeMoteur and DossierProjets properties then work out a value from other
    /// settings.
    /// </summary>
    private string? voixMoteur;
    private string? dicteeMoteur;
    private string? dossierProjets;

    /// <summary>
    /// Fixed choice lists, filled from resources when the type is first used. The array references
    /// are readonly but their elements are not. The defaults of ModeleTaches (GetString220) and
    /// EffortTachesEcrit (GetString450) are members of these lists.
    /// </summary>
    public static readonly string[] Modeles = [StringResources.GetString220(), StringResources.GetString221(), StringResources.GetString222(), StringResources.GetString223()];
    public static readonly string[] Efforts = [StringResources.GetString446(), StringResources.GetString447(), StringResources.GetString448(), StringResources.GetString450(), StringResources.GetString449()];

    /// true : l'IA de l'application (chat, point quota, résumés, idées, tri des retours) utilise les
    /// crédits OpenRouter, hors quota Max ; false : elle passe par Claude Code, sur le quota Max.
    public bool OpenRouterCredits { get; private set; }
    /// <summary>
    /// True only when credits mode is on and OpenRouterCle differs from GetString138. Turning
    /// credits on with no key therefore leaves this false.
    /// </summary>
    public bool OpenRouter => OpenRouterCredits && OpenRouterCle != StringResources.GetString138();
    /// <summary>
    /// GetString138 serves throughout this class as the "not set" marker: string settings compare
    /// against it to decide whether a value was given.
    /// </summary>
    public string OpenRouterCle { get; private set; } = StringResources.GetString138();
    public string OpenRouterModele { get; private set; } = StringResources.GetString1561();
    public int IntervalleMinutes { get; private set; } = 10;
    /// <summary>
    /// A valid file line replaces this whole array. It does not merge with these defaults.
    /// </summary>
    public int[] SeuilsAlerte { get; private set; } = [80, 90, 95, 99];
    /// Au-delà de ce pourcentage utilisé, l'application n'interroge plus Claude pour ne pas entamer
    /// ce qui reste : elle attend le reset (déjà connu).
    public int SeuilEconomie { get; private set; } = 99;
    public bool PingActivation { get; private set; } = true;
    /// <summary>
    /// After parsing, Read copies this into LimiteCredit only when it is below 99.5 and no valid
    /// LimiteCredit line was found. With the default value that fallback never fires.
    /// </summary>
    public double SeuilPauseTaches { get; private set; } = 99.5;
    /// Limiteur de crédit (1..100) : au-delà de cette part du quota, l'application se met en pause
    /// jusqu'au reset, puis tout reprend. 100 = aucune restriction.
    public double LimiteCredit { get; private set; } = 100;
    /// <summary>
    /// Stays null when the line is missing or does not parse.
    /// </summary>
    public DateTimeOffset? PauseLe { get; private set; }
    /// La plus basse des limites, globale et du projet, jamais au-dessus de 99.5.
    public double CreditLimitFor(global::Domain.Project? project = null) => Math.Min(Math.Min(LimiteCredit, project?.LimiteCredit ?? 100), 99.5);
    /// <summary>
    /// The lower threshold wins. Example: SeuilEconomie 99 with LimiteCredit 90 gives 90, and
    /// EconomieParLimite is then true because the credit limit is what lowered it. With
    /// LimiteCredit 100 the result is 99 and EconomieParLimite is false.
    /// </summary>
    public double SeuilEconomieEffectif => Math.Min(SeuilEconomie, LimiteCredit);
    public bool EconomieParLimite => LimiteCredit < SeuilEconomie;
    /// <summary>
    /// Formule and FormuleVue accept only GetString508, GetString510 or GetString512. Formule
    /// starts at the not-set marker, while FormuleVue stays null until a valid line is read.
    /// </summary>
    public string Formule { get; private set; } = StringResources.GetString138();
    public string? FormuleVue { get; private set; }
    public string FournisseurIa { get; private set; } = StringResources.GetString138();
    public string ClaudeExe { get; private set; } = StringResources.GetString138();
    public string Abonnement { get; private set; } = StringResources.GetString138();
    /// <summary>
    /// Filled only by Read, from lines whose key starts with the GetString1534 prefix and whose
    /// value is set. The prefix is cut off to form the dictionary key, and a repeated key keeps the
    /// last line's value. Copies made by the With methods share this same dictionary object, since
    /// MemberwiseClone copies the reference.
    /// </summary>
    private readonly Dictionary<string, string> abonnementsPrecises = [];
    public IReadOnlyDictionary<string, string> AbonnementsPrecises => abonnementsPrecises;
    public string CodexExe { get; private set; } = StringResources.GetString138();
    public string AgyExe { get; private set; } = StringResources.GetString138();
    public string ModeleChatGpt { get; private set; } = StringResources.GetString138();
    public string ModeleChatGptRapide { get; private set; } = StringResources.GetString138();
    public string ModeleGemini { get; private set; } = StringResources.GetString138();
    public string ModeleGeminiRapide { get; private set; } = StringResources.GetString138();
    /// Quotas de consommation, en sessions de 5 h sur les 7 derniers jours (indicatifs, jamais
    /// bloquants ; 0 = aucun) : pour tous les projets ensemble, et pour chaque projet.
    public double QuotaGlobalSessions { get; private set; }
    public double QuotaProjetSessions { get; private set; }
    /// <summary>
    /// The Acces defaults are GetString1366, one of the two values IsAccess lets Read write here.
    /// </summary>
    public string AccesClaude { get; private set; } = StringResources.GetString1366();
    public string ModeleJetonsClaude { get; private set; } = StringResources.GetString1561();
    public string AccesChatGpt { get; private set; } = StringResources.GetString1366();
    public string ModeleJetonsChatGpt { get; private set; } = StringResources.GetString1562();
    public string AccesGemini { get; private set; } = StringResources.GetString1366();
    public string ModeleJetonsGemini { get; private set; } = StringResources.GetString1563();
    public string AccesGlm { get; private set; } = StringResources.GetString1366();
    public string AccesKimi { get; private set; } = StringResources.GetString1366();
    public string CleGlm { get; private set; } = StringResources.GetString138();
    public string CleKimi { get; private set; } = StringResources.GetString138();
    public string ModeleGlm { get; private set; } = StringResources.GetString1564();
    public string ModeleGlmRapide { get; private set; } = StringResources.GetString1565();
    public string ModeleKimi { get; private set; } = StringResources.GetString1566();
    /// <summary>
    /// Starts equal to ModeleKimi's default. Both fields can be changed independently by their own
    /// keys.
    /// </summary>
    public string ModeleKimiRapide { get; private set; } = StringResources.GetString1566();
    public string ModeleJetonsGlm { get; private set; } = StringResources.GetString1567();
    public string ModeleJetonsKimi { get; private set; } = StringResources.GetString1568();
    public string NomPerso { get; private set; } = StringResources.GetString138();
    public string AdressePerso { get; private set; } = StringResources.GetString138();
    public string ClePerso { get; private set; } = StringResources.GetString138();
    public string ModelePerso { get; private set; } = StringResources.GetString138();
    public string EssaiPerso { get; private set; } = StringResources.GetString138();
    /// Au token : ce qu'un passage peut dépenser au plus, en dollars (0 = sans limite).
    public double LimiteEssaiUsd { get; private set; } = 0.5;
    public int TachesSimultanees { get; private set; } = 6;
    /// Dont dans un même projet (au plus 8).
    public int TachesParProjet { get; private set; } = 4;
    /// <summary>
    /// Off by default, unlike most flags here. Read only changes it from a line that bool.TryParse
    /// accepts.
    /// </summary>
    public bool ParalleleV2 { get; private set; }
    /// <summary>
    /// Defaults to GetString1538, one of the three values Read accepts for this key. QuotaIas
    /// likewise starts at one of its two accepted values.
    /// </summary>
    public string ArbreForme { get; private set; } = StringResources.GetString1538();
    public bool ArbreFormeVue { get; private set; }
    public string QuotaIas { get; private set; } = StringResources.GetString1539();

    public bool ModeLeger { get; private set; }
    /// <summary>
    /// Returns a shallow copy with ModeLeger replaced. The cached instance is left untouched, so
    /// other LoadSettings callers do not see the change. Sets, lists and the AbonnementsPrecises
    /// dictionary are shared with the original.
    /// </summary>
    public AppSettings WithLightMode(bool value)
    { AppSettings copy = (AppSettings)MemberwiseClone(); copy.ModeLeger = value; return copy; }

    public bool SkillsInterdits { get; private set; }

    /// <summary>
    /// Same shallow-copy pattern as WithLightMode, replacing only SkillsInterdits.
    /// </summary>
    public AppSettings WithSkillsForbidden(bool value)
    { AppSettings copy = (AppSettings)MemberwiseClone(); copy.SkillsInterdits = value; return copy; }

    /// <summary>
    /// Returns a copy whose FournisseurIa is the given provider, without the IsKnownProvider check
    /// that Read applies. For the providers GetString1210, 1211, 1212 and 1213, each non-null
    /// argument overwrites the matching model field. Any other provider value, including
    /// GetString1209, only updates ModeleJetonsClaude. A null argument keeps the copied value.
    /// </summary>
    public AppSettings WithProvider(string provider, string? modele, string? modeleJetons)
    {
        AppSettings copy = (AppSettings)MemberwiseClone();
        copy.FournisseurIa = provider;
        if (provider == StringResources.GetString1210())
        {
            if (modele != null) copy.ModeleChatGpt = modele;
            if (modeleJetons != null) copy.ModeleJetonsChatGpt = modeleJetons;
        }
        else if (provider == StringResources.GetString1211())
        {
            if (modele != null) copy.ModeleGemini = modele;
            if (modeleJetons != null) copy.ModeleJetonsGemini = modeleJetons;
        }
        else if (provider == StringResources.GetString1212())
        {
            if (modele != null) copy.ModeleGlm = modele;
            if (modeleJetons != null) copy.ModeleJetonsGlm = modeleJetons;
        }
        else if (provider == StringResources.GetString1213())
        {
            if (modele != null) copy.ModeleKimi = modele;
            if (modeleJetons != null) copy.ModeleJetonsKimi = modeleJetons;
        }
        else if (modeleJetons != null)
        {
            // In this branch modele is ignored: only the per-token model has a field to receive
            // it.
            copy.ModeleJetonsClaude = modeleJetons;
        }
        return copy;
    }

    /// <summary>
    /// Read copies any value into this property, even the not-set marker. Fields guarded by value
    /// != empty behave differently: they refuse it.
    /// </summary>
    public string ModeleTaches { get; private set; } = StringResources.GetString220();
    public string EffortTachesEcrit { get; private set; } = StringResources.GetString450();
    /// <summary>
    /// Effective effort. While EconomiserCredit is on and EffortTachesChoisi is false, a written
    /// GetString450 is reported as GetString448; any other written value passes through unchanged.
    /// With all defaults (economy on, GetString450 written, not chosen) the result is GetString448.
    /// Setting EffortTachesChoisi to true brings back GetString450.
    /// </summary>
    public string EffortTaches => EconomiserCredit && !EffortTachesChoisi && EffortTachesEcrit == StringResources.GetString450() ? StringResources.GetString448() : EffortTachesEcrit;
    public bool EffortTachesChoisi { get; private set; }

    /// Faire le même travail avec moins de crédit : réflexion « high » au lieu de « xhigh » tant que
    /// l'effort n'a pas été choisi.
    public bool EconomiserCredit { get; private set; } = true;

    /// Permissions des tâches (« acceptEdits » pour modifier des fichiers seulement,
    /// « bypassPermissions » pour tout autoriser).
    public string PermissionsTaches { get; private set; } = StringResources.GetString622();
    /// <summary>
    /// Shallow copy with PermissionsTaches replaced. This value is not checked, whereas Read
    /// refuses only the not-set marker.
    /// </summary>
    public AppSettings WithPermissions(string value)
    { AppSettings copy = (AppSettings)MemberwiseClone(); copy.PermissionsTaches = value; return copy; }

    /// Coût estimé maximum d'une tâche, en dollars.
    public double BudgetTacheUsd { get; private set; } = 10d;

    public string GitExe { get; private set; } = StringResources.GetString138();
    public string DossierBaseMods { get; private set; } = StringResources.GetString138();
    public string DossierLivraisons { get; private set; } = StringResources.GetString138();
    public string DossierSdk { get; private set; } = StringResources.GetString138();
    public int NexusIntervalleHeures { get; private set; } = 12;
    public bool ConserverCompte { get; private set; } = true;

    /// <summary>
    /// Read accepts only GetString1343 or GetString1209 here. ModeleAnalyse takes any value except
    /// the not-set marker.
    /// </summary>
    public string IaAnalyse { get; private set; } = StringResources.GetString1343();
    public string ModeleAnalyse { get; private set; } = StringResources.GetString679();
    public bool SonFinTache { get; private set; } = true;
    public bool BonhommeVisible { get; private set; } = true;
    public bool Apprendre { get; private set; } = true;
    public string SonFichier { get; private set; } = StringResources.GetString138();
    /// Volume général, en pourcentage (0..100).
    public int VolumeSons { get; private set; } = 100;
    public bool VibrationFinTache { get; private set; } = true;
    /// <summary>
    /// Computed from AppPaths.Dossier each time an instance is constructed, and Read builds a new
    /// instance for every parse.
    /// </summary>
    public string DossierMusique { get; private set; } = Path.Combine(global::App.Planning.AppPaths.Dossier, StringResources.GetString1569());
    public int VolumeMusique { get; private set; } = 40;
    /// <summary>
    /// Integer math that truncates. VolumeMusique 40 with VolumeSons 75 gives 3000 / 100 = 30; with
    /// VolumeSons 33 it gives 1320 / 100 = 13. Read keeps both inputs within 0..100.
    /// </summary>
    public int VolumeMusiqueEffectif => VolumeMusique * VolumeSons / 100;
    public bool VibrationMusique { get; private set; } = true;
    public bool EcranSimple { get; private set; } = true;
    public bool Beta => true;
    /// <summary>
    /// Beta is a constant true, so this is equal to EcranSimple.
    /// </summary>
    public bool EcranSimpleActif => Beta && EcranSimple;
    /// <summary>
    /// Built from a comma list: items are trimmed, empty items dropped, and order and duplicates
    /// kept.
    /// </summary>
    public IReadOnlyList<string> AnimationsCoupees { get; private set; } = Array.Empty<string>();
    public bool VoixBoutons { get; private set; } = true;
    public bool SkillsAuto { get; private set; } = true;
    public bool MemoireRubriques { get; private set; } = true;
    public long MemoireSeuil { get; private set; } = 250000;
    /// <summary>
    /// Capped at 150000. The default 250000 gives 150000, and a file value of 80000 gives 80000.
    /// Read refuses MemoireSeuil values below 50000.
    /// </summary>
    public long MemoireSeuilEconome => Math.Min(MemoireSeuil, 150000L);
    public bool AutoriserEnAuto { get; private set; } = true;
    public bool AutonomieDemandee { get; private set; }
    public bool OptimisationReglee { get; private set; }
    /// <summary>
    /// Its default is also one of the three explicit values accepted by ApplyKey. See the departure
    /// branch there for how the older boolean key interacts with it.
    /// </summary>
    public string DepartTaches { get; private set; } = StringResources.GetString622();
    public string ScenesEquipe { get; private set; } = StringResources.GetString844();
    /// <summary>
    /// Comma list, trimmed, with empty items dropped. Duplicates are removed ignoring case; the
    /// first spelling and the order of first appearance are kept.
    /// </summary>
    public IReadOnlyList<string> SkillsToujours { get; private set; } = Array.Empty<string>();
    /// <summary>
    /// Read accepts -1 to 4 inclusive and rejects anything else, keeping -1.
    /// </summary>
    public int AutonomieDefaut { get; private set; } = -1;
    public bool DicteeBouton { get; private set; } = true;
    public bool ConversationBouton { get; private set; } = true;
    public int ConversationOuvertures { get; private set; }
    public bool PaquetVoixJamais { get; private set; }
    public bool ConversationInstantanee { get; private set; }
    /// <summary>
    /// These conversation numbers are clamped by Read rather than rejected, each to its own range.
    /// For example, a silence of 0 becomes 1 and 30 becomes 15.
    /// </summary>
    public int ConversationSilence { get; private set; } = 3;
    public int ConversationSansVoix { get; private set; } = 10;
    public bool ConversationAutreChose { get; private set; } = true;
    public bool ConversationPistes { get; private set; } = true;
    public int ConversationPistesMax { get; private set; } = 2;
    public int ConversationPistesImportance { get; private set; } = 6;
    public bool ConversationCoupeRapide { get; private set; } = true;
    public bool ConversationInterruption { get; private set; } = true;
    public bool ConversationFinAuto { get; private set; } = true;
    public bool ConversationFermerFin { get; private set; } = true;
    public bool ConversationVeille { get; private set; }
    public int ConversationVeilleSeuil { get; private set; } = 3;
    public bool ConversationVeilleVue { get; private set; }
    public string ConversationVitesse { get; private set; } = StringResources.GetString701();
    public int ConversationVolume { get; private set; } = 100;
    public string ConversationRecherches { get; private set; } = StringResources.GetString1545();
    public string ConversationDelai { get; private set; } = StringResources.GetString698();
    public bool ConversationSons { get; private set; } = true;
    public bool DicteeFiltreBruit { get; private set; } = true;
    public bool MenuMinimise { get; private set; } = true;
    public bool BoutonsTacheRares { get; private set; }
    public bool VoletOuvert { get; private set; } = true;
    public int VoletHauteur { get; private set; }
    public bool VoixReglee { get; private set; }
    public string VoixNom { get; private set; } = StringResources.GetString138();
    public int VoixVitesse { get; private set; } = 2;
    public string VoixTouche { get; private set; } = StringResources.GetString1570();
    public string DicteeTouche { get; private set; } = StringResources.GetString1571();
    public bool VoixEngrenage { get; private set; } = true;
    public bool VoixAuto { get; private set; }
    public bool VoixPremium { get; private set; }
    public string VoixMoteur
    {
        get
        {
            // An explicit choice comes first. Without one, VoixPremium picks GetString1343 over
            // GetString1353.
            string moteur = voixMoteur ?? (VoixPremium ? StringResources.GetString1343() : StringResources.GetString1353());
            // GetString1343 falls back to GetString1353 whenever OpenRouterCle is the not-set
            // marker, so even an explicit GetString1343 yields GetString1353 without a key.
            // GetString670, the third value ApplyKey accepts, passes through unchanged.
            return moteur == StringResources.GetString1343() && OpenRouterCle == StringResources.GetString138() ? StringResources.GetString1353() : moteur;
        }
    }
    /// <summary>
    /// True once a valid line set the engine, even when the getter above falls back to another
    /// value.
    /// </summary>
    public bool VoixMoteurChoisi => voixMoteur != null;
    public string VoixPremiumNom { get; private set; } = StringResources.GetString1572();
    public int VoixNaturelleVitesse { get; private set; }
    public string VoixNaturelle { get; private set; } = StringResources.GetString138();
    public string VoixPremiumModele { get; private set; } = StringResources.GetString1547();
    public int VoixPremiumVitesse { get; private set; }
    public bool TouchesV2 { get; private set; }
    public bool TouchesV3 { get; private set; }
    public bool TouchesV4 { get; private set; }
    public string DicteeMoteur
    {
        get
        {
            // Same resolution as VoixMoteur, using DicteePremium and falling back to
            // GetString1351.
            string moteur = dicteeMoteur ?? (DicteePremium ? StringResources.GetString1343() : StringResources.GetString1351());
            return moteur == StringResources.GetString1343() && OpenRouterCle == StringResources.GetString138() ? StringResources.GetString1351() : moteur;
        }
    }
    public bool DicteePremium { get; private set; }
    public string DicteeModele { get; private set; } = StringResources.GetString1573();
    public string DicteeConfidentialiteVue { get; private set; } = StringResources.GetString138();
    public string DicteePrecision { get; private set; } = StringResources.GetString1550();
    /// <summary>
    /// Read keeps this at -1 or above: any lower number becomes -1.
    /// </summary>
    public int DicteeMicro { get; private set; } = -1;
    public string DicteeMode { get; private set; } = StringResources.GetString1549();
    public int DicteeSilence { get; private set; } = 3;
    public int DicteeSeuil { get; private set; } = 4;
    public int EcouteSensibilite { get; private set; } = 50;
    public int EcouteSeuil { get; private set; } = 55;
    public bool EcouteTremblement { get; private set; } = true;
    public bool InterfaceSimple { get; private set; }
    public bool VisiteVue { get; private set; }
    public bool ClaudeRequisVu { get; private set; }
    public bool VisiteSimpleVue { get; private set; }
    public bool BoutonDebug { get; private set; }
    public bool DebugVisite { get; private set; }
    public bool DebugOutils { get; private set; }
    public bool DebugAcces { get; private set; }
    public string? NouveautesVues { get; private set; }
    public string? NouveautesProposees { get; private set; }
    public string Langue { get; private set; } = StringResources.GetString622();
    public string? DerniereVersion { get; private set; }
    /// <summary>
    /// Sets compare ignoring case. A line replaces the set with ParseSet's result, which also
    /// ignores case.
    /// </summary>
    public ISet<string> IdeesCategoriesCachees { get; private set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public bool ModulesNouveauxActifs { get; private set; } = true;
    public string TraductionLangue { get; private set; } = StringResources.GetString1574();
    public bool DessinSombre { get; private set; } = true;
    public string ModulesTri { get; private set; } = StringResources.GetString1552();
    public ISet<string> ModulesSectionsRepliees { get; private set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public ISet<string> ModulesCoupes { get; private set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null until a line for the key is read. Even an empty value then gives an empty set, so
    /// callers can tell "never written" from "written empty". FenetresConnues follows the same
    /// rule.
    /// </summary>
    public ISet<string>? ModulesConnus { get; private set; }
    public bool AssistantPresente { get; private set; }
    public int PresetsBase { get; private set; }

    public ISet<string> OngletsReplies { get; private set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public ISet<string> PanneauxReplies { get; private set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public string DepotGitHub { get; private set; } = StringResources.GetString138();

    public bool Notifications { get; private set; } = true;
    /// <summary>
    /// Any integer is accepted after trailing percent signs and spaces are removed. There is no
    /// range check.
    /// </summary>
    public int ZoomTexte { get; private set; } = 100;
    /// <summary>
    /// Built by ParseKeyedPairs, so it only ever holds pairs that passed that method's value
    /// filter.
    /// </summary>
    public IReadOnlyDictionary<string, string> FenetresAilleurs { get; private set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public ISet<string>? FenetresConnues { get; private set; }
    public bool ModeOptimise { get; private set; }
    public string WorkspaceDisposition { get; private set; } = StringResources.GetString138();
    public ISet<string> WorkspaceMasques { get; private set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public string WorkspacePersoDisposition { get; private set; } = StringResources.GetString138();
    public ISet<string> WorkspacePersoMasques { get; private set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public DateTimeOffset? WorkspacePersoLe { get; private set; }
    public string WorkspacePersoAilleurs { get; private set; } = StringResources.GetString138();
    public bool SuggestionsCumuler { get; private set; }
    public bool LancerAdmin { get; private set; }
    public bool VersionSobre { get; private set; }
    /// <summary>
    /// Its default is also the lower bound: Read clamps this to 62..260.
    /// </summary>
    public int HauteurSceneTaches { get; private set; } = 62;
    public bool RedemarrageAuto { get; private set; } = true;
    public DateTimeOffset? LicenceLe { get; private set; }
    public DateTimeOffset? LicenceFin { get; private set; }
    public bool CanalBeta { get; private set; }
    public bool IdeesRepliees { get; private set; }
    public string LicenceCle { get; private set; } = StringResources.GetString138();
    public string LicenceEmail { get; private set; } = StringResources.GetString138();
    public string LicenceStatut { get; private set; } = StringResources.GetString138();

    /// <summary>
    /// DossierLivraisons when set; otherwise a GetString1354 folder under DossierProjets.
    /// </summary>
    public string RacineVersions => DossierLivraisons != StringResources.GetString138()
        ? DossierLivraisons
        : Path.Combine(DossierProjets, StringResources.GetString1354());

    /// <summary>
    /// Three-level fallback. First, an explicit folder from the file. Next, the parent of
    /// DossierBaseMods when that is set (Path.GetDirectoryName returns null for a root path, which
    /// also falls through). Last, two fixed folders under the user profile. Example:
    /// DossierBaseMods C:\Work\Base with no explicit folder gives C:\Work.
    /// </summary>
    public string DossierProjets =>
        dossierProjets
        ?? (DossierBaseMods == StringResources.GetString138() ? null : Path.GetDirectoryName(DossierBaseMods))
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringResources.GetString1031(), StringResources.GetString1355());

    /// <summary>
    /// Cheap when nothing changed, so it can be called whenever current values are needed. A
    /// missing file is first created with the GetString1356 content. Path, UTC write time and
    /// length are then compared with the cached snapshot, and on a full match the same instance is
    /// returned. Any difference triggers a full Read.
    /// </summary>
    public static AppSettings LoadSettings()
    {
        string path = global::App.Planning.AppPaths.Config;
        FileInfo info = new FileInfo(path);
        if (!info.Exists)
        {
            File.WriteAllText(path, StringResources.GetString1356() + Environment.NewLine);
            // FileInfo caches its state. Without Refresh, Exists, LastWriteTimeUtc and Length
            // would still describe the missing file.
            info.Refresh();
        }
        // Copied to a local so that the checks and the return all use one snapshot, even if
        // another thread replaces lus meanwhile.
        ConfigSnapshot? cached = lus;
        if (cached != null && cached.Chemin == path && cached.Ecrit == info.LastWriteTimeUtc && cached.Taille == info.Length)
            return cached.Config;
        AppSettings settings = Read(path);
        // The stored time and length come from info, taken before Read. If the file changes in
        // between, the next call sees a different write time and parses again.
        lus = new ConfigSnapshot(path, info.LastWriteTimeUtc, info.Length, settings);
        return settings;
    }

    /// <summary>
    /// Builds a fresh instance from defaults and applies the lines in file order, so for ordinary
    /// keys a later line overrides an earlier one. The split is at the first '=': "k = a=b" gives
    /// key "k" and value "a=b". Keys are lowercased with the invariant culture; values keep their
    /// case.
    /// </summary>
    private static AppSettings Read(string path)
    {
        AppSettings settings = new AppSettings();
        // Records whether a valid LimiteCredit line was applied. The post-loop fallback depends on
        // it.
        bool limiteEcrite = false;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            int equals = line.IndexOf('=');
            // Blank lines contain no '=' and are skipped here together with comment lines.
            if (line.StartsWith(';') || line.StartsWith('#') || equals < 0)
                continue;
            string value = line.Substring(equals + 1).Trim();
            string key = line.Substring(0, equals).Trim().ToLowerInvariant();

            // True means the line was used. False with known true means the key matched but its
            // value was rejected; such a line only goes on to the prefix check and never reaches
            // ApplyKey. Known false means the key is handled further down.
            if (settings.ApplyFirstKey(key, value, out bool known))
                continue;
            string prefix = StringResources.GetString1534();
            // A key that starts with the prefix but has an unset value is not stored. It then
            // falls through to ApplyKey like any other key.
            if (key.StartsWith(prefix, StringComparison.Ordinal) && value != StringResources.GetString138())
            {
                settings.abonnementsPrecises[key.Substring(prefix.Length)] = value;
                continue;
            }
            // Only keys unknown to ApplyFirstKey reach the long chain. A key that matches nothing
            // there is dropped without notice.
            if (!known)
                settings.ApplyKey(key, value, ref limiteEcrite);
        }
        // Runs after the loop so that line order does not matter. Example: a SeuilPauseTaches line
        // of 90 with no valid LimiteCredit line gives LimiteCredit 90. A LimiteCredit line of 95
        // anywhere in the file keeps 95.
        if (!limiteEcrite && settings.SeuilPauseTaches < 99.5)
            settings.LimiteCredit = settings.SeuilPauseTaches;
        return settings;
    }

    /// <summary>
    /// Handles the first group of keys and reports through known whether the key belonged to it.
    /// Each branch returns true once a property is set; a rejected value returns false and leaves
    /// the property alone. OpenRouterCle, ClaudeExe and Abonnement take any value, the not-set
    /// marker included, while OpenRouterModele refuses it.
    /// </summary>
    private bool ApplyFirstKey(string key, string value, out bool known)
    {
        known = true;
        if (key == StringResources.GetString1357())
        {
            OpenRouterCle = value;
            return true;
        }
        if (key == StringResources.GetString1360())
        {
            if (value == StringResources.GetString138()) return false;
            OpenRouterModele = value;
            return true;
        }
        if (key == StringResources.GetString1361())
        {
            // bool.TryParse accepts "true" and "false" in any letter case. Anything else, such as
            // "yes" or "1", is rejected.
            if (!bool.TryParse(value, out bool credits)) return false;
            OpenRouterCredits = credits;
            return true;
        }
        if (key == StringResources.GetString1362())
        {
            // Zero and negative values are rejected, so the default of 10 minutes stays.
            if (!int.TryParse(value, out int minutes) || minutes < 1) return false;
            IntervalleMinutes = minutes;
            return true;
        }
        if (key == StringResources.GetString1363())
        {
            // Items that fail to parse become 0 and are filtered out with non-positive numbers;
            // the rest are sorted ascending. Example: "95, x, 80, -5, 80" gives [80, 80, 95]. This
            // branch always returns true, so an empty value leaves an empty array.
            SeuilsAlerte = value.Split(',')
                .Select(item => int.TryParse(item.Trim(), out int seuilAlerte) ? seuilAlerte : 0)
                .Where(seuilAlerte => seuilAlerte > 0)
                .Order()
                .ToArray();
            return true;
        }
        if (key == StringResources.GetString1358())
        {
            // Must be 1 to 100 inclusive; 0 and 101 are rejected.
            if (!int.TryParse(value, out int seuil) || seuil <= 0 || seuil > 100) return false;
            SeuilEconomie = seuil;
            return true;
        }
        if (key == StringResources.GetString1364())
        {
            if (!bool.TryParse(value, out bool ping)) return false;
            PingActivation = ping;
            return true;
        }
        if (key == StringResources.GetString1365())
        {
            // Only quotes at either end are removed; inner characters stay as written.
            ClaudeExe = value.Trim('"');
            return true;
        }
        if (key == StringResources.GetString1359())
        {
            // A rejected provider returns false with known still true, so the line goes no further
            // than the prefix check.
            if (!IsKnownProvider(value)) return false;
            FournisseurIa = value;
            return true;
        }
        if (key == StringResources.GetString1366())
        {
            Abonnement = value;
            return true;
        }
        known = false;
        return false;
    }

    /// <summary>
    /// Accepts an empty value or one of six resource values. WithProvider has dedicated branches
    /// for four of them.
    /// </summary>
    private static bool IsKnownProvider(string value) =>
        value.Length == 0
        || value == StringResources.GetString1209()
        || value == StringResources.GetString1211()
        || value == StringResources.GetString1210()
        || value == StringResources.GetString1212()
        || value == StringResources.GetString1213()
        || value == StringResources.GetString1533();

    /// <summary>
    /// Gate for the Acces properties: any value other than these two leaves the property at its
    /// previous value.
    /// </summary>
    private static bool IsAccess(string value) =>
        value == StringResources.GetString1366() || value == StringResources.GetString1535();

    /// <summary>
    /// Commas become dots before parsing with the invariant culture, so "0,5" and "0.5" both give
    /// 0.5. A value like "1,000" therefore reads as 1, not one thousand.
    /// </summary>
    private static bool TryParseNumber(string text, out double number) =>
        double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out number);

    /// <summary>
    /// DateTimeStyles.None with no offset in the text means the local offset is assumed.
    /// </summary>
    private static bool TryParseDate(string text, out DateTimeOffset date) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Splits on commas, trims each item, drops items equal to the not-set marker, and collapses
    /// entries that differ only by case.
    /// </summary>
    private static HashSet<string> ParseSet(string text) =>
        text.Split(',')
            .Select(item => item.Trim())
            .Where(item => item != StringResources.GetString138())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Removes surrounding quotes, then trailing backslashes. Example: "C:\Mods\" with its quotes
    /// becomes C:\Mods.
    /// </summary>
    private static string CleanFolder(string value) => value.Trim('"').TrimEnd('\\');

    /// <summary>
    /// Second dispatch. It compares the key with each resource name in turn and sets at most one
    /// property. Every check stays inside its branch: a value that fails to parse or is out of
    /// range leaves the property as it was, with no error. Some numeric keys reject out-of-range
    /// values and others clamp them, as noted below.
    /// </summary>
    private void ApplyKey(string key, string value, ref bool limiteEcrite)
    {
        // Read once, so the many value != empty checks below share one lookup.
        string empty = StringResources.GetString138();
        if (key == StringResources.GetString1367()) { CodexExe = value.Trim('"'); }
        else if (key == StringResources.GetString1374()) { AgyExe = value.Trim('"'); }
        else if (key == StringResources.GetString1377()) { ModeleChatGpt = value; }
        else if (key == StringResources.GetString1387()) { ModeleChatGptRapide = value; }
        else if (key == StringResources.GetString1393()) { ModeleGemini = value; }
        else if (key == StringResources.GetString1413()) { ModeleGeminiRapide = value; }
        else if (key == StringResources.GetString1421()) { if (IsAccess(value)) AccesClaude = value; }
        else if (key == StringResources.GetString1397()) { if (IsAccess(value)) AccesChatGpt = value; }
        else if (key == StringResources.GetString1424()) { if (IsAccess(value)) AccesGemini = value; }
        else if (key == StringResources.GetString1414()) { if (value != empty) ModeleJetonsClaude = value; }
        else if (key == StringResources.GetString1388()) { if (value != empty) ModeleJetonsChatGpt = value; }
        else if (key == StringResources.GetString1415()) { if (value != empty) ModeleJetonsGemini = value; }
        else if (key == StringResources.GetString1368()) { if (IsAccess(value)) AccesGlm = value; }
        else if (key == StringResources.GetString1438()) { if (IsAccess(value)) AccesKimi = value; }
        else if (key == StringResources.GetString1375()) { CleGlm = value; }
        else if (key == StringResources.GetString1448()) { CleKimi = value; }
        else if (key == StringResources.GetString1439()) { if (value != empty) ModeleGlm = value; }
        else if (key == StringResources.GetString1451()) { if (value != empty) ModeleGlmRapide = value; }
        else if (key == StringResources.GetString1463()) { if (value != empty) ModeleKimi = value; }
        else if (key == StringResources.GetString1476()) { if (value != empty) ModeleKimiRapide = value; }
        else if (key == StringResources.GetString1452()) { if (value != empty) ModeleJetonsGlm = value; }
        else if (key == StringResources.GetString1477()) { if (value != empty) ModeleJetonsKimi = value; }
        else if (key == StringResources.GetString1369()) { NomPerso = value; }
        else if (key == StringResources.GetString1398()) { AdressePerso = value; }
        else if (key == StringResources.GetString1370()) { ClePerso = value; }
        else if (key == StringResources.GetString1428()) { ModelePerso = value; }
        else if (key == StringResources.GetString1464()) { EssaiPerso = value; }
        else if (key == StringResources.GetString1490())
        {
            // Trailing dollar signs and spaces are cut before parsing, so "0,75 $" gives 0.75.
            // Zero is accepted here.
            if (TryParseNumber(value.TrimEnd('$', ' '), out double limite) && limite >= 0d) LimiteEssaiUsd = limite;
        }
        else if (key == StringResources.GetString1478())
        {
            // Range is above 0 and up to 100. This value feeds the LimiteCredit fallback in Read.
            if (TryParseNumber(value, out double seuil) && seuil > 0d && seuil <= 100d) SeuilPauseTaches = seuil;
        }
        else if (key == StringResources.GetString1399())
        {
            // Trailing percent signs and spaces are cut. Only 1 to 100 is accepted, and acceptance
            // marks limiteEcrite so the fallback in Read is skipped.
            if (TryParseNumber(value.TrimEnd('%', ' '), out double limite) && limite >= 1d && limite <= 100d)
            {
                LimiteCredit = limite;
                limiteEcrite = true;
            }
        }
        else if (key == StringResources.GetString1449())
        {
            // RoundtripKind keeps the offset or UTC marker written in the text.
            if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset date)) PauseLe = date;
        }
        else if (key == StringResources.GetString1479()) { if (int.TryParse(value, out int number) && number >= 1) TachesSimultanees = number; }
        else if (key == StringResources.GetString1465())
        {
            if (value == StringResources.GetString1536() || value == StringResources.GetString1537() || value == StringResources.GetString1538()) ArbreForme = value;
        }
        else if (key == StringResources.GetString1504()) { if (bool.TryParse(value, out bool flag)) ArbreFormeVue = flag; }
        else if (key == StringResources.GetString1371())
        {
            if (value == StringResources.GetString1539() || value == StringResources.GetString1540()) QuotaIas = value;
        }
        else if (key == StringResources.GetString1453()) { if (int.TryParse(value, out int number) && number >= 1) TachesParProjet = Math.Min(8, number); }
        else if (key == StringResources.GetString1429()) { if (bool.TryParse(value, out bool flag)) ParalleleV2 = flag; }
        else if (key == StringResources.GetString1400()) { ModeleTaches = value; }
        else if (key == StringResources.GetString1401()) { EffortTachesEcrit = value; }
        else if (key == StringResources.GetString1416()) { if (bool.TryParse(value, out bool flag)) EffortTachesChoisi = flag; }
        else if (key == StringResources.GetString1454()) { if (bool.TryParse(value, out bool flag)) EconomiserCredit = flag; }
        else if (key == StringResources.GetString1482()) { if (value != empty) PermissionsTaches = value; }
        else if (key == StringResources.GetString1491()) { if (TryParseNumber(value, out double amount) && amount > 0d) BudgetTacheUsd = amount; }
        else if (key == StringResources.GetString1389()) { if (TryParseNumber(value, out double amount) && amount >= 0d) QuotaGlobalSessions = amount; }
        else if (key == StringResources.GetString1390()) { if (TryParseNumber(value, out double amount) && amount >= 0d) QuotaProjetSessions = amount; }
        else if (key == StringResources.GetString1376()) { GitExe = value.Trim('"'); }
        else if (key == StringResources.GetString1455()) { if (value != empty) DossierBaseMods = CleanFolder(value); }
        else if (key == StringResources.GetString1484()) { if (value != empty) DossierLivraisons = CleanFolder(value); }
        else if (key == StringResources.GetString1466()) { if (value != empty) DossierSdk = CleanFolder(value); }
        else if (key == StringResources.GetString1511()) { if (int.TryParse(value, out int number) && number >= 1) NexusIntervalleHeures = number; }
        else if (key == StringResources.GetString1493()) { if (bool.TryParse(value, out bool flag)) ConserverCompte = flag; }
        else if (key == StringResources.GetString1440())
        {
            if (value == StringResources.GetString1343() || value == StringResources.GetString1209()) IaAnalyse = value;
        }
        else if (key == StringResources.GetString1378()) { if (value != empty) ModeleAnalyse = value; }
        else if (key == StringResources.GetString1403()) { if (bool.TryParse(value, out bool flag)) VersionSobre = flag; }
        else if (key == StringResources.GetString1492()) { if (bool.TryParse(value, out bool flag)) BonhommeVisible = flag; }
        else if (key == StringResources.GetString1372()) { if (bool.TryParse(value, out bool flag)) Apprendre = flag; }
        else if (key == StringResources.GetString1405()) { if (bool.TryParse(value, out bool flag)) SonFinTache = flag; }
        else if (key == StringResources.GetString1468()) { SonFichier = value.Trim('"'); }
        else if (key == StringResources.GetString1469())
        {
            // Out-of-range values are rejected, not clamped: "150%" keeps the current value.
            // ConversationVolume, further down, clamps instead.
            if (int.TryParse(value.TrimEnd('%', ' '), out int volume) && volume >= 0 && volume <= 100) VolumeSons = volume;
        }
        else if (key == StringResources.GetString1515()) { if (bool.TryParse(value, out bool flag)) VibrationFinTache = flag; }
        else if (key == StringResources.GetString1505()) { if (value != empty) DossierMusique = CleanFolder(value); }
        else if (key == StringResources.GetString1379())
        {
            if (int.TryParse(value.TrimEnd('%', ' '), out int volume) && volume >= 0 && volume <= 100) VolumeMusique = volume;
        }
        else if (key == StringResources.GetString1456()) { if (bool.TryParse(value, out bool flag)) VibrationMusique = flag; }
        else if (key == StringResources.GetString1430()) { if (bool.TryParse(value, out bool flag)) EcranSimple = flag; }
        else if (key == StringResources.GetString1495()) { if (int.TryParse(value, out int number) && number >= -1 && number <= 4) AutonomieDefaut = number; }
        else if (key == StringResources.GetString1517()) { if (bool.TryParse(value, out bool flag)) OptimisationReglee = flag; }
        else if (key == StringResources.GetString1483()) { if (bool.TryParse(value, out bool flag)) AutonomieDemandee = flag; }
        else if (key == StringResources.GetString441())
        {
            if (value == StringResources.GetString508() || value == StringResources.GetString510() || value == StringResources.GetString512()) FormuleVue = value;
        }
        else if (key == StringResources.GetString1470()) { if (bool.TryParse(value, out bool flag)) SkillsAuto = flag; }
        else if (key == StringResources.GetString1506())
        {
            // The older boolean key only matters when it is false and no explicit DepartTaches
            // value has been seen yet; it then selects GetString1541. An explicit line that comes
            // later overwrites it anyway, so the explicit value wins in either order.
            if (bool.TryParse(value, out bool flag) && !flag && !departEcrit) DepartTaches = StringResources.GetString1541();
        }
        else if (key == StringResources.GetString1402())
        {
            if (value == StringResources.GetString622() || value == StringResources.GetString1542() || value == StringResources.GetString1541())
            {
                DepartTaches = value;
                departEcrit = true;
            }
        }
        else if (key == StringResources.GetString1394())
        {
            // Four accepted values. Anything else keeps the GetString844 default.
            if (value == StringResources.GetString844() || value == StringResources.GetString842() || value == StringResources.GetString843() || value == StringResources.GetString862()) ScenesEquipe = value;
        }
        else if (key == StringResources.GetString1457()) { if (bool.TryParse(value, out bool flag)) AutoriserEnAuto = flag; }
        else if (key == StringResources.GetString1458()) { if (bool.TryParse(value, out bool flag)) MemoireRubriques = flag; }
        else if (key == StringResources.GetString1407()) { if (long.TryParse(value, out long seuil) && seuil >= 50000L) MemoireSeuil = seuil; }
        else if (key == StringResources.GetString1443()) { if (bool.TryParse(value, out bool flag)) ModeLeger = flag; }
        else if (key == StringResources.GetString1507())
        {
            // Trimmed, empty items dropped, duplicates removed ignoring case while the first
            // spelling is kept.
            SkillsToujours = value.Split(',').Select(item => item.Trim()).Where(item => item.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        else if (key == StringResources.GetString215()) { if (bool.TryParse(value, out bool flag)) LancerAdmin = flag; }
        else if (key == StringResources.GetString1431()) { if (bool.TryParse(value, out bool flag)) VoixBoutons = flag; }
        else if (key == StringResources.GetString1432()) { if (bool.TryParse(value, out bool flag)) VoletOuvert = flag; }
        else if (key == StringResources.GetString1408()) { if (int.TryParse(value, out int number)) VoletHauteur = Math.Max(0, number); }
        else if (key == StringResources.GetString1395()) { if (bool.TryParse(value, out bool flag)) MenuMinimise = flag; }
        else if (key == StringResources.GetString1516()) { if (bool.TryParse(value, out bool flag)) BoutonsTacheRares = flag; }
        else if (key == StringResources.GetString1411()) { if (bool.TryParse(value, out bool flag)) DicteeBouton = flag; }
        else if (key == StringResources.GetString1518()) { if (bool.TryParse(value, out bool flag)) ConversationBouton = flag; }
        else if (key == StringResources.GetString779()) { if (bool.TryParse(value, out bool flag)) ConversationInstantanee = flag; }
        else if (key == StringResources.GetString1417()) { if (int.TryParse(value, out int number)) ConversationSilence = Math.Clamp(number, 1, 15); }
        else if (key == StringResources.GetString1525()) { if (int.TryParse(value, out int number)) ConversationSansVoix = Math.Clamp(number, 0, 120); }
        else if (key == StringResources.GetString1522()) { if (bool.TryParse(value, out bool flag)) ConversationAutreChose = flag; }
        else if (key == StringResources.GetString1391()) { if (bool.TryParse(value, out bool flag)) ConversationFinAuto = flag; }
        else if (key == StringResources.GetString1512()) { if (bool.TryParse(value, out bool flag)) ConversationFermerFin = flag; }
        else if (key == StringResources.GetString693()) { if (bool.TryParse(value, out bool flag)) ConversationPistes = flag; }
        else if (key == StringResources.GetString694()) { if (int.TryParse(value, out int number)) ConversationPistesMax = Math.Clamp(number, 1, 5); }
        else if (key == StringResources.GetString695()) { if (int.TryParse(value, out int number)) ConversationPistesImportance = Math.Clamp(number, 1, 10); }
        else if (key == StringResources.GetString1527()) { if (bool.TryParse(value, out bool flag)) ConversationCoupeRapide = flag; }
        else if (key == StringResources.GetString1528()) { if (bool.TryParse(value, out bool flag)) ConversationInterruption = flag; }
        else if (key == StringResources.GetString691()) { if (bool.TryParse(value, out bool flag)) ConversationVeille = flag; }
        else if (key == StringResources.GetString1529()) { if (int.TryParse(value, out int number)) ConversationVeilleSeuil = Math.Clamp(number, 1, 50); }
        else if (key == StringResources.GetString692()) { if (bool.TryParse(value, out bool flag)) ConversationVeilleVue = flag; }
        else if (key == StringResources.GetString702())
        {
            if (value == StringResources.GetString701() || value == StringResources.GetString700() || value == StringResources.GetString696()) ConversationVitesse = value;
        }
        else if (key == StringResources.GetString1513())
        {
            if (value == StringResources.GetString1543() || value == StringResources.GetString1544() || value == StringResources.GetString1545()) ConversationRecherches = value;
        }
        else if (key == StringResources.GetString703())
        {
            // Clamped rather than rejected: "150%" gives 100 and "-5" gives 0.
            if (int.TryParse(value.TrimEnd('%', ' '), out int volume)) ConversationVolume = Math.Clamp(volume, 0, 100);
        }
        else if (key == StringResources.GetString699())
        {
            if (value == StringResources.GetString696() || value == StringResources.GetString698() || value == StringResources.GetString697()) ConversationDelai = value;
        }
        else if (key == StringResources.GetString1459()) { if (bool.TryParse(value, out bool flag)) ConversationSons = flag; }
        else if (key == StringResources.GetString1520()) { if (bool.TryParse(value, out bool flag)) DicteeFiltreBruit = flag; }
        else if (key == StringResources.GetString668()) { if (int.TryParse(value, out int number)) ConversationOuvertures = number; }
        else if (key == StringResources.GetString1485()) { if (bool.TryParse(value, out bool flag)) PaquetVoixJamais = flag; }
        else if (key == StringResources.GetString1471()) { if (bool.TryParse(value, out bool flag)) VoixReglee = flag; }
        else if (key == StringResources.GetString1450()) { VoixNom = value; }
        else if (key == StringResources.GetString1433()) { if (int.TryParse(value, out int number)) VoixVitesse = Math.Clamp(number, -10, 10); }
        else if (key == StringResources.GetString1373()) { if (bool.TryParse(value, out bool flag)) VoixAuto = flag; }
        else if (key == StringResources.GetString1425()) { if (bool.TryParse(value, out bool flag)) VoixPremium = flag; }
        else if (key == StringResources.GetString1472())
        {
            // Sets the raw field only. The VoixMoteur getter may still fall back when no key is
            // configured.
            if (value == StringResources.GetString1353() || value == StringResources.GetString670() || value == StringResources.GetString1343()) voixMoteur = value;
        }
        else if (key == StringResources.GetString1380()) { VoixNaturelle = value; }
        else if (key == StringResources.GetString1526()) { if (int.TryParse(value, out int number)) VoixNaturelleVitesse = Math.Clamp(number, -2, 2); }
        else if (key == StringResources.GetString1496()) { if (value != empty) VoixPremiumNom = value; }
        else if (key == StringResources.GetString1521())
        {
            // A value equal to GetString1546, ignoring case, is mapped to GetString1547, which is
            // also the default.
            if (value != empty)
                VoixPremiumModele = value.Equals(StringResources.GetString1546(), StringComparison.OrdinalIgnoreCase) ? StringResources.GetString1547() : value;
        }
        else if (key == StringResources.GetString1418()) { if (int.TryParse(value, out int number)) VoixPremiumVitesse = Math.Clamp(number, -2, 2); }
        else if (key == StringResources.GetString1473()) { VoixTouche = value; }
        else if (key == StringResources.GetString1406()) { DicteeTouche = value; }
        else if (key == StringResources.GetString1474())
        {
            if (value == StringResources.GetString1548() || value == StringResources.GetString1549()) DicteeMode = value;
        }
        else if (key == StringResources.GetString1381()) { if (int.TryParse(value, out int number)) DicteeSilence = Math.Clamp(number, 1, 15); }
        else if (key == StringResources.GetString1422()) { if (int.TryParse(value, out int number)) DicteeSeuil = Math.Clamp(number, 1, 50); }
        else if (key == StringResources.GetString1444()) { if (bool.TryParse(value, out bool flag)) TouchesV4 = flag; }
        else if (key == StringResources.GetString1445()) { if (bool.TryParse(value, out bool flag)) TouchesV3 = flag; }
        else if (key == StringResources.GetString1383()) { if (bool.TryParse(value, out bool flag)) VoixEngrenage = flag; }
        else if (key == StringResources.GetString1446()) { if (bool.TryParse(value, out bool flag)) TouchesV2 = flag; }
        else if (key == StringResources.GetString1384()) { if (bool.TryParse(value, out bool flag)) DicteePremium = flag; }
        else if (key == StringResources.GetString1434()) { if (int.TryParse(value, out int number)) DicteeMicro = Math.Max(-1, number); }
        else if (key == StringResources.GetString1409())
        {
            if (value == StringResources.GetString1351() || value == StringResources.GetString670() || value == StringResources.GetString1343()) dicteeMoteur = value;
        }
        else if (key == StringResources.GetString1350())
        {
            // Accepts the same three values as the dictation engine key, but this is stored in a
            // separate property.
            if (value == StringResources.GetString1351() || value == StringResources.GetString670() || value == StringResources.GetString1343()) DicteeConfidentialiteVue = value;
        }
        else if (key == StringResources.GetString1497())
        {
            if (value == StringResources.GetString1550() || value == StringResources.GetString696()) DicteePrecision = value;
        }
        else if (key == StringResources.GetString1410()) { if (value != empty) DicteeModele = value; }
        else if (key == StringResources.GetString1486())
        {
            // Order and duplicates are kept, unlike SkillsToujours.
            AnimationsCoupees = value.Split(',').Select(item => item.Trim()).Where(item => item.Length > 0).ToArray();
        }
        else if (key == StringResources.GetString1396()) { if (bool.TryParse(value, out bool flag)) ModeOptimise = flag; }
        else if (key == StringResources.GetString1480()) { if (int.TryParse(value, out int number)) EcouteSensibilite = Math.Clamp(number, 0, 100); }
        else if (key == StringResources.GetString1423()) { if (int.TryParse(value, out int number)) EcouteSeuil = Math.Clamp(number, 0, 100); }
        else if (key == StringResources.GetString1487()) { if (bool.TryParse(value, out bool flag)) EcouteTremblement = flag; }
        else if (key == StringResources.GetString1499()) { if (bool.TryParse(value, out bool flag)) InterfaceSimple = flag; }
        else if (key == StringResources.GetString1441()) { if (bool.TryParse(value, out bool flag)) VisiteVue = flag; }
        else if (key == StringResources.GetString1494()) { if (bool.TryParse(value, out bool flag)) ClaudeRequisVu = flag; }
        else if (key == StringResources.GetString1481()) { if (bool.TryParse(value, out bool flag)) VisiteSimpleVue = flag; }
        else if (key == StringResources.GetString1508()) { if (value.Length > 0) NouveautesVues = value; }
        else if (key == StringResources.GetString1419()) { if (value.Length > 0) NouveautesProposees = value; }
        else if (key == StringResources.GetString442())
        {
            if (value == StringResources.GetString508() || value == StringResources.GetString510() || value == StringResources.GetString512()) Formule = value;
        }
        else if (key == StringResources.GetString1435()) { if (bool.TryParse(value, out bool flag)) BoutonDebug = flag; }
        else if (key == StringResources.GetString1426()) { if (bool.TryParse(value, out bool flag)) DebugVisite = flag; }
        else if (key == StringResources.GetString1427()) { if (bool.TryParse(value, out bool flag)) DebugOutils = flag; }
        else if (key == StringResources.GetString1475()) { if (bool.TryParse(value, out bool flag)) DebugAcces = flag; }
        else if (key == StringResources.GetString141()) { LicenceCle = value; }
        else if (key == StringResources.GetString142()) { if (TryParseDate(value, out DateTimeOffset date)) LicenceLe = date; }
        else if (key == StringResources.GetString144()) { if (TryParseDate(value, out DateTimeOffset date)) LicenceFin = date; }
        else if (key == StringResources.GetString145()) { LicenceEmail = value; }
        else if (key == StringResources.GetString146()) { LicenceStatut = value.Trim().ToLowerInvariant(); }
        else if (key == StringResources.GetString1500()) { if (bool.TryParse(value, out bool flag)) RedemarrageAuto = flag; }
        else if (key == StringResources.GetString1447()) { if (bool.TryParse(value, out bool flag)) CanalBeta = flag; }
        else if (key == StringResources.GetString1509())
        {
            // Each trimmed name goes through NormalizeTabAlias before the case-insensitive set is
            // built, so an alias and its replacement collapse into one entry.
            OngletsReplies = value.Split(',')
                .Select(item => item.Trim())
                .Where(item => item != StringResources.GetString138())
                .Select(NormalizeTabAlias)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        else if (key == StringResources.GetString1385()) { if (bool.TryParse(value, out bool flag)) IdeesRepliees = flag; }
        else if (key == StringResources.GetString1501()) { PanneauxReplies = ParseSet(value); }
        else if (key == StringResources.GetString1392()) { WorkspaceDisposition = value; }
        else if (key == StringResources.GetString1461()) { WorkspaceMasques = ParseSet(value); }
        else if (key == StringResources.GetString1531()) { WorkspacePersoDisposition = value; }
        else if (key == StringResources.GetString1514()) { WorkspacePersoMasques = ParseSet(value); }
        else if (key == StringResources.GetString1488()) { if (TryParseDate(value, out DateTimeOffset date)) WorkspacePersoLe = date; }
        else if (key == StringResources.GetString1532())
        {
            if (value == StringResources.GetString622() || value == StringResources.GetString1551() || value == StringResources.GetString339()) Langue = value;
        }
        else if (key == StringResources.GetString1436()) { DepotGitHub = value.Trim(); }
        else if (key == StringResources.GetString1519()) { if (bool.TryParse(value, out bool flag)) SuggestionsCumuler = flag; }
        else if (key == StringResources.GetString1412()) { if (bool.TryParse(value, out bool flag)) Notifications = flag; }
        else if (key == StringResources.GetString1442()) { if (int.TryParse(value.TrimEnd('%', ' '), out int zoom)) ZoomTexte = zoom; }
        else if (key == StringResources.GetString1420()) { if (int.TryParse(value, out int number)) HauteurSceneTaches = Math.Clamp(number, 62, 260); }
        else if (key == StringResources.GetString1460()) { FenetresAilleurs = ParseKeyedPairs(value); }
        else if (key == StringResources.GetString1502()) { FenetresConnues = ParseSet(value); }
        else if (key == StringResources.GetString1523()) { WorkspacePersoAilleurs = value; }
        else if (key == StringResources.GetString1386()) { ModulesCoupes = ParseSet(value); }
        else if (key == StringResources.GetString1382()) { ModulesConnus = ParseSet(value); }
        else if (key == StringResources.GetString1462()) { if (value != empty) TraductionLangue = value; }
        else if (key == StringResources.GetString1404()) { if (bool.TryParse(value, out bool flag)) DessinSombre = flag; }
        else if (key == StringResources.GetString1489()) { if (bool.TryParse(value, out bool flag)) AssistantPresente = flag; }
        else if (key == StringResources.GetString1437()) { if (int.TryParse(value, out int number)) PresetsBase = number; }
        else if (key == StringResources.GetString1498()) { if (value.Length > 0) DerniereVersion = value; }
        else if (key == StringResources.GetString1467())
        {
            if (value == StringResources.GetString1552() || value == StringResources.GetString1553()) ModulesTri = value;
        }
        else if (key == StringResources.GetString1530()) { ModulesSectionsRepliees = ParseSet(value); }
        else if (key == StringResources.GetString1503())
        {
            // Two accepted values; the property is true only for GetString1554. Any other value
            // keeps the current setting.
            if (value == StringResources.GetString1554() || value == StringResources.GetString1555()) ModulesNouveauxActifs = value == StringResources.GetString1554();
        }
        else if (key == StringResources.GetString1524()) { IdeesCategoriesCachees = ParseSet(value); }
        else if (key == StringResources.GetString1510()) { if (value != empty) dossierProjets = CleanFolder(value); }
    }

    /// <summary>
    /// Maps two names, compared ignoring case, to their replacements. Every other name is returned
    /// unchanged.
    /// </summary>
    private static string NormalizeTabAlias(string name)
    {
        if (name.Equals(StringResources.GetString8889(), StringComparison.OrdinalIgnoreCase))
            return StringResources.GetString5177();
        if (name.Equals(StringResources.GetString802(), StringComparison.OrdinalIgnoreCase))
            return StringResources.GetString801();
        return name;
    }

    /// <summary>
    /// Splits on ';' and keeps only items containing ':'. The key is the text before the first ':',
    /// trimmed, and the value is everything after it, so further colons stay in the value. Pairs
    /// with a not-set key are dropped, as are pairs whose value neither equals GetString6801 nor
    /// starts with GetString6799. Keys repeated, ignoring case, keep the last value.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ParseKeyedPairs(string text) =>
        text.Split(';')
            .Select(item => item.Trim())
            .Where(item => item.Contains(':'))
            .Select(item => (Key: item.Substring(0, item.IndexOf(':')).Trim(), Value: item.Substring(item.IndexOf(':') + 1).Trim()))
            .Where(pair => pair.Key != StringResources.GetString138()
                && (pair.Value == StringResources.GetString6801() || pair.Value.StartsWith(StringResources.GetString6799())))
            .GroupBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Writes the given pairs into the file in place. LoadSettings runs first so a missing file
    /// exists before ReadAllLines. Comments, blank lines and other keys are kept. Keys are matched
    /// against each line's trimmed, lowercased key, so callers pass lowercase keys. Pairs with no
    /// matching line are appended at the end.
    /// </summary>
    public static void SaveOverrides(IReadOnlyDictionary<string, string> values)
    {
        LoadSettings();
        List<string> lines = File.ReadAllLines(global::App.Planning.AppPaths.Config).ToList();
        // A private copy: removing matched keys does not touch the caller's dictionary. It uses
        // the default comparer, not the caller's.
        Dictionary<string, string> pending = values.ToDictionary(pair => pair.Key, pair => pair.Value);
        for (int i = 0; i < lines.Count; i++)
        {
            string line = lines[i].Trim();
            int equals = line.IndexOf('=');
            if (line.StartsWith(';') || line.StartsWith('#') || equals < 0)
                continue;
            string key = line.Substring(0, equals).Trim().ToLowerInvariant();
            // Remove takes the key out of pending, so only the first line carrying that key is
            // rewritten. The rebuilt line drops the original indentation and spacing.
            if (pending.Remove(key, out string? value))
                lines[i] = key + StringResources.GetString1556() + value;
        }
        // Leftover keys are appended after two extra lines, GetString138 and the GetString1557
        // header.
        if (pending.Count > 0)
        {
            lines.Add(StringResources.GetString138());
            lines.Add(StringResources.GetString1557());
            lines.AddRange(pending.Select(pair => pair.Key + StringResources.GetString1556() + pair.Value));
        }
        // The whole content is joined with the platform newline and passed to
        // FileWriter.WriteAtomic, with a trailing newline.
        global::App.Planning.FileWriter.WriteAtomic(global::App.Planning.AppPaths.Config, string.Join(Environment.NewLine, lines) + Environment.NewLine);
        // Clearing the cache forces the next LoadSettings to parse, even if the new write time and
        // length match the old snapshot.
        lus = null;
    }

    /// <summary>
    /// A configured path is returned as written, without checking that it exists. Otherwise a fixed
    /// location under the user profile is used if the file is present there, and failing that the
    /// GetString1209 value.
    /// </summary>
    public string ResolveClaudeExe()
    {
        if (ClaudeExe != StringResources.GetString138())
            return ClaudeExe;
        string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            StringResources.GetString1558(),
            StringResources.GetString1559(),
            StringResources.GetString1560());
        return File.Exists(path) ? path : StringResources.GetString1209();
    }

    /// <summary>
    /// Immutable record, so LoadSettings can compare its fields and replace the whole snapshot at
    /// once. Config is the instance handed to every caller until the file changes.
    /// </summary>
    private sealed record ConfigSnapshot(string Chemin, DateTime Ecrit, long Taille, AppSettings Config);
}
