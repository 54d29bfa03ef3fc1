/*
 * Serialises user messages as JSON lines onto an attached StreamWriter, which may be shared across
 * threads. Attach supplies the writer and a note callback, then raises Ouvert. Detach closes it
 * for good, and any later Attach closes the new writer straight away. Send and SendQuiet write
 * under the lock and return false when no writer is attached or a write fails.
 */
using System;
using System.IO;
using System.Text.Json;

namespace ClaudeRunner;

internal sealed class InputSession
{
    private readonly object verrou = new();
    private StreamWriter? entree;
    private Action<string>? noter;
    private bool ferme;

    public bool AccesPieces
    {
        get;
        init;
    }

    /// <summary>
    /// JsonEncodedText escapes the text, so a newline becomes \n and the message stays on one line.
    /// </summary>
    public static string EncodeLine(string texte) =>
        "{\u0022message\u0022:{\u0022role\u0022:\u0022user\u0022,\u0022content\u0022:\u0022"
        + JsonEncodedText.Encode(texte) + "\u0022}}";

    public event Action? Ouvert;

    internal void Attach(StreamWriter flux, Action<string> note)
    {
        lock (verrou)
        {
            if (ferme)
            {
                CloseQuietly(flux);
                return;
            }
            entree = flux;
            noter = note;
        }
        // Handlers run after the lock is released.
        Ouvert?.Invoke();
    }

    internal void Detach()
    {
        lock (verrou)
        {
            ferme = true;
            if (entree is not null)
            {
                CloseQuietly(entree);
            }
            entree = null;
        }
    }

    private static void CloseQuietly(StreamWriter flux)
    {
        try { flux.Close(); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }

    public bool Send(string texte, string affiche) => Write(texte, affiche, animer: true);

    public bool SendQuiet(string texte) => Write(texte, "", animer: false);

    private bool Write(string texte, string affiche, bool animer)
    {
        lock (verrou)
        {
            if (entree is null)
            {
                return false;
            }
            try
            {
                entree.WriteLine(EncodeLine(texte));
                entree.Flush();
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
            {
                // A failed writer is dropped but not closed; sends return false until another
                // Attach.
                entree = null;
                return false;
            }
            if (animer)
            {
                // Continuation lines of the echoed text are indented by two spaces.
                noter?.Invoke("▸ " + affiche.Trim().ReplaceLineEndings(Environment.NewLine + "  "));
            }
            return true;
        }
    }
}
