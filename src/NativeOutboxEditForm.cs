/*
 * A modal dialog for editing one outbox row's recipients, subject and body. The constructor copies
 * the given item into Item and fills five text boxes from that copy. Save writes the boxes back
 * into the copy and closes with OK, but only when To is not blank. The caller reads Item after an
 * OK result. The item that was passed in is never written to, so cancelling or failing to save
 * leaves it unchanged.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ClearpostNative
{
    internal sealed class NativeOutboxEditForm : Form
    {
        /// <summary>
        /// Holds the working copy, and the caller should read it only after ShowDialog returns OK.
        /// After Cancel it still holds the values copied in the constructor. AttachmentsJson rides
        /// along unchanged because no control edits it.
        /// </summary>
        public NativeOutboxItem Item { get; private set; }
        private readonly TextBox to = new TextBox();
        private readonly TextBox cc = new TextBox();
        private readonly TextBox bcc = new TextBox();
        private readonly TextBox subject = new TextBox();
        private readonly TextBox body = new TextBox();
        private readonly Button save = new Button();
        private readonly Button cancel = new Button();

        public NativeOutboxEditForm(NativeOutboxItem item)
        {
            // Copies every field, so a caller that saves Item keeps the row's status, attempts,
            // schedule, idempotency key and last error.
            Item = new NativeOutboxItem
            {
                Id = item.Id,
                AccountId = item.AccountId,
                AccountEmail = item.AccountEmail,
                Recipient = item.Recipient,
                Cc = item.Cc,
                Bcc = item.Bcc,
                Subject = item.Subject,
                Body = item.Body,
                AttachmentsJson = item.AttachmentsJson,
                Status = item.Status,
                Attempts = item.Attempts,
                ScheduledAt = item.ScheduledAt,
                IdempotencyKey = item.IdempotencyKey,
                LastError = item.LastError,
            };
            Text = "Edit Outbox Send";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(720, 620);
            MinimumSize = new Size(600, 500);
            Font = new Font("Arial", 10F);

            // There are two columns: a fixed 80-pixel label column and a body column that takes
            // the rest of the width. Rows 0–3 hold single-line fields, row 4 holds the body and
            // row 5 holds the buttons.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 7, Padding = new Padding(12) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(root);
            AddRow(root, 0, "To", to);
            AddRow(root, 1, "CC", cc);
            AddRow(root, 2, "BCC", bcc);
            AddRow(root, 3, "Subject", subject);
            root.Controls.Add(new Label { Text = "Body", Dock = DockStyle.Fill }, 0, 4);
            body.Multiline = true;
            body.ScrollBars = ScrollBars.Vertical;
            body.Dock = DockStyle.Fill;
            root.Controls.Add(body, 1, 4);
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            // Row 4 is the only percentage row, so the body box gets all vertical space left after
            // the fixed 34- and 42-pixel rows.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            // The panel flows right to left, so Save, added first, sits at the right edge with
            // Cancel to its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            save.Text = "Save";
            cancel.Text = "Cancel";
            buttons.Controls.Add(save);
            buttons.Controls.Add(cancel);
            root.Controls.Add(buttons, 1, 5);

            // Fields are filled from the copy rather than the argument, so what the user sees is
            // exactly what Save will overwrite.
            to.Text = Item.Recipient;
            cc.Text = Item.Cc;
            bcc.Text = Item.Bcc;
            subject.Text = Item.Subject;
            body.Text = Item.Body;

            save.Click += (_, __) => Save();
            cancel.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); };
            NativeDialogTheme.Apply(this);
            NativeDialogTheme.StyleButton(save, true);
        }

        /// <summary>
        /// Places a left-aligned label in column 0 and the given control in column 1 of the same
        /// row, and docks the control so it stretches to the column width.
        /// </summary>
        private static void AddRow(TableLayoutPanel layout, int row, string labelText, Control control)
        {
            layout.Controls.Add(new Label { Text = labelText, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
            control.Dock = DockStyle.Fill;
            layout.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Validation covers only the recipient. CC, BCC, subject and body may be empty. Text is
        /// stored exactly as typed, without trimming.
        /// </summary>
        private void Save()
        {
            // A value such as three spaces fails this check: the warning shows and the dialog
            // stays open with Item untouched.
            if (string.IsNullOrWhiteSpace(to.Text))
            {
                MessageBox.Show(this, "Recipient is required.", "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Item.Recipient = to.Text;
            Item.Cc = cc.Text;
            Item.Bcc = bcc.Text;
            Item.Subject = subject.Text;
            Item.Body = body.Text;
            // Setting OK before closing is what tells the caller to persist Item.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
