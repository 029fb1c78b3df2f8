/*
 * Edits one calendar item in a modal dialog, writing the results back onto the NativeCalendarEvent
 * it was given, or onto a new default item for today when given null. The constructor builds a
 * two-column label and field layout, copies the item's values into the controls, and only then
 * attaches change handlers, so filling the fields does not trigger the all-day and duration logic.
 * Type, all-day and duration changes adjust which fields are enabled and the start and end times.
 * Save validates, converts the display labels back to stored values, mutates Item in place and
 * closes with OK, while Cancel leaves Item untouched.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ClearpostNative
{
  internal sealed class NativeCalendarEventForm : Form
  {
    /// <summary>
    /// This is the same object passed to the constructor when that is not null, so a successful
    /// Save changes the caller's instance directly.
    /// </summary>
    public NativeCalendarEvent Item { get; private set; }

    private readonly ComboBox type = new ComboBox();
    private readonly TextBox title = new TextBox();
    private readonly DateTimePicker start = new DateTimePicker();
    private readonly DateTimePicker end = new DateTimePicker();
    private readonly CheckBox allDay = new CheckBox();
    private readonly ComboBox duration = new ComboBox();
    private readonly TextBox attendees = new TextBox();
    private readonly TextBox location = new TextBox();
    private readonly TextBox providerLink = new TextBox();
    private readonly ComboBox status = new ComboBox();
    private readonly ComboBox reminder = new ComboBox();
    private readonly ComboBox recurrence = new ComboBox();
    private readonly TextBox description = new TextBox();
    private readonly Label providerNote = new Label();
    private readonly Button save = new Button();
    private readonly Button cancel = new Button();

    public NativeCalendarEventForm(NativeCalendarEvent item, bool editing)
    {
      // The editing flag only picks the window title; a null item is replaced by CreateDefault for
      // today with a null second argument.
      Item = item == null ? NativeCalendarEvent.CreateDefault(DateTime.Today, null) : item;
      Text = editing ? "Edit calendar item" : "Add calendar item";
      StartPosition = FormStartPosition.CenterParent;
      Size = new Size(760, 700);
      MinimumSize = new Size(660, 600);
      Font = new Font("Arial", 10F);
      BackColor = NativeDialogTheme.Bg;

      var layout = new TableLayoutPanel();
      layout.Dock = DockStyle.Fill;
      layout.Padding = new Padding(12);
      layout.ColumnCount = 2;
      layout.RowCount = 14;
      layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
      layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      Controls.Add(layout);

      type.DropDownStyle = ComboBoxStyle.DropDownList;
      type.Items.AddRange(new object[] { "Meeting", "Video call", "Note", "Out of office" });
      status.DropDownStyle = ComboBoxStyle.DropDownList;
      status.Items.AddRange(new object[] { "confirmed", "tentative", "cancelled" });
      reminder.DropDownStyle = ComboBoxStyle.DropDownList;
      reminder.Items.AddRange(new object[] { "None", "At start", "5 min", "15 min", "30 min", "1 hour" });
      recurrence.DropDownStyle = ComboBoxStyle.DropDownList;
      recurrence.Items.AddRange(new object[] { "none", "weekdays", "daily", "weekly", "monthly", "yearly" });
      duration.DropDownStyle = ComboBoxStyle.DropDownList;
      duration.Items.AddRange(new object[] { "Custom", "30 minutes", "1 hour", "All day" });

      AddRow(layout, 0, "Type", type);
      AddRow(layout, 1, "Title", title);
      AddRow(layout, 2, "Start", start);
      AddRow(layout, 3, "End", end);
      allDay.Text = "All day";
      AddRow(layout, 4, "", allDay);
      AddRow(layout, 5, "Duration", duration);
      AddRow(layout, 6, "Attendees", attendees);
      AddRow(layout, 7, "Location", location);
      AddRow(layout, 8, "Meeting link", providerLink);
      AddRow(layout, 9, "Status", status);
      AddRow(layout, 10, "Reminder", reminder);
      AddRow(layout, 11, "Repeat", recurrence);
      layout.Controls.Add(new Label { Text = "Description", Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, ForeColor = NativeDialogTheme.Muted }, 0, 12);
      description.Multiline = true;
      description.ScrollBars = ScrollBars.Vertical;
      description.Dock = DockStyle.Fill;
      layout.Controls.Add(description, 1, 12);
      providerNote.Dock = DockStyle.Fill;
      providerNote.ForeColor = NativeDialogTheme.Muted;
      providerNote.Text = "Google Calendar and Google Meet creation are provider-pending until OAuth setup is supplied. Manual links and local sharing are available.";
      layout.Controls.Add(providerNote, 1, 13);

      // Rows 0 to 11 are fixed 34 px field rows, row 12 gives the description all spare height,
      // and row 13 holds the 58 px note.
      for (var i = 0; i < 12; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
      layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));

      var buttons = new FlowLayoutPanel();
      buttons.Dock = DockStyle.Bottom;
      buttons.Height = 46;
      buttons.Padding = new Padding(12, 6, 12, 8);
      buttons.FlowDirection = FlowDirection.RightToLeft;
      StyleButton(save, "Save calendar item", true);
      StyleButton(cancel, "Cancel", false);
      buttons.Controls.Add(save);
      buttons.Controls.Add(cancel);
      Controls.Add(buttons);
      buttons.BringToFront();

      start.Format = DateTimePickerFormat.Custom;
      start.CustomFormat = "M/d/yyyy h:mm tt";
      end.Format = DateTimePickerFormat.Custom;
      end.CustomFormat = "M/d/yyyy h:mm tt";
      start.Value = Item.StartLocal;
      end.Value = Item.EndLocal;
      type.SelectedItem = Item.TypeLabel;
      // An unknown TypeLabel leaves no selection, so the dialog falls back to the first type,
      // Meeting.
      if (type.SelectedIndex < 0) type.SelectedIndex = 0;
      title.Text = Item.Title;
      allDay.Checked = Item.AllDay;
      // Duration opens on All day for all-day items and on Custom otherwise; the handlers are not
      // attached yet, so this does not move the end time.
      duration.SelectedIndex = Item.AllDay ? 3 : 0;
      attendees.Text = Item.Attendees;
      location.Text = Item.Location;
      providerLink.Text = Item.ProviderLink;
      // A blank status and an unrecognized one both end on confirmed, the first entry.
      status.SelectedItem = String.IsNullOrWhiteSpace(Item.Status) ? "confirmed" : Item.Status;
      if (status.SelectedIndex < 0) status.SelectedIndex = 0;
      // ReminderLabel maps any unlisted minute count to 15 min, so an item stored with 10 minutes
      // opens showing 15 min and saves back as 15.
      reminder.SelectedItem = ReminderLabel(Item.Reminder);
      if (reminder.SelectedIndex < 0) reminder.SelectedItem = "15 min";
      recurrence.SelectedItem = String.IsNullOrWhiteSpace(Item.Recurrence) ? "none" : Item.Recurrence;
      if (recurrence.SelectedIndex < 0) recurrence.SelectedIndex = 0;
      description.Text = Item.Description;
      // Run once here because the type handler is attached below and would not fire for the
      // initial selection.
      UpdateFieldsForType();

      allDay.CheckedChanged += delegate { UpdateAllDay(); };
      duration.SelectedIndexChanged += delegate { ApplyDuration(); };
      type.SelectedIndexChanged += delegate { UpdateFieldsForType(); };
      save.Click += delegate { Save(); };
      cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
      NativeDialogTheme.Apply(this);
      NativeDialogTheme.StyleButton(save, true);
    }

    private static void AddRow(TableLayoutPanel layout, int row, string labelText, Control control)
    {
      var label = new Label { Text = labelText, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = NativeDialogTheme.Muted };
      layout.Controls.Add(label, 0, row);
      control.Dock = DockStyle.Fill;
      layout.Controls.Add(control, 1, row);
    }

    private static void StyleButton(Button button, string text, bool primary)
    {
      button.Text = text;
      button.Width = primary ? 150 : 90;
      button.Height = 30;
      button.FlatStyle = FlatStyle.Flat;
      button.FlatAppearance.BorderColor = NativeDialogTheme.Line;
      button.BackColor = primary ? NativeDialogTheme.Accent : Color.White;
      button.ForeColor = primary ? Color.White : NativeDialogTheme.AccentDark;
      button.Font = new Font("Arial", 9F, FontStyle.Bold);
    }

    /// <summary>
    /// Inverse of ReminderMinutes for the six listed options; negatives mean no reminder, and any
    /// other value falls back to 15 min.
    /// </summary>
    private static string ReminderLabel(int minutes)
    {
      if (minutes < 0) return "None";
      if (minutes == 0) return "At start";
      if (minutes == 5) return "5 min";
      if (minutes == 30) return "30 min";
      if (minutes == 60) return "1 hour";
      return "15 min";
    }

    private static int ReminderMinutes(string label)
    {
      if (label == "None") return -1;
      if (label == "At start") return 0;
      if (label == "5 min") return 5;
      if (label == "30 min") return 30;
      if (label == "1 hour") return 60;
      return 15;
    }

    private void UpdateAllDay()
    {
      // Dropping the time from the picker format hides hours while all day is on; unchecking only
      // restores the format and leaves the values as they are.
      start.CustomFormat = allDay.Checked ? "M/d/yyyy" : "M/d/yyyy h:mm tt";
      end.CustomFormat = allDay.Checked ? "M/d/yyyy" : "M/d/yyyy h:mm tt";
      if (allDay.Checked)
      {
        // Snaps to whole days: a start at 9:30 on some day becomes that day's midnight, and end
        // becomes the following midnight.
        start.Value = start.Value.Date;
        end.Value = start.Value.Date.AddDays(1);
      }
    }

    private void ApplyDuration()
    {
      // A duration is applied once from the current start; Custom changes nothing, and later edits
      // to start do not move end. For example, start 9:00 with 1 hour sets end to 10:00.
      var selected = Convert.ToString(duration.SelectedItem);
      if (selected == "30 minutes") end.Value = start.Value.AddMinutes(30);
      else if (selected == "1 hour") end.Value = start.Value.AddHours(1);
      else if (selected == "All day")
      {
        // Checking All day fires UpdateAllDay when the box was not already checked, which also
        // truncates start to midnight before end is set to the next day.
        allDay.Checked = true;
        end.Value = start.Value.Date.AddDays(1);
      }
    }

    private void UpdateFieldsForType()
    {
      // Note disables attendees, meeting link and location; Out of office disables attendees and
      // the link but keeps location; Meeting and Video call enable all three. Disabled fields keep
      // their text, and Save still stores it.
      var selected = Convert.ToString(type.SelectedItem);
      var note = selected == "Note";
      var outOfOffice = selected == "Out of office";
      attendees.Enabled = !note && !outOfOffice;
      providerLink.Enabled = !note && !outOfOffice;
      location.Enabled = !note;
    }

    private void Save()
    {
      if (String.IsNullOrWhiteSpace(title.Text))
      {
        MessageBox.Show(this, "Title is required.", "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return;
      }
      // End must be strictly after start for timed items; all-day items skip this check.
      if (end.Value <= start.Value && !allDay.Checked)
      {
        MessageBox.Show(this, "End must be after start.", "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return;
      }
      // Nothing is written to Item until both checks pass, so a rejected save leaves it unchanged.
      Item.Type = TypeValue(Convert.ToString(type.SelectedItem));
      Item.Title = title.Text.Trim();
      // Times are stored as round-trip "o" format strings of the picker values.
      Item.StartsAt = start.Value.ToString("o");
      Item.EndsAt = end.Value.ToString("o");
      Item.AllDay = allDay.Checked;
      Item.Attendees = attendees.Text.Trim();
      Item.Location = location.Text.Trim();
      Item.ProviderLink = providerLink.Text.Trim();
      Item.Status = Convert.ToString(status.SelectedItem);
      Item.Reminder = ReminderMinutes(Convert.ToString(reminder.SelectedItem));
      Item.Recurrence = Convert.ToString(recurrence.SelectedItem);
      Item.Description = description.Text;
      DialogResult = DialogResult.OK;
      Close();
    }

    /// <summary>
    /// Maps the display label to the stored type code; anything unmatched, including Meeting,
    /// becomes meeting.
    /// </summary>
    private static string TypeValue(string label)
    {
      if (label == "Video call") return "video";
      if (label == "Note") return "note";
      if (label == "Out of office") return "out-of-office";
      return "meeting";
    }
  }
}
