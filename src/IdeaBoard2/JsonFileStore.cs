using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using App.Planning;
using Resources;

namespace IdeaBoard2;

/// <summary>The workspace windows, persisted as a JSON list in their own file in the data folder.</summary>
internal static class JsonFileStore
{
    // Write indented so the file stays readable.
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// The file name comes from StringResources.BGg(); the path is fixed once per process when the
    /// class is first used.
    /// </summary>
    private static readonly string Fichier = Path.Combine(AppPaths.Donnees, StringResources.BGg());

    public static List<WorkspaceWindow> LoadItems()
    {
        try
        {
            // A file holding JSON null yields an empty list instead of null.
            return File.Exists(Fichier)
                ? JsonSerializer.Deserialize<List<WorkspaceWindow>>(File.ReadAllText(Fichier), Options) ?? new()
                : new();
        }
        // A file that fails to read must not fail the caller: it gets an empty list.
        catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
        {
            ErrorReporter.Note(ex, false);
        }
        return new();
    }

    public static void SaveItems(IEnumerable<WorkspaceWindow> transfers)
    {
        // A failed save is reported, never thrown.
        try
        {
            // Creating the folder first lets the first save succeed on a fresh install; it does
            // nothing when the folder exists.
            Directory.CreateDirectory(AppPaths.Donnees);
            // The list is materialized before serializing, so the input sequence is enumerated
            // once and written as a JSON array.
            FileWriter.WriteAtomic(Fichier, JsonSerializer.Serialize(transfers.ToList(), Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ErrorReporter.Note(ex, reportingNow: false); }
    }
}
