/*
 * Lays out the detail view of one task as a vertical chat-like column. PoserContenu places each
 * section in turn and threads the running Y offset through the Draw* helpers, each of which
 * returns either a height to add or a new Y. While drawing, it records the vertical positions of
 * exchanges, teams and lists in dictionaries that ResetLayout clears. The scroll helpers later
 * read those positions to jump to an exchange or a list. A task that is its own root and passes
 * CanEditTask skips all of this and is drawn by DrawTask instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using App.Drawing;
using ClaudeRunner;
using IdeaBoard2;
using AiSelection;
using Domain;
using Resources;

namespace App.Planning;

internal sealed partial class ProjectScreen : UserControl
{

    private sealed partial class TaskDetailView : PanelBase
    {
        /// <summary>
        /// Picks a label and colour for a part. A result part wins first; otherwise the lower-cased
        /// title is tested against the resource patterns in order, and the first match wins. If
        /// nothing matches, the final fallback pair is returned.
        /// </summary>
        private static (string Libelle, Color Couleur) GetStatusStyle(Partie r)
        {
            if (r.EstResultat)
                return (StringResources.bvU(), Palette2.Vert);

            // A null title is replaced by a resource value so the lower-casing and regex calls
            // always get a string.
            string q = (r.Titre ?? StringResources.GetString138()).ToLowerInvariant();
            if (Regex.IsMatch(q, StringResources.bvu()))
                return (StringResources.BFS(), Palette2.Rouge);
            if (Regex.IsMatch(q, StringResources.bvV()))
                return (StringResources.bvv(), Palette2.Orange);
            if (Regex.IsMatch(q, StringResources.bvW()))
                return (StringResources.el(), Palette2.Bleu);
            if (Regex.IsMatch(q, StringResources.bvw()))
                return (StringResources.eJ(), Color.FromArgb(230, 190, 80));
            if (Regex.IsMatch(q, StringResources.bvX()))
                return (StringResources.eX(), ProjectScreen.VertClair);

            return (StringResources.bIJ(), ProjectScreen.VertClair);
        }

        /// <summary>
        /// Draws one message block and returns the vertical space it takes, including 12 pixels of
        /// spacing below. When moi is true the block is right-aligned and dark green; otherwise it
        /// is left-aligned on the standard block background.
        /// </summary>
        private int DrawBubble(string texte, bool moi, int Y, int largeurChat, string auteur = null, Color? couleurNom = null)
        {
            // Les blocs d'un fil sont étroits — on gagne les lignes qui ne portent rien
            // par de la largeur, jusqu'à 80 % de l'écran.
            Font ligne = Fonts.Normale;
            // Blocks may grow to 80 % of the chat width but never below 220. For example, a width
            // of 500 gives a maximum of 400, and the text is measured within 372, which is the
            // maximum less the 28-pixel padding.
            int max = Math.Max(220, (int)(largeurChat * 0.8));
            Size mesure = PanelBase.MeasureText(texte, ligne, max - 28, false);
            // An author name adds a header row of the small bold font's line height plus 4 pixels.
            int enTete = auteur == null ? 0 : PanelBase.LineHeight(Fonts.PetiteGras) + 4;
            // The width is the measured text width plus padding, raised to at least 140 when there
            // is an author and capped at the maximum. A 200-pixel text with an author in a
            // 500-wide chat gives min(400, max(232, 140)) = 232.
            int large = Math.Min(max, Math.Max(mesure.Width + 28 + 4, auteur == null ? 0 : 140));
            // When moi is true, X = largeurChat - large puts the block flush right; 500 - 232
            // gives X = 268.
            Rectangle bloc = new Rectangle(moi ? largeurChat - large : 0, Y, large, mesure.Height + 28 - 6 + enTete);
            // The last block drawn is kept in derniereBulle, so each call overwrites it.
            derniereBulle = bloc;

            Remplir(bloc, moi ? ProjectScreen.VertFonce : Palette2.FondBloc, 14);
            DrawRoundedBorder(bloc, moi ? Color.FromArgb(52, 96, 58) : ProjectScreen.Contour, 1, 14);
            int t = Y + 14 - 3;
            if (auteur != null)
            {
                DrawText(auteur, Fonts.PetiteGras, couleurNom ?? ProjectScreen.VertClair, bloc.X + 14, t, large - 28);
                t += enTete;
            }

            // The body text uses couleurNom only when the author equals the bvx resource. This is
            // how the failure block drawn further down shows its text in red; any other author
            // gets the normal text colour.
            DrawText(texte, ligne, moi ? Color.White : (couleurNom is { } c && auteur == StringResources.bvx() ? c : Palette2.Texte), bloc.X + 14, t, large - 28);
            return bloc.Height + 12;
        }

        /// <summary>
        /// Appends the attachment file names after the bvY prefix, or the resource value
        /// GetString138 when there are no attachments.
        /// </summary>
        private static string JoinPieces(IReadOnlyList<string> pieces) =>
            pieces.Count == 0 ? StringResources.GetString138() : StringResources.bvY() + AttachmentHelper.JoinFileNames(pieces);

        /// <summary>
        /// Builds the whole detail column and returns its total height. Each section starts at the
        /// Y left by the previous one, so the order of the blocks below is the on-screen order.
        /// </summary>
        protected override int PoserContenu(int largeurChat)
        {
            int Y = 18;

            // A root task that CanEditTask accepts is drawn by DrawTask, and none of the rest of
            // this method runs.
            if (TaskOrchestrator.FindRoot(projet, tache) == tache)
            {
                (List<Config2> passesRacine, List<Config2> restantsRacine) = TaskSummary.SplitByDependencies(ecran.orchestrateur, projet, tache, TaskOrchestrator.GetSeparatedTasks(projet, tache));
                if (CanEditTask(passesRacine, restantsRacine))
                    return DrawTask(passesRacine, restantsRacine, Y, largeurChat);
            }

            // ---- la consigne d'abord : on sait ce qu'on demande avant de regarder la suite ----
            Y += DrawExchangeRow(TaskSummary.AppendSplitNote(tache.Consigne.Trim()) + JoinPieces(tache.Pieces), Y, largeurChat, null, !tache.Echanges.Any(b => b.Auto));

            // The choice label is optional. Multi-task choices are shown in blue and all others in
            // the discreet colour.
            string raison = TaskOrchestrator.BuildChoiceLabel(tache);
            if (raison is not null)
                Y += DrawText(raison, Fonts.Petite, tache.ChoixMultitache ? Palette2.Bleu : Palette2.TexteDiscret, 4, Y, largeurChat - 8) + 10;

            (List<Config2> passes, List<Config2> restants) = TaskSummary.SplitByDependencies(ecran.orchestrateur, projet, tache, TaskOrchestrator.GetSeparatedTasks(projet, tache));
            // The position dictionaries are cleared before the history, exchanges and teams record
            // fresh positions. Without this, scroll targets from an earlier layout would remain.
            ResetLayout();

            historique = HistoryBuilder.BuildHistory(ecran.orchestrateur, projet, tache);
            // Only the teams still in restants, passed as a set, are considered when the history
            // is drawn.
            Y = DrawHistory(historique, restants.ToHashSet(), Y, largeurChat);

            // On montre les échanges les plus récents, le reste derrière un bouton.
            int premier = 0;
            // Only the last EchangesMontres exchanges are shown unless toutVoir is set. With 12
            // exchanges and 5 shown, cache is 7, the button reports 7 hidden, and drawing starts
            // at index 7.
            int cache = toutVoir ? 0 : Math.Max(0, tache.Echanges.Count - EchangesMontres);
            if (cache > 0)
            {
                string libelle = Translator.Translate(StringResources.bvy() + cache + StringResources.bvZ());
                // The button is centred: its width is the label width plus 24, and it is offset by
                // half the remaining space.
                Rectangle bouton = new Rectangle((largeurChat - PanelBase.MeasureWidth(libelle, Fonts.Petite) - 24) / 2, Y, PanelBase.MeasureWidth(libelle, Fonts.Petite) + 24, PanelBase.LineHeight(Fonts.Petite) + 10);
                DrawText(libelle, Fonts.Petite, Palette2.TexteDiscret, bouton.X + 12, bouton.Y + 5, bouton.Width);
                ZoneClic(bouton, ShowAllParts);
                Y += bouton.Height + 10;
            }

            // When exchanges are hidden, MarkPlacedTeams gets the timestamp of the first exchange
            // shown. When nothing is hidden and the history has lines, the original instruction is
            // drawn as the opening entry instead.
            if (cache > 0)
                MarkPlacedTeams(restants, tache.Echanges[cache].Timestamp);
            else if (historique?.Lignes.Count > 0)
                Y = DrawExchangeEntry(null, null, tache.Consigne, tache.CreeeLe, Y, largeurChat, Translator.Translate(StringResources.bhY()));

            foreach (Exchange2 é in tache.Echanges.Skip(cache))
            {
                // premier tracks the real index in Echanges; on the first pass it jumps to cache.
                // With cache = 7, the keys built below use 7, 8, 9 and so on. The index is part of
                // the section key.
                premier = Math.Max(premier, cache);
                if (é.CompteRenduAvant is { Length: > 0 } compte)
                    Y += DrawPartieSections(compte, $"{StringResources.bAf()}{tache.Id}{StringResources.BaA()}{premier}", Y, largeurChat, false, 0);
                // Teams whose time comes before this exchange's timestamp are drawn ahead of it.
                Y = DrawTeams(restants, é.Timestamp, Y, largeurChat);

                // Exchanges that have a sent time get a marker only; unsent ones are drawn as a
                // full row, with a working suffix when PendantTravail is set.
                if (é.EnvoyeLe is not null)
                    Y = DrawExchangeMarker(é, Y, largeurChat);
                else
                {
                    string état = é.PendantTravail ? StringResources.bvz() : StringResources.GetString138();
                    PlaceExchangeMarker(é, Y);

                    // The last argument is true only for exchanges that are neither automatic nor
                    // replaced.
                    Y += DrawExchangeRow(TaskSummary.AppendSplitNote(é.Message.Trim()) + JoinPieces(é.Pieces) + état, Y, largeurChat, é, !é.Auto && !é.Remplace);
                }

                premier++;
            }

            // These flags feed both the status card and the wait or departure card further down.
            // arretee needs work or a runnable plan plus a stop request. sansTransfert removes the
            // progress strip when the task is stopped, waiting and not working, or has a pending
            // departure.
            string consigne = ecran.orchestrateur.DescribeTaskTime(tache);
            bool travail = PanelBase.PeutLiberer(projet, tache) && ecran.orchestrateur.IsRunning(tache);
            bool plan = passes.Any(IsRunnable);
            bool arretee = (travail || plan) && IsStopRequested(passes);
            DepartVu depart = FindNextDeparture(ecran.orchestrateur, tache, passes, consigne is not null && !arretee && !travail && !plan, arretee);
            bool sansTransfert = arretee || consigne is not null && !travail || depart is not null;
            bool fini = AreAllFinished(ecran.orchestrateur, projet, tache, passes);
            DateTimeOffset? echeance = TaskDeadline.GetDeadline(tache);

            // Only the first matching branch draws a status card. The order of the checks is: a
            // deadline while not running, a pause requested while running, running or never
            // started, stopped without a result, finished with a result, a plain result, and
            // finally a failure with an error text.
            if (echeance.HasValue && !EnCours)
            {
                Rectangle carte = new Rectangle(0, Y, largeurChat, HauteurTransfert + 46);
                Remplir(carte, ProjectScreen.FondCarte, 14);
                DrawRoundedBorder(carte, Palette2.Vert, 1, 14);
                DrawProgress(new Rectangle(16, Y + 10, largeurChat - 32, HauteurTransfert), StringResources.bWA() + tache.Id, 1, Palette2.Vert, tache.DebutLe, null, echeance);
                DrawText(string.Format(Translator.Translate(StringResources.bWa()), ModelRouter.MatchNoteProvider(AppSettings.LoadSettings(), projet, tache)), Fonts.Gras, ProjectScreen.VertClair, 16, Y + 16 + HauteurTransfert, largeurChat - 32);
                Y += carte.Height + 12;
                if (tache.Resultat is { Length: > 0 } resultat && !fini)
                    Y += DrawPartieSections(resultat, StringResources.bAf() + tache.Id + StringResources.bAG(), Y, largeurChat, tache.Statut is JobState.Terminee or JobState.AucunChangement or JobState.Appliquee, 0);
            }
            else if (EnCours && pauseDemandee.HasValue)
            {
                ProgressEstimator2 progres = ecran.orchestrateur.GetProgress(tache);
                Rectangle carte = new Rectangle(0, Y, largeurChat, 78);
                Remplir(carte, ProjectScreen.FondCarte, 14);
                DrawRoundedBorder(carte, Palette2.Orange, 1.4f, 14);
                DrawProgress(new Rectangle(16, Y + 18, largeurChat - 32, 6), StringResources.bWB() + tache.Id, progres?.Valeur ?? 0.05, Palette2.Orange);
                int gauche = DrawLink(StringResources.bWb() + Translator.Translate(StringResources.Pv()), largeurChat - 16, Y + 36, Palette2.Rouge, OpenTask);
                // When the pause request is more than 6 seconds old, a different message is shown
                // along with an extra link to PauseTask.
                bool longue = DateTime.Now - pauseDemandee > TimeSpan.FromSeconds(6);
                DrawText(Translator.Translate(longue ? StringResources.bWc() : StringResources.bWC()), Fonts.Gras, Palette2.Orange, 16, Y + 42, Math.Max(80, gauche - 24));
                if (longue)
                    DrawLink(StringResources.BLl() + Translator.Translate(StringResources.XQ()), gauche, Y + 36, Palette2.Orange, PauseTask);
                Y += carte.Height + 12;
            }
            else if (EnCours || tache.Statut == JobState.EnAttente && tache.DebutLe is null)
            {
                ProgressEstimator2 progres = ecran.orchestrateur.GetProgress(tache);
                double minutes = TaskEstimator.GetTotalWorkTime(tache).TotalMinutes;
                // Progress comes from the estimator when there is one. Otherwise it is worked
                // minutes over planned minutes, capped at 0.95: 30 of 40 gives 0.75, and 50 of 40
                // gives 0.95. Without a positive plan it is 0.04.
                double avance = progres?.Valeur ?? (tache.MinutesPrevues is double prevues && prevues > 0 ? Math.Min(0.95, minutes / prevues) : 0.04);
                // With sansTransfert the strip height is 0, so the card is 70 pixels tall and the
                // text row moves up to Y + 16.
                int transfert = sansTransfert ? 0 : HauteurTransfert;
                Rectangle carte = new Rectangle(0, Y, largeurChat, transfert + 70);
                Remplir(carte, ProjectScreen.FondCarte, 14);
                DrawRoundedBorder(carte, ProjectScreen.Contour, 1, 14);
                if (!sansTransfert && EnCours && SceneRenderer2.ChargementEnBriques)
                    DrawScene(new Rectangle(16, Y + 10, largeurChat - 32, HauteurTransfert), tache.Id, avance, tache.DebutLe, true);
                else if (!sansTransfert)
                    DrawProgress(new Rectangle(16, Y + 10, largeurChat - 32, HauteurTransfert), StringResources.bWA() + tache.Id, avance, Palette2.Vert, tache.DebutLe, null, null);
                if (!sansTransfert && SceneRenderer2.WasDepartureFinished(tache.Id))
                    DrawSceneMark(new Rectangle(16, Y + 10, largeurChat - 32, HauteurTransfert), StringResources.bJC() + tache.Id, 0);

                int ligne = Y + 16 + transfert;
                string modele = ModelRouter.MatchNoteProvider(AppSettings.LoadSettings(), projet, tache);
                string etat = !EnCours
                    ? string.Format(Translator.Translate(StringResources.bWD()), modele)
                    : (string.Format(Translator.Translate(StringResources.bWd()), modele) + StringResources.GetString197()
                        + (minutes >= 1 ? $"{(int)minutes}{StringResources.bWE()}" : StringResources.GetString138())
                        + Translator.Translate(progres?.Libelle)).TrimEnd(' ', '·');

                // Links are placed right to left. Each DrawLink call returns the left edge where
                // the next link ends, and the status text is then limited to that edge less 24,
                // never below 80.
                int gauche = DrawLink(StringResources.bWb() + Translator.Translate(StringResources.Pv()), largeurChat - 16, ligne - 4, Palette2.Rouge, ReopenTask);
                bool relance = CanRestart();
                if (relance)
                    gauche = DrawLink(StringResources.bWe() + Translator.Translate(StringResources.bWF()), gauche, ligne - 4, Palette2.Rouge, RefreshView);
                if (EnCours)
                    gauche = DrawLink(StringResources.BLl() + Translator.Translate(StringResources.bWf()), gauche, ligne - 4, Palette2.Orange, PauseTaskNow);
                else if (relance)
                    gauche = DrawLink(StringResources.BLl() + Translator.Translate(StringResources.bWf()), gauche, ligne - 4, Palette2.Orange, StartTask);

                int largeur = Math.Max(80, gauche - 24);
                ligne += DrawText(etat, Fonts.Gras, ProjectScreen.VertClair, 16, ligne, largeur);
                if (progres?.DerniereAction is { Length: > 0 } action)
                    DrawText(TextFormatter.Truncate(action, 140), Fonts.Petite, Palette2.TexteDiscret, 16, ligne + 2, largeur);
                Y += carte.Height + 12;

                // A running task that has a journal also gets its own task list. It is drawn 12
                // pixels higher so that it joins the card above.
                if (EnCours && ecran.orchestrateur.GetJournal(tache) is not null)
                    Y = DrawTaskList([tache], Y - 12, largeurChat, false) + 4;
            }
            else if (tache.Statut == JobState.Arretee && tache.Resultat is not { Length: > 0 })
            {
                Rectangle carte = new Rectangle(0, Y, largeurChat, 64);
                Remplir(carte, ProjectScreen.FondCarte, 14);
                DrawRoundedBorder(carte, Palette2.Orange, 1, 14);
                int gauche = DrawLink(StringResources.bWb() + Translator.Translate(StringResources.Pv()), largeurChat - 16, Y + 16, Palette2.Rouge, OpenTaskView);
                if (CanRestart())
                    gauche = DrawLink(StringResources.bWe() + Translator.Translate(StringResources.bWF()), gauche, Y + 16, Palette2.Rouge, RefreshBoard);
                gauche = DrawLink(StringResources.fS() + Translator.Translate(StringResources.bvN()), gauche, Y + 16, Palette2.Vert, StartProjectTask);
                DrawText(Translator.Translate(StringResources.bWG()), Fonts.Gras, Palette2.Orange, 16, Y + 22, Math.Max(80, gauche - 24));
                Y += carte.Height + 12;
            }
            else if (fini && tache.Resultat is { Length: > 0 })
            {
                Rectangle carte = new Rectangle(0, Y, largeurChat, 70);
                Remplir(carte, ProjectScreen.FondCarte, 14);
                DrawRoundedBorder(carte, Palette2.Vert, 1, 14);
                DrawText(StringResources.gU() + Translator.Translate(StringResources.bWg()), Fonts.Gras, ProjectScreen.VertClair, 16, Y + 16, largeurChat - 32);
                Y += carte.Height + 12;
            }
            else if (tache.Resultat is { Length: > 0 } resultat)
                Y += DrawPartieSections(resultat, StringResources.bAf() + tache.Id + StringResources.bAG(), Y, largeurChat, tache.Statut is JobState.Terminee or JobState.AucunChangement or JobState.Appliquee, 0);
            else if (tache.Erreur is { Length: > 0 } erreur && tache.Statut == JobState.Echec)
            {
                // The error block uses the bvx author with red, so both its header and its body
                // text are drawn in red.
                Y += DrawBubble(TextNormalizer.Normalize(erreur), false, Y, largeurChat, StringResources.bvx(), Palette2.Rouge);
                DrawLink(StringResources.bWH() + Translator.Translate(StringResources.bWh()), largeurChat - 8, Y, Palette2.Vert, ResumeTask);
                Y += 44;
            }

            // Passing null as the timestamp draws the teams that have not yet been placed after
            // the exchanges.
            Y = DrawTeams(restants, null, Y, largeurChat);

            IReadOnlyList<string> messages = ecran.orchestrateur.GetSortedMessages(tache);
            for (int i = 0; i < messages.Count; i++)
            {
                // Each sorted message records its Y under the BDg key plus its index, and
                // ScrollToExchange looks these positions up.
                positionsPassages[StringResources.BDg() + i] = Y;
                Y += DrawExchangeRow(messages[i], Y, largeurChat, null, false);
            }

            // The third argument of DrawWaitCard is true when stopped, false when working or
            // planning, and null when idle. A departure card is drawn only when there is no wait
            // text.
            if (consigne is not null)
                Y = arretee ? DrawWaitCard(consigne, 0, Y, largeurChat, true) : travail || plan ? DrawWaitCard(consigne, 0, Y, largeurChat, false) : DrawWaitCard(consigne, 0, Y, largeurChat, null);
            else if (depart is not null)
                Y = DrawDepartureCard(ecran.orchestrateur, depart, 0, Y, largeurChat);

            if (messages.Count > 0)
                Y = DrawSendNowLink(0, Y, largeurChat, StopTask);

            // The task list and the groups are drawn only when ArePartsHidden, given the same
            // waiting or departure condition used above, returns false.
            if (!ArePartsHidden(passes, consigne is not null && !arretee && !travail && !plan || depart is not null))
            {
                Y = DrawTaskList(passes, Y, largeurChat, true);
                Y = DrawGroups(passes, Y, largeurChat);
            }

            return DrawIntentionChoice(Y, largeurChat) + 8;
        }

        /// <summary>
        /// Splits the tasks by time window, then by marker, and draws each window as a team header
        /// followed by a clickable summary line. Task cards appear only when the window's key is in
        /// deplies, and report sections appear once any task is finished.
        /// </summary>
        private int DrawGroups(List<Config2> tâches, int Y, int largeurChat)
        {
            foreach (List<Config2> équipe in TaskSummary.GroupByTimeWindow(tâches))
            {
                foreach ((string _, List<Config2> ordre) in TaskSummary.GroupByMarker(équipe))
                    Y = DrawTeam(ordre, Y, largeurChat);

                // The collapse key is built from the first task's Id, so each window keeps its
                // open or closed state across layouts as long as that first task stays first.
                string key = StringResources.bIi() + équipe[0].Id;
                bool ouverte = deplies.Contains(key);
                int indépendantes = équipe.Count(IsFinished);
                // The title shows an open or closed marker, the task count and the finished count,
                // and uses a plural resource when a count is greater than 1.
                string titre = $"{(ouverte ? StringResources.GI() : StringResources.bIJ())}{StringResources.GetString197()}{équipe.Count}{StringResources.GetString197()}{Translator.Translate(équipe.Count > 1 ? StringResources.BDk() : StringResources.BDK())}{StringResources.GetString314()}{indépendantes}{StringResources.GetString197()}{Translator.Translate(indépendantes > 1 ? StringResources.II() : StringResources.Ih())}";
                int h = DrawText(titre, Fonts.Petite, Palette2.TexteDiscret, 16, Y, largeurChat - 32);
                // The click zone spans the full width and extends 4 pixels above and below the
                // text so the line is easier to hit.
                ZoneClic(new Rectangle(0, Y - 4, largeurChat, h + 8), delegate
                {
                    ToggleCollapsed(key);
                });
                Y += h + 8;

                Dictionary<Config2, TaskSummary.TaskState> rôles = équipe.ToDictionary(u => u, GetTaskState);
                if (ouverte)
                    foreach (Config2 t in équipe)
                        Y = DrawTaskCard(t, rôles[t], 8, Y, largeurChat - 16);

                if (rôles.Values.Any(i => i.Fini))
                {
                    // The report is marked complete only when every task in the window is either
                    // finished or failed.
                    Y += 4 + DrawPartieSections(SessionReport.BuildResumeText(tache, équipe, rôles), $"{StringResources.bAf()}{équipe[0].Id}{StringResources.bAg()}", Y + 4, largeurChat, rôles.Values.All(r => r.Fini || r.Echec), 0);
                }
            }

            return Y;
        }

        /// <summary>
        /// Draws the header for one ordered team and returns the new Y. The position is recorded
        /// first, so it is stored even when there is no instruction and the method returns
        /// unchanged.
        /// </summary>
        private int DrawTeam(List<Config2> ordre, int Y, int largeurChat)
        {
            positionsEquipes[ordre[0].Id] = Y;

            string raison = TaskSummary.ExtractInstruction(ordre[0]);
            if (raison.Length == 0)
                return Y;

            HistoryBuilder.HistoryLine preparation = historique?.ParEquipe.GetValueOrDefault(ordre[0].Id);
            string titre = StringResources.GetString138();
            // A history line with no exchange is drawn as its own entry. With no history line, the
            // instruction is drawn only when TaskSummary.MatchesKey returns false. Every other
            // case adds a 6-pixel gap and a suffix, which carries the history number when a
            // history line exists.
            if (preparation is not null && preparation.Echange is null)
                Y = DrawExchangeEntry(preparation, null, preparation.Texte, preparation.Timestamp, Y, largeurChat, null);
            else if (preparation is null && !TaskSummary.MatchesKey(tache, raison))
                Y = DrawExchangeEntry(null, null, raison, ordre[0].CreeeLe, Y, largeurChat, null);
            else
            {
                Y += 6;
                titre = preparation is null
                    ? StringResources.GetString314() + Translator.Translate(StringResources.BMP())
                    : StringResources.GetString314() + Translator.Translate(StringResources.KA()) + StringResources.GetString197() + preparation.Numero;
            }

            string intro = HistoryBuilder.GetSoleOwnerNote(projet, tache, ordre);
            // A sole-owner note from HistoryBuilder replaces the default text. Otherwise the
            // wording depends on whether the team has one task or several, and the count appears
            // in the plural case.
            string texte = (intro ?? (ordre.Count == 1
                ? StringResources.awG() + Translator.Translate(StringResources.Ig()) + StringResources.GetString235() + Translator.Translate(StringResources.bIk())
                : StringResources.awG() + Translator.Translate(StringResources.Ig()) + StringResources.GetString235() + Translator.Translate(StringResources.bIj()) + StringResources.GetString197() + ordre.Count + StringResources.GetString197() + Translator.Translate(StringResources.bIK())))
                + titre;
            return Y + DrawText(texte, Fonts.Petite, Palette2.Bleu, 16, Y, largeurChat - 32) + 8;
        }

        /// <summary>
        /// Clears all recorded positions and the history. hautEchanges is set to -1 to mark that no
        /// exchange top is known, and ScrollToList checks for that before using it.
        /// </summary>
        private void ResetLayout()
        {
            positionsListe.Clear();
            positionsPassages.Clear();
            positionsEquipes.Clear();
            equipesPlacees.Clear();
            historique = null;
            hautEchanges = -1;
        }

        private void ScrollToOffset(int Y)
        {
            // Negative targets are clamped to 0. The control takes focus when it can, and an
            // EndScroll event is raised after scrolling so that scroll listeners see the move.
            Y = Math.Max(0, Y);
            if (!Focused && CanFocus)
                Focus();
            base.DefilerVers(Y);
            OnScroll(new ScrollEventArgs(ScrollEventType.EndScroll, Y));
        }

        /// <summary>
        /// If the exchange has no recorded position because it is hidden, toutVoir is switched on
        /// and the layout is rebuilt so the position gets recorded. toutVoir stays on afterwards.
        /// </summary>
        private void ScrollToExchange(string question)
        {
            if (!positionsPassages.ContainsKey(question) && !toutVoir)
            {
                toutVoir = true;
                base.RecomputeLayout();
                base.RefreshContent();
            }
            // The view scrolls to 8 pixels above the exchange. If it is still not found, the bJo
            // key for that question is toggled instead.
            if (positionsPassages.TryGetValue(question, out int Y))
                ScrollToOffset(Y - 8);
            else
                ToggleCollapsed(StringResources.bJo() + question);
        }

        /// <summary>
        /// Scrolls to 40 pixels above the team's list. Without a recorded list position it falls
        /// back to 8 pixels above the exchange top, or to the very top while hautEchanges is still
        /// -1.
        /// </summary>
        private void ScrollToList(string équipe) { if (positionsListe.TryGetValue(équipe, out int Y)) ScrollToOffset(Y - 40); else ScrollToOffset(hautEchanges >= 0 ? hautEchanges - 8 : 0); }
    }
}
