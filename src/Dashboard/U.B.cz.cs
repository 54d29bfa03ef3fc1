/*
 * Checks whether a target layout already records a window for a given block. A window entry
 * matches when its key equals the block's key, ignoring case. For a block tied to a project, the
 * entry's surface must also equal the key of the surface that ApplyPreset returns for that
 * project.
 */
using System;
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
        private sealed class FenetreFinder
        {
            public LayoutState cible;
            public MainForm mainForm;
            public Func<CollapsiblePanel, bool> missingWindowFilter;
            public Func<WindowSlot, int> surfaceOrder;

            internal bool HasWindowFor(CollapsiblePanel bloc)
            {
                var matcher = new FenetreMatcher { finder = this, bloc = bloc };
                return cible.Fenetres.Any(matcher.MatchesWindow);
            }

            internal bool HasNoWindowFor(CollapsiblePanel bloc)
            {
                return !HasWindowFor(bloc);
            }

            internal int IsNotMainSurface(WindowSlot surface)
            {
                // Returns 0 for the main workspace surface and 1 for any other, so an ascending
                // sort puts the main surface first.
                return surface != mainForm.surfaceWorkspace ? 1 : 0;
            }
        }

        private sealed class FenetreMatcher
        {
            public CollapsiblePanel bloc;
            public FenetreFinder finder;

            internal bool MatchesWindow(WindowBounds fenetre)
            {
                if (!fenetre.Cle.Equals(bloc.Key, StringComparison.OrdinalIgnoreCase)) return false;
                if (bloc.Projet != null) return finder.mainForm.ApplyPreset(bloc.Projet)?.Cle == fenetre.Surface;
                return true;
            }
        }
    }
}
