/*
 * Page predicate that matches a TaskListPanel whose Projet is the same object as the stored
 * project.
 */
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
        private sealed class ProjectPageMatcher2
        {
            public Project projet;

            internal bool IsInProjectCopy(TaskListPanel page)
            {
                return page.Projet == projet;
            }
        }
    }
}
