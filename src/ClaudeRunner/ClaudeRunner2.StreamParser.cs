using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace ClaudeRunner;

internal static partial class ClaudeRunner2
{
    private sealed partial class StreamEventParser
    {
        private void ProcessEntry(JsonElement aa)
        {
            // An entry without a numeric id takes the next decremented value of numero, so each
            // id-less entry gets its own buffer and notees slot.
            long ab = aa.TryGetProperty(StringResources.bLq(), out JsonElement ac) && ac.ValueKind == JsonValueKind.Number ? ac.GetInt64() : --numero;
            // The event kind comes from the first of two properties, else a resource default. It
            // is lowercased so the Contains tests below ignore case.
            string ad = (GetStringProperty(aa, StringResources.bLR()) ?? GetStringProperty(aa, StringResources.jx()) ?? StringResources.GetString138()).ToLowerInvariant();
            string? ae = GetStringProperty(aa, StringResources.aAJ());
            // af treats an entry lacking the property as final; otherwise the value must equal a
            // resource value, ignoring case.
            bool af = ae is null || ae.Equals(StringResources.bLr(), StringComparison.OrdinalIgnoreCase);
            long ag = ReadContextSize(aa);
            if (ag > 0)
            {
                // Any positive context size overwrites the earlier one, so the latest entry wins.
                Session.Contexte = ag;
            }
            if (ad.Contains(StringResources.bLQ()) || ad.Contains(StringResources.Sv()) || ad.Contains(StringResources.KA()))
            {
                if (!textes.TryGetValue(ab, out var ai)) { textes[ab] = ai = new StringBuilder(); }
                string aj = GetStringProperty(aa, StringResources.BrY()) ?? StringResources.GetString138();
                // ak is a full text taken from one of three properties, while aj is a fragment.
                string? ak = GetStringProperty(aa, StringResources.Sv()) ?? GetStringProperty(aa, StringResources.SW()) ?? GetStringProperty(aa, StringResources.bLQ());
                // A full text replaces the buffer. A fragment that starts with the whole buffer is
                // a cumulative snapshot and also replaces it, and any other fragment is appended.
                // Example: buffer "Hel" with fragment "Hello" gives "Hello", and with fragment
                // "lo" also gives "Hello".
                if (ak is not null && ak.Length > 0) { ai.Clear().Append(ak); }
                else if (ai.Length > 0 && aj.StartsWith(ai.ToString(), StringComparison.Ordinal)) { ai.Clear().Append(aj); }
                else { ai.Append(aj); }
                // OnText always receives the whole accumulated text, not just the increment.
                if (OnText is not null && ai.Length > 0) { OnText(ai.ToString()); }
                // Only an entry that carries the property and is final flushes. Other entries keep
                // accumulating until ProcessResult or FlushAll.
                if (ae is not null && af) { FlushBuffer(ab); }
            }
            else if (ad.Contains(StringResources.bLS()) && af && notees.Add(ab))
            {
                // This branch fires once per id and only for final entries. Details come from a
                // nested object when present, else from the entry itself.
                JsonElement al = aa.TryGetProperty(StringResources.bLs(), out JsonElement am) && am.ValueKind == JsonValueKind.Object ? am : aa;
                string an = GetStringProperty(aa, StringResources.acg()) ?? GetStringProperty(al, StringResources.St()) ?? StringResources.bLT();
                // When neither property exists, ao is a default JsonElement of kind Undefined and
                // is passed on unchanged.
                JsonElement ao = al.TryGetProperty(StringResources.bLt(), out JsonElement ap) ? ap : al.TryGetProperty(StringResources.aEw(), out JsonElement aq) ? aq : default;
                // ar is true for an object, or for a string other than the resource default. When
                // it is true, a resource suffix is appended to the message.
                bool ar = al.TryGetProperty(StringResources.aDa(), out JsonElement @as) && (@as.ValueKind is JsonValueKind.Object or JsonValueKind.String) && !(@as.ValueKind == JsonValueKind.String && @as.GetString() == StringResources.GetString138());
                // The message is the name, a separator and at most 100 characters of detail,
                // trimmed before the suffix is added.
                OnMessage?.Invoke((an + StringResources.GetString197() + TextFormatter.Truncate(ExtractGeminiDetail(ao), 100)).Trim() + (ar ? StringResources.bLU() : StringResources.GetString138()));
            }
            else if ((ad.Contains(StringResources.bLu()) || aa.TryGetProperty(StringResources.bLV(), out JsonElement at)) && af && notees.Add(ab))
            {
                // Reads from the nested object under that property when it exists. The first of
                // three string properties is cut to 100 characters and placed behind a resource
                // prefix.
                JsonElement ax = aa.TryGetProperty(StringResources.bLV(), out JsonElement ay) ? ay : aa;
                OnMessage?.Invoke(StringResources.bLv() + TextFormatter.Truncate(GetStringProperty(ax, StringResources.acK()) ?? GetStringProperty(ax, StringResources.St()) ?? GetStringProperty(ax, StringResources.bkk()) ?? StringResources.GetString138(), 100));
            }
        }
        private void FlushBuffer(long aa)
        {
            // Gated by notees, so an id flushes at most once and never after another branch has
            // already reported it. Empty buffers return without being marked.
            if (!textes.TryGetValue(aa, out var ab) || ab.Length == 0 || !notees.Add(aa)) { return; }
            // DernierMessage keeps the full trimmed text from before any extraction.
            Session.DernierMessage = ab.ToString().Trim();
            // Passes the text through four extractors in turn, keeping Item1 of each result. What
            // remains is reported unless it equals the resource default.
            string ac = ExtractNumberedList(ExtractBulletList(Diagnostics(ExtractFlags(Session.DernierMessage).Item1).Item1).Item1).Item1.Trim();
            if (ac != StringResources.GetString138())
            {
                // Line endings become a resource separator and the text is cut to 4000 characters.
                OnMessage?.Invoke(StringResources.BTf() + TextFormatter.Truncate(ac.ReplaceLineEndings(StringResources.GetString197()), 4000));
            }
        }
        private void ProcessResult(JsonElement aa)
        {
            Session.ResultatVu = true;
            // Flushing first, in ascending id order, sends pending messages before the result
            // fields are set.
            foreach (long ab in textes.Keys.Order().ToList()) { FlushBuffer(ab); }
            // Each field keeps its previous Session value when the result lacks it.
            Session.Texte = GetStringProperty(aa, StringResources.bLQ()) ?? GetStringProperty(aa, StringResources.adA()) ?? GetStringProperty(aa, StringResources.Sv()) ?? GetStringProperty(aa, StringResources.SW()) ?? Session.Texte;
            Session.Statut = GetStringProperty(aa, StringResources.BFV()) ?? Session.Statut;
            Session.Erreur = ReadError(aa) ?? Session.Erreur;
            // Context size from the result only fills a gap; a value already seen in entries is
            // kept.
            if (Session.Contexte == 0L)
            {
                long ab = ReadContextSize(aa);
                if (ab > 0L)
                {
                    Session.Contexte = ab;
                }
            }
            long ac = ReadContextSize(aa);
            // ad is the first numeric value among four token property names under the usage
            // object.
            long ad = ReadTokens(aa, StringResources.BEt(), StringResources.bLW(), StringResources.bLw(), StringResources.bLX());
            if (ac + ad > 0)
            {
                // ag is another token count capped at ac, so ac - ag is never negative. Example:
                // with ac 1200, ag read as 300 and ad 50, this records ComputeTokens(900, 300,
                // 50). If ag were read as 1500, it becomes 1200 and the first argument becomes 0.
                long ag = Math.Min(ac, ReadTokens(aa, StringResources.BET(), StringResources.Bfo(), StringResources.bLx(), StringResources.bLY()));
                // Settings are loaded again on every result that reaches this point.
                UsageLimits.RecordPeak(AppSettings.LoadSettings(), AiProvider.Gemini, cleJetons, UsageLimits.ComputeTokens(ac - ag, ag, ad));
            }
        }
        private static long ReadTokens(JsonElement aa, params string[] noms)
        {
            if (!aa.TryGetProperty(StringResources.BER(), out JsonElement ab) || ab.ValueKind != JsonValueKind.Object) { return 0; }
            // Names are tried in order, and the first numeric value that fits in a long wins. A
            // missing or non-object usage property yields 0.
            foreach (string ae in noms) { if (ab.TryGetProperty(ae, out JsonElement af) && af.ValueKind == JsonValueKind.Number && af.TryGetInt64(out long ag)) { return ag; } }
            return 0;
        }
        public void FlushAll()
        {
            // Flushes every id in ascending order; FlushBuffer skips ids already reported.
            foreach (long ab in textes.Keys.Order().ToList()) { FlushBuffer(ab); }
        }
        /// <summary>
        /// Returns the first non-null of four string properties.
        /// </summary>
        private static string? ReadLabel(JsonElement aa) => GetStringProperty(aa, StringResources.bLy()) ?? GetStringProperty(aa, StringResources.bLZ()) ?? GetStringProperty(aa, StringResources.bLz()) ?? GetStringProperty(aa, StringResources.blA());
        private static string? ReadError(JsonElement aa)
        {
            if (aa.TryGetProperty(StringResources.aDa(), out JsonElement ab))
            {
                // When the error property exists, its kind decides the result. An object yields
                // one of two string fields or its raw JSON, a non-empty string yields itself, and
                // any other kind yields null without trying the fallback below.
                return ab.ValueKind switch
                {
                    JsonValueKind.Object => GetStringProperty(ab, StringResources.KA()) ?? GetStringProperty(ab, StringResources.BFV()) ?? ab.GetRawText(),
                    JsonValueKind.String => ab.GetString() is { Length: > 0 } ae ? ae : null,
                    _ => null,
                };
            }
            string? ac = GetStringProperty(aa, StringResources.KA());
            // Without that property, a non-empty message counts as an error only if the entry also
            // has a second resource-named property.
            return ac is { Length: > 0 } && aa.TryGetProperty(StringResources.GetString110(), out JsonElement ad) ? ac : null;
        }
        private static long ReadContextSize(JsonElement aa)
        {
            if (!aa.TryGetProperty(StringResources.BER(), out JsonElement ab) || ab.ValueKind != JsonValueKind.Object) { return 0; }
            // Same lookup as ReadTokens, over a fixed list of four names.
            foreach (string ae in new[] { StringResources.BEs(), StringResources.aEw(), StringResources.bla(), StringResources.blB() }) { if (ab.TryGetProperty(ae, out JsonElement af) && af.ValueKind == JsonValueKind.Number && af.TryGetInt64(out long ag)) { return ag; } }
            return 0;
        }
    }
    /// <summary>
    /// The static delegate slots start null here; Instance provides methods whose signatures match
    /// them.
    /// </summary>
    [Serializable]
    private sealed class DelegateCache
    {
        public static Func<SuiviClaude.EtapeTodo, bool>? StepIsOpen;
        public static Func<SuiviClaude.EtapeTodo, string>? StepLabel;
        public static Func<JsonElement, string>? JsonText;
        public static Func<string, bool>? ContentFilter;
        public static Func<string, string>? TrimBullet;
        public static Func<string, bool>? HasText;
        public static Func<string, bool>? IsNotHeader;
        public static Func<JsonElement, bool>? IsStatusDone;
        public static Func<JsonElement, (string Statut, string Texte, string ActiveForm)>? ToStepTuple2;
        public static Func<(string Statut, string Texte, string ActiveForm), SuiviClaude.EtapeTodo>? ToStep2;
        public static Func<string, bool>? IsNonEmpty;
        public static Func<string, string>? TrimWhitespace;
        public static Func<string, string>? TrimEnds;
        public static Func<string, bool>? IsDisplayable;
        public static Func<string, string>? StripMarkers;
        public static Func<string, bool>? IsValidTitle;
        public static Func<string, string>? FileNameOf;
        public static Func<string, bool>? IsNotBlank;
        public static readonly DelegateCache Instance = new();
        /// <summary>
        /// Compares against the same resource status value that IsDone checks in JSON.
        /// </summary>
        internal bool IsOpenStep(SuiviClaude.EtapeTodo aa) => aa.Statut == StringResources.adL();
        internal string StepSummary(SuiviClaude.EtapeTodo aa) => aa.Statut + aa.Texte;
        /// <summary>
        /// String values come back unquoted; any other kind comes back as its raw JSON text.
        /// </summary>
        internal string JsonToText(JsonElement aa) => aa.ValueKind is JsonValueKind.String ? aa.GetString() : aa.GetRawText();
        internal bool IsContentLine(string aa) => !Regex.IsMatch(aa, StringResources.blb()) && !aa.StartsWith(StringResources.blC(), StringComparison.Ordinal);
        /// <summary>
        /// Only leading markers are removed, after trimming. Example: "  - * item " becomes "item".
        /// </summary>
        internal string StripBullets(string aa) => aa.Trim().TrimStart('-', '*', '•').Trim();
        internal bool HasContent(string aa) => aa.Length > 0;
        internal bool HasLaunchButton(string aa) => SuiviClaude.BoutonClaude.Lire(aa) is not null;
        internal bool IsDone(JsonElement aa) => GetStringProperty(aa, StringResources.BFV()) == StringResources.adL();
        /// <summary>
        /// A missing status defaults to a resource value and missing text to the resource default;
        /// ActiveForm stays null when absent.
        /// </summary>
        internal (string Statut, string Texte, string ActiveForm) ToStepTuple(JsonElement aa) => (GetStringProperty(aa, StringResources.BFV()) ?? StringResources.adM(), GetStringProperty(aa, StringResources.SW()) ?? StringResources.GetString138(), GetStringProperty(aa, StringResources.blc()));
        /// <summary>
        /// For one resource status with a non-empty ActiveForm the step shows ActiveForm, otherwise
        /// Texte. The status is kept as read.
        /// </summary>
        internal SuiviClaude.EtapeTodo ToStep((string Statut, string Texte, string ActiveForm) t) => new(t.Statut == StringResources.adl() && !string.IsNullOrEmpty(t.ActiveForm) ? t.ActiveForm : t.Texte, t.Statut);
        internal bool IsNotWhitespace(string aa) => !string.IsNullOrWhiteSpace(aa);
        internal string TrimText(string aa) => aa.Trim();
        internal string Trim4(string aa) => aa.Trim();
        /// <summary>
        /// Rejects the resource default and any line starting with a resource prefix, ignoring
        /// case.
        /// </summary>
        internal bool IsNotEndMarker(string aa) => aa != StringResources.GetString138() && !aa.StartsWith(StringResources.blD(), StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Strips the listed marker characters from both ends only, never from the middle.
        /// </summary>
        internal string TrimMarkers(string aa) => aa.Trim('*', '•', '>', '`', '"', '\'', ':', '(', ')', '[', ']');
        /// <summary>
        /// A title must match the resource pattern and must not contain a resource substring.
        /// </summary>
        internal bool LooksLikeTitle(string aa) => Regex.IsMatch(aa, StringResources.bld()) && !aa.Contains(StringResources.bBX());
        internal string GetFileName(string aa) => Path.GetFileName(aa);
        internal bool HasNonWhitespace(string aa) => !string.IsNullOrWhiteSpace(aa);
    }
}
