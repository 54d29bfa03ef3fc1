/*
 * Stores a conversation log as indented JSON in a file tied to each project. GetLogPath builds
 * that file's path, and Load and Save read and write the file; both report I/O failures rather
 * than throwing.
 */
using System;
using System.IO;
using System.Text.Json;
using App.Planning;
using Domain;
using Resources;

namespace Animation;

internal static class LogStorage
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// The file name is the project's sheet file name without its extension, followed by a
    /// resource-supplied suffix.
    /// </summary>
    public static string GetLogPath(Project project)
        => Path.Combine(AppPaths.Donnees, StringResources.ha(), Path.GetFileNameWithoutExtension(ProfileMemory.GetSheetPath(project)) + StringResources.hB());

    public static Conversation Load(string? fichier)
    {
        try
        {
            // A null or missing path, or JSON text of "null", yields an empty Conversation.
            if (fichier is not null && File.Exists(fichier))
                return JsonSerializer.Deserialize<Conversation>(File.ReadAllText(fichier), Options) ?? new Conversation();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ErrorReporter.Report(ex, false);
        }
        return new Conversation();
    }

    public static void Save(string path, Conversation conversation)
    {
        try
        {
            // Keeps only the newest 300 lines and changes the caller's object; for example, 350
            // lines lose the first 50.
            if (conversation.Lignes.Count > 300)
                conversation.Lignes.RemoveRange(0, conversation.Lignes.Count - 300);
            FileWriter.WriteAtomic(path, JsonSerializer.Serialize(conversation, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorReporter.Report(ex, false);
        }
    }
}
