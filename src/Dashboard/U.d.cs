/*
 * Small holders for desk and window handling. They match a window record to its desk by id, close
 * a note, position and dispose a context menu, take a block out of its separate window, and
 * hit-test desk and page buttons against a screen point.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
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
        private sealed class BureauMatcher
        {
            public WorkspaceWindow memo;

            internal bool IsSameBureau(Workspace bureau)
            {
                return bureau.Id == memo.Bureau;
            }
        }

        private sealed class FenetreCloser
        {
            public PinnedNote fenetre;

            internal void CloseAndDispose()
            {
                // Close runs before Dispose, so the note goes through its normal closing sequence
                // first.
                fenetre.Close();
                fenetre.Dispose();
            }
        }

        private sealed class ContextMenuPositioner
        {
            public Point ecran;
            public MainForm mainForm;
            public ContextMenuStrip menu;

            internal Point GetScreenPoint()
            {
                return ecran;
            }

            internal void DisposeMenuOnClosed(object sender, ToolStripDropDownClosedEventArgs e)
            {
                mainForm.BeginInvoke(new Action(menu.Dispose));
            }
        }

        private sealed class BlocRemover
        {
            public MainForm mainForm;
            public CollapsiblePanel bloc;

            internal void RemoveBloc()
            {
                // The undo state is recorded before any change, so it captures the layout as it
                // was before the removal.
                mainForm.RecordUndoState(false);
                mainForm.fenetres.Remove(bloc);
                var disposition = mainForm.DispositionOf(bloc);
                if (disposition != null)
                {
                    // Only a block that still belongs to a layout is returned to it, and only then
                    // is the layout reapplied; the desks are saved and the modules page refreshed
                    // either way.
                    disposition.ReturnFromElsewhere(bloc);
                    mainForm.ApplyDisposition(disposition);
                }
                mainForm.SaveBureaux();
                if (mainForm.pageModules != null) mainForm.pageModules.RefreshContent();
            }
        }

        private sealed class ControlUnderCursorMatcher
        {
            public Point ecran;

            internal bool IsControlUnderCursor(PillButton bouton)
            {
                // Only visible buttons tagged with a Workspace or a TaskListPanel qualify, and the
                // client rectangle is converted to screen coordinates for the comparison with
                // ecran.
                return (bouton.Tag is Workspace || bouton.Tag is TaskListPanel)
                    && bouton.Visible
                    && bouton.RectangleToScreen(bouton.ClientRectangle).Contains(ecran);
            }
        }
    }
}
