/*
 * Builds the assistant's prompts from the current state of the app and its projects, sends them
 * through ContextResolver.GenerateAsync, and turns the reply into something the caller can act on.
 * A chat turn gathers several parts into one prompt: the fixed instructions, the application
 * guide, the module status, a summary of every project, the last messages of the conversation and
 * any attachments. It then pulls a JSON object out of the reply and returns the answer text, the
 * tasks per project, a flag asking for a global analysis, and the module switches. The global
 * analysis reuses the same project summary with extra detail and saves the report to a timestamped
 * Markdown file. The chat history is kept in chat.json between sessions and is capped when saved.
 */
using System.Text;
using System.Text.Json;
using AiSelection;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using SuiviClaude;

namespace Animation
{
    /// <summary>Pilote (assistant) : un appel à Claude lit le message, décide quels projets
    /// sont concernés, rédige les consignes et répond à l'utilisateur ; un autre appel fait
    /// l'analyse globale de l'ensemble des projets.</summary>
    internal static class AssistantService
    {
        /// <summary>Consigne du pilote. La réponse est un objet JSON strict ; le programme
        /// crée les tâches à partir de la partie « taches », affiche le reste à l'utilisateur.</summary>
        private const string ConsignePilote =
            "Tu es l'assistant de l'application « Crew Workbench » de l'utilisateur. " +
            "Chaque projet (application, outil, site, mod de jeu…) a une file de tâches exécutées par Claude Code, qui travaille dans une copie du projet ; l'utilisateur relit puis applique.\r\n" +
            "Tu connais aussi l'application par cœur : le GUIDE DE L'APPLICATION est fourni avec chaque message, avec la version installée et l'état des modules. Quand l'utilisateur demande comment faire quelque chose, où est une fonction ou à quoi elle sert, explique simplement, pas à pas, avec les noms exacts des boutons et des menus. Pour qu'il apprenne vite, propose à la fin, si c'est utile, une chose voisine à essayer.\r\n" +
            "À chaque message, réponds UNIQUEMENT par un objet JSON :\r\n" +
            "{\"reponse\":\"…\",\"taches\":[{\"projet\":\"<nom exact d'un projet de la liste>\",\"consigne\":\"…\"}],\"action\":\"\",\"modules\":[{\"cle\":\"<clé d'un module>\",\"actif\":false}]}\r\n" +
            "- reponse : en français, courte et concrète : ce que tu as compris et ce que tu lances, ou la réponse à la question (sur les projets ou sur l'application).\r\n" +
            "- taches : seulement si l'utilisateur demande un travail. Une tâche par projet concerné. Chaque consigne est complète et autonome, comme pour un développeur qui ne voit pas cette conversation : objectif, contexte utile (retours des utilisateurs, analyse précédente), ce qu'il faut vérifier. Si le travail touche une API partagée entre projets, nomme les autres projets concernés dans la consigne.\r\n" +
            "- Une tâche liée à une autre (un projet expose une donnée, un autre l'utilise) : mets d'abord celle dont l'autre dépend.\r\n" +
            "- action : \"analyse_globale\" si l'utilisateur demande une analyse ou un point complet sur l'ensemble des projets, ou des pistes d'amélioration générales (sans tâche) ; sinon \"\".\r\n" +
            "- modules : seulement si l'utilisateur demande clairement de couper ou de remettre un module (« coupe les idées », « remets le dessin ») ; actif = false pour le couper, true pour le remettre ; sinon une liste vide. Dis-le dans reponse. Le cœur de l'application ne se coupe pas.\r\n" +
            "- Le message peut avoir des pièces jointes (captures, logs, fichiers) : sers-t'en pour comprendre. Les tâches que tu crées les reçoivent automatiquement, Claude Code pourra les lire : ne recopie pas leur contenu, dis seulement ce qu'il faut y regarder.\r\n" +
            "- Si la demande est ambiguë (quel projet ? quelle piste ?), pose la question dans reponse et ne crée pas de tâche.\r\n" +
            "- N'invente ni projet, ni fait, ni fonction de l'application : appuie-toi sur l'état fourni et sur le guide.";

        /// <summary>Consigne de l'analyse globale : un compte rendu sur l'ensemble des
        /// projets, pas une liste de tâches. On y demande une numérotation P1, P2…, qui
        /// permet ensuite de dire « lance P2 » au pilote.</summary>
        private const string ConsigneAnalyse =
            "Tu es un développeur senior qui fait le point sur l'ensemble des projets de l'utilisateur (mods de jeux, applications, outils…). On te donne l'état de chaque projet : versions, tâches, retours des utilisateurs, derniers changelogs, et un état récapitulatif ; un projet indiqué comme cœur d'une API est alimenté par d'autres.\r\n" +
            "Rédige en français, en Markdown simple :\r\n" +
            "1. État global (5 lignes au plus).\r\n" +
            "2. Priorités : les 3 à 5 choses les plus importantes maintenant, chacune avec le projet et la raison (bugs signalés par les utilisateurs, versions jamais testées, risques).\r\n" +
            "3. Pistes d'amélioration par projet : 1 à 3 pistes concrètes chacune.\r\n" +
            "4. Liens entre projets et risques (une API partagée, des projets qui se modifient l'un l'autre).\r\n" +
            "5. Organisation du travail : file de tâches, quota, publications.\r\n" +
            "Numérote toutes les pistes P1, P2, P3… pour que l'utilisateur puisse écrire « lance P2 ». N'invente rien : si une information manque, dis-le.";

        // Historique du chat, conservé entre les réouvertures de la fenêtre.
        private static readonly string Fichier = Path.Combine(AppPaths.Donnees, "chat.json");
        /// <summary>
        /// Shared by LoadHistory and SaveHistory; WriteIndented only changes how SaveHistory writes
        /// the file.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

        /// <summary>Version installée et état des modules (fonctions optionnelles de l'application).</summary>
        private static string EtatModules()
        {
            // Built-in modules and store modules are merged into one list of (key, name) pairs, so
            // the model sees both kinds in the same way.
            var modules = ModuleRegistry.Integres.Select(m => (Cle: m.Cle, Nom: m.Nom))
                .Concat(ModuleStore.GetAllModules().Select(i => (Cle: i.Key, Nom: i.Name))).ToList();
            // IsModuleAllowed sorts each module into exactly one of the two lists, active or cut.
            var actifs = modules.Where(m => ModuleRegistry.IsModuleAllowed(m.Cle)).Select(m => m.Nom + " (" + m.Cle + ")").ToList();
            var coupes = modules.Where(m => !ModuleRegistry.IsModuleAllowed(m.Cle)).Select(m => m.Nom + " (" + m.Cle + ")").ToList();
            // ToString(3) keeps three version fields. An empty active list prints as "Modules
            // actifs : .", while an empty cut list prints "aucun".
            return "Version installée : " + UpdateService.Actuelle.ToString(3) +
                ".\r\nModules actifs : " + string.Join(", ", actifs) + ".\r\n" +
                "Modules coupés : " + (coupes.Count > 0 ? string.Join(", ", coupes) : "aucun") + ".";
        }

        public static List<MessageChat> LoadHistory()
        {
            // A missing or unreadable file, or corrupt JSON, gives an empty history, so the chat
            // opens blank instead of failing. Exceptions of other types, such as
            // UnauthorizedAccessException, are not caught here.
            try
            {
                // A file holding the JSON literal null deserializes to null, and that case is also
                // turned into an empty list.
                return JsonSerializer.Deserialize<List<MessageChat>>(File.ReadAllText(Fichier), Options) ?? new List<MessageChat>();
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                return new List<MessageChat>();
            }
        }

        public static void SaveHistory(List<MessageChat> messages)
        {
            // Only the last 200 messages are written. For example, with 250 messages in memory,
            // messages 51 to 250 are saved. The list passed in is not changed.
            FileWriter.WriteAtomic(Fichier, JsonSerializer.Serialize(messages.TakeLast(200).ToList(), Options));
        }

        /// <summary>
        /// Translates each job state into the plain French wording given to the model. "Terminee"
        /// is worded as ready to test but not yet applied, so the model does not treat it as
        /// finished. Any value not listed becomes "inconnu".
        /// </summary>
        private static string Statut(JobState s) => s switch
        {
            JobState.EnAttente => "à faire",
            JobState.EnCours => "en cours",
            JobState.Terminee => "prêt à tester (pas encore appliqué)",
            JobState.AucunChangement => "revu, rien à changer",
            JobState.Echec => "à refaire",
            JobState.AttenteReset => "attend le reset du quota",
            JobState.Arretee => "arrêtée",
            JobState.Appliquee => "appliqué",
            _ => "inconnu",
        };

        /// <summary>État résumé de tous les projets, fourni au pilote à chaque tour. Pour
        /// l'analyse, on y ajoute les derniers résultats, le changelog de la dernière
        /// version et les modèles de distribution.</summary>
        private static string ConstruireEtat(IReadOnlyList<Project> projets, MonitorState etat, AppSettings config, bool analyse)
        {
            // The header has no line break of its own, so the quota sentence below continues on
            // the same line. Times use French formatting down to the minute.
            var sb = new StringBuilder("Date : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", TextFormatter.Fr) + ".");
            var m = etat.Derniere;
            if (m != null)
            {
                // A quota window is only reported while it is active. The percentage is rounded to
                // a whole number, so 62.6 prints as "63%".
                var c = m.CinqHeures is { Active: true } cinq ? $"{cinq.Pourcentage:0}% (reset {TextFormatter.FormatReset(cinq.Reset)})" : "non mesuré";
                var s = m.SeptJours is { Active: true } sept ? $"{sept.Pourcentage:0}%" : "non mesurée";
                sb.AppendLine($" Quota (mesure Claude Code) : 5 h = {c}, 7 jours = {s}, limite si on le laisse tourner seul = {config.LimiteCredit:0}%.");
            }
            foreach (var p in projets)
            {
                // The latest delivery folder is looked up only for mods. For other projects it
                // stays null, which also skips the changelog excerpt further down.
                var dossierLivraison = p.EstMod ? ModLocator.GetLatestVersion(p.DossierLivraison) : null;
                sb.AppendLine().AppendLine(
                    $" Projet « {p.Nom}" + (p.EstMod
                        ? $" » (mod Nexus {p.NomMod}{(ModLocator.IsSourceOnlyProject(p) ? ", sources seulement" : "")}, dernière version « {dossierLivraison ?? "?"} »)"
                        : " » :"));
                if (!string.IsNullOrWhiteSpace(p.Description))
                {
                    sb.AppendLine(p.Description.Trim());
                }

                // The host check comes first. A project that is both an API host and a connector
                // user is described only as the host.
                var role = !p.EstMod ? ""
                    : ModDependencyHelper.IsHostProject(p) ? " Cœur d'une API : d'autres projets l'alimentent."
                    : ModDependencyHelper.UsesConnectorApi(p) ? " Utilise l'API d'un autre projet." : "";
                // Only tasks with a known, positive consumption count toward the average. For
                // example, values 2, 4, null and 0 give an average of 3.
                var conso = p.Taches.Where(t => t.Consommation != null && t.Consommation > 0).Select(t => t.Consommation!.Value).ToList();
                // Each optional limit (credit, session, week) shows up only when the project sets
                // it. The session and week limits also show the project's current share from
                // UsageTracker.
                sb.AppendLine(" File de tâches " + (p.FileActive ? "active" : "en pause") + "." + role
                    + (p.LimiteCredit is double credit ? $" Limite de crédit : {credit:0}%." : "")
                    + $" Autonomie : {Autonomy.AutonomyLevelOf(p).Nom} ({Autonomy.FullEstimateLabel(p, config, null, null)})"
                    + (p.LimiteSession is double session ? $", limite par session : {session:0}% (part du projet : {UsageTracker.ProjectSessionShare(p):0}%)" : "")
                    + (p.LimiteSemaine is double semaine ? $", limite par semaine : {semaine:0}% (part du projet : {UsageTracker.ProjectWeeklyShare(p):0}%)." : ".")
                    + (conso.Count > 0 ? $" Conso : {conso.Average():0}% du quota par tâche (moyenne des tâches connues)." : ""));

                // One line per status that actually occurs. Statuses with no tasks are left out.
                foreach (var groupe in p.Taches.GroupBy(t => t.Statut))
                {
                    sb.AppendLine($" Tâches « {Statut(groupe.Key)} » : {string.Join(", ", groupe.Select(t => "« " + t.Titre + " »"))}");
                }
                if (analyse)
                {
                    // Analysis only: the last three tasks that have a result, in list order. Line
                    // breaks are flattened and each result is cut to 700 characters so the prompt
                    // stays bounded.
                    foreach (var recente in p.Taches.Where(t => t.Resultat != null).TakeLast(3))
                    {
                        sb.AppendLine($" Résultat « {recente.Titre} » : {TextFormatter.Truncate(recente.Resultat!.ReplaceLineEndings(" "), 700)}");
                    }
                }

                // Lists applied tasks that still have unchecked follow-up notes, and only the
                // notes not yet done.
                foreach (var tache in p.Taches.Where(t => t.PourToi.Any(n => !n.Fait)))
                {
                    sb.AppendLine($" Appliqué, à vérifier « {tache.Titre} » : {string.Join(", ", tache.PourToi.Where(n => !n.Fait).Select(n => n.Texte))}");
                }
                // Only new or to-process community items count. The feedback line appears if there
                // is a synthesis or at least one such item. An analysis shows up to 8 titles, a
                // chat turn up to 3.
                var communaute = p.Communaute.Where(n => n.Etat is ItemStatus.Nouveau or ItemStatus.ATraiter).ToList();
                if (p.NexusSynthese != null || communaute.Count > 0)
                {
                    sb.AppendLine($" Retours ({communaute.Count} à traiter) : {p.NexusSynthese}" +
                        (communaute.Count > 0 ? " Derniers : " + string.Join(", ", communaute.Take(analyse ? 8 : 3).Select(n => n.Titre)) : ""));
                }
                // The changelog excerpt is only added for an analysis, and only when a mod version
                // folder was found.
                if (analyse && dossierLivraison != null)
                {
                    sb.Append(ExtraireVersion(p.DossierLivraison, dossierLivraison));
                }
            }
            if (analyse)
            {
                // Adds the raw excerpt from the config file when one is found; otherwise the
                // section is skipped.
                var globalModels = LireModelesDistribution(config);
                if (globalModels != null)
                {
                    sb.AppendLine().AppendLine(
                    "Les 6 derniers validés (avec version de Claude et consommation du bloc) étaient:").AppendLine(globalModels);
                }
            }

            // The usage summary is appended at the end, after the project sections.
            var volume = UsageTracker.BuildSummary(projets);
            if (volume != null)
            {
                sb.AppendLine().AppendLine(volume).AppendLine("");
            }

            return sb.ToString();
        }

        /// <summary>Début de l'entrée du CHANGELOG pour cette version.</summary>
        private static string ExtraireVersion(string root, string version)
        {
            // The changelog is read from the version's own folder under the delivery root. If
            // there is no file, nothing is added.
            var vDir = Path.Combine(root, version);
            var chemin = Path.Combine(vDir, "CHANGELOG.txt");
            if (!File.Exists(chemin))
            {
                return "";
            }

            var lignes = File.ReadAllLines(chemin);
            // Looks for the first line that starts with the version name, ignoring case. If none
            // matches, the index is -1, and Math.Max below starts from the top of the file.
            var debut = Array.FindIndex(lignes, l => l.StartsWith(version, StringComparison.OrdinalIgnoreCase));
            var bloc = lignes.Skip(Math.Max(0, debut)).Take(14).Where(l => l.Trim().Length > 0);
            return $" Cette version « {version} » : {TextFormatter.Truncate(string.Join(" / ", bloc), 900)}\r\n";
        }

        private static string? LireModelesDistribution(AppSettings aa)
        {
            var chemin = ModLocator.GetConfigFilePath(aa);
            if (!File.Exists(chemin))
            {
                return null;
            }
            var contenu = File.ReadAllText(chemin);
            // The config file is searched as plain text, not parsed as JSON. The excerpt runs from
            // the "distribution_models" key up to, but not including, the first "]" in the whole
            // file.
            var debut = contenu.IndexOf("\"distribution_models\"", StringComparison.Ordinal);
            var fin = contenu.IndexOf("]", StringComparison.Ordinal);
            // If the key is missing, or the file's first "]" comes before the key, the result is
            // null and the analysis leaves the section out.
            return debut >= 0 && fin > debut ? contenu.Substring(debut, fin - debut).Trim() : null;
        }

        /// <summary>
        /// Returns the parsed reply but creates nothing itself. The caller receives the tasks, the
        /// analysis flag and the module switches and acts on them.
        /// </summary>
        public static async Task<(string Texte, List<(Project Projet, string Consigne)> Taches, bool AnalyseGlobale, List<(string Cle, bool Actif)> Modules)> SendChatMessageAsync(
            AppSettings config, string message, IReadOnlyList<string> pieces,
            List<MessageChat> historique, IReadOnlyList<Project> projets, MonitorState etat)
        {
            // The prompt is built in a fixed order: instructions, application name, guide, module
            // status, then the short project summary (analyse = false).
            var sb = new StringBuilder(ConsignePilote + "\r\n\r\nApplication : ").AppendLine(ResourceLoader.Application).AppendLine("GUIDE DE L'APPLICATION :")
                .AppendLine(PageLoader.BuildCombinedDocument(config)).AppendLine("STATUT D'EXÉCUTION :").AppendLine(EtatModules()).AppendLine()
                .AppendLine("Actuellement, les projets de ce parc :").AppendLine(ConstruireEtat(projets, etat, config, false));
            sb.AppendLine("Conversation récente :");
            // Only the last 10 messages are sent. Each is cut to 4000 characters, and attachments
            // appear by file name only.
            foreach (var m in historique.TakeLast(10))
            {
                sb.AppendLine($"[{(m.Role == "user" ? "utilisateur" : "assistant")}] {TextFormatter.Truncate(m.Texte, 4000)}{(m.Pieces is { Count: > 0 } jointes ? $" (joint : {AttachmentHelper.JoinFileNames(jointes)})" : "")}");
            }

            sb.AppendLine().AppendLine("Message à traiter :").AppendLine(message);
            var manifests = new List<string>();
            // A shared budget of 60000 characters for text attachments, with at most 30000 per
            // file. For example, three 30000-character files: the first two use up the budget, and
            // the third gets no text and is labelled "(image ou non lisible)".
            var remaining = 60000;
            if (pieces.Count > 0)
            {
                sb.AppendLine().AppendLine("Pièces jointes (fichiers que le programme transmet tels quels à ses ouvriers) :");
            }

            foreach (var piece in pieces)
            {
                if (AttachmentHelper.IsImageFile(piece))
                {
                    // Images are not turned into text. They are converted to data URIs and passed
                    // to the generator in a separate list alongside the prompt.
                    manifests.Add(AttachmentHelper.ImageToDataUri(piece));
                    sb.AppendLine($" — {AttachmentHelper.StripTimestampPrefix(piece)} : pas d’extraction du texte ici, l’outil le reçoit tel quel.");
                }
                else
                {
                    var extrait = remaining <= 0 ? null : AttachmentHelper.ReadTextTruncated(piece, Math.Min(remaining, 30000));
                    sb.AppendLine(extrait == null ? $"--- {AttachmentHelper.StripTimestampPrefix(piece)} (image ou non lisible) ---" : $"--- {AttachmentHelper.StripTimestampPrefix(piece)} ---{extrait}");
                    // Only the length actually read is subtracted, so a short file leaves the rest
                    // of the budget to the files after it.
                    remaining -= extrait?.Length ?? 0;
                }
            }

            var reponse = await ContextResolver.GenerateAsync(config, "Pilote : lire le message, décider des tâches à créer et rédiger les consignes.", sb.ToString(), 4000, ContextResolver.Affiche, null, false, null, manifests, true);
            // The span from the first "{" to the last "}" is kept, so any text or code fences
            // around the object are ignored. A reply without braces is shown as plain text, with
            // no tasks and no switches.
            var start = reponse.IndexOf('{');
            var end = reponse.LastIndexOf('}');
            if (start < 0 || end <= start)
            {
                return (reponse.Trim(), [], false, []);
            }

            try
            {
                using var doc = JsonDocument.Parse(reponse.Substring(start, end + 1 - start));
                var racine = doc.RootElement;
                // If "reponse" is missing or not a string, the answer text is empty and the tasks
                // can still be used.
                var texte = racine.TryGetProperty("reponse", out var rep) && rep.ValueKind == JsonValueKind.String ? rep.GetString()!.Trim() : "";
                var taches = new List<(Project, string)>();
                if (racine.TryGetProperty("taches", out var liste) && liste.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in liste.EnumerateArray())
                    {
                        var nom = item.TryGetProperty("projet", out var pr) ? pr.GetString() : null;
                        var consigne = item.TryGetProperty("consigne", out var co) ? co.GetString() : null;
                        // Entries with no project name or with a blank instruction are skipped
                        // without any notice to the user.
                        if (nom == null || string.IsNullOrWhiteSpace(consigne))
                        {
                            continue;
                        }

                        // Names are matched against the existing projects. An unknown name is
                        // added to the answer text, so the user sees it instead of losing the task
                        // silently.
                        var projet = ModDependencyHelper.FindProjectByName(projets, nom);
                        if (projet != null)
                        {
                            taches.Add((projet, consigne.Trim()));
                            continue;
                        }

                        texte += $" (projet inconnu : {nom})";
                    }
                }

                // Only the exact string "analyse_globale" turns on the analysis. Any other value
                // leaves it off.
                var analyseGlobale = racine.TryGetProperty("action", out var ac) && ac.ValueKind == JsonValueKind.String && ac.GetString() == "analyse_globale";
                var modules = new List<(string Cle, bool Actif)>();
                if (racine.TryGetProperty("modules", out var mo) && mo.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in mo.EnumerateArray())
                    {
                        // A switch is kept only if its key is a built-in module or a module found
                        // in the store, and "actif" is a real JSON boolean. The string "false" is
                        // ignored.
                        if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("cle", out var cle)
                            && cle.ValueKind == JsonValueKind.String
                            && (ModuleRegistry.Integres.Any(x => x.Cle == cle.GetString()) || ModuleStore.FindModule(cle.GetString()!) != null)
                            && item.TryGetProperty("actif", out var ef) && ef.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        {
                            modules.Add((cle.GetString()!, ef.ValueKind == JsonValueKind.True));
                        }
                    }
                }

                return (texte, taches, analyseGlobale, modules);
            }
            catch (JsonException)
            {
                // Text between the braces that is not valid JSON gives back the raw reply, with no
                // tasks, no analysis and no switches.
                return (reponse.Trim(), [], false, []);
            }
        }

        /// <summary>Analyse globale de l'ensemble des projets, enregistrée dans un fichier daté.</summary>
        public static async Task<string> RunAnalysisAsync(AppSettings config, IReadOnlyList<Project> projets, MonitorState etat)
        {
            // The analysis uses the detailed project summary, its own instructions, a limit of
            // 6000 and the analysis model from settings. The last argument is false only when
            // IaAnalyse is "gemini-api".
            var rapport = await ContextResolver.GenerateAsync(config, ConsigneAnalyse, ConstruireEtat(projets, etat, config, true), 6000, null, config.ModeleAnalyse, false, null, null, config.IaAnalyse != "gemini-api");
            var dossier = Path.Combine(AppPaths.Donnees, "analyses_globales");
            // The folder is created first so that writing the file cannot fail for lack of a
            // directory. A report name includes the time down to the second.
            Directory.CreateDirectory(dossier);
            File.WriteAllText(Path.Combine(dossier, $"analyse_{DateTime.Now:yyyy-MM-dd_HHmmss}.md"), rapport);
            return rapport;
        }
    }
}
