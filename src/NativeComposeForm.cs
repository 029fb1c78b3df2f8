/*
 * Shows a compose dialog that collects a sending account, recipients, subject, body and file
 * attachments, then sends the message through the store, saves it to the provider's Drafts, or
 * keeps a local compose draft. The constructor builds the layout, fills the From list and can
 * restore a saved NativeComposeDraft. Each button handler copies the current fields into a new
 * NativeComposeDraft before calling the store. The attachments list feeds both the list box and
 * every copy, and list box positions match list indexes. Closing the form without a successful
 * send writes or clears the local compose draft.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ClearpostNative {
    internal sealed class NativeComposeForm : Form {
        /// <summary>
        /// Set only by SendDraft, to the success text or the send error, so the caller can read the
        /// outcome after the dialog closes. It stays null if Send is never attempted.
        /// </summary>
        public string ResultMessage { get; private set; }
        readonly NativeStore store;
        readonly ComboBox from = new ComboBox();
        readonly TextBox to = new TextBox();
        readonly TextBox cc = new TextBox();
        readonly TextBox bcc = new TextBox();
        readonly TextBox subject = new TextBox();
        readonly TextBox body = new TextBox();
        readonly ListBox attachmentList = new ListBox();
        readonly Label status = new Label();
        readonly Button addAttachment = new Button();
        readonly Button removeAttachment = new Button();
        readonly Button saveProviderDraft = new Button();
        readonly Button send = new Button();
        readonly Button cancel = new Button();
        /// <summary>
        /// Backing list for attachmentList. RefreshAttachments rebuilds the list box from it in the
        /// same order, so RemoveAttachment can use the list box's selected index directly as an
        /// index into this list.
        /// </summary>
        readonly List<NativeOutgoingAttachment> attachments = new List<NativeOutgoingAttachment>();
        /// <summary>
        /// Set only after a successful send. SaveDraftOnClose checks it so that the Close() inside
        /// SendDraft does not store the message it just sent as a draft.
        /// </summary>
        bool sentOk;

        /// <summary>
        /// Opens a blank compose window by passing a null draft, so nothing is restored.
        /// </summary>
        public NativeComposeForm(NativeStore store, List<NativeAccount> accounts, NativeAccount selected)
            : this(store, accounts, selected, null) { }

        /// <summary>
        /// The accounts fill the From list and selected picks the first sender. A non-null draft
        /// then fills every field and replaces the sender when its AccountId matches an account.
        /// </summary>
        public NativeComposeForm(NativeStore store, List<NativeAccount> accounts, NativeAccount selected, NativeComposeDraft draft) {
            this.store = store;
            Text = "ClearPost Native Compose";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(800, 760);
            MinimumSize = new Size(660, 600);
            Font = new Font("Arial", 10F);

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 2;
            layout.RowCount = 9;
            layout.Padding = new Padding(12);
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(layout);

            AddRow(layout, 0, "From", from);
            AddRow(layout, 1, "To", to);
            AddRow(layout, 2, "CC", cc);
            AddRow(layout, 3, "BCC", bcc);
            AddRow(layout, 4, "Subject", subject);
            layout.Controls.Add(new Label() { Text = "Message", Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft }, 0, 5);
            body.Multiline = true;
            body.ScrollBars = ScrollBars.Vertical;
            body.AcceptsReturn = true;
            body.AcceptsTab = true;
            body.Dock = DockStyle.Fill;
            layout.Controls.Add(body, 1, 5);

            layout.Controls.Add(new Label() { Text = "Files", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 6);
            TableLayoutPanel attachmentPanel = new TableLayoutPanel();
            attachmentPanel.Dock = DockStyle.Fill;
            attachmentPanel.ColumnCount = 2;
            attachmentPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            attachmentPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            attachmentList.Dock = DockStyle.Fill;
            attachmentPanel.Controls.Add(attachmentList, 0, 0);
            FlowLayoutPanel attachmentButtons = new FlowLayoutPanel();
            attachmentButtons.Dock = DockStyle.Fill;
            attachmentButtons.FlowDirection = FlowDirection.TopDown;
            addAttachment.Text = "Add";
            addAttachment.Width = 100;
            removeAttachment.Text = "Remove";
            removeAttachment.Width = 100;
            attachmentButtons.Controls.Add(addAttachment);
            attachmentButtons.Controls.Add(removeAttachment);
            attachmentPanel.Controls.Add(attachmentButtons, 1, 0);
            layout.Controls.Add(attachmentPanel, 1, 6);

            // Row heights, in row order: five 34px rows (From to Subject), a message row that
            // takes all remaining height, 90px for files, 34px for status and 42px for buttons.
            // They must stay in step with the row indexes used in the Controls.Add calls above.
            for (int i = 0; i < 5; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));

            status.Dock = DockStyle.Fill;
            layout.Controls.Add(status, 1, 7);
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            // RightToLeft flow puts the first-added button at the right edge, so Send sits
            // rightmost, then Save Drafts, then Cancel.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            send.Text = "Send";
            send.Width = 90;
            saveProviderDraft.Text = "Save Drafts";
            saveProviderDraft.Width = 110;
            cancel.Text = "Cancel";
            cancel.Width = 90;
            buttons.Controls.Add(send);
            buttons.Controls.Add(saveProviderDraft);
            buttons.Controls.Add(cancel);
            layout.Controls.Add(buttons, 1, 8);

            from.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (NativeAccount account in accounts) from.Items.Add(account);
            from.DisplayMember = "DisplayName";
            if (selected != null) from.SelectedItem = selected;
            // Falls back to the first account when selected is null or not in the list. With an
            // empty accounts list nothing is selected, and SendDraft and SaveProviderDraft report
            // that on the status line.
            if (from.SelectedIndex < 0 && from.Items.Count > 0) from.SelectedIndex = 0;
            if (draft != null) {
                // If the draft's account is not in the list, the sender chosen above stays
                // selected.
                NativeAccount match = accounts.Find(delegate(NativeAccount item) { return item.Id == draft.AccountId; });
                if (match != null) from.SelectedItem = match;
                to.Text = draft.To;
                cc.Text = draft.Cc;
                bcc.Text = draft.Bcc;
                subject.Text = draft.Subject;
                body.Text = draft.Body;
                // The list is still empty at this point, so it ends up holding exactly the draft's
                // attachments. RefreshAttachments also writes the attachment summary to the status
                // line.
                attachments.AddRange(draft.Attachments);
                RefreshAttachments();
            }

            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            addAttachment.Click += delegate { AddAttachment(); };
            removeAttachment.Click += delegate { RemoveAttachment(); };
            saveProviderDraft.Click += delegate { SaveProviderDraft(); };
            send.Click += delegate { SendDraft(); };
            // Runs on every close path, including Cancel, the window's close box and the Close()
            // after a successful send.
            FormClosing += delegate { SaveDraftOnClose(); };
            NativeDialogTheme.Apply(this);
            NativeDialogTheme.StyleButton(send, true);
        }

        static void AddRow(TableLayoutPanel layout, int row, string labelText, Control control) {
            layout.Controls.Add(new Label() { Text = labelText, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
            control.Dock = DockStyle.Fill;
            layout.Controls.Add(control, 1, row);
        }

        void SendDraft() {
            // The checks run in order: a missing account or a blank To field stops with a status
            // message, and a blank subject only asks for confirmation.
            NativeAccount account = from.SelectedItem as NativeAccount;
            if (account == null) {
                status.Text = "Choose a sending account.";
                return;
            }
            if (string.IsNullOrWhiteSpace(to.Text)) {
                status.Text = "Recipient is required.";
                return;
            }
            if (string.IsNullOrWhiteSpace(subject.Text)) {
                DialogResult confirm = MessageBox.Show(this, "Send with a blank subject?", "Clearpost Native", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm != DialogResult.Yes) return;
            }
            // The store call runs synchronously while Send is disabled. A failure or exception
            // turns the button back on so the user can correct and retry, and success closes the
            // form.
            send.Enabled = false;
            status.Text = "Sending through SMTP...";
            try {
                // Copies the attachment list, so later changes to the form's list do not change
                // the message passed to the store.
                NativeComposeDraft message = new NativeComposeDraft {
                    AccountId = account.Id,
                    To = to.Text,
                    Cc = cc.Text,
                    Bcc = bcc.Text,
                    Subject = subject.Text,
                    Body = body.Text,
                    Attachments = new List<NativeOutgoingAttachment>(attachments)
                };
                NativeSendResult result = store.SendNow(message);
                if (result.Ok) {
                    ResultMessage = "Message sent from native app.";
                    sentOk = true;
                    // Setting DialogResult to OK before Close lets the caller tell a send apart
                    // from Cancel.
                    DialogResult = DialogResult.OK;
                    Close();
                } else {
                    ResultMessage = result.Error;
                    status.Text = result.Error;
                    send.Enabled = true;
                }
            } catch (Exception ex) {
                // An exception is handled like an error result: the message is kept and shown, and
                // the form stays open.
                ResultMessage = ex.Message;
                status.Text = ex.Message;
                send.Enabled = true;
            }
        }

        void AddAttachment() {
            using (OpenFileDialog dialog = new OpenFileDialog()) {
                dialog.Multiselect = true;
                dialog.Title = "Attach files";
                // Cancelling the file picker adds nothing.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try {
                    // An exception from any file stops the loop and skips RefreshAttachments. The
                    // error then goes to the status line and to a warning box.
                    foreach (string file in dialog.FileNames) attachments.Add(NativeOutgoingAttachment.FromFile(file));
                    NativeOutgoingAttachment.ToJson(attachments);
                    RefreshAttachments();
                } catch (Exception ex) {
                    status.Text = ex.Message;
                    MessageBox.Show(this, ex.Message, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        void SaveProviderDraft() {
            NativeAccount account = from.SelectedItem as NativeAccount;
            if (account == null) {
                status.Text = "Choose a draft account.";
                return;
            }
            NativeComposeDraft draft = new NativeComposeDraft {
                AccountId = account.Id,
                To = to.Text,
                Cc = cc.Text,
                Bcc = bcc.Text,
                Subject = subject.Text,
                Body = body.Text,
                Attachments = new List<NativeOutgoingAttachment>(attachments)
            };
            // An empty copy is rejected before the store is touched, so nothing is written locally
            // or to the provider.
            if (draft.IsEmpty()) {
                status.Text = "Nothing to save.";
                return;
            }
            saveProviderDraft.Enabled = false;
            status.Text = "Saving to provider Drafts...";
            try {
                // The local compose draft is written first, so the content is kept even if the
                // provider save returns an error or throws.
                store.SaveComposeDraft(draft);
                NativeSendResult result = store.SaveProviderDraft(draft);
                status.Text = result.Ok ? "Saved to provider Drafts." : result.Error;
            } catch (Exception ex) {
                status.Text = ex.Message;
            } finally {
                // Turns the button back on after success, an error result or an exception.
                saveProviderDraft.Enabled = true;
            }
        }

        void RemoveAttachment() {
            int index = attachmentList.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected. The upper bound also guards against
            // the list box and the list being out of step.
            if (index < 0 || index >= attachments.Count) return;
            attachments.RemoveAt(index);
            RefreshAttachments();
        }

        void RefreshAttachments() {
            attachmentList.Items.Clear();
            int total = 0;
            foreach (NativeOutgoingAttachment attachment in attachments) {
                total += attachment.Size;
                attachmentList.Items.Add(attachment.FileName + " (" + attachment.Size + " bytes)");
            }
            // For example, files of 1200 and 800 bytes show "2 attachment(s), 2000 bytes.". An
            // empty list clears the status line, which also removes any earlier message.
            status.Text = attachments.Count == 0 ? "" : attachments.Count + " attachment(s), " + total + " bytes.";
        }

        void SaveDraftOnClose() {
            // After a successful send no draft is written, so the sent message does not come back
            // as a draft.
            if (sentOk) return;
            NativeAccount account = from.SelectedItem as NativeAccount;
            // AccountId falls back to an empty string when no account is selected.
            NativeComposeDraft draft = new NativeComposeDraft {
                AccountId = account == null ? "" : account.Id,
                To = to.Text,
                Cc = cc.Text,
                Bcc = bcc.Text,
                Subject = subject.Text,
                Body = body.Text,
                Attachments = new List<NativeOutgoingAttachment>(attachments)
            };
            // An empty form clears any stored draft, so closing a blank window discards an older
            // draft instead of letting it come back next time.
            if (draft.IsEmpty()) store.ClearComposeDraft();
            else store.SaveComposeDraft(draft);
        }
    }
}
