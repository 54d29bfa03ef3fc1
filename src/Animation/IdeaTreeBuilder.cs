using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AiSelection;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Patterns;
using Resources;

namespace Animation;

/// <summary>Dessine l'arbre des idées d'un projet, à partir de ses tâches.</summary>
internal static class IdeaTreeBuilder
{
    private static readonly Dictionary<Project, (DateTimeOffset debut, double dureeEstimee, string moteur)> enCours = new();

    private static readonly HashSet<Project> aRefaire = new();

    private static bool rattrapage; // le premier passage remet à niveau les arbres des sessions précédentes

    public static event Action<Project>? Change;

    public static bool IsRunning(Project projet) // une sonde est-elle en cours pour ce projet ?
      => enCours.ContainsKey(projet);

    public static string GetRunningText(Project projet) // le moteur de la sonde en cours
      => enCours.TryGetValue(projet, out var s) ? s.moteur : ModelRouter.ProviderDisplayName(AiProvider.Claude);

    public static (double fraction, TimeSpan reste)? GetProgressEstimate(Project projet) // avancement estimé et temps restant d'une sonde
    {
        if (!enCours.TryGetValue(projet, out var s)) return null;
        var ecoule = (DateTimeOffset.Now - s.debut).TotalSeconds;
        // Asymptotic curve: after ecoule equal to the estimate, 1 - e^-1.6 gives about 0.80, so
        // the bar keeps moving even when the estimate is exceeded; the cap of 0.97 keeps it from
        // ever showing complete before the probe returns.
        var fraction = 1 - Math.Exp(-1.6 * ecoule / s.dureeEstimee); // monte vite, plafonne un cran avant la fin
        return (Math.Min(0.97, fraction), TimeSpan.FromSeconds(Math.Max(0, s.dureeEstimee - ecoule)));
    }

    public static string BuildFingerprint(Project p) // l'empreinte des tâches visibles
      => string.Join(StringResources.GetString296(), p.TachesVisibles.Select(t => $"{t.Id}{(int)t.Statut}{t.Echanges.Count}"));

    public static bool HasSubstantialWork(Project p) // y a-t-il quelque chose à ranger ?
      => p.TachesVisibles.Count() >= 2 || p.TachesVisibles.Any(t => t.Echanges.Count(x => !x.Auto) >= 3);

    public static List<Config2> GetUnseenTasks(Project p) // les tâches visibles hors attente, pas encore relues dans l'arbre
      => [.. p.TachesVisibles.Where(t => t.Statut is not (JobState.EnAttente or JobState.AttenteReset or JobState.AValider)
          && (!p.ArbreVus.TryGetValue(t.Id, out int vus) || vus < t.Echanges.Count))]; // nouveaux échanges

    public static bool IsUpToDate(Project p) // l'arbre existant couvre-t-il toutes les tâches actuelles ?
      => p.Arbre.Count > 0 && GetUnseenTasks(p).Count == 0;

    private static void MarkSeen(Project p, IEnumerable<Config2> taches) // marque ces tâches comme relues dans l'arbre
    {
        foreach (var t in taches) p.ArbreVus[t.Id] = t.Echanges.Count;
    }

    public static bool ApplyIdeaLines(Project p, Config2 t, IReadOnlyList<string> lignes) // rangements signalés par le flux d'une tâche en cours
    {
        // Ideas placed from a running task's stream mark the task seen, so the next full pass does
        // not file the same exchanges a second time.
        int n = 0; // s'il y en a, l'empreinte des tâches ne bouge pas, donc pas de nouveau passage
        foreach (var ligne in lignes)
        {
            var cols = ligne.Split('|').Select(s => s.Trim().Trim('«', '»', '"', ' ')).ToArray();
            // A line needs at least a branch and an idea name, both non-empty after trimming
            // quotes and guillemets; anything else is ignored.
            if (cols.Length < 2 || cols[0] == StringResources.GetString138() || cols[1] == StringResources.GetString138()) continue;
            // Unknown states fall back to the default state instead of being stored as free text.
            var etat = cols.Length > 2 && Etats.Contains(cols[2].ToLowerInvariant().Replace(' ', '_'))
                ? cols[2].ToLowerInvariant().Replace(' ', '_') : StringResources.GetString295();
            // The message reference points to the last exchange of the task, the one being
            // streamed.
            PlaceIdea(p, cols[0], new() { Court = TextFormatter.Truncate(cols[1], 28), Titre = TextFormatter.Truncate(cols[1], 70), Resume = cols.Length > 3 ? TextFormatter.Truncate(cols[3], 220) : StringResources.GetString138(), Etat = etat, Taches = [t.Id], Messages = [t.Id + StringResources.GetString297() + (t.Echanges.Count - 1)] });
            n++;
        }
        if (n == 0) return false;
        MarkSeen(p, new DescendantSource<Config2>(t)); // pour ne pas la ranger deux fois au prochain passage
        ConsolidateTree(p);
        Change?.Invoke(p);
        return true;
    }

    // ---- rattacher un nom de branche écrit à la main au nom de l'idée déjà dans l'arbre ----

    private static string Compact(string s) // juste les lettres et chiffres, en minuscules
      => new([.. s.ToLowerInvariant().Where(char.IsLetterOrDigit)]);

    private static readonly HashSet<string> MotsVides = new()
    {
        StringResources.GetString332(), StringResources.GetString333(), StringResources.GetString334(), StringResources.GetString335(),
        StringResources.GetString336(), StringResources.GetString337(), StringResources.GetString338(), StringResources.GetString339(),
        StringResources.GetString340(), StringResources.GetString341(), StringResources.GetString342(), StringResources.GetString343(),
        StringResources.GetString344(), StringResources.GetString345(), StringResources.GetString346(), StringResources.GetString347(),
        StringResources.GetString348(), StringResources.GetString349(), StringResources.GetString350(), StringResources.GetString351(),
        StringResources.GetString352(), StringResources.GetString353(), StringResources.DV()
    };

    private static HashSet<string> UsefulWords(string s) // les mots utiles (accents retirés, mots vides retirés)
      => [.. Regex.Matches(new([.. s.ToLowerInvariant().Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)]), StringResources.GetString298())
          .Cast<Match>().Select(m => m.Value).Where(m => !MotsVides.Contains(m))];

    private static bool SameWords(string premier, string second, int accord = 2)
    {
        // Equal compacted texts count as the same, except when both compact to the empty marker,
        // so two titles made only of punctuation never merge.
        if (Compact(premier) == Compact(second)) return Compact(premier) != StringResources.GetString138();
        var ma = UsefulWords(premier); var mb = UsefulWords(second);
        var (petit, grand) = ma.Count <= mb.Count ? (ma, mb) : (mb, ma);
        // The smaller word set must hold at least accord words and be fully contained in the
        // larger one; "a b" vs "a b c" matches with accord 2, "a" vs "a b" never does.
        return petit.Count >= accord && petit.IsSubsetOf(grand); // au moins "accord" mots, tous repris par l'autre
    }

    private static bool SameIdea(TaskNode un, TaskNode autre, int accord = 2) // mots en commun entre l'un et l'autre
    {
        if (SameWords(un.Titre, autre.Titre, accord)) return true;
        // Short labels ending in an ellipsis were cut off, so they are skipped rather than
        // compared as if complete.
        if (IsMeaningfulText(un.Court) && SameWords(un.Court, autre.Titre, accord)) return true;
        if (IsMeaningfulText(autre.Court) && SameWords(un.Titre, autre.Court, accord)) return true;
        return IsMeaningfulText(un.Court) && IsMeaningfulText(autre.Court) && SameWords(un.Court, autre.Court, accord);
    }

    public static bool ConsolidateTree(Project p) // fusionne les idées en double et recale leur état sur celui des tâches
    {
        var taches = p.Taches.GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First());
        bool touche = false;
        for (int i = 0; i < p.Arbre.Count; i++)
            for (int k = p.Arbre.Count - 1; k > i; k--)
                if (SameIdea(p.Arbre[i], p.Arbre[k])) { var (garde, doublon) = p.Arbre[i].Enfants.Count >= p.Arbre[k].Enfants.Count ? (p.Arbre[i], p.Arbre[k]) : (p.Arbre[k], p.Arbre[i]); Merge(garde, doublon); p.Arbre[i] = garde; p.Arbre.RemoveAt(k); touche = true; } // la branche la plus riche garde le nom et reprend le reste
        foreach (var b in p.Arbre) // la même idée un cran plus bas, même grande branche
            for (int i = 0; i < b.Enfants.Count; i++)
                for (int k = b.Enfants.Count - 1; k > i; k--)
                    if (SameIdea(b.Enfants[i], b.Enfants[k], 3)) { Merge(b.Enfants[i], b.Enfants[k]); b.Enfants.RemoveAt(k); touche = true; } // même noms, reprise du reste comprise
        // Only leaf ideas whose state matches this value are recomputed from their tasks; branches
        // with children get their state from the pass below.
        foreach (var j in p.Arbre.SelectMany(j => j.Enfants.Prepend(j)).Where(j => j.Etat == StringResources.GetString301() && j.Enfants.Count == 0)) // état dessiné d'après les faits
        {
            var actifs = j.Taches.Select(taches.GetValueOrDefault).OfType<Config2>().ToList();
            // A task still waiting, running or awaiting validation leaves the idea as it is until
            // the task settles.
            if (actifs.Any(t => t.Statut is JobState.EnAttente or JobState.EnCours or JobState.AttenteReset or JobState.AValider)) continue;
            // With no known task the idea falls back to the state of GetString300; otherwise the
            // most recently finished task (creation time if never finished) decides between failed
            // and done.
            j.Etat = actifs.Count == 0 ? StringResources.GetString300() : actifs.OrderByDescending(t => t.FinLe ?? t.CreeeLe).First().Statut == JobState.Echec ? StringResources.GetString299() : StringResources.GetString295();
            touche = true;
        }
        // Branch states are only recomputed when something in this pass changed, so a state set by
        // hand or by the model survives an idle consolidation.
        if (touche) // l'état des grandes branches en découle : une sous-idée en cours → en cours, tout fini → fini
            foreach (var g in p.Arbre.Where(g => g.Enfants.Count > 0))
            {
                g.Etat = g.Enfants.Any(j => j.Etat == StringResources.GetString301()) ? StringResources.GetString301()
                    : g.Enfants.All(j => j.Etat == StringResources.GetString295() || j.Etat == StringResources.Dv()) ? StringResources.GetString295()
                    : g.Etat == StringResources.GetString301() ? StringResources.GetString300() : g.Etat; // plus personne en cours mais pas tout terminé
            }
        return touche;
    }

    private static void Merge(TaskNode garde, TaskNode doublon) // reprend dans l'idée gardée les tâches, messages et enfants de sa double
    {
        foreach (var enfant in doublon.Enfants)
        {
            var mien = garde.Enfants.FirstOrDefault(e => SameWords(e.Titre, enfant.Titre, 3));
            // Recursive: children that match at three words are folded together at every depth
            // instead of being duplicated under the kept node.
            if (mien != null) Merge(mien, enfant); // la même idée écrite deux fois : rassemblée aussi à ce niveau
            else garde.Enfants.Add(enfant);
        }
        foreach (var t in doublon.Taches.Where(t => !garde.Taches.Contains(t))) garde.Taches.Add(t);
        foreach (var m in doublon.Messages.Where(m => !garde.Messages.Contains(m))) garde.Messages.Add(m);
        if (garde.Resume == StringResources.GetString138()) garde.Resume = doublon.Resume;
        // A done duplicate always wins; otherwise the kept node only takes the duplicate's state
        // when its own is the GetString300 state and the duplicate's is not.
        if (doublon.Etat == StringResources.GetString295() || (garde.Etat == StringResources.GetString300() && doublon.Etat != StringResources.GetString300())) garde.Etat = doublon.Etat; // fini l'emporte
    }

    public static void AddIdea(Project p, string nomBranche, TaskNode idee) // range une idée puis prévient l'affichage
    {
        PlaceIdea(p, nomBranche, idee);
        Change?.Invoke(p);
    }

    private static void PlaceIdea(Project p, string nomBranche, TaskNode idee)
    {
        // Exact match on compacted title or short label first, then a looser two-word match; only
        // if both fail is a new branch created, taking the idea's state and summary.
        var branche = p.Arbre.FirstOrDefault(j => Compact(j.Titre) == Compact(nomBranche) || Compact(j.Court) == Compact(nomBranche))
                      ?? p.Arbre.FirstOrDefault(j => SameWords(j.Titre, nomBranche, 2)); // "Titre : détail" rattache à sa branche
        branche ??= new TaskNode { Court = TextFormatter.Truncate(nomBranche, 28), Titre = TextFormatter.Truncate(nomBranche, 70), Etat = idee.Etat, Resume = idee.Resume };
        if (!p.Arbre.Contains(branche)) p.Arbre.Add(branche);
        var meme = branche.Enfants.FirstOrDefault(j => Compact(j.Titre) == Compact(idee.Titre) || Compact(j.Court) == Compact(idee.Court))
                   ?? branche.Enfants.FirstOrDefault(j => SameWords(j.Titre, idee.Titre, 3)); // reprise du même thème
        if (meme == null) branche.Enfants.Add(idee);
        else
        {
            // A repeated idea takes the newer state outright; its summary is replaced only when
            // the new one is non-empty.
            meme.Etat = idee.Etat;
            if (idee.Resume != StringResources.GetString138()) meme.Resume = idee.Resume;
            foreach (var t in idee.Taches.Where(t => !meme.Taches.Contains(t))) meme.Taches.Add(t);
            foreach (var m in idee.Messages.Where(m => !meme.Messages.Contains(m))) meme.Messages.Add(m);
        }
        foreach (var t in idee.Taches.Where(t => !branche.Taches.Contains(t))) branche.Taches.Add(t);
        // Other states (such as dropped or failed) on a new idea leave the branch state untouched.
        if (idee.Etat == StringResources.GetString301() || idee.Etat == StringResources.GetString295() || idee.Etat == StringResources.GetString300()) // l'état de la branche va avec ses idées
            branche.Etat = branche.Enfants.Any(j => j.Etat == StringResources.GetString301()) ? StringResources.GetString301()
                : branche.Enfants.All(j => j.Etat == StringResources.GetString295() || j.Etat == StringResources.Dv()) ? StringResources.GetString295() : branche.Etat;
    }

    public static async Task UpdateProjectAsync(Project projet, AppSettings config, Action sauver, bool complet = false) // remet l'arbre à jour
    {
        if (!HasSubstantialWork(projet)) return; // rien à ranger sur ce projet
        var nouvelles = GetUnseenTasks(projet);
        var toutRefaire = complet || projet.Arbre.Count == 0;
        if (!toutRefaire && nouvelles.Count == 0) return; // rien de neuf depuis le dernier passage
        // Only one probe per project at a time; a request that arrives meanwhile is remembered in
        // aRefaire and replayed after the running one ends, so nothing is lost and no second call
        // overlaps.
        if (enCours.ContainsKey(projet)) { aRefaire.Add(projet); return; } // une sonde en cours, à reprendre dès qu'elle finit
        var triees = toutRefaire ? projet.TachesVisibles.ToList() : nouvelles;

        var prompt = BuildPrompt(projet, triees, toutRefaire);
        // Estimated duration grows with the prompt: 12 s plus one second per 240 characters, held
        // between 15 and 300 s. A 24000-character prompt gives 112 s.
        enCours[projet] = (DateTimeOffset.Now, Math.Clamp(12 + prompt.Length / 240.0, 15, 300), ContextResolver.GetLabel(config, projet));
        Change?.Invoke(projet);
        try
        {
            if (toutRefaire)
            {
                var reponse = await ExtractIdeasAsync(projet, prompt);
                if (reponse is { Count: > 0 })
                {
                    projet.Arbre = reponse;
                    MarkSeen(projet, triees); // le bouton de l'arbre ne propose plus ces tâches ni leurs échanges
                    sauver();
                }
            }
            else if (await AddIdeasAsync(projet, prompt))
            {
                MarkSeen(projet, triees);
                sauver();
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or IOException
            or TaskCanceledException or JsonException or System.ComponentModel.Win32Exception)
        {
            ErrorReporter.Report(ex, false); // réseau, processus ou réponse malformée
        }
        finally
        {
            // Always cleared, even on an exception that is not caught here, so IsRunning never
            // stays stuck at true for the project.
            enCours.Remove(projet);
            Change?.Invoke(projet);
        }
        // Replay happens after finally has removed the project from enCours, otherwise the nested
        // call would see itself as running and queue again. The replay is never a full rebuild,
        // even if the first call was.
        if (aRefaire.Remove(projet) && !IsUpToDate(projet)) await UpdateProjectAsync(projet, config, sauver); // des tâches sont arrivées entre-temps

        async Task<List<TaskNode>?> ExtractIdeasAsync(Project p, string texte) // l'arbre entier, refait d'après toutes les tâches
        {
            var reponse = await ContextResolver.GenerateAsync(config, StringResources.CgC(), texte, 4000, p, null, false, null, null, true);
            // A reply without a braced JSON object, or without the expected array, leaves the tree
            // unchanged and the tasks unseen so they are retried later.
            if (ExtractJson(reponse) is not { } document
                || !document.TryGetProperty(StringResources.aqi(), out var idees) || idees.ValueKind != JsonValueKind.Array) return null;
            return ParseIdeas(idees, p.TachesVisibles.Select(t => t.Id).ToHashSet(), 0);
        }

        async Task<bool> AddIdeasAsync(Project p, string texte) // rattache le nouveau aux branches existantes
        {
            var reponse = await ContextResolver.GenerateAsync(config, StringResources.Cga(), texte, 1500, p, null, false, null, null, true);
            if (ExtractJson(reponse) is not { } document
                || !document.TryGetProperty(StringResources.CgB(), out var ajouts) || ajouts.ValueKind != JsonValueKind.Array) return false;
            var connues = p.TachesVisibles.Select(t => t.Id).ToHashSet();
            // At most ten additions are taken per reply; each is wrapped before parsing so
            // ParseIdeas sees an array, and level 2 keeps it from reading children.
            foreach (var ajout in ajouts.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object).Take(10))
            {
                var idee = ParseIdeas(JsonDocument.Parse(StringResources.QV() + ajout.GetRawText() + StringResources.he()).RootElement, connues, 2).FirstOrDefault();
                if (idee == null) continue;
                if (Texte(StringResources.Cgb()) is { Length: > 0 } nom) PlaceIdea(p, nom, idee);

                string Texte(string cle) // la valeur texte d'une clé de l'ajout
                    => ajout.TryGetProperty(cle, out var valeur) && valeur.ValueKind == JsonValueKind.String ? valeur.GetString()!.Trim() : StringResources.GetString138();
            }
            // Returns true whenever the array was present, even if no addition could be placed, so
            // the sent tasks are still marked seen.
            return true;
        }
    }

    private static JsonElement? ExtractJson(string texte) // la réponse sous forme de document, d'après les accolades
    {
        var debut = texte.IndexOf('{');
        var fin = texte.LastIndexOf('}');
        // Takes the span from the first opening to the last closing brace, which tolerates prose
        // around the JSON. Malformed content throws JsonException, caught by the caller.
        if (debut < 0 || fin <= debut) return null;
        using var document = JsonDocument.Parse(texte[debut..(fin + 1)]);
        // Cloned because the document is disposed when the method returns.
        return document.RootElement.Clone();
    }

    // ---- le rattrapage : les arbres remis à jour d'un coup, projet par projet ----

    /// <summary>Remet les arbres à jour un par un, une seule fois par session : un passage par projet,
    /// avec une pause entre deux pour que les sondes ne partent pas toutes en même temps.</summary>
    public static async Task UpdateAllProjectsAsync(IEnumerable<Project> projets, Func<AppSettings> config, Action sauver)
    {
        // Set before the first await, so a second call during the 45-second delay returns at once;
        // the catch-up runs once per process.
        if (rattrapage) return;
        rattrapage = true;
        await Task.Delay(TimeSpan.FromSeconds(45));
        // ToList freezes the order and the set before the awaits, so changes to the source during
        // the loop do not affect this pass.
        foreach (var p in projets.OrderBy(e => e.OngletFerme).ToList()) // les onglets ouverts passent en premier
        {
            // A tree that exists and has a signature but no seen counters is treated as fully
            // reviewed, so the catch-up pass does not resend every old task.
            if (p.Arbre.Count > 0 && p.ArbreVus.Count == 0 && p.SignatureArbre != null)
                MarkSeen(p, p.TachesVisibles); // arbre fait avant le repère de relecture : ses tâches comptent comme relues
            if (!HasSubstantialWork(p) || IsUpToDate(p)) continue; // rien à voir, ou l'arbre est à jour
            await UpdateProjectAsync(p, config(), sauver);
            await Task.Delay(4000); // une pause entre deux projets
        }
    }

    /// <summary>Ce que l'arbre contient déjà : ses branches et les idées encore ouvertes.</summary>
    public static string BuildTreeSummary(Project p)
    {
        var branches = p.Arbre.Select(j => j.Titre).Where(s => s != StringResources.GetString138()).Take(25).ToList();
        var sous = p.Arbre.SelectMany(j => j.Enfants.Select(e => (j.Titre, e))).Where(x => x.e.Etat == StringResources.GetString301() || x.e.Etat == StringResources.GetString300()).Take(12)
                    .Select(x => $"{x.Titre}{StringResources.fm()}{x.e.Titre}{StringResources.GetString262()}{x.e.Etat}{StringResources.di()}").ToList();
        return StringResources.GetString302() + (branches.Count > 0 ? StringResources.GetString304() + string.Join(StringResources.GetString305(), branches) + StringResources.GetString306() : StringResources.GetString303())
                        + (sous.Count > 0 ? StringResources.GetString307() + string.Join(StringResources.GetString305(), sous) + StringResources.GetString308() : StringResources.GetString138());
    }

    private static string BuildPrompt(Project projet, List<Config2> taches, bool complet) // les tâches du projet, dans l'ordre
    {
        var s = new StringBuilder(StringResources.GetString309() + projet.Nom + StringResources.GetString242());
        if (projet.Description is { Length: > 0 } resume) s.AppendLine(StringResources.GetString310() + TextFormatter.Truncate(resume.Trim(), 400));
        if (!complet) // un simple ajout : l'arbre actuel d'abord, pour y rattacher le nouveau
        {
            s.AppendLine(StringResources.GetString311());
            foreach (var j in projet.Arbre) s.AppendLine(StringResources.GetString288() + j.Titre + StringResources.GetString235() + string.Join(StringResources.GetString305(), j.Enfants.Select(e => e.Titre).Take(8)));
            s.AppendLine(StringResources.GetString312());
        }
        foreach (var t in taches)
        {
            s.AppendLine();
            s.AppendLine(StringResources.GetString313() + t.Id + StringResources.GetString314() + t.CreeeLe.ToLocalTime().ToString(StringResources.GetString315()) + StringResources.GetString314() + t.Statut + (t.Parent != null ? StringResources.GetString316() + t.Parent : StringResources.GetString138()));
            // For a task already partly seen, the instruction is skipped and the exchange loop
            // starts at the seen count, so only new exchanges are sent.
            var deja = complet ? 0 : projet.ArbreVus.GetValueOrDefault(t.Id); // déjà relue : seuls les nouveaux échanges suivent
            if (deja == 0) s.AppendLine(StringResources.GetString317() + t.Id + StringResources.GetString318() + TextFormatter.Truncate(t.Consigne.Trim().ReplaceLineEndings(StringResources.GetString197()), 350));
            var echanges = t.Echanges.Where(x => !x.Remplace).ToList();
            // Above 30 user exchanges, everything but the first nine and last eight is cut
            // shorter, 70 and 60 characters instead of 180 and 140.
            bool serie = echanges.Count(x => !x.Auto) > 30; // une longue discussion se rassemble plus sèchement
            for (int i = Math.Min(t.Echanges.Take(deja).Count(x => !x.Remplace), echanges.Count); i < echanges.Count; i++)
            {
                if (echanges[i].Auto) continue;
                bool suite = serie && i > 8 && i < echanges.Count - 8; // le milieu d'une longue discussion
                // The index is taken in the full exchange list, including replaced ones, so the
                // references the model returns match the stored messages.
                s.AppendLine(StringResources.GetString319() + t.Id + StringResources.GetString297() + t.Echanges.IndexOf(echanges[i])
                             + StringResources.GetString320() + TextFormatter.Truncate(echanges[i].Message.Trim().ReplaceLineEndings(StringResources.GetString197()), suite ? 70 : 180));
                // The report for an exchange is the one stored before the next exchange; the last
                // one uses the task result.
                var rendu = i + 1 < echanges.Count ? echanges[i + 1].CompteRenduAvant : t.Resultat;
                if (rendu is { Length: > 0 } r)
                    s.AppendLine(StringResources.GetString321() + TextFormatter.Truncate(Summarize(r), suite ? 60 : 140)); // ce que Claude a fait ensuite
            }
            if ((t.Bilan ?? t.Erreur ?? t.Resultat) is { Length: > 0 } rappel) s.AppendLine(StringResources.GetString322() + TextFormatter.Truncate(rappel.Trim().ReplaceLineEndings(StringResources.GetString197()), 320));
        }
        var texte = s.ToString();
        // Over 40000 characters, the middle is dropped and the first and last 20000 are kept
        // around a separator.
        return texte.Length <= 40000 ? texte : texte[..20000] + StringResources.GetString323() + texte[^20000..]; // trop long : le début et la fin
    }

    private static string Summarize(string reponse) // les premières lignes utiles d'une réponse, en quelques mots
      => string.Join(StringResources.GetString197(), reponse.Replace(StringResources.GetString324(), StringResources.GetString138()).Split('\n').Select(l => l.Trim().TrimStart('#', '-', '*', '>', ' ').Replace(StringResources.kQ(), StringResources.GetString138()))
                                    .Where(l => l.Length > 0 && !l.StartsWith(StringResources.BXW(), StringComparison.OrdinalIgnoreCase) && !l.Contains(StringResources.bdQ(), StringComparison.OrdinalIgnoreCase)).Take(2));

    internal static bool IsMeaningfulText(string s) => s != StringResources.GetString138() && !s.EndsWith('…'); // un titre tronqué vaut un titre vide

    // Traduit un tableau JSON d'idées en nœuds, en ne gardant que les tâches connues.
    private static List<TaskNode> ParseIdeas(JsonElement tableau, HashSet<string> connues, int niveau)
    {
        var idees = new List<TaskNode>();
        // At most twelve ideas per level, and only task ids found among visible tasks are kept, so
        // the model cannot attach work that does not exist.
        foreach (var e in tableau.EnumerateArray().Take(12))
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            var idee = new TaskNode
            {
                Court = TextFormatter.Truncate(Texte(StringResources.GetString325()), 28),
                Titre = TextFormatter.Truncate(Texte(StringResources.GetString326()), 70),
                Resume = TextFormatter.Truncate(Texte(StringResources.GetString327()), 220),
                Etat = Etats.Contains(Texte(StringResources.GetString328())) ? Texte(StringResources.GetString328()) : StringResources.GetString295(),
                Taches = e.TryGetProperty(StringResources.GetString329(), out var taches) && taches.ValueKind == JsonValueKind.Array
                    ? taches.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!.TrimStart('#')).Distinct().Where(connues.Contains).ToList() : new(),
                Messages = e.TryGetProperty(StringResources.GetString330(), out var ms) && ms.ValueKind == JsonValueKind.Array
                    ? ms.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!.Trim('[', ']', '#', ' '))
                        .Where(s => s.Split(':') is [var t, var n] && connues.Contains(t) && int.TryParse(n, out _)).Distinct().Take(20).ToList() : new(),
            };
            if (idee.Titre == StringResources.GetString138()) idee.Titre = idee.Court;
            if (idee.Court == StringResources.GetString138()) idee.Court = TextFormatter.Truncate(idee.Titre, 28);
            // An idea with neither title nor short label is dropped after the two fallbacks above.
            if (idee.Titre == StringResources.GetString138()) continue;
            // Recursion stops at level 2, so a full tree has at most three levels.
            if (niveau < 2 && e.TryGetProperty(StringResources.GetString331(), out var enfants) && enfants.ValueKind == JsonValueKind.Array)
                idee.Enfants = ParseIdeas(enfants, connues, niveau + 1);
            idees.Add(idee);

            string Texte(string cle) // la valeur texte d'une clé du JSON, sans espaces autour
                => e.TryGetProperty(cle, out var valeur) && valeur.ValueKind == JsonValueKind.String ? valeur.GetString()!.Trim() : StringResources.GetString138();
        }
        return idees;
    }

    private static readonly string[] Etats = { StringResources.GetString295(), StringResources.GetString301(), StringResources.GetString300(), StringResources.Dv(), StringResources.GetString299() };
}
