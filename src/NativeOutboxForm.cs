/*
 * A window listing active outbox rows from a NativeStore in a read-only grid, with the current
 * row's details in a text box below and a status line at the bottom. Each button handler works the
 * same way: it checks the selection or asks for confirmation, calls one store method, calls
 * LoadOutbox to rebind the grid, and then writes its own status text over the count message that
 * LoadOutbox left. Store errors are caught in every handler and shown both in the status line and
 * in a message box. ResultMessage keeps the summary from the last load, or the load error, for the
 * code that opened the window.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace ClearpostNative
{
    internal sealed class NativeOutboxForm : Form
    {
        private readonly NativeStore store;
        /// <summary>
        /// Sits between the grid and the loaded list. Replacing its DataSource in LoadOutbox
        /// rebinds the grid in one step.
        /// </summary>
        private readonly BindingSource outboxRows = new BindingSource();
        private readonly DataGridView grid = new DataGridView();
        private readonly TextBox details = new TextBox();
        private readonly Label status = new Label();
        private readonly Button refresh = new Button();
        private readonly Button edit = new Button();
        private readonly Button requeue = new Button();
        private readonly Button retryFailed = new Button();
        private readonly Button deleteFailed = new Button();
        private readonly Button delete = new Button();
        private readonly Button close = new Button();

        public string ResultMessage { get; private set; }

        public NativeOutboxForm(NativeStore store)
        {
            this.store = store;
            Text = "ClearPost Native Outbox";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(980, 680);
            MinimumSize = new Size(760, 520);
            Font = new Font("Arial", 10F);

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 65));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            Controls.Add(root);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(8, 6, 8, 0) };
            refresh.Text = "Refresh";
            edit.Text = "Edit";
            requeue.Text = "Requeue";
            retryFailed.Text = "Retry failed";
            deleteFailed.Text = "Delete failed";
            delete.Text = "Delete";
            close.Text = "Close";
            actions.Controls.Add(refresh);
            actions.Controls.Add(edit);
            actions.Controls.Add(requeue);
            actions.Controls.Add(retryFailed);
            actions.Controls.Add(deleteFailed);
            actions.Controls.Add(delete);
            actions.Controls.Add(close);
            root.Controls.Add(actions, 0, 0);

            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.ReadOnly = true;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Automatic columns are off, so only the five columns added below appear, each bound
            // to an item property by name through Column.
            grid.AutoGenerateColumns = false;
            grid.RowHeadersVisible = false;
            grid.DataSource = outboxRows;
            grid.Columns.Add(Column("Status", "Status", 100));
            grid.Columns.Add(Column("Account", "AccountEmail", 210));
            grid.Columns.Add(Column("To", "Recipient", 220));
            grid.Columns.Add(Column("Subject", "Subject", 280));
            grid.Columns.Add(Column("Attempts", "Attempts", 72));
            // Any change of current row, including the one caused by rebinding, rebuilds the
            // details text.
            grid.SelectionChanged += (_, __) => RenderDetails();
            root.Controls.Add(grid, 0, 1);

            details.Dock = DockStyle.Fill;
            details.Multiline = true;
            details.ReadOnly = true;
            details.ScrollBars = ScrollBars.Vertical;
            root.Controls.Add(details, 0, 2);

            status.Dock = DockStyle.Fill;
            status.Padding = new Padding(8, 5, 8, 0);
            status.BorderStyle = BorderStyle.Fixed3D;
            root.Controls.Add(status, 0, 3);

            refresh.Click += (_, __) => LoadOutbox();
            edit.Click += (_, __) => EditSelected();
            requeue.Click += (_, __) => RequeueSelected();
            retryFailed.Click += (_, __) => RetryFailed();
            deleteFailed.Click += (_, __) => DeleteFailed();
            delete.Click += (_, __) => DeleteSelected();
            close.Click += (_, __) => Close();
            // The first fetch runs when the form loads rather than in the constructor. A failure
            // therefore surfaces as a message box owned by a window that is already shown.
            Load += (_, __) => LoadOutbox();
            NativeDialogTheme.Apply(this);
        }

        /// <summary>
        /// Fixed-width columns: AutoSizeMode None keeps the given pixel width instead of resizing
        /// to content.
        /// </summary>
        private static DataGridViewTextBoxColumn Column(string header, string property, int width)
        {
            return new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                DataPropertyName = property,
                Width = width,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            };
        }

        /// <summary>
        /// Returns null when the grid has no current row or the bound object is not a
        /// NativeOutboxItem. Every per-row action returns early on null.
        /// </summary>
        private NativeOutboxItem SelectedItem()
        {
            return grid.CurrentRow == null ? null : grid.CurrentRow.DataBoundItem as NativeOutboxItem;
        }

        /// <summary>
        /// Fetches the rows, rebinds them and sets a pluralised summary. One row gives "1 active
        /// Outbox row." and three give "3 active Outbox rows.". On failure the binding keeps its
        /// previous rows and only the message changes.
        /// </summary>
        private void LoadOutbox()
        {
            try
            {
                var items = store.LoadOutboxItems();
                outboxRows.DataSource = items;
                ResultMessage = items.Count + " active Outbox row" + (items.Count == 1 ? "" : "s") + ".";
                status.Text = ResultMessage;
                // Called explicitly after rebinding so the details match the new current row even
                // if no selection event fires.
                RenderDetails();
            }
            catch (Exception error)
            {
                ResultMessage = "Outbox load failed: " + error.Message;
                status.Text = ResultMessage;
                MessageBox.Show(this, error.Message, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds a text summary of the current row, or clears the box when nothing is selected.
        /// CC, BCC, the idempotency key and the error section are left out when blank, and the
        /// schedule is left out unless ScheduledAt is above zero.
        /// </summary>
        private void RenderDetails()
        {
            var item = SelectedItem();
            if (item == null)
            {
                details.Text = "";
                return;
            }
            var sb = new StringBuilder();
            sb.AppendLine("ID: " + item.Id);
            sb.AppendLine("Status: " + item.Status);
            sb.AppendLine("Account: " + item.AccountEmail);
            sb.AppendLine("To: " + item.Recipient);
            if (!string.IsNullOrWhiteSpace(item.Cc)) sb.AppendLine("CC: " + item.Cc);
            if (!string.IsNullOrWhiteSpace(item.Bcc)) sb.AppendLine("BCC: " + item.Bcc);
            sb.AppendLine("Subject: " + item.Subject);
            sb.AppendLine("Attempts: " + item.Attempts);
            if (item.ScheduledAt > 0) sb.AppendLine("Scheduled unix time: " + item.ScheduledAt);
            if (!string.IsNullOrWhiteSpace(item.IdempotencyKey)) sb.AppendLine("Idempotency key: " + item.IdempotencyKey);
            if (!string.IsNullOrWhiteSpace(item.LastError))
            {
                sb.AppendLine();
                // For needs-review rows the stored text is presented as a duplicate-risk note
                // rather than as an error.
                sb.AppendLine(item.Status == "needs-review" ? "Duplicate-risk note:" : "Last error:");
                sb.AppendLine(item.LastError);
            }
            details.Text = sb.ToString();
        }

        private void RequeueSelected()
        {
            var item = SelectedItem();
            if (item == null) return;
            // Only error and needs-review rows can be requeued. Any other status just explains
            // this in the status line.
            if (item.Status != "error" && item.Status != "needs-review")
            {
                status.Text = "Only failed or needs-review sends can be requeued.";
                return;
            }
            // A needs-review send may already have been delivered, so requeueing it needs an
            // explicit Yes. Any other answer leaves the row as it is.
            if (item.Status == "needs-review")
            {
                var confirm = MessageBox.Show(this,
                    "This send may already have reached the SMTP server. Requeue only if duplicate delivery is acceptable.",
                    "Clearpost Native",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (confirm != DialogResult.Yes) return;
            }
            try
            {
                store.RequeueOutboxItem(item.Id);
                LoadOutbox();
                status.Text = "Outbox row requeued for the next native/backend send pass.";
            }
            catch (Exception error)
            {
                status.Text = error.Message;
                MessageBox.Show(this, error.Message, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Rows with status sending are refused, and every other status can be edited. The dialog
        /// works on a copy, so the bound grid item stays unchanged unless the store update succeeds
        /// and the list is reloaded. The using block disposes the dialog whichever way it closes.
        /// </summary>
        private void EditSelected()
        {
            var item = SelectedItem();
            if (item == null) return;
            if (item.Status == "sending")
            {
                status.Text = "Sending rows cannot be edited.";
                return;
            }
            using (var editForm = new NativeOutboxEditForm(item))
            {
                if (editForm.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    store.UpdateOutboxItem(editForm.Item);
                    LoadOutbox();
                    status.Text = "Outbox row edited and requeued.";
                }
                catch (Exception error)
                {
                    status.Text = error.Message;
                    MessageBox.Show(this, error.Message, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Acts on all failed rows in the store at once, with no selection or confirmation needed.
        /// The status line reports the count the store returns.
        /// </summary>
        private void RetryFailed()
        {
            try
            {
                var count = store.RequeueFailedOutboxItems();
                LoadOutbox();
                status.Text = count + " failed Outbox row(s) requeued.";
            }
            catch (Exception error)
            {
                status.Text = error.Message;
                MessageBox.Show(this, error.Message, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Yes passes true and No passes false to the store call; the prompt ties that flag to
        /// including needs-review rows. Cancel, or closing the box, returns Cancel and aborts
        /// without touching the store.
        /// </summary>
        private void DeleteFailed()
        {
            var confirm = MessageBox.Show(this,
                "Delete failed Outbox rows? Include needs-review sends only after checking duplicate delivery risk.",
                "Clearpost Native",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Warning);
            if (confirm == DialogResult.Cancel) return;
            try
            {
                var count = store.DeleteFailedOutboxItems(confirm == DialogResult.Yes);
                LoadOutbox();
                status.Text = count + " Outbox row(s) deleted.";
            }
            catch (Exception error)
            {
                status.Text = error.Message;
                MessageBox.Show(this, error.Message, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Removes only the selected local row after a Yes answer. As the prompt tells the user,
        /// mail that was already delivered is not affected.
        /// </summary>
        private void DeleteSelected()
        {
            var item = SelectedItem();
            if (item == null) return;
            var confirm = MessageBox.Show(this,
                "Delete this local Outbox row? This does not delete any delivered email.",
                "Clearpost Native",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;
            try
            {
                store.DeleteOutboxItem(item.Id);
                LoadOutbox();
                status.Text = "Outbox row deleted locally.";
            }
            catch (Exception error)
            {
                status.Text = error.Message;
                MessageBox.Show(this, error.Message, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
