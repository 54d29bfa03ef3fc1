/*
 * Holds a snooze that is either a moment (Heure) or an "after" reference (Apres, with its title
 * TitreApres), and turns it into display text; Reset clears all three fields, so Actif becomes
 * false.
 */
using System;

namespace ClaudeRunner
{
    internal sealed class SnoozeInfo
    {
        /// <summary>
        /// True when either field is set; TitreApres alone does not make the snooze active.
        /// </summary>
        public bool Actif => Heure is not null || Apres is not null;
        public DateTimeOffset? Heure;
        public string? Apres;
        public string? TitreApres;

        public void Reset()
        {
            Heure = null;
            Apres = null;
            TitreApres = null;
        }

        public string GetDescription()
        {
            // A set Heure wins over Apres; a time whose local date is after today gets an extra
            // translated suffix, otherwise a fixed resource string is appended.
            if (Heure is DateTimeOffset heure)
            {
                return global::IdeaBoard2.Translator.Translate(Resources.StringResources.sS()) + Resources.StringResources.GetString197() + global::App.Planning.TextFormatter.FormatTimestamp(heure) + (heure.ToLocalTime().Date > DateTime.Today ? Resources.StringResources.GetString197() + global::IdeaBoard2.Translator.Translate(Resources.StringResources.XA()) : Resources.StringResources.GetString138());
            }

            if (Apres == Resources.StringResources.wy())
            {
                return global::IdeaBoard2.Translator.Translate(Resources.StringResources.wz());
            }

            // A null TitreApres falls back to a fixed resource string and is cut with a limit of
            // 30 before the closing resource string.
            return Apres is null ? Resources.StringResources.GetString138() : global::IdeaBoard2.Translator.Translate(Resources.StringResources.wZ()) + global::App.Planning.TextFormatter.Truncate(TitreApres ?? Resources.StringResources.GetString138(), 30) + Resources.StringResources.fV();
        }
    }
}
