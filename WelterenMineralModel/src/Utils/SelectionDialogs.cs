/*
 * Two WinForms dialogs that take their colours, and for the selection dialog the button style,
 * from an optional theme, falling back to system colours when the theme is null. The generic
 * selection dialog fills a list box with the given items, preselects the first, keeps one shared
 * tooltip in step with the item under the mouse, and hands back the chosen item and the
 * edge-particle checkbox state through two properties that the caller reads once the dialog has
 * closed. The error dialog shows a message above a two-column list of item and error text, with a
 * single OK button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Rendario.Applications.WelterenMineral.Utils.Forms
{
    /// <summary>
    /// Lets the user pick one of a list of items (shown by the display member, with a tooltip per
    /// item) and say whether particles on the measurement's edge are included.
    /// </summary>
    public class StringSelectionDialog<T> : Form where T : class
    {
        private readonly ListBox _list;
        private readonly CheckBox _includeEdgeParticles;

        public StringSelectionDialog(IWinFormColourTheme colourTheme, IList<T> items, string displayMember, string valueMember,
            Func<T, string> tooltip, bool includeEdgeParticles, bool useDefaultEdgeParticleSetting)
        {
            Size = new Size(420, 360);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            BackColor = colourTheme?.ThemeFormBackgroundColour ?? SystemColors.Control;
            ForeColor = colourTheme?.ThemeForegroundColour ?? SystemColors.ControlText;

            _list = new ListBox { Dock = DockStyle.Fill, DisplayMember = displayMember, ValueMember = valueMember };
            // AddRange needs an object array, but each entry is still the T instance itself, so
            // SelectedElement can cast it back.
            _list.Items.AddRange(items.Cast<object>().ToArray());
            // An empty list keeps no selection, and SelectedElement then returns null.
            if (_list.Items.Count > 0)
            {
                _list.SelectedIndex = 0;
            }

            var tips = new ToolTip();
            // One ToolTip serves the whole list, so its text has to be swapped as the mouse moves
            // from item to item.
            _list.MouseMove += (sender, e) =>
            {
                // IndexFromPoint gives a negative index over empty space below the last item,
                // which clears the tip.
                var index = _list.IndexFromPoint(e.Location);
                var text = index >= 0 ? tooltip?.Invoke((T)_list.Items[index]) : null;
                // GetToolTip reports an unset tip as an empty string, so a null text is compared
                // as empty and SetToolTip runs only when the hovered item's text actually differs.
                if (tips.GetToolTip(_list) != (text ?? string.Empty))
                {
                    tips.SetToolTip(_list, text);
                }
            };

            // With the default setting (e.g. for CX measurements) the choice is shown but not offered.
            _includeEdgeParticles = new CheckBox
            {
                Text = "Include edge particles",
                Checked = includeEdgeParticles,
                Enabled = !useDefaultEdgeParticleSetting,
                Dock = DockStyle.Bottom
            };

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, FlatStyle = colourTheme?.ThemeButtonStyle ?? FlatStyle.Standard };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, FlatStyle = colourTheme?.ThemeButtonStyle ?? FlatStyle.Standard };
            // With right-to-left flow the first-added Cancel sits at the right edge and OK to its
            // left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            // A double-click accepts the current item, just as OK does.
            _list.DoubleClick += (sender, e) => { DialogResult = DialogResult.OK; Close(); };

            // Docking works from the end of the Controls collection, so the buttons take the
            // bottom strip, the checkbox sits above them and the list fills what is left.
            Controls.Add(_list);
            Controls.Add(_includeEdgeParticles);
            Controls.Add(buttons);
            // Enter triggers OK and Escape triggers Cancel; each button's DialogResult closes the
            // form.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Null when nothing is selected.
        /// </summary>
        public T SelectedElement => _list.SelectedItem as T;

        public bool IncludeEdgeParticleSelection => _includeEdgeParticles.Checked;
    }

    /// <summary>
    /// Shows a message with a list of errors (item and description).
    /// </summary>
    public class ErrorListDialog : Form
    {
        public ErrorListDialog(string title, string message, List<Tuple<string, string>> errors, IWinFormColourTheme colourTheme)
        {
            Text = title;
            Size = new Size(480, 320);
            BackColor = colourTheme?.ThemeFormBackgroundColour ?? SystemColors.Control;
            ForeColor = colourTheme?.ThemeForegroundColour ?? SystemColors.ControlText;

            var text = new Label { Text = message, Dock = DockStyle.Top, Height = 60 };
            var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            list.Columns.Add("Item", 150);
            list.Columns.Add("Error", 300);
            foreach (var error in errors)
            {
                // Item1 fills the Item column and Item2 the Error column.
                list.Items.Add(new ListViewItem(new[] { error.Item1, error.Item2 }));
            }

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            // OK, added last, docks to the bottom first; the label takes the top and the list
            // fills the space between.
            Controls.Add(list);
            Controls.Add(text);
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
