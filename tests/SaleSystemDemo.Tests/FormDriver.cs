using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

// One WinForms UI and process-wide SDK state: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SaleSystemDemo.Tests
{
    /// <summary>
    /// Shows a MainForm, clicks its buttons by their text and pumps the message loop until the
    /// callbacks have arrived.
    /// </summary>
    internal sealed class FormDriver : IDisposable
    {
        internal FormDriver()
        {
            Form = new MainForm();
            Form.Show();
            Application.DoEvents();
        }

        internal MainForm Form { get; private set; }

        internal DataGridView ActivityGrid
        {
            get { return Grid("Exchange ID"); }
        }

        internal IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control descendant in All(child))
                {
                    yield return descendant;
                }
            }
        }

        internal T Find<T>(Func<T, bool> match) where T : Control
        {
            return All(Form).OfType<T>().First(match);
        }

        internal DataGridView Grid(string firstOrOtherColumn)
        {
            return Find<DataGridView>(grid => grid.Columns.Cast<DataGridViewColumn>().Any(column => column.HeaderText == firstOrOtherColumn));
        }

        internal string LabelStartingWith(string prefix)
        {
            return Find<Label>(label => label.Text.StartsWith(prefix, StringComparison.Ordinal)).Text;
        }

        /// <summary>
        /// Brings the button's tab pages to the front, as a user would, then clicks it.
        /// </summary>
        internal void Click(string text, string groupTitle = null)
        {
            Control scope = groupTitle == null ? (Control)Form : Find<GroupBox>(group => group.Text == groupTitle);
            Button button = All(scope).OfType<Button>().First(candidate => candidate.Text == text);
            for (Control parent = button.Parent; parent != null; parent = parent.Parent)
            {
                TabPage page = parent as TabPage;
                if (page != null)
                {
                    ((TabControl)page.Parent).SelectedTab = page;
                }
            }

            Application.DoEvents();
            button.PerformClick();
            Application.DoEvents();
        }

        /// <summary>
        /// The text box labelled "label:" in the group of this title.
        /// </summary>
        internal TextBox TextField(string groupTitle, string label)
        {
            GroupBox group = Find<GroupBox>(candidate => candidate.Text == groupTitle);
            return All(group).OfType<TextBox>().First(box => box.Parent.Controls.OfType<Label>().Any(caption => caption.Text == label + ":"));
        }

        /// <summary>
        /// Selects the grid's row that holds this text, as a click on it would.
        /// </summary>
        internal void Select(DataGridView grid, string text)
        {
            DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().First(candidate => candidate.Cells.Cast<DataGridViewCell>().Any(cell => Equals(cell.Value, text)));
            grid.CurrentCell = row.Cells[0];
            row.Selected = true;
            Application.DoEvents();
        }

        internal void WaitUntil(Func<bool> condition, int timeoutMilliseconds = 8000)
        {
            DateTime deadline = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "Timed out; activity:\r\n" + ActivityText());
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>
        /// The newest activity row of this operation or source; its Tag is the row's ActivityEntry.
        /// </summary>
        internal DataGridViewRow Row(string operation, string type = "Transaction")
        {
            return ActivityGrid.Rows.Cast<DataGridViewRow>().FirstOrDefault(row => (string)row.Cells[1].Value == type && (string)row.Cells[2].Value == operation);
        }

        internal string State(string operation)
        {
            DataGridViewRow row = Row(operation);
            return row == null ? null : (string)row.Cells[4].Value;
        }

        /// <summary>
        /// Clicks the operation's button and waits for its newest row to leave the Active state.
        /// </summary>
        internal string Run(string operation, string button = null)
        {
            object before = Entry(operation);
            Click(button ?? operation);
            WaitUntil(() => Entry(operation) != before && State(operation) != "Active");
            return State(operation);
        }

        internal string Detail(string operation, string type = "Transaction")
        {
            return Entry(operation, type).Detail;
        }

        private ActivityEntry Entry(string operation, string type = "Transaction")
        {
            DataGridViewRow row = Row(operation, type);
            return row == null ? null : (ActivityEntry)row.Tag;
        }

        /// <summary>
        /// The value of a "  Name: value" line of a result record, or empty where there is none.
        /// </summary>
        internal static string Field(string detail, string name)
        {
            return Regex.Match(detail, "  " + Regex.Escape(name) + ": (.*?)\r?\n").Groups[1].Value;
        }

        internal string ActivityText()
        {
            return Find<RichTextBox>(box => true).Text;
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
            Application.DoEvents();
        }
    }
}
