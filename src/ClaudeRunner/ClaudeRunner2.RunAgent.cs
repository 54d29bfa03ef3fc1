/*
 * Runs an agent through ExecuterAsync, and wraps the run in a spend tracker only when ModelRouter
 * reports access to the current model. When tracking, the tracker starts on the journal path
 * before the run and is stopped with the run's result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Drawing;
using IdeaBoard2;
using SuiviClaude;

namespace ClaudeRunner
{
    internal static partial class ClaudeRunner2
    {
        /// <summary>
        /// Lance un agent. Quand le modèle courant passe par un abonnement suivi,
        /// la dépense est suivie pendant toute l'exécution, puis close avec la fin
        /// de l'agent.
        /// </summary>
        public static async Task<FinClaude> RunAgent(
            AppSettings config,
            string modele,
            string effort,
            string dossier,
            string consigne,
            string sessionAReprendre,
            string contexte,
            IReadOnlyList<string> dossiers,
            string journal,
            IProgress<Avancement> progression,
            CancellationToken annulation,
            double? budget,
            InputSession canal,
            string agents,
            string espaces)
        {
            // Without that access, no tracker is started and the result of ExecuterAsync is
            // returned unchanged.
            if (!ModelRouter.HasAccessToCurrent(config))
                return await ExecuterAsync(dossier, consigne, config, modele, effort, progression, journal, annulation, dossiers, sessionAReprendre, agents, contexte, espaces, canal, budget).ConfigureAwait(false);

            // The journal's parent directory is created before the tracker receives that path, so
            // journal must include a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(journal)!);
            // The using disposes the tracker even if the run throws or is cancelled; StopAsync is
            // then skipped.
            using var suivi = await ProviderGateway.SpendTracker.StartAsync(config, journal).ConfigureAwait(false);
            var fin = await ExecuterAsync(dossier, consigne, config, modele, effort, progression, journal, annulation, dossiers, sessionAReprendre, agents, contexte, espaces, canal, budget).ConfigureAwait(false);
            // The caller receives whatever StopAsync returns from the run's result.
            return await suivi.StopAsync(fin).ConfigureAwait(false);
        }
    }
}
