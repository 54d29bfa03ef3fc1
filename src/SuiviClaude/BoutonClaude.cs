/*
 * Turns one line of text into an action button with a type, a value and an optional label, and
 * builds the caption shown for a button. Lire matches the line against a resource pattern, folds
 * several keyword spellings onto one canonical type each, cleans the value and splits off a label.
 * ParDefaut offers three fixed replies when a text ends with a question. Utilisable and Texte
 * query the disk on every read.
 */
using System.Linq;

namespace SuiviClaude;

internal sealed record BoutonClaude(string Type, string Valeur, string? Libelle)
{
    public const string Ouvrir = "ouvrir", Lancer = "lancer", Site = "site", Copier = "copier", Ranger = "ranger", Reponse = "reponse";
    public static string Consigne => Resources.StringResources.fd();

    /// <summary>
    /// Returns null if the pattern fails, if the lowercased keyword (é folded to e) fits no alias
    /// list, if the cleaned value equals GetString138(), or if a fH() value fails fN(). A fm()
    /// separator found after the first character splits off the label, which starts three
    /// characters past the separator's start. The type fe() or fF() also loses trailing . , ;.
    /// </summary>
    public static BoutonClaude? Lire(string ligne) { var f = System.Text.RegularExpressions.Regex.Match(ligne.Trim(), Resources.StringResources.fE()); if (!f.Success) return null; var o = f.Groups[1].Value.ToLowerInvariant().Replace('é', 'e'); var g = o == Resources.StringResources.fe() || o == Resources.StringResources.fg() || o == Resources.StringResources.fI() || o == Resources.StringResources.fi() ? Resources.StringResources.fe() : o == Resources.StringResources.fF() || o == Resources.StringResources.fj() ? Resources.StringResources.fF() : o == Resources.StringResources.fH() || o == Resources.StringResources.fh() || o == Resources.StringResources.fk() || o == Resources.StringResources.fL() ? Resources.StringResources.fH() : o == Resources.StringResources.ff() || o == Resources.StringResources.fl() ? Resources.StringResources.ff() : o == Resources.StringResources.fJ() || o == Resources.StringResources.fK() ? Resources.StringResources.fJ() : o == Resources.StringResources.fG() || o == Resources.StringResources.fM() ? Resources.StringResources.fG() : null; if (g is null) return null; var h = f.Groups[2].Value.Trim(); string? k = null; var m = h.LastIndexOf(Resources.StringResources.fm(), System.StringComparison.Ordinal); if (m > 0) { k = h[(m + 3)..].Trim().Trim('«', '»', '"', ' '); h = h[..m].Trim(); } var n = h.Trim('«', '»', '"', '`', ' '); if (g == Resources.StringResources.fe() || g == Resources.StringResources.fF()) n = n.TrimEnd('.', ',', ';'); return n == Resources.StringResources.GetString138() ? null : g == Resources.StringResources.fH() && !System.Text.RegularExpressions.Regex.IsMatch(n, Resources.StringResources.fN(), System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? null : new BoutonClaude(g, n, string.IsNullOrWhiteSpace(k) ? null : k); }

    /// <summary>
    /// Takes the last line that is non-empty after trimming spaces, * and _. If that line lacks a
    /// final '?', or its last fn()-separated segment matches fO() or fo(), the result is empty;
    /// otherwise it is a new list of three replies.
    /// </summary>
    public static System.Collections.Generic.List<string> ParDefaut(string texte) { var q = texte.ReplaceLineEndings(Resources.StringResources.GetString242()).Split('\n').Select(e => e.Trim().Trim('*', '_', ' ')).LastOrDefault(e => e.Length > 0) ?? Resources.StringResources.GetString138(); if (!q.EndsWith('?')) return []; var f = System.Text.RegularExpressions.Regex.Split(q, Resources.StringResources.fn()).Last().TrimStart('-', '>', ' '); return System.Text.RegularExpressions.Regex.IsMatch(f, Resources.StringResources.fO(), System.Text.RegularExpressions.RegexOptions.IgnoreCase) || System.Text.RegularExpressions.Regex.IsMatch(f, Resources.StringResources.fo(), System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? [] : new() { Resources.StringResources.fP(), Resources.StringResources.fp(), Resources.StringResources.fQ() }; }

    /// <summary>
    /// A fe() value must exist as a file or directory, and a fF() value as a file; any other type
    /// counts as usable.
    /// </summary>
    public bool Utilisable => this.Type == Resources.StringResources.fe() ? System.IO.File.Exists(this.Valeur) || System.IO.Directory.Exists(this.Valeur) : this.Type == Resources.StringResources.fF() ? System.IO.File.Exists(this.Valeur) : true;

    /// <summary>
    /// Each type gets a prefix followed by Libelle or, when Libelle is null, a name derived from
    /// Valeur. For fe() the prefix depends on whether Valeur is an existing directory, and the name
    /// is the last path segment after trailing slashes are trimmed. For fF() the name is the file
    /// name without its extension.
    /// </summary>
    public string Texte => this.Type == Resources.StringResources.fe() ? (System.IO.Directory.Exists(this.Valeur) ? Resources.StringResources.fR() : Resources.StringResources.fq()) + (this.Libelle ?? Resources.StringResources.fr() + System.IO.Path.GetFileName(this.Valeur.TrimEnd('\\', '/'))) : this.Type == Resources.StringResources.fF() ? Resources.StringResources.fS() + (this.Libelle ?? Resources.StringResources.fs() + System.IO.Path.GetFileNameWithoutExtension(this.Valeur)) : this.Type == Resources.StringResources.fH() ? Resources.StringResources.fT() + (this.Libelle ?? Resources.StringResources.fr() + System.Text.RegularExpressions.Regex.Replace(this.Valeur, Resources.StringResources.ft(), Resources.StringResources.GetString138(), System.Text.RegularExpressions.RegexOptions.IgnoreCase).TrimEnd('/')) : this.Type == Resources.StringResources.ff() ? Resources.StringResources.fU() + (this.Libelle ?? Resources.StringResources.fu() + this.Valeur + Resources.StringResources.fV()) : this.Type == Resources.StringResources.fG() ? this.Libelle ?? (this.Valeur.Equals(Resources.StringResources.fi(), System.StringComparison.OrdinalIgnoreCase) ? Resources.StringResources.fW() : Resources.StringResources.fv() + this.Valeur + Resources.StringResources.fV()) : this.Libelle ?? this.Valeur;
}
