/*
 * Receives user messages for a task, along with a few queue, stop and improvement-cycle controls.
 * Submit runs a chain of guards and then does one of these: drops the message as an echo, sends it
 * to split or separate-task handling, queues it for RunTaskAsync, merges it into the instruction
 * of a task that has not started, or appends it as an exchange that reopens a finished task.
 * Submit shares the queuedMessages, aPartEnTri, canaux and enCours collections with the rest of
 * the partial class. After a run, OnClaudeFinished may create an improvement task, sized by
 * ComputeTurnsBudget and built by CreateImprovementTask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AiSelection;
using Animation;
using ClaudeRunner;
using Dashboard;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

sealed partial class TaskOrchestrator
{
    /// <summary>
    /// When bd, corrige or be is set, every routing branch below is skipped and the message goes
    /// straight into the task. bd also marks the resulting exchange as Auto, and corrige is the
    /// earlier exchange being corrected.
    /// </summary>
    public void Submit(Project az, Config2 ba, string bb, IReadOnlyList<string> bc, bool bd = false, Exchange2 corrige = null, bool be = false)
    {
        // Nothing is accepted while the task is in improvement mode.
        if (ba.EnAmelioration) return;
        bb = bb.Trim();
        // The echo check applies only to a plain message with no attachments and no correction. It
        // compares against the last non-Auto exchange, and only when that exchange also had no
        // attachments.
        if (!bd && bc.Count == 0 && corrige == null)
        {
            var dernier = ba.Echanges.LastOrDefault(e => !e.Auto);
            if (dernier != null && dernier.Message.Trim() == bb && dernier.Pieces.Count == 0 &&
                DateTimeOffset.Now - dernier.Timestamp < TimeSpan.FromMinutes(10)) return; // écho du même pi juste après l'avoir trié
        }
        // Mode prefixes are parsed only when the project's tab is open; otherwise bb is used as
        // typed.
        if (!bd && corrige == null && !be && Lookups.Instance.IsTabOpen(az))
        {
            var (duo, suite) = ParseMode(bb);
            // APart only diverts messages for a task that has already started or has exchanges. A
            // fresh task falls through and takes the message normally.
            if (duo == ApplyMode.APart && !ba.EnAmelioration && (ba.DebutLe is not null || ba.Echanges.Count > 0))
            {
                if (ShouldSplitReply(az, suite, ba))
                {
                    // The per-task queue list is created on first use. An identical pending text
                    // is dropped so the same message is never queued twice.
                    if (!queuedMessages.TryGetValue(ba, out var attente)) queuedMessages[ba] = attente = [];
                    if (attente.Any(p => p.Item1 == suite)) return;
                    attente.Add((suite, bc, DateTime.Now));
                    // This path passes true to RunTaskAsync and records the pair in aPartEnTri.
                    // The ordinary queued path passes false and records nothing.
                    aPartEnTri.Add((ba, suite));
                    Change?.Invoke();
                    RunTaskAsync(az, ba, suite, bc, true, null);
                    return;
                }
                SplitTaskInto(az, ba, suite, bc, StringResources.GetString6571());
                return;
            }
            // Suite replaces the message with its remainder and sets be, which switches off every
            // later routing check.
            if (duo == ApplyMode.Suite) { bb = suite; be = true; }
        }
        Config2 dedans = null;
        // dedans keeps the task the message arrived on while ba is swapped for the root. dedans is
        // handed to RunTaskAsync below.
        if (!bd && corrige == null && !be && IsSplitAllowed(az, ba, bb)) { dedans = ba; ba = FindRoot(az, ba); }
        // TrySeparateTask is only attempted when ShouldSplit is false, so the two routes never
        // both run for one message.
        if (!bd && corrige == null && !be && Lookups.Instance.IsTabOpen(az) && !ShouldSplit(az, ba, bb) &&
            TrySeparateTask(az, ba, bb, bc, true)) return;
        if (!bd && corrige == null && !be && ShouldSplit(az, ba, bb))
        {
            if (!queuedMessages.TryGetValue(ba, out var attente)) queuedMessages[ba] = attente = [];
            if (attente.Any(p => p.Item1 == bb)) return;
            attente.Add((bb, bc, DateTime.Now));
            Change?.Invoke();
            RunTaskAsync(az, ba, bb, bc, false, dedans);
            return;
        }
        // A task counts as new only if it is waiting or awaiting validation, has never started,
        // and has no exchanges.
        bool neuve = (ba.Statut == JobState.EnAttente || ba.Statut == JobState.AValider)
            && ba.DebutLe is null && ba.Echanges.Count == 0;
        if (neuve && corrige == null && !bd && QueueSplitMessage(ba, bb, bc)) return;
        if (neuve)
        {
            // Un corrigé de la consigne la remplace ; sinon le pi s'ajoute à la suite.
            ba.Consigne = corrige != null && corrige.Message.Trim() == ba.Consigne.Trim()
                ? bb
                : ba.Consigne.TrimEnd() + StringResources.GetString863() + bb;
            // Attachments already on the task are not added again.
            ba.Pieces.AddRange(bc.Where(p => !ba.Pieces.Contains(p)));
            ba.MinutesPrevues = null;
        }
        else
        {
            // Terminée : le travail redémarre avec le même texte.
            bool poursuit = ba.Statut is JobState.Terminee or JobState.Echec or JobState.AucunChangement or JobState.Appliquee;
            // The previous result and buttons are copied into the exchange here, before the reset
            // further down clears them. Moving this after that reset would lose them.
            var pi = new Exchange2
            {
                Message = bb,
                Pieces = bc.ToList(),
                CompteRenduAvant = poursuit ? ba.Resultat : null,
                Boutons = poursuit ? ba.Boutons.ToList() : [],
                Auto = bd,
                PendantTravail = !bd && IsRunning(ba),
                Corrige = corrige?.Message
            };
            // Remplace is set only when the corrected exchange belongs to this task.
            if (corrige is not null && ba.Echanges.Contains(corrige)) corrige.Remplace = true;
            ba.Echanges.Add(pi);
            // Un travail en cours a un canal : le pi va droit à la session en marche.
            if (pi.PendantTravail && canaux.TryGetValue(ba, out var canal) &&
                (pi.Pieces.Count == 0 || canal.AccesPieces) &&
                canal.Send(FormatReply(pi) + AttachmentHelper.BuildAttachmentHeader(pi.Pieces), bb))
                pi.EnvoyeLe = DateTimeOffset.Now;
            if (poursuit)
            {
                // The conclusion is stored from Bilan when it exists, otherwise from Resultat. It
                // must run before those fields are nulled.
                StoreConclusion(ba, ba.Bilan ?? ba.Resultat);
                ba.VersionLivree = null;
                ba.Resultat = ba.Bilan = ba.Erreur = ba.Version = null;
                ba.PourToi = []; ba.Propositions = []; ba.Boutons = [];
                ba.Idees = null;
                ba.FinLe = null;
                ba.Finie = false;
            }
            // A stopped task is also put back to waiting, even though it is not one of the
            // finished states.
            if (poursuit || ba.Statut == JobState.Arretee) ba.Statut = JobState.EnAttente;
            // Le pi se prépare, il ne démarre rien : le délai repartira de zéro au travail qui vient.
            if (!IsRunning(ba)) ba.MinutesPrevues = null;
        }
        // Un pi peut ajouter des chemins non mentionnés dans l'écriture du travail.
        foreach (var de in ModDependencyHelper.GetRelatedProjects(az, bb, ouverts))
            if (!ba.Concernes.Contains(de, StringComparer.OrdinalIgnoreCase)) ba.Concernes.Add(de);
        // Every path that reaches here ends with a single refresh; the early returns above handle
        // their own notification or none.
        RefreshAll();
    }

    /// <summary>
    /// Only tasks with an entry in enCours can be stopped. The task is added to arretsDemandes
    /// before cancelling, then the external process tied to its journal is stopped.
    /// </summary>
    public void StopTask(Config2 az)
    {
        if (!enCours.TryGetValue(az, out var de)) return;
        arretsDemandes.Add(az);
        de.Cancel();
        ClaudeRunner2.StopRunningProcess(az.Journal);
    }

    public void ToggleQueue(Project az)
    {
        az.FileActive = !az.FileActive;
        RefreshAll();
    }

    /// <summary>
    /// Already active is a no-op. Unlike ToggleQueue, this raises an event but does not call
    /// RefreshAll.
    /// </summary>
    public void EnableQueue(Project az)
    {
        if (az.FileActive) return;
        az.FileActive = true;
        Evenement?.Invoke(StringResources.GetString608() + az.Nom + StringResources.GetString6574());
    }

    /// <summary>
    /// The given task is stopped even when the queue is already disabled; the early return only
    /// skips the state change and event.
    /// </summary>
    public void DisableQueue(Project az, Config2 tache)
    {
        if (tache != null) StopTask(tache);
        if (!az.FileActive) return;
        az.FileActive = false;
        RefreshAll();
        Evenement?.Invoke(StringResources.GetString6575() + az.Nom + StringResources.GetString6576());
    }

    /// <summary>
    /// Clears the pause reason and resume time along with the status, so the task is no longer held
    /// back.
    /// </summary>
    public void ResetTask(Config2 tache)
    {
        tache.Statut = JobState.EnAttente;
        tache.RepriseApres = null;
        tache.RaisonPause = null;
        RefreshAll();
    }

    /// <summary>
    /// At most the first 8 entries of ba are listed. An empty list uses a different fragment in
    /// place of the list.
    /// </summary>
    private static string BuildPrompt(string az, IReadOnlyList<string> ba)
        => StringResources.GetString6577() + (ba.Count > 0
            ? StringResources.GetString262() + string.Join(StringResources.GetString366(), ba.Take(8)) + StringResources.GetString381()
            : StringResources.GetString138()) + StringResources.GetString6578() + az + StringResources.GetString6579();

    /// <summary>
    /// An improvement is started only if all of these hold: auto-improvement is on and not cut, the
    /// module is allowed, the run had no error, and the finished task is not itself an improvement.
    /// The task must also have changed at least 3 files, and no task in the project may already be
    /// improving.
    /// </summary>
    private void OnClaudeFinished(Project az, Config2 ba, SuiviClaude.FinClaude bb)
    {
        if (!az.AmeliorationAutomatique || az.AmeliorationCoupee || !ModuleRegistry.IsModuleAllowed(StringResources.GetString3447())
            || bb.Erreur || ba.Amelioration != null || ba.FichiersModifies < 3
            || az.Taches.Any(de => de.EnAmelioration)) return;
        bool latent = Autonomy.IsLedgerMode(az, settingsProvider());
        var (ee, ff, _) = ComputeTurnsBudget(az, latent, az.AmeliorationPortee);
        // For any scope other than the GetString276 one, the improvement targets this task alone.
        // Its reference is the title plus the instruction truncated to 3000 characters, and it
        // uses the task's last files or an empty list.
        if (az.AmeliorationPortee != StringResources.GetString276())
        {
            DerniersFichiers.TryGetValue(ba.Id, out var files);
            string reference = StringResources.GetString2176() + ba.Titre + StringResources.GetString1055()
                + TextFormatter.Truncate(ba.Consigne.Trim(), 3000);
            CreateImprovementTask(az, reference, az.AmeliorationSeuil, ee, ff, files ?? [], false);
            Evenement?.Invoke(az.Nom + StringResources.GetString2969() + ba.Titre + StringResources.GetString6580()
                + TextFormatter.Pluralize(ee, StringResources.GetString3373()) + StringResources.GetString6581()
                + (latent ? StringResources.GetString6582() : StringResources.GetString138()) + StringResources.GetString6583());
            return;
        }
        // Looks at the most recently created improvement task. If it finished, or lacking FinLe
        // was created, under two hours ago, no new one is made.
        var hh = az.Taches.Where(de => de.Amelioration != null).OrderBy(de => de.CreeeLe).LastOrDefault();
        if (hh != null && DateTimeOffset.Now - (hh.FinLe ?? hh.CreeeLe) < TimeSpan.FromHours(2)) return;
        var bi = hh?.Amelioration;
        string quoi;
        // A previous reference is reused only if it had text and no file list. Otherwise the
        // project description and the oldest non-improvement instruction are joined, with blanks
        // skipped.
        if (bi is { Reference.Length: > 0 } quoique && quoique.Fichiers is null)
        {
            quoi = quoique.Reference;
        }
        else
        {
            quoi = string.Join(StringResources.GetString274(), new[] { az.Description,
                az.Taches.OrderBy(de => de.CreeeLe).FirstOrDefault(de => de.Amelioration == null)?.Consigne }
                .Where(de => !string.IsNullOrWhiteSpace(de)));
        }
        // With no description and no usable instruction, nothing is created.
        if (quoi.Trim().Length == 0)
        {
            return;
        }
        CreateImprovementTask(az, quoi, az.AmeliorationSeuil, ee, ff, null, false);
        Evenement?.Invoke(az.Nom + StringResources.GetString2969() + ba.Titre + StringResources.GetString6584()
            + ff.ToString(StringResources.GetString236()) + StringResources.GetString6585());
    }

    /// <summary>
    /// In manual mode the stored turns, floored at 1, and budget are returned. In automatic mode a
    /// level (cran) is set from waiting improvement tasks: 2 at 20 or more, 1 at 6 or more. Usage
    /// can lower it, and latent mode lowers it by one more. Example: 7 waiting tasks at 80% usage
    /// with the GetString276 scope gives cran 1, cut to 0, so 2 turns and budget 10.
    /// </summary>
    public static (int tours, double budget, string dit) ComputeTurnsBudget(Project az,
        bool latent, string portee, bool? automatique = null, int? maxTours = null, double? budgetJ = null)
    {
        if (!(automatique ?? az.AmeliorationAuto)) return (Math.Max(1, maxTours ?? az.AmeliorationTours), budgetJ ?? az.AmeliorationBudget, StringResources.GetString6586());
        var travailleurs = az.Taches.Count(t => t.Amelioration != null && t.Statut == JobState.EnAttente);
        int cran = travailleurs >= 20 ? 2 : travailleurs >= 6 ? 1 : 0;
        var pourquoi = new List<string>
        {
            travailleurs >= 20 ? StringResources.GetString6590() + travailleurs + StringResources.GetString6589()
            : travailleurs >= 6 ? StringResources.GetString6588() + travailleurs + StringResources.GetString6589()
            : StringResources.GetString6587()
        };
        var marge = EffortDialog.Mesure();
        // Only active windows count, and the larger of the five-hour and seven-day percentages is
        // used.
        var pris = Math.Max(marge?.CinqHeures?.Active == true ? marge.CinqHeures.Pourcentage : 0d,
            marge?.SeptJours?.Active == true ? marge.SeptJours.Pourcentage : 0d);
        if (pris >= 90) { cran = 0; pourquoi.Add(StringResources.GetString6591()); }
        else if (pris >= 75) { cran = Math.Max(0, cran - 1); pourquoi.Add(StringResources.GetString6592()); }
        else pourquoi.Add(StringResources.GetString6593());
        if (latent && cran > 0) { cran--; pourquoi.Add(StringResources.GetString6594()); }
        int tours = (portee == StringResources.GetString276() ? 2 : 1) + cran;
        return (tours, 10 * (1 + cran), string.Join(StringResources.GetString366(), pourquoi));
    }

    /// <summary>
    /// With be true the threshold, turns and budget are saved on the project, and the improvement
    /// is marked non-automatic. Turns of 0 or less are described through ToursPlafond. Turns and
    /// budget are clamped at zero.
    /// </summary>
    public Config2 CreateImprovementTask(Project az, string ba, int bb, int bc, double bd,
        List<string> fichiers = null, bool be = true)
    {
        if (be)
        {
            az.AmeliorationSeuil = bb;
            az.AmeliorationTours = bc;
            az.AmeliorationBudget = bd;
        }
        string plafond = bc > 0
            ? TextFormatter.Pluralize(bc, StringResources.GetString1272()) + StringResources.GetString6581()
            : StringResources.GetString6595() + ToursPlafond + StringResources.GetString6596();
        var am = new Improvement { Reference = ba.Trim(), Fichiers = fichiers, Seuil = bb, ToursMax = Math.Max(0, bc), Budget = Math.Max(0, bd), Automatique = !be };
        var ah = new Config2
        {
            Consigne = StringResources.GetString6597() + bb + StringResources.GetString6598() + plafond
                + StringResources.GetString6599() + DescribeBudget(am) + StringResources.GetString6600()
                + (fichiers is null ? StringResources.GetString6602() + ba.Trim() : StringResources.GetString6601() + ba.Trim()),
            Amelioration = am,
        };
        az.Taches.Add(ah);
        Evenement?.Invoke(az.Nom + StringResources.GetString6603() + bb + StringResources.GetString6604()
            + plafond + StringResources.GetString6599() + DescribeBudget(am) + StringResources.GetString1096());
        RefreshAll();
        return ah;
    }

    public void ResumeImprovement(Project az, Config2 ba)
    {
        var am = ba.Amelioration;
        // Resumes only a task that is in improvement mode and currently paused.
        if (am is null || am.Pause is null || !ba.EnAmelioration) return;
        am.Pause = null;
        Evenement?.Invoke(az.Nom + StringResources.GetString6605() + am.TexteTour + StringResources.GetString6599() + DescribeBudget(am) + StringResources.GetString1096());
        RefreshAll();
    }

    private static string DescribeBudget(Improvement az)
    {
        // The negated comparison sends zero, negative and NaN budgets to the no-budget text.
        if (!(az.Budget > 0)) return StringResources.GetString3482();
        return az.Budget.ToString(StringResources.GetString236()) + StringResources.GetString1639();
    }

    private static string DescribeVersion(Attempt version)
    {
        // A null version or a missing score yields the empty fragment.
        if (version?.Score is not int score) return StringResources.GetString138();
        return StringResources.GetString262() + score + StringResources.GetString6606();
    }

    /// <summary>
    /// A null result means the budget is unset or not yet reached. Any string is the message for
    /// having reached it.
    /// </summary>
    private string CheckBudget(Improvement az, Config2 ba)
    {
        if (az.Budget <= 0) return null;
        double pris = GetUsagePercent(ba, settingsProvider());
        if (!(pris >= az.Budget)) return null;
        return StringResources.GetString6607() + pris.ToString(StringResources.GetString236()) + StringResources.GetString6608()
            + az.Budget.ToString(StringResources.GetString236()) + StringResources.GetString6609();
    }

    /// <summary>
    /// A null Fichiers selects the whole-project wording in both places. Any list, even an empty
    /// one, selects the other wording.
    /// </summary>
    private static string DescribeImprovement(Project az, Improvement ba)
        => StringResources.GetString6610() + (ba.Fichiers == null ? StringResources.GetString6612() : StringResources.GetString6611())
           + StringResources.GetString6613() + az.Dossier + StringResources.GetString6614()
           + (ba.Fichiers == null ? StringResources.GetString6616() : StringResources.GetString6615());
}
