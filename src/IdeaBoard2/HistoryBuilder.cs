/*
 * Builds the history shown under a thread line for one Config2 of a Project. BuildHistory adds one
 * HistoryLine per non-automatic exchange. For a group root, it also adds each member's instruction
 * and exchanges. Separated tasks are then attached to a line carrying the same message, or get a
 * line of their own, and pending sort messages are appended last. Lines are sorted, numbered and
 * given a state text and colour from GetExchangeStatus, GetTeamStatus and DecorateMeetingLine, in
 * that order. Smaller helpers build owner and deadline labels, format local dates, normalise
 * message keys through a bounded static cache and put an ApplyMode prefix on input text.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AiSelection;
using App.Planning;
using Domain;
using Resources;

namespace IdeaBoard2;

internal static class HistoryBuilder
{
    /// <summary>
    /// Returns null when FindGroupOwner finds no owner. Otherwise it returns the owner with a
    /// translated label built from resource fragments around the owner's title, truncated to
    /// longueur. The label includes the last merge date in local time when GetLastMergeDate yields
    /// one, and uses a different fragment when it does not.
    /// </summary>
    public static (Config2 Proprietaire, string Texte)? ResolveDeadlineLabel(Project p, Config2 r, int longueur)
    {
        var proprio = TaskOrchestrator.FindGroupOwner(p, r);
        if (proprio == null) return null;
        string titre = TextFormatter.Truncate(proprio.Titre, longueur);
        string texte = TaskOrchestrator.GetLastMergeDate(p, r) is DateTimeOffset le
            ? Translator.Translate(StringResources.BDc()
                + le.ToLocalTime().ToString(StringResources.GetString315())
                + StringResources.avD() + titre + StringResources.BDC())
            : Translator.Translate(StringResources.BDb() + titre + StringResources.BDC());
        return (proprio, texte);
    }

    /// <summary>
    /// Gives a note only for a one-member group whose owner, compared by reference, is r itself;
    /// any other group size or owner gives null. The note carries the last merge date when there is
    /// one.
    /// </summary>
    public static string? GetSoleOwnerNote(Project p, Config2 r, List<Config2> groupe)
    {
        if (groupe.Count != 1 || !ReferenceEquals(TaskOrchestrator.FindGroupOwner(p, groupe[0]), r))
            return null;
        if (TaskOrchestrator.GetLastMergeDate(p, groupe[0]) is not DateTimeOffset le)
            return Translator.Translate(StringResources.BDD());
        return Translator.Translate(StringResources.BDd()
            + le.ToLocalTime().ToString(StringResources.GetString315())
            + StringResources.BDE());
    }

    /// <summary>
    /// Picks one resource format when the local date is today, and another for any other day, so an
    /// instant from yesterday evening uses the second format.
    /// </summary>
    public static string FormatLocalDate(DateTimeOffset e)
    {
        var l = e.ToLocalTime();
        return l.Date == DateTime.Today
            ? l.ToString(StringResources.FZ())
            : l.ToString(StringResources.JW());
    }

    /// Les informations à dérouler sous une ligne du fil : quoi/où maintenant, ce qui s’est passé.
    public static Historique BuildHistory(TaskOrchestrator n, Project p, Config2 r)
    {
        var lignes = new List<HistoryLine>();
        // An exchange can only be reported as in progress when this is true; see
        // GetExchangeStatus.
        bool enRoute = n.IsRunning(r) || r.Statut == JobState.EnCours;

        // 1. Une ligne par échange qui n’est pas automatique.
        for (int i = 0; i < r.Echanges.Count; i++)
        {
            var ex = r.Echanges[i];
            if (ex.Auto) continue;
            var (etat, couleur) = GetExchangeStatus(n, p, r, ex, enRoute);
            lignes.Add(new HistoryLine
            {
                Key = StringResources.BDf() + i, Timestamp = ex.Timestamp, Texte = FirstLine(ex.Message),
                Echange = ex, Etat = etat, Couleur = couleur, Pieces = ex.Pieces
            });
        }

        // Pour la réunie racine, le fil de chacun des membres du groupe : sa consigne, puis ses échanges.
        IEnumerable<Config2> messages = ReferenceEquals(TaskOrchestrator.FindRoot(p, r), r)
            ? TaskOrchestrator.CollectGroupMembers(p, r)
            : [];
        // Members are collected only when FindRoot returns r itself; for any other Config2 the
        // sequence is empty. Each member gets an instruction line keyed without an exchange index,
        // then its own exchange lines.
        foreach (var m in messages)
        {
            lignes.Add(new HistoryLine
            {
                Key = BuildItemKey(m, null), Timestamp = m.CreeeLe, Texte = FirstLine(m.Consigne),
                Reunie = m, Message = m.Consigne, Pieces = m.Pieces
            });
            // Each member's running state is computed separately, so only that member's latest
            // exchange can show as in progress.
            bool encore = n.IsRunning(m) || m.Statut == JobState.EnCours;
            for (int i = 0; i < m.Echanges.Count; i++)
            {
                var ex = m.Echanges[i];
                if (ex.Auto) continue;
                var (etat, couleur) = GetExchangeStatus(n, p, m, ex, encore);
                lignes.Add(new HistoryLine
                {
                    Key = BuildItemKey(m, i), Timestamp = ex.Timestamp, Texte = FirstLine(ex.Message),
                    Reunie = m, Message = ex.Message, Etat = etat, Couleur = couleur, Pieces = ex.Pieces
                });
            }
        }

        // 2. Les équipes séparées, groupées par message : celles qui ont reçu la consigne même
        // du sujet sont rangées à part ; les autres rejoignent la ligne du message envoyé.
        string message = NormalizeKey(r.Consigne);
        var demandes = new List<List<Config2>>();
        var parEquipe = new Dictionary<string, HistoryLine>();
        // Separated tasks other than r are grouped by marker, and the first member of each group
        // stands for the whole group (instruction, creation time, Id, attachments).
        foreach (var (_, groupe) in TaskSummary.GroupByMarker(
            TaskOrchestrator.GetSeparatedTasks(p, r).Where(m => !ReferenceEquals(m, r))))
        {
            var texte = TaskSummary.ExtractInstruction(groupe[0]);
            var cle = NormalizeKey(texte);
            // Groups whose normalised instruction equals r's own instruction get no line and are
            // returned as EquipesDemande.
            if (cle == message) { demandes.Add(groupe); continue; }
            // Message envoyé au plus tard une minute après la création de l’équipe.
            var ligne = lignes.LastOrDefault(l =>
            {
                // A line matches when its exchange message, or failing that its own Message,
                // normalises to the same key and is no later than one minute after the group's
                // creation. For example, a message at 10:00 matches a team created at 10:00:30,
                // but not one created at 9:58. LastOrDefault takes the last match in insertion
                // order, since sorting has not happened yet.
                var envoye = l.Echange?.Message ?? l.Message;
                return envoye != null && NormalizeKey(envoye) == cle &&
                    l.Timestamp <= groupe[0].CreeeLe.AddMinutes(1);
            });
            // With no matching line, the group gets its own line, keyed by a resource prefix plus
            // the first member's Id and timestamped at its creation.
            if (ligne == null)
                lignes.Add(ligne = new HistoryLine
                {
                    Key = StringResources.BDG() + groupe[0].Id, Timestamp = groupe[0].CreeeLe,
                    Texte = FirstLine(texte), Pieces = groupe[0].Pieces
                });
            ligne.Equipes.Add(groupe);
            // Maps the first member's Id to the line; a later group with the same Id replaces the
            // entry.
            parEquipe[groupe[0].Id] = ligne;
        }
        // OrderBy is stable, so lines with equal timestamps keep the order in which they were
        // added.
        lignes = lignes.OrderBy(l => l.Timestamp).ToList();

        // Pending sort messages are added after sorting, with the current time, so they stay at
        // the end and get the highest numbers.
        var empechees = n.GetSortedMessages(r);
        for (int i = 0; i < empechees.Count; i++)
            lignes.Add(new HistoryLine
            {
                Key = StringResources.BDg() + i, Timestamp = DateTimeOffset.Now, Texte = FirstLine(empechees[i]),
                IsSortPending = true, Etat = Translator.Translate(StringResources.BDH()), Couleur = Palette2.Bleu
            });

        // Numbers are 1-based in final order. Lines without teams keep their own state. An
        // exchange line whose state is not the settled text has the team status appended, and its
        // colour changes only if it was green. Any other line with teams takes the team status
        // outright.
        for (int i = 0; i < lignes.Count; i++)
        {
            var l = lignes[i];
            l.Numero = i + 1;
            if (l.Equipes.Count == 0) continue;
            var (etat, couleur) = GetTeamStatus(n, p, l.Equipes);
            if (l.Echange != null && l.Etat != Translator.Translate(StringResources.BDh()))
            {
                l.Etat += StringResources.GetString314() + etat;
                if (l.Couleur == Palette2.Vert) l.Couleur = couleur;
            }
            else
                (l.Etat, l.Couleur) = (etat, couleur);
        }
        // Runs after team statuses are set, so it can replace or prefix them.
        foreach (var l in lignes)
            if (l.Reunie != null) DecorateMeetingLine(n, p, l);
        return new Historique(lignes, demandes, parEquipe);
    }

    /// Complète l’état d’une ligne rattachée à une réunie et s’assure que la réunie figure
    /// parmi ses équipes.
    private static void DecorateMeetingLine(TaskOrchestrator n, Project p, HistoryLine l)
    {
        // For a member's instruction line, the status is recomputed from the teams with the member
        // itself removed. If no team members remain, the member's own task state is used. Every
        // meeting line then gets a translated prefix. The member is added as a one-element team
        // when no team contains it yet.
        var r = l.Reunie!;
        if (l.Key == BuildItemKey(r, null))
        {
            var mers = l.Equipes.Select(g => g.Where(m => !ReferenceEquals(m, r)).ToList())
                .Where(g => g.Count > 0).ToList();
            if (mers.Count > 0)
                (l.Etat, l.Couleur) = GetTeamStatus(n, p, mers);
            else
            {
                var e = TaskSummary.BuildTaskState(n, p, r);
                (l.Etat, l.Couleur) = (e.Texte, e.Couleur);
            }
        }
        l.Etat = StringResources.aVZ() + Translator.Translate(StringResources.BDI()) + StringResources.GetString314() + l.Etat;
        if (!l.Equipes.Any(g => g.Contains(r))) l.Equipes.Add([r]);
    }

    /// <summary>
    /// Checks run in order. A replaced exchange is muted. An unsent exchange is blue when queued,
    /// meaning not in improvement and either running or waiting with no blocking reason, and orange
    /// otherwise. A sent exchange is blue or red only if it is the latest sent non-automatic one,
    /// depending on running or failed status, and green in all other cases.
    /// </summary>
    private static (string Texte, Color Couleur) GetExchangeStatus(TaskOrchestrator n, Project p, Config2 r, Exchange2 ex, bool enRoute)
    {
        if (ex.Remplace)
            return (Translator.Translate(StringResources.BDi()), Palette2.TexteDiscret);
        if (ex.EnvoyeLe == null)
        {
            bool enFile = !r.EnAmelioration &&
                (n.IsRunning(r) || r.Statut == JobState.EnAttente && n.GetBlockingReason(p, r) == null);
            return enFile
                ? (Translator.Translate(StringResources.BDJ()), Palette2.Bleu)
                : (Translator.Translate(StringResources.dC()), Palette2.Orange);
        }
        // Exchanges with a null EnvoyeLe compare false, so unsent ones never make a sent exchange
        // stop being the latest.
        bool dernier = !r.Echanges.Any(e => !e.Auto && !ReferenceEquals(e, ex) && e.EnvoyeLe > ex.EnvoyeLe);
        if (dernier && enRoute)
            return (Translator.Translate(StringResources.dc()), Palette2.Bleu);
        if (dernier && r.Statut == JobState.Echec)
            return (Translator.Translate(StringResources.BDj()), Palette2.Rouge);
        return (Translator.Translate(StringResources.BDh()), Palette2.Vert);
    }

    /// L’état synthétisé des fils d’une réunie, d’après leurs états courants.
    public static (string Texte, System.Drawing.Color Couleur) GetTeamStatus(TaskOrchestrator n, Project p, List<List<Config2>> equipes)
    {
        // States are computed for every member of every team, flattened into one list.
        var etats = equipes.SelectMany(g => g).Select(m => TaskSummary.BuildTaskState(n, p, m)).ToList();
        int total = etats.Count;
        int finis = etats.Count(e => e.Fini), depasses = etats.Count(e => e.Echec),
            enCours = etats.Count(e => e.Travaille), enPause = etats.Count(e => e.Pause);
        string faits = StringResources.awG() + total + StringResources.GetString197()
            + Translator.Translate(total > 1 ? StringResources.BDk() : StringResources.BDK());
        // When every member is finished, including the empty case where total is 0, the text holds
        // only the total and the colour is green.
        if (finis == total) return (faits + StringResources.Js(), Palette2.Vert);
        string res = StringResources.awG() + finis + StringResources.IH() + total + StringResources.GetString197()
            + Translator.Translate(finis > 1 ? StringResources.II() : StringResources.Ih());
        // A working fragment takes priority. Otherwise a queued fragment is added only when some
        // members are neither finished, failed nor paused. Paused and failure counts follow when
        // non-zero. For example, 5 members with 2 finished, 2 paused and 1 failed gives no queued
        // fragment, both counts and red.
        string avancement = (enCours > 0 ? StringResources.GetString314() + Translator.Translate(StringResources.dc())
            : (finis + depasses + enPause) < total ? StringResources.GetString314() + Translator.Translate(StringResources.dC())
            : StringResources.GetString138())
            + (enPause > 0 ? StringResources.GetString314() + enPause + StringResources.GetString197() + Translator.Translate(StringResources.dR()) : StringResources.GetString138())
            + (depasses > 0 ? StringResources.GetString314() + depasses + StringResources.GetString197() + Translator.Translate(depasses > 1 ? StringResources.IJ() : StringResources.Ia()) : StringResources.GetString138());
        // Red wins if any member failed, then blue if any is working. The result is green when
        // finished and paused members cover everyone, and muted otherwise.
        return (res + avancement,
            depasses > 0 ? Palette2.Rouge : enCours > 0 ? Palette2.Bleu : enPause > 0 && finis + enPause == total ? Palette2.Vert : Palette2.TexteDiscret);
    }

    /// La clé d’une ligne : la réunie, suivie du numéro de l’échange s’il y en a un.
    public static string BuildItemKey(Config2 r, int? joker)
        => joker is int j and >= 0
            ? $"{StringResources.BDe()}{r.Id}{StringResources.BaA()}{j}"
            : StringResources.BDe() + r.Id;

    /// <summary>
    /// Shared by every call and cleared as a whole once it holds more than 3,000 entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> cles = new();

    /// <summary>
    /// The key is the first line with the resource regex matches replaced by a single separator,
    /// then trimmed.
    /// </summary>
    private static string NormalizeKey(string s)
    {
        if (cles.TryGetValue(s, out var c)) return c;
        if (cles.Count > 3_000) cles.Clear();
        return cles[s] = Regex.Replace(FirstLine(s), StringResources.hh(), StringResources.GetString197()).Trim();
    }

    /// Seule la première ligne est affichée dans les listes.
    public static string FirstLine(string s) => TaskSummary.AppendSplitNote(s.Trim()).ReplaceLineEndings(StringResources.GetString242())
        .Split(StringResources.BDF())[0].Trim();

    /// Une ligne de l’historique : un message posé dans une session.
    public sealed class HistoryLine
    {
        /// <summary>
        /// Each kind of line builds its key from its own resource prefix plus an index or an Id.
        /// </summary>
        public required string Key { get; init; }
        /// <summary>
        /// Set by BuildHistory after sorting.
        /// </summary>
        public int Numero { get; set; }
        public DateTimeOffset Timestamp { get; init; }
        public required string Texte { get; init; }
        /// L’échange rattaché — null pour une ligne d’équipe.
        public Exchange2? Echange { get; init; }
        /// <summary>
        /// True only for lines built from GetSortedMessages.
        /// </summary>
        public bool IsSortPending { get; init; }
        /// La réunie à laquelle se rapporte la ligne, s’il y en a une.
        public Config2? Reunie { get; init; }
        /// Le message tel qu’à l’envoi.
        public string? Message { get; init; }
        /// <summary>
        /// The state text and colour start at these defaults; lines given no status keep them.
        /// </summary>
        public string Etat { get; set; } = StringResources.GetString138();
        public Color Couleur { get; set; } = Palette2.TexteDiscret;
        /// Les pièces jointes au message.
        public IReadOnlyList<string> Pieces { get; init; } = [];
        /// Les équipes ayant reçu ce même message.
        public List<List<Config2>> Equipes { get; } = [];
    }

    /// <summary>
    /// Holds the ordered lines, the groups that received r's own instruction, and a map from each
    /// team's first-member Id to its line.
    /// </summary>
    public sealed record Historique(
        List<HistoryLine> Lignes, List<List<Config2>> EquipesDemande, Dictionary<string, HistoryLine> ParEquipe);

    /// <summary>
    /// Blank text gives Auto without parsing; otherwise the resource suffix is appended and
    /// ParseMode's mode is returned.
    /// </summary>
    public static TaskOrchestrator.ApplyMode ParseDuoKind(string texte)
    {
        string vide = texte.Trim();
        return vide.Length == 0 ? TaskOrchestrator.ApplyMode.Auto
            : TaskOrchestrator.ParseMode(texte.TrimEnd() + StringResources.BDL()).Item1;
    }

    /// <summary>
    /// Any existing mode prefix is removed by parsing the text plus the resource suffix. When a
    /// mode other than Auto is found, the last character of the remainder is dropped, the end is
    /// trimmed and a trailing space is restored if the input had one. Only APart gets a translated
    /// prefix; every other mode returns the bare text.
    /// </summary>
    public static string ApplyDuoPrefix(string texte, TaskOrchestrator.ApplyMode niveau)
    {
        var (niv, brut) = TaskOrchestrator.ParseMode(texte.TrimEnd() + StringResources.BDL());
        string t;
        if (niv == TaskOrchestrator.ApplyMode.Auto)
            t = texte;
        else
        {
            string r = brut;
            t = r[..^1].TrimEnd() + (texte.EndsWith(' ') ? StringResources.GetString197() : StringResources.GetString138());
        }
        t = t.TrimStart();
        return niveau != TaskOrchestrator.ApplyMode.APart ? t : Translator.Translate(StringResources.BDl()) + StringResources.GetString235() + t;
    }

    /// <summary>
    /// Focuses the box and places the caret at the end of the rewritten text.
    /// </summary>
    public static void ApplyDuoToTextBox(TextBox saisie, TaskOrchestrator.ApplyMode niveau)
    {
        saisie.Text = ApplyDuoPrefix(saisie.Text, niveau);
        saisie.Focus();
        saisie.SelectionStart = saisie.TextLength;
    }
}

/// Une idée, avec ses arguments pour et contre et ses sous-idées.
internal sealed class Idea
{
    public string? Genre { get; set; }
    /// <summary>
    /// Takes the first 8 characters of a new Guid formatted with a resource format string.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString(StringResources.aae()).Substring(0, 8);
    public string Titre { get; set; } = StringResources.GetString138();
    public string Description { get; set; } = StringResources.GetString138();
    public string Exemple { get; set; } = StringResources.GetString138();
    public string Consigne { get; set; } = StringResources.GetString138();
    /// <summary>
    /// Pour, Contre and Sous can be null, unlike the other lists in these classes.
    /// </summary>
    public List<string>? Pour { get; set; }
    public List<string>? Contre { get; set; }
    public List<Idea>? Sous { get; set; }
}

/// Un sujet et les idées nées de ses échanges.
internal sealed class Topic
{
    /// <summary>
    /// Uses the same 8-character Guid scheme as Idea.Id.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString(StringResources.aae()).Substring(0, 8);
    public string Titre { get; set; } = StringResources.GetString138();
    public DateTimeOffset CreatedAt { get; set; }
    public List<Idea> Idees { get; set; } = new();
    public List<string> Proposees { get; set; } = new();
}

/// Un dossier : ses sources, ses idées, ses sujets et les propositions non retenues.
internal sealed class Folder
{
    /// <summary>
    /// Dossier and Sources start from the same resource default as the text fields of Idea and
    /// Topic.
    /// </summary>
    public string Dossier { get; set; } = StringResources.GetString138();
    public string Sources { get; set; } = StringResources.GetString138();
    public List<Idea> Idees { get; set; } = new();
    public List<Topic> Sujets { get; set; } = new();
    public List<string> Proposees { get; set; } = new();
    public DateTimeOffset CreatedAt { get; set; }
}
