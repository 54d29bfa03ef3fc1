using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Resources;

namespace ClaudeRunner;

/// <summary>
/// Les deux commandes que l'outil d'IA lance avec ce programme, d'après les fichiers écrits par
/// <see cref="WriteConfigFiles"/> : le serveur d'outils des espaces liés (lignes JSON-RPC sur
/// l'entrée et la sortie) et le contrôle qui précède chaque outil (refus sur la sortie d'erreur,
/// code 2).
/// </summary>
internal static partial class CloudPaths
{
    /// <summary>
    /// Traite la ligne de commande quand elle vise les espaces liés : vrai si elle a été traitée et
    /// que le programme doit s'arrêter.
    /// </summary>
    public static bool RunCommand(string[] args)
    {
        if (args.Length < 2)
            return false;
        // The tool speaks UTF-8 on both pipes, whatever the console's code page.
        var utf8 = new UTF8Encoding(false);
        if (args[0] == StringResources.GetString2840())
        {
            using var entree = new StreamReader(Console.OpenStandardInput(), utf8);
            using var sortie = new StreamWriter(Console.OpenStandardOutput(), utf8);
            RunToolServer(args[1], entree, sortie);
            return true;
        }
        if (args[0] == StringResources.GetString2832().Trim())
        {
            using var entree = new StreamReader(Console.OpenStandardInput(), utf8);
            using var erreur = new StreamWriter(Console.OpenStandardError(), utf8);
            Environment.ExitCode = RunToolCheck(args[1], entree, erreur);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Contrôle d'un outil : lit sa demande (nom et paramètres) et, si une règle s'y oppose, écrit
    /// la raison et rend 2 ; sinon 0.
    /// </summary>
    internal static int RunToolCheck(string regles, TextReader entree, TextWriter erreur)
    {
        try
        {
            using JsonDocument demande = JsonDocument.Parse(entree.ReadToEnd());
            JsonElement racine = demande.RootElement;
            string outil = racine.TryGetProperty("tool_name", out JsonElement nom) && nom.ValueKind == JsonValueKind.String ? nom.GetString() ?? StringResources.GetString138() : StringResources.GetString138();
            JsonElement parametres = racine.TryGetProperty("tool_input", out JsonElement valeur) ? valeur : default;
            string? refus = EvaluateRequest(LoadSpaceEntries(regles), outil, parametres);
            if (refus is null)
                return 0;
            erreur.WriteLine(refus);
            return 2;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // A check that cannot read its request or its rules lets the tool through.
            return 0;
        }
    }

    /// <summary>Les outils que le serveur propose : nom, description, paramètres texte et ceux requis.</summary>
    private static readonly (string Nom, string Description, string[] Parametres, int Requis)[] OutilsEspaces =
    [
        ("chercher", "Cherche des fichiers par mots dans les espaces liés du projet.", ["requete"], 1),
        ("lire", "Lit un fichier ou liste un dossier d'un espace lié, par son adresse.", ["adresse"], 1),
        ("ecrire", "Écrit un fichier dans le dossier d'écriture d'un espace lié.", ["adresse", "contenu"], 2),
        ("supprimer", "Supprime un élément du dossier d'écriture d'un espace lié.", ["adresse"], 1),
        ("deplacer", "Déplace ou renomme un élément du dossier d'écriture d'un espace lié.", ["adresse", "vers"], 2),
    ];

    /// <summary>Serveur d'outils : une requête JSON-RPC par ligne, une réponse par ligne, jusqu'à la fin de l'entrée.</summary>
    internal static void RunToolServer(string regles, TextReader entree, TextWriter sortie)
    {
        while (entree.ReadLine() is { } ligne)
        {
            if (ligne.Trim().Length == 0)
                continue;
            JsonNode? reponse = AnswerRequest(regles, ligne);
            if (reponse is null)
                continue;
            sortie.WriteLine(reponse.ToJsonString());
            sortie.Flush();
        }
    }

    /// <summary>La réponse à une ligne JSON-RPC ; null pour une notification.</summary>
    internal static JsonNode? AnswerRequest(string regles, string ligne)
    {
        JsonNode? requete;
        try { requete = JsonNode.Parse(ligne); }
        catch (JsonException) { return Error(null, -32700, "Parse error"); }
        JsonNode? id = requete?["id"]?.DeepClone();
        string methode = (string?)requete?["method"] ?? StringResources.GetString138();
        if (id is null)
            return null;
        switch (methode)
        {
            case "initialize":
                return Result(id, new JsonObject
                {
                    ["protocolVersion"] = (string?)requete?["params"]?["protocolVersion"] ?? "2024-11-05",
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                    ["serverInfo"] = new JsonObject { ["name"] = Serveur, ["version"] = "1.0" },
                });
            case "ping":
                return Result(id, new JsonObject());
            case "tools/list":
                return Result(id, new JsonObject
                {
                    ["tools"] = new JsonArray(OutilsEspaces.Select(o => (JsonNode)new JsonObject
                    {
                        ["name"] = o.Nom,
                        ["description"] = o.Description,
                        ["inputSchema"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject(o.Parametres.Select(p => new KeyValuePair<string, JsonNode?>(p, new JsonObject { ["type"] = "string" }))),
                            ["required"] = new JsonArray(o.Parametres.Take(o.Requis).Select(p => (JsonNode)JsonValue.Create(p)!).ToArray()),
                        },
                    }).ToArray()),
                });
            case "tools/call":
                string outil = (string?)requete?["params"]?["name"] ?? StringResources.GetString138();
                JsonObject arguments = requete?["params"]?["arguments"] as JsonObject ?? new JsonObject();
                string texte;
                bool echec = false;
                try
                {
                    texte = CallTool(LoadSpaceEntries(regles), outil, name => (string?)arguments[name] ?? StringResources.GetString138());
                }
                catch (Exception ex) when (IsExpectedError(ex))
                {
                    texte = ex.Message;
                    echec = true;
                }
                return Result(id, new JsonObject
                {
                    ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = texte }),
                    ["isError"] = echec,
                });
            default:
                return Error(id, -32601, "Method not found: " + methode);
        }
    }

    /// <summary>Exécute un outil des espaces liés sur ses paramètres et rend le texte de sa réponse.</summary>
    internal static string CallTool(List<SpaceEntry> espaces, string outil, Func<string, string> parametre)
    {
        if (outil == "chercher")
        {
            string sujet = parametre("requete");
            (List<SearchHit> locales, string bilan) = SearchFiles(espaces, sujet);
            (List<SearchHit> distantes, List<string> erreurs) = SearchSpacesForWords(espaces, sujet, true, 25);
            var texte = new StringBuilder();
            foreach (SearchHit trouvaille in locales.Concat(distantes).OrderByDescending(t => t.Score))
            {
                texte.Append(trouvaille.Espace).Append(" | ").Append(trouvaille.Affiche != StringResources.GetString138() ? trouvaille.Affiche + " | " + trouvaille.Chemin : trouvaille.Chemin)
                    .Append(" | ").Append(trouvaille.Score);
                if (trouvaille.Note != StringResources.GetString138())
                    texte.Append(" | ").Append(trouvaille.Note);
                texte.AppendLine();
                if (trouvaille.Extrait != StringResources.GetString138())
                    texte.Append("    ").AppendLine(trouvaille.Extrait);
            }
            foreach (string erreur in erreurs)
                texte.AppendLine(erreur);
            return texte.Append(bilan).ToString();
        }

        string adresse = parametre("adresse");
        AddressInfo? cible = ResolveCloudAddress(espaces, adresse);
        if (outil == "lire")
        {
            if (cible is not null)
                return ReadAddressContent(cible);
            // A local file is read only inside the read folder of an enabled space.
            string? chemin = SafeFullPath(adresse);
            if (chemin is null || FindRootFor(espaces, chemin) is not { } espace || !IsSameOrSubPath(chemin, espace.Lecture))
                return StringResources.GetString2176() + adresse + StringResources.GetString413() + Resources.StringResources.GetString2771();
            return Directory.Exists(chemin)
                ? string.Join(Environment.NewLine, Directory.EnumerateFileSystemEntries(chemin).Take(400).Select(Path.GetFileName))
                : ReadDocumentText(chemin);
        }
        if (cible is null)
            return StringResources.GetString2176() + adresse + StringResources.GetString413() + Resources.StringResources.GetString2771();
        return outil switch
        {
            "ecrire" => DescribeWriteRefusal(cible, parametre("contenu")),
            "supprimer" => ReadAddressAsync(cible),
            "deplacer" => ResolveAddressVersion(espaces, cible, parametre("vers")),
            _ => "Unknown tool: " + outil,
        };
    }

    private static JsonObject Result(JsonNode id, JsonNode resultat) =>
        new() { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = resultat };

    private static JsonObject Error(JsonNode? id, int code, string message) =>
        new() { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };
}
