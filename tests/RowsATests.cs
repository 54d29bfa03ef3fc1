using System.Reflection;
using App.Planning;
using Dashboard;
using Domain;
using IdeaBoard2;

namespace Tests;

/// <summary>Quota checks (job 38) are timed while a project is open, whatever AI answers it.</summary>
public class RowsATests
{
    static RowsATests() => TestData.UseTempFolder();

    [Fact]
    public void PendingRetryIsTimedWhileAProjectOnAnotherAiIsOpen()
    {
        Directory.CreateDirectory(AppPaths.Dossier);
        SynchronizationContext? avant = SynchronizationContext.Current;
        try
        {
            using var fenetre = new MainForm(false);
            List<Project> projets = Field<List<Project>>(fenetre, "projets");
            projets.Clear();
            projets.Add(new Project { Nom = "ouvert", FournisseurIa = ModelRouter.ProviderKey(AiProvider.ChatGpt) });
            DateTimeOffset essai = DateTimeOffset.Now.AddMinutes(5);
            Set(fenetre, "prochainEssai", essai);

            Invoke(fenetre, "ScheduleReset");

            Assert.Equal(essai, Field<DateTimeOffset?>(fenetre, "controlePrevu"));
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(avant);
        }
    }

    private static FieldInfo Info(object objet, string nom) =>
        objet.GetType().GetField(nom, BindingFlags.Instance | BindingFlags.NonPublic)!;

    private static T Field<T>(object objet, string nom) => (T)Info(objet, nom).GetValue(objet)!;

    private static void Set(object objet, string nom, object valeur) => Info(objet, nom).SetValue(objet, valeur);

    private static void Invoke(object objet, string nom) =>
        objet.GetType().GetMethod(nom, BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null)!.Invoke(objet, null);
}
