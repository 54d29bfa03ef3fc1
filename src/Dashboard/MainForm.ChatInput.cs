/*
 * Moves a chat draft from a secondary input box into the chat input three Owner links up, then
 * submits it there. Enter without Shift and a click both run RunAsync, which copies the text and
 * attached paths across, empties the secondary box and then awaits SubmitChatAsync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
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
        private sealed partial class ChatInputContext
        {
            internal async void OnKeyDownAsync(object sender, KeyEventArgs e)
            {
                // Shift+Enter returns early and is left to the control, while SuppressKeyPress
                // keeps a plain Enter from reaching it.
                if (e.KeyCode != Keys.Enter || e.Shift) return;
                e.SuppressKeyPress = true;
                await RunAsync();
            }

            internal async void OnClickAsync(object sender, EventArgs e)
            {
                await RunAsync();
            }

            internal async Task RunAsync()
            {
                if (string.IsNullOrWhiteSpace(saisie.Text) && saisie.Pieces.Chemins.Count == 0) return;
                Owner.Owner.Owner.saisieChat.Text = saisie.Text;
                Owner.Owner.Owner.saisieChat.Pieces.ClearPaths();
                // The paths are copied into a list first, so the source box can be cleared below
                // without affecting what was handed over.
                var chemins = saisie.Pieces.Chemins.ToList();
                if (chemins.Count > 0) Owner.Owner.Owner.saisieChat.Pieces.AddPaths(chemins.Select<string, Func<string>>(chemin => () => chemin));
                // The box is emptied before the await, so an Enter pressed during submission hits
                // the empty check above and does nothing.
                saisie.Clear();
                saisie.Pieces.ClearPaths();
                await Owner.Owner.Owner.SubmitChatAsync();
            }
        }

        private sealed class PathHolder
        {
            public string path;

            internal string GetPath()
            {
                return path;
            }
        }
    }
}
