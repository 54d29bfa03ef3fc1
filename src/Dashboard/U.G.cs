using System;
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
        private sealed partial class BlocContextMenuHandlers
        {
            public MainForm Owner;
            public CollapsiblePanel bloc;
            public WindowSlot sienne;
            public (WindowSlot, Workspace)? ici;
            public Project projetDuBloc;
            public TaskListPanel pageDuBloc;
            public ContextMenuStrip menu;
            public Func<WindowSlot, bool> surfaceFilter;
            public Func<WindowSlot, int> surfaceRanker;
            public Func<Workspace, bool> bureauFilter;

            internal void CloseBloc(object sender, EventArgs e)
            {
                Owner.CloseWindow(bloc);
            }

            internal void ShowBlocAtBureau(object sender, EventArgs e)
            {
                Owner.OpenWindow(bloc, null, true);
            }

            internal void OpenBlocFromKey(object sender, EventArgs e)
            {
                Owner.PlaceBlocInNewBureau(bloc, null);
            }

            internal bool IsBlocOnSurface(WindowSlot surface)
            {
                if (!MatchesProject(bloc, surface)) return false;
                return !(surface.Page?.Projet?.OngletFerme ?? false);
            }

            internal int SurfaceRank(WindowSlot surface)
            {
                if (surface == sienne) return 0;
                return surface == Owner.surfaceWorkspace ? 1 : 2;
            }

            internal bool IsBlocNotOnBureau(Workspace bureau)
            {
                return ici?.Item2 != bureau || Owner.fenetres.ContainsKey(bloc);
            }

            internal void ToggleBlocPanel(object sender, EventArgs e)
            {
                Owner.CopyToClipboard(Owner.BuildChatContext());
            }

            internal bool IsBlocPage(TaskListPanel page)
            {
                return page.Projet == projetDuBloc;
            }

            internal void CloseBlocPage(object sender, EventArgs e)
            {
                Owner.BeginInvoke(new Action(pageDuBloc.RetireAllVisible));
            }

            internal void SaveBlocPage(object sender, EventArgs e)
            {
                pageDuBloc.RestoreRetired();
            }

            internal void MoveBlocToProject(object sender, EventArgs e)
            {
                Owner.RecordUndoState(false);
                var copie = Owner.CreateBloc(Owner.CreateUniqueKey(StripInstanceSuffix(bloc.Key)));
                if (copie != null) Owner.PlaceBloc(copie, Owner.SurfaceCourante, Owner.SurfaceCourante.BureauActif, null, null, true);
            }

            internal void ShowBlocWindow(object sender, EventArgs e)
            {
                Owner.RemoveBloc(bloc, true);
            }

            internal void RefreshBlocView(object sender, EventArgs e)
            {
                Owner.OpenModulesDrawer();
            }
        }
    }
}
