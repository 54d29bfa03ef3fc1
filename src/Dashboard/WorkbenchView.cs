using System.Text.Json;
using App.Planning;
using IdeaBoard2;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Resources;

namespace Dashboard;

/// <summary>
/// The block of a personal module: its page (index.html in the module folder) shown in a web
/// view, reloaded when the page file changes, with a link that asks for the module to be
/// reworked. <see cref="Commande"/> carries the module's calls to the host (InvokeModuleAsync).
/// </summary>
internal sealed class WorkbenchView : UserControl
{
    private readonly WebView2 vue = new() { Dock = DockStyle.Fill };
    private DateTime? pageLue;

    public ModuleManifest Module { get; }

    /// <summary>Runs one call of the module's page on the host: the action's name and its arguments.</summary>
    public Func<ModuleManifest, string, JsonElement[], Task<object?>> Commande { get; }

    /// <summary>The user asks for the module to be reworked.</summary>
    public event Action<WorkbenchView>? RetoucheDemandee;

    public WorkbenchView(ModuleManifest module, Func<ModuleManifest, string, JsonElement[], Task<object?>> commande)
    {
        Module = module;
        Commande = commande;
        BackColor = Palette2.Fond;
        vue.DefaultBackgroundColor = Palette2.Fond;
        var retoucher = new LinkLabel
        {
            Dock = DockStyle.Top,
            Height = 22,
            TextAlign = ContentAlignment.MiddleRight,
            Text = Translator.Translate(StringResources.bzq()),
            LinkColor = Palette2.Bleu,
            BackColor = Palette2.FondBloc,
        };
        retoucher.LinkClicked += (_, _) => RetoucheDemandee?.Invoke(this);
        vue.WebMessageReceived += OnWebMessageReceived;
        Controls.Add(vue);
        Controls.Add(retoucher);
        HandleCreated += async (_, _) =>
        {
            await vue.EnsureCoreWebView2Async();
            RefreshIfChanged();
        };
    }

    /// <summary>A call posted by the page ({ id, action, args }) runs through <see cref="Commande"/>; its
    /// result ({ id, result }), or the message of its error ({ id, error }), is posted back as JSON.</summary>
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var appel = JsonSerializer.Deserialize<Appel>(e.WebMessageAsJson)!;
        object reponse;
        try { reponse = new { appel.id, result = await Commande(Module, appel.action, appel.args ?? []) }; }
        catch (Exception ex) { reponse = new { appel.id, error = ex.Message }; }
        vue.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(reponse));
    }

    private sealed record Appel(JsonElement id, string action, JsonElement[]? args);

    private string Page => Path.Combine(Module.Dossier, StringResources.BJw());

    /// <summary>Loads the module's page when it was never shown or when its file was written since.</summary>
    public void RefreshIfChanged()
    {
        if (vue.CoreWebView2 is not { } coeur) return;
        DateTime? ecrite = File.Exists(Page) ? File.GetLastWriteTimeUtc(Page) : null;
        if (pageLue.HasValue && ecrite == pageLue) return;
        pageLue = ecrite;
        coeur.Navigate(new Uri(Page).AbsoluteUri);
    }
}
