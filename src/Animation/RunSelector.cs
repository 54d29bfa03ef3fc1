using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using App.Planning;
using Domain;
using SuiviClaude;

namespace Animation;

/// <summary>
/// Sélection des boutons commande proposés pour le prochain prompt Claude : on retrouve
/// d'abord le dernier groupe d'étapes terminé, puis on réunit les boutons des étapes retenues.
/// </summary>
internal static class RunSelector
{
    // Étapes terminées à partir du dernier groupe fini, les plus récentes d'abord.
    public static List<Config2> SelectLatestRuns(TaskOrchestrator orchestrateur, Project projet, Config2 cible)
    {
        List<Config2> etapes = TaskOrchestrator.GetSeparatedTasks(projet, cible);
        if (etapes.Count == 0)
        {
            return new List<Config2>();
        }

        // Each task's state is built once here, so the lookups below all see the same snapshot.
        var etats = etapes.ToDictionary(etape => etape, etape => TaskSummary.BuildTaskState(orchestrateur, projet, etape));
        List<List<Config2>> groupes = TaskSummary.GroupByTimeWindow(etapes);

        // Dernier groupe contenant au moins une étape finie.
        int dernier = groupes.FindLastIndex((List<Config2> groupe) => groupe.Any((Config2 etape) => etats[etape].Fini));
        if (dernier < 0)
        {
            return new List<Config2>();
        }

        // Des étapes encore en cours dans ce groupe : on recule au groupe fini précédent, s'il existe.
        bool EnCours(Config2 etape) => etats[etape].Travaille || !etats[etape].Fini && !etats[etape].Echec && !etats[etape].Pause;
        // Stepping back happens only when an earlier group exists, so a single group still in
        // progress is returned as it is.
        if (dernier > 0 && groupes[dernier].Any(EnCours))
        {
            // Searching starts at dernier - 1, so the group that is still running is never picked
            // again; if no earlier group has a finished task, dernier stays put.
            int precedent = groupes.FindLastIndex(dernier - 1, (List<Config2> groupe) => groupe.Any((Config2 etape) => etats[etape].Fini));
            if (precedent >= 0)
            {
                dernier = precedent;
            }
        }

        // Skip keeps the chosen group and every later one, but only finished tasks survive, newest
        // first; a task with no FinLe is ranked by CreeeLe instead.
        return groupes.Skip(dernier).SelectMany((List<Config2> groupe) => groupe).Where((Config2 etape) => etats[etape].Fini).OrderByDescending((Config2 etape) => etape.FinLe ?? etape.CreeeLe).ToList();
    }

    public static List<BoutonClaude> ExtractButtons(IEnumerable<Config2> etapes, int max = 8)
    {
        var cles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var boutons = new List<BoutonClaude>();
        foreach (Config2 etape in etapes)
        {
            IEnumerable<string> lignes = etape.Boutons.AsEnumerable();
            string resultat = ProjectScreen.FindPathInText(etape.Resultat);
            if (resultat != null)
            {
                // The result text becomes one extra candidate line after the task's own buttons,
                // with a prefix chosen by a case-insensitive regex match.
                lignes = lignes.Append((Regex.IsMatch(resultat, Resources.StringResources.Ge(), RegexOptions.IgnoreCase) ? Resources.StringResources.Gf() : Resources.StringResources.GF()) + resultat);
            }
            foreach (BoutonClaude bouton in lignes.Select(BoutonClaude.Lire).OfType<BoutonClaude>())
            {
                string type = bouton.Type;
                bool ignore;
                // Buttons of these two types are dropped before the usability and duplicate
                // checks.
                if (type == Resources.StringResources.fJ() || type == Resources.StringResources.fG())
                {
                    ignore = true;
                }
                else
                {
                    ignore = false;
                }
                if (!ignore)
                {
                    if (bouton.Utilisable)
                    {
                        // HashSet.Add returns false for a key already seen, so the first
                        // occurrence wins and task order decides which duplicate survives.
                        if (cles.Add(BuildButtonKey(bouton)))
                        {
                            boutons.Add(bouton);
                        }
                    }
                }
            }
        }

        // The cap applies after de-duplication, so max counts distinct usable buttons; with max 0
        // the list is empty.
        return boutons.Take(max).ToList();
    }

    /// <summary>
    /// Première exécution de la liste si elle s'est terminée après <paramref name="courante"/>
    /// ou si celle-ci n'est pas encore terminée ; sinon null.
    /// </summary>
    public static Config2 FindEarlierRun(List<Config2> executions, Config2 courante)
    {
        Config2 premiere = executions.FirstOrDefault();
        if (premiere != null)
        {
            DateTimeOffset finPremiere; DateTimeOffset finCourante;
            if (premiere.FinLe is { } fin1) { finPremiere = fin1;
                // A current run that has not finished counts as older, so the first run is
                // returned whenever it has finished.
                if (courante.FinLe is not { } fin2) { return premiere; }
                finCourante = fin2; if (finPremiere > finCourante) { return premiere; }
            }
        }

        return null;
    }

    /// <summary>
    /// Boutons de <paramref name="premiers"/> d'abord, ensuite ceux de <paramref name="suivants"/>,
    /// dans leur ordre, sans doublon, avec leurs libellés exacts, au plus <paramref name="max"/>.
    /// </summary>
    public static List<string> MergeDistinctButtons(IEnumerable<string> premiers, IEnumerable<string> suivants, int max = 8)
    {
        var cles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var libelles = new List<string>();
        foreach (string libelle in premiers.Concat(suivants))
        {
            BoutonClaude bouton = BoutonClaude.Lire(libelle);
            if (bouton != null)
            {
                if (bouton.Utilisable)
                {
                    if (cles.Add(BuildButtonKey(bouton)))
                    {
                        // The original label is kept rather than the normalised key, so the exact
                        // text reaches the caller.
                        libelles.Add(libelle);
                    }
                }
            }
        }

        return libelles.Take(max).ToList();
    }

    /// <summary>Rassemble les boutons en une seule chaîne.</summary>
    public static string JoinKeys(IEnumerable<string> boutons) => string.Join(Resources.StringResources.GG(), boutons);

    /// <summary>
    /// Trimming spaces and trailing slashes or backslashes makes "dir/" and "dir" one key; with the
    /// case-insensitive sets, "Dir" matches too.
    /// </summary>
    public static string BuildButtonKey(BoutonClaude bouton) => bouton.Type + Resources.StringResources.GetString296() + bouton.Valeur.Trim().TrimEnd('\\', '/');
}
