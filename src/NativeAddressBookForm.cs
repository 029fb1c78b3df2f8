/*
 * Shows a searchable, read-only grid of contact summaries from a NativeStore and lets the user
 * pick one to compose to, or export them all as CSV. Every query goes through LoadContacts, which
 * runs when the form loads, on Refresh and on each change of the search text, and swaps the
 * BindingSource data for the returned list. Compose and the grid's double-click share
 * ComposeSelected, which closes the form with OK and leaves the chosen value in ComposeEmail for
 * the caller. Export reads whatever list is currently bound, so it writes the filtered rows shown
 * on screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ClearpostNative
{
  internal sealed class NativeAddressBookForm : Form
  {
    private readonly NativeStore store;
    private readonly BindingSource contacts = new BindingSource();
    private readonly TextBox search = new TextBox();
    private readonly DataGridView grid = new DataGridView();
    private readonly Label status = new Label();
    private readonly Button refresh = new Button();
    private readonly Button compose = new Button();
    private readonly Button export = new Button();
    private readonly Button close = new Button();

    /// <summary>
    /// Set only when a contact with a non-blank Email is chosen; it stays null if the form is
    /// closed any other way.
    /// </summary>
    public string ComposeEmail { get; private set; }
    public string ResultMessage { get; private set; }

    public NativeAddressBookForm(NativeStore store)
    {
      this.store = store;
      Text = "ClearPost Native Address Book";
      StartPosition = FormStartPosition.CenterParent;
      Size = new Size(920, 640);
      MinimumSize = new Size(700, 460);
      Font = new Font("Arial", 10F);

      var root = new TableLayoutPanel();
      root.Dock = DockStyle.Fill;
      root.RowCount = 4;
      root.ColumnCount = 1;
      // Rows from top: a 48 px search box, the grid taking all remaining height, a 48 px button
      // strip and a 28 px status line.
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
      root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
      Controls.Add(root);

      search.Dock = DockStyle.Fill;
      search.Margin = new Padding(10, 10, 10, 6);
      search.Font = new Font("Arial", 10F);
      // Each keystroke re-queries the store with the full current search text.
      search.TextChanged += delegate { LoadContacts(); };
      root.Controls.Add(search, 0, 0);

      grid.Dock = DockStyle.Fill;
      grid.AllowUserToAddRows = false;
      grid.AllowUserToDeleteRows = false;
      grid.AllowUserToResizeRows = false;
      grid.ReadOnly = true;
      grid.MultiSelect = false;
      grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
      grid.AutoGenerateColumns = false;
      grid.RowHeadersVisible = false;
      grid.DataSource = contacts;
      grid.Columns.Add(Column("Name", "Name", 220));
      grid.Columns.Add(Column("Email", "Email", 260));
      grid.Columns.Add(Column("Messages", "Messages", 80));
      grid.Columns.Add(Column("Sent", "Sent", 70));
      grid.Columns.Add(Column("Received", "Received", 80));
      grid.Columns.Add(Column("Last seen", "LastSeen", 170));
      grid.DoubleClick += delegate { ComposeSelected(); };
      root.Controls.Add(grid, 0, 1);

      var actions = new FlowLayoutPanel();
      actions.Dock = DockStyle.Fill;
      actions.Padding = new Padding(10, 8, 10, 6);
      refresh.Text = "Refresh";
      compose.Text = "Compose";
      export.Text = "Export CSV";
      close.Text = "Close";
      foreach (var button in new[] { refresh, compose, export, close })
      {
        button.Width = button == export ? 100 : 86;
        button.Height = 30;
        NativeDialogTheme.StyleButton(button, button == compose);
        actions.Controls.Add(button);
      }
      root.Controls.Add(actions, 0, 2);

      status.Dock = DockStyle.Fill;
      status.Padding = new Padding(8, 5, 8, 0);
      status.BorderStyle = BorderStyle.Fixed3D;
      root.Controls.Add(status, 0, 3);

      refresh.Click += delegate { LoadContacts(); };
      compose.Click += delegate { ComposeSelected(); };
      export.Click += delegate { ExportContacts(); };
      close.Click += delegate { Close(); };
      Load += delegate { LoadContacts(); };
      NativeDialogTheme.Apply(this);
      NativeDialogTheme.StyleButton(compose, true);
    }

    /// <summary>
    /// Builds a fixed-width text column bound to the named property; only the Email column uses
    /// Fill, so it absorbs any extra width when the form is resized.
    /// </summary>
    private static DataGridViewTextBoxColumn Column(string header, string property, int width)
    {
      return new DataGridViewTextBoxColumn {
        HeaderText = header,
        DataPropertyName = property,
        Width = width,
        AutoSizeMode = header == "Email" ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None
      };
    }

    private NativeContactSummary SelectedContact()
    {
      // Returns null when no row is current or the bound item is not a NativeContactSummary, which
      // callers treat as nothing selected.
      return grid.CurrentRow == null ? null : grid.CurrentRow.DataBoundItem as NativeContactSummary;
    }

    private void LoadContacts()
    {
      try
      {
        var rows = store.LoadContactSummaries(search.Text);
        contacts.DataSource = rows;
        ResultMessage = rows.Count + " contact" + (rows.Count == 1 ? "" : "s") + " loaded.";
        status.Text = ResultMessage;
      }
      catch (Exception error)
      {
        // On failure the previous rows stay bound; only the status line and ResultMessage change.
        ResultMessage = "Address book load failed: " + error.Message;
        status.Text = ResultMessage;
      }
    }

    private void ComposeSelected()
    {
      var contact = SelectedContact();
      // With no selection or a blank Email nothing happens and the form stays open.
      if (contact == null || String.IsNullOrWhiteSpace(contact.Email)) return;
      ComposeEmail = contact.DisplayName;
      DialogResult = DialogResult.OK;
      Close();
    }

    private void ExportContacts()
    {
      // Uses the list last bound by LoadContacts; if the bound data is not a List of summaries it
      // is treated as empty.
      var rows = contacts.DataSource as List<NativeContactSummary>;
      if (rows == null || rows.Count == 0)
      {
        status.Text = "No contacts to export.";
        return;
      }

      using (var dialog = new SaveFileDialog())
      {
        dialog.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
        dialog.FileName = "clearpost-contacts-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".csv";
        // Cancelling the save dialog returns before anything is built or written.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var builder = new StringBuilder();
        builder.AppendLine("Name,Email,Messages,Sent,Received,LastSeen");
        foreach (var contact in rows)
        {
          // Text fields are quoted through Csv, while the three counts are written bare as
          // numbers.
          builder.AppendLine(Csv(contact.Name) + "," + Csv(contact.Email) + "," + contact.Messages + "," + contact.Sent + "," + contact.Received + "," + Csv(contact.LastSeen));
        }
        // Encoding.UTF8 makes WriteAllText emit a byte order mark before the data.
        File.WriteAllText(dialog.FileName, builder.ToString(), Encoding.UTF8);
        status.Text = "Exported " + rows.Count + " contact" + (rows.Count == 1 ? "" : "s") + ".";
      }
    }

    /// <summary>
    /// Null becomes an empty quoted field; every value is wrapped in quotes with inner quotes
    /// doubled, so Ann "A" is written as "Ann ""A""", and commas or line breaks stay inside one
    /// field.
    /// </summary>
    private static string Csv(string value)
    {
      value = value ?? "";
      return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
  }
}
