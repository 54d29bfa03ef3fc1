/*
 * Supplies small predicates, projections and text formatters that TaskOrchestrator passes as
 * delegates to LINQ queries, sorts and retry helpers, over exchanges (Exchange2), tasks (Config2),
 * task parts (TaskPart), attempts and JSON properties. Lookups has no state, so its single
 * Instance serves every call and each result depends only on the arguments. Every other nested
 * class holds a few values in public fields that its methods read when they run, so those fields
 * need values before a method is handed out as a delegate. Several of them write back rather than
 * just filter: MessageCapture and TeamAdviceCapture keep text and append to the task journal,
 * ImprovementFilter writes Planner.enDecoupe and task.Choix, MinutesApplier and SeparateMarker add
 * ids to a root task's Separees, and PlaceSelector, PathHolder and CopyManager act on directories
 * on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AiSelection;
using Animation;
using App.Drawing;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

internal sealed partial class TaskOrchestrator
{
    private sealed partial class Lookups
    {
        /// <summary>
        /// Lookups declares no fields, so one shared instance is enough and is never re-created.
        /// </summary>
        internal static readonly Lookups Instance = new();

        internal IEnumerable<string> GetReplyPieces(Exchange2 exchange) => exchange.Pieces;

        /// <summary>
        /// True only for a manual exchange that has no send date yet: Auto=false with EnvoyeLe=null
        /// gives true, while Auto=true gives false whatever the date.
        /// </summary>
        internal bool IsPendingManual(Exchange2 exchange) => !exchange.Auto && exchange.EnvoyeLe == null;

        internal bool HasNoSendDate(Exchange2 exchange) => exchange.EnvoyeLe == null;

        internal bool IsAutoMessage(Exchange2 exchange) => exchange.Auto;

        internal string GetMessageText(Exchange2 exchange) => exchange.Message;

        internal bool IsManualMessage(Exchange2 exchange) => !exchange.Auto;

        internal string GetMessageBody(Exchange2 exchange) => exchange.Message;

        internal bool IsNotAutomated(Exchange2 exchange) => !exchange.Auto;

        internal bool IsHumanAuthored(Exchange2 exchange) => !exchange.Auto;

        internal string GetMessageContent(Exchange2 exchange) => exchange.Message;

        internal IEnumerable<string> GetPieces(Exchange2 exchange) => exchange.Pieces;

        internal bool HasOpenTab(Project project) => !project.OngletFerme;

        internal string GetDisplayName(ModEntry mod) => mod.Nom;

        internal bool HasPieces(Exchange2 exchange) => exchange.Pieces.Count > 0;

        internal IEnumerable<string> GetPieceList(Exchange2 exchange) => exchange.Pieces;

        /// <summary>
        /// Returns the path itself when it names an existing directory, otherwise its parent, so
        /// "C:\a\b.txt" gives "C:\a"; Path.GetDirectoryName yields null for a root path, hence the
        /// nullable result.
        /// </summary>
        internal string? GetDirectoryOrSelf(string path) => Directory.Exists(path) ? path : Path.GetDirectoryName(path);

        /// <summary>
        /// A folder that does not exist returns false before the prefix test runs, and the prefix
        /// comparison ignores case.
        /// </summary>
        internal bool IsExternalDirectory(string folder)
        {
            // Folders under the attachments folder are already covered by it.
            return Directory.Exists(folder) && !folder.StartsWith(AppPaths.Pieces, StringComparison.OrdinalIgnoreCase);
        }

        internal IEnumerable<string> GetPieceItems(Exchange2 exchange) => exchange.Pieces;

        internal bool IsNotYetSent(Exchange2 exchange) => exchange.EnvoyeLe == null;

        internal bool IsPendingHuman(Exchange2 exchange) => !exchange.Auto && exchange.EnvoyeLe == null;

        internal bool IsPendingAutoMessage(Exchange2 exchange) => exchange.Auto && exchange.EnvoyeLe == null;

        internal bool IsUnsentHuman(Exchange2 exchange) => !exchange.Auto && exchange.EnvoyeLe == null;

        /// <summary>
        /// The result is the current count plus one, e.g. 2 becomes 3; the key does not affect it.
        /// </summary>
        internal int IncrementIndex(string key, int count) => count + 1;

        internal bool IsTabOpen(Project project) => !project.OngletFerme;

        /// <summary>
        /// Needs both the Prioritaire flag and Statut EnAttente, so a priority task that is already
        /// EnCours does not qualify.
        /// </summary>
        internal bool IsPriorityReady(Config2 task) => task.Prioritaire && task.Statut == JobState.EnAttente;

        internal bool IsFileActive(Project project) => project.FileActive;

        internal bool IsImprovementFlagged(Config2 task) => task.EnAmelioration;

        /// <summary>
        /// A null Version is replaced by the GetString138 resource before ParseVersion runs, so a
        /// missing version parses the same way as that text.
        /// </summary>
        internal int GetVersionNumber(Config2 task) => ParseVersion(task.Version ?? StringResources.GetString138());

        internal string PrefixWithCommand(string line) => StringResources.GetString288() + line;

        /// <summary>
        /// Defers to the outer TaskOrchestrator.IsAutoMessage, so its rule is the outer class's,
        /// not the plain Auto read used by IsAuto here.
        /// </summary>
        internal bool IsAutoMessageMatch(Exchange2 exchange) => TaskOrchestrator.IsAutoMessage(exchange);

        internal string TrimMarkup(string text)
        {
            // The first Trim removes surrounding whitespace, and the second removes any run of the
            // listed markup and punctuation characters from both ends, e.g. "  **Yes**  " becomes
            // "Yes"; characters inside the text stay.
            return text.Trim().Trim('*', '_', '`', ' ', '»', '"', ')');
        }

        internal bool IsNotEmptyAndNotPrefixed(string line)
        {
            // Rejects a line equal to the GetString138 resource and any line that begins with
            // GetString1323 in any letter case.
            return line != StringResources.GetString138() && !line.StartsWith(StringResources.GetString1323(), StringComparison.OrdinalIgnoreCase);
        }

        internal bool EndsWithQuestionMark(string text)
        {
            return text.EndsWith('?');
        }

        internal bool IsAutoWithCustomMessage(Exchange2 exchange)
        {
            // An auto exchange passes only when its Message differs exactly (case-sensitive) from
            // both the GetString7047 and the GetString10502 resources.
            return exchange.Auto && exchange.Message != StringResources.GetString7047() && exchange.Message != StringResources.GetString10502();
        }

        internal string FormatReportMessage(Exchange2 exchange)
        {
            string prefix = StringResources.GetString10504();
            // Line breaks become the GetString197 resource, and the text is trimmed and then cut
            // to 280 characters by TextFormatter.Truncate.
            string message = TextFormatter.Truncate(exchange.Message.ReplaceLineEndings(StringResources.GetString197()).Trim(), 280);
            string report = TaskOrchestrator.Summarize(exchange.CompteRenduAvant);
            // The summary of CompteRenduAvant is appended after the GetString10505 separator only
            // when Summarize returns non-null; otherwise the GetString138 resource is appended
            // instead.
            return prefix + message + (report != null ? StringResources.GetString10505() + report : StringResources.GetString138());
        }

        internal bool HasEarlierReport(Exchange2 exchange)
        {
            return exchange.CompteRenduAvant != null;
        }

        internal bool HasPreviousReport(Exchange2 exchange)
        {
            return exchange.CompteRenduAvant != null;
        }

        internal bool HasAntecedentReport(Exchange2 exchange)
        {
            return exchange.CompteRenduAvant != null;
        }

        internal bool HasBeforeReport(Exchange2 exchange)
        {
            return exchange.CompteRenduAvant != null;
        }

        internal bool StartsWithHeaderPrefix(string line)
        {
            return line.StartsWith(StringResources.GetString10506());
        }

        internal string ToFullPathAfterPrefix(string line)
        {
            // Drops the first 9 characters, trims the rest and resolves it against the process's
            // current directory; a line shorter than 9 characters makes Substring throw
            // ArgumentOutOfRangeException.
            return Path.GetFullPath(line.Substring(9).Trim());
        }

        internal bool HasEspace(Config2 task)
        {
            return task.Espace != null;
        }

        internal string GetEspaceFullPath(Config2 task)
        {
            // A relative Espace resolves against the current directory; Path.GetFullPath throws on
            // null, which is what HasEspace checks for.
            return Path.GetFullPath(task.Espace);
        }

        internal bool IsPlaceable(Config2 task)
        {
            // Placeable means the outer HasNoPrerequisites accepts the task and IsDone does not.
            return TaskOrchestrator.HasNoPrerequisites(task) && !TaskOrchestrator.IsDone(task);
        }

        internal bool IsImprovement(Config2 task)
        {
            return task.EnAmelioration;
        }

        internal string FormatTaskItem(Config2 task, int index)
        {
            // Numbering is 1-based, so index 0 prints "1"; the task's last message text has its
            // line breaks replaced and is cut to 400 characters.
            return $"{index + 1}{StringResources.GetString10507()}{task.Titre}{StringResources.GetString413()}{TextFormatter.Truncate(TaskOrchestrator.GetLastMessageText(task).ReplaceLineEndings(StringResources.GetString197()), 400)}";
        }

        internal bool IsNotAuto(Exchange2 exchange)
        {
            return !exchange.Auto;
        }

        internal bool IsManualNotReplaced(Exchange2 exchange)
        {
            // Excludes auto exchanges and those marked Remplace; IsManualActive and
            // IsManualPending apply the same test.
            return !exchange.Auto && !exchange.Remplace;
        }

        internal string CleanBulletLine(string line)
        {
            // After trimming, leading heading, list, quote and space characters are stripped, then
            // every occurrence of GetString1124 is replaced by the GetString138 resource.
            return line.Trim().TrimStart('#', '-', '*', '>', ' ').Replace(StringResources.GetString1124(), StringResources.GetString138());
        }

        internal bool HasLength(string line)
        {
            return line.Length > 0;
        }

        /// <summary>
        /// Yields the text element of a (text, pieces, date) tuple.
        /// </summary>
        internal string GetFirstTask((string, IReadOnlyList<string>, DateTime) entry)
        {
            return entry.Item1;
        }

        internal DateTime GetTupleDate((string, IReadOnlyList<string>, DateTime) entry)
        {
            return entry.Item3;
        }

        internal Config2 Identity(Config2 task)
        {
            return task;
        }

        internal bool IsManualMessage2(Exchange2 exchange)
        {
            return !exchange.Auto;
        }

        internal string FormatQuotedMessage(Exchange2 exchange)
        {
            // Prefixes the trimmed message, cut to 400 characters, with the GetString288 resource.
            return StringResources.GetString288() + TextFormatter.Truncate(exchange.Message.Trim(), 400);
        }

        internal bool IsNotAutoMessage(Exchange2 exchange)
        {
            return !exchange.Auto;
        }

        internal bool IsAuto(Exchange2 exchange)
        {
            return exchange.Auto;
        }

        internal bool StartsWithMessagePrefix(Exchange2 exchange)
        {
            return exchange.Message.StartsWith(StringResources.GetString10508());
        }

        internal string GetFileNameFromMatch(Match match)
        {
            // Takes capture group 1 and keeps only its file-name part, e.g. "docs/a/plan.txt"
            // gives "plan.txt".
            return Path.GetFileName(match.Groups[1].Value);
        }

        internal bool IsImprovementFlag(Config2 task)
        {
            return task.EnAmelioration;
        }

        internal bool HasAmelioration(Config2 task)
        {
            return task.Amelioration != null;
        }

        internal DateTimeOffset GetCreatedAt(Config2 task)
        {
            return task.CreeeLe;
        }

        internal DateTimeOffset GetCreationTime(Config2 task)
        {
            return task.CreeeLe;
        }

        internal bool HasNoAmelioration(Config2 task)
        {
            return task.Amelioration == null;
        }

        internal bool IsNotBlank(string line)
        {
            return !string.IsNullOrWhiteSpace(line);
        }

        internal bool IsPendingAmelioration(Config2 task)
        {
            // Pending means no Amelioration has been set yet and the task is not Retiree.
            return task.Amelioration == null && !task.Retiree;
        }

        internal int GetScoreValue(Attempt attempt)
        {
            // Reads Score.Value directly, so an attempt without a score throws
            // InvalidOperationException.
            return attempt.Score.Value;
        }

        internal string FormatNumberedLine(string line, int index)
        {
            // Index 0 prints "1", followed by the GetString240 separator and the line;
            // FormatNumberedItem builds the same text.
            return $"{index + 1}{StringResources.GetString240()}{line}";
        }

        internal string FormatScoreReport(Attempt attempt)
        {
            // A missing score shows the GetString10510 resource; a present one shows its value
            // followed by the GetString8236 suffix.
            string score = attempt.Score.HasValue
                ? $"{attempt.Score.GetValueOrDefault()}{StringResources.GetString8236()}"
                : StringResources.GetString10510();
            // Attempt number, score text and Changements are joined with the GetString314
            // separator, after the GetString10509 lead.
            return $"{StringResources.GetString10509()}{attempt.Numero}{StringResources.GetString314()}{score}{StringResources.GetString314()}{attempt.Changements}";
        }

        internal string FormatNumberedItem(string line, int index)
        {
            return $"{index + 1}{StringResources.GetString240()}{line}";
        }

        internal string PrefixWithIndent(string line)
        {
            return StringResources.GetString288() + line;
        }

        internal string PrefixWithMarker(string line)
        {
            return StringResources.GetString288() + line;
        }

        internal string PrefixWithDash(string line)
        {
            return StringResources.GetString288() + line;
        }

        internal JsonElement? GetNullableElement(JsonProperty property)
        {
            // Converting the non-nullable element to JsonElement? gives a value that always
            // HasValue.
            return property.Value;
        }

        internal bool IsStringProperty(JsonProperty property)
        {
            return property.Value.ValueKind == JsonValueKind.String;
        }

        internal string GetStringValue(JsonProperty property)
        {
            // JsonElement.GetString returns null for a JSON null and throws for numbers, objects,
            // arrays and booleans, so IsStringProperty is the matching guard.
            return property.Value.GetString();
        }

        internal string CleanListItem(string line)
        {
            // Same cleanup as CleanBulletLine, except that a leading '>' is kept.
            return line.Trim().TrimStart('*', '-', '#', ' ').Replace(StringResources.GetString1124(), StringResources.GetString138());
        }

        internal bool IsLabelLine(string line)
        {
            // Needs the GetString10511 prefix, in any letter case, and a colon anywhere in the
            // line.
            return line.StartsWith(StringResources.GetString10511(), StringComparison.OrdinalIgnoreCase) && line.Contains(':');
        }

        internal bool IsNotEmptyText(string line)
        {
            return line != StringResources.GetString138();
        }

        internal bool StartsWithTab(string line)
        {
            return line.StartsWith('\t');
        }

        internal string GetFileNameTrimmed(string line)
        {
            return Path.GetFileName(line.Trim());
        }

        internal bool IsNotEmptyCheck(string line)
        {
            return line != StringResources.GetString138();
        }

        internal string GetKeyValueValue(KeyValuePair<string, string> pair)
        {
            return pair.Value;
        }

        internal string GetFirstTask((string, IReadOnlyList<string>) entry)
        {
            return entry.Item1;
        }

        internal AggregateException GetTaskException(Task<string> task)
        {
            return task.Exception;
        }

        internal bool IsManualActive(Exchange2 exchange)
        {
            return !exchange.Auto && !exchange.Remplace;
        }

        internal bool IsManualPending(Exchange2 exchange)
        {
            return !exchange.Auto && !exchange.Remplace;
        }

        internal AggregateException GetTaskError(Task<string> task)
        {
            return task.Exception;
        }

        internal string TrimStars(string line)
        {
            // Trim, strip star and backtick runs at the ends, then trim again for the spaces this
            // exposes, e.g. "** `x` **" becomes " `x` " and then "`x`".
            return line.Trim().Trim('*', '`').Trim();
        }

        internal bool HasText(string line)
        {
            return line.Length > 0;
        }

        internal bool IsTaskLine(string line)
        {
            // A line counts as a task line when it does not match the DebutPartie regex and the
            // key before its colon passes either outer prefix test; the key is computed once for
            // each test.
            return !TaskOrchestrator.DebutPartie.IsMatch(line)
                && (TaskOrchestrator.HasSpecialPrefix(TaskOrchestrator.GetKeyBeforeColon(line))
                    || TaskOrchestrator.HasOtherPrefix(TaskOrchestrator.GetKeyBeforeColon(line)));
        }

        internal bool IsNotSplit(TaskPart part)
        {
            return !part.Apres;
        }

        internal bool IsContinuation(TaskPart part)
        {
            return part.Suite;
        }

        internal string TrimStarsAndTicks(string line)
        {
            return line.Trim().Trim('*', '`').Trim();
        }

        internal bool StartsWithEnd(string line)
        {
            // The label before the colon is compared ordinally, so case matters.
            return TaskOrchestrator.GetLabelBeforeColon(line).StartsWith(StringResources.GetString10512(), StringComparison.Ordinal);
        }

        internal bool IsAllowedLine(string line, int index)
        {
            // The first line (index 0) is always accepted; only later lines are checked against
            // the two label prefixes.
            if (index != 0)
            {
                string label = TaskOrchestrator.GetLabelBeforeColon(line);
                return !label.StartsWith(StringResources.GetString6795(), StringComparison.Ordinal)
                    && !label.StartsWith(StringResources.GetString6809(), StringComparison.Ordinal);
            }
            return true;
        }

        internal string StripLeadingMarker(string line, int index)
        {
            if (index != 0)
            {
                // Later lines lose leading dashes, bullets and spaces; trailing whitespace is
                // kept.
                return line.TrimStart('-', '•', ' ');
            }
            // For the first line, the text after the first colon is kept and trimmed; with no
            // colon IndexOf gives -1, so the whole trimmed line is kept.
            return line.Substring(line.IndexOf(':') + 1).Trim();
        }

        internal bool HasContent(string line)
        {
            return line.Length > 0;
        }

        internal string TrimStarsTicksAlt(string line)
        {
            return line.Trim().Trim('*', '`').Trim();
        }

        internal bool HasAnyContent(string line)
        {
            return line.Length > 0;
        }

        internal bool HasHeaderPrefix(string line)
        {
            // The label is the text before the first colon only when that colon is past position
            // 0; a line with no colon, or one starting with a colon, uses the whole line.
            int colon = line.IndexOf(':');
            return TaskOrchestrator.NormalizeText(colon > 0 ? line.Substring(0, colon) : line).StartsWith(StringResources.GetString6795(), StringComparison.Ordinal);
        }

        internal bool IsApres(TaskPart part)
        {
            return part.Apres;
        }

        internal Config2 GetFirstTask((Config2, TaskPart) pair)
        {
            return pair.Item1;
        }

        internal string GetTaskId(Config2 task)
        {
            return task.Id;
        }

        internal bool IsSplitPart(TaskPart part)
        {
            return part.Apres;
        }

        internal bool IsContinuationOnly(TaskPart part)
        {
            return part.Suite && !part.Apres;
        }

        internal bool IsApresFlag(TaskPart part)
        {
            return part.Apres;
        }

        internal string GetTexte(TaskPart part)
        {
            return part.Texte;
        }

        internal int? GetMinutes(TaskPart part)
        {
            return part.Minutes;
        }

        internal string GetTaskIdAlt(Config2 task)
        {
            return task.Id;
        }

        internal bool IsApresCheck(TaskPart part)
        {
            return part.Apres;
        }

        internal bool IsApresCheckAlt(TaskPart part)
        {
            return part.Apres;
        }

        internal string FormatPart(TaskPart part)
        {
            // Parts with Apres set get the GetString10513 suffix; the others get the GetString138
            // resource.
            return StringResources.GetString288() + part.Texte + (part.Apres ? StringResources.GetString10513() : StringResources.GetString138());
        }

        internal bool IsApresFlagAlt(TaskPart part)
        {
            return part.Apres;
        }

        internal bool HasNoMinutes(TaskPart part)
        {
            return !part.Minutes.HasValue;
        }

        internal bool IsSuite(TaskPart part)
        {
            return part.Suite;
        }

        internal bool ContainsMarker2(Exchange2 exchange)
        {
            return exchange.Message.Contains(StringResources.GetString6728(), StringComparison.Ordinal);
        }

        internal string TrimTexte(TaskPart part)
        {
            // Trailing periods and semicolons are removed after trimming, e.g. "Paint the wall.;"
            // becomes "Paint the wall".
            return part.Texte.Trim().TrimEnd('.', ';');
        }

        internal bool IsSuiteAlt(TaskPart part)
        {
            return part.Suite;
        }

        internal int? GetMinutesAlt(TaskPart part)
        {
            return part.Minutes;
        }

        internal IEnumerable<string> SplitByPattern(string text)
        {
            // Splits on the regex held in the GetString10514 resource; the pieces can include
            // empty strings, and any capture groups in that pattern are returned as pieces too.
            return Regex.Split(text, StringResources.GetString10514());
        }

        internal bool IsLongEnough(string text)
        {
            // Keeps pieces of three characters or more, so "ok" is dropped and "yes" is kept.
            return text.Length >= 3;
        }

        internal TaskPart SplitIfNeeded(TaskPart part)
        {
            // Parts already marked Apres, and parts whose text IsDelivery rejects, come back as
            // the same object.
            if (part.Apres || !TaskOrchestrator.IsDelivery(part.Texte))
            {
                return part;
            }
            // Otherwise a new TaskPart is built with the same text and true, false and null as its
            // other arguments; the original part is left unchanged.
            return new TaskPart(part.Texte, true, false, null);
        }

        internal bool IsApresFlagThree(TaskPart part)
        {
            return part.Apres;
        }

        internal bool IsNotApresFlag(TaskPart part)
        {
            return !part.Apres;
        }

        internal TaskPart GetFirstTask((List<TaskPart>, HashSet<string>) group)
        {
            // Only the list of parts is merged, with false as MergeParties' flag; the set of names
            // in the tuple is not used.
            return TaskOrchestrator.MergeParties(group.Item1, false);
        }

        internal bool IsSuiteFlag(TaskPart part)
        {
            return part.Suite;
        }

        internal bool IsNotApresAlt(TaskPart part)
        {
            return !part.Apres;
        }

        internal int GetMinutesOrZero(TaskPart part)
        {
            // A part without minutes counts as 0.
            return part.Minutes.GetValueOrDefault();
        }

        internal int GetTexteLength(TaskPart part)
        {
            return part.Texte.Length;
        }

        internal string GetTaskIdK(Config2 task)
        {
            return task.Id;
        }

        internal DateTimeOffset GetLe(Exchange2 exchange)
        {
            return exchange.Timestamp;
        }

        internal DateTimeOffset GetCreatedAtK(Config2 task)
        {
            return task.CreeeLe;
        }

        internal DateTimeOffset GetCreatedAtL(Config2 task)
        {
            return task.CreeeLe;
        }

        internal DateTimeOffset GetCreatedAtM(Config2 task)
        {
            return task.CreeeLe;
        }

        internal string GetIdM(Config2 task)
        {
            return task.Id;
        }

        internal IEnumerable<Meeting> GetReunies(Config2 task)
        {
            // A null Reunies yields a new empty list, so the result can always be enumerated.
            return task.Reunies ?? new List<Meeting>();
        }

        internal string GetIdN(Config2 task)
        {
            return task.Id;
        }
    }

    private sealed class ResponseFilter
    {
        public IReadOnlyList<Exchange2> reponses;

        internal bool IsNotContainedAndNotReplaced(Exchange2 exchange)
        {
            // An exchange is kept when it is neither in reponses nor marked Remplace.
            return !reponses.Contains(exchange) && !exchange.Remplace;
        }
    }

    private sealed class ResponseExclusion
    {
        public IReadOnlyList<Exchange2> reponses;

        internal bool IsNotContained(Exchange2 exchange)
        {
            return !reponses.Contains(exchange);
        }
    }

    private sealed class PlaceSelector
    {
        public string place;

        internal bool IsPlaceEmpty()
        {
            // Calls TryDeleteDirectory on place and returns its result, so using this as a
            // predicate attempts a deletion on disk.
            return TaskOrchestrator.TryDeleteDirectory(place);
        }
    }

    private sealed class PathHolder
    {
        public string chemin;

        internal bool IsPathEmpty()
        {
            return TaskOrchestrator.TryDeleteDirectory(chemin);
        }
    }

    private sealed class CopyManager
    {
        public string copie;

        internal void DeleteCopy()
        {
            // Only stops processes tied to the copy directory; removing the directory is done
            // through IsCopyEmpty.
            TaskOrchestrator.KillProcessesInDirectory(copie);
        }

        internal bool IsCopyEmpty()
        {
            return TaskOrchestrator.TryDeleteDirectory(copie);
        }
    }

    private sealed class ImprovementFilter
    {
        public TaskOrchestrator Planner;
        public bool decouper;
        public string choix;

        internal bool IsSelectable(Config2 task)
        {
            // Rejects finished, Arretee and AValider tasks; of the rest, a task qualifies if
            // Planner reports it running or its Statut is EnAttente or EnCours.
            return !TaskOrchestrator.IsDone(task)
                && task.Statut != JobState.Arretee
                && task.Statut != JobState.AValider
                && (Planner.IsRunning(task) || task.Statut is JobState.EnAttente or JobState.EnCours);
        }

        internal void ApplyChoice(Config2 task)
        {
            if (decouper)
            {
                // Records the current local time for the task, overwriting any earlier entry for
                // the same task.
                Planner.enDecoupe[task] = DateTime.Now;
            }
            if (choix != null)
            {
                // A null choix leaves the task's existing Choix in place.
                task.Choix = choix;
            }
        }
    }

    private sealed class ReplacedMessageFilter
    {
        public string ancien;

        internal bool IsReplacedWithPrevious(Exchange2 exchange)
        {
            // Matches replaced exchanges whose Message equals ancien exactly.
            return exchange.Remplace && exchange.Message == ancien;
        }
    }

    private sealed class PiecesFilter
    {
        public IReadOnlyList<string> pieces;

        internal bool IsNotInPieces(string piece)
        {
            return !pieces.Contains(piece);
        }
    }

    private sealed class SeparateFilter
    {
        public Config2 tache;

        internal bool IsSeparatedFromTask(Config2 other)
        {
            // Selects the other task when its Separees already lists tache's Id.
            return other.Separees.Contains(tache.Id);
        }
    }

    private sealed class TaskFinder
    {
        public Project projet;

        internal Config2 FindTaskById(string id)
        {
            // A fresh matcher captures the id for each lookup; FirstOrDefault returns null when no
            // task has it and the first match when several do.
            IdMatcher matcher = new IdMatcher();
            matcher.Id = id;
            return projet.Taches.FirstOrDefault(matcher.MatchesId);
        }
    }

    private sealed class IdMatcher
    {
        public string Id;

        internal bool MatchesId(Config2 task)
        {
            return task.Id == Id;
        }
    }

    private sealed class ActiveTaskFilter
    {
        public Config2 tache;
        public TaskOrchestrator Planner;
        public Project projet;

        internal bool IsActiveOtherTask(Config2 other)
        {
            // && binds tighter than ||, so the active project queue (FileActive) only matters for
            // EnAttente tasks; the task itself and retired tasks are always excluded.
            return !ReferenceEquals(other, tache)
                && !other.Retiree
                && (Planner.IsRunning(other)
                    || other.Statut == JobState.EnCours
                    || other.Statut == JobState.EnAttente && projet.FileActive);
        }
    }

    private sealed class ProjectEisProvider
    {
        public TaskOrchestrator Planner;
        public Project projet;

        internal TaskSummary.TaskState GetProjectEis(Config2 task)
        {
            return TaskSummary.BuildTaskState(Planner, projet, task);
        }
    }

    private sealed class TaskPromptBuilder
    {
        public Config2 tache;
        public TaskOrchestrator Planner;
        public Project projet;
        public string contenu;

        internal bool IsNotTask(Config2 other)
        {
            return !ReferenceEquals(other, tache);
        }

        internal string FormatTaskPrompt(Config2 other, int index)
        {
            // Running takes precedence over a set FinLe, which takes precedence over the third
            // state text.
            string state = Planner.IsRunning(other)
                ? StringResources.GetString369()
                : other.FinLe.HasValue ? StringResources.GetString847() : StringResources.GetString368();
            // Numbering is 1-based; the instruction is trimmed, its line breaks are replaced, and
            // it is cut to 300 characters.
            return $"{index + 1}{StringResources.GetString10507()}{other.Titre}{StringResources.GetString1074()}{state}{StringResources.GetString2957()}{TextFormatter.Truncate(other.Consigne.Trim().ReplaceLineEndings(StringResources.GetString197()), 300)}";
        }
    }

    private sealed class ConsigneRequester
    {
        public AppSettings conf;
        public TimeSpan delai;
        public CancellationTokenSource abandon;
        public TaskPromptBuilder PromptBuilder;

        internal Task<string> RequestConsigne(int attempt)
        {
            // The attempt number does not change the request: each call sends the GetString10515
            // text and contenu with 60 as the limit argument, where RunConsigneQuery passes 1500,
            // and abandon must be set so its token can be read.
            return TaskOrchestrator.CallModelAsync(conf, PromptBuilder.projet, StringResources.GetString10515(), PromptBuilder.contenu, 60, delai, abandon.Token);
        }
    }

    private sealed class MessageCapture
    {
        public string gardee;
        public TaskOrchestrator Planner;
        public Config2 tache;
        public string message;

        internal void SetKept(string text)
        {
            // Stores the text so the caller can read gardee after the delegate has run.
            gardee = text;
        }

        internal void AddMessage(string text)
        {
            Planner.AppendJournal(tache, text);
        }

        internal bool MatchesMessage((string, IReadOnlyList<string>, DateTime) entry)
        {
            // Exact string equality on the tuple's text element.
            return entry.Item1 == message;
        }
    }

    private sealed class MessagePieceFilter
    {
        public string message;
        public Config2 tache;

        internal bool MatchesMessage((string, IReadOnlyList<string>, DateTime) entry)
        {
            return entry.Item1 == message;
        }

        internal bool IsNotPiece(string piece)
        {
            // Keeps pieces that the task does not already list.
            return !tache.Pieces.Contains(piece);
        }
    }

    private sealed class TextMatcher
    {
        public string texte;

        internal bool MatchesText((string, IReadOnlyList<string>, DateTime) entry)
        {
            return entry.Item1 == texte;
        }
    }

    private sealed class VersionHolder
    {
        public Attempt version;
    }

    private sealed class ActiveVersionMatcher
    {
        public Improvement VersionState;

        internal bool IsActiveVersion(Attempt attempt)
        {
            // The active attempt is the one whose Numero equals VersionState.Active.
            return attempt.Numero == VersionState.Active;
        }
    }

    private sealed class PropertyNameFilter
    {
        public string[] noms;

        internal bool HasName(JsonProperty property)
        {
            // A property matches when its name equals any entry of noms, ignoring case; a new
            // matcher is created for each property.
            PropertyNameMatcher matcher = new PropertyNameMatcher();
            matcher.Property = property;
            return noms.Any(matcher.NameEquals);
        }
    }

    private sealed class PropertyNameMatcher
    {
        public JsonProperty Property;

        internal bool NameEquals(string name)
        {
            return Property.Name.Equals(name, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ChangedValueFilter
    {
        public Dictionary<string, string> avant;

        internal bool IsChanged(KeyValuePair<string, string> pair)
        {
            // GetValueOrDefault gives null for a missing key, so a new key with a non-null value
            // counts as changed, while a missing key whose new value is null does not.
            return avant.GetValueOrDefault(pair.Key) != pair.Value;
        }
    }

    private sealed class MessageTupleMatcher
    {
        public string message;

        internal bool MatchesMessageTuple((string, IReadOnlyList<string>) entry)
        {
            return entry.Item1 == message;
        }
    }

    private sealed class PieceFilter
    {
        public Config2 tache;
        public Func<string, bool> Predicate;

        internal bool IsNotPieceOfTask(string piece)
        {
            return !tache.Pieces.Contains(piece);
        }
    }

    private sealed class ConsigneQueryRunner
    {
        public Project projet;
        public string contenu;
        public CancellationTokenSource abandon;
        public AppSettings conf;
        public string consigne;
        public TimeSpan delai;

        internal Task<string> RunConsigneQuery(int attempt)
        {
            return TaskOrchestrator.CallModelAsync(conf, projet, consigne, contenu, 1500, delai, abandon.Token);
        }
    }

    private sealed class AiCallRunner
    {
        public string consigne;
        public string contenu;
        public CancellationToken jeton;
        public AppSettings conf;
        public int maxTokens;
        public Project projet;
        public TimeSpan delai;
        public Func<AppSettings, AiProvider, Task<string>> Sender;

        internal Task<string> RunAi()
        {
            // The static hook is read once into a local, so the null test and the call use the
            // same delegate even if the field changes in between.
            Func<string, string, CancellationToken, Task<string>> simulated = TaskOrchestrator.AvisSimule;
            if (simulated == null)
            {
                if (!conf.OpenRouter)
                {
                    // Sender is assigned RunSimpleAi on first use through ??=, so later calls on
                    // this instance reuse that delegate.
                    return ContextResolver.RunAsync<string>(conf, projet, Sender ??= RunSimpleAi, jeton);
                }
                // With OpenRouter enabled the request goes to ContextResolver.GenerateAsync with
                // maxTokens and the project.
                return ContextResolver.GenerateAsync(conf, consigne, contenu, maxTokens, projet, null, false, null, null, true);
            }
            // When a simulated responder is set, it replaces every model call and receives the
            // instruction, the content and the token.
            return simulated(consigne, contenu, jeton);
        }

        internal Task<string> RunSimpleAi(AppSettings settings, AiProvider provider)
        {
            // The provider argument is not passed on; the request uses the settings, the
            // instruction, the content, delai and the token.
            return TaskOrchestrator.AskModelAsync(settings, consigne, contenu, delai, jeton);
        }
    }

    private sealed class DelayLoop
    {
        public CancellationToken jeton;
        public TaskOrchestrator Planner;

        /// <summary>
        /// Raises Change about once a second until the token is cancelled.
        /// </summary>
        internal async Task RunDelayLoop()
        {
            try
            {
                while (!jeton.IsCancellationRequested)
                {
                    // A cancellation during the wait makes Task.Delay throw
                    // OperationCanceledException, which ends the loop through the empty catch;
                    // Change may be null, hence the null-conditional call.
                    await Task.Delay(1000, jeton);
                    Planner.Change?.Invoke();
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private sealed class TeamAdviceCapture
    {
        public string gardee;
        public TaskOrchestrator Planner;
        public Config2 tache;
        public string avisEquipe;

        internal void SetKept(string text)
        {
            gardee = text;
        }

        internal void AddTeamAdvice(string text)
        {
            // Writes to the task journal first, then keeps the same text in avisEquipe for the
            // caller.
            Planner.AppendJournal(tache, text);
            avisEquipe = text;
        }
    }

    private sealed class SuiteFilter
    {
        public List<TaskPart> suites;
        public TaskPart Here;
        public Func<TaskPart, bool> Predicate;

        internal bool IsNotSuite(TaskPart part)
        {
            return !suites.Contains(part);
        }

        internal bool IsOtherPart(TaskPart part)
        {
            // Selects parts that are not Apres and are not the Here instance itself, compared by
            // reference.
            return !part.Apres && !ReferenceEquals(part, Here);
        }
    }

    private sealed class MinutesApplier
    {
        public Config2 racine;
        public int? minutes;

        internal void ApplyMinutes(Config2 task)
        {
            // The task's Id is added to the root's Separees whether or not minutes are known.
            racine.Separees.Add(task.Id);
            if (minutes.HasValue)
            {
                // Adds 3 to the estimate, so 20 minutes becomes 23.0; null minutes leave
                // MinutesPrevues unchanged.
                task.MinutesPrevues = minutes.GetValueOrDefault() + 3d;
            }
        }
    }

    private sealed class PartieExcluder
    {
        public TaskPart partie;

        internal bool IsNotPartie(TaskPart part)
        {
            // Compared by reference, so an equal but distinct part is still kept.
            return !ReferenceEquals(part, partie);
        }
    }

    private sealed class SuiteTextBuilder
    {
        public TaskPart Here;

        internal string BuildSuiteText(TaskPart part)
        {
            // Only the Here part gets the GetString10516 marker after its snippet.
            return TaskOrchestrator.FormatTextSnippet(part) + (ReferenceEquals(part, Here) ? StringResources.GetString10516() : StringResources.GetString138());
        }
    }

    private sealed class SplitPartsBuilder
    {
        public WorkEstimate decoupe;
        public List<string> noms;

        internal bool IsUnsplitPart(TaskPart part)
        {
            // Selects Apres parts that decoupe.Parties does not contain.
            return part.Apres && !decoupe.Parties.Contains(part);
        }

        internal (List<TaskPart>, HashSet<string>) BuildMergeTuple(TaskPart part)
        {
            // Starts a merge group of one part, paired with the place names that ExtractPlaceNames
            // finds in its text out of noms.
            return (new List<TaskPart> { part }, TaskOrchestrator.ExtractPlaceNames(part.Texte, noms));
        }
    }

    private sealed class PartieIndexer
    {
        public WorkEstimate decoupe;

        /// <summary>
        /// Used as a sort key: parts absent from decoupe.Parties get int.MaxValue and sort last,
        /// e.g. with Parties [a, b], b gives 1 and any other part gives int.MaxValue.
        /// </summary>
        internal int GetPartieIndex(TaskPart part)
        {
            int index = decoupe.Parties.IndexOf(part);
            if (index < 0)
            {
                return int.MaxValue;
            }
            return index;
        }
    }

    private sealed class SeparateMarker
    {
        public Config2 tache;
        public Config2 racine;

        internal bool IsTask(Config2 other)
        {
            return ReferenceEquals(other, tache);
        }

        internal void AddSeparated(Config2 other)
        {
            // Marks the other task as separated under racine by adding its Id.
            racine.Separees.Add(other.Id);
        }
    }

    private sealed class SeparateProjectFilter
    {
        public Config2 racine;
        public Project projet;

        internal bool IsOtherRelatedTask(Config2 other)
        {
            // Other root tasks of the project, excluding racine itself by reference.
            return !ReferenceEquals(other, racine) && TaskOrchestrator.IsRootTask(projet, other);
        }
    }

    private sealed class ProjectFilter
    {
        public Project projet;

        internal bool IsInProject(Config2 task)
        {
            return TaskOrchestrator.IsRootTask(projet, task);
        }
    }

    private sealed class ProjectTaskFinder
    {
        public Project projet;
        public Config2 racine;

        internal Config2 FindProjectTask(Config2 task)
        {
            // Resolves a task to its root within projet through FindRoot.
            return TaskOrchestrator.FindRoot(projet, task);
        }

        internal bool IsInProjectAlt(Config2 task)
        {
            return TaskOrchestrator.IsRootTask(projet, task);
        }

        internal bool IsNotRoot(Config2 task)
        {
            return !ReferenceEquals(task, racine);
        }
    }

    private sealed class ProjectMatcher
    {
        public Project projet;

        internal bool IsProjectMember(Config2 task)
        {
            return TaskOrchestrator.IsRootTask(projet, task);
        }
    }

    private sealed class ScheduleChecker
    {
        public TaskOrchestrator Planner;
        public Project projet;

        internal bool HasNoSchedule(Config2 task)
        {
            // The task passes only when GetReunionRefusalReason returns null for it.
            return Planner.GetReunionRefusalReason(projet, task) == null;
        }
    }

    private sealed partial class RangeExclusionFilter
    {
        /// <summary>
        /// List of strings held for RangeExclusionFilter's methods.
        /// </summary>
        public List<string> rangees;
    }
}
