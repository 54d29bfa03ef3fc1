using System.IO;

namespace Resources
{
    internal partial class StringResources
    {
        /// <summary>
        /// Loads the byte block that every entry is cut from (the embedded resource StringBytes.bin) and
        /// makes one cache slot per entry, before the first accessor reads either.
        /// </summary>
        static StringResources()
        {
            using Stream flux = typeof(StringResources).Assembly.GetManifestResourceStream("Resources.StringBytes.bin");
            using MemoryStream copie = new MemoryStream();
            flux.CopyTo(copie);
            StringBytes = copie.ToArray();
            StringCache = new string[SlotCount];
        }
    }
}
