using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using SuiviClaude;
using S = Resources.StringResources;

namespace AiSelection;

/// <summary>
/// Estime la progression d'une tache en cours de Claude.
/// La valeur de la barre melange deux choses independantes :
///  - le temps ecoule par rapport a la duree prevue (corrigee d'apres les todos termines) ;
///  - l'avancee dans la liste de todos, ou a defaut dans les etapes reconstituees
///    a partir des actions visibles (lectures de fichier, modifications, commandes, ...).
/// La barre ne depasse jamais 98 % et ne recule jamais.
/// </summary>
internal sealed class ProgressEstimator2
{
    private readonly Project projet;
    private readonly TimeSpan dejaFait;

    /// <summary>Tache commencee a <paramref name="debut"/>, avec le temps deja passe avant et la duree prevue par Claude</summary>
    public ProgressEstimator2(Project projet, DateTimeOffset debut, double dejaFaitMinutes,
                  double minutesPrevues)
    {
        this.projet = projet;
        Debut = debut;
        dejaFait = TimeSpan.FromMinutes(dejaFaitMinutes);
        // Clamped to at least 1 minute so the later divisions by the expected duration never
        // divide by zero or by a negative value.
        MinutesPrevues = Math.Max(1, minutesPrevues);
    }

    /// <summary>Date du début de tâche</summary>
    public DateTimeOffset Debut { get; }

    /// <summary>Durée (en minutes) prévue par claude au départ</summary>
    public double MinutesPrevues { get; }

    /// <summary>Temps passé depuis le début de la tâche</summary>
    public TimeSpan Ecoule => dejaFait + (DateTimeOffset.Now - Debut);

    /// <summary>
    /// Durée corrigée d'après les todos déjà terminés.
    /// Plus la part terminée est grande, plus on se fie au rythme réellement observé.
    /// </summary>
    private double DureePrevueCorrigee()
    {
        //on n'as pas de données suffissante on retourne l'estimation de claude
        if (Todos.Count < 2)
            return MinutesPrevues;

        int termines = CompterTodos().Termines;

        // Part des todos terminés
        double partTodoSur1 = termines / (double)Todos.Count;
        double ecoule = Ecoule.TotalMinutes;

        // On n'as pas encore d'information tant qu'aucun todo n'est terminé
        if (termines == 0 || ecoule < 1)
            return MinutesPrevues;

        // Moyenne géométrique entre la durée prévue et la durée extrapolée (temps écoulé / part faite),
        // pondérée par la part faite.
        // Exemple : 1h prévue, 5 todos sur 10 terminés en 2h => 60^0.5 * 240^0.5 = 120 minutes
        return Math.Pow(MinutesPrevues, 1 - partTodoSur1) * Math.Pow(ecoule / partTodoSur1, partTodoSur1);
    }

    
    /// <summary>Duree écoulée en texte affiché</summary>
    public string PasseEtReste => $"{TextFormatter.FormatDuration(Ecoule)}" + S.GetString197() + (Translator.Anglais ? S.ID() : S.Ic()) + S.GetString314() + Reste;

    /// <summary>Estimation du reste en minutes. Peut être négative si ça dépasse</summary>
    public double MinutesRestantes => DureePrevueCorrigee() - Ecoule.TotalMinutes;

    /// <summary>Estimation de temps restant en texte affiché</summary>
    public string Reste
    {
        get
        {
            double reste = MinutesRestantes;
            // Beyond one minute of overrun, the original estimate is shown instead of a negative
            // remaining time.
            if (reste < -1)
                return S.BTF() + TaskEstimator.FormatMinutes(MinutesPrevues) + S.di();
            return reste >= 1
                ? S.Id() + TaskEstimator.FormatMinutes(Math.Ceiling(reste))
                : S.IB();
        }
    }

    /// <summary>
    /// Index into Etapes, from 0 to 7. It only ever grows, through RecordAction.
    /// </summary>
    public int Etape { get; private set; }

    public string? DerniereAction { get; private set; }

    /// <summary>Liste de todos de Claude pour la tache en cours</summary>
    public IReadOnlyList<EtapeTodo> Todos { get; private set; } = [];

    public void SetTodos(IReadOnlyList<EtapeTodo> todos)
    {
        this.Todos = todos;
    }

    /// <summary>Enregistre une action de Claude et passe a l'etape qu'elle indique si elle est plus loin</summary>
    public void RecordAction(string action)
    {
        // These lines are skipped completely: they change neither the last action, nor the step,
        // nor the action count.
        if (action.StartsWith(S.hU()))
            return;
        if (!action.StartsWith(S.BTf()))
            DerniereAction = action;

        int vers = Vers(action);
        // Steps only move forward. An action pointing to an earlier step counts as one more action
        // inside the current step.
        if (vers > Etape)
        {
            Etape = vers;
            // The counter restarts at each new step, so the progress inside a step starts again
            // from that step's threshold.
            actionsDansEtape = 0;
        }
        else
            actionsDansEtape++;
    }

    /// <summary>
    /// Dans quelle etape se trouve Claude suivant l'action qu'il fait.
    /// Exemple : lecture d'un fichier => étape recherche
    /// </summary>
    private int Vers(string actions)
    {
        // These lines never change the step. RecordAction still counts them as an action inside
        // the current step.
        if (actions.StartsWith(S.BTf()))
            return Etape;

        int index = actions.IndexOf(' ');
        string outil = index < 0 ? actions : actions[..index];
        var detail = (index < 0 ? S.GetString138() : actions[(index + 1)..]).ToLowerInvariant();

        if (outil == S.aBY() || outil == S.aBx() || outil == S.aBy())
        {
            // These words are checked first and take priority over the words for step 6.
            if (Mentionne([S.MK(), S.aZb(), S.BTh(), S.BTI(), S.BTi()], detail))
                return 7;
            if (Mentionne([S.BTJ(), S.BTj(), S.BTK()], detail))
                return 6;
            return 3;
        }

        if (outil == S.abd() || outil == S.abD())
        {
            // Same words as for the first tool family, so both families can reach step 7. They are
            // checked before the delivery folder.
            if (Mentionne([S.MK(), S.aZb(), S.BTh(), S.BTI(), S.BTi()], detail))
                return 7;
            // Livraison : le projet note lui-même où il dépose le livrable final
            var livraison = projet.DossierLivraison;
            // Matched in lower case on both sides, because detail has already been lowered.
            if (livraison is not null && detail.Contains(livraison.ToLowerInvariant()))
                return 6;
            if (Mentionne([S.BTk(), S.BTL(), S.BTl(), S.BTM(), S.BTm(), S.BTN(), S.BTn()], detail))
                return 4;
            if (Mentionne([S.BTO(), S.BTo(), S.BTP()], detail))
                return 5;
            // A command that matches nothing keeps the current step instead of moving back to an
            // earlier one.
            return Etape;
        }

        if (outil == S.BTG() || outil == S.BTg() || outil == S.BTH())
            return Mentionne([S.BTp(), S.BTQ(), S.MK(), S.BTq(), S.Bip()], detail) ? 1 : 2;

        return Etape;
    }

    /// <summary>
    /// Libellé de chaque etape et fraction de la barre a son debut.
    /// La barre n'est jamais ni vide ni pleine.
    /// </summary>
    private static readonly (string Texte, double Fraction)[] Etapes =
    [
        (S.jA(), 0.02), (S.BTS(), 0.07), (S.BTs(), 0.18), (S.BTT(), 0.36),
        (S.BTt(), 0.60), (S.BTU(), 0.70), (S.BTu(), 0.80), (S.BTV(), 0.90)
    ];

    private int actionsDansEtape;
    /// <summary>Plus grosse valeur calculée sur toute la durée</summary>
    private double plusHaute;

    /// <summary>La valeur ne descend jamais, même quand les estimations bougent.</summary>
    public double Valeur
    {
        get
        {
            // temps passé sur estimation prevue
            double fraction = 0.97 * (1 - Math.Exp(-1.75 * Ecoule.TotalMinutes / DureePrevueCorrigee()));
            // Avec liste : 60 % du travail, 40 % du temps. Sans liste : l'inverse.
            double poidsTodos = Todos.Count >= 2 ? 0.6 : 0.4;
            // on empêche la longueur de la barre de tomber
            return plusHaute = Math.Max(plusHaute, Math.Min(0.98, poidsTodos * PlancheVue() + (1 - poidsTodos) * fraction));
        }
    }

    /// <summary>
    /// Avec la liste de Claude (un todo = une etape) : les todos termines comptent, les todos
    /// en cours aussi a moitie. Sans liste, l'avancement suit les actions et reste entre les
    /// deux fractions de l'etape en cours.
    /// </summary>
    private double PlancheVue()
    {
        if (Todos.Count >= 2)
        {
            var (termines, enCours, _) = CompterTodos();

            //  0.04 pour ne pas tomber à 0%
            //  92% on n’atteint pas 100 durant tout le déroulé
            //  0.04 + 0.92 * (4 todos termines + 50% d'un todo en cours) / 10 todos au total = 0,454
            return 0.04 + 0.92 * (termines + 0.5 * enCours) / Todos.Count;
        }
        else
        {
            double seuilActuel = Etapes[Etape].Fraction;
            // The last step has no next threshold, so 0.98 is used, the same ceiling as Valeur.
            double seuilSuivant = Etape + 1 < Etapes.Length ? Etapes[Etape + 1].Fraction : 0.98;
            // Within a step the bar covers at most 90 % of the gap to the next threshold. Example:
            // step 3 with 12 actions gives 0.36 + 0.24 * 0.9 * (1 - e^-1), about 0.497.
            return seuilActuel + (seuilSuivant - seuilActuel) * 0.9 * (1 - Math.Exp(-actionsDansEtape / 12.0));
        }
    }
    
    /// <summary>Etape actuelle annoncée à l'utilisateur</summary>
    public string Libelle
    {
        get
        {
            if (Todos.Count >= 2)
            {
                var (termines, _, courante) = CompterTodos();
                return $"{S.BTR()}{Math.Min(termines + 1, Todos.Count)}{S.IH()}{Todos.Count}{S.GetString314()}{courante?.Texte ?? (termines == Todos.Count ? S.BTr() : S.Gb())}";
            }
            return Etapes[Etape].Texte;
        }
    }

    /// <summary>Nombre de todos terminés, nombre de todos en cours et premier todo en cours</summary>
    private (int Termines, int EnCours, EtapeTodo? Courante) CompterTodos()
    {
        //on séléctionne les todos terminés
        int termines = Todos.Count(d => d.Statut == S.adL());
        //on séléctionne le premier todo qui est entrain d'être travaillé 
        var courante = Todos.FirstOrDefault(d => d.Statut == S.adl());
        //on compte les todos qui sont entrain d'être travaillés
        int enCours = Todos.Count(d => d.Statut == S.adl());
        return (termines, enCours, courante);
    }

    /// <summary>Existe il l'un des mots dans la chaîne</summary>
    private static bool Mentionne(string[] mots, string detail)
        => mots.Any(detail.Contains);
}
