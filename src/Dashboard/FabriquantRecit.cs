namespace Dashboard;

/// <summary>
/// Marks of the settings' running text. A note's label carries <see cref="Separateur"/> as its
/// Tag; a settings card reads that mark (<c>GetString666()</c>) to keep tagged notes clear of its
/// right edge when its width is set.
/// </summary>
internal static class FabriquantRecit
{
    public static string Separateur => Resources.StringResources.GetString666();
}
