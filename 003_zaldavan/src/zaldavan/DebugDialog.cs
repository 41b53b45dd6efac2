/*
 * Shows a fixed-size dialog with two tabs and turns what was typed on the selected tab into the
 * string array in args. The constructor fills the five text boxes and the selected tab from
 * Properties.Settings.Default. When the dialog closes with OK, OnFormClosing builds args, sets
 * fileOpenAtEnd on the second tab only, and writes every box and the tab index back to the same
 * settings object before saving it. Closing any other way changes neither the two public fields
 * nor the settings, so args stays null and fileOpenAtEnd stays empty.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace zaldavan
{
    /// <summary>
    /// The dialog behind "zaldavan.exe DEBUGDIALOG". The first tab takes a whole command line
    /// (mode, input, output, key, password file and the mode's extra arguments); the second puts
    /// an EXTRACT_TEXT run together from its source file, target, key and additional arguments,
    /// and opens the target at the end. What was typed is kept in the user settings.
    /// </summary>
    public class DebugDialog : Form
    {
        /// <summary>
        /// Null until the dialog closes with OK; after that, the split command line of the first
        /// tab or the assembled EXTRACT_TEXT arguments of the second.
        /// </summary>
        public string[] args;
        /// <summary>
        /// Stays empty unless OK is pressed while the second tab is selected; then it holds the
        /// target box text exactly as typed.
        /// </summary>
        public string fileOpenAtEnd = "";

        readonly TabControl tabs = new TabControl { Left = 8, Top = 8, Width = 584, Height = 170 };
        readonly TextBox GeneralCommandline = new TextBox { Name = "GeneralCommandline", Left = 8, Top = 30, Width = 556 };
        readonly TextBox textExtractSourceFile = new TextBox { Name = "textExtractSourceFile", Left = 130, Top = 8, Width = 434 };
        readonly TextBox textExtractTargetHtml = new TextBox { Name = "textExtractTargetHtml", Left = 130, Top = 38, Width = 434 };
        readonly TextBox hash = new TextBox { Name = "hash", Left = 130, Top = 68, Width = 434 };
        readonly TextBox textExtractAdditParams = new TextBox { Name = "textExtractAdditParams", Left = 130, Top = 98, Width = 434 };

        public DebugDialog()
        {
            Text = "zaldavan - debug";
            ClientSize = new System.Drawing.Size(600, 220);
            FormBorderStyle = FormBorderStyle.FixedDialog;

            TabPage general = new TabPage("Command line");
            general.Controls.Add(new Label { Text = "mode  input  output  key  password file  arguments...", Left = 8, Top = 8, Width = 556 });
            general.Controls.Add(GeneralCommandline);
            TabPage extract = new TabPage("Extract text");
            string[] labels = { "Source PDF", "Target", "Key", "More arguments" };
            for (int i = 0; i < labels.Length; i++)
            {
                extract.Controls.Add(new Label { Text = labels[i], Left = 8, Top = 11 + 30 * i, Width = 120 });
            }
            extract.Controls.AddRange(new Control[] { textExtractSourceFile, textExtractTargetHtml, hash, textExtractAdditParams });
            tabs.TabPages.AddRange(new[] { general, extract });

            Button ok = new Button { Name = "ok", Text = "OK", DialogResult = DialogResult.OK, Left = 424, Top = 186 };
            Button cancel = new Button { Name = "cancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 512, Top = 186 };
            Controls.AddRange(new Control[] { tabs, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;

            Properties.Settings settings = Properties.Settings.Default;
            GeneralCommandline.Text = settings.GeneralCommandline;
            textExtractSourceFile.Text = settings.textExtractSourceFile;
            textExtractTargetHtml.Text = settings.textExtractTargetHtml;
            hash.Text = settings.hash;
            textExtractAdditParams.Text = settings.textExtractAdditParams;
            // Clamps the saved index to the existing pages: with two tabs, a stored 5 selects 1
            // and a stored -1 selects 0, so a stale or default setting cannot pick a missing page.
            tabs.SelectedIndex = Math.Min(Math.Max(settings.currTab, 0), tabs.TabCount - 1);
            ActiveControl = tabs.SelectedIndex == 0 ? GeneralCommandline : textExtractSourceFile;
        }

        // Arguments are separated by spaces; one in double quotes may hold spaces.
        static string[] Split(string commandLine)
        {
            // Each match takes either the text between a pair of quotes (group 1) or a run of
            // non-space characters (group 2). For example, say "a b" "" c gives say, a b, an empty
            // argument and c. An unclosed quote in "abc is kept as part of the token.
            return Regex.Matches(commandLine, "\"([^\"]*)\"|(\\S+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (DialogResult == DialogResult.OK)
            {
                if (tabs.SelectedIndex == 0)
                {
                    // The quoted-argument rule of Split is the only parsing, so the first tab
                    // passes mode, paths and key positionally in the order shown on its label.
                    args = Split(GeneralCommandline.Text);
                }
                else
                {
                    // The source, target and key boxes are not split, so they may contain spaces.
                    // The empty fifth element fills the password-file position of the first tab's
                    // layout, so the extra arguments still begin at index 5. For example, a.pdf,
                    // out.html, k and -x "y z" give EXTRACT_TEXT, a.pdf, out.html, k, an empty
                    // string, -x and y z.
                    args = new[] { "EXTRACT_TEXT", textExtractSourceFile.Text, textExtractTargetHtml.Text, hash.Text, "" }.Concat(Split(textExtractAdditParams.Text)).ToArray();
                    fileOpenAtEnd = textExtractTargetHtml.Text;
                }

                // All five boxes are saved whichever tab was used, so the text on the other tab is
                // kept for the next run as well.
                Properties.Settings settings = Properties.Settings.Default;
                settings.GeneralCommandline = GeneralCommandline.Text;
                settings.textExtractSourceFile = textExtractSourceFile.Text;
                settings.textExtractTargetHtml = textExtractTargetHtml.Text;
                settings.hash = hash.Text;
                settings.textExtractAdditParams = textExtractAdditParams.Text;
                settings.currTab = tabs.SelectedIndex;
                settings.Save();
            }
            // Settings are saved before the base call raises FormClosing, so they are already
            // stored even if a handler cancels the close.
            base.OnFormClosing(e);
        }
    }
}
