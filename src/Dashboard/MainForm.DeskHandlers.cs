/*
 * Small handler objects that carry a form, a surface, a desk and menu state, so their methods can
 * be hooked up as event handlers and predicates for the desk bar and its context menus. Each
 * method forwards to one MainForm operation with the stored values. Menus built around these
 * objects are disposed after closing by queuing Dispose through the form rather than by calling it
 * inside the Closed event.
 */
using System;
using System.Drawing;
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
        private sealed class SurfaceActivator
        {
            public MainForm mainForm;
            public WindowSlot surface;

            internal void ActivateSurface(object sender, EventArgs e)
            {
                mainForm.AddBureau(surface);
            }
        }

        private sealed class BureauButtonHandlers
        {
            public int index;
            public Workspace bureau;
            public PillButton bouton;
            public SurfaceActivator parent;

            internal void SelectBureauByKeyboard(object sender, EventArgs e)
            {
                // The flag is set before SelectBureauAt, so that call already sees the selection
                // as keyboard-driven.
                parent.mainForm.bureauxAuClavier = true;
                parent.mainForm.SelectBureauAt(index);
            }

            internal void OpenBureauMenuOnRightClick(object sender, MouseEventArgs e)
            {
                // Only the right button opens the desk menu; other buttons are ignored here.
                if (e.Button == MouseButtons.Right) parent.mainForm.ShowBureauMenu(parent.surface, bureau, bouton);
            }
        }

        private sealed class BureauContextMenuHandlers
        {
            public MainForm mainForm;
            public WindowSlot surface;
            public Workspace bureau;
            public ContextMenuStrip menu;

            internal void ToggleBureau(object sender, EventArgs e)
            {
                mainForm.RenameBureau(surface, bureau);
            }

            internal void MoveBureauBackward(object sender, EventArgs e)
            {
                // Passes -1 here and 1 in MoveBureauForward as the direction of the move.
                mainForm.MoveBureau(surface, bureau, -1);
            }

            internal void MoveBureauForward(object sender, EventArgs e)
            {
                mainForm.MoveBureau(surface, bureau, 1);
            }

            internal void CloseSurface(object sender, EventArgs e)
            {
                mainForm.AddBureau(surface);
            }

            internal void CloseBureau(object sender, EventArgs e)
            {
                mainForm.CloseBureau(surface, bureau);
            }

            internal void DisposeBureauMenuOnClosed(object sender, ToolStripDropDownClosedEventArgs e)
            {
                // BeginInvoke queues Dispose on the form's message loop, so the menu is not
                // disposed while it is still raising its own Closed event.
                mainForm.BeginInvoke(new Action(menu.Dispose));
            }
        }

        private sealed class OtherBureauFilter
        {
            public Workspace bureau;

            internal bool IsOtherBureau(Workspace autre)
            {
                // Compares by reference, so only the very same Workspace instance is excluded.
                return autre != bureau;
            }
        }

        private sealed class BlocOpenMenuHandlers
        {
            public Workspace bureau;
            public MainForm mainForm;
            public WindowSlot surface;
            public string libre;
            public DockLayoutPanel.Anchor? auCentre;
            public Point ecranClic;
            public ContextMenuStrip menu;
            public Func<CollapsiblePanel, bool> blocFilter;

            internal bool IsNotInBureauDisposition(CollapsiblePanel bloc)
            {
                // True when the desk's layout does not display the block, or when the block
                // already has its own window in fenetres, even if the layout still lists it.
                return !bureau.Disposition.IsDisplayed(bloc) || mainForm.fenetres.ContainsKey(bloc);
            }

            internal void OpenSurfaceMenu(object sender, EventArgs e)
            {
                mainForm.AddBureau(surface);
            }

            internal void OpenBureauMenu(object sender, EventArgs e)
            {
                mainForm.RenameBureau(surface, bureau);
            }

            internal void OpenLayoutMenu(object sender, EventArgs e)
            {
                mainForm.OpenModulesDrawer();
            }

            internal Point GetMenuPoint()
            {
                // Returns the stored screen point of the click.
                return ecranClic;
            }

            internal void DisposeBlocMenuOnClosed(object sender, ToolStripDropDownClosedEventArgs e)
            {
                mainForm.BeginInvoke(new Action(menu.Dispose));
            }
        }

        private sealed class BlocOpenHandler
        {
            public CollapsiblePanel bloc;
            public bool copie;
            public string cleCopie;
            public BlocOpenMenuHandlers handlers;

            internal void OpenBlocCopy(object sender, EventArgs e)
            {
                // With copie set, a new block is opened from the key cleCopie; otherwise the
                // existing block is placed on the desk, with auCentre as the optional anchor and
                // true as PlaceBloc's final flag.
                if (copie)
                {
                    handlers.mainForm.OpenBloc(cleCopie, handlers.surface, handlers.bureau, handlers.libre);
                    return;
                }
                handlers.mainForm.PlaceBloc(bloc, handlers.surface, handlers.bureau, handlers.libre, handlers.auCentre, true);
            }
        }

        private sealed class CopyOpenHandler
        {
            public string cle;
            public BlocOpenMenuHandlers handlers;

            /// <summary>
            /// Opens a block by its stored key on the menu's surface and desk, with the menu's
            /// libre value.
            /// </summary>
            internal void OpenCopyByKey(object sender, EventArgs e)
            {
                handlers.mainForm.OpenBloc(cle, handlers.surface, handlers.bureau, handlers.libre);
            }
        }
    }
}
