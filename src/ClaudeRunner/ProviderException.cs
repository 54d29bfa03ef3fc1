namespace ClaudeRunner;

/// <summary>
/// Erreur neutre levée par un fournisseur Cloud, avec son genre.
/// </summary>
internal sealed class ProviderException : Exception
{
    /// <summary>
    /// Initialise l'exception avec son genre et son message.
    /// </summary>
    public ProviderException(ErrorKind kind, string message) : base(message)
    {
        // The kind is kept apart from the message so callers can branch on it without parsing
        // text.
        Genre = kind;
    }

    /// <summary>
    /// Genre de l'erreur.
    /// </summary>
    public ErrorKind Genre { get; }
}
