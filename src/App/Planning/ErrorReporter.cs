using IdeaBoard2;
using Resources;

namespace App.Planning;

/// <summary>
/// Consignation d'une erreur pour qu'elle ne disparaisse pas avec la fenêtre.
/// </summary>
static class ErrorReporter
{
    /// <summary>
    /// Passing false records to the log file only, without forwarding to ErrorLog.
    /// </summary>
    public static void Report(Exception aa, bool ab = true)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Donnees);
            File.AppendAllText(AppPaths.Erreurs, $"{StringResources.ErrorEntryPrefix()}{DateTime.Now.ToString(StringResources.ErrorDateFormat())}{Environment.NewLine}{aa}{Environment.NewLine}");
        }
        catch (IOException)
        {
            // le journal reste facultatif
        }

        // Forwarding still happens when the file write failed.
        if (ab)
        {
            ErrorLog.ReportException(aa);
        }
    }

    // ---- the same report under the names its callers use ----

    public static void Signaler(Exception aa, bool ab = true) => Report(aa, ab);
    public static void Note(Exception aa, bool reportingNow = true) => Report(aa, reportingNow);
    public static void JournaliserErreur(Exception aa, bool ab = true) => Report(aa, ab);
    public static void Enregistrer(Exception aa, bool ab = true) => Report(aa, ab);
    public static void Tracer(Exception aa, bool ab = true) => Report(aa, ab);
    public static void Remonter(Exception aa, bool ab = true) => Report(aa, ab);
    public static void Ecrit(Exception aa, bool journaliser = true) => Report(aa, journaliser);
}
