using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AiSelection;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace Animation;

/// <summary>Le modèle correspond au moteur : un choix d’utilisation.</summary>
internal static partial class ContextResolver
{
    public static Func<Project?>? ProjetAffiche { get; set; }

    /// <summary>
    /// Test hook: when set, its answer replaces the real connectivity check for every provider, so
    /// the whole choice order can be driven without keys.
    /// </summary>
    internal static Func<AiProvider, bool>? ConnecteeSimulee;

    internal static bool IsConnected(AppSettings config, AiProvider ia)
        => ConnecteeSimulee?.Invoke(ia) ?? ModelRouter.IsUsable(config, ia);

    /// <summary>La raison pour laquelle un modèle ne peut pas travailler : clé jamais renseignée, ou compte épuisé jusqu’à tel heure.</summary>
    public static string? GetStatus(AppSettings config, AiProvider ia)
    {
        // An unconnected provider is reported before any quota check, so a missing key is never
        // shown as an exhausted account.
        if (!IsConnected(config, ia))
        {
            return ModelRouter.ProviderDisplayName(ia) + StringResources.GetString251();
        }
        // Only Claude without direct access asks the probe; if the probe returns null, the quota
        // reason below is used as for any other provider.
        if (ia == AiProvider.Claude && !ModelRouter.HasAccess(config, ia))
        {
            if (ClaudeClient.ClaudeIndisponible?.Invoke() is { } sonde)
            {
                return sonde;
            }
        }
        return QuotaTracker.GetExhaustionReason(config, ia);
    }

    /// <summary>L’ordre des essais : le choix du projet, ou sinon celui de l’onglet, ceux que l’utilisateur a raccordés, puis les autres.</summary>
    public static List<AiProvider> GetChoices(AppSettings config, Project? projet)
    {
        var ordre = new List<AiProvider>();
        if (projet is not null)
        {
            ordre.AddRange(ModelRouter.FullProviderChain(config, projet));
        }
        // The tab's provider is always added, even when it is not connected; the final filtering
        // is left to callers such as SortByRelevance.
        ordre.Add(ModelRouter.ProviderOf(config));
        // Connected providers without access of their own are added last; Distinct keeps the first
        // position, so the project chain and the tab keep priority.
        ordre.AddRange(ModelRouter.Toutes.Where(ia => IsConnected(config, ia) && !ModelRouter.HasAccess(config, ia)));
        return ordre.Distinct().ToList();
    }

    /// <summary>Places a node-level override at the head of GetChoices, keeping only connected providers.</summary>
    public static List<AiProvider> GetChoicesWithDefault(AppSettings config, Project? projet, AiProvider? iaOverride = null)
    {
        var ordre = GetChoices(config, projet);

        if (iaOverride.HasValue)
        {
            var prefere = iaOverride.GetValueOrDefault();
            // Inserting in front and then applying Distinct drops the override's later duplicate,
            // so it moves to the head instead of appearing twice.
            ordre.Insert(0, prefere);
        }

        // Unlike GetChoices, this list drops providers that are not connected, including an
        // override that is not connected.
        return ordre.Distinct().Where(ia => IsConnected(config, ia)).ToList();
    }

    /// <summary>La configuration pour un modèle : celle du projet s’il le prévoit, sinon celle de l’onglet basculée sur ce modèle.</summary>
    public static AppSettings ResolveConfig(AppSettings config, Project? projet, AiProvider precedent)
    {
        if (projet is not null && ModelRouter.FullProviderChain(config, projet).Contains(precedent))
        {
            return ModelRouter.ConfigForProvider(config, projet, precedent);
        }
        // Switching the tab config passes null for the two other arguments of WithProvider; when
        // the provider is already the tab's, the config is returned unchanged.
        return precedent != ModelRouter.ProviderOf(config) ? config.WithProvider(ModelRouter.ProviderKey(precedent), null, null) : config;
    }

    /// <summary>Les modèles disponibles, ceux dont le projet a atteint le seuil en dernier.</summary>
    public static List<AiProvider> SortByRelevance(AppSettings config, Project? projet, IEnumerable<AiProvider> modeles)
    {
        // OrderBy is a stable sort, so the choice order is kept within each group: with [A, B, C]
        // and only A past its threshold, the result is [B, C, A].
        return modeles
            .Where(ia => GetStatus(config, ia) is null)
            .OrderBy(ia => QuotaTracker.GetThresholdPhrase(config, projet, ia) is not null ? 1 : 0)
            .ToList();
    }

    /// <summary>La clé ou le compte du modèle, ou la phrase du projet s’il en a une : c’est elle qu’on dit à l’utilisateur.</summary>
    public static string? GetDescription(AppSettings config, Project? projet, AiProvider ia)
        => GetStatus(config, ia) ?? QuotaTracker.GetThresholdPhrase(config, projet, ia);

    /// <summary>La phrase du seuil atteint par le premier modèle, quand le projet ne continue pas au seuil.</summary>
    public static string? BuildRechargeMessage(AppSettings config, Project? projet, IReadOnlyList<AiProvider> modeles)
    {
        // A message is built only when the project explicitly refuses to continue at the
        // threshold; with no project, nothing is built.
        if (projet is { ContinuerAuSeuil: false } && modeles.Count > 0
            && QuotaTracker.FindThreshold(config, projet, modeles[0]) is { } seuil)
        {
            var reprise = seuil.Recharge is { } recharge ? string.Format(Translator.Translate(StringResources.GetString253()), TextFormatter.FormatTime(recharge)) : Translator.Translate(StringResources.GetString252());
            return string.Format(Translator.Translate(StringResources.GetString254()), Translator.Translate(seuil.Phrase(modeles[0])), reprise);
        }

        return null;
    }

    /// <summary>La première raison d’indisponibilité dans l’ordre des essais.</summary>
    public static string GetFirstStatus(AppSettings config, Project? projet = null)
        => GetChoices(config, projet).Select(ia => GetStatus(config, ia)).FirstOrDefault(raison => raison is not null) ?? StringResources.GetString257();

    public sealed record Choix(AppSettings Conf, AiProvider Provider, string? Relais);

    public static Choix? ChooseBest(AppSettings config, Project? projet = null)
    {
        var modeles = GetChoices(config, projet);
        var disponibles = SortByRelevance(config, projet, modeles);
        // Every provider may be unavailable, so null means no choice; the null test on the list
        // itself can never be true.
        if (disponibles is null || disponibles.Count < 1)
        {
            return null;
        }

        var choix = disponibles[0];
        // Relais stays null when the first choice in the order is the one retained; otherwise it
        // explains to the user why another provider took over.
        return new Choix(ResolveConfig(config, projet, choix), choix, choix == modeles[0] ? null : RelaisProjet(config, projet, modeles[0], choix));
    }

    /// <summary>Le nom du modèle retenu pour le projet.</summary>
    public static string GetLabel(AppSettings config, Project? projet)
        => ModelRouter.ProviderDisplayName(ChooseBest(config, projet)?.Provider ?? ModelRouter.ActiveProviderFor(config, projet));

    private static string RelaisProjet(AppSettings config, Project? projet, AiProvider premier, AiProvider relai)
    {
        // A connected first provider is explained by its threshold phrase only when it has no
        // status; otherwise the retry window is described.
        if (IsConnected(config, premier))
        {
            var phrase = GetStatus(config, premier) == null ? QuotaTracker.GetThresholdPhrase(config, projet, premier) : null;
            return phrase == null
                ? ModelRouter.DescribeRetryWindow(config, premier, relai)
                : phrase + StringResources.GetString235() + ModelRouter.ProviderDisplayName(relai) + StringResources.GetString255();
        }

        return ModelRouter.ProviderDisplayName(premier) + StringResources.GetString256() + ModelRouter.ProviderDisplayName(relai) + StringResources.GetString255();
    }

    public static AppSettings ResolveEffectiveConfig(AppSettings config, Project? projet = null)
        => ChooseBest(config, projet)?.Conf ?? config;

    /// <summary>
    /// Runs the call on the first available provider in the choice order, with that provider's
    /// configuration. A provider that answers that it is out of quota or unavailable is marked
    /// exhausted and the next one is tried; any other failure ends the run. With no provider
    /// available, the first reason is raised; a project that stops at its threshold raises the
    /// recharge message instead.
    /// </summary>
    public static async Task<T> RunAsync<T>(AppSettings config, Project? projet, Func<AppSettings, AiProvider, Task<T>> appel, CancellationToken annulation)
    {
        var modeles = SortByRelevance(config, projet, GetChoices(config, projet));
        if (modeles.Count == 0)
        {
            throw new InvalidOperationException(GetFirstStatus(config, projet));
        }
        if (BuildRechargeMessage(config, projet, modeles) is { } recharge)
        {
            throw new InvalidOperationException(recharge);
        }

        InvalidOperationException? derniere = null;
        foreach (var ia in modeles)
        {
            annulation.ThrowIfCancellationRequested();
            try
            {
                return await appel(ResolveConfig(config, projet, ia), ia);
            }
            catch (InvalidOperationException ex) when (QuotaTracker.IsQuotaMessage(ex.Message) || VoiceAssistant.IsUnavailableError(ex.Message))
            {
                QuotaTracker.MarkExhausted(ia, VoiceAssistant.ParseReminderTime(ex.Message), ex.Message);
                derniere = ex;
            }
        }
        throw derniere!;
    }

    public static Task<string> GenerateAsync(AppSettings config, string consigne, string contenu, int maxTokens, Project? projet = null, string? modele = null, bool sansLangue = false, int? reflexion = null, IReadOnlyList<string>? images = null, bool openRouter = true)
        => RunAsync<string>(config, projet, (conf, ia) => ClaudeClient.CompleteAsync(conf, consigne, contenu, maxTokens, modele, images, openRouter, true, sansLangue, reflexion), default);

    public static Project? Affiche => ProjetAffiche?.Invoke();
}
