using System.Reflection;
using App.Drawing;
using Domain;

namespace Tests;

/// <summary>
/// Faults mended in the drawing group: the conversation library's import and edit, and the idea
/// tree's review of new exchanges.
/// </summary>
public class ConversationTests
{
    static ConversationTests() => TestData.UseTempFolder();

    private const BindingFlags Prive = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;

    /// <summary>
    /// This is the real library file, so its content is saved and restored around the import test.
    /// </summary>
    private static readonly string Store = Path.Combine(ChatView.Dossier, "perplexity_asking_convs.json");

    [Fact]
    public void ImportLeavesAnUnreadableLibraryAsItWas()
    {
        // Null means the file did not exist, and it is deleted again in finally.
        string avant = File.Exists(Store) ? File.ReadAllText(Store) : null;
        string export = Path.Combine(TestData.UseTempFolder(), "export-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(export, "[]");
        try
        {
            Directory.CreateDirectory(ChatView.Dossier);
            // This is truncated JSON. The import has to throw and leave the file exactly as it was
            // written.
            File.WriteAllText(Store, "[{\"Uuid\":");
            Assert.ThrowsAny<System.Text.Json.JsonException>(() => ConversationStore.ImportFile(export));
            Assert.Equal("[{\"Uuid\":", File.ReadAllText(Store));
        }
        finally
        {
            if (avant is null) File.Delete(Store); else File.WriteAllText(Store, avant);
        }
    }

    [Fact]
    public void EditIsSavedIntoTheEditedConversationWhenAnotherRowIsClicked()
    {
        // The key makes these two conversations unique, so typing it in the search box lists only
        // them.
        string cle = Guid.NewGuid().ToString("N");
        Conversation Conv(string nom, int mois) => new()
        {
            Uuid = nom + cle, Titre = nom + " " + cle, ModifieeLe = new DateTimeOffset(2099, mois, 1, 0, 0, 0, TimeSpan.Zero),
            Messages = [new ChatMessage { IsFromUser = true, Texte = "texte de " + nom }],
        };
        var locales = ConversationStore.Load();
        locales.AddRange([Conv("a", 2), Conv("b", 1)]);
        ConversationStore.Save(locales);

        using var form = new ConversationForm(new ConversationForm.ConversationActions { ContinuerAvecAssistant = (_, _) => { }, Projets = () => [], OuvrirSurClaudeAi = _ => { } });
        form.Show();
        ((TextBox)Champ(form, "recherche")).Text = cle;
        var liste = (ListBox)Champ(form, "liste");
        liste.SelectedIndex = 0;
        ((Button)Champ(form, "boutonModifier")).PerformClick();
        ((TextBox)Champ(form, "edition")).Text = "Toi\nmodifié";
        // Selecting another row must save the edit into "a", which was being edited, and leave "b"
        // untouched.
        liste.SelectedIndex = 1;

        var apres = ConversationStore.Load();
        Assert.Equal("modifié", apres.Single(c => c.Uuid == "a" + cle).Messages.Single().Texte);
        Assert.Equal("texte de b", apres.Single(c => c.Uuid == "b" + cle).Messages.Single().Texte);
    }

    [Fact]
    public void NewExchangeAfterAReplacedOneIsSentToTheIdeaTree()
    {
        var tache = new Config2
        {
            Echanges = [new Exchange2 { Message = "echange-remplace", Remplace = true }, new Exchange2 { Message = "echange-relu" }, new Exchange2 { Message = "echange-nouveau" }],
        };
        var projet = new Project { Nom = "Arbre" };
        projet.Taches.Add(tache);
        // A count of 2 marks the first two exchanges as already reviewed, the replaced one
        // included, so only the third may reach the prompt.
        projet.ArbreVus[tache.Id] = 2;

        // BuildPrompt is private and static, so it is invoked with a null target.
        var demande = (string)typeof(Animation.IdeaTreeBuilder).GetMethod("BuildPrompt", Prive)!.Invoke(null, [projet, new List<Config2> { tache }, false]);

        Assert.Contains("echange-nouveau", demande);
        Assert.DoesNotContain("echange-relu", demande);
    }

    private static object Champ(object objet, string nom) => objet.GetType().GetField(nom, Prive)!.GetValue(objet);
}
