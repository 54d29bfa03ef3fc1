/*
 * Turns an error message into a guided three-part explanation by testing the trimmed text against
 * ordered keyword groups, where the first group with any case-insensitive hit decides the result.
 * A message holding one particular marker, or matching no group, is returned trimmed instead.
 */
using Resources;

namespace ClaudeRunner;

// Remplace un message d'erreur reconnu par une explication guidée.
internal static class TextNormalizer
{
    // Retourne l'explication liée aux mots-clés trouvés, sinon le message nettoyé.
    public static string Normalize(string message)
    {
        // Trimming once here means the keyword tests and both trimmed returns use the same text; a
        // null message throws at Trim.
        var t = new TextMatcher { Text = message.Trim() };
        // This test is ordinal and case-sensitive, unlike the group tests, and it runs first so a
        // message carrying this marker is never replaced.
        if (t.Text.Contains(StringResources.Zm(), StringComparison.Ordinal))
        {
            return t.Text;
        }
        // Groups are tried top to bottom, so a message matching keywords from two groups gets the
        // earlier group's explanation.
        if (t.ContainsAny(StringResources.ZN(), StringResources.Zn(), StringResources.ZO(), StringResources.Zo()))
        {
            return Compose(StringResources.ZP(), StringResources.Zp(), StringResources.ZQ());
        }
        if (t.ContainsAny(StringResources.Zq(), StringResources.ZR(), StringResources.Zr()))
        {
            return Compose(StringResources.ZS(), StringResources.Zs(), StringResources.ZT());
        }
        if (t.ContainsAny(StringResources.Zt()))
        {
            return Compose(StringResources.ZU(), StringResources.Zu(), StringResources.ZV());
        }
        if (t.ContainsAny(StringResources.Zv(), StringResources.ZW(), StringResources.Zw()))
        {
            return Compose(StringResources.ZX(), StringResources.Zx(), StringResources.ZY());
        }
        if (t.ContainsAny(StringResources.Zy(), StringResources.ZZ(), StringResources.Zz()))
        {
            return Compose(StringResources.zA(), StringResources.za(), StringResources.zB());
        }
        if (t.ContainsAny(StringResources.zb(), StringResources.zC(), StringResources.zc(), StringResources.zD(),
            StringResources.zd(), StringResources.zE()))
        {
            return Compose(StringResources.ze(), StringResources.zF(), StringResources.zf());
        }
        if (t.ContainsAny(StringResources.zG(), StringResources.pr(), StringResources.zg(), StringResources.zH()))
        {
            return Compose(StringResources.zh(), StringResources.zI(), StringResources.zi());
        }
        if (t.ContainsAny(StringResources.zJ(), StringResources.zj(), StringResources.zK(), StringResources.zk()))
        {
            return Compose(StringResources.zL(), StringResources.zl(), StringResources.zM());
        }
        if (t.ContainsAny(StringResources.zm(), StringResources.zN()))
        {
            return Compose(StringResources.zn(), StringResources.zO(), StringResources.zo());
        }
        // This last group also accepts a message that merely starts with its prefix, ignoring
        // case.
        if (t.Text.StartsWith(StringResources.zP(), StringComparison.OrdinalIgnoreCase)
            || t.ContainsAny(StringResources.zp(), StringResources.zQ(), StringResources.zq(), StringResources.zR(),
            StringResources.zr(), StringResources.zS(), StringResources.zs()))
        {
            return Compose(StringResources.zT(), StringResources.zt(), StringResources.zU());
        }

        return t.Text;
    }

    // Construit une explication guidée en trois parties.
    private static string Compose(string first, string second,
        string third)
    {
        // Parts are joined by two separator resources: Compose(a, b, c) yields a, first separator,
        // b, second separator, c.
        return $"{first}{StringResources.zu()}{second}{StringResources.zV()}{third}";
    }

    // Recherche des mots-clés dans un texte sans tenir compte de la casse.
    private sealed class TextMatcher
    {
        public string Text = string.Empty;

        internal bool ContainsAny(params string[] words)
        {
            // Any stops at the first word found and returns false for an empty word list.
            return words.Any(ContainsText);
        }

        internal bool ContainsText(string word)
        {
            // OrdinalIgnoreCase compares characters without culture rules, so matching does not
            // depend on the current culture.
            return Text.Contains(word, StringComparison.OrdinalIgnoreCase);
        }
    }
}
