/*
 * Shows a diagnostics window over a NativeStore with a row of action buttons, a summary label and
 * a read-only grid of recent sync rows. Each button calls one store method and reports the outcome
 * in a message box. Exceptions are caught inside each action rather than allowed to escape. Most
 * actions then call LoadDiagnostics, so the counts, the sync toggles and the grid show the store's
 * state after the action. The two sync buttons flip boolean settings in the store and redisplay
 * them through the same reload.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ClearpostNative
{
    internal sealed class NativeDiagnosticsForm : Form
    {
        /// <summary>
        /// Every read and maintenance action goes through this one store, so the summary and grid
        /// always reflect the same data source.
        /// </summary>
        private readonly NativeStore store;
        private readonly Label summary;
        private readonly DataGridView syncGrid;
        private readonly BindingSource syncRows;
        private readonly Button refresh;
        private readonly Button backup;
        private readonly Button integrity;
        private readonly Button repairFts;
        private readonly Button compact;
        private readonly Button clearHistory;
        private readonly Button readiness;
        private readonly Button exportReadiness;
        private readonly Button timerSync;
        private readonly Button startupSync;
        private readonly Button close;

        /// <summary>
        /// Set by LoadDiagnostics, ShowReadiness and ExportReadiness. Most actions end with a
        /// reload, so the value usually holds the reload's outcome: "Diagnostics loaded." or the
        /// failure text.
        /// </summary>
        public string ResultMessage { get; private set; }

        public NativeDiagnosticsForm(NativeStore store)
        {
            this.store = store;
            Text = "ClearPost Native Diagnostics";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(980, 650);
            MinimumSize = new Size(760, 500);
            Font = new Font("Arial", 10F);

            // Three stacked rows: a 42-pixel button strip, a 118-pixel summary, and a grid that
            // takes whatever height remains.
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.RowCount = 3;
            layout.ColumnCount = 1;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 118F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Controls.Add(layout);

            // Buttons appear left to right in the order they are added below.
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            buttons.Padding = new Padding(8, 6, 8, 0);
            refresh = new Button();
            backup = new Button();
            integrity = new Button();
            repairFts = new Button();
            compact = new Button();
            clearHistory = new Button();
            readiness = new Button();
            exportReadiness = new Button();
            timerSync = new Button();
            startupSync = new Button();
            close = new Button();
            refresh.Text = "Refresh";
            backup.Text = "Backup";
            integrity.Text = "Integrity";
            repairFts.Text = "Repair FTS";
            compact.Text = "Compact";
            clearHistory.Text = "Clear history";
            readiness.Text = "Readiness";
            exportReadiness.Text = "Export";
            timerSync.Text = "Timer sync";
            startupSync.Text = "Startup sync";
            close.Text = "Close";
            buttons.Controls.Add(refresh);
            buttons.Controls.Add(backup);
            buttons.Controls.Add(integrity);
            buttons.Controls.Add(repairFts);
            buttons.Controls.Add(compact);
            buttons.Controls.Add(clearHistory);
            buttons.Controls.Add(readiness);
            buttons.Controls.Add(exportReadiness);
            buttons.Controls.Add(timerSync);
            buttons.Controls.Add(startupSync);
            buttons.Controls.Add(close);
            layout.Controls.Add(buttons, 0, 0);

            summary = new Label();
            summary.Dock = DockStyle.Fill;
            summary.Padding = new Padding(10);
            summary.BorderStyle = BorderStyle.FixedSingle;
            layout.Controls.Add(summary, 0, 1);

            syncGrid = new DataGridView();
            syncGrid.Dock = DockStyle.Fill;
            syncGrid.AllowUserToAddRows = false;
            syncGrid.AllowUserToDeleteRows = false;
            syncGrid.AllowUserToResizeRows = false;
            syncGrid.ReadOnly = true;
            syncGrid.MultiSelect = false;
            syncGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Only the five columns declared below are shown. Each DataPropertyName must match a
            // property on the items in snapshot.RecentSync, or that column stays blank.
            syncGrid.AutoGenerateColumns = false;
            syncGrid.RowHeadersVisible = false;
            // Going through a BindingSource lets LoadDiagnostics swap in a new list by setting
            // DataSource, without rebuilding the columns.
            syncRows = new BindingSource();
            syncGrid.DataSource = syncRows;
            // The fixed widths total 210+150+90+450+140 = 1040 pixels, which is wider than the
            // 980-pixel window.
            syncGrid.Columns.Add(Column("Account", "AccountEmail", 210));
            syncGrid.Columns.Add(Column("Operation", "Operation", 150));
            syncGrid.Columns.Add(Column("Status", "Status", 90));
            syncGrid.Columns.Add(Column("Detail", "Detail", 450));
            syncGrid.Columns.Add(Column("Time", "CreatedAtLocal", 140));
            layout.Controls.Add(syncGrid, 0, 2);

            refresh.Click += delegate { LoadDiagnostics(); };
            backup.Click += delegate { RunBackup(); };
            integrity.Click += delegate { RunIntegrity(); };
            repairFts.Click += delegate { RunRepairFts(); };
            compact.Click += delegate { RunCompact(); };
            clearHistory.Click += delegate { RunClearHistory(); };
            readiness.Click += delegate { ShowReadiness(); };
            exportReadiness.Click += delegate { ExportReadiness(); };
            // These keys must match the ones LoadDiagnostics reads for the "Timer/startup sync"
            // line, or the toggle and the display diverge.
            timerSync.Click += delegate { ToggleSetting("native.timer_sync_enabled"); };
            startupSync.Click += delegate { ToggleSetting("native.startup_sync_enabled"); };
            close.Click += delegate { Close(); };
            // The first load runs on the Load event, when the form is being shown, not during
            // construction.
            Load += delegate { LoadDiagnostics(); };
            NativeDialogTheme.Apply(this);
        }

        /// <summary>
        /// Builds a text column with a fixed width; AutoSizeMode None keeps the grid from resizing
        /// it.
        /// </summary>
        private static DataGridViewTextBoxColumn Column(string header, string property, int width)
        {
            return new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                DataPropertyName = property,
                Width = width,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            };
        }

        /// <summary>
        /// Reads one snapshot for the counts, plus two separate setting lookups that default to
        /// false. On failure, the summary is replaced by the error text and the grid keeps its
        /// previous rows.
        /// </summary>
        private void LoadDiagnostics()
        {
            try
            {
                NativeDiagnosticsSnapshot snapshot = store.LoadDiagnostics();
                summary.Text =
                    "Accounts: " + snapshot.AccountCount + Environment.NewLine +
                    "Folders: " + snapshot.FolderCount + Environment.NewLine +
                    "Messages: " + snapshot.MessageCount + Environment.NewLine +
                    "Outbox pending/sending/error/review: " + snapshot.OutboxPending + "/" + snapshot.OutboxSending + "/" + snapshot.OutboxError + "/" + snapshot.OutboxReview + Environment.NewLine +
                    "Queued actions pending/error: " + snapshot.ActionPending + "/" + snapshot.ActionError + Environment.NewLine +
                    "Timer/startup sync: " + (store.GetBooleanSetting("native.timer_sync_enabled", false) ? "on" : "off") + "/" + (store.GetBooleanSetting("native.startup_sync_enabled", false) ? "on" : "off");
                // Assigning the new list to the BindingSource rebinds the grid to the latest sync
                // rows.
                syncRows.DataSource = snapshot.RecentSync;
                ResultMessage = "Diagnostics loaded.";
            }
            catch (Exception exception)
            {
                ResultMessage = "Diagnostics failed: " + exception.Message;
                summary.Text = ResultMessage;
                // This method also runs after most actions, so if both an action and the reload
                // fail, two error boxes appear in turn.
                MessageBox.Show(this, exception.Message, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The return value of BackupDatabase is shown after "Backup created:". The reload below
        /// runs whether or not the backup succeeded.
        /// </summary>
        private void RunBackup()
        {
            try
            {
                MessageBox.Show(this, "Backup created: " + store.BackupDatabase(), "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            LoadDiagnostics();
        }

        private void RunIntegrity()
        {
            try
            {
                // Whatever RunIntegrityCheck returns is appended to the message text as is.
                MessageBox.Show(this, "Integrity check: " + store.RunIntegrityCheck(), "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            LoadDiagnostics();
        }

        /// <summary>
        /// This action does no reload, so the report stays in the summary label until the next
        /// refresh or action.
        /// </summary>
        private void ShowReadiness()
        {
            try
            {
                string report = store.BuildReadinessReport();
                // A long report is cut for the label: a 1200-character report shows its first 900
                // characters followed by "...". The full text appears in the message box.
                summary.Text = report.Length > 900 ? report.Substring(0, 900) + Environment.NewLine + "..." : report;
                ResultMessage = "Readiness report generated.";
                MessageBox.Show(this, report, "Clearpost Native Readiness", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ExportReadiness()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Export readiness report";
                dialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
                // The suggested file name carries a local timestamp formatted yyyyMMdd-HHmmss, so
                // successive exports get distinct, sortable names.
                dialog.FileName = "clearpost-native-readiness-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt";
                // Cancelling returns early, before the reload at the end of the method.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    store.ExportReadinessReport(dialog.FileName);
                    // This message is shown in the box. On success, the reload below then sets
                    // ResultMessage to its own outcome.
                    ResultMessage = "Readiness exported: " + dialog.FileName;
                    MessageBox.Show(this, ResultMessage, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception exception)
                {
                    MessageBox.Show(this, exception.Message, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            // Runs after the dialog is disposed, whether the export succeeded or failed.
            LoadDiagnostics();
        }

        private void RunRepairFts()
        {
            try
            {
                // RepairFts returns the number of messages it indexed, which is shown in the
                // message.
                MessageBox.Show(this, "Indexed " + store.RepairFts() + " message(s).", "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            LoadDiagnostics();
        }

        private void RunCompact()
        {
            try
            {
                // CompactDatabase returns nothing, so a fixed completion message confirms it.
                store.CompactDatabase();
                MessageBox.Show(this, "Database compact complete.", "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            LoadDiagnostics();
        }

        private void RunClearHistory()
        {
            // Anything other than Yes, including closing the box, returns without touching the
            // store and without reloading.
            DialogResult result = MessageBox.Show(this, "Clear sync history? Mail, accounts, credentials, and queued actions are preserved.", "Clearpost Native", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
            {
                return;
            }

            try
            {
                // ClearSyncHistory returns the number of rows it removed. The reload afterwards
                // empties the grid accordingly.
                MessageBox.Show(this, "Cleared " + store.ClearSyncHistory() + " sync history row(s).", "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            LoadDiagnostics();
        }

        /// <summary>
        /// Reads the current value with false as the default, so a missing key counts as off and
        /// the first click writes "1". The stored text is "1" or "0", and the reload shows the new
        /// on/off state.
        /// </summary>
        private void ToggleSetting(string key)
        {
            bool enabled = !store.GetBooleanSetting(key, false);
            store.SetSetting(key, enabled ? "1" : "0");
            LoadDiagnostics();
        }
    }
}
