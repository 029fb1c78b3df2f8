/*
 * Builds and runs the main mail window. It has a title bar, a left pane of account cards and
 * folder buttons, a message list beside a reading pane, a calendar pane, and a status bar with a
 * font-size slider, all wired in the constructor to one NativeStore. Loading flows from
 * LoadMailbox to the account cards and calendar. PopulateFolders then fixes the current account
 * and folder, and LoadMessagesForSelection fetches, sorts and binds that folder's messages, after
 * which the grid's current row drives the reader. Message actions collect their targets from the
 * checkbox set and the highlighted rows, call the store, then reload the list. Layout is set by
 * hand on every resize and switches to a stacked arrangement below 760 pixels of width, and the
 * modal dialogs for compose, accounts and calendar items reload the view when they close with
 * changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ClearpostNative {
    /// <summary>
    /// The form owns one store and every control as readonly fields. The mutable fields (accounts,
    /// current account and folder, calendar events, checked message ids, layout mode) hold the
    /// state that the load, render and action methods pass between each other.
    /// </summary>
    public sealed class NativeMailForm : Form {
        /// <summary>
        /// This overload carries a numeric lParam and is used for the margin message, where lParam
        /// holds the pixel value.
        /// </summary>
        [DllImport("user32.dll", CharSet=CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// This overload marshals lParam as a Unicode string, which the cue-banner message expects
        /// as a pointer to wide-character text.
        /// </summary>
        [DllImport("user32.dll", CharSet=CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        /// <summary>
        /// Used both as the reader's left text margin and as the horizontal padding of the reader's
        /// action header, so the action buttons line up with the message text beneath them.
        /// </summary>
        const int ReaderLeftTextMarginPixels = 12;
        /// <summary>
        /// EmSetMargins takes EcLeftMargin in wParam to change only the left margin, with the width
        /// in lParam's low word. EmSetCueBanner sets the grey placeholder shown in an empty
        /// single-line TextBox.
        /// </summary>
        const int EmSetMargins = 0x00D3;
        const int EcLeftMargin = 0x0001;
        const int EmSetCueBanner = 0x1501;

        /// <summary>
        /// Shared palette used by the style helpers and the custom painters, so that a change here
        /// recolours the whole window consistently.
        /// </summary>
        static readonly Color LegacyBg = Color.FromArgb(243, 246, 251);
        static readonly Color LegacyFolderBg = Color.FromArgb(247, 249, 252);
        static readonly Color LegacyInk = Color.FromArgb(23, 32, 51);
        static readonly Color LegacyMuted = Color.FromArgb(96, 112, 134);
        static readonly Color LegacyLine = Color.FromArgb(217, 226, 239);
        static readonly Color LegacyLineStrong = Color.FromArgb(188, 201, 219);
        static readonly Color LegacyAccent = Color.FromArgb(59, 113, 159);
        static readonly Color LegacyAccentDark = Color.FromArgb(36, 87, 126);
        static readonly Color LegacyAccentSoft = Color.FromArgb(237, 245, 251);
        static readonly Color LegacyAmber = Color.FromArgb(168, 103, 14);
        /// <summary>
        /// The reader's fonts are made once and shared by every message it shows.
        /// </summary>
        static readonly Font ReaderSubjectFont = new Font("Arial", 17F, FontStyle.Bold);
        static readonly Font ReaderLabelFont = new Font("Arial", 9F, FontStyle.Bold);
        static readonly Font ReaderTextFont = new Font("Arial", 10F, FontStyle.Regular);
        readonly NativeStore store;
        readonly Panel titleBar;
        readonly Label titleMark;
        readonly Button titleSettings;
        readonly Panel folderPane;
        readonly TableLayoutPanel folderLayout;
        readonly Label workspaceTitle;
        readonly Label accountSummary;
        readonly FlowLayoutPanel accountSwitcher;
        readonly Button paneAddressBookButton;
        readonly Button paneSettingsButton;
        readonly Button paneComposeButton;
        readonly ContextMenuStrip settingsContextMenu;
        readonly SplitContainer rightSplit;
        readonly SplitContainer outerSplit;
        readonly SplitContainer messageSplit;
        readonly Panel mailWorkspace;
        readonly Panel commandBar;
        readonly Panel searchInputFrame;
        readonly TextBox searchInput;
        readonly ComboBox searchHelper;
        readonly Button advancedSearchButton;
        readonly Button clearSearchNativeButton;
        readonly Button sendReceiveNativeButton;
        readonly Label shieldLabel;
        readonly Panel messagePaneHeader;
        readonly Label folderHeading;
        readonly Label resultSummary;
        readonly FlowLayoutPanel paneTools;
        readonly ComboBox sortSelect;
        readonly Panel readerActionHeader;
        readonly FlowLayoutPanel readerTools;
        readonly Panel calendarPane;
        readonly Label calendarTitle;
        readonly ComboBox calendarView;
        readonly MonthCalendar miniCalendar;
        readonly Panel legacyMiniCalendar;
        readonly Label calendarAgenda;
        readonly Label calendarProviderStatus;
        readonly FlowLayoutPanel calendarActions;
        readonly Button calendarAdd;
        readonly Button calendarFromMail;
        readonly Button calendarEdit;
        readonly Button calendarDelete;
        readonly Button calendarShare;
        readonly Button googleCalendarSetup;
        readonly ListBox calendarList;
        /// <summary>
        /// Replaced wholesale by LoadMailbox and after each calendar add, edit or delete.
        /// RenderCalendar filters this list and never changes it.
        /// </summary>
        List<NativeCalendarEvent> calendarEvents = new List<NativeCalendarEvent>();
        /// <summary>
        /// The day highlighted in the mini calendar and used by the Day and Week views. A click on
        /// a day cell changes it.
        /// </summary>
        DateTime calendarSelectedDate = DateTime.Today;
        /// <summary>
        /// Always the first day of a month. The painter and the click handler both take the leading
        /// blank cells from this date's weekday, and AddMonths on the first of a month stays on the
        /// first.
        /// </summary>
        DateTime calendarVisibleMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        readonly TreeView folderTree;
        readonly FlowLayoutPanel folderButtonList;
        readonly DataGridView messageGrid;
        readonly ContextMenuStrip messageContextMenu;
        readonly RichTextBox reader;
        readonly Panel statusBar;
        readonly Label status;
        readonly Label fontSizeStatus;
        readonly TrackBar fontSizeSlider;
        readonly ToolStrip tools;
        readonly ToolStripButton refreshButton;
        readonly ToolStripLabel searchLabel;
        readonly ToolStripTextBox searchBox;
        readonly ToolStripButton clearSearchButton;
        readonly ToolStripButton markReadButton;
        readonly ToolStripButton markUnreadButton;
        readonly ToolStripButton flagButton;
        readonly ToolStripButton unflagButton;
        readonly ToolStripButton archiveButton;
        readonly ToolStripButton trashButton;
        readonly ToolStripDropDownButton moveButton;
        readonly ToolStripButton replyButton;
        readonly ToolStripButton replyAllButton;
        readonly ToolStripButton forwardButton;
        readonly ToolStripButton sendReceiveButton;
        readonly ToolStripButton outboxButton;
        readonly ToolStripButton diagnosticsButton;
        readonly ToolStripButton accountsButton;
        readonly ToolStripButton composeButton;
        readonly ToolStripButton saveAttachmentsButton;
        readonly Timer sendReceiveTimer;
        /// <summary>
        /// The grid binds to this source. Each load swaps its DataSource for a freshly sorted list
        /// rather than editing rows in place.
        /// </summary>
        readonly BindingSource messages = new BindingSource();
        /// <summary>
        /// Holds each control's font size as it was when first scaled. Later slider moves multiply
        /// this stored base, so scaling never compounds.
        /// </summary>
        readonly Dictionary<Control, float> baseFontSizes = new Dictionary<Control, float>();
        /// <summary>
        /// Ids ticked with the row checkbox. Kept apart from the grid's own highlight, compared
        /// ordinally, and trimmed to the visible rows after every load.
        /// </summary>
        readonly HashSet<string> selectedMessageIds = new HashSet<string>(StringComparer.Ordinal);
        List<NativeAccount> loadedAccounts = new List<NativeAccount>();
        /// <summary>
        /// The layout mode last applied. ConfigureResponsiveShell compares against it to avoid
        /// rebuilding the pane on every resize, and card and folder-button sizing read it.
        /// </summary>
        bool compactLayoutActive;
        /// <summary>
        /// The account and folder whose messages are listed. When a folder is set it wins, and the
        /// folder's own AccountId is used for the query.
        /// </summary>
        NativeAccount selectedAccount;
        NativeFolder selectedFolder;

        /// <summary>
        /// Every readonly control is created before any is configured, because readonly fields can
        /// only be assigned in the constructor and later setup lines read other controls, such as
        /// the search box sized from its frame.
        /// </summary>
        public NativeMailForm() {
            store = new NativeStore();
            titleBar = new Panel();
            titleMark = new Label();
            titleSettings = new Button();
            folderPane = new Panel();
            folderLayout = new TableLayoutPanel();
            workspaceTitle = new Label();
            accountSummary = new Label();
            accountSwitcher = new FlowLayoutPanel();
            paneAddressBookButton = new Button();
            paneSettingsButton = new Button();
            paneComposeButton = new Button();
            settingsContextMenu = new ContextMenuStrip();
            rightSplit = new SplitContainer();
            outerSplit = new SplitContainer();
            messageSplit = new SplitContainer();
            mailWorkspace = new Panel();
            commandBar = new Panel();
            searchInputFrame = new Panel();
            searchInput = new TextBox();
            searchHelper = new ComboBox();
            advancedSearchButton = new Button();
            clearSearchNativeButton = new Button();
            sendReceiveNativeButton = new Button();
            shieldLabel = new Label();
            messagePaneHeader = new Panel();
            folderHeading = new Label();
            resultSummary = new Label();
            paneTools = new FlowLayoutPanel();
            sortSelect = new ComboBox();
            readerActionHeader = new Panel();
            readerTools = new FlowLayoutPanel();
            calendarPane = new Panel();
            calendarTitle = new Label();
            calendarView = new ComboBox();
            miniCalendar = new MonthCalendar();
            legacyMiniCalendar = new Panel();
            calendarAgenda = new Label();
            calendarProviderStatus = new Label();
            calendarActions = new FlowLayoutPanel();
            calendarAdd = new Button();
            calendarFromMail = new Button();
            calendarEdit = new Button();
            calendarDelete = new Button();
            calendarShare = new Button();
            googleCalendarSetup = new Button();
            calendarList = new ListBox();
            folderTree = new TreeView();
            folderButtonList = new FlowLayoutPanel();
            messageGrid = new DataGridView();
            messageContextMenu = new ContextMenuStrip();
            reader = new RichTextBox();
            statusBar = new Panel();
            status = new Label();
            fontSizeStatus = new Label();
            fontSizeSlider = new TrackBar();
            tools = new ToolStrip();
            refreshButton = new ToolStripButton("Refresh");
            searchLabel = new ToolStripLabel("Search");
            searchBox = new ToolStripTextBox();
            clearSearchButton = new ToolStripButton("Clear");
            markReadButton = new ToolStripButton("Mark read");
            markUnreadButton = new ToolStripButton("Mark unread");
            flagButton = new ToolStripButton("Flag");
            unflagButton = new ToolStripButton("Unflag");
            archiveButton = new ToolStripButton("Archive");
            trashButton = new ToolStripButton("Trash");
            moveButton = new ToolStripDropDownButton("Move");
            replyButton = new ToolStripButton("Reply");
            replyAllButton = new ToolStripButton("Reply all");
            forwardButton = new ToolStripButton("Forward");
            sendReceiveButton = new ToolStripButton("Send/receive");
            outboxButton = new ToolStripButton("Outbox");
            diagnosticsButton = new ToolStripButton("Diagnostics");
            accountsButton = new ToolStripButton("Accounts");
            composeButton = new ToolStripButton("Compose");
            saveAttachmentsButton = new ToolStripButton("Save attachments");
            sendReceiveTimer = new Timer();

            Text = "ClearPost Email Native";
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(900, 720);
            Font = new Font("Arial", 10F);
            BackColor = LegacyBg;

            // The title bar, status bar and outer split are left undocked on purpose: LayoutShell
            // places them with explicit bounds on every resize, so they can follow the title bar's
            // changing height.
            titleBar.Dock = DockStyle.None;
            titleBar.Height = 34;
            titleBar.BackColor = LegacyAccent;
            Controls.Add(titleBar);
            titleMark.Text = "ClearPost Email";
            titleMark.AutoSize = false;
            titleMark.SetBounds(14, 0, 131, 34);
            titleMark.Padding = new Padding(0);
            titleMark.TextAlign = ContentAlignment.MiddleLeft;
            titleMark.ForeColor = Color.White;
            titleMark.Font = new Font("Arial", 11.25F, FontStyle.Bold);
            titleBar.Controls.Add(titleMark);
            // StyleFlatButton gives title buttons a 9 pt font, which the next line replaces with a
            // larger one for this single button.
            StyleFlatButton(titleSettings, "Settings", true);
            titleSettings.Font = new Font("Arial", 10.5F, FontStyle.Bold);
            titleSettings.SetBounds(172, 4, 86, 26);
            titleBar.Controls.Add(titleSettings);

            statusBar.Dock = DockStyle.None;
            statusBar.Height = 34;
            statusBar.BackColor = Color.White;
            Controls.Add(statusBar);
            status.Dock = DockStyle.Fill;
            status.Padding = new Padding(8, 5, 8, 0);
            status.BorderStyle = BorderStyle.None;
            status.BackColor = Color.White;
            status.ForeColor = LegacyMuted;
            statusBar.Controls.Add(status);
            // The range 8 to 16 with a start value of 10 maps to a scale of 0.8 to 1.6 in
            // ApplyFontSizeSlider, where 10 means unscaled.
            fontSizeSlider.Dock = DockStyle.Right;
            fontSizeSlider.Width = 180;
            fontSizeSlider.Minimum = 8;
            fontSizeSlider.Maximum = 16;
            fontSizeSlider.Value = 10;
            fontSizeSlider.TickFrequency = 1;
            fontSizeSlider.SmallChange = 1;
            fontSizeSlider.LargeChange = 2;
            fontSizeSlider.AutoSize = false;
            fontSizeSlider.Height = 30;
            statusBar.Controls.Add(fontSizeSlider);
            fontSizeStatus.Dock = DockStyle.Right;
            fontSizeStatus.Width = 72;
            // Initial label only. ApplyFontSizeSlider rewrites it from the slider value on every
            // change and once the form is shown.
            fontSizeStatus.Text = "Font 10";
            fontSizeStatus.TextAlign = ContentAlignment.MiddleRight;
            fontSizeStatus.Padding = new Padding(0, 0, 8, 0);
            fontSizeStatus.BackColor = Color.White;
            fontSizeStatus.ForeColor = LegacyMuted;
            statusBar.Controls.Add(fontSizeStatus);

            // With Panel1 fixed, window resizes go to the right-hand side and the folder pane
            // keeps its width until LayoutMainSplits sets it.
            outerSplit.Dock = DockStyle.None;
            outerSplit.FixedPanel = FixedPanel.Panel1;
            outerSplit.SplitterWidth = 6;
            outerSplit.BackColor = LegacyLine;
            outerSplit.Panel1.Controls.Add(folderPane);
            outerSplit.Panel2.Controls.Add(rightSplit);
            Controls.Add(outerSplit);

            folderPane.Dock = DockStyle.Fill;
            folderPane.Padding = new Padding(8, 14, 8, 10);
            folderPane.BackColor = LegacyFolderBg;
            // This six-row, one-column table is the wide layout: title, account cards, address
            // book, settings, compose, then folder buttons taking the rest.
            // ConfigureResponsiveShell rebuilds the same rows for wide mode, so any change here
            // must be made there too.
            folderLayout.Dock = DockStyle.Fill;
            folderLayout.ColumnCount = 1;
            folderLayout.RowCount = 6;
            folderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            folderLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            folderLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 133F));
            folderLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            folderLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            folderLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 67F));
            folderLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            folderPane.Controls.Add(folderLayout);
            workspaceTitle.Text = "ClearPost Email";
            workspaceTitle.Dock = DockStyle.Fill;
            workspaceTitle.Margin = new Padding(0);
            workspaceTitle.Font = new Font("Arial", 16F, FontStyle.Bold);
            workspaceTitle.ForeColor = LegacyInk;
            workspaceTitle.TextAlign = ContentAlignment.TopLeft;
            folderLayout.Controls.Add(workspaceTitle, 0, 0);
            accountSwitcher.Dock = DockStyle.Fill;
            accountSwitcher.Margin = new Padding(0, 12, 0, 6);
            accountSwitcher.BackColor = LegacyFolderBg;
            accountSwitcher.FlowDirection = FlowDirection.LeftToRight;
            accountSwitcher.WrapContents = true;
            accountSwitcher.AutoScroll = false;
            folderLayout.Controls.Add(accountSwitcher, 0, 1);
            StyleOutlineButton(paneAddressBookButton, "Address book");
            paneAddressBookButton.Dock = DockStyle.Fill;
            paneAddressBookButton.Margin = new Padding(0, 6, 0, 0);
            folderLayout.Controls.Add(paneAddressBookButton, 0, 2);
            StyleOutlineButton(paneSettingsButton, "Settings");
            paneSettingsButton.Dock = DockStyle.Fill;
            paneSettingsButton.Margin = new Padding(0, 6, 0, 0);
            folderLayout.Controls.Add(paneSettingsButton, 0, 3);
            StylePrimaryButton(paneComposeButton, "Compose");
            paneComposeButton.Dock = DockStyle.Fill;
            paneComposeButton.Margin = new Padding(0, 10, 0, 12);
            folderLayout.Controls.Add(paneComposeButton, 0, 4);
            // The tree holds one node per folder, tagged with its NativeFolder, and
            // RenderFolderButtons builds the visible folder buttons from these nodes.
            folderTree.Dock = DockStyle.Fill;
            folderTree.HideSelection = false;
            folderTree.BorderStyle = BorderStyle.None;
            folderTree.BackColor = LegacyFolderBg;
            folderTree.ForeColor = LegacyInk;
            folderTree.Font = new Font("Arial", 10F);
            folderTree.ItemHeight = 32;
            folderTree.FullRowSelect = true;
            folderTree.ShowLines = false;
            folderTree.ShowPlusMinus = false;
            folderTree.ShowRootLines = false;
            // A selection in the tree reloads the list. LoadMessagesForSelection reads the
            // selected node's tag to update the current folder or account.
            folderTree.AfterSelect += delegate { LoadMessagesForSelection(); };
            folderTree.Margin = new Padding(0, 12, 0, 0);
            folderButtonList.Dock = DockStyle.Fill;
            folderButtonList.Margin = new Padding(0, 12, 0, 0);
            folderButtonList.FlowDirection = FlowDirection.LeftToRight;
            folderButtonList.WrapContents = true;
            folderButtonList.AutoScroll = true;
            folderButtonList.BackColor = LegacyFolderBg;
            folderLayout.Controls.Add(folderButtonList, 0, 5);

            // With Panel2 fixed, the calendar pane keeps its width and resizes go to the mail
            // workspace.
            rightSplit.Dock = DockStyle.Fill;
            rightSplit.FixedPanel = FixedPanel.Panel2;
            rightSplit.SplitterWidth = 6;
            rightSplit.BackColor = LegacyLine;
            rightSplit.Panel1.Controls.Add(mailWorkspace);
            rightSplit.Panel2.Controls.Add(calendarPane);

            // The Fill split is added before the Top command bar. The bar therefore sits behind it
            // in z-order and is docked first, so the split fills only the space below the bar.
            mailWorkspace.Dock = DockStyle.Fill;
            mailWorkspace.BackColor = LegacyBg;
            mailWorkspace.Controls.Add(messageSplit);
            mailWorkspace.Controls.Add(commandBar);

            commandBar.Dock = DockStyle.Top;
            commandBar.Height = 57;
            commandBar.Padding = new Padding(16, 0, 16, 8);
            commandBar.BackColor = Color.White;
            // These starting bounds are replaced by LayoutCommandBar each time the command bar
            // resizes.
            searchInputFrame.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            searchInputFrame.Left = 16;
            searchInputFrame.Top = 0;
            searchInputFrame.Width = 340;
            searchInputFrame.Height = 40;
            searchInputFrame.BackColor = Color.White;
            // The text box inside has no border, so this rounded outline on the frame is the only
            // visible edge of the search field.
            searchInputFrame.Paint += delegate(object sender, PaintEventArgs e) {
                DrawRoundedBorder(e.Graphics, searchInputFrame.ClientRectangle, LegacyLineStrong, 8);
            };
            commandBar.Controls.Add(searchInputFrame);
            searchInput.BorderStyle = BorderStyle.None;
            searchInput.Font = new Font("Arial", 10F);
            searchInput.BackColor = Color.White;
            searchInput.ForeColor = LegacyInk;
            // The text box is inset 13 pixels on each side of the frame, hence the width minus 26.
            // LayoutCommandBar repeats the same inset whenever the frame width changes.
            searchInput.SetBounds(13, 11, searchInputFrame.Width - 26, 18);
            searchInput.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            SetCueBanner(searchInput, "Search mail, accounts, calendar");
            searchInputFrame.Controls.Add(searchInput);
            searchHelper.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            searchHelper.DropDownStyle = ComboBoxStyle.DropDownList;
            searchHelper.Font = new Font("Arial", 9F, FontStyle.Bold);
            // The item order must match the terms array in AddSearchTerm, which is indexed by
            // SelectedIndex. Index 0 is the idle prompt that adds nothing.
            searchHelper.Items.AddRange(new object[] { "Search by...", "From", "To", "Subject", "Body", "Has attachments", "Unread", "Flagged", "After date", "Before date" });
            searchHelper.SelectedIndex = 0;
            searchHelper.FlatStyle = FlatStyle.Flat;
            searchHelper.BackColor = Color.White;
            searchHelper.ForeColor = LegacyInk;
            searchHelper.SetBounds(364, 0, 147, 40);
            commandBar.Controls.Add(searchHelper);
            StyleOutlineButton(advancedSearchButton, "Advanced");
            ApplyRoundedButton(advancedSearchButton, 8);
            advancedSearchButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            advancedSearchButton.SetBounds(519, 0, 93, 40);
            commandBar.Controls.Add(advancedSearchButton);
            StyleOutlineButton(sendReceiveNativeButton, "Send/receive");
            ApplyRoundedButton(sendReceiveNativeButton, 8);
            sendReceiveNativeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Placed relative to the form's width at construction time. LayoutCommandBar
            // recomputes these from the command bar's own width once it has one.
            sendReceiveNativeButton.SetBounds(Width - 440, 6, 112, 36);
            commandBar.Controls.Add(sendReceiveNativeButton);
            shieldLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            shieldLabel.SetBounds(Width - 314, 5, 113, 38);
            shieldLabel.Text = "Shield on";
            shieldLabel.TextAlign = ContentAlignment.MiddleCenter;
            shieldLabel.BackColor = LegacyAccentSoft;
            shieldLabel.ForeColor = LegacyAccentDark;
            shieldLabel.Font = new Font("Arial", 9F, FontStyle.Bold);
            commandBar.Controls.Add(shieldLabel);
            // Each resize of the bar reflows its controls. LayoutCommandBar may also change the
            // bar's height, which switches between one and two rows.
            commandBar.Resize += delegate { LayoutCommandBar(); };

            messageSplit.Dock = DockStyle.Fill;
            messageSplit.Orientation = Orientation.Vertical;
            messageSplit.FixedPanel = FixedPanel.Panel1;
            messageSplit.SplitterWidth = 6;
            messageSplit.BackColor = LegacyLine;
            // As in the mail workspace, the Fill grid and reader are added before their Top
            // headers, so each header docks first and the filling control takes what is left.
            messageSplit.Panel1.Controls.Add(messageGrid);
            messageSplit.Panel1.Controls.Add(messagePaneHeader);
            messageSplit.Panel2.Controls.Add(reader);
            messageSplit.Panel2.Controls.Add(readerActionHeader);

            messagePaneHeader.Dock = DockStyle.Top;
            messagePaneHeader.Height = 67;
            messagePaneHeader.Padding = new Padding(14, 12, 14, 10);
            messagePaneHeader.BackColor = Color.FromArgb(251, 253, 255);
            messagePaneHeader.Paint += delegate(object sender, PaintEventArgs e) {
                DrawBottomLine(e.Graphics, messagePaneHeader);
            };
            folderHeading.Text = "Inbox";
            folderHeading.SetBounds(14, 12, 190, 24);
            folderHeading.Font = new Font("Arial", 15F, FontStyle.Bold);
            folderHeading.ForeColor = LegacyInk;
            messagePaneHeader.Controls.Add(folderHeading);
            resultSummary.Text = "0 messages";
            resultSummary.SetBounds(14, 40, 190, 18);
            resultSummary.Font = new Font("Arial", 9F);
            resultSummary.ForeColor = LegacyMuted;
            messagePaneHeader.Controls.Add(resultSummary);
            paneTools.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            paneTools.FlowDirection = FlowDirection.LeftToRight;
            paneTools.WrapContents = false;
            paneTools.BackColor = Color.FromArgb(243, 248, 255);
            paneTools.Padding = new Padding(6);
            paneTools.SetBounds(181, 12, 164, 44);
            sortSelect.DropDownStyle = ComboBoxStyle.DropDownList;
            sortSelect.Font = new Font("Arial", 9F, FontStyle.Bold);
            sortSelect.Items.AddRange(new object[] { "Newest first", "Oldest first", "Sender A-Z", "Subject A-Z", "Unread first", "Flagged first" });
            sortSelect.SelectedIndex = 0;
            sortSelect.Width = 150;
            sortSelect.Height = 30;
            sortSelect.Margin = new Padding(0);
            paneTools.Controls.Add(sortSelect);
            messagePaneHeader.Controls.Add(paneTools);
            // Keeps the sort box 14 pixels from the right edge but never left of x = 181. For
            // example, a header 500 pixels wide gives 500 − 164 − 14 = 322, while one 300 pixels
            // wide would give 122 and is held at 181.
            messagePaneHeader.Resize += delegate {
                paneTools.Left = Math.Max(181, messagePaneHeader.Width - paneTools.Width - 14);
            };

            readerActionHeader.Dock = DockStyle.Top;
            readerActionHeader.Height = 48;
            readerActionHeader.Padding = new Padding(ReaderLeftTextMarginPixels, 8, ReaderLeftTextMarginPixels, 8);
            readerActionHeader.BackColor = Color.FromArgb(251, 253, 255);
            readerActionHeader.Paint += delegate(object sender, PaintEventArgs e) {
                DrawBottomLine(e.Graphics, readerActionHeader);
            };
            readerTools.Dock = DockStyle.Fill;
            readerTools.FlowDirection = FlowDirection.LeftToRight;
            readerTools.WrapContents = false;
            readerTools.BackColor = Color.FromArgb(251, 253, 255);
            // Each reader button routes to the same methods as the toolbar and context menu. A
            // null argument leaves that state out of the update, so read and flag change
            // separately.
            readerTools.Controls.Add(ActionButton("Mark read", delegate { UpdateSelectedMessage(true, null); }));
            readerTools.Controls.Add(ActionButton("Mark unread", delegate { UpdateSelectedMessage(false, null); }));
            readerTools.Controls.Add(ActionButton("Flag", delegate { UpdateSelectedMessage(null, true); }));
            readerTools.Controls.Add(ActionButton("Unflag", delegate { UpdateSelectedMessage(null, false); }));
            readerTools.Controls.Add(ActionButton("Archive", delegate { MoveSelectedMessage("Archive"); }));
            readerTools.Controls.Add(ActionButton("Trash", delegate { MoveSelectedMessage("Trash"); }));
            readerTools.Controls.Add(ActionButton("Reply", delegate { OpenReplyCompose(false); }));
            readerTools.Controls.Add(ActionButton("Forward", delegate { OpenForwardCompose(); }));
            readerActionHeader.Controls.Add(readerTools);

            messageGrid.Dock = DockStyle.Fill;
            messageGrid.BackgroundColor = Color.White;
            messageGrid.BorderStyle = BorderStyle.None;
            messageGrid.GridColor = LegacyLine;
            messageGrid.EnableHeadersVisualStyles = false;
            messageGrid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            messageGrid.ColumnHeadersDefaultCellStyle.BackColor = Color.White;
            messageGrid.ColumnHeadersDefaultCellStyle.ForeColor = LegacyMuted;
            messageGrid.ColumnHeadersDefaultCellStyle.Font = new Font("Arial", 8F, FontStyle.Bold);
            messageGrid.DefaultCellStyle.BackColor = Color.White;
            messageGrid.DefaultCellStyle.ForeColor = LegacyInk;
            messageGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(232, 241, 255);
            messageGrid.DefaultCellStyle.SelectionForeColor = LegacyAccentDark;
            messageGrid.DefaultCellStyle.Font = new Font("Arial", 9F);
            messageGrid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 251, 255);
            // A row height of 58 and the cell fonts are the unscaled baselines.
            // ApplyFontSizeSlider derives new values from these literals, not from the current
            // ones.
            messageGrid.RowTemplate.Height = 58;
            messageGrid.ColumnHeadersHeight = 28;
            messageGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            messageGrid.AllowUserToAddRows = false;
            messageGrid.AllowUserToDeleteRows = false;
            messageGrid.AllowUserToResizeRows = false;
            messageGrid.ReadOnly = true;
            // Multi-select lets Shift and Ctrl highlight several rows. SelectedMessages merges
            // those highlighted rows with the checkbox set.
            messageGrid.MultiSelect = true;
            messageGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Columns are declared by hand, and only the four named here are drawn by
            // PaintLegacyMessageCell.
            messageGrid.AutoGenerateColumns = false;
            messageGrid.RowHeadersVisible = false;
            messageGrid.DataSource = messages;
            // This column binds to Id only so it has a bound value. The painter draws a checkbox,
            // unread bar and status dot over it and never shows the id.
            DataGridViewTextBoxColumn messageSelectColumn = Column("", "Id", 32);
            messageSelectColumn.Name = "SelectState";
            messageGrid.Columns.Add(messageSelectColumn);
            DataGridViewTextBoxColumn messageSummaryColumn = Column("Message", "Subject", 156);
            messageSummaryColumn.Name = "MessageSummary";
            // The summary column takes all width the fixed columns leave. Its cell shows sender
            // and subject on two lines, drawn by the painter.
            messageSummaryColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            messageGrid.Columns.Add(messageSummaryColumn);
            DataGridViewTextBoxColumn messageReceivedColumn = Column("Received", "Received", 74);
            messageReceivedColumn.Name = "ReceivedAt";
            messageGrid.Columns.Add(messageReceivedColumn);
            // Also bound to Id but painted as a trash-can icon. A click on this cell moves just
            // that row's message to Trash.
            DataGridViewTextBoxColumn messageTrashActionColumn = Column("", "Id", 42);
            messageTrashActionColumn.Name = "TrashAction";
            messageTrashActionColumn.ToolTipText = "Move this message to Trash";
            messageGrid.Columns.Add(messageTrashActionColumn);
            messageGrid.CellPainting += PaintLegacyMessageCell;
            // Header clicks and row-header clicks have negative indexes and are ignored. The
            // checkbox column toggles membership in the checked set instead of moving the message.
            messageGrid.CellClick += delegate(object sender, DataGridViewCellEventArgs e) {
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                if (messageGrid.Columns[e.ColumnIndex].Name == "SelectState") {
                    ToggleMessageSelection(e.RowIndex);
                    return;
                }
                if (messageGrid.Columns[e.ColumnIndex].Name != "TrashAction") return;
                // DataBoundItem can be null or another type; MoveMessage returns without doing
                // anything in that case.
                NativeMessage message = messageGrid.Rows[e.RowIndex].DataBoundItem as NativeMessage;
                MoveMessage(message, "Trash");
            };
            // The reader and the agenda label follow the grid's current row, not the checked set.
            messageGrid.SelectionChanged += delegate { RenderSelectedMessage(); };
            // A right click on a row that is already highlighted keeps the multi-row highlight.
            // Otherwise the highlight is cleared first. Setting CurrentCell moves the current row
            // to the clicked one, so the context menu, which reads the current row, acts on what
            // was clicked.
            messageGrid.CellMouseDown += delegate(object sender, DataGridViewCellMouseEventArgs e) {
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0) {
                    if (!messageGrid.Rows[e.RowIndex].Selected) messageGrid.ClearSelection();
                    messageGrid.Rows[e.RowIndex].Selected = true;
                    messageGrid.CurrentCell = messageGrid.Rows[e.RowIndex].Cells[Math.Max(0, e.ColumnIndex)];
                }
            };
            // The menu is rebuilt on every opening, so its Move to entries reflect the current
            // message's folder and account.
            messageContextMenu.Opening += PopulateMessageContextMenu;
            messageGrid.ContextMenuStrip = messageContextMenu;

            reader.Dock = DockStyle.Fill;
            reader.ReadOnly = true;
            reader.BorderStyle = BorderStyle.None;
            reader.BackColor = Color.White;
            reader.ForeColor = LegacyInk;
            reader.Font = new Font("Arial", 10F);
            reader.Margin = new Padding(0);
            // 1.08 is the unscaled reader zoom. ApplyFontSizeSlider multiplies it by the slider
            // scale.
            reader.ZoomFactor = 1.08F;
            // The left margin is a property of the native edit window, so it is sent again
            // whenever that window's handle is created.
            reader.HandleCreated += delegate { ApplyReaderTextMargin(); };

            calendarPane.Dock = DockStyle.Fill;
            calendarPane.Padding = new Padding(14, 14, 14, 10);
            calendarPane.BackColor = Color.White;
            calendarPane.Paint += delegate(object sender, PaintEventArgs e) {
                DrawLeftLine(e.Graphics, calendarPane);
            };
            calendarTitle.Text = "Calendar";
            calendarTitle.Dock = DockStyle.Top;
            calendarTitle.Height = 30;
            calendarTitle.Font = new Font("Arial", 13F, FontStyle.Bold);
            calendarTitle.ForeColor = LegacyInk;
            calendarPane.Controls.Add(calendarTitle);
            calendarProviderStatus.Dock = DockStyle.Bottom;
            calendarProviderStatus.Height = 54;
            calendarProviderStatus.Padding = new Padding(0, 8, 0, 0);
            calendarProviderStatus.ForeColor = LegacyMuted;
            calendarProviderStatus.Font = new Font("Arial", 8F);
            calendarProviderStatus.Text = "Google Calendar: provider pending. Local events and .ics sharing are available.";
            calendarPane.Controls.Add(calendarProviderStatus);
            StyleOutlineButton(googleCalendarSetup, "Google setup");
            googleCalendarSetup.Dock = DockStyle.Bottom;
            googleCalendarSetup.Height = 34;
            calendarPane.Controls.Add(googleCalendarSetup);
            calendarActions.Dock = DockStyle.Top;
            // Two rows: the five buttons wrap in the 330 px pane, and a one-row height hid
            // Delete and Share.
            calendarActions.Height = 80;
            calendarActions.FlowDirection = FlowDirection.LeftToRight;
            calendarActions.WrapContents = true;
            StyleOutlineButton(calendarAdd, "Add");
            StyleOutlineButton(calendarFromMail, "From mail");
            StyleOutlineButton(calendarEdit, "Edit");
            StyleOutlineButton(calendarDelete, "Delete");
            StyleOutlineButton(calendarShare, "Share");
            // From mail gets 92 pixels for its longer caption, and the other four get 68.
            foreach (Button button in new Button[] { calendarAdd, calendarFromMail, calendarEdit, calendarDelete, calendarShare }) {
                button.Width = button == calendarFromMail ? 92 : 68;
                button.Height = 30;
                button.Margin = new Padding(0, 0, 6, 6);
                calendarActions.Controls.Add(button);
            }
            calendarPane.Controls.Add(calendarActions);
            calendarView.Dock = DockStyle.Top;
            calendarView.DropDownStyle = ComboBoxStyle.DropDownList;
            calendarView.Items.AddRange(new object[] { "Agenda", "Day", "Week", "Month" });
            calendarView.SelectedIndex = 0;
            calendarView.Height = 30;
            calendarPane.Controls.Add(calendarView);
            legacyMiniCalendar.Dock = DockStyle.Top;
            legacyMiniCalendar.Height = 192;
            legacyMiniCalendar.BackColor = Color.White;
            // The mini calendar is drawn by hand: PaintLegacyCalendar draws the grid,
            // LegacyCalendarClick maps clicks back to days, and a double click switches to Day
            // view.
            legacyMiniCalendar.Paint += PaintLegacyCalendar;
            legacyMiniCalendar.MouseClick += LegacyCalendarClick;
            legacyMiniCalendar.MouseDoubleClick += delegate { OpenCalendarDayWindow(); };
            calendarPane.Controls.Add(legacyMiniCalendar);
            calendarList.Dock = DockStyle.Fill;
            calendarList.BorderStyle = BorderStyle.None;
            calendarList.BackColor = Color.White;
            calendarList.ForeColor = LegacyInk;
            calendarList.Font = new Font("Arial", 9F);
            calendarPane.Controls.Add(calendarList);
            // Docking lays out the front control last, so the filling list gets the room the
            // docked bars leave instead of lying under them.
            calendarList.BringToFront();
            calendarAgenda.Dock = DockStyle.Bottom;
            calendarAgenda.Height = 42;
            calendarAgenda.Padding = new Padding(2, 6, 2, 0);
            calendarAgenda.ForeColor = LegacyMuted;
            calendarAgenda.Text = "No local calendar item selected.";
            calendarPane.Controls.Add(calendarAgenda);

            // Refresh reloads accounts, calendar and the current folder through LoadMailbox.
            refreshButton.Click += delegate { LoadMailbox(); };
            // Enter runs the search. Suppressing the key press stops the single-line box from
            // beeping.
            searchInput.KeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.KeyCode == Keys.Return) {
                    LoadMessagesForSelection();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };
            // Clearing the box reloads at once, so the unfiltered list comes back without pressing
            // Enter. Typing does not search until Enter is pressed.
            searchInput.TextChanged += delegate {
                if (searchInput.TextLength == 0) LoadMessagesForSelection();
            };
            clearSearchNativeButton.Click += delegate { searchInput.Text = ""; LoadMessagesForSelection(); };
            searchBox.KeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.KeyCode == Keys.Return) {
                    LoadMessagesForSelection();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };
            searchBox.TextChanged += delegate {
                if (searchBox.TextLength == 0) LoadMessagesForSelection();
            };
            // Both boxes are cleared because SearchText falls back from one to the other, so
            // clearing only one could leave a filter active.
            clearSearchButton.Click += delegate { searchBox.Text = ""; searchInput.Text = ""; LoadMessagesForSelection(); };
            markReadButton.Click += delegate { UpdateSelectedMessage(true, null); };
            markUnreadButton.Click += delegate { UpdateSelectedMessage(false, null); };
            flagButton.Click += delegate { UpdateSelectedMessage(null, true); };
            unflagButton.Click += delegate { UpdateSelectedMessage(null, false); };
            archiveButton.Click += delegate { MoveSelectedMessage("Archive"); };
            trashButton.Click += delegate { MoveSelectedMessage("Trash"); };
            moveButton.DropDownOpening += delegate { PopulateMoveMenu(); };
            replyButton.Click += delegate { OpenReplyCompose(false); };
            replyAllButton.Click += delegate { OpenReplyCompose(true); };
            forwardButton.Click += delegate { OpenForwardCompose(); };
            sendReceiveButton.Enabled = true;
            composeButton.Enabled = true;
            titleSettings.Click += delegate { ShowSettingsMenu(titleSettings); };
            paneSettingsButton.Click += delegate { ShowSettingsMenu(paneSettingsButton); };
            paneAddressBookButton.Click += delegate { OpenAddressBookWindow(); };
            paneComposeButton.Click += delegate { OpenComposeWindow(null); };
            sendReceiveNativeButton.Click += delegate { RunNativeSendReceive(); };
            advancedSearchButton.Click += delegate { searchInput.Focus(); };
            // Picking a helper entry appends a search term. AddSearchTerm then resets the index to
            // 0, which raises this event again and returns at its guard.
            searchHelper.SelectedIndexChanged += delegate { AddSearchTerm(); };
            // A new sort order refetches and re-sorts from the store rather than reordering the
            // bound rows.
            sortSelect.SelectedIndexChanged += delegate { LoadMessagesForSelection(); };
            calendarView.SelectedIndexChanged += delegate { RenderCalendar(); };
            calendarList.DoubleClick += delegate { EditSelectedCalendarEvent(); };
            calendarAdd.Click += delegate { AddCalendarEvent(null); };
            // Passes the current message, possibly null, to prefill the new calendar item.
            calendarFromMail.Click += delegate { AddCalendarEvent(SelectedMessage()); };
            calendarEdit.Click += delegate { EditSelectedCalendarEvent(); };
            calendarDelete.Click += delegate { DeleteSelectedCalendarEvent(); };
            calendarShare.Click += delegate { ShareSelectedCalendarEvent(); };
            googleCalendarSetup.Click += delegate { ShowGoogleCalendarPending(); };
            sendReceiveButton.ToolTipText = "Process due native Outbox sends, queued IMAP actions, and IMAP receive sync.";
            outboxButton.ToolTipText = "Review native Outbox rows without using the local web server.";
            diagnosticsButton.ToolTipText = "Open native account, queue, and sync-history diagnostics.";
            accountsButton.ToolTipText = "Edit native account server settings and Credential Manager password.";
            composeButton.ToolTipText = "Open native compose. Send uses SMTP directly and records local Outbox/Sent state.";
            saveAttachmentsButton.ToolTipText = "Save attachments from the selected synced message after an explicit click.";
            sendReceiveButton.Click += delegate { RunNativeSendReceive(); };
            outboxButton.Click += delegate { OpenOutboxWindow(); };
            diagnosticsButton.Click += delegate { OpenDiagnosticsWindow(); };
            accountsButton.Click += delegate { OpenAccountsWindow(); };
            composeButton.Click += delegate { OpenComposeWindow(null); };
            saveAttachmentsButton.Click += delegate { SaveSelectedAttachments(); };
            // Ten minutes in milliseconds. The timer stays off until ConfigureNativeSyncTimer
            // reads the stored setting during Load.
            sendReceiveTimer.Interval = 600000;
            sendReceiveTimer.Tick += delegate { RunTimerSendReceive(); };
            fontSizeSlider.ValueChanged += delegate { ApplyFontSizeSlider(); };
            // Data is loaded before the sync timer is configured, so a startup sync queued there
            // runs against an already populated window.
            Load += delegate { LoadMailbox(); ConfigureNativeSyncTimer(); };
            // Font scaling waits until Shown, when every control exists, so each one's base size
            // is recorded. The shell layout also waits until the maximized client size is known.
            Shown += delegate { ApplyFontSizeSlider(); LayoutShell(); };
            // Each resize recomputes the hand-placed title bar, status bar and splits, and may
            // switch between compact and wide mode.
            Resize += delegate { LayoutShell(); };
        }

        /// <summary>
        /// Title-bar buttons get the accent fill and white bold 9 pt text. Other flat buttons are
        /// transparent with dark 10 pt text. Neither has a border.
        /// </summary>
        static void StyleFlatButton(Button button, string text, bool titleButton) {
            button.Text = text;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = titleButton ? LegacyAccent : Color.Transparent;
            button.ForeColor = titleButton ? Color.White : LegacyInk;
            button.Font = new Font("Arial", titleButton ? 9F : 10F, FontStyle.Bold);
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// The filled accent style with large white text, used for the pane's Compose button.
        /// </summary>
        static void StylePrimaryButton(Button button, string text) {
            button.Text = text;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = LegacyAccent;
            button.ForeColor = Color.White;
            button.Font = new Font("Arial", 12F, FontStyle.Bold);
            button.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// The white button with a thin border and dark accent text used for secondary actions
        /// across the window.
        /// </summary>
        static void StyleOutlineButton(Button button, string text) {
            button.Text = text;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = LegacyLine;
            button.FlatAppearance.BorderSize = 1;
            button.BackColor = Color.White;
            button.ForeColor = LegacyAccentDark;
            button.Font = new Font("Arial", 9F, FontStyle.Bold);
            button.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// The width fits the caption plus 24 pixels of padding, with a floor of 70. For example, a
        /// caption measuring 40 pixels gives 70, and one measuring 60 gives 84.
        /// </summary>
        static Button ActionButton(string text, EventHandler handler) {
            Button button = new Button();
            StyleOutlineButton(button, text);
            button.Width = Math.Max(70, TextRenderer.MeasureText(text, button.Font).Width + 24);
            button.Height = 30;
            button.Margin = new Padding(3, 0, 3, 4);
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// Builds four quarter-circle corners clockwise from the top left and closes the figure, so
        /// the straight edges are implied between the arcs. The right and bottom arcs are set one
        /// pixel in so a pen stroke stays inside the bounds. For example, 100×40 bounds with radius
        /// 8 place the corner squares at x 0 and 83 and at y 0 and 23.
        /// </summary>
        static GraphicsPath RoundedRectangle(Rectangle bounds, int radius) {
            int diameter = radius * 2;
            GraphicsPath path = new GraphicsPath();
            Rectangle arc = new Rectangle(bounds.Left, bounds.Top, diameter, diameter);
            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - diameter - 1;
            path.AddArc(arc, 270, 90);
            arc.Y = bounds.Bottom - diameter - 1;
            path.AddArc(arc, 0, 90);
            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Shrinks the bounds by one pixel, so a client rectangle's right and bottom strokes land
        /// on its last visible column and row rather than just outside it.
        /// </summary>
        static void DrawRoundedBorder(Graphics graphics, Rectangle bounds, Color color, int radius) {
            Rectangle drawBounds = new Rectangle(bounds.Left, bounds.Top, bounds.Width - 1, bounds.Height - 1);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = RoundedRectangle(drawBounds, radius))
            using (Pen pen = new Pen(color)) {
                graphics.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// The region is rebuilt on every resize, so the clip always matches the current size. A
        /// zero width or height is skipped because there is no shape to build.
        /// </summary>
        static void ApplyRoundedButton(Button button, int radius) {
            button.Resize += delegate {
                if (button.Width <= 0 || button.Height <= 0) return;
                using (GraphicsPath path = RoundedRectangle(new Rectangle(0, 0, button.Width, button.Height), radius))
                    button.Region = new Region(path);
            };
        }

        /// <summary>
        /// Example at slider 12: the scale is 1.2, header text becomes 9.6 pt and cell text 10.8
        /// pt, rows become round(69.6) = 70 px, tree items round(38.4) = 38 px, and reader zoom is
        /// 1.296. At slider 8, the header is held at the 7 pt floor and rows at round(46.4) = 46.
        /// </summary>
        void ApplyFontSizeSlider() {
            float scale = fontSizeSlider.Value / 10.0F;
            fontSizeStatus.Text = "Font " + fontSizeSlider.Value;
            // Walks the whole control tree from the form down. The grid's cell styles are not
            // control fonts, so they are set separately below.
            ApplyArialFontScale(this, scale);
            messageGrid.ColumnHeadersDefaultCellStyle.Font = new Font("Arial", Math.Max(7F, 8F * scale), FontStyle.Bold);
            messageGrid.DefaultCellStyle.Font = new Font("Arial", Math.Max(7F, 9F * scale), FontStyle.Regular);
            messageGrid.RowTemplate.Height = Math.Max(42, (int)Math.Round(58F * scale));
            // Existing rows keep the height they were created with, so each one is set to the new
            // template height.
            foreach (DataGridViewRow row in messageGrid.Rows) {
                row.Height = messageGrid.RowTemplate.Height;
            }
            folderTree.ItemHeight = Math.Max(24, (int)Math.Round(32F * scale));
            // The zoom is kept between 0.8 and 1.8. At the slider's range of 0.8 to 1.6, the
            // product 0.864 to 1.728 already falls inside it.
            reader.ZoomFactor = Math.Max(0.8F, Math.Min(1.8F, 1.08F * scale));
            // Larger fonts change how much fits, so the command bar's positions are recomputed.
            LayoutCommandBar();
        }

        /// <summary>
        /// Records each control's size once, in points, and then always scales from that record.
        /// With a base of 10 pt, scale 1.2 gives 12 and a later scale of 0.8 gives 8, not 9.6.
        /// Every font is rebuilt as Arial with the current style, and nothing goes below 7 pt.
        /// </summary>
        void ApplyArialFontScale(Control control, float scale) {
            if (control == null) return;
            if (!baseFontSizes.ContainsKey(control)) {
                baseFontSizes[control] = control.Font == null ? 10F : control.Font.SizeInPoints;
            }
            FontStyle style = control.Font == null ? FontStyle.Regular : control.Font.Style;
            float size = Math.Max(7F, baseFontSizes[control] * scale);
            control.Font = new Font("Arial", size, style);
            foreach (Control child in control.Controls) {
                ApplyArialFontScale(child, scale);
            }
        }

        /// <summary>
        /// Draws a one-pixel rule along the control's last row, used as a separator under the
        /// header panels.
        /// </summary>
        static void DrawBottomLine(Graphics graphics, Control control) {
            using (Pen pen = new Pen(LegacyLine)) {
                graphics.DrawLine(pen, 0, control.Height - 1, control.Width, control.Height - 1);
            }
        }

        /// <summary>
        /// A one-pixel rule down the left edge, separating the calendar pane from the mail area.
        /// </summary>
        static void DrawLeftLine(Graphics graphics, Control control) {
            using (Pen pen = new Pen(LegacyLine)) {
                graphics.DrawLine(pen, 0, 0, 0, control.Height);
            }
        }

        /// <summary>
        /// The handle check keeps this from forcing the native window into existence early. The
        /// HandleCreated hook calls it again once the handle exists.
        /// </summary>
        void ApplyReaderTextMargin() {
            if (!reader.IsHandleCreated) return;
            SendMessage(reader.Handle, EmSetMargins, new IntPtr(EcLeftMargin), new IntPtr(ReaderLeftTextMarginPixels));
        }

        /// <summary>
        /// The cue is sent immediately when a handle already exists, and again each time a handle
        /// is created, because a recreated native window loses the banner.
        /// </summary>
        static void SetCueBanner(TextBox textBox, string cue) {
            textBox.HandleCreated += delegate { SendMessage(textBox.Handle, EmSetCueBanner, IntPtr.Zero, cue); };
            if (textBox.IsHandleCreated) SendMessage(textBox.Handle, EmSetCueBanner, IntPtr.Zero, cue);
        }

        /// <summary>
        /// Worked example at 1000 px wide, which is the one-row layout: right edge 984, shield at
        /// 871, send/receive at 749, Advanced at 642, helper at 487, and a search field 463 px
        /// wide. Below 420 px the bar grows to 116 px and the buttons drop to a second row,
        /// starting at x = 16.
        /// </summary>
        void LayoutCommandBar() {
            bool compactCommandBar = commandBar.ClientSize.Width < 420;
            commandBar.Height = compactCommandBar ? 116 : 57;
            int right = commandBar.ClientSize.Width - 16;
            shieldLabel.Width = 113;
            shieldLabel.Height = 38;
            shieldLabel.Top = compactCommandBar ? 68 : 5;
            shieldLabel.Left = right - shieldLabel.Width;
            sendReceiveNativeButton.Width = 112;
            sendReceiveNativeButton.Height = 36;
            sendReceiveNativeButton.Top = compactCommandBar ? 69 : 6;
            sendReceiveNativeButton.Left = shieldLabel.Left - sendReceiveNativeButton.Width - 10;
            advancedSearchButton.Width = 93;
            advancedSearchButton.Height = 40;
            advancedSearchButton.Top = compactCommandBar ? 60 : 0;
            advancedSearchButton.Left = compactCommandBar ? 16 : sendReceiveNativeButton.Left - advancedSearchButton.Width - 14;
            searchHelper.Width = 147;
            searchHelper.Height = 40;
            searchHelper.Top = compactCommandBar ? 60 : 0;
            searchHelper.Left = compactCommandBar ? advancedSearchButton.Right + 8 : advancedSearchButton.Left - searchHelper.Width - 8;
            searchInputFrame.Left = 16;
            searchInputFrame.Top = 0;
            searchInputFrame.Height = 40;
            // The search field takes whatever is left of the helper, or nearly the full width in
            // compact mode, but never less than 220 px.
            searchInputFrame.Width = compactCommandBar ? Math.Max(220, commandBar.ClientSize.Width - 32) : Math.Max(220, searchHelper.Left - searchInputFrame.Left - 8);
            searchInput.SetBounds(13, 11, searchInputFrame.Width - 26, 18);
            // The frame's rounded border is painted from its client size, so it is repainted after
            // the width changes.
            searchInputFrame.Invalidate();
        }

        /// <summary>
        /// The status bar is pinned to the bottom, but never above the title bar, and the outer
        /// split fills the space between them.
        /// </summary>
        void LayoutShell() {
            int width = Math.Max(1, ClientSize.Width);
            int height = Math.Max(1, ClientSize.Height);
            titleBar.SetBounds(0, 0, width, titleBar.Height);
            int statusTop = Math.Max(titleBar.Bottom, height - statusBar.Height);
            statusBar.SetBounds(0, statusTop, width, statusBar.Height);
            int outerTop = titleBar.Bottom;
            int outerHeight = Math.Max(0, statusTop - outerTop);
            outerSplit.SetBounds(0, outerTop, width, outerHeight);
            // LayoutMainSplits can switch layout mode, which changes the title bar's height
            // between 34 and 46. The status bar and outer split are therefore placed again below
            // using the new title bar bottom.
            LayoutMainSplits();
            statusTop = Math.Max(titleBar.Bottom, height - statusBar.Height);
            statusBar.SetBounds(0, statusTop, width, statusBar.Height);
            outerSplit.SetBounds(0, titleBar.Bottom, width, Math.Max(0, statusTop - titleBar.Bottom));
        }

        /// <summary>
        /// Below 760 px the three splits stack vertically, with sizes taken from the available
        /// height. Otherwise they sit side by side at fixed widths. Each SplitterDistance
        /// assignment is wrapped in try/catch because the property throws when the value does not
        /// fit the current panel sizes and minimums, and the previous distance is then kept.
        /// </summary>
        void LayoutMainSplits() {
            bool compact = ClientSize.Width < 760;
            ConfigureResponsiveShell(compact);
            if (compact) {
                try {
                    // Example: a 900 px tall outer split gives 300 px for the folder area, clamped
                    // between 220 and 390.
                    int folderHeight = Math.Min(390, Math.Max(220, outerSplit.Height / 3));
                    outerSplit.SplitterDistance = folderHeight;
                } catch { }
                try {
                    // Example: a right split 600 px tall gives a third of 200, raised to 260. The
                    // distance is then 600 − 260 − 6 = 334, leaving the calendar at the bottom;
                    // the distance is never below 240.
                    int calendarHeight = Math.Min(340, Math.Max(260, rightSplit.Height / 3));
                    rightSplit.SplitterDistance = Math.Max(240, rightSplit.Height - calendarHeight - rightSplit.SplitterWidth);
                } catch { }
                try {
                    // Half the height, clamped between 230 and 430. A 334 px split gives 167,
                    // raised to 230 for the list.
                    int messageListHeight = Math.Min(430, Math.Max(230, messageSplit.Height / 2));
                    messageSplit.SplitterDistance = messageListHeight;
                } catch { }
                return;
            }
            // The two clamps leave the folder width at 216 for every width above 950. For example,
            // a width of 960 allows 274, and 216 is kept.
            if (outerSplit.Width > 950) {
                int folderWidth = 216;
                int maxFolderWidth = outerSplit.Width - 680 - outerSplit.SplitterWidth;
                if (folderWidth > maxFolderWidth) folderWidth = maxFolderWidth;
                if (folderWidth < 216) folderWidth = 216;
                try { outerSplit.SplitterDistance = folderWidth; } catch { }
            }
            // Above 700 px the allowed maximum is at least 375, so the list width comes out at
            // 360. The reader keeps the remainder, for example 434 px of an 800 px split.
            if (messageSplit.Width > 700) {
                int messageListWidth = 360;
                int maxWidth = messageSplit.Width - 320 - messageSplit.SplitterWidth;
                if (messageListWidth > maxWidth) messageListWidth = maxWidth;
                if (messageListWidth < 280) messageListWidth = 280;
                try { messageSplit.SplitterDistance = messageListWidth; } catch { }
            }
            // Example: at 1200 px the calendar keeps its 330 px, with the distance at 864. At 910
            // px the distance would be 574, is raised to 620, and the calendar is left with 284
            // px.
            if (rightSplit.Width > 900) {
                int calendarWidth = 330;
                int rightDistance = rightSplit.Width - calendarWidth - rightSplit.SplitterWidth;
                int rightMax = rightSplit.Width - 300 - rightSplit.SplitterWidth;
                if (rightDistance > rightMax) rightDistance = rightMax;
                if (rightDistance < 620) rightDistance = 620;
                try { rightSplit.SplitterDistance = rightDistance; } catch { }
            }
        }

        /// <summary>
        /// Returns at once when the mode is unchanged, so the table is rebuilt only on a switch.
        /// Suspending layout while the row and column styles are cleared avoids laying out the
        /// table in its half-built state.
        /// </summary>
        void ConfigureResponsiveShell(bool compact) {
            if (compactLayoutActive == compact) return;
            compactLayoutActive = compact;
            titleBar.Height = compact ? 46 : 34;
            titleMark.SetBounds(14, 0, 131, titleBar.Height);
            titleSettings.SetBounds(172, compact ? 10 : 4, 86, 26);
            outerSplit.Orientation = compact ? Orientation.Horizontal : Orientation.Vertical;
            rightSplit.Orientation = compact ? Orientation.Horizontal : Orientation.Vertical;
            messageSplit.Orientation = compact ? Orientation.Horizontal : Orientation.Vertical;
            folderLayout.SuspendLayout();
            folderLayout.ColumnStyles.Clear();
            folderLayout.RowStyles.Clear();
            // The compact table puts the title and account cards across three columns, the three
            // pane buttons side by side in row 2, a 12 px spacer row, and the folder buttons in
            // the remaining space.
            if (compact) {
                folderLayout.ColumnCount = 3;
                folderLayout.RowCount = 5;
                folderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
                folderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
                folderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.334F));
                folderLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
                folderLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 133F));
                folderLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
                folderLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 12F));
                folderLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                folderLayout.SetCellPosition(workspaceTitle, new TableLayoutPanelCellPosition(0, 0));
                folderLayout.SetColumnSpan(workspaceTitle, 3);
                folderLayout.SetCellPosition(accountSwitcher, new TableLayoutPanelCellPosition(0, 1));
                folderLayout.SetColumnSpan(accountSwitcher, 3);
                folderLayout.SetCellPosition(paneAddressBookButton, new TableLayoutPanelCellPosition(0, 2));
                folderLayout.SetColumnSpan(paneAddressBookButton, 1);
                folderLayout.SetCellPosition(paneSettingsButton, new TableLayoutPanelCellPosition(1, 2));
                folderLayout.SetColumnSpan(paneSettingsButton, 1);
                folderLayout.SetCellPosition(paneComposeButton, new TableLayoutPanelCellPosition(2, 2));
                folderLayout.SetColumnSpan(paneComposeButton, 1);
                paneAddressBookButton.Margin = new Padding(0, 6, 5, 6);
                paneSettingsButton.Margin = new Padding(5, 6, 5, 6);
                paneComposeButton.Margin = new Padding(5, 6, 0, 6);
                folderLayout.SetCellPosition(folderButtonList, new TableLayoutPanelCellPosition(0, 4));
                folderLayout.SetColumnSpan(folderButtonList, 3);
            } else {
                folderLayout.ColumnCount = 1;
                folderLayout.RowCount = 6;
                folderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                folderLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
                folderLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 133F));
                folderLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
                folderLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
                folderLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 67F));
                folderLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                folderLayout.SetCellPosition(workspaceTitle, new TableLayoutPanelCellPosition(0, 0));
                folderLayout.SetColumnSpan(workspaceTitle, 1);
                folderLayout.SetCellPosition(accountSwitcher, new TableLayoutPanelCellPosition(0, 1));
                folderLayout.SetColumnSpan(accountSwitcher, 1);
                folderLayout.SetCellPosition(paneAddressBookButton, new TableLayoutPanelCellPosition(0, 2));
                folderLayout.SetColumnSpan(paneAddressBookButton, 1);
                folderLayout.SetCellPosition(paneSettingsButton, new TableLayoutPanelCellPosition(0, 3));
                folderLayout.SetColumnSpan(paneSettingsButton, 1);
                folderLayout.SetCellPosition(paneComposeButton, new TableLayoutPanelCellPosition(0, 4));
                folderLayout.SetColumnSpan(paneComposeButton, 1);
                paneAddressBookButton.Margin = new Padding(0, 6, 0, 0);
                paneSettingsButton.Margin = new Padding(0, 6, 0, 0);
                paneComposeButton.Margin = new Padding(0, 10, 0, 12);
                folderLayout.SetCellPosition(folderButtonList, new TableLayoutPanelCellPosition(0, 5));
                folderLayout.SetColumnSpan(folderButtonList, 1);
            }
            folderLayout.ResumeLayout();
            // Card and folder-button widths depend on the mode just applied, so both lists are
            // rebuilt.
            RenderAccountCards();
            RenderFolderButtons();
        }

        /// <summary>
        /// The command-bar box wins when it has non-blank text. Otherwise the toolstrip box is
        /// used, and both are trimmed.
        /// </summary>
        string SearchText() {
            string primary = searchInput.Text.Trim();
            return primary.Length > 0 ? primary : searchBox.Text.Trim();
        }

        /// <summary>
        /// Each SelectionFont and SelectionColor assignment sets the formatting of the text
        /// appended next. That is how the subject, the muted labels and the values get different
        /// styles in one pass.
        /// </summary>
        void RenderReader(NativeMessage message) {
            reader.Clear();
            reader.SelectionFont = ReaderSubjectFont;
            reader.SelectionColor = LegacyInk;
            // A blank or whitespace subject is shown as a fixed placeholder, so the heading line
            // is never empty.
            reader.AppendText((string.IsNullOrWhiteSpace(message.Subject) ? "Untitled message" : message.Subject) + Environment.NewLine);
            reader.SelectionFont = ReaderLabelFont;
            reader.SelectionColor = LegacyMuted;
            reader.AppendText("From: ");
            reader.SelectionFont = ReaderTextFont;
            reader.SelectionColor = LegacyInk;
            reader.AppendText(message.Sender + (string.IsNullOrWhiteSpace(message.SenderEmail) ? "" : " <" + message.SenderEmail + ">") + Environment.NewLine);
            reader.SelectionFont = ReaderLabelFont;
            reader.SelectionColor = LegacyMuted;
            reader.AppendText("Folder: ");
            reader.SelectionFont = ReaderTextFont;
            reader.SelectionColor = LegacyInk;
            reader.AppendText(message.Folder + "    ");
            reader.SelectionFont = ReaderLabelFont;
            reader.SelectionColor = LegacyMuted;
            reader.AppendText("Received: ");
            reader.SelectionFont = ReaderTextFont;
            reader.SelectionColor = LegacyInk;
            reader.AppendText(message.Received + Environment.NewLine + Environment.NewLine);
            reader.SelectionFont = ReaderTextFont;
            reader.SelectionColor = LegacyInk;
            reader.AppendText(message.Body ?? "");
            // Moving the caret to the start leaves the view at the top of the message rather than
            // at the end of the appended body.
            reader.SelectionStart = 0;
            reader.SelectionLength = 0;
        }

        /// <summary>
        /// Header cells are painted normally. Every data cell in the four named columns is fully
        /// painted here, and e.Handled stops the grid from drawing the bound value over it.
        /// </summary>
        void PaintLegacyMessageCell(object sender, DataGridViewCellPaintingEventArgs e) {
            if (e.RowIndex < 0) {
                e.Paint(e.ClipBounds, e.PaintParts);
                return;
            }
            NativeMessage message = messageGrid.Rows[e.RowIndex].DataBoundItem as NativeMessage;
            if (message == null) return;
            string columnName = messageGrid.Columns[e.ColumnIndex].Name;
            if (columnName != "SelectState" && columnName != "MessageSummary" && columnName != "ReceivedAt" && columnName != "TrashAction") return;
            // A row counts as selected when the grid highlights it or its id is in the checked
            // set, so ticked rows stay tinted after the highlight moves.
            bool selected = (e.State & DataGridViewElementStates.Selected) == DataGridViewElementStates.Selected || selectedMessageIds.Contains(message.Id);
            // Selected rows get the blue tint, read rows a pale grey and unread rows white.
            Color selectionBg = selected ? Color.FromArgb(232, 242, 255) : message.IsRead ? Color.FromArgb(248, 250, 252) : Color.White;
            using (SolidBrush background = new SolidBrush(selectionBg)) {
                e.Graphics.FillRectangle(background, e.CellBounds);
            }
            if (columnName == "SelectState") {
                // The 4 px accent bar on the left marks unread or selected rows.
                if (!message.IsRead || selected) {
                    using (SolidBrush accent = new SolidBrush(LegacyAccent)) {
                        e.Graphics.FillRectangle(accent, e.CellBounds.Left, e.CellBounds.Top, 4, e.CellBounds.Height);
                    }
                }
                Rectangle checkbox = new Rectangle(e.CellBounds.Left + 9, e.CellBounds.Top + 14, 16, 16);
                ControlPaint.DrawCheckBox(
                    e.Graphics,
                    checkbox,
                    selectedMessageIds.Contains(message.Id) ? ButtonState.Checked : ButtonState.Normal);
                // Flagged wins over read state for the dot colour. Unread dots are drawn 10 px
                // wide and read dots 8 px.
                int dotSize = message.IsRead ? 8 : 10;
                Rectangle dot = new Rectangle(e.CellBounds.Left + 21, e.CellBounds.Top + 36, dotSize, dotSize);
                Color dotColor = message.IsFlagged ? LegacyAmber : message.IsRead ? LegacyLineStrong : LegacyAccent;
                using (SolidBrush dotBrush = new SolidBrush(dotColor)) {
                    e.Graphics.FillEllipse(dotBrush, dot);
                }
            } else if (columnName == "MessageSummary") {
                Rectangle senderBounds = new Rectangle(e.CellBounds.Left + 6, e.CellBounds.Top + 7, e.CellBounds.Width - 10, 18);
                Rectangle subjectBounds = new Rectangle(e.CellBounds.Left + 6, e.CellBounds.Top + 29, e.CellBounds.Width - 10, 18);
                // Both lines follow the grid's current cell font size, so they grow with the
                // slider, and become bold for unread mail. The fonts are created per cell and
                // disposed after drawing.
                Font senderFont = new Font("Arial", messageGrid.DefaultCellStyle.Font.SizeInPoints, message.IsRead ? FontStyle.Regular : FontStyle.Bold);
                Font subjectFont = new Font("Arial", messageGrid.DefaultCellStyle.Font.SizeInPoints, message.IsRead ? FontStyle.Regular : FontStyle.Bold);
                Color senderColor = message.IsRead ? Color.FromArgb(98, 113, 132) : LegacyInk;
                TextRenderer.DrawText(
                    e.Graphics,
                    string.IsNullOrWhiteSpace(message.Sender) ? "(Unknown sender)" : message.Sender,
                    senderFont,
                    senderBounds,
                    senderColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(
                    e.Graphics,
                    string.IsNullOrWhiteSpace(message.Subject) ? "(No subject)" : message.Subject,
                    subjectFont,
                    subjectBounds,
                    senderColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                senderFont.Dispose();
                subjectFont.Dispose();
            } else if (columnName == "ReceivedAt") {
                // Received text is right-aligned in a two-line-high box, with an ellipsis when the
                // cell is too narrow.
                Rectangle receivedBounds = new Rectangle(e.CellBounds.Left, e.CellBounds.Top + 8, e.CellBounds.Width - 8, 34);
                Color receivedColor = message.IsRead ? Color.FromArgb(135, 147, 162) : LegacyMuted;
                TextRenderer.DrawText(
                    e.Graphics,
                    message.Received ?? "",
                    messageGrid.DefaultCellStyle.Font,
                    receivedBounds,
                    receivedColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right);
            } else if (columnName == "TrashAction") {
                // Draws a small trash can from lines: lid, handle, body and two ribs. It turns the
                // accent colour on selected rows.
                Rectangle trashBounds = new Rectangle(e.CellBounds.Left + 12, e.CellBounds.Top + 18, 18, 21);
                Color trashColor = selected ? LegacyAccentDark : Color.FromArgb(130, 43, 43);
                using (Pen trashPen = new Pen(trashColor, 1.7F)) {
                    e.Graphics.DrawLine(trashPen, trashBounds.Left + 2, trashBounds.Top + 4, trashBounds.Right - 2, trashBounds.Top + 4);
                    e.Graphics.DrawLine(trashPen, trashBounds.Left + 6, trashBounds.Top + 1, trashBounds.Right - 6, trashBounds.Top + 1);
                    e.Graphics.DrawRectangle(trashPen, trashBounds.Left + 4, trashBounds.Top + 6, trashBounds.Width - 8, trashBounds.Height - 7);
                    e.Graphics.DrawLine(trashPen, trashBounds.Left + 8, trashBounds.Top + 10, trashBounds.Left + 8, trashBounds.Bottom - 3);
                    e.Graphics.DrawLine(trashPen, trashBounds.Right - 8, trashBounds.Top + 10, trashBounds.Right - 8, trashBounds.Bottom - 3);
                }
            }
            using (Pen bottomLine = new Pen(LegacyLine)) {
                e.Graphics.DrawLine(bottomLine, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right, e.CellBounds.Bottom - 1);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Draws the header with arrows and the month name, weekday names, and a day grid. It uses
        /// the same geometry as LegacyCalendarClick: the days start at y = 58, rows are 25 px, and
        /// each column is a seventh of the width with a 24 px floor.
        /// </summary>
        void PaintLegacyCalendar(object sender, PaintEventArgs e) {
            Rectangle bounds = legacyMiniCalendar.ClientRectangle;
            e.Graphics.Clear(Color.White);
            using (Font titleFont = new Font("Arial", 9F, FontStyle.Bold))
            using (Font normalFont = new Font("Arial", 8F, FontStyle.Regular))
            using (Font boldFont = new Font("Arial", 8F, FontStyle.Bold))
            using (SolidBrush textBrush = new SolidBrush(LegacyInk))
            using (SolidBrush mutedBrush = new SolidBrush(LegacyMuted))
            using (SolidBrush accentBrush = new SolidBrush(LegacyAccent))
            using (Pen linePen = new Pen(LegacyLine)) {
                int right = Math.Max(1, bounds.Width - 2);
                int y = 0;
                TextRenderer.DrawText(e.Graphics, "<", titleFont, new Rectangle(0, y, 28, 28), LegacyAccentDark, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(e.Graphics, calendarVisibleMonth.ToString("MMMM yyyy"), titleFont, new Rectangle(30, y, right - 60, 28), LegacyInk, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(e.Graphics, ">", titleFont, new Rectangle(right - 28, y, 28, 28), LegacyAccentDark, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                string[] names = new string[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
                int weekdayY = 36;
                int dayWidth = Math.Max(24, right / 7);
                for (int index = 0; index < 7; index++) {
                    TextRenderer.DrawText(e.Graphics, names[index], titleFont, new Rectangle(index * dayWidth, weekdayY, dayWidth, 16), LegacyMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                int firstY = 58;
                int rowHeight = 25;
                DateTime firstDay = calendarVisibleMonth;
                // Sunday has the value 0, so a month starting on a Wednesday leaves 3 blank cells.
                // Day 10 then lands in cell 12, which is week 1, column 5.
                int leadingBlankDays = (int)firstDay.DayOfWeek;
                int days = DateTime.DaysInMonth(firstDay.Year, firstDay.Month);
                for (int day = 1; day <= days; day++) {
                    int cell = leadingBlankDays + day - 1;
                    int weekday = cell % 7;
                    int week = cell / 7;
                    Rectangle cellBounds = new Rectangle(weekday * dayWidth, firstY + week * rowHeight, dayWidth, rowHeight);
                    DateTime thisDay = new DateTime(firstDay.Year, firstDay.Month, day);
                    bool selected = thisDay.Date == calendarSelectedDate.Date;
                    if (selected) {
                        e.Graphics.FillRectangle(accentBrush, cellBounds.Left + 4, cellBounds.Top + 2, cellBounds.Width - 8, cellBounds.Height - 4);
                    }
                    TextRenderer.DrawText(e.Graphics, day.ToString(), selected ? boldFont : normalFont, cellBounds, selected ? Color.White : LegacyInk, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                e.Graphics.DrawLine(linePen, 0, bounds.Height - 1, bounds.Width, bounds.Height - 1);
            }
        }

        /// <summary>
        /// The top 30 px hold the month arrows: a click within 34 px of the left edge goes back a
        /// month, and one within 34 px of the right edge goes forward. Clicks between the header
        /// and the grid at y = 58 do nothing.
        /// </summary>
        void LegacyCalendarClick(object sender, MouseEventArgs e) {
            if (e.Y < 30 && e.X < 34) {
                calendarVisibleMonth = calendarVisibleMonth.AddMonths(-1);
                legacyMiniCalendar.Invalidate();
                return;
            }
            if (e.Y < 30 && e.X > legacyMiniCalendar.Width - 34) {
                calendarVisibleMonth = calendarVisibleMonth.AddMonths(1);
                legacyMiniCalendar.Invalidate();
                return;
            }
            int right = Math.Max(1, legacyMiniCalendar.ClientSize.Width - 2);
            int dayWidth = Math.Max(24, right / 7);
            int firstY = 58;
            int rowHeight = 25;
            if (e.Y < firstY) return;
            int weekday = Math.Max(0, Math.Min(6, e.X / dayWidth));
            int week = Math.Max(0, (e.Y - firstY) / rowHeight);
            // The reverse of the painter's mapping. For a month starting on a Wednesday with 46 px
            // columns, a click at x = 100 and y = 90 gives column 2 and week 1, so the day is 7 +
            // 2 − 3 + 1 = 7. Results outside the month are ignored.
            int day = week * 7 + weekday - (int)calendarVisibleMonth.DayOfWeek + 1;
            if (day < 1 || day > DateTime.DaysInMonth(calendarVisibleMonth.Year, calendarVisibleMonth.Month)) return;
            calendarSelectedDate = new DateTime(calendarVisibleMonth.Year, calendarVisibleMonth.Month, day);
            // A click on a day switches to Day view. RenderCalendar then lists that day's items
            // and repaints the grid with the new highlight.
            calendarView.SelectedItem = "Day";
            RenderCalendar();
        }

        /// <summary>
        /// Columns start with fixed widths. The summary column is then switched to Fill after it is
        /// created.
        /// </summary>
        static DataGridViewTextBoxColumn Column(string header, string property, int width) {
            return new DataGridViewTextBoxColumn {
                HeaderText = header,
                DataPropertyName = property,
                Width = width,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            };
        }

        /// <summary>
        /// Accounts and calendar are reloaded and rendered first, then the folder tree is rebuilt.
        /// Any exception is shown both in the status bar and in a message box.
        /// </summary>
        void LoadMailbox() {
            try {
                loadedAccounts = store.LoadAccounts();
                RenderAccountCards();
                calendarEvents = store.LoadCalendarEvents();
                RenderCalendar();
                // With no accounts, the folder tree and message list keep their previous contents.
                // The open account and folder stay open while they still exist.
                if (loadedAccounts.Count > 0)
                {
                    // The open account is matched by Id in the fresh list, so a removed account
                    // falls back to the first one. The previous folder is passed on for
                    // PopulateFolders to reselect.
                    NativeAccount open = selectedAccount == null ? null : loadedAccounts.Find(delegate(NativeAccount item) { return item.Id == selectedAccount.Id; });
                    PopulateFolders(open ?? loadedAccounts[0], selectedFolder);
                }
                status.Text = "Native shell loaded from SQLite. Compose, IMAP receive, and queued provider actions use native code.";
            } catch (Exception ex) {
                status.Text = "Native shell failed to load: " + ex.Message;
                MessageBox.Show(this, ex.Message, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// One button per account, showing name, message count, email and a detail line. Widths
        /// depend on the mode: in compact mode two cards share the row when there are two or more
        /// accounts, for example a 600 px panel gives 296 px each. Every width has a 220 px floor.
        /// </summary>
        void RenderAccountCards() {
            ClearAndDispose(accountSwitcher);
            int cardCount = Math.Max(1, loadedAccounts.Count);
            int cardWidth = compactLayoutActive
                ? Math.Max(220, (accountSwitcher.ClientSize.Width - 8) / Math.Min(2, cardCount))
                : Math.Max(220, accountSwitcher.ClientSize.Width - 4);
            foreach (NativeAccount account in loadedAccounts) {
                Button card = new Button();
                // Counts all of the account's messages by loading them with no folder and an empty
                // search, so each card costs one full store query.
                int count = store.LoadMessages(account.Id, null, "").Count;
                string accountName = TruncateForCard(account.Name, compactLayoutActive ? 26 : 18);
                string accountEmail = TruncateForCard(account.Email, compactLayoutActive ? 28 : 20);
                // The third line depends only on whether the email contains this fixed substring,
                // ignoring case. Every other account gets the other fixed text.
                string accountDetail = account.Email.IndexOf("melnolor", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "Full backfill, then newest 25"
                    : "message or account n...";
                card.Text = accountName + "        " + count + Environment.NewLine + accountEmail + Environment.NewLine + accountDetail;
                card.Tag = account;
                card.Width = cardWidth;
                card.Height = 65;
                card.Margin = new Padding(0, 0, 6, 3);
                card.FlatStyle = FlatStyle.Flat;
                card.FlatAppearance.BorderColor = LegacyLine;
                card.FlatAppearance.BorderSize = 1;
                card.BackColor = Color.White;
                card.ForeColor = LegacyInk;
                card.Font = new Font("Arial", 9F, FontStyle.Bold);
                card.TextAlign = ContentAlignment.MiddleLeft;
                // A click on a card opens that account with no preferred folder, so its first
                // folder becomes current.
                card.Click += delegate { PopulateFolders(account); };
                accountSwitcher.Controls.Add(card);
            }
        }

        /// <summary>
        /// Null becomes empty. Longer values keep max − 3 characters plus "...", so a 25-character
        /// name with max 18 becomes 15 characters followed by "...".
        /// </summary>
        static string TruncateForCard(string value, int max) {
            value = value ?? "";
            if (value.Length <= max) return value;
            return value.Substring(0, Math.Max(0, max - 3)) + "...";
        }

        /// <summary>
        /// Makes the account current, rebuilds its folder nodes and buttons, picks a folder and
        /// loads its messages. A null account leaves everything as it was.
        /// </summary>
        void PopulateFolders(NativeAccount account, NativeFolder openFolder = null) {
            if (account == null) return;
            selectedAccount = account;
            folderTree.BeginUpdate();
            folderTree.Nodes.Clear();
            HashSet<string> seenFolderLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (NativeFolder folder in store.LoadFolders(account.Id)) {
                // The folder named Rules is left out here by name. The move menus skip folders
                // whose role is rules instead.
                if (string.Equals(folder.Name, "Rules", StringComparison.OrdinalIgnoreCase)) continue;
                string label = FolderLabel(folder);
                // Labels are compared without regard to case and only the first folder with each
                // label is kept. For example, two folders that both have the inbox role both map
                // to the same label, and only the first appears.
                if (!seenFolderLabels.Add(label)) continue;
                folderTree.Nodes.Add(new TreeNode(label) { Tag = folder });
            }
            folderTree.EndUpdate();
            RenderFolderButtons();
            if (folderTree.Nodes.Count > 0) {
                // The first folder, or the one named like openFolder when that is this account's,
                // is made current directly. The tree is not in the layout, so its selection cannot
                // be relied on to set it.
                selectedFolder = folderTree.Nodes[0].Tag as NativeFolder;
                foreach (TreeNode node in folderTree.Nodes) {
                    NativeFolder folder = node.Tag as NativeFolder;
                    // Matching on the name alone would pick a same-named folder of another
                    // account, so the account is checked as well.
                    if (openFolder != null && openFolder.AccountId == account.Id && folder.Name == openFolder.Name) selectedFolder = folder;
                }
                LoadMessagesForSelection();
            }
        }

        /// <summary>
        /// Removes and disposes the controls a rebuild replaces, and forgets their recorded font
        /// sizes.
        /// </summary>
        void ClearAndDispose(Control parent) {
            while (parent.Controls.Count > 0) {
                Control child = parent.Controls[0];
                parent.Controls.RemoveAt(0);
                baseFontSizes.Remove(child);
                child.Dispose();
            }
        }

        /// <summary>
        /// Rebuilds the visible folder list from the tree's nodes. In compact mode there are four
        /// buttons per row, for example (600 − 24) / 4 = 144 px each, with a 90 px floor. In wide
        /// mode there is one button per row.
        /// </summary>
        void RenderFolderButtons() {
            ClearAndDispose(folderButtonList);
            int columns = compactLayoutActive ? 4 : 1;
            int buttonWidth = Math.Max(90, (folderButtonList.ClientSize.Width - ((columns - 1) * 8)) / columns);
            Label heading = new Label();
            heading.Text = "FOLDERS";
            heading.Width = Math.Max(120, folderButtonList.ClientSize.Width - 8);
            heading.Height = 30;
            heading.Margin = new Padding(0, 0, 0, 1);
            heading.TextAlign = ContentAlignment.MiddleLeft;
            heading.ForeColor = LegacyMuted;
            heading.Font = new Font("Arial", 9F, FontStyle.Bold);
            folderButtonList.Controls.Add(heading);
            foreach (TreeNode node in folderTree.Nodes) {
                NativeFolder folder = node.Tag as NativeFolder;
                if (folder == null) continue;
                Button button = new Button();
                // The count queries the same visible name that LoadMessagesForSelection uses, with
                // no search filter, so it matches the unfiltered list for that folder.
                int count = selectedAccount == null ? 0 : store.LoadMessages(selectedAccount.Id, VisibleFolderName(folder), "").Count;
                button.Text = FolderLabel(folder) + CountPadding(count, compactLayoutActive ? 13 : 16) + count;
                button.Tag = folder;
                button.Width = buttonWidth;
                button.Height = 32;
                button.Margin = compactLayoutActive ? new Padding(0, 0, 8, 1) : new Padding(0, 0, 0, 1);
                button.TextAlign = ContentAlignment.MiddleLeft;
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderSize = 0;
                // The current folder is found by name only. The highlight colour, text colour and
                // bold font all follow from that match.
                button.BackColor = selectedFolder != null && selectedFolder.Name == folder.Name ? Color.FromArgb(232, 241, 255) : Color.White;
                button.ForeColor = selectedFolder != null && selectedFolder.Name == folder.Name ? LegacyAccentDark : LegacyInk;
                button.Font = new Font("Arial", 10F, selectedFolder != null && selectedFolder.Name == folder.Name ? FontStyle.Bold : FontStyle.Regular);
                // A click makes the folder current, loads it, then rebuilds the buttons so the
                // highlight moves.
                button.Click += delegate {
                    selectedFolder = folder;
                    LoadMessagesForSelection();
                    RenderFolderButtons();
                };
                folderButtonList.Controls.Add(button);
            }
        }

        /// <summary>
        /// The label and count are separated by spaces so the numbers roughly line up. A count of
        /// 123 with width 16 gets 13 spaces, and there are never fewer than 2.
        /// </summary>
        static string CountPadding(int count, int width) {
            string value = count.ToString();
            int paddingCount = Math.Max(2, width - value.Length);
            return new string(' ', paddingCount);
        }

        /// <summary>
        /// Well-known roles get a two-letter prefix and a fixed name, whatever the server calls the
        /// folder. The role is trimmed and compared in lower case, and any other folder shows its
        /// own name, or "Folder" when that is blank.
        /// </summary>
        static string FolderLabel(NativeFolder folder) {
            string role = folder == null ? "" : (folder.Role ?? "").Trim().ToLowerInvariant();
            if (role == "inbox") return "In  Inbox";
            if (role == "sent") return "Se  Sent";
            if (role == "drafts") return "Dr  Drafts";
            if (role == "trash") return "Tr  Trash";
            if (role == "junk") return "Jk  Junk";
            if (role == "archive") return "Ar  Archive";
            return string.IsNullOrWhiteSpace(folder.Name) ? "Folder" : folder.Name;
        }

        /// <summary>
        /// This is the name passed to the store and shown in the list heading: the role's plain
        /// name without the prefix used by FolderLabel, or the folder's own name for any other
        /// role.
        /// </summary>
        static string VisibleFolderName(NativeFolder folder) {
            string role = folder == null ? "" : (folder.Role ?? "").Trim().ToLowerInvariant();
            if (role == "inbox") return "Inbox";
            if (role == "sent") return "Sent";
            if (role == "drafts") return "Drafts";
            if (role == "trash") return "Trash";
            if (role == "junk") return "Junk";
            if (role == "archive") return "Archive";
            return folder == null || string.IsNullOrWhiteSpace(folder.Name) ? "Folder" : folder.Name;
        }

        /// <summary>
        /// A selected tree node can override the current folder or account through its tag. Without
        /// a current folder or account, nothing loads.
        /// </summary>
        void LoadMessagesForSelection() {
            TreeNode node = folderTree.SelectedNode;
            NativeFolder folder = node == null ? null : node.Tag as NativeFolder;
            NativeAccount account = node == null ? null : node.Tag as NativeAccount;
            if (folder != null) selectedFolder = folder;
            if (account != null) selectedAccount = account;
            if (selectedFolder == null && selectedAccount == null) return;
            string search = SearchText();
            // A current folder is queried by its own account and visible name. Otherwise the
            // current account is queried with no folder, which lists every message in it.
            List<NativeMessage> rows = selectedFolder != null ? store.LoadMessages(selectedFolder.AccountId, VisibleFolderName(selectedFolder), search)
                : selectedAccount != null ? store.LoadMessages(selectedAccount.Id, null, search)
                : new List<NativeMessage>();
            SortMessages(rows);
            // Mono's grid moves to the binding source's old position while the new list is bound,
            // which throws when that row lies past the new list's end.
            messages.Position = 0;
            messages.DataSource = rows;
            // Runs after binding, so checked ids that vanished from the new list are dropped and
            // each row's highlight is reset to match the checked set.
            PruneSelectedMessageIds(rows);
            folderHeading.Text = selectedFolder != null ? VisibleFolderName(selectedFolder) : selectedAccount != null ? selectedAccount.DisplayName : "Inbox";
            resultSummary.Text = rows.Count + " message" + (rows.Count == 1 ? "" : "s");
            status.Text = rows.Count + " message" + (rows.Count == 1 ? "" : "s") + " loaded" + (search.Length == 0 ? "." : " for search: " + search);
            // The current row may have changed or gone, so the reader is redrawn from it.
            RenderSelectedMessage();
        }

        /// <summary>
        /// Puts the chosen "Search by..." entry's term at the end of the search box.
        /// </summary>
        void AddSearchTerm() {
            // Index 0 is the idle prompt, so it adds nothing. The date terms use today's date in
            // year-month-day form.
            if (searchHelper.SelectedIndex <= 0) return;
            string date = DateTime.Today.ToString("yyyy-MM-dd");
            string[] terms = { "", "from:", "to:", "subject:", "body:", "has:attachment", "is:unread", "is:flagged", "after:" + date, "before:" + date };
            // The chosen term is joined to the trimmed text with one space, so "invoice" plus From
            // gives "invoice from:". An empty box just receives the term.
            searchInput.Text = (searchInput.Text.Trim() + " " + terms[searchHelper.SelectedIndex]).Trim();
            searchHelper.SelectedIndex = 0;
            searchInput.Focus();
            searchInput.SelectionStart = searchInput.TextLength;
        }

        /// <summary>
        /// The store lists newest first; the other orders keep that order among equal keys.
        /// </summary>
        void SortMessages(List<NativeMessage> rows) {
            // Oldest first just reverses the store's order. Every other choice goes through the
            // comparer below.
            string order = Convert.ToString(sortSelect.SelectedItem);
            if (order == "Oldest first") {
                rows.Reverse();
                return;
            }
            Dictionary<NativeMessage, int> position = new Dictionary<NativeMessage, int>();
            for (int i = 0; i < rows.Count; i++) position[rows[i]] = i;
            // Unread first works because false sorts before true. Flagged first swaps the operands
            // so true sorts first. Newest first yields 0 for every pair, leaving only the recorded
            // position, which keeps the store's order.
            rows.Sort(delegate(NativeMessage left, NativeMessage right) {
                int result = order == "Sender A-Z" ? string.Compare(left.Sender ?? "", right.Sender ?? "", StringComparison.CurrentCultureIgnoreCase)
                    : order == "Subject A-Z" ? string.Compare(left.Subject ?? "", right.Subject ?? "", StringComparison.CurrentCultureIgnoreCase)
                    : order == "Unread first" ? left.IsRead.CompareTo(right.IsRead)
                    : order == "Flagged first" ? right.IsFlagged.CompareTo(left.IsFlagged)
                    : 0;
                // List.Sort is not stable, so ties are broken by each row's original index to keep
                // the store's order among equal keys.
                return result != 0 ? result : position[left].CompareTo(position[right]);
            });
        }

        /// <summary>
        /// Shares the agenda label with RenderCalendar, so whichever of the two runs last decides
        /// its text.
        /// </summary>
        void RenderSelectedMessage() {
            NativeMessage message = messageGrid.CurrentRow == null ? null : messageGrid.CurrentRow.DataBoundItem as NativeMessage;
            if (message == null) {
                reader.Text = "";
                calendarAgenda.Text = "Select a message to inspect.";
            } else {
                RenderReader(message);
                calendarAgenda.Text = "Selected mail" + Environment.NewLine + message.Received + Environment.NewLine + message.Subject;
            }
        }

        /// <summary>
        /// Agenda lists items from today onward. Day lists the selected date, Week the
        /// Sunday-to-Saturday week holding it, and Month its calendar month. The results are sorted
        /// by start time.
        /// </summary>
        void RenderCalendar() {
            DateTime day = calendarSelectedDate.Date;
            string view = calendarView.SelectedItem == null ? "Agenda" : Convert.ToString(calendarView.SelectedItem);
            List<NativeCalendarEvent> shown = new List<NativeCalendarEvent>();
            foreach (NativeCalendarEvent item in calendarEvents) {
                if (item == null) continue;
                DateTime start = item.StartLocal;
                bool include = view == "Agenda"
                    ? start.Date >= DateTime.Today
                    : view == "Day"
                        ? start.Date == day
                        : view == "Week"
                            ? start.Date >= StartOfWeek(day) && start.Date < StartOfWeek(day).AddDays(7)
                            : start.Year == day.Year && start.Month == day.Month;
                if (include) shown.Add(item);
            }
            shown.Sort(delegate(NativeCalendarEvent left, NativeCalendarEvent right) {
                return left.StartLocal.CompareTo(right.StartLocal);
            });
            calendarList.Items.Clear();
            foreach (NativeCalendarEvent item in shown) {
                calendarList.Items.Add(item);
            }
            // Replaces any mail summary that RenderSelectedMessage left in the shared label.
            calendarAgenda.Text = shown.Count == 0 ? "No calendar items for " + view.ToLowerInvariant() + "." : shown.Count + " calendar item" + (shown.Count == 1 ? "" : "s") + " shown.";
            legacyMiniCalendar.Invalidate();
        }

        /// <summary>
        /// Steps back by the weekday number to reach Sunday. A Wednesday, which is 3, goes back
        /// three days, so the week runs Sunday through Saturday.
        /// </summary>
        static DateTime StartOfWeek(DateTime date) {
            return date.Date.AddDays(-((int)date.DayOfWeek));
        }

        NativeCalendarEvent SelectedCalendarEvent() {
            return calendarList.SelectedItem as NativeCalendarEvent;
        }

        /// <summary>
        /// The draft starts on the selected calendar day and is filled from the message when one is
        /// given. Only an OK result is saved, after which the event list is reloaded from the
        /// store.
        /// </summary>
        void AddCalendarEvent(NativeMessage message) {
            NativeCalendarEvent draft = NativeCalendarEvent.CreateDefault(calendarSelectedDate, message);
            using (NativeCalendarEventForm form = new NativeCalendarEventForm(draft, false)) {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                store.UpsertCalendarEvent(form.Item);
                calendarEvents = store.LoadCalendarEvents();
                RenderCalendar();
                status.Text = "Calendar item saved locally.";
            }
        }

        void EditSelectedCalendarEvent() {
            NativeCalendarEvent selected = SelectedCalendarEvent();
            if (selected == null) return;
            // The dialog is given the result of Clone() rather than the listed item, and the store
            // and list change only when the dialog returns OK.
            using (NativeCalendarEventForm form = new NativeCalendarEventForm(selected.Clone(), true)) {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                store.UpsertCalendarEvent(form.Item);
                calendarEvents = store.LoadCalendarEvents();
                RenderCalendar();
                status.Text = "Calendar item updated locally.";
            }
        }

        void DeleteSelectedCalendarEvent() {
            NativeCalendarEvent selected = SelectedCalendarEvent();
            if (selected == null) return;
            DialogResult answer = MessageBox.Show(this, "Delete this local calendar item?", "Clearpost Native", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;
            // The item is deleted by Id in the store, then the full list is reloaded so the pane
            // matches storage.
            store.DeleteCalendarEvent(selected.Id);
            calendarEvents = store.LoadCalendarEvents();
            RenderCalendar();
            status.Text = "Calendar item deleted locally.";
        }

        void ShareSelectedCalendarEvent() {
            NativeCalendarEvent selected = SelectedCalendarEvent();
            if (selected == null) return;
            List<NativeAccount> accounts = store.LoadAccounts();
            if (accounts.Count == 0) {
                MessageBox.Show(this, "No sendable account exists.", "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The share draft and the compose dialog both use the first stored account.
            NativeComposeDraft draft = selected.ToShareDraft(accounts[0].Id);
            using (NativeComposeForm form = new NativeComposeForm(store, accounts, accounts[0], draft)) {
                if (form.ShowDialog(this) == DialogResult.OK) {
                    LoadMailbox();
                    status.Text = form.ResultMessage;
                }
            }
        }

        /// <summary>
        /// Switches to Day view for the selected date and renders it before the notice appears, so
        /// the list behind the dialog already shows that day.
        /// </summary>
        void OpenCalendarDayWindow() {
            calendarView.SelectedItem = "Day";
            RenderCalendar();
            MessageBox.Show(this, "Day view selected for " + calendarSelectedDate.ToShortDateString() + ". Use Add, Edit, Delete, or Share from the calendar pane.", "Clearpost Native Calendar", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void ShowGoogleCalendarPending() {
            MessageBox.Show(this, "Google Calendar sync is provider-pending. Required before implementation: OAuth client registration, redirect URI, calendar scopes, token storage in Windows Credential Manager, event conflict rules, and provider-specific verification.", "Google Calendar Provider", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Changes every target message in the store, one at a time, then reloads. The provider
        /// count comes from HasImapUid and is used only for the status text. Any failure stops the
        /// loop and is reported.
        /// </summary>
        void UpdateSelectedMessage(bool? read, bool? flagged) {
            List<NativeMessage> targets = SelectedMessages();
            if (targets.Count == 0) return;
            try {
                int providerActions = 0;
                foreach (NativeMessage message in targets) {
                    store.UpdateMessageState(message.Id, read, flagged);
                    if (message.HasImapUid) providerActions++;
                }
                LoadMessagesForSelection();
                status.Text = "Updated " + targets.Count + " local message" + (targets.Count == 1 ? "" : "s")
                    + (providerActions > 0 ? " and queued " + providerActions + " provider mutation" + (providerActions == 1 ? "" : "s") + "." : ".");
            } catch (Exception ex) {
                status.Text = "Message update failed: " + ex.Message;
                MessageBox.Show(this, ex.Message, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// A blank folder name or an empty selection does nothing. The targets are moved in grid
        /// order, and then the list is reloaded so the moved rows drop out of the current folder.
        /// </summary>
        void MoveSelectedMessage(string folder) {
            List<NativeMessage> targets = SelectedMessages();
            if (targets.Count == 0 || string.IsNullOrWhiteSpace(folder)) return;
            try {
                int providerActions = 0;
                foreach (NativeMessage message in targets) {
                    store.UpdateMessageFolder(message.Id, folder);
                    if (message.HasImapUid) providerActions++;
                }
                LoadMessagesForSelection();
                status.Text = "Moved " + targets.Count + " local message" + (targets.Count == 1 ? "" : "s") + " to " + folder
                    + (providerActions > 0 ? " and queued " + providerActions + " provider move" + (providerActions == 1 ? "" : "s") + "." : ".");
            } catch (Exception ex) {
                status.Text = "Message move failed: " + ex.Message;
                MessageBox.Show(this, ex.Message, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Moves one message, the one whose trash cell was clicked, regardless of the checked set
        /// or the highlight.
        /// </summary>
        void MoveMessage(NativeMessage message, string folder) {
            if (message == null || string.IsNullOrWhiteSpace(folder)) return;
            try {
                store.UpdateMessageFolder(message.Id, folder);
                LoadMessagesForSelection();
                status.Text = "Moved local message to " + folder + (message.HasImapUid ? " and queued provider move." : ".");
            } catch (Exception ex) {
                status.Text = "Message move failed: " + ex.Message;
                MessageBox.Show(this, ex.Message, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Rebuilt on every open. The folders come from the current folder's account, else the
        /// current account, else the message's own account, and the message's present folder and
        /// rules-role folders are left out.
        /// </summary>
        void PopulateMoveMenu() {
            moveButton.DropDownItems.Clear();
            NativeMessage message = messageGrid.CurrentRow == null ? null : messageGrid.CurrentRow.DataBoundItem as NativeMessage;
            if (message == null) {
                moveButton.DropDownItems.Add("(no message)").Enabled = false;
                return;
            }
            string accountId = selectedFolder != null ? selectedFolder.AccountId : selectedAccount != null ? selectedAccount.Id : message.AccountId;
            List<NativeFolder> folders = store.LoadFolders(accountId);
            foreach (NativeFolder folder in folders) {
                if (string.Equals(folder.Name, message.Folder, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(folder.Role, "rules", StringComparison.OrdinalIgnoreCase)) continue;
                ToolStripMenuItem item = new ToolStripMenuItem(folder.Name);
                // The name is copied to a local so each menu item's handler moves to its own
                // folder.
                string target = folder.Name;
                item.Click += delegate { MoveSelectedMessage(target); };
                moveButton.DropDownItems.Add(item);
            }
            if (moveButton.DropDownItems.Count == 0) {
                moveButton.DropDownItems.Add("(no folders)").Enabled = false;
            }
        }

        /// <summary>
        /// The menu is cleared and refilled each time, then shown directly below the button that
        /// opened it.
        /// </summary>
        void ShowSettingsMenu(Control anchor) {
            settingsContextMenu.Items.Clear();
            AddMenuItem(settingsContextMenu.Items, "Accounts...", delegate { OpenAccountsWindow(); });
            AddMenuItem(settingsContextMenu.Items, "Outbox...", delegate { OpenOutboxWindow(); });
            AddMenuItem(settingsContextMenu.Items, "Diagnostics...", delegate { OpenDiagnosticsWindow(); });
            settingsContextMenu.Items.Add(new ToolStripSeparator());
            AddMenuItem(settingsContextMenu.Items, "Send/receive", delegate { RunNativeSendReceive(); });
            settingsContextMenu.Show(anchor, new Point(0, anchor.Height));
        }

        /// <summary>
        /// The current row was already moved to the right-clicked row by CellMouseDown, so this
        /// reads the message under the pointer. Without one, the menu shows a single disabled
        /// entry.
        /// </summary>
        void PopulateMessageContextMenu(object sender, CancelEventArgs e) {
            messageContextMenu.Items.Clear();
            NativeMessage message = SelectedMessage();
            if (message == null) {
                ToolStripMenuItem none = new ToolStripMenuItem("(no message selected)");
                none.Enabled = false;
                messageContextMenu.Items.Add(none);
                return;
            }
            AddMenuItem(messageContextMenu.Items, "Mark read", delegate { UpdateSelectedMessage(true, null); });
            AddMenuItem(messageContextMenu.Items, "Mark unread", delegate { UpdateSelectedMessage(false, null); });
            AddMenuItem(messageContextMenu.Items, "Flag", delegate { UpdateSelectedMessage(null, true); });
            AddMenuItem(messageContextMenu.Items, "Unflag", delegate { UpdateSelectedMessage(null, false); });
            messageContextMenu.Items.Add(new ToolStripSeparator());
            AddMenuItem(messageContextMenu.Items, "Archive", delegate { MoveSelectedMessage("Archive"); });
            AddMenuItem(messageContextMenu.Items, "Trash", delegate { MoveSelectedMessage("Trash"); });
            ToolStripMenuItem moveRoot = new ToolStripMenuItem("Move to");
            // The same account choice and folder filter as PopulateMoveMenu, nested under Move to.
            string accountId = selectedFolder != null ? selectedFolder.AccountId : selectedAccount != null ? selectedAccount.Id : message.AccountId;
            foreach (NativeFolder folder in store.LoadFolders(accountId)) {
                if (string.Equals(folder.Name, message.Folder, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(folder.Role, "rules", StringComparison.OrdinalIgnoreCase)) continue;
                string target = folder.Name;
                AddMenuItem(moveRoot.DropDownItems, folder.Name, delegate { MoveSelectedMessage(target); });
            }
            if (moveRoot.DropDownItems.Count == 0) {
                ToolStripMenuItem none = new ToolStripMenuItem("(no folders)");
                none.Enabled = false;
                moveRoot.DropDownItems.Add(none);
            }
            messageContextMenu.Items.Add(moveRoot);
            messageContextMenu.Items.Add(new ToolStripSeparator());
            AddMenuItem(messageContextMenu.Items, "Reply", delegate { OpenReplyCompose(false); });
            AddMenuItem(messageContextMenu.Items, "Reply all", delegate { OpenReplyCompose(true); });
            AddMenuItem(messageContextMenu.Items, "Forward", delegate { OpenForwardCompose(); });
            AddMenuItem(messageContextMenu.Items, "Save attachments...", delegate { SaveSelectedAttachments(); });
            AddMenuItem(messageContextMenu.Items, "Create calendar item...", delegate { AddCalendarEvent(SelectedMessage()); });
        }

        /// <summary>
        /// Wires the handler, adds the item and returns it, so a caller can disable or change it.
        /// </summary>
        static ToolStripMenuItem AddMenuItem(ToolStripItemCollection items, string text, EventHandler handler) {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            item.Click += handler;
            items.Add(item);
            return item;
        }

        /// <summary>
        /// The sending account is the current folder's account, else the current account, else the
        /// first stored one. A saved draft is offered before the window opens, and the mailbox
        /// reloads only when compose returns OK.
        /// </summary>
        void OpenComposeWindow(NativeMessage source) {
            List<NativeAccount> accounts = store.LoadAccounts();
            if (accounts.Count == 0) {
                MessageBox.Show(this, "No sendable account exists.", "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            NativeAccount selected = selectedFolder != null ? accounts.Find(item => item.Id == selectedFolder.AccountId) : selectedAccount;
            if (selected == null) selected = accounts[0];
            NativeComposeDraft restoredDraft = null;
            if (store.HasSavedComposeDraft()) {
                DialogResult restore = MessageBox.Show(this, "Restore the saved local compose draft?", "Clearpost Native", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (restore == DialogResult.Yes) restoredDraft = store.LoadSavedComposeDraft();
            }
            using (NativeComposeForm form = new NativeComposeForm(store, accounts, selected, restoredDraft)) {
                DialogResult result = form.ShowDialog(this);
                if (result == DialogResult.OK) {
                    LoadMailbox();
                    status.Text = form.ResultMessage;
                }
            }
        }

        /// <summary>
        /// The grid's current row, which is the row the reader shows. It can differ from the
        /// highlighted rows and the checked set.
        /// </summary>
        NativeMessage SelectedMessage() {
            return messageGrid.CurrentRow == null ? null : messageGrid.CurrentRow.DataBoundItem as NativeMessage;
        }

        /// <summary>
        /// Flips the id's membership in the checked set and makes the row's highlight follow it.
        /// Rows without a message or an id are ignored.
        /// </summary>
        void ToggleMessageSelection(int rowIndex) {
            if (rowIndex < 0 || rowIndex >= messageGrid.Rows.Count) return;
            NativeMessage message = messageGrid.Rows[rowIndex].DataBoundItem as NativeMessage;
            if (message == null || string.IsNullOrWhiteSpace(message.Id)) return;
            if (selectedMessageIds.Contains(message.Id)) selectedMessageIds.Remove(message.Id);
            else selectedMessageIds.Add(message.Id);
            messageGrid.Rows[rowIndex].Selected = selectedMessageIds.Contains(message.Id);
            messageGrid.InvalidateRow(rowIndex);
            status.Text = selectedMessageIds.Count + " message" + (selectedMessageIds.Count == 1 ? "" : "s") + " selected.";
        }

        /// <summary>
        /// Collects the ids now in the list, drops checked ids outside it, then sets each row's
        /// highlight from the remaining checked set.
        /// </summary>
        void PruneSelectedMessageIds(List<NativeMessage> visible) {
            HashSet<string> visibleIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (NativeMessage message in visible) {
                if (message != null && !string.IsNullOrWhiteSpace(message.Id)) visibleIds.Add(message.Id);
            }
            List<string> stale = new List<string>();
            foreach (string id in selectedMessageIds) {
                if (!visibleIds.Contains(id)) stale.Add(id);
            }
            foreach (string id in stale) selectedMessageIds.Remove(id);
            foreach (DataGridViewRow row in messageGrid.Rows) {
                NativeMessage message = row.DataBoundItem as NativeMessage;
                row.Selected = message != null && selectedMessageIds.Contains(message.Id);
            }
        }

        /// <summary>
        /// Returns checked rows in grid order, then any highlighted rows not already taken,
        /// deduplicated by id. Only when both are empty does it fall back to the current row. The
        /// result is then sorted by grid position.
        /// </summary>
        List<NativeMessage> SelectedMessages() {
            List<NativeMessage> rows = new List<NativeMessage>();
            HashSet<string> seenIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (DataGridViewRow row in messageGrid.Rows) {
                NativeMessage message = row.DataBoundItem as NativeMessage;
                if (message == null || string.IsNullOrWhiteSpace(message.Id)) continue;
                if (!selectedMessageIds.Contains(message.Id) || !seenIds.Add(message.Id)) continue;
                rows.Add(message);
            }
            foreach (DataGridViewRow row in messageGrid.SelectedRows) {
                NativeMessage message = row.DataBoundItem as NativeMessage;
                if (message == null || string.IsNullOrWhiteSpace(message.Id) || !seenIds.Add(message.Id)) continue;
                rows.Add(message);
            }
            NativeMessage current = SelectedMessage();
            if (rows.Count == 0 && current != null) rows.Add(current);
            rows.Sort(delegate(NativeMessage left, NativeMessage right) {
                int leftIndex = RowIndexForMessage(left.Id);
                int rightIndex = RowIndexForMessage(right.Id);
                return leftIndex.CompareTo(rightIndex);
            });
            return rows;
        }

        /// <summary>
        /// A linear search by id. It returns int.MaxValue when the id is not in the grid, so such
        /// messages sort after every listed one.
        /// </summary>
        int RowIndexForMessage(string messageId) {
            foreach (DataGridViewRow row in messageGrid.Rows) {
                NativeMessage message = row.DataBoundItem as NativeMessage;
                if (message != null && string.Equals(message.Id, messageId, StringComparison.Ordinal)) return row.Index;
            }
            return int.MaxValue;
        }

        /// <summary>
        /// Replies from the message's own account when it still exists, else the first account.
        /// With no accounts at all, it returns without opening anything.
        /// </summary>
        void OpenReplyCompose(bool replyAll) {
            NativeMessage message = SelectedMessage();
            if (message == null) return;
            List<NativeAccount> accounts = store.LoadAccounts();
            NativeAccount selected = accounts.Find(item => item.Id == message.AccountId);
            if (selected == null && accounts.Count > 0) selected = accounts[0];
            if (selected == null) return;
            NativeComposeDraft draft = store.CreateReplyDraft(message.Id, replyAll);
            using (NativeComposeForm form = new NativeComposeForm(store, accounts, selected, draft)) {
                DialogResult result = form.ShowDialog(this);
                if (result == DialogResult.OK) {
                    LoadMailbox();
                    status.Text = form.ResultMessage;
                }
            }
        }

        /// <summary>
        /// Picks the account the same way as a reply. The store builds the forward draft from the
        /// message id.
        /// </summary>
        void OpenForwardCompose() {
            NativeMessage message = SelectedMessage();
            if (message == null) return;
            List<NativeAccount> accounts = store.LoadAccounts();
            NativeAccount selected = accounts.Find(item => item.Id == message.AccountId);
            if (selected == null && accounts.Count > 0) selected = accounts[0];
            if (selected == null) return;
            NativeComposeDraft draft = store.CreateForwardDraft(message.Id);
            using (NativeComposeForm form = new NativeComposeForm(store, accounts, selected, draft)) {
                DialogResult result = form.ShowDialog(this);
                if (result == DialogResult.OK) {
                    LoadMailbox();
                    status.Text = form.ResultMessage;
                }
            }
        }

        /// <summary>
        /// The toolbar button's Enabled flag doubles as a busy flag, which the timer checks. The
        /// finally block restores it whether or not the run throws.
        /// </summary>
        void RunNativeSendReceive() {
            sendReceiveButton.Enabled = false;
            status.Text = "Native send/receive running...";
            try {
                NativeQueueProcessResult result = store.ProcessSendReceive();
                LoadMailbox();
                status.Text = result.Summary;
                // A dialog appears only when there are failures, items needing review or pending
                // actions. A clean run updates just the status bar.
                if (result.Failed > 0 || result.NeedsReview > 0 || result.PendingActions > 0) {
                    MessageBox.Show(this, result.Summary + Environment.NewLine + "Open Diagnostics for full send/receive details.", "ClearPost Email Send/Receive", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            } catch (Exception ex) {
                // The exception is written to the crash log, and the dialog points the user there
                // rather than showing its text.
                Program.LogCrash("Native send/receive", ex);
                status.Text = "Native send/receive failed: " + ex.Message;
                MessageBox.Show(this, "Send/receive failed. Details were written to the local crash log.", "ClearPost Email", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                sendReceiveButton.Enabled = true;
            }
        }

        /// <summary>
        /// Skips a tick while a run is marked busy, so timer runs do not overlap a manual one.
        /// </summary>
        void RunTimerSendReceive() {
            if (!sendReceiveButton.Enabled) return;
            RunNativeSendReceive();
        }

        /// <summary>
        /// Both settings default to off. The startup sync needs the timer setting as well, and
        /// BeginInvoke posts it to the message queue so it runs after the Load handler has
        /// returned.
        /// </summary>
        void ConfigureNativeSyncTimer() {
            bool enabled = store.GetBooleanSetting("native.timer_sync_enabled", false);
            sendReceiveTimer.Enabled = enabled;
            if (enabled && store.GetBooleanSetting("native.startup_sync_enabled", false)) {
                MethodInvoker startupSync = delegate { RunNativeSendReceive(); };
                BeginInvoke(startupSync);
            }
        }

        /// <summary>
        /// Nothing is written until a folder is chosen. The dialog starts at a Clearpost
        /// Attachments folder under the user profile's Downloads, and the store reports how many
        /// files were saved and skipped.
        /// </summary>
        void SaveSelectedAttachments() {
            NativeMessage message = SelectedMessage();
            if (message == null) return;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                dialog.Description = "Choose a folder for saved attachments.";
                dialog.SelectedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Clearpost Attachments");
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try {
                    NativeAttachmentSaveResult result = store.SaveAttachments(message.Id, dialog.SelectedPath);
                    status.Text = "Saved " + result.Saved + " attachment(s), skipped " + result.Skipped + ".";
                    if (!string.IsNullOrWhiteSpace(result.Detail)) {
                        MessageBox.Show(this, result.Detail, "Clearpost Native Attachments", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                } catch (Exception ex) {
                    status.Text = "Attachment save failed: " + ex.Message;
                    MessageBox.Show(this, ex.Message, "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Outbox review does not reload the mailbox. Only the form's result text, or a default,
        /// reaches the status bar.
        /// </summary>
        void OpenOutboxWindow() {
            using (NativeOutboxForm form = new NativeOutboxForm(store)) {
                form.ShowDialog(this);
                status.Text = form.ResultMessage ?? "Outbox review closed.";
            }
        }

        /// <summary>
        /// Closing with OK and a chosen email opens compose to that address, from the current
        /// account or else the first. Any other close just reports the form's result.
        /// </summary>
        void OpenAddressBookWindow() {
            using (NativeAddressBookForm form = new NativeAddressBookForm(store)) {
                DialogResult result = form.ShowDialog(this);
                if (result == DialogResult.OK && !string.IsNullOrWhiteSpace(form.ComposeEmail)) {
                    List<NativeAccount> accounts = store.LoadAccounts();
                    if (accounts.Count == 0) {
                        MessageBox.Show(this, "No sendable account exists.", "Clearpost Native", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    NativeAccount selected = selectedAccount ?? accounts[0];
                    NativeComposeDraft draft = new NativeComposeDraft { AccountId = selected.Id, To = form.ComposeEmail, Subject = "", Body = "" };
                    using (NativeComposeForm compose = new NativeComposeForm(store, accounts, selected, draft)) {
                        if (compose.ShowDialog(this) == DialogResult.OK) {
                            LoadMailbox();
                            status.Text = compose.ResultMessage;
                        }
                    }
                } else {
                    status.Text = form.ResultMessage ?? "Address book closed.";
                }
            }
        }

        /// <summary>
        /// Diagnostics is read-only from this window's side, so only the status text changes
        /// afterwards.
        /// </summary>
        void OpenDiagnosticsWindow() {
            using (NativeDiagnosticsForm form = new NativeDiagnosticsForm(store)) {
                form.ShowDialog(this);
                status.Text = form.ResultMessage ?? "Diagnostics closed.";
            }
        }

        /// <summary>
        /// Accounts may have been added, edited or removed, so the mailbox is reloaded however the
        /// dialog closed.
        /// </summary>
        void OpenAccountsWindow() {
            using (NativeAccountsForm form = new NativeAccountsForm(store)) {
                form.ShowDialog(this);
                LoadMailbox();
                status.Text = form.ResultMessage ?? "Accounts closed.";
            }
        }
    }
}
