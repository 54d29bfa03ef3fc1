/*
 * Declares the contract for the phone view service and a process-wide store of live text outputs
 * keyed by name. TextBuffer only accumulates while Actif is true, and lowering it discards
 * everything held, so producers can append without checking. Dictionary access is serialized
 * through one lock, and Change is raised outside the lock after an append or after a clear that
 * removed something. ExtractResponseText reads a string from a fixed nested JSON path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Resources;

namespace AiSelection;

/// <summary>
/// Service de la vue téléphone : rendu de la vue courante et envoi de commandes.
/// </summary>
internal interface ITelephoneService
{
    Task<byte[]> RenderView(SuiviClaude.VueTelephone vue);

    Task<SuiviClaude.ReponseTelephone> SendCommand(string commande, System.Text.Json.JsonElement parametres);

    event Action Change;

    string? GetStatusLabel(bool actif);
}

/// <summary>
/// Sorties vivantes par clé, alimentées seulement tant que l'onglet est actif.
/// </summary>
internal static class TextBuffer
{
    /// <summary>
    /// A new number is issued each time a key is created, so a key that is cleared and then
    /// appended again gets a fresh Seq, which lets readers detect a restart.
    /// </summary>
    private static int compteur;

    /// <summary>
    /// Volatile, so a value set from one thread is seen by appenders that read it without the lock.
    /// </summary>
    private static volatile bool actif;

    /// <summary>Drapeau de l'onglet ouvert ; rien n'est conservé quand il est bas.</summary>
    public static bool Actif
    {
        get => actif;
        set
        {
            actif = value;
            if (value)
            {
                return;
            }
            lock (verrou)
            {
                textes.Clear();
            }
        }
    }

    public static event Action Change;

    /// <summary>
    /// Follows two nested objects, each identified by its type field, down to a string property;
    /// any missing property, wrong kind or other type value yields null.
    /// </summary>
    public static string ExtractResponseText(JsonElement message)
    {
        if (!message.TryGetProperty(StringResources.Brw(), out var value) || value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!value.TryGetProperty(StringResources.jx(), out var value2) || value2.GetString() != StringResources.BrX())
        {
            return null;
        }

        if (!value.TryGetProperty(StringResources.Brx(), out var value3) || value3.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!value3.TryGetProperty(StringResources.jx(), out var value4) || value4.GetString() != StringResources.BrY())
        {
            return null;
        }

        if (!value3.TryGetProperty(StringResources.Sv(), out var value5) || value5.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value5.GetString();
    }

    public static void AppendText(string cle, string texte)
    {
        // Nothing is stored while inactive, and one specific resource string is ignored.
        if (!Actif || texte == StringResources.GetString138())
        {
            return;
        }
        lock (verrou)
        {
            if (!textes.TryGetValue(cle, out (int Seq, StringBuilder Texte) tuple))
            {
                Dictionary<string, (int Seq, StringBuilder Texte)> dictionary = textes;
                string key = cle;
                (int, StringBuilder) value = (++compteur, new StringBuilder());
                tuple = value;
                dictionary[key] = value;
            }
            // Appends stop once a buffer reaches 200,000 characters, so the last accepted chunk
            // can go past the cap; Change is still raised for dropped text.
            if (tuple.Texte.Length < 200000)
            {
                tuple.Texte.Append(texte);
            }
        }
        Change?.Invoke();
    }

    public static void ClearText(string cle)
    {
        bool value;
        lock (verrou)
        {
            value = textes.Remove(cle);
        }
        // Change is raised only when the key existed.
        if (value)
        {
            Change?.Invoke();
        }
    }

    /// <summary>Numéro de séquence et texte, ou null si rien n'a encore été publié pour cette clé.</summary>
    public static (int Seq, string Texte)? GetSnapshot(string cle)
    {
        lock (verrou)
        {
            if (!textes.TryGetValue(cle, out (int Seq, StringBuilder Texte) tuple))
            {
                return null;
            }
            // The text is copied to a string so the caller can use it outside the lock.
            return (tuple.Seq, tuple.Texte.ToString());
        }
    }

    private static readonly object verrou = new object();

    /// <summary>
    /// Keys are compared ignoring case.
    /// </summary>
    private static readonly Dictionary<string, (int Seq, StringBuilder Texte)> textes = new Dictionary<string, (int Seq, StringBuilder Texte)>(StringComparer.OrdinalIgnoreCase);
}
