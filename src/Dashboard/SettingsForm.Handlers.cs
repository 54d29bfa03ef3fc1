/*
 * Holds the helper objects behind the settings form. LayoutSizer fits labels to the grid width and
 * schedules list refreshes. The small predicate and closure classes filter effects, match a key or
 * expand a group. UsageReporter computes project usage on the thread pool and stores it in mesure.
 * RenderReport then builds a text report from that cached result. Changes to the budget or quota
 * only re-render; they do not recompute.
 */
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;

namespace Dashboard;

internal sealed partial class SettingsForm : Form
{
    private sealed partial class LayoutSizer
    {
        internal void UpdateSizes()
        {
            int width = cetteGrille.MaximumSize.Width;
            // Example: a grid maximum width of 704 gives 700. An unset width of 0 falls back to
            // 700.
            int largeur = ((width > 0) ? (width - 4) : 700);
            Size taille = new Size(largeur, 0);
            pied.MaximumSize = taille;
            saisie.MaximumSize = taille;
            // The status label is 60 px narrower, but never under 200. For example, 700 gives 640,
            // and 240 gives 200.
            etat.MaximumSize = new Size(Math.Max(200, largeur - 60), 0);
        }

        internal void OnOwnerResized(object aa, EventArgs ab)
        {
            this.UpdateSizes();
        }

        internal void ScheduleRefresh()
        {
            // BeginInvoke needs a live window handle. It runs RefreshList on the owner's UI
            // thread, whatever thread raised the change.
            if (!Owner.IsDisposed && Owner.IsHandleCreated)
            {
                Owner.BeginInvoke(new Action(this.RefreshList));
            }
        }

        internal void OnOwnerClosed(object aa, FormClosedEventArgs ab)
        {
            // Unsubscribing keeps the phrase store from holding this sizer after the form closes.
            PhraseStore.Change -= this.ScheduleRefresh;
        }

        internal void OnRefreshTick(object aa, EventArgs ab)
        {
            this.RefreshList();
        }
    }

    private sealed class VisibleKeyFilter
    {
        public HashSet<string> rangees2;

        internal bool IsVisible(EffectCatalog.Effet aa)
        {
            return !rangees2.Contains(aa.Cle);
        }
    }

    private sealed class ExpandHandler
    {
        public CollapsibleGroup entete;

        internal void Expand()
        {
            entete.Ouvert = true;
        }
    }

    private sealed class KeyMatcher
    {
        public string cle;

        internal bool MatchesKey(EffectCatalog.Effet aa)
        {
            return aa.Cle == cle;
        }
    }

    private sealed class UsageReporter
    {
        /// <summary>
        /// Holds the total and the ranked (project, tokens, extra) list. It is null until loading
        /// finishes, so rendering before then does nothing.
        /// </summary>
        public (double, List<(Project, double, double)>)? mesure;
        public Label etat;
        public NumericUpDown @global;
        public NumericUpDown parProjet;
        public IReadOnlyList<Project> projets;
        public AppSettings config;

        public void RenderReport()
        {
            if (!mesure.HasValue || etat.IsDisposed)
            {
                return;
            }
            (double total, var classement) = mesure.Value;
            double plafond = (double)@global.Value;
            double plafondProjet = (double)parProjet.Value;
            // Example: a total of 150000 against a global cap of 100000 shows 150 percent plus the
            // over-cap marker. A cap of 0 leaves out the cap text.
            var lignes = new List<string> { string.Format(Translator.Translate(StringResources.GetString9721()), ClaudeUsage.FormatNumber(total)) + ((plafond > 0.0) ? (string.Format(Translator.Translate(StringResources.GetString9722()), ClaudeUsage.FormatNumber(plafond), total * 100.0 / plafond) + ((total > plafond) ? StringResources.GetString9723() : StringResources.GetString138())) : StringResources.GetString138()) };
            // Only the first five ranked projects are listed, in ranking order.
            foreach ((Project projet, double tokens, double _) in classement.Take(5))
            {
                // A project's own QuotaSessions overrides the per-project default from parProjet.
                double plafond2 = projet.QuotaSessions ?? plafondProjet;
                // The trailing text marks projects that have their own quota.
                lignes.Add(StringResources.GetString9724() + TextFormatter.Truncate(projet.Nom, 40) + StringResources.GetString235() + ClaudeUsage.FormatNumber(tokens) + ((plafond2 > 0.0) ? (StringResources.GetString422() + ClaudeUsage.FormatNumber(plafond2) + ((tokens > plafond2) ? StringResources.GetString9723() : StringResources.GetString138())) : StringResources.GetString138()) + ((projet.QuotaSessions.HasValue ? Translator.Translate(StringResources.GetString9725()) : StringResources.GetString138())));
            }
            etat.Text = string.Join(StringResources.GetString242(), lignes);
        }

        public void OnBudgetChanged(object? aa, EventArgs? ab)
        {
            RenderReport();
        }

        public void OnQuotaChanged(object? aa, EventArgs? ab)
        {
            RenderReport();
        }

        public async void OnLoadAsync(object? aa, EventArgs? ab)
        {
            try
            {
                // The ranking runs off the UI thread, and the continuation returns to the UI
                // context before rendering. Only IOException and InvalidOperationException are
                // caught here.
                mesure = await Task.Run(ComputeUsage);
                RenderReport();
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException)
            {
                ErrorReporter.Report(ex, true);
                // The form may have closed while the computation was running.
                if (!etat.IsDisposed)
                {
                    etat.Text = Translator.Translate(StringResources.GetString11590());
                }
            }
        }

        public (double, List<(Project, double, double)>) ComputeUsage()
        {
            var classement = ClaudeUsage.RankProjectsByCost(projets, config);
            // The total is the sum of each entry's second value.
            return (classement.Sum(((Project, double, double) t) => t.Item2), classement);
        }

        public void OnOpenSettings(object? envoyeur, EventArgs? aa)
        {
            // When the sender is not a Control, null is passed.
            UsageForm.OpenForAll(config, envoyeur as Control);
        }
    }
}
