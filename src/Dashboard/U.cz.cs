/*
 * Event handlers that keep the memo visibility in step with the form and remove a click message
 * filter when the form closes. The four refresh methods all do the same thing.
 */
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
        private sealed class FilterEventHandlers
        {
            public MainForm mainForm;
            public ClickMessageFilter filtre;

            internal void RefreshOnEvent(object sender, EventArgs e)
            {
                mainForm.RefreshMemoVisibility();
            }

            internal void RefreshOnEvent2(object sender, EventArgs e)
            {
                mainForm.RefreshMemoVisibility();
            }

            internal void RefreshOnEvent3(object sender, EventArgs e)
            {
                mainForm.RefreshMemoVisibility();
            }

            internal void RefreshOnEvent4(object sender, EventArgs e)
            {
                mainForm.RefreshMemoVisibility();
            }

            internal void RemoveFilterOnClose(object sender, FormClosedEventArgs e)
            {
                // A filter added to Application stays in the thread's message loop until it is
                // removed, so this removal on close stops it from running after the form is gone.
                Application.RemoveMessageFilter(filtre);
            }
        }
    }
}
