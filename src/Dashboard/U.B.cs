/*
 * Predicates and a selector used to match layout blocks to keys. BlocSelector gathers the
 * candidates for one key from the surface page's task and dialogue blocks plus the global blocks,
 * and it uses BlocOrderer to filter and rank them. The other classes compare keys without regard
 * to case or test membership in a desk layout or in a wanted list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Canvas;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;

namespace Dashboard
{
    internal sealed partial class MainForm : Form
    {
        private sealed class BlocKeyMatcher2
        {
            public string cleDeBase;

            internal bool MatchesCle(CollapsiblePanel bloc)
            {
                return bloc.Key.Equals(cleDeBase, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class BlocKeyFilter
        {
            public CollapsiblePanel bloc;

            internal bool DiffersFromCle(string cle)
            {
                return !cle.Equals(bloc.Key, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class BlocSelector
        {
            public WindowSlot surface2;
            public MainForm mainForm;
            public HashSet<CollapsiblePanel> pris;
            public Dictionary<string, CollapsiblePanel> choix;
            public Func<string, bool> isFreeKeyPredicate;
            public Func<CollapsiblePanel, bool> isBlocSelectable;

            internal List<CollapsiblePanel> SelectBlocsFor(string cle)
            {
                var orderer = new BlocOrderer { selector = this, cle = cle };
                var page = surface2.Page;
                // The page's own two blocks come before the global ones. Because OrderBy is
                // stable, that order holds within each rank, so an exact key match comes first and
                // base-key matches follow in the order they were gathered. A surface without a
                // page contributes no blocks of its own.
                return (page != null ? new CollapsiblePanel[] { page.BlocTaches, page.BlocDialogue } : Array.Empty<CollapsiblePanel>())
                    .Concat(mainForm.blocsGlobaux)
                    .Where(orderer.MatchesCleAndOpen)
                    .OrderBy(orderer.CleDistance)
                    .ToList();
            }

            internal bool IsAvailable(CollapsiblePanel bloc)
            {
                // A block is free only when it is on no desk and has no separate window.
                return !mainForm.FindBureauFor(bloc).HasValue && !mainForm.fenetres.ContainsKey(bloc);
            }

            internal bool IsChoiceFree(string cle)
            {
                return !choix.ContainsKey(cle);
            }

            internal bool IsSelectable(CollapsiblePanel bloc)
            {
                // A block bound to a project stays selectable even when it is already placed
                // elsewhere.
                return IsAvailable(bloc) || bloc.Projet != null;
            }
        }

        private sealed class BlocOrderer
        {
            public string cle;
            public BlocSelector selector;

            internal bool MatchesCleAndOpen(CollapsiblePanel bloc)
            {
                // Keys are compared after StripInstanceSuffix on both sides, so instances of the
                // same base key match; blocks already taken in pris, or already disposed, are
                // skipped.
                return StripInstanceSuffix(bloc.Key).Equals(StripInstanceSuffix(cle), StringComparison.OrdinalIgnoreCase)
                    && MatchesProject(bloc, selector.surface2)
                    && !selector.pris.Contains(bloc)
                    && !bloc.IsDisposed;
            }

            internal int CleDistance(CollapsiblePanel bloc)
            {
                // Rank 0 for an exact key match and 1 for any other instance of the same base key.
                return bloc.Key.Equals(cle, StringComparison.OrdinalIgnoreCase) ? 0 : 1;
            }
        }

        private sealed class DispositionFilter2
        {
            public List<CollapsiblePanel> voulues;
            public Workspace bureau;
            public Func<CollapsiblePanel, bool> unwantedFilter;
            public Func<CollapsiblePanel, bool> outsideFilter;

            internal bool IsNotWanted(CollapsiblePanel bloc)
            {
                return !voulues.Contains(bloc);
            }

            internal bool IsNotInDisposition(CollapsiblePanel bloc)
            {
                return !bureau.Disposition.ContainsBloc(bloc);
            }
        }
    }
}
