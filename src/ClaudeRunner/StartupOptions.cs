/*
 * Lists the startup choices as records of key, icon, title, short label and explanation, finds the
 * one matching the DepartTaches setting, and saves a chosen key as a settings override.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClaudeRunner
{
    static class StartupOptions
    {
        public sealed record Option(string Key, string Icone, string Titre, string Court, string Explication);

        /// <summary>
        /// The third choice passes the same resource string as both its title and its short label.
        /// </summary>
        public static readonly Option[] Choix = [new(Resources.StringResources.fZ(), Resources.StringResources.eX(), Resources.StringResources.wU(), Resources.StringResources.EW(), Resources.StringResources.wu()), new(Resources.StringResources.oR(), Resources.StringResources.wV(), Resources.StringResources.wv(), Resources.StringResources.wW(), Resources.StringResources.ww()), new(Resources.StringResources.oq(), Resources.StringResources.wX(), Resources.StringResources.wx(), Resources.StringResources.wx(), Resources.StringResources.wY())];

        public static Option FindOption(global::App.Drawing.AppSettings settings)
        {
            // A setting that matches no key falls back to the first of the three choices, so
            // callers always get an Option.
            return Choix.FirstOrDefault(option => option.Key == settings.DepartTaches) ?? Choix[0];
        }

        public static void StoreDepartKey(string key)
        {
            // Writes only this one entry, named by a resource string, as an override.
            global::App.Drawing.AppSettings.SaveOverrides(new Dictionary<string, string> { [Resources.StringResources.NZ()] = key });
        }
    }
}
