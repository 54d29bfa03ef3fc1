using App.Planning;
using Domain;

namespace Tests;

/// <summary>
/// Mended faults of the data model: a queued save of the projects file.
/// </summary>
public class ProjectStoreTests
{
    static ProjectStoreTests() => TestData.UseTempFolder();

    [Fact]
    public void QueuedSaveWritesTheProjectsAsTheyWereWhenSaved()
    {
        Project projet = new() { Nom = "avant" };

        ProjectStore.SaveProjects([projet]);
        projet.Nom = "après";
        ProjectStore.FlushWrites();

        Assert.Equal("avant", Assert.Single(ProjectStore.ReadProjects(AppPaths.Projets)).Nom);
    }
}
