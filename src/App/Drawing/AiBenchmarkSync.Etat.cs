using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Planning;

namespace App.Drawing;

/// <summary>État de la mise à jour du comparatif (etat.json) et son journal (mise-a-jour.log).</summary>
internal static partial class AiBenchmarkSync
{
    /// <summary>L'état enregistré, ou null s'il est absent ou illisible.</summary>
    private static JsonObject? Etat()
    {
        lock (Verrou)
        {
            try
            {
                return File.Exists(FichierEtat) ? JsonNode.Parse(File.ReadAllText(FichierEtat, Encoding.UTF8)) as JsonObject : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return null;
            }
        }
    }

    /// <summary>Relit l'état, le modifie et le réécrit d'un seul coup.</summary>
    private static void Modifier(Action<JsonObject> modification)
    {
        lock (Verrou)
        {
            JsonObject etat = Etat() ?? new JsonObject();
            modification(etat);
            try
            {
                FileWriter.WriteAtomic(FichierEtat, etat.ToJsonString());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Tracer("État non enregistré : " + ex.Message);
            }
        }
    }

    /// <summary>Ajoute une ligne horodatée au journal ; un journal inaccessible est ignoré.</summary>
    private static void Tracer(string message)
    {
        lock (Verrou)
        {
            try
            {
                Directory.CreateDirectory(Dossier);
                File.AppendAllText(Journal,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
