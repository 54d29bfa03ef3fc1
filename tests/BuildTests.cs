using ClaudeRunner;
using Resources;

namespace Tests;

public class BuildTests
{
    [Fact]
    public void KnownErrorIsExplainedInThreeParts()
    {
        // The spaces around the known error check that normalizing still finds it inside padded
        // text.
        string explication = TextNormalizer.Normalize("  échec " + StringResources.ZN() + " ");

        Assert.Equal(StringResources.ZP() + StringResources.zu() + StringResources.Zp() + StringResources.zV() + StringResources.ZQ(), explication);
    }
}
