/*
 * Writes the AI-related parts of the phone JSON: a project's provider and its choices and relay
 * AIs, the usable providers, the multitask and startup options, and the effort levels. Each writer
 * that reads settings first collects everything inside a try. On an IO, invalid-operation or
 * argument error it reports and writes nothing, so no half-written object reaches the page.
 * WriteProviders and WriteMultitask are written for every page, and the selection and effort parts
 * only for the project the phone has open.
 */
using System.Drawing;
using System.Text.Json;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Txt = global::Resources.StringResources;

namespace RemotePhone;

internal sealed partial class PhoneBridge
{
    // -----------------------------------------------------------------------------------------
    // Choix de l'IA, des options et de l'effort pour un projet
    // -----------------------------------------------------------------------------------------

    /// <summary>
    /// L'IA du projet : son nom, sa couleur, les choix possibles et les IA qui peuvent prendre le relais.
    /// </summary>
    private static void WriteAiSelection(Utf8JsonWriter x, Project projet)
    {
        string nom;
        Color couleur;
        List<AiSelector.Choix> choix;
        List<AiSelector.IaDuProjet> ias;
        string modele;
        string fournisseur;
        // Collected before writing, so a failure leaves the JSON untouched.
        try
        {
            AppSettings config = AppSettings.LoadSettings();
            nom = AiSelector.DescribeProvider(config, projet, false, false);
            couleur = AiSelector.ProjectColor(config, projet);
            choix = AiSelector.BuildChoices(config, projet);
            fournisseur = ModelRouter.ProviderKey(ModelRouter.ActiveProviderFor(config, projet));
            ias = AiSelector.BuildProjectIas(config, projet);
            modele = ModelRouter.ModelLabel(config, projet);
        } catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
        {
            ErrorReporter.Report(ex, false);
            return;
        }
        x.WriteStartObject(Txt.Gt());
        x.WriteString(Txt.Lb(), nom);
        x.WriteBoolean(Txt.bAZ(), ModelRouter.HasSwitchableProvider(projet));
        x.WriteString(Txt.BVi(), HexColor(couleur));
        x.WriteString(Txt.BNw(), fournisseur);
        x.WriteStartArray(Txt.bTV());
        foreach (AiSelector.Choix c in choix)
        {
            Color teinte = AiSelector.ColorOf(c.Provider);
            x.WriteStartObject();
            x.WriteString(Txt.aBK(), c.Key);
            // A choice whose key equals the switchable marker gets a prefix on its label.
            x.WriteString(Txt.Lb(), (c.Key == Txt.bAZ() ? Txt.bAv() : Txt.GetString138()) + c.Label);
            x.WriteString(Txt.Buf(), c.Detail);
            x.WriteString(Txt.BVi(), HexColor(teinte));
            x.WriteBoolean(Txt.aZz(), c.Actif);
            x.WriteEndObject();
        }
        x.WriteEndArray();
        x.WriteString(Txt.GetString327(), modele);
        // True when the project names its own provider or has at least one relay AI.
        x.WriteBoolean(Txt.bTv(), !string.IsNullOrEmpty(projet.FournisseurIa) || (projet.IasRelais?.Count ?? 0) > 0);
        x.WriteStartArray(Txt.kz());
        foreach (AiSelector.IaDuProjet ia in ias)
        {
            Color teinte = AiSelector.ColorOf(ia.Provider);
            x.WriteStartObject();
            x.WriteString(Txt.aBK(), ModelRouter.ProviderKey(ia.Provider));
            x.WriteString(Txt.Lb(), ia.Label);
            x.WriteString(Txt.Buf(), ia.Detail);
            x.WriteString(Txt.BVi(), HexColor(teinte));
            x.WriteBoolean(Txt.bTW(), ia.Priorite);
            x.WriteBoolean(Txt.bTw(), ia.Permise);
            x.WriteNumber(Txt.BxW(), ia.Rang);
            x.WriteBoolean(Txt.aMZ(), ia.Travaille);
            // Optional fields are written only when set.
            if (ia.Souci is { } souci)
                x.WriteString(Txt.bTX(), souci);
            if (ia.Absente)
                x.WriteBoolean(Txt.bTx(), true);
            x.WriteEndObject();
        }
        x.WriteEndArray();
        x.WriteEndObject();
    }

    /// <summary>
    /// Les fournisseurs d'IA utilisables (celui par défaut et ceux configurés) avec leur modèle courant.
    /// </summary>
    private static void WriteProviders(Utf8JsonWriter x)
    {
        AiProvider defaut;
        List<(AiProvider, string, bool)> liste;
        try
        {
            AppSettings config = AppSettings.LoadSettings();
            defaut = ModelRouter.ProviderOf(config);
            // Lists the default provider plus any configured one, each with its current model name
            // (or a translated fallback) and an access flag.
            liste = ModelRouter.Toutes
                               .Where(ia => ia == defaut || ModelRouter.IsConfigured(config, ia))
                               .Select(ia => (ia,
                                              ModelRouter.CurrentModel(config, ia)?.Nom ?? Translator.Translate(Txt.Baa()),
                                              ModelRouter.HasAccess(config, ia)))
                               .ToList();
        } catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
        {
            ErrorReporter.Report(ex, false);
            return;
        }
        x.WriteStartArray(Txt.bTY());
        foreach ((AiProvider ia, string modele, bool acces) in liste)
        {
            Color teinte = AiSelector.ColorOf(ia);
            x.WriteStartObject();
            x.WriteString(Txt.aBK(), ModelRouter.ProviderKey(ia));
            x.WriteString(Txt.Lb(), ModelRouter.ProviderDisplayName(ia));
            x.WriteString(Txt.bHC(), modele);
            x.WriteBoolean(Txt.on(), acces);
            x.WriteBoolean(Txt.bTy(), ia == defaut);
            x.WriteString(Txt.BVi(), HexColor(teinte));
            x.WriteEndObject();
        }
        x.WriteEndArray();
    }

    /// <summary>Le mode multitâche du projet et les options de démarrage proposées.</summary>
    private static void WriteMultitask(Utf8JsonWriter x, Project? projet)
    {
        // The project may be null when no project is open on the phone.
        x.WriteStartObject(Txt.awd());
        x.WriteBoolean(Txt.aZz(), MultitaskToggle.IsMultitask(projet));
        x.WriteString(Txt.BiA(), Animation.StartupChoice.CleActuelle);
        x.WriteStartArray(Txt.bTZ());
        foreach (StartupOptions.Option option in StartupOptions.Choix)
        {
            x.WriteStartObject();
            x.WriteString(Txt.aBK(), option.Key);
            x.WriteString(Txt.bTz(), option.Icone);
            x.WriteString(Txt.Lb(), Translator.Translate(option.Court));
            x.WriteString(Txt.GetString327(), Translator.Translate(option.Explication));
            x.WriteEndObject();
        }
        x.WriteEndArray();
        x.WriteEndObject();
    }

    /// <summary>L'effort de l'IA du projet et les niveaux possibles.</summary>
    private static void WriteEffort(Utf8JsonWriter x, Project projet)
    {
        string modele;
        string effort;
        string dominant;
        bool registre;
        bool rapide;
        try
        {
            AppSettings config = AppSettings.LoadSettings();
            modele = Autonomy.DefaultModelName(projet, config);
            effort = config.EffortTaches;
            dominant = Autonomy.DominantEffort(config);
            registre = Autonomy.IsLedgerMode(projet, config);
            // True only when the active provider is the enum's default value and the model name
            // contains that marker, ignoring case.
            rapide = ModelRouter.ActiveProviderFor(config, projet) == default
                     && Autonomy.ModelNameFor(projet, config, null).Contains(Txt.GetString223(), StringComparison.OrdinalIgnoreCase);
        } catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
        {
            ErrorReporter.Report(ex, false);
            return;
        }
        x.WriteStartObject(Txt.adX());
        // A null effort is written as the first level, matching how SetEffort stores it.
        x.WriteString(Txt.btA(), projet.EffortIa ?? Txt.bTy());
        x.WriteString(Txt.bta(), modele);
        x.WriteString(Txt.bTy(), effort);
        x.WriteString(Txt.fZ(), dominant);
        x.WriteBoolean(Txt.btB(), registre);
        x.WriteBoolean(Txt.GetString223(), rapide);
        x.WriteStartArray(Txt.bTV());
        foreach (string niveau in EffortLevels())
        {
            x.WriteStartObject();
            x.WriteString(Txt.aBK(), niveau);
            // The first and last levels use fixed descriptions, and the others are described by
            // the model's effort text.
            x.WriteString(Txt.GetString327(),
                          niveau == Txt.bTy() ? Translator.Translate(Txt.btC())
                          : niveau == Txt.fZ() ? Translator.Translate(Txt.btb())
                          : Translator.Translate(Autonomy.EffortForModel(niveau)));
            x.WriteEndObject();
        }
        x.WriteEndArray();
        x.WriteEndObject();
    }
}
