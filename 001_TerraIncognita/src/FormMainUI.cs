using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Xml;

namespace TerraIncognita
{
    /// <summary>
    /// This form serves as a container for all the user interface elements:
    /// maps controls, menu strip, status strip, tables, replay, ...
    /// 
    /// Another important role is to hold the singleton instance of the main form,
    /// thus serving as an intermediate providing access from the Core
    /// to all the user interface components.
    /// </summary>
    public partial class FormMainUI : Form
    {
        /// <summary>
        /// Command-line arguments kept from the constructor until OnShown, which sorts them into
        /// switches, files and folders.
        /// </summary>
        private string[] m_cmdArgs;
        /// <summary>
        /// The form instance, assigned in the constructor. Every static member below dereferences
        /// it, so none of them can be used before the form has been constructed.
        /// </summary>
        private static FormMainUI m_instance;
        /// <summary>
        /// Full path of the plugin settings XML file, set in OnLoad inside the per-user local
        /// application data folder.
        /// </summary>
        private string m_settingsFilePath;
        /// <summary>
        /// Full path of the recent map files list, set in OnLoad. The file holds one path per line,
        /// oldest first and newest last.
        /// </summary>
        private string m_RecentFilesFilePath;
        /// <summary>
        /// Static and internal so the selection code can read the history file path; it is set in
        /// OnLoad, before OnShown loads the history.
        /// </summary>
        internal static string SelectionHistoryFilePath;

        /// <summary>
        /// m_instance is assigned before anything else, because later steps such as WindowTitleText
        /// go through the static helpers, and those read it.
        /// </summary>
        public FormMainUI(string[] args)
        {
            m_instance = this;
            m_cmdArgs = args;
            InitializeComponent();
            // The progress bar stays hidden until ProgressBar receives a range where max is
            // greater than min.
            StsProgressBar.Visible = false;

            // The Core can interact with the MapControl
            MainClass.Instance.SetMapControlInstance(showMapControl1);

            // The InitializeComponent() method resets the window title, while not accessible from other methods
            WindowTitleText(string.Empty);

            // Enable drag'n'drop
            AllowDrop = true;
        }

        /// <summary>
        /// Gives other classes the main form to use as the owner window of their dialogs. It
        /// returns null until the form has been constructed.
        /// </summary>
        public static IWin32Window Win32Window
        {
            get
            {
                return m_instance;
            }
        }

        #region Message Boxes

        /// <summary>
        /// Matches the three-argument MessageBox overload, so that overload can be run again on the
        /// UI thread through Invoke.
        /// </summary>
        private delegate DialogResult delegateMessageBox(string text, MessageBoxButtons buttons, MessageBoxIcon icon);

        /// <summary>
        /// Off the UI thread the method calls itself again through Invoke. On that second pass
        /// InvokeRequired is false, so the box is shown owned by the main form with a fixed
        /// caption, and the chosen button comes back as the Invoke return value.
        /// </summary>
        public static DialogResult MessageBox(string text, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            if (m_instance.InvokeRequired)
            {
                delegateMessageBox d = new delegateMessageBox(MessageBox);
                return (DialogResult)m_instance.Invoke(d, new object[] { text, buttons, icon });
            }

            return System.Windows.Forms.MessageBox.Show(m_instance, text, "Terra Incognita", buttons, icon);
        }

        /// <summary>
        /// Defaults to the question icon. The form uses this overload for its OK/Cancel and Yes/No
        /// questions, for example in OnFormClosing and mnuSelectFromHistory_Click.
        /// </summary>
        public static DialogResult MessageBox(string text, MessageBoxButtons buttons)
        {
            return MessageBox(text, buttons, MessageBoxIcon.Question);
        }

        /// <summary>
        /// Shows only an OK button. The result is dropped because there is nothing to choose.
        /// </summary>
        public static void MessageBox(string text, MessageBoxIcon icon)
        {
            MessageBox(text, MessageBoxButtons.OK, icon);
        }

        /// <summary>
        /// Information message with the asterisk icon and an OK button.
        /// </summary>
        public static void MessageBox(string text)
        {
            MessageBox(text, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Shows the whole exception text, including the stack trace that ToString adds, with the
        /// hand (error) icon.
        /// </summary>
        public static void ExceptionLog(Exception ex)
        {
            MessageBox("Exception: " + ex.ToString(), MessageBoxIcon.Hand);
        }
        #endregion

        #region Status Strip

        /// <summary>
        /// Text of each status segment, keyed by the id that StatusText(string) hands out.
        /// </summary>
        private Dictionary<int, string> m_statusTextStack = new Dictionary<int, string>();
        /// <summary>
        /// Order in which ids were added. RefreshStatusText walks this list because a Dictionary
        /// does not define an enumeration order.
        /// </summary>
        private List<int> m_statusTextStackKeys = new List<int>();
        /// <summary>
        /// Next id to hand out. It starts at 1, so the first id returned is 1 and 0 is never
        /// issued.
        /// </summary>
        private static int m_id = 1;

        /// <summary>
        /// Delegates used to run the static setters again on the UI thread through Invoke.
        /// </summary>
        private delegate void delegateStatusText(int id, string value);
        private delegate void delegateWindowTitleText(string value);
        private delegate void delegateProgressBar(int min, int max, int value);

        /// <summary>
        /// Sets or replaces a value at the end of the status text and returns the id of the item
        /// for replacing or deleting.
        /// 
        /// Talk from other threads is allowed -> check for InvokeRequired and thunking usage.
        /// </summary>
        /// <param name="value">Text of the new item, existing text will be replaced.</param>
        /// <returns></returns>
        public static int StatusText(string value)
        {
            // Taken in one step, so two threads asking at once get different ids.
            int id = System.Threading.Interlocked.Increment(ref m_id) - 1;
            // A new id is never already in the dictionary, so the call below appends a segment.
            // With a null or empty value nothing is shown, but the id is still used up and
            // returned.
            StatusText(id, value);
            return id;
        }

        /// <summary>
        /// Sets or replaces a value at the end of the status text by it's id.
        /// Empty string removes the item.
        /// </summary>
        /// <param name="id">Item identifier.</param>
        /// <param name="value">Text of the new item, existing text will be replaced, empty string removes the item.</param>
        public static void StatusText(int id, string value)
        {
            // Once the form is disposed, calls do nothing, so background work that reports status
            // during shutdown no longer reaches the controls.
            if (m_instance.IsDisposed)
                return;

            // Off the UI thread the call is repeated through Invoke and this pass returns without
            // doing anything else.
            if (m_instance.InvokeRequired)
            {
                delegateStatusText d = new delegateStatusText(StatusText);
                m_instance.Invoke(d, new object[] { id, value });
                return;
            }

            // Unknown id: a segment is added at the end only when there is text. An empty value
            // for an unknown id, such as one already removed, changes nothing.
            if (!m_instance.m_statusTextStack.ContainsKey(id))
            {
                if (!string.IsNullOrEmpty(value))
                {
                    m_instance.m_statusTextStackKeys.Add(id);
                    m_instance.m_statusTextStack.Add(id, value);
                    m_instance.RefreshStatusText();
                }
                return;
            }

            // Known id with empty text removes the segment. When it was the last one, the bar is
            // cleared directly and no rebuild is needed.
            if (string.IsNullOrEmpty(value))
            {
                // Remove item
                m_instance.m_statusTextStackKeys.Remove(id);
                m_instance.m_statusTextStack.Remove(id);

                if (m_instance.m_statusTextStackKeys.Count == 0)
                {
                    m_instance.StsTextBar.Text = string.Empty;
                    return;
                }
            }
            else
            {
                // Replacing the text keeps the segment in its place in the key order.
                m_instance.m_statusTextStack[id] = value;
            }

            m_instance.RefreshStatusText();
        }

        /// <summary>
        /// Removes the status item of this id.
        /// </summary>
        public static void StatusText(int id)
        {
            // Passing null takes the removal branch of StatusText(int, string).
            StatusText(id, null);
        }

        /// <summary>
        /// Joins the segments with " | ", putting each one in front of the text built so far, so
        /// the newest segment ends up leftmost. For example, keys [1, 2] with texts "A" and "B"
        /// give "A" after the first pass and "B | A" after the second.
        /// </summary>
        private void RefreshStatusText()
        {
            string s = string.Empty;

            for (int i = 0; i < m_statusTextStackKeys.Count; i++)
            {
                if (i > 0)
                    s = " | " + s;

                s = m_statusTextStack[m_statusTextStackKeys[i]] + s;
            }

            m_instance.StsTextBar.Text = s;
        }

        /// <summary>
        /// Write-only and with no thread check, so callers must already be on the UI thread.
        /// </summary>
        public static string StatusPositionText
        {
            set
            {
                m_instance.StsLatLonBar.Text = value;
            }
        }

        /// <summary>
        /// The caption is "Terra Incognita", the version, and then " - " plus the value when the
        /// value is not blank. For example, "x.map" gives "Terra Incognita &lt;version&gt; -
        /// x.map". A whitespace-only value gets no separator, and value must not be null because
        /// Trim is called on it.
        /// </summary>
        public static void WindowTitleText(string value)
        {
            if (m_instance.IsDisposed)
                return;

            if (m_instance.InvokeRequired)
            {
                delegateWindowTitleText d = new delegateWindowTitleText(WindowTitleText);
                m_instance.Invoke(d, new object[] { value });
                return;
            }

            if (!string.IsNullOrEmpty(value.Trim()))
            {
                value = " - " + value;
            }

            m_instance.Text = "Terra Incognita " + MainClass.Version + value;
        }

        /// <summary>
        /// Sets the minimum and maximum values and the current position of the progress bar.
        /// The progress bar is shown in the status area and if is not useful it may be hidden, when maximum ≤ minimum.
        /// 
        /// Talk from other threads is allowed -> check for InvokeRequired and thunking usage.
        /// </summary>
        /// <param name="min">Lower bound of the range that is specified by the minimum and maximum properties.</param>
        /// <param name="max">Upper bound of the range that is specified by the minimum and maximum properties.</param>
        /// <param name="value">Current position within the range.</param>
        public static void ProgressBar(int min, int max, int value)
        {
            // Off the UI thread the call is repeated through Invoke and this pass returns.
            if (m_instance.InvokeRequired)
            {
                delegateProgressBar d = new delegateProgressBar(ProgressBar);
                m_instance.Invoke(d, new object[] { min, max, value });
                return;
            }

            // An empty or inverted range hides the bar, so ProgressBar(0, 0, 0) is the way to hide
            // it.
            if (max <= min)
            {
                m_instance.StsProgressBar.Visible = false;
                return;
            }

            m_instance.StsProgressBar.Visible = true;
            // When the old maximum is below the new minimum, Maximum is raised to the new max
            // first. This way Minimum is never set above the current Maximum.
            if (m_instance.StsProgressBar.Maximum < min)
                m_instance.StsProgressBar.Maximum = max;
            m_instance.StsProgressBar.Minimum = min;
            m_instance.StsProgressBar.Maximum = max;
            // The tooltip uses the value before clamping and counts from one. For example, min 0,
            // max 10 and value 3 give "4/10".
            m_instance.StsProgressBar.ToolTipText = (value - min + 1) + "/" + (max - min);

            // Clamps the value to [min, max] so that Value is always inside the range just set.
            if (value > max)
                value = max;
            if (value < min)
                value = min;

            m_instance.StsProgressBar.Value = value;
        }
        #endregion

        #region Main Window

        /// <summary>
        /// Delegate used by WaitState off the UI thread. A property setter cannot be passed as a
        /// delegate, so SetCursor wraps it.
        /// </summary>
        private delegate void delegateSetCursor(Cursor value);

        /// <summary>
        /// Sets the mouse wait state when some long-time operation is run, or reset after it's done.
        /// 
        /// Talk from other threads is allowed -> check for InvokeRequired and thunking usage.
        /// </summary>
        public static bool WaitState
        {
            // True shows the wait cursor over the form and false restores the default cursor. Off
            // the UI thread the cursor is set through SetCursor with Invoke.
            set
            {
                if (m_instance.InvokeRequired)
                {
                    delegateSetCursor d = new delegateSetCursor(m_instance.SetCursor);
                    m_instance.Invoke(d, new object[] { value ? Cursors.WaitCursor : Cursors.Default });
                    return;
                }

                m_instance.Cursor = value ? Cursors.WaitCursor : Cursors.Default;
            }
        }

        /// <summary>
        /// Method form of the Cursor setter, used as the Invoke target for WaitState.
        /// </summary>
        private void SetCursor(Cursor value)
        {
            Cursor = value;
        }

        /// <summary>
        /// Talk from other threads is allowed -> SomeControl.BeginInvoke is used.
        /// </summary>
        public static void InvalidateMapControl()
        {
            // BeginInvoke queues the repaint on the control's thread and returns without waiting.
            // Because of this, the call can be made from any thread once the control's handle
            // exists.
            m_instance.showMapControl1.BeginInvoke(new MethodInvoker(m_instance.showMapControl1.Invalidate));
        }
        #endregion

        #region Input Box

        /// <summary>
        /// Returns the dialog result and the edited text together in one array, because InputBox
        /// needs both back from the UI thread.
        /// </summary>
        private delegate object[] delegateInputBoxString(string text, string value);

        /// <summary>
        /// A dialog box with input box and Ok and Cancel buttons, the box changes it's size according the text length.
        /// The dialog is placed on center parent form, while designed especially for tablets.
        /// 
        /// Talk from other threads is allowed -> check for InvokeRequired and thunking usage.
        /// </summary>
        /// <param name="text">Text label of the input box.</param>
        /// <param name="value">Input box value - in and out parameter.</param>
        /// <returns>Ok => DialogResult.OK, Cancel => DialogResult.Cancel</returns>
        public static DialogResult InputBox(string text, ref string value)
        {
            // result[0] holds the DialogResult and result[1] the text box contents.
            object[] result;

            if (m_instance.InvokeRequired)
            {
                delegateInputBoxString d = new delegateInputBoxString(InputBoxString);
                result = (object[])m_instance.Invoke(d, new object[] { text, value });
            }
            else
            {
                result = InputBoxString(text, value);
            }

            // The text box contents are copied back even after Cancel, so callers must check the
            // returned result before using value, as MnuWptTrkArea_Click and
            // MnuSelectionHistoryLabel_Click do.
            value = (string)result[1];
            return (DialogResult)result[0];
        }

        /// <summary>
        /// Builds the dialog in code. The label sits at (8, 8) and sizes itself, the text box is
        /// placed to its right on the same top line, OK goes under the box's right edge, and Cancel
        /// goes 8 px to OK's left. The client area is then wrapped around them with an 8 px margin.
        /// </summary>
        private static object[] InputBoxString(string text, string value)
        {
            Form form = new Form();
            Label label = new Label();
            label.Text = text;
            label.Location = new Point(8, 8);
            label.AutoSize = true;
            form.Controls.Add(label);

            TextBox box = new TextBox();
            box.Text = value;
            box.Location = new Point(label.Right + 8, label.Top);
            form.Controls.Add(box);

            Button btnOk = new Button();
            btnOk.Text = "Ok";
            btnOk.Location = new Point(box.Right - btnOk.Width, box.Bottom + 8);
            btnOk.DialogResult = DialogResult.OK;
            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.Location = new Point(btnOk.Left - btnCancel.Width - 8, btnOk.Top);
            btnCancel.DialogResult = DialogResult.Cancel;
            form.Controls.Add(btnOk);
            form.Controls.Add(btnCancel);

            form.Text = "Terra Incognita Input";
            form.StartPosition = FormStartPosition.CenterParent;
            form.ShowInTaskbar = false;
            form.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            form.ClientSize = new Size(box.Right + 8, btnOk.Bottom + 8);
            btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            box.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
            // The minimum and maximum sizes both use the starting height, so the dialog can only
            // be widened or narrowed. Its width stays between room for both buttons plus 32 px and
            // 800 px, and the anchors let the box and buttons follow the right edge.
            form.MinimumSize = new Size(btnOk.Width + btnCancel.Width + 32, form.Height);
            form.MaximumSize = new Size(800, form.Height);
            // Enter acts as OK and Esc as Cancel.
            form.AcceptButton = btnOk;
            form.CancelButton = btnCancel;

            // The dialog texts are translated just before it is shown, so the translated label and
            // buttons are what appear.
            Languages.TranslateForm(form);

            DialogResult result = form.ShowDialog(m_instance);
            return new object[] { result, box.Text };
        }
        #endregion

        /// <summary>
        /// Initializes the main window, menu strip, loads plugins and restores the last selected map.
        /// Also parses the command line and loads the command line arguments as waypoints/tracks files or map files.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            // The base handler runs first so the Load event fires before the setup below.
            base.OnLoad(e);

            // The stop-saving item starts disabled. MapSaveStarted enables it and MapSaveFinished
            // disables it after the last job.
            MnuStopSave.Enabled = false;

            // Position the window appropriately
            try
            {
                // Restores the bounds saved in OnClosed. Any failure is swallowed and the designer
                // bounds stay.
                Location = Properties.Settings.Default.windowlocation;
                Size = Properties.Settings.Default.windowsize;
            }
            catch (Exception) { }

            // Core and waypoint/track settings are registered here. Plugin settings are added in
            // OnShown.
            m_settingsPlugins.Add(MainClass.Instance);
            m_settingsPlugins.Add(MainClass.WptTrack);

            // Open the settings file
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Per-user folder under local application data that holds the three files set below.
            appData = System.IO.Path.Combine(appData, "TerraIncognita");
            // At the first start the folder is made, for the files below.
            Directory.CreateDirectory(appData);
            // Settings XML, recent map files list, and selection history file, all in the same
            // folder.
            m_settingsFilePath = System.IO.Path.Combine(appData, "settings.xml");
            m_RecentFilesFilePath = System.IO.Path.Combine(appData, "recentfiles.txt");
            SelectionHistoryFilePath = System.IO.Path.Combine(appData, "selectionareas.txt");

            // This first load covers only the core and waypoint/track settings registered above.
            // OnShown loads again after the plugins have added their own entries.
            LoadPluginSettings();

            // Translates the menu texts set by the designer. Menus built later (map sources, zoom
            // levels, grid) are not part of this call.
            Languages.TranslateToolstrip(menuStrip1.Items);

            // The recent maps submenu is filled from the recent files list before any map is
            // opened.
            LoadRecentFilesList();

            // Adds the grid size entries and their handlers to the status strip grid button.
            CreateGridMenu();
        }


        /// <summary>
        /// Every ISettings object that takes part in the settings file and the settings dialog. Its
        /// order is the order of the dialog tabs and of the entries in the XML file.
        /// </summary>
        private List<ISettings> m_settingsPlugins = new List<ISettings>();
        /// <summary>
        /// True until the first OnShown has run. It keeps plugin scanning and view restoring to one
        /// run.
        /// </summary>
        private bool m_firstActivate = true;

        /// <summary>
        /// Loads plugins and restores the last selected map and zoom level.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Runs once, when the window is first shown (with no window manager, as under Xvfb,
            // the window is never activated), so plugin scanning and restoring the view happen
            // after the window is shown.
            if (!m_firstActivate)
                return;

            // The flag is cleared before the work below, so a later Shown event returns at the
            // check above.
            m_firstActivate = false;

            // Locate plugin files
            string path = Assembly.GetEntryAssembly().Location;
            // Plugins are looked for in the folder that contains the entry assembly.
            path = System.IO.Path.GetDirectoryName(path);

            Plugins.ScanPlugins(path);

            // Restore last selected maps and zoom level
            EarthPosition last_pos = new EarthPosition();
            // Last view position and zoom level, applied only when the saved map source is
            // restored below.
            last_pos.latitude = Properties.Settings.Default.latitude;
            last_pos.longitude = Properties.Settings.Default.longitude;
            int last_zoom = Properties.Settings.Default.zoomlevel;
            // Stays null when no web plugin matches the saved "Group/Name".
            IMapSourcePlugin last_map = null;

            // Fill the menu with map names
            MnuMapSource.DropDownItems.Remove(MnuClearCacheRoot);

            // The clear-cache item was taken out just above and is added back after this loop, so
            // it stays below all map entries.
            foreach (IMapSourcePlugin plugin in MapSource.WebPlugins)
            {
                // Plugins that implement ISettings join the settings list, so the second
                // LoadPluginSettings call below reads their saved values.
                if (typeof(ISettings).IsAssignableFrom(plugin.GetType()))
                    m_settingsPlugins.Add((ISettings)plugin);

                ToolStripMenuItem itemMap = new ToolStripMenuItem();
                itemMap.Name = "MapSourceMenuItem_" + plugin.Name;
                itemMap.Click += new EventHandler(MapSourceMenuItem_Click);
                // Plugins with a non-null IsLayerOnMaps get a "+ " prefix. The Tag carries the
                // plugin for MapSourceMenuItem_Click and MapSourceChanged.
                itemMap.Text = plugin.IsLayerOnMaps == null ? plugin.Name : "+ " + plugin.Name;
                itemMap.ToolTipText = plugin.Description;
                itemMap.Tag = plugin;

                if (string.IsNullOrEmpty(plugin.Group))
                {
                    MnuMapSource.DropDownItems.Add(itemMap);
                }
                else
                {
                    // Group submenus are found by their Name, "MapSourceMenuGroup_" plus the
                    // group, and are created the first time a group appears. Add returns the new
                    // item's index.
                    int group = MnuMapSource.DropDownItems.IndexOfKey("MapSourceMenuGroup_" + plugin.Group);
                    if (group == -1)
                    {
                        ToolStripMenuItem titleGroup = new ToolStripMenuItem();
                        titleGroup.Name = "MapSourceMenuGroup_" + plugin.Group;
                        titleGroup.Text = plugin.Group;
                        group = MnuMapSource.DropDownItems.Add(titleGroup);
                    }
                    ((ToolStripMenuItem)MnuMapSource.DropDownItems[group]).DropDownItems.Add(itemMap);
                }

                // Restore last map
                string name = plugin.Group + '/' + plugin.Name;
                // The saved source id is "Group/Name". A plugin with an empty or null group gives
                // "/Name".
                if (Properties.Settings.Default.mapsource == name)
                {
                    last_map = plugin;
                }
                // A layer plugin is pre-checked when its id is in the saved layer list.
                // MapSourceChanged later re-applies the layer from this check state.
                if (plugin.IsLayerOnMaps != null)
                {
                    if (Properties.Settings.Default.maplayers != null &&
                        Properties.Settings.Default.maplayers.Contains(name))
                    {
                        itemMap.Checked = true;
                    }
                }
            }

            // Puts the clear-cache submenu back as the last entry.
            MnuMapSource.DropDownItems.Add(MnuClearCacheRoot);

            // File-based map plugins get no menu entry here and are only registered for settings.
            // They are reached through Open map, the recent maps list or the command line.
            foreach (IMapSourcePlugin plugin in MapSource.FilePlugins)
            {
                if (typeof(ISettings).IsAssignableFrom(plugin.GetType()))
                    m_settingsPlugins.Add((ISettings)plugin);
            }

            // Each save plugin gets one entry under Save map, with the plugin stored in its Tag.
            foreach (IMapSavePlugin plugin in MapSave.Plugins)
            {
                if (typeof(ISettings).IsAssignableFrom(plugin.GetType()))
                    m_settingsPlugins.Add((ISettings)plugin);

                ToolStripMenuItem item = new ToolStripMenuItem();
                item.Name = "MapSaveMenuItem_" + plugin.Name;
                item.Click += new EventHandler(MapSaveMenuItem_Click);
                item.Text = plugin.Name;
                item.ToolTipText = plugin.Description;
                item.Tag = plugin;
                MnuSaveMap.DropDownItems.Add(item);
            }

            // Disable save if there is no plugin available
            if (MapSave.Plugins.Count == 0)
            {
                // With no save plugins the Save map menu stays disabled.
                MnuSaveMap.Enabled = false;
            }

            // Second load, now that plugin settings are registered. The core and waypoint/track
            // settings are read again as well.
            LoadPluginSettings();

            // With no web map sources there is nothing to choose or zoom, so both menus are
            // disabled.
            if (MapSource.WebPlugins.Count == 0)
            {
                MnuMapSource.Enabled = false;
                MnuZoomLevels.Enabled = false;
            }
            else
            {
                // A file-based source is not restored here. A null last_map also passes this
                // check, but MapSourceChanging(null) returns false, so nothing changes.
                if (!(last_map is IMapFileSourcePlugin))
                {
                    if (MapSourceChanging(last_map))
                    {
                        // Make changes in controls
                        MapSourceChanged(last_map);
                        // Zoom/move to the last view
                        MainClass.Instance.SetZoomLevel(last_zoom, last_pos);
                    }
                }
            }

            // The selection history is read after the form exists. Its entries become items under
            // the History menu.
            MainClass.Selection.LoadHistoryFile();

            // Load command line file(s)
            List<string> files = new List<string>();

            // Arguments starting with "-" are switches, compared in lower case. Unknown switches,
            // and paths that are neither an existing file nor an existing folder, are ignored.
            foreach (string arg in m_cmdArgs)
            {
                if (arg.StartsWith("-"))
                {
                    // Switches:
                    switch (arg.ToLower())
                    {
                        case "-tablet":
                            // The window should fit well for most tablets
                            if (MainClass.Instance.CmdParams == null)
                            {
                                // CmdParams is created on first use, so the "tablet" entry can be
                                // added even when nothing else set it.
                                MainClass.Instance.CmdParams = new List<string>();
                            }
                            MainClass.Instance.CmdParams.Add("tablet");
                            // Big menu and map buttons
                            MainMenuStrip.Font = new Font(MainMenuStrip.Font.FontFamily, MainMenuStrip.Font.Size * 2);
                            // The tablet layout adds zoom-in and zoom-out buttons to the map
                            // control, wired to the core zoom handlers.
                            this.showMapControl1.AddButton(TerraIncognita.Properties.Resources.zoom_in, new EventHandler(MainClass.Instance.MapZoomUp));
                            this.showMapControl1.AddButton(TerraIncognita.Properties.Resources.zoom_out, new EventHandler(MainClass.Instance.MapZoomDown));
                            break;
                    }
                }
                else if (File.Exists(arg))
                {
                    files.Add(arg);
                }
                else if (Directory.Exists(arg))
                {
                    files.Add(arg);
                }
            }
            // Every collected file or folder goes to waypoint/track loading. When exactly one path
            // was given, it is also offered to the file map plugins, so "a.gpx" is tried both
            // ways. With two or more paths, none is opened as a map.
            LoadWaypointsTracks(files.ToArray());
            if (files.Count == 1)
                OpenMapFile(files[0]);
        }

        /// <summary>
        /// Checks if all the waypoints and tracks are unmodified to avoid forget saving and closes the tracks and waypoints
        /// table forms.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Builds the subject of the question as "waypoints", "tracks" or "waypoints and
            // tracks". The first modified item found in each list is enough.
            string qstUnsaved = string.Empty;
            if (MainClass.WptTrack.Waypoints != null)
            {
                foreach (Waypoint wpt in MainClass.WptTrack.Waypoints)
                {
                    if (wpt.modified)
                    {
                        qstUnsaved = "waypoints";
                        break;
                    }
                }
            }
            if (MainClass.WptTrack.Tracks != null)
            {
                foreach (Track trk in MainClass.WptTrack.Tracks)
                {
                    if (trk.modified)
                    {
                        if (!string.IsNullOrEmpty(qstUnsaved))
                            qstUnsaved += " and ";
                        qstUnsaved += "tracks";
                        break;
                    }
                }
            }

            // Cancel keeps the window open. OK, or having nothing modified, lets the close go on
            // through the base handler.
            if (!string.IsNullOrEmpty(qstUnsaved) &&
                MessageBox(Languages.TranslateText("Some " + qstUnsaved + " were modified, close anyway?"), MessageBoxButtons.OKCancel) == DialogResult.Cancel)
            {
                e.Cancel = true;
            }

            base.OnFormClosing(e);
        }

        /// <summary>
        /// Informs tasks to cancel and stop all map sources, once the window closes: Closing comes
        /// before FormClosing, whose question may still keep the window open.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);

            // Background map saving jobs read this flag and stop. MnuStopSave_Click sets the same
            // flag.
            SaveMapBackground.AbortAllJobs = true;

            // The current selection is written to history before exit, so it can be recalled next
            // time.
            MainClass.Selection.AddSelectionHistory();

            // Stops every map source started through MapSourceChanging or OpenMapFile.
            MainClass.Instance.CloseStartedMapSources();
        }

        /// <summary>
        /// Saves main window position for the next run.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            // When the window is maximized or minimized, RestoreBounds is stored so the next start
            // opens at normal size. Save then writes every pending Settings.Default change,
            // including the area perimeter.
            if (WindowState == FormWindowState.Normal)
            {
                Properties.Settings.Default.windowlocation = Location;
                Properties.Settings.Default.windowsize = Size;
            }
            else
            {
                Properties.Settings.Default.windowlocation = RestoreBounds.Location;
                Properties.Settings.Default.windowsize = RestoreBounds.Size;
            }
            Properties.Settings.Default.Save();
        }

        private void MnuExit_Click(object sender, EventArgs e)
        {
            // Close runs the same path as closing the window, including the unsaved-changes
            // question.
            Close();
        }

        #region Map Sources

        private void MapSourceMenuItem_Click(object sender, EventArgs e)
        {
            // The plugin comes from the Tag set in OnShown.
            IMapSourcePlugin source = (IMapSourcePlugin)((ToolStripMenuItem)sender).Tag;
            // A non-empty IsLayerOnMaps marks an overlay layer. Clicking it toggles the layer
            // instead of replacing the map, and the check mark changes only when SetMapSourceLayer
            // accepts the new state.
            if (source.IsLayerOnMaps != null && source.IsLayerOnMaps.Length > 0)
            {
                // Dynamic map layers
                bool layer_visible = !((ToolStripMenuItem)sender).Checked;
                if (MainClass.Instance.SetMapSourceLayer(source, layer_visible))
                {
                    ((ToolStripMenuItem)sender).Checked = layer_visible;
                }
                return;
            }

            // If the source fails to start, the switch is made to null. That clears the map check
            // marks and the zoom menu.
            if (MapSourceChanging(source) == false)
                source = null;
            MapSourceChanged(source);
        }

        /// <summary>
        /// Detaches the click handlers before clearing the items, and leaves the menu disabled
        /// until MapSourceChanged fills it again.
        /// </summary>
        private void ClearZoomLevels()
        {
            for (int i = 0; i < MnuZoomLevels.DropDownItems.Count; i++)
            {
                MnuZoomLevels.DropDownItems[i].Click -= new EventHandler(MapZoomMenuItem_Click);
            }
            MnuZoomLevels.DropDownItems.Clear();
            MnuZoomLevels.Enabled = false;
        }

        /// <summary>
        /// Checks the item named "MapZoomMenuItem_" plus the level and unchecks all others. A level
        /// with no item leaves every item unchecked.
        /// </summary>
        public static void UpdateZoomLevelsCheck(int level)
        {
            foreach (ToolStripMenuItem it in m_instance.MnuZoomLevels.DropDownItems)
            {
                it.Checked = it.Name == "MapZoomMenuItem_" + level;
            }
        }

        /// <summary>
        /// Returns whether the source can be used. A null source gives false. A file source that is
        /// already started is finished and started again. A source not yet started is started and
        /// registered. Any other started source returns true as it is.
        /// </summary>
        private bool MapSourceChanging(IMapSourcePlugin source)
        {
            if (source == null)
                return false;

            // Check if the map has been started already
            if (source is IMapFileSourcePlugin && MainClass.Instance.IsStartedMapSource(source))
            {
                // Restart
                source.Finish();
                // False when the restart fails. The source stays finished in that case.
                if (source.Start() == false)
                    return false;
            }
            else if (!MainClass.Instance.IsStartedMapSource(source))
            {
                // To prevent slowing down the program an attempt to map is done
                if (source.Start())
                {
                    // Only sources that started successfully are registered, so
                    // CloseStartedMapSources later stops just these.
                    MainClass.Instance.AddStartedMapSource(source);
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The center and resolution are read before SetMapSource, so the new source can keep the
        /// same view.
        /// </summary>
        private void MapSourceChanged(IMapSourcePlugin source)
        {
            // Make the changes in the main controler
            EarthPosition last_pos = MainClass.Instance.PositionCenter;
            float last_resol = MainClass.Instance.CurrentResolution;
            MainClass.Instance.SetMapSource(source);

            if (source is IMapFileSourcePlugin)
            {
                // File maps go to the recent list each time they become the current map.
                AddRecentFile(((IMapFileSourcePlugin)source).FilenameFullPath);
            }

            // Mark the changes in the menu
            foreach (ToolStripMenuItem menuitem in MnuMapSource.DropDownItems)
            {
                // Walks the items inside groups. The clear-cache entries have no Tag and are
                // skipped. Map entries are checked only for the selected source, while layer
                // entries have their current check re-applied and are disabled when refused or
                // when the call throws.
                foreach (ToolStripMenuItem submenuitem in menuitem.DropDownItems)
                {
                    IMapSourcePlugin sourceitem = (IMapSourcePlugin)submenuitem.Tag;
                    if (sourceitem != null)
                    {
                        if (sourceitem.IsLayerOnMaps == null || sourceitem.IsLayerOnMaps.Length == 0)
                        {
                            submenuitem.Checked = (sourceitem == source);
                        }
                        else
                        {
                            try
                            {
                                submenuitem.Enabled = MainClass.Instance.SetMapSourceLayer(sourceitem, submenuitem.Checked);
                            }
                            catch
                            {
                                submenuitem.Enabled = false;
                            }
                        }
                    }
                }
                // Ungrouped plugin items sit at the top level and carry their own Tag. Group title
                // items have no Tag.
                IMapSourcePlugin menugroup = (IMapSourcePlugin)menuitem.Tag;
                if (menugroup != null)
                {
                    if (menugroup.IsLayerOnMaps == null || menugroup.IsLayerOnMaps.Length == 0)
                    {
                        menuitem.Checked = (menugroup == source);
                    }
                    else
                    {
                        menuitem.Enabled = MainClass.Instance.SetMapSourceLayer(menugroup, menuitem.Checked);
                    }
                }
            }

            // The old zoom list is cleared for every switch, including a switch to null, which
            // stops here.
            ClearZoomLevels();
            if (source == null)
                return;

            // Level 0 is used when no previous resolution is known.
            int zoomLevel = 0;

            // Try to keep the resolution by the new zoom level
            if (last_resol > 0)
            {
                // Picks the level whose resolution is nearest the previous one. For example,
                // levels [100, 50, 25] m/px and a previous 40 give differences 60, 10 and 15, so
                // level 1. The strict < keeps the lower index on ties.
                float lastDiff = float.MaxValue;
                for (int i = 0; i < source.LevelResolutions.Length; i++)
                {
                    float diff = Math.Abs(source.LevelResolutions[i] - last_resol);
                    if (diff < lastDiff)
                    {
                        lastDiff = diff;
                        zoomLevel = i;
                    }
                }
            }

            // Fill the menu with zoom levels
            for (int i = 0; i < source.LevelNames.Length; i++)
            {
                ToolStripMenuItem itemZoomLevel = new ToolStripMenuItem();
                // The item name carries the level index, which MapZoomMenuItem_Click parses and
                // UpdateZoomLevelsCheck matches. The tooltip shows the resolution in metres per
                // pixel.
                itemZoomLevel.Name = "MapZoomMenuItem_" + i;
                itemZoomLevel.Click += new EventHandler(MapZoomMenuItem_Click);
                itemZoomLevel.Text = source.LevelNames[i];
                itemZoomLevel.ToolTipText = source.LevelResolutions[i] + " m/px";
                MnuZoomLevels.DropDownItems.Add(itemZoomLevel);
            }

            // The menu is enabled only if the source lists at least one level name.
            if (MnuZoomLevels.DropDownItems.Count > 0)
            {
                MnuZoomLevels.Enabled = true;
            }

            // Update the view as the zoom level has been changed
            MainClass.Instance.SetZoomLevel(zoomLevel, last_pos);
        }

        private void MapZoomMenuItem_Click(object sender, EventArgs e)
        {
            // Parses the index after the first underscore, so "MapZoomMenuItem_3" gives 3. The
            // null position is handed to SetZoomLevel.
            string name = ((ToolStripMenuItem)sender).Name;
            int zoomLevel = int.Parse(name.Substring(name.IndexOf("_") + 1));

            // Will rather keep the current resolution
            zoomLevel = MainClass.Instance.SetZoomLevel(zoomLevel, null);
        }

        /// <summary>
        /// Restore map zoom-level from configuration. It is a workaround for inability of setting zoom-level during onClick event.
        /// </summary>
        public static void MapSourceLoaded(IMapSourcePlugin source)
        {
            // Applies the source's own current level, keeping the present map center.
            MainClass.Instance.SetZoomLevel(source.CurrentLevel, MainClass.Instance.PositionCenter);
        }
        #endregion

        #region Saving Map

        private void MapSaveMenuItem_Click(object sender, EventArgs e)
        {
            // The plugin comes from the Tag set in OnShown.
            IMapSavePlugin plugin = (IMapSavePlugin)((ToolStripMenuItem)sender).Tag;

            // An empty FileExtension means the plugin needs no file dialog, and SaveMap gets a
            // null file name.
            if (string.IsNullOrEmpty(plugin.FileExtension))
            {
                // Saving maps that are stored in directories of images
                MainClass.Instance.SaveMap(plugin, null);
                return;
            }

            // Saving maps that are stored in single files
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                // The filter has two entries, and FilterIndex 2 (1-based) preselects the plugin's
                // own type. For an extension "ext" it reads "Name (*.ext)|*.ext".
                dlg.DefaultExt = "*." + plugin.FileExtension;
                dlg.AddExtension = true;
                dlg.CheckPathExists = true;
                dlg.Filter = "All files (*.*)|*.*|" + plugin.Name + " (*." + plugin.FileExtension + ")|*." + plugin.FileExtension;
                dlg.FilterIndex = 2;

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    MainClass.Instance.SaveMap(plugin, dlg.FileName);
                }
            }
        }

        private void MnuStopSave_Click(object sender, EventArgs e)
        {
            // Background jobs read this flag. It is also set in OnFormClosed.
            SaveMapBackground.AbortAllJobs = true;
        }

        /// <summary>
        /// Informs the main window that a saving procedure was started.
        /// </summary>
        /// <param name="filename"></param>
        internal static void MapSaveStarted(string filename)
        {
            // Unlike MapSaveFinished, it does not check InvokeRequired and writes to the menu item
            // on the calling thread.
            m_instance.MnuStopSave.Enabled = true;
        }

        private delegate void delegateMapSaveFinished(string filename, bool last);
        /// <summary>
        /// Informs the main window that a saving procedure was finished, last or not.
        /// 
        /// Talk from other threads is allowed -> check for InvokeRequired and thunking usage.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="last"></param>
        internal static void MapSaveFinished(string filename, bool last)
        {
            if (m_instance.InvokeRequired)
            {
                delegateMapSaveFinished d = new delegateMapSaveFinished(MapSaveFinished);
                m_instance.Invoke(d, new object[] { filename, last });
                return;
            }

            // Intermediate finishes keep the stop item enabled. Only the last job disables it.
            if (last)
                m_instance.MnuStopSave.Enabled = false;
        }

        #endregion

        #region Help

        private void MnuHelpAbout_Click(object sender, EventArgs e)
        {
            // The about dialog is modal over the main form.
            FormAbout form = new FormAbout();
            form.ShowDialog();
        }

        private void MnuHelpHelp_Click(object sender, EventArgs e)
        {
            // Opens the help page with the system's default handler for the address.
            System.Diagnostics.Process.Start("https://sourceforge.net/p/terraincognita2/wiki/Help/");
        }
        #endregion

        private void MnuGotoPosition_Click(object sender, EventArgs e)
        {
            // The dialog is filled with the current center. Without a center position it is not
            // shown at all.
            FormPosition dlg = new FormPosition();
            EarthPosition pos = MainClass.Instance.PositionCenter;
            if (pos == null)
                return;

            dlg.Latitude = pos.latitude;
            dlg.Longitude = pos.longitude;
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                pos = new EarthPosition();
                pos.latitude = dlg.Latitude;
                pos.longitude = dlg.Longitude;
                // A new position object is set, so the core receives the entered coordinates as
                // the new center.
                MainClass.Instance.PositionCenter = pos;
            }
        }

        private void MnuGotoPasteLatLon_Click(object sender, EventArgs e)
        {
            // Text that is no position changes nothing.
            string text = Clipboard.GetText(TextDataFormat.Text);
            EarthPosition pos;
            // A hemisphere letter after the first character selects the lettered format. Text with
            // no letter, or with one only at index 0, takes the numeric branch, where commas
            // become spaces: "50.1,14.4" is read as "50.1 14.4".
            if (text.IndexOfAny(new char[] { 'N', 'S', 'E', 'W' }) > 0)
                pos = EarthPosition.Parse(text);
            else
            {
                // Two plain numbers, a space or a comma between them, are latitude then
                // longitude as the menu names them; Parse reads them longitude first.
                pos = EarthPosition.Parse(text.Replace(',', ' '));
                if (pos != null)
                    pos = new EarthPosition(pos.longitude, pos.latitude);
            }
            // Parse returned null when the text was not a position.
            if (pos != null)
                MainClass.Instance.PositionCenter = pos;
        }

        private void mnuGotoGurl_Click(object sender, EventArgs e)
        {
            // Any clipboard, parse or lookup failure below ends silently in the empty catch.
            try
            {
                string str = (string)Clipboard.GetDataObject().GetData(DataFormats.Text, true);
                // Only clipboard text starting with one of these two http prefixes is handled.
                // Anything else is ignored.
                if (!str.StartsWith("http://maps.google.") &&
                    !str.StartsWith("http://googlesightseeing.com"))
                    return;

                // Zero stands for "not found" for latitude, longitude and zoom.
                double lat = 0, lon = 0;
                int zoom = 0;
                string map = "Google street map";

                // The link is split at '&' and each parameter is recognized by its prefix.
                string[] items = str.Split('&');
                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i].StartsWith("ll="))
                    {
                        string[] crds = items[i].Substring(3).Split(',');
                        lat = double.Parse(crds[0], System.Globalization.CultureInfo.InvariantCulture);
                        lon = double.Parse(crds[1], System.Globalization.CultureInfo.InvariantCulture);
                    }
                    // sll= is used only while both coordinates are still zero, so an ll= value
                    // takes precedence. An ll= that comes later overwrites an earlier sll=.
                    if (items[i].StartsWith("sll=") && lat == 0 && lon == 0) // Search around position
                    {
                        string[] crds = items[i].Substring(4).Split(',');
                        lat = double.Parse(crds[0], System.Globalization.CultureInfo.InvariantCulture);
                        lon = double.Parse(crds[1], System.Globalization.CultureInfo.InvariantCulture);
                    }
                    if (items[i].StartsWith("t="))
                    {
                        // t= values k, h and p choose the satellite, hybrid and terrain map names.
                        // Any other value keeps the street map default.
                        switch (items[i].Substring(2))
                        {
                            case "k":
                                map = "Google satellite map";
                                break;
                            case "h":
                                map = "Google hybrid map";
                                break;
                            case "p":
                                map = "Google terrain map";
                                break;
                        }
                    }
                    if (items[i].StartsWith("z="))
                    {
                        // The z= value is later used directly as the zoom level index.
                        zoom = int.Parse(items[i].Substring(2));
                    }
                }

                // Latitude, longitude and zoom must all be non-zero. A coordinate exactly zero
                // therefore counts as missing.
                if (lat != 0 && lon != 0 && zoom != 0)
                {
                    // Locate the source of the map
                    IMapSourcePlugin plugin = null;
                    // Searches only items that have submenus, for a plugin with the group name
                    // written in the code and the map name chosen above.
                    foreach (ToolStripMenuItem menuitem in MnuMapSource.DropDownItems)
                    {
                        if (menuitem.DropDownItems.Count > 0)
                        {
                            foreach (ToolStripMenuItem submenuitem in menuitem.DropDownItems)
                            {
                                IMapSourcePlugin pluginitem = (IMapSourcePlugin)submenuitem.Tag;
                                if (pluginitem.Group == "maps.google.com" && pluginitem.Name == map)
                                {
                                    plugin = pluginitem;
                                    break;
                                }
                            }
                        }
                        if (plugin != null)
                            break;
                    }

                    // The map is switched only when a matching plugin is found and starts.
                    // Position and zoom are applied in either case.
                    if (plugin != null)
                    {
                        if (MapSourceChanging(plugin))
                        {
                            // Set the map
                            MapSourceChanged(plugin);
                        }
                    }

                    // Set position and zoom
                    EarthPosition pos = new EarthPosition();
                    pos.latitude = lat;
                    pos.longitude = lon;
                    MainClass.Instance.SetZoomLevel(zoom, pos);
                }
            }
            catch { }
        }

        private void MnuSelectionPolygon_Click(object sender, EventArgs e)
        {
            // Toggles polygon mode and unchecks rectangle mode, so at most one of the two modes is
            // checked.
            MnuSelectionPolygon.Checked = !MnuSelectionPolygon.Checked;
            MnuSelectionRectangle.Checked = false;
            if (MnuSelectionPolygon.Checked)
            {
                MainClass.Selection.SelectionMode = SelectedArea.enSelectionMode.polygon;
            }
            else
            {
                MainClass.Selection.SelectionMode = SelectedArea.enSelectionMode.none;
            }
        }

        private void MnuSelectionRectangle_Click(object sender, EventArgs e)
        {
            // Same toggle as the polygon handler, with the roles of the two items swapped.
            MnuSelectionRectangle.Checked = !MnuSelectionRectangle.Checked;
            MnuSelectionPolygon.Checked = false;
            if (MnuSelectionRectangle.Checked)
            {
                MainClass.Selection.SelectionMode = SelectedArea.enSelectionMode.rectangle;
            }
            else
            {
                MainClass.Selection.SelectionMode = SelectedArea.enSelectionMode.none;
            }
        }

        private void MnuSelectionClear_Click(object sender, EventArgs e)
        {
            // The selection is stored in history before it is cleared, so it can be recalled.
            MainClass.Selection.AddSelectionHistory();
            MainClass.Selection.ClearSelection();
            // An active mode is switched off by running its click handler again. The handler
            // toggles the check off and sets the mode to none.
            if (MnuSelectionPolygon.Checked)
            {
                MnuSelectionPolygon_Click(sender, e);
            }
            if (MnuSelectionRectangle.Checked)
            {
                MnuSelectionRectangle_Click(sender, e);
            }
        }

        private void MnuSelectionAll_Click(object sender, EventArgs e)
        {
            // The selection is stored in history before it is replaced by the whole current map.
            MainClass.Selection.AddSelectionHistory();
            MainClass.Selection.SelectAllMap(MainClass.Instance.MapSource);
        }

        private void selectionToolStripMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            // Each time the menu opens, its items are enabled from the current selection, the
            // clipboard and the history.
            bool hasSelection = MainClass.Selection.IsSelectedArea;
            MnuSelectionClear.Enabled = hasSelection;
            MnuSelection2Clipboard.Enabled = hasSelection;
            MnuSelectionPaste.Enabled = Clipboard.ContainsText(TextDataFormat.Text);
            MnuSelectionHistory.Enabled = MnuSelectionHistory.DropDownItems.Count > 0;
            // Remove is offered only when the current selection's string is already in history.
            MnuSelectionHistoryRemove.Enabled = hasSelection && MainClass.Selection.IsInHistory(MainClass.Selection.SelectionArea2String());
            MnuSelectionHistoryLabel.Enabled = hasSelection;
        }

        private void MnuSelection2Clipboard_Click(object sender, EventArgs e)
        {
            // SelectionArea2String gives the same text form that paste and the history entries
            // use.
            Clipboard.SetText(MainClass.Selection.SelectionArea2String());
        }

        private void MnuSelectionPaste_Click(object sender, EventArgs e)
        {
            // The current selection goes to history before the clipboard text replaces it.
            MainClass.Selection.AddSelectionHistory();

            MainClass.Selection.SetSelectionArea(Clipboard.GetText(TextDataFormat.Text));
        }

        private void MnuSelectionEnterValues_Click(object sender, EventArgs e)
        {
            // The dialog starts at the current map center.
            FormManualSelection dlg = new FormManualSelection();
            dlg.LatLon = MainClass.Instance.PositionCenter;
            if (dlg.ShowDialog() != DialogResult.OK)
                return;

            // A width or height that is not positive cancels without changing anything.
            if (dlg.Width_m <= 0 || dlg.Height_m <= 0)
                return;

            // Calculate the area
            double var_Lat = dlg.LatLon.latitude;
            double var_Lon = dlg.LatLon.longitude;
            // calc keeps the entered point as its origin. Each GetDestinationPoint(distance,
            // bearing) call leaves its result in latitude2/longitude2, which are read right after
            // the call.
            Ellipsoid calc = new Ellipsoid();
            calc.latitude = var_Lat;
            calc.longitude = var_Lon;
            double var_Lat2 = 0;
            double var_Lon2 = 0;
            // The other longitude comes from bearing 90 for the left-aligned corners and 270 for
            // the right-aligned ones. Center has no case here and is handled in the second switch.
            switch (dlg.Alignment)
            {
                case FormManualSelection.enRectangleAlign.TopLeft:
                case FormManualSelection.enRectangleAlign.BottomLeft:
                    calc.GetDestinationPoint(dlg.Width_m, 90);
                    var_Lon2 = calc.longitude2;
                    break;
                case FormManualSelection.enRectangleAlign.TopRight:
                case FormManualSelection.enRectangleAlign.BottomRight:
                    calc.GetDestinationPoint(dlg.Width_m, 270);
                    var_Lon2 = calc.longitude2;
                    break;
            }
            // The other latitude comes from bearing 180 for the top corners and 0 for the bottom
            // ones. Center replaces both var_Lon and var_Lat with half-distance points, so a 1000
            // m width puts 500 m on each side. An unknown alignment returns before history is
            // touched.
            switch (dlg.Alignment)
            {
                case FormManualSelection.enRectangleAlign.TopLeft:
                case FormManualSelection.enRectangleAlign.TopRight:
                    calc.GetDestinationPoint(dlg.Height_m, 180);
                    var_Lat2 = calc.latitude2;
                    break;
                case FormManualSelection.enRectangleAlign.BottomLeft:
                case FormManualSelection.enRectangleAlign.BottomRight:
                    calc.GetDestinationPoint(dlg.Height_m, 0);
                    var_Lat2 = calc.latitude2;
                    break;
                case FormManualSelection.enRectangleAlign.Center:
                    calc.GetDestinationPoint(dlg.Width_m/2, 90);
                    var_Lon2 = calc.longitude2;
                    calc.GetDestinationPoint(dlg.Width_m/2, 270);
                    var_Lon = calc.longitude2;
                    calc.GetDestinationPoint(dlg.Height_m/2, 180);
                    var_Lat2 = calc.latitude2;
                    calc.GetDestinationPoint(dlg.Height_m/2, 0);
                    var_Lat = calc.latitude2;
                    break;
                default:
                    return;
            }
            // History is updated only after a rectangle has been fully computed.
            MainClass.Selection.AddSelectionHistory();

            // Passes the two opposite corners as longitude/latitude pairs. Which corner comes
            // first depends on the alignment.
            MainClass.Selection.SetSelectionRectangle(var_Lon, var_Lat, var_Lon2, var_Lat2);
        }

        private static void FillHistoryMenuItem(ToolStripMenuItem mnu, string polygon, string name)
        {
            // The Tag keeps the full area string that the history handlers compare against.
            mnu.Tag = polygon;
            if (string.IsNullOrEmpty(name))
            {
                // Unnamed entries show the first 68 characters plus "..." when longer, so a
                // 100-character area string is shown as 68 characters and "...".
                if (polygon.Length > 68)
                {
                    mnu.Text = polygon.Substring(0, 68) + "...";
                }
                else
                {
                    mnu.Text = polygon;
                }
            }
            else
            {
                mnu.Text = name;
            }
        }

        /// <summary>
        /// Add one history menu item.
        /// 
        /// Called from LoadHistoryFile() => OnShown()
        /// </summary>
        /// <param name="polygon"></param>
        internal static void AddSelectionHistoryMenuItem(string polygon, string name)
        {
            // Each history entry opens its area through mnuSelectFromHistory_Click.
            ToolStripMenuItem item = new ToolStripMenuItem();
            FillHistoryMenuItem(item, polygon, name);
            item.Click += new EventHandler(m_instance.mnuSelectFromHistory_Click);
            m_instance.MnuSelectionHistory.DropDownItems.Add(item);
        }

        private void mnuSelectFromHistory_Click(object sender, EventArgs e)
        {
            // The current selection is stored before the history entry replaces it.
            MainClass.Selection.AddSelectionHistory();

            ToolStripMenuItem item = (ToolStripMenuItem)sender;
            // When the stored string can no longer be set as a selection, the user is offered
            // removal from both the history data and the menu.
            if (!MainClass.Selection.SetSelectionArea((string)item.Tag))
            {
                if (MessageBox(Languages.TranslateText("Invalid selection, remove?"), MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    MainClass.Selection.RemoveSelectionHistory((string)item.Tag);
                    MnuSelectionHistory.DropDownItems.Remove(item);
                }
            }
        }

        private void MnuSelectionHistoryRemove_Click(object sender, EventArgs e)
        {
            // The menu entry is matched by comparing its Tag with the current selection string.
            string area = MainClass.Selection.SelectionArea2String();
            foreach (ToolStripItem it in MnuSelectionHistory.DropDownItems)
            {
                if (area == (string)it.Tag)
                {
                    MainClass.Selection.ClearSelection();
                    MainClass.Selection.RemoveSelectionHistory(area);
                    MnuSelectionHistory.DropDownItems.Remove(it);
                    // The loop stops right after the removal, because the item collection it is
                    // walking has changed.
                    break;
                }
            }
        }

        private void MnuSelectionHistoryLabel_Click(object sender, EventArgs e)
        {
            string area = MainClass.Selection.SelectionArea2String();
            string itemName = MainClass.Selection.GetHistoryName(area);
            // The box is prefilled with the name already stored for this area. Cancel stops here.
            if (InputBox("Name:", ref itemName) != DialogResult.OK)
                return;

            if (!MainClass.Selection.IsInHistory(area))
            {
                // An area not yet in history is added with the entered name.
                MainClass.Selection.AddSelectionHistory(itemName);
                return;
            }
            // Every menu entry with the same area string is renamed; the loop does not stop at the
            // first match.
            foreach (ToolStripItem it in MnuSelectionHistory.DropDownItems)
            {
                if (area == (string)it.Tag)
                {
                    MainClass.Selection.RenameSelectionHistory(area, itemName);
                    FillHistoryMenuItem((ToolStripMenuItem)it, area, itemName);
                }
            }
        }

        private void LoadPluginSettings()
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver set, loading the file does not fetch external resources that the
            // XML refers to.
            doc.XmlResolver = null;
            // A missing file leaves the document empty. No node is found, and each plugin gets its
            // own settings back unchanged.
            if (File.Exists(m_settingsFilePath))
                doc.Load(m_settingsFilePath);

            for (int i = 0; i < m_settingsPlugins.Count; i++)
            {
                string name = m_settingsPlugins[i].FileName;
                Dictionary<string, object> settings = m_settingsPlugins[i].Settings;

                if (!string.IsNullOrEmpty(name) && settings != null)
                {
                    // The plugin's element is searched anywhere in the document by its XML-encoded
                    // FileName, and the first match is used.
                    XmlNode node = doc.SelectSingleNode("//" + XmlConvert.EncodeName(name));

                    if (node != null)
                    {
                        // Load settings modified against defaults
                        string[] keys = new string[settings.Keys.Count];
                        // The keys are copied first, so the loop below does not enumerate the
                        // dictionary it is changing.
                        settings.Keys.CopyTo(keys, 0);
                        foreach (string id in keys)
                        {
                            // Looks for a child element named with the encoded key. Keys without
                            // an element keep their current value.
                            XmlElement xmlSettings = (XmlElement)node.SelectSingleNode(XmlConvert.EncodeName(id));

                            if (xmlSettings != null)
                            {
                                try
                                {
                                    // The stored text is converted according to the type of the
                                    // current value. Types not listed are left unchanged.
                                    switch (settings[id].GetType().Name)
                                    {
                                        case "String":
                                            settings[id] = xmlSettings.InnerText;
                                            break;
                                        case "String[]":
                                            // The saved value is moved to the front of the list.
                                            // For example, ["a", "b", "c"] with a saved "b"
                                            // becomes ["b", "a", "c"], and a saved value not in
                                            // the list is added at the front.
                                            List<string> strings = new List<string>((string[])settings[id]);
                                            strings.Remove(xmlSettings.InnerText); //To remove earlier position
                                            strings.Insert(0, xmlSettings.InnerText); //Because from sligthly old sessions may exits wrong position of selected icon
                                            settings[id] = strings.ToArray();
                                            break;
                                        case "Boolean":
                                            settings[id] = bool.Parse(xmlSettings.InnerText);
                                            break;
                                        case "Int32":
                                            settings[id] = int.Parse(xmlSettings.InnerText);
                                            break;
                                        // Only element 0 of the existing array is overwritten; the
                                        // rest of the array stays as it was.
                                        case "Int32[]":
                                            ((int[])settings[id])[0] = int.Parse(xmlSettings.InnerText);
                                            break;
                                        // The invariant culture makes '.' the decimal separator on
                                        // every system, the same as SavePluginSettings writes.
                                        case "Single": //Number separator hack
                                            settings[id] = float.Parse(xmlSettings.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                                            break;
                                        case "Double":
                                            settings[id] = double.Parse(xmlSettings.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                                            break;
                                        case "Font":
                                            // The invariant font string written by
                                            // SavePluginSettings is read back with the same
                                            // converter.
                                            FontConverter converter = new FontConverter();
                                            settings[id] = converter.ConvertFromInvariantString(xmlSettings.InnerText);
                                            break;
                                        case "Color":
                                            // HTML color text, as written by
                                            // ColorTranslator.ToHtml when saving.
                                            settings[id] = ColorTranslator.FromHtml(xmlSettings.InnerText);
                                            break;
                                    }
                                }
                                catch //Something goes wrong, but not crashing every run
                                { }
                            }
                        }
                    }

                    // The dictionary is assigned back through the Settings setter even when no XML
                    // node was found.
                    m_settingsPlugins[i].Settings = settings;
                }
            }
        }

        /// <summary>
        /// Builds a new document TerraIncognita/settings/&lt;plugin&gt;/&lt;key&gt; holding only
        /// values that differ from the plugin defaults. The file is then saved when needSave is
        /// true and deleted otherwise, so the defaults apply on the next start.
        /// </summary>
        private void SavePluginSettings(bool needSave)
        {
            // Create document if new settings needed
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("TerraIncognita");
            doc.AppendChild(root);
            XmlElement child1 = doc.CreateElement("settings");
            root.AppendChild(child1);
            root = child1;

            for (int i = 0; i < m_settingsPlugins.Count; i++)
            {
                string name = m_settingsPlugins[i].FileName;
                Dictionary<string, object> settings = m_settingsPlugins[i].Settings;

                if (!string.IsNullOrEmpty(name) && settings != null)
                {
                    // The defaults dictionary is used only to decide which values to skip.
                    Dictionary<string, object> defaults = m_settingsPlugins[i].GetDefaultSettings();

                    child1 = doc.CreateElement(XmlConvert.EncodeName(name));

                    foreach (KeyValuePair<string, object> s in settings)
                    {
                        XmlText node = null;
                        XmlElement child2 = doc.CreateElement(XmlConvert.EncodeName(s.Key));

                        // Save to the file only if it is modified
                        object def = defaults[s.Key];
                        // Arrays are compared by their first element only. For String[] that is
                        // the entry LoadPluginSettings moves to the front, and for Int32[] it is
                        // element 0, which is the only element it restores.
                        if (def.GetType().IsArray)
                        {
                            System.Collections.IEnumerator enumerator = ((Array)def).GetEnumerator();
                            enumerator.Reset();
                            enumerator.MoveNext();

                            def = enumerator.Current;
                        }

                        object val = s.Value;
                        if (val.GetType().IsArray)
                        {
                            System.Collections.IEnumerator enumerator = ((Array)val).GetEnumerator();
                            enumerator.Reset();
                            enumerator.MoveNext();

                            val = enumerator.Current;
                        }

                        // continue skips an unchanged value, so no empty element is written for
                        // it.
                        switch (val.GetType().Name)
                        {
                            case "String":
                                // Two strings that are equal, or both null or empty, count as
                                // unchanged.
                                if ((string)def == (string)val || string.IsNullOrEmpty((string)def) && string.IsNullOrEmpty((string)val))
                                    continue;
                                node = doc.CreateTextNode((string)val);
                                break;
                            case "Single": //Number separator hack
                            case "Double":
                                if (def.ToString() == val.ToString())
                                    continue;
                                // Numbers are written in the invariant culture, so 0.5 becomes
                                // "0.5" on every system.
                                node = doc.CreateTextNode(((IFormattable)val).ToString(null, System.Globalization.CultureInfo.InvariantCulture));
                                break;
                            case "Font":
                                if (def.ToString() == val.ToString())
                                    continue;
                                FontConverter converter = new FontConverter();
                                // Fonts are stored as an invariant converter string, read back by
                                // FontConverter.ConvertFromInvariantString.
                                node = doc.CreateTextNode(converter.ConvertToInvariantString(val));
                                break;
                            case "Color":
                                if (def.ToString() == val.ToString())
                                    continue;
                                node = doc.CreateTextNode(ColorTranslator.ToHtml((Color)val));
                                break;
                            default:
                                // Other types, such as Boolean and Int32, are compared and written
                                // through ToString.
                                if (def.ToString() == val.ToString())
                                    continue;
                                node = doc.CreateTextNode(val.ToString());
                                break;
                        }
                        child2.AppendChild(node);
                        child1.AppendChild(child2);
                        // Any value written forces the file to be saved.
                        needSave = true;
                    }
                    // Plugins with nothing changed get no element at all.
                    if (child1.ChildNodes.Count > 0)
                        root.AppendChild(child1);
                }
            }

            // Save settings file if not empty, otherwise delete it
            if (needSave)
                doc.Save(m_settingsFilePath);
            else
                File.Delete(m_settingsFilePath);
        }

        private void MnuSettings_Click(object sender, EventArgs e)
        {
            // Reloads from the file first, so the dialog starts from the stored values.
            LoadPluginSettings();

            FormSettings dlg = new FormSettings();

            for (int i = 0; i < m_settingsPlugins.Count; i++)
            {
                // One tab per plugin, titled with HumanName. The same name is used to read that
                // tab's changes back.
                dlg.AddTab(m_settingsPlugins[i].HumanName, m_settingsPlugins[i].Settings);
            }

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                bool needSave = false;
                for (int i = 0; i < m_settingsPlugins.Count; i++)
                {
                    string name = m_settingsPlugins[i].HumanName;
                    Dictionary<string, object> settings = m_settingsPlugins[i].Settings;

                    if (!string.IsNullOrEmpty(name) && settings != null)
                    {
                        Dictionary<string, object> modified = dlg.GetModified(name);
                        m_settingsPlugins[i].Settings = modified;
                        // A non-empty modified result for any plugin requests a save.
                        // SavePluginSettings also saves when any value differs from its default.
                        if (modified.Count > 0)
                            needSave = true;
                    }
                }

                // Save settings to the file
                SavePluginSettings(needSave);
            }
        }

        private void MnuLoadWaypointsTracks_Click(object sender, EventArgs e)
        {
            // Several files can be chosen at once, and the filter comes from the waypoint/track
            // code.
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.AddExtension = true;
                dlg.CheckPathExists = true;
                dlg.CheckFileExists = true;
                dlg.Filter = MainClass.WptTrack.LoadWaypointsTracksFilter;
                dlg.Multiselect = true;
                if (dlg.ShowDialog() != DialogResult.OK)
                    return;

                LoadWaypointsTracks(dlg.FileNames);
            }
        }

        /// <summary>
        /// Will call the MainClass.WptTrack to load.
        /// 
        /// Called also from OnLoad().
        /// </summary>
        public static void LoadWaypointsTracks(string[] files)
        {
            // Loading runs under the wait cursor. There is no thread check here, so callers must
            // already be on the UI thread. The tables are refreshed only if they are open.
            WaitState = true;
            MainClass.WptTrack.LoadWaypointsTracks(files);
            m_instance.showMapControl1.Invalidate();
            WaitState = false;

            if (MainClass.WptTrack.m_formWaypoints != null)
                MainClass.WptTrack.m_formWaypoints.SetData(MainClass.WptTrack.Waypoints);
            if (MainClass.WptTrack.m_formTracks != null)
                MainClass.WptTrack.m_formTracks.SetData(MainClass.WptTrack.Tracks);
        }

        private delegate void delegate_LoadWaypoints(List<Waypoint> items);

        /// <summary>
        /// Called from plugins, which reads new format waypoints from files.
        /// 
        /// Talk from other threads is allowed -> check for InvokeRequired and thunking usage.
        /// </summary>
        public static void LoadWaypoints(List<Waypoint> items)
        {
            // Off the UI thread the call is repeated through Invoke and this pass returns.
            if (m_instance.InvokeRequired)
            {
                delegate_LoadWaypoints d = new delegate_LoadWaypoints(LoadWaypoints);
                m_instance.Invoke(d, new object[] { items });
                return;
            }
            MainClass.WptTrack.LoadWaypoints(items);
            m_instance.showMapControl1.Invalidate();
            // The waypoints table, if open, is given the updated list.
            if (MainClass.WptTrack.m_formWaypoints != null)
                MainClass.WptTrack.m_formWaypoints.SetData(MainClass.WptTrack.Waypoints);
        }

        private delegate void delegate_LoadTracks(List<Track> items);
        /// <summary>
        /// Called from plugins, which reads new format tracks from files.
        /// 
        /// Talk from other threads is allowed -> check for InvokeRequired and thunking usage.
        /// </summary>
        public static void LoadTracks(List<Track> items)
        {
            // Off the UI thread the call is repeated through Invoke and this pass returns.
            if (m_instance.InvokeRequired)
            {
                delegate_LoadTracks d = new delegate_LoadTracks(LoadTracks);
                m_instance.Invoke(d, new object[] { items });
                return;
            }
            MainClass.WptTrack.LoadTracks(items);
            m_instance.showMapControl1.Invalidate();
            if (MainClass.WptTrack.m_formTracks != null)
                MainClass.WptTrack.m_formTracks.SetData(MainClass.WptTrack.Tracks);
        }

        public static List<Waypoint> GetWaypoints()
        {
            // Returns the list held by MainClass.WptTrack itself.
            return MainClass.WptTrack.Waypoints;
        }

        public static List<Track> GetTracks()
        {
            return MainClass.WptTrack.Tracks;
        }

        private void MnuSaveWaypointsTracks_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.AddExtension = true;
                dlg.CheckPathExists = true;
                dlg.Filter = MainClass.WptTrack.SaveWaypointsTracksFilter;
                if (dlg.ShowDialog() != DialogResult.OK)
                    return;

                // StoreWaypointsTracks is also public, so it can be called without the dialog.
                StoreWaypointsTracks(dlg.FileName);
            }
        }

        public static void StoreWaypointsTracks(string filename)
        {
            // Saving runs under the wait cursor.
            WaitState = true;
            MainClass.WptTrack.SaveWaypointsTracks(filename);
            WaitState = false;
        }

        private void fileToolStripMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            // Saving is enabled when the waypoint and track counts add up to more than zero.
            MnuSaveWaypointsTracks.Enabled = (MainClass.WptTrack.WaypointCount + MainClass.WptTrack.TrackCount > 0);
        }

        private void wptrkToolStripMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            // The menu states are rebuilt each time it opens. Visible and area creation need at
            // least one waypoint or track.
            MnuWptrkVisible.Checked = MainClass.WptTrack.Visible;
            MnuWaypoints.Enabled = (MainClass.WptTrack.WaypointCount > 0);
            MnuTracks.Enabled = (MainClass.WptTrack.TrackCount > 0);
            MnuWptTrkArea.Enabled = MnuWaypoints.Enabled || MnuTracks.Enabled;
            MnuWptrkVisible.Enabled = MnuWaypoints.Enabled || MnuTracks.Enabled;
            // Pasting a track needs network access, so it is disabled in offline mode.
            MnuTrkWptPasteGoogleTrack.Enabled = !Network.Offline;
        }

        private void MnuWptrkVisible_Click(object sender, EventArgs e)
        {
            // Toggles visibility of the waypoints and tracks, then redraws the map.
            MainClass.WptTrack.Visible = !MainClass.WptTrack.Visible;
            showMapControl1.Invalidate();
        }

        /// <summary>
        /// Last bounds of each table window, kept only for this run. They are empty until the
        /// window has been closed once.
        /// </summary>
        private Rectangle frmWptsPosition;
        private Rectangle frmTrksPosition;

        private void MnuWaypoints_Click(object sender, EventArgs e)
        {
            // A null reference means the table is closed, so a click opens it; otherwise the click
            // closes it.
            if (MainClass.WptTrack.m_formWaypoints == null)
            {
                FormWaypoints form = new FormWaypoints();
                MainClass.WptTrack.m_formWaypoints = form;
                form.SetData(MainClass.WptTrack.Waypoints);
                // A reopened table returns to its last bounds. StartPosition Manual makes the form
                // use those bounds.
                if (!frmWptsPosition.IsEmpty)
                {
                    form.Bounds = frmWptsPosition;
                    form.StartPosition = FormStartPosition.Manual;
                }
                form.Show(this);
                // The handlers are attached after Show and removed again in frmWpts_FormClosed.
                form.FormClosed += new System.Windows.Forms.FormClosedEventHandler(frmWpts_FormClosed);
                form.InvalidateParent += new EventHandler(frmWptsTrks_InvalidateParent);
                MnuWaypoints.Checked = true;
            }
            else
            {
                // Closing the table fires frmWpts_FormClosed, which clears the reference and the
                // check mark.
                MainClass.WptTrack.m_formWaypoints.Close();
            }
        }

        void frmWptsTrks_InvalidateParent(object sender, System.EventArgs e)
        {
            // Edits in a table ask for a map repaint through this handler.
            showMapControl1.Invalidate();
        }

        void frmWpts_FormClosed(object sender, FormClosedEventArgs e)
        {
            FormWaypoints form = MainClass.WptTrack.m_formWaypoints;
            // When the table is maximized or minimized, RestoreBounds is kept, so it reopens at
            // normal size.
            if (form.WindowState == FormWindowState.Normal)
            {
                frmWptsPosition = form.Bounds;
            }
            else
            {
                frmWptsPosition = form.RestoreBounds;
            }
            form.FormClosed -= new FormClosedEventHandler(frmWpts_FormClosed);
            form.InvalidateParent -= new EventHandler(frmWptsTrks_InvalidateParent);
            // Clearing the reference lets the next click create a new table. It also stops the
            // load methods from refreshing a closed one.
            MainClass.WptTrack.m_formWaypoints = null;
            MnuWaypoints.Checked = false;
        }

        private void MnuTracks_Click(object sender, EventArgs e)
        {
            // Same toggle logic as the waypoints table, applied to the tracks table.
            if (MainClass.WptTrack.m_formTracks == null)
            {
                FormTracks form = new FormTracks();
                MainClass.WptTrack.m_formTracks = form;
                form.SetData(MainClass.WptTrack.Tracks);
                if (!frmTrksPosition.IsEmpty)
                {
                    form.Bounds = frmTrksPosition;
                    form.StartPosition = FormStartPosition.Manual;
                }
                form.Show(this);
                form.FormClosed += new System.Windows.Forms.FormClosedEventHandler(frmTrks_FormClosed);
                form.InvalidateParent += new EventHandler(frmWptsTrks_InvalidateParent);
                MnuTracks.Checked = true;
                return;
            }

            MainClass.WptTrack.m_formTracks.Close();
        }

        void frmTrks_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Same bookkeeping as frmWpts_FormClosed, for the tracks table.
            FormTracks form = MainClass.WptTrack.m_formTracks;
            if (form.WindowState == FormWindowState.Normal)
            {
                frmTrksPosition = form.Bounds;
            }
            else
            {
                frmTrksPosition = form.RestoreBounds;
            }
            form.FormClosed -= new FormClosedEventHandler(frmTrks_FormClosed);
            form.InvalidateParent -= new EventHandler(frmWptsTrks_InvalidateParent);
            MainClass.WptTrack.m_formTracks = null;
            MnuTracks.Checked = false;
        }

        private void MnuWptTrkArea_Click(object sender, EventArgs e)
        {
            // The perimeter prompt starts from the stored value. Cancel or non-numeric input does
            // nothing, and values below 100 m are raised to 100, so "50" gives 100.
            int selection = Properties.Settings.Default.areaperimeter;
            string defSel = selection.ToString();
            if (InputBox("Area perimeter (m):", ref defSel) == DialogResult.OK)
            {
                if (int.TryParse(defSel, out selection))
                {
                    if (selection < 100)
                        selection = 100;
                    // The new perimeter is kept in Settings.Default and written to disk by Save in
                    // OnClosed.
                    Properties.Settings.Default.areaperimeter = selection;
                    MainClass.Selection.AddSelectionHistory();

                    MainClass.Instance.CreateSelectionWptTrk(selection);
                }
            }
        }

        private void MnuTrkWptPasteGoogleTrack_Click(object sender, EventArgs e)
        {
            string url = (string)Clipboard.GetDataObject().GetData(DataFormats.Text, true);
            // Clipboard text must be an http or https maps link that contains both the start and
            // destination parameters; otherwise nothing happens.
            if (string.IsNullOrEmpty(url) ||
               !(url.StartsWith("http://maps.google.") || url.StartsWith("https://maps.google.")) ||
               !(url.Contains("saddr=") && url.Contains("daddr=")))
                return;

            string html = Network.DownloadHtml(url, null);
            // An empty download, for example a failed request, stops here.
            if (string.IsNullOrEmpty(html))
                return;

            // Google html track is stored as Javascript in the page
            int pos = html.IndexOf("window.gHomeVPage=");
            // Without the marker text nothing is loaded. Otherwise the page from the marker onward
            // is passed to the track parser.
            if (pos < 0)
                return;

            html = html.Substring(pos);

            MainClass.WptTrack.LoadGoogleMapsTrack(html);

            if (MainClass.WptTrack.m_formTracks != null)
                MainClass.WptTrack.m_formTracks.SetData(MainClass.WptTrack.Tracks);

            InvalidateMapControl();
        }

        private void MnuClearCacheAll_Click(object sender, EventArgs e)
        {
            // An empty folder name is passed for the whole cache.
            CachedFiles.DeleteCache(string.Empty);
        }

        private void MnuClearCacheMapGroup_Click(object sender, EventArgs e)
        {
            string folder = null;
            // Walks up to the topmost non-empty ancestor of the current map's cache folder. For
            // example, "a/b/c" goes to "a/b" and then "a", and the empty parent of "a" ends the
            // loop, so "a" is deleted.
            for (string path = MainClass.Instance.MapSource.CacheFolder;
                     !string.IsNullOrEmpty(path);
                     path = System.IO.Path.GetDirectoryName(path))
            {
                folder = path;
            }
            CachedFiles.DeleteCache(folder);
        }

        private void MnuClearCacheCurrentMap_Click(object sender, EventArgs e)
        {
            // Deletes only the current map's own cache folder.
            CachedFiles.DeleteCache(MainClass.Instance.MapSource.CacheFolder);
        }

        private void MnuSaveMap_DropDownOpening(object sender, EventArgs e)
        {
            // Disable plugin entry when is impossible for it to save the current map
            for (int i = 0; i < MnuSaveMap.DropDownItems.Count; i++)
            {
                // Each entry is first enabled again, so the state from the previous opening does
                // not carry over.
                MnuSaveMap.DropDownItems[i].Enabled = true;

                IMapSavePlugin plugin = (IMapSavePlugin)MnuSaveMap.DropDownItems[i].Tag;
                // Projections used by the current map. When they are null, or a plugin does not
                // allow them, that plugin's entry is disabled.
                string[] projections = MainClass.Instance.UsedProjections;

                if (projections == null || !plugin.CheckAllowedProjections(projections))
                {
                    MnuSaveMap.DropDownItems[i].Enabled = false;
                }
            }
        }

        /// <summary>
        /// Adds or removes plugins for devices: GPS, Replay, Tracking, ...
        /// </summary>
        private void MnuDevice_DropDownOpening(object sender, EventArgs e)
        {
            // Devices that are active when the menu opens.
            List<IDevicePlugin> active = new List<IDevicePlugin>();

            foreach (IDevicePlugin device in Devices.Plugins)
            {
                if (device.IsActive)
                {
                    active.Add(device);
                }
            }

            int n;
            // The menu is rebuilt until the active count stops changing. A device whose GetMenu
            // throws is dropped and the loop runs again, so with two active devices where one
            // fails, the second pass shows the single-device layout.
            do
            {
                n = active.Count;
                MnuDevice.DropDownItems.Clear();

                if (active.Count == 0)
                {
                    // With no active device, every device is listed as a checkable item, enabled
                    // according to its IsEnabled.
                    foreach (IDevicePlugin device in Devices.Plugins)
                    {
                        ToolStripMenuItem item = new ToolStripMenuItem(Languages.TranslateText(device.Name));
                        item.Enabled = device.IsEnabled;
                        item.Tag = device;
                        item.CheckOnClick = true;
                        item.Click += new EventHandler(DeviceItem_Click);
                        MnuDevice.DropDownItems.Add(item);
                    }
                    MnuDevice.Text = Languages.TranslateText("Device");
                }
                else if (active.Count == 1)
                {
                    // With one active device, its own menu items go directly into the Device menu
                    // and the menu takes its name.
                    IDevicePlugin device = active[0];
                    try
                    {
                        MnuDevice.DropDownItems.AddRange(device.GetMenu());
                        MnuDevice.Text = Languages.TranslateText(device.Name);
                        Languages.TranslateToolstrip(MnuDevice.DropDownItems);
                    }
                    catch (Exception)
                    {
                        active.Remove(device);
                    }
                }
                else
                {
                    // With several active devices, each gets a submenu. If one fails, it is
                    // removed and the loop breaks, because the list being walked has changed; the
                    // outer loop then rebuilds.
                    foreach (IDevicePlugin device in active)
                    {
                        ToolStripMenuItem item = new ToolStripMenuItem(Languages.TranslateText(device.Name));
                        try
                        {
                            item.DropDownItems.AddRange(device.GetMenu());
                            MnuDevice.DropDownItems.Add(item);
                            MnuDevice.Text = Languages.TranslateText("Device");
                            Languages.TranslateToolstrip(item.DropDownItems);
                        }
                        catch (Exception)
                        {
                            active.Remove(device);
                            break;
                        }
                    }
                }

            } while (active.Count != n);
        }

        /// <summary>
        /// Devices whose ActiveChanged event is already handled, so the handler is attached at most
        /// once per device.
        /// </summary>
        private List<IDevicePlugin> m_deviceEvents = new List<IDevicePlugin>();

        /// <summary>
        /// Adds or removes devices plugins according menu item selection (which item is checked)
        /// </summary>
        private void DeviceItem_Click(object sender, EventArgs e)
        {
            // Items built for multiple devices carry no device Tag and are ignored here.
            IDevicePlugin device = ((ToolStripMenuItem)sender).Tag as IDevicePlugin;
            if (device == null)
                return;

            // Requests the item's checked state. The device may refuse, which the comparison below
            // detects.
            device.IsActive = ((ToolStripMenuItem)sender).Checked;

            if (!m_deviceEvents.Contains(device))
            {
                device.ActiveChanged += new EventHandler(device_ActiveChanged);
                m_deviceEvents.Add(device);
            }

            // When the device accepted the state, the menu is rebuilt and reopened, so its own
            // menu, or the device list again, appears right away. A refusal leaves the menu as it
            // is.
            if (device.IsActive == ((ToolStripMenuItem)sender).Checked)
            {
                MnuDevice_DropDownOpening(MnuDevice, null);
                MnuDevice.ShowDropDown();
            }
        }

        private void device_ActiveChanged(object sender, EventArgs e)
        {
            // The Device menu title follows the device's state: its name when active, the generic
            // title otherwise.
            if (((IDevicePlugin)sender).IsActive)
            {
                MnuDevice.Text = Languages.TranslateText(((IDevicePlugin)sender).Name);
            }
            else
            {
                MnuDevice.Text = Languages.TranslateText("Device");
            }
        }

        private void MnuAddWaypoint_Click(object sender, EventArgs e)
        {
            // A new waypoint at the current center, stamped with the current time and visible.
            // Nothing happens when there is no center.
            EarthPosition pos = MainClass.Instance.PositionCenter;
            if (pos == null)
                return;

            Waypoint wpt = new Waypoint(pos);
            wpt.timestamp = DateTime.Now;
            wpt.visible = true;

            FormWptDetail.Open(this, wpt);
            FormWptDetail.Instance.ClosedOK += new EventHandler(FormWptDetail_ClosedOK);
        }

        private void FormWptDetail_ClosedOK(object sender, EventArgs e)
        {
            // The dialog's waypoint is loaded as a one-item list through LoadWaypoints, which also
            // redraws the map and refreshes the table.
            LoadWaypoints(new List<Waypoint> { FormWptDetail.Waypoint });
        }

        private void MnuAddWaypointsOnClick_Click(object sender, EventArgs e)
        {
            // A non-null MultiAddWaypoint object turns the mode on and null turns it off.
            MnuAddWaypointsOnClick.Checked = !MnuAddWaypointsOnClick.Checked;
            if (MnuAddWaypointsOnClick.Checked)
            {
                MainClass.WptTrack.m_multiAddWaypoint = new MultiAddWaypoint();
            }
            else
            {
                MainClass.WptTrack.m_multiAddWaypoint = null;
            }
        }

        public void SetMapViewContrast(float value, float midLevel)
        {
            // Passes the contrast values straight on to the map control.
            showMapControl1.SetContrast(value, midLevel);
        }

        protected override void OnDragEnter(DragEventArgs drgevent)
        {
            // The drop is accepted only for file lists from sources that allow copy or move.
            base.OnDragEnter(drgevent);

            // Allow drag and drop of files to the main form, the drag and drop is handled in OnDragDrop()
            if ((drgevent.Data.GetDataPresent(DataFormats.FileDrop)) &&
                (drgevent.AllowedEffect & (DragDropEffects.Copy | DragDropEffects.Move)) != 0)
            {
                // Dropped file is always copied and not dragged away
                drgevent.Effect = DragDropEffects.Copy;
            }
        }

        protected override void OnDragDrop(DragEventArgs drgevent)
        {
            // Dropped files go only to waypoint/track loading, unlike a single command-line path,
            // which is also offered as a map file.
            base.OnDragDrop(drgevent);

            string[] files = drgevent.Data.GetData(DataFormats.FileDrop) as string[];

            if (files != null)
                LoadWaypointsTracks(files);
        }

        /// <summary>
        /// Access to map tacking device replay, but can be preferably used also for interaction with external file watching daemon.
        /// Or may be needed for *future* external program controlling possibility
        /// </summary>
        /// <param name="name">plugin name</param>
        /// <param name="position">position</param>
        /// <param name="symbol">symbol</param>
        public static void GpsLivePosition(string name, EarthPosition position, string symbol)
        {
            // Forwards a live device position to the core without a thread check.
            MainClass.Instance.SetLivePosition(name, position, symbol);
        }

        public static void GpsReplayPosition(string name, string label, EarthPosition position, string symbol)
        {
            // Forwards a replayed position and its label to the core.
            MainClass.Instance.SetReplayPosition(name, label, position, symbol);
        }

        // select grid size from menu
        private void CreateGridMenu()
        {
            // positive values are meters, negative values are degrees
            var degreesOptions = new Dictionary<string, double>
            {
                // meters
                { "10 yd", 9.144 },
                { "10 m", 10 },
                { "100 yd", 91.44 },
                { "100 m", 100 },
                { "1000 yd", 914.4 },
                { "1 km", 1000 },
                { "1 mi", 1609.344 },
                { "10 km", 10000 },
                { "10 mi", 16093.44 },
                { "100 km", 100000 },
                { "100 mi", 160934.4 },
                // degrees
                { "1 sec", -1.0 / 60.0 / 60.0 },
                { "10 sec", -1.0 / 60.0 / 6.0 },
                { "30 sec", -1.0 / 60.0 / 2.0 },
                { "1 min", -1.0 / 60.0 },
                { "10 min", -1.0 / 6.0 },
                { "30 min", -1.0 / 2.0 },
                { "1 deg", -1.0 }
            };

            // add handlers for non-menu values
            this.StsGridNoGrid.Click += GridItem_Click;
            // The no-grid item has no Tag, so GridItem_Click clears both grid sizes for it. The
            // datum items carry the datum name as a string Tag.
            this.StsGridWgs84.Click += StsGridMapDatum_Click;
            this.StsGridS42.Click += StsGridMapDatum_Click;

            // Positive values are metres and go under the UTM submenu; negative values are degrees
            // and go under the global submenu. For example, "1 mi" is 1609.344 m and "10 sec" is
            // -1/360, about -0.00278 degrees. Each value is stored in the item's Tag.
            foreach (var item in degreesOptions)
            {
                var item2 = new System.Windows.Forms.ToolStripMenuItem(item.Key);
                item2.Click += GridItem_Click;
                item2.Tag = item.Value;

                if (item.Value > 0)
                {
                    this.StsGridUTM.DropDownItems.Add(item2);
                }
                else
                {
                    this.StsGridGlobal.DropDownItems.Add(item2);
                }
            }
        }

        private void StsGridMapDatum_Click(object sender, EventArgs e)
        {
            var item = sender as System.Windows.Forms.ToolStripMenuItem;
            if (item == null)
                return;

            // The item's Tag string becomes the map datum, and the map is redrawn.
            showMapControl1.MapDatum = (string)item.Tag;
            showMapControl1.Invalidate();
        }

        private void GridItem_Click(object sender, EventArgs e)
        {
            var item = sender as System.Windows.Forms.ToolStripMenuItem;
            if (item == null)
                return;

            // Both sizes are reset, then only one is set, chosen by the sign of the Tag. For
            // example, "100 m" sets metres to 100, and "30 min" (-0.5) sets degrees to 0.5.
            showMapControl1.gridSizeDegrees = 0;
            showMapControl1.gridSizeMeters = 0;
            if ((item.Tag != null) && (item.Tag is double))
            {
                double val = (double)item.Tag;
                if (val > 0)
                {
                    showMapControl1.gridSizeMeters = (float)val;
                }
                else
                {
                    showMapControl1.gridSizeDegrees = (float)(-val);
                }
            }

            // The grid button shows the chosen size, or "no grid".
            this.StsGrid.Text = item.Text;
            showMapControl1.Invalidate();
        }

        private void StsGridMapDatum_DropDownOpening(object sender, EventArgs e)
        {
            foreach (System.Windows.Forms.ToolStripMenuItem item in this.StsGridMapDatum.DropDownItems)
            {
                // When the datum submenu opens, only the item whose Tag equals the map control's
                // current datum is checked.
                item.Checked = (string)item.Tag == showMapControl1.MapDatum;
            }
        }

        /// <summary>
        /// Inicializuje nabídku naposledy otevřených map.
        /// </summary>
        private void LoadRecentFilesList()
        {
            // A missing or unreadable file leaves the recent maps menu empty.
            System.IO.StreamReader reader;
            try
            {
                reader = new System.IO.StreamReader(m_RecentFilesFilePath);
            }
            catch
            {
                return;
            }

            List<string> x = new List<string>();
            try
            {
                // Duplicates keep only their last position, so lines A, B, A, C give [B, A, C].
                while (!reader.EndOfStream)
                {
                    string s = reader.ReadLine();
                    if (x.Contains(s))
                        x.Remove(s);

                    x.Add(s);
                }
            }
            finally
            {
                reader.Close();
            }

            // Newest entries come first and the loop stops once five items exist, so [B, A, C]
            // becomes C, A, B in the menu.
            for (int i = x.Count - 1; i >= 0; i--)
            {
                string s = x[i];
                ToolStripMenuItem newitem = new ToolStripMenuItem(System.IO.Path.GetFileName(s));
                // The full path is the item Name, which AddRecentFile looks up by key, and the
                // tooltip, which MnuRecentMaps_Click opens.
                newitem.Name = s;
                newitem.ToolTipText = s;
                newitem.Click += new EventHandler(MnuRecentMaps_Click);
                MnuRecentMaps.DropDownItems.Add(newitem);

                if (MnuRecentMaps.DropDownItems.Count > 4)
                    break;
            }
        }

        private void MnuRecentMaps_Click(object sender, EventArgs e)
        {
            // The full path is taken from the tooltip.
            OpenMapFile(((ToolStripMenuItem)sender).ToolTipText);
        }

        /// <summary>
        /// Přidá mapu do nabídky a souboru naposledy otevřených map.
        /// </summary>
        /// <param name="filename"></param>
        private void AddRecentFile(string filename)
        {
            bool isInFile = false;
            List<string> x = new List<string>();
            System.IO.StreamReader reader = null;

            try
            {
                // Reads the file, keeping the other lines and noting whether the path is already
                // listed. A missing file leaves the list empty.
                reader = new System.IO.StreamReader(m_RecentFilesFilePath);
                while (!reader.EndOfStream)
                {
                    string s = reader.ReadLine();
                    if (s == filename)
                        isInFile = true;
                    else
                        x.Add(s);
                }
            }
            catch
            {
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }

            // In the menu, any existing entry for the path is removed, a fifth item is dropped,
            // and the new entry is inserted at the top, so the menu holds at most five.
            if (MnuRecentMaps.DropDownItems.ContainsKey(filename))
                MnuRecentMaps.DropDownItems.RemoveByKey(filename);

            if (MnuRecentMaps.DropDownItems.Count > 4)
                MnuRecentMaps.DropDownItems.RemoveAt(4);

            ToolStripMenuItem newitem = new ToolStripMenuItem(System.IO.Path.GetFileName(filename));
            newitem.Name = filename;
            newitem.ToolTipText = filename;
            newitem.Click += new EventHandler(MnuRecentMaps_Click);
            MnuRecentMaps.DropDownItems.Insert(0, newitem);

            // When the path was not listed, append mode adds one line and creates the file if
            // needed. When it was listed, the file is rewritten with the other lines and the path
            // last, keeping the oldest-first order that LoadRecentFilesList expects.
            System.IO.StreamWriter writer = new System.IO.StreamWriter(m_RecentFilesFilePath, !isInFile);
            if (isInFile)
            {
                foreach (string s in x)
                    writer.WriteLine(s);
            }
            writer.WriteLine(filename);
            writer.Close();
        }

        private void MnuOpenMap_Click(object sender, EventArgs e)
        {
            List<IMapFileSourcePlugin> items = new List<IMapFileSourcePlugin>();
            // Filter order is All files, then one entry per file plugin in FilePlugins order.
            string filter = "All files (*.*)|*.*";

            foreach (IMapSourcePlugin plugin in MapSource.FilePlugins)
            {
                items.Add((IMapFileSourcePlugin)plugin);
                filter += "|" + ((IMapFileSourcePlugin)plugin).FileFilter;
            }

            string filename = null;
            IMapFileSourcePlugin matched = null;

            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.AddExtension = true;
                dlg.CheckPathExists = true;
                dlg.CheckFileExists = true;
                dlg.Filter = filter;
                dlg.FilterIndex = 1;

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    filename = dlg.FileName;
                    // FilterIndex is 1-based and 1 means All files, so index 3 picks items[1].
                    // This works only if each FileFilter is a single description|pattern pair.
                    if (dlg.FilterIndex > 1)
                    {
                        // Match the correct plugin by selected filter
                        matched = items[dlg.FilterIndex - 2];
                    }
                }
            }

            if (filename != null)
            {
                // Open the file and match the correct plugin first
                if (matched == null || !OpenMapFile(matched, filename))
                {
                    OpenMapFile(filename);
                }
            }
        }

        /// <summary>
        /// Automaticky otevře a vybere mapu v souboru.
        /// </summary>
        /// <param name="filename"></param>
        private void OpenMapFile(string filename)
        {
            // Select the right plugin according the filename
            foreach (IMapSourcePlugin plugin in MapSource.FilePlugins)
            {
                // The first plugin that opens the file wins. If none does, nothing happens and no
                // message is shown.
                if (OpenMapFile((IMapFileSourcePlugin)plugin, filename))
                    break;
            }
        }

        /// <summary>
        /// Ověří možnost otevření a otevře mapu v souboru.
        /// </summary>
        /// <param name="filename"></param>
        private bool OpenMapFile(IMapFileSourcePlugin plugin, string filename)
        {
            // Only plugins that recognize the file go further. If the same file is already loaded,
            // the view just switches to it; a different file first unloads the plugin's current
            // map.
            if (plugin.IsMyFile(filename))
            {
                // This file may be loaded
                if (MainClass.Instance.IsStartedMapSource(plugin))
                {
                    // Map is already loaded
                    if (plugin.FilenameFullPath == filename)
                    {
                        // Map could only change
                        MapSourceChanged(plugin);
                        return true;
                    }
                    else
                    {
                        // Unload the map
                        plugin.Finish();
                    }
                }

                // On success the plugin is registered and becomes the current map. On failure
                // false is returned, so the caller can try another plugin.
                if (plugin.StartWithFile(filename))
                {
                    MainClass.Instance.AddStartedMapSource(plugin);
                    // Switch the map as parsing was successful
                    MapSourceChanged(plugin);
                    return true;
                }
            }
            return false;
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Container for designer components, disposed together with the form.
        /// </summary>
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-built menus and status strip. The clear-cache item starts as the only Map
        /// source entry and OnShown keeps it last. The datum item Tags match the map control's
        /// default "WGS 84", so that item shows as checked at first.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FormMainUI));
            menuStrip1 = new MenuStrip();
            fileToolStripMenuItem = new ToolStripMenuItem();
            MnuOpenMap = new ToolStripMenuItem();
            MnuRecentMaps = new ToolStripMenuItem();
            MnuSaveMap = new ToolStripMenuItem();
            MnuStopSave = new ToolStripMenuItem();
            MnuLoadWaypointsTracks = new ToolStripMenuItem();
            MnuSaveWaypointsTracks = new ToolStripMenuItem();
            MnuSettings = new ToolStripMenuItem();
            MnuExit = new ToolStripMenuItem();
            MnuMapSource = new ToolStripMenuItem();
            MnuClearCacheRoot = new ToolStripMenuItem();
            MnuClearCacheCurrentMap = new ToolStripMenuItem();
            MnuClearCacheMapGroup = new ToolStripMenuItem();
            MnuClearCacheAll = new ToolStripMenuItem();
            MnuZoomLevels = new ToolStripMenuItem();
            selectionToolStripMenuItem = new ToolStripMenuItem();
            MnuSelectionRectangle = new ToolStripMenuItem();
            MnuSelectionPolygon = new ToolStripMenuItem();
            MnuSelectionEnterValues = new ToolStripMenuItem();
            MnuSelectionClear = new ToolStripMenuItem();
            MnuSelectionAll = new ToolStripMenuItem();
            toolStripSeparator2 = new ToolStripSeparator();
            MnuSelection2Clipboard = new ToolStripMenuItem();
            MnuSelectionPaste = new ToolStripMenuItem();
            toolStripSeparator1 = new ToolStripSeparator();
            MnuSelectionHistory = new ToolStripMenuItem();
            MnuSelectionHistoryRemove = new ToolStripMenuItem();
            MnuSelectionHistoryLabel = new ToolStripMenuItem();
            gotoToolStripMenuItem = new ToolStripMenuItem();
            MnuGotoPosition = new ToolStripMenuItem();
            MnuGotoGlink = new ToolStripMenuItem();
            MnuGotoPasteLatLon = new ToolStripMenuItem();
            wptrkToolStripMenuItem = new ToolStripMenuItem();
            MnuWptrkVisible = new ToolStripMenuItem();
            MnuWaypoints = new ToolStripMenuItem();
            MnuTracks = new ToolStripMenuItem();
            MnuWptTrkArea = new ToolStripMenuItem();
            MnuTrkWptPasteGoogleTrack = new ToolStripMenuItem();
            MnuAddWaypoint = new ToolStripMenuItem();
            MnuAddWaypointsOnClick = new ToolStripMenuItem();
            MnuDevice = new ToolStripMenuItem();
            helpToolStripMenuItem = new ToolStripMenuItem();
            MnuHelpHelp = new ToolStripMenuItem();
            MnuHelpAbout = new ToolStripMenuItem();
            statusStrip1 = new StatusStrip();
            StsTextBar = new ToolStripStatusLabel();
            StsLatLonBar = new ToolStripStatusLabel();
            StsProgressBar = new ToolStripProgressBar();
            StsGrid = new ToolStripDropDownButton();
            StsGridUTM = new ToolStripMenuItem();
            StsGridGlobal = new ToolStripMenuItem();
            StsGridNoGrid = new ToolStripMenuItem();
            StsGridMapDatum = new ToolStripMenuItem();
            StsGridWgs84 = new ToolStripMenuItem();
            StsGridS42 = new ToolStripMenuItem();
            showMapControl1 = new ButtonsControl();
            toolStripSeparator3 = new ToolStripSeparator();
            toolStripSeparator4 = new ToolStripSeparator();
            menuStrip1.SuspendLayout();
            statusStrip1.SuspendLayout();
            SuspendLayout();
            // 
            // menuStrip1
            // 
            menuStrip1.Items.AddRange(new ToolStripItem[] { fileToolStripMenuItem, MnuMapSource, MnuZoomLevels, selectionToolStripMenuItem, gotoToolStripMenuItem, wptrkToolStripMenuItem, MnuDevice, helpToolStripMenuItem });
            menuStrip1.Location = new Point(0, 0);
            menuStrip1.Name = "menuStrip1";
            menuStrip1.Size = new Size(624, 24);
            menuStrip1.TabIndex = 0;
            menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { MnuLoadWaypointsTracks, MnuSaveWaypointsTracks, toolStripSeparator3, MnuOpenMap, MnuRecentMaps, MnuSaveMap, MnuStopSave, toolStripSeparator4, MnuSettings, MnuExit });
            fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            fileToolStripMenuItem.Size = new Size(35, 20);
            fileToolStripMenuItem.Text = "File";
            fileToolStripMenuItem.DropDownOpening += new EventHandler(fileToolStripMenuItem_DropDownOpening);
            // 
            // MnuOpenMap
            // 
            MnuOpenMap.Name = "MnuOpenMap";
            MnuOpenMap.Size = new Size(234, 22);
            MnuOpenMap.Text = "Open map";
            MnuOpenMap.Click += new EventHandler(MnuOpenMap_Click);
            // 
            // MnuRecentMaps
            // 
            MnuRecentMaps.Name = "MnuRecentMaps";
            MnuRecentMaps.Size = new Size(234, 22);
            MnuRecentMaps.Text = "Recent maps";
            // 
            // MnuSaveMap
            // 
            MnuSaveMap.Name = "MnuSaveMap";
            MnuSaveMap.Size = new Size(234, 22);
            MnuSaveMap.Text = "Save map";
            MnuSaveMap.DropDownOpening += new EventHandler(MnuSaveMap_DropDownOpening);
            // 
            // MnuStopSave
            // 
            MnuStopSave.Name = "MnuStopSave";
            MnuStopSave.Size = new Size(234, 22);
            MnuStopSave.Text = "Stop saving map";
            MnuStopSave.Click += new EventHandler(MnuStopSave_Click);
            // 
            // MnuLoadWaypointsTracks
            // 
            MnuLoadWaypointsTracks.Name = "MnuLoadWaypointsTracks";
            MnuLoadWaypointsTracks.Size = new Size(234, 22);
            MnuLoadWaypointsTracks.Text = "Load waypoints, tracks, routes";
            MnuLoadWaypointsTracks.Click += new EventHandler(MnuLoadWaypointsTracks_Click);
            // 
            // MnuSaveWaypointsTracks
            // 
            MnuSaveWaypointsTracks.Name = "MnuSaveWaypointsTracks";
            MnuSaveWaypointsTracks.Size = new Size(234, 22);
            MnuSaveWaypointsTracks.Text = "Save waypoints and tracks";
            MnuSaveWaypointsTracks.Click += new EventHandler(MnuSaveWaypointsTracks_Click);
            // 
            // MnuSettings
            // 
            MnuSettings.Name = "MnuSettings";
            MnuSettings.Size = new Size(234, 22);
            MnuSettings.Text = "Settings";
            MnuSettings.Click += new EventHandler(MnuSettings_Click);
            // 
            // MnuExit
            // 
            MnuExit.Name = "MnuExit";
            MnuExit.Size = new Size(234, 22);
            MnuExit.Text = "Exit";
            MnuExit.Click += new EventHandler(MnuExit_Click);
            // 
            // MnuMapSource
            // 
            MnuMapSource.DropDownItems.AddRange(new ToolStripItem[] { MnuClearCacheRoot });
            MnuMapSource.Name = "MnuMapSource";
            MnuMapSource.Size = new Size(74, 20);
            MnuMapSource.Text = "Map source";
            // 
            // MnuClearCacheRoot
            // 
            MnuClearCacheRoot.DropDownItems.AddRange(new ToolStripItem[] { MnuClearCacheCurrentMap, MnuClearCacheMapGroup, MnuClearCacheAll });
            MnuClearCacheRoot.Name = "MnuClearCacheRoot";
            MnuClearCacheRoot.Size = new Size(152, 22);
            MnuClearCacheRoot.Text = "Clear cache";
            // 
            // MnuClearCacheCurrentMap
            // 
            MnuClearCacheCurrentMap.Name = "MnuClearCacheCurrentMap";
            MnuClearCacheCurrentMap.Size = new Size(204, 22);
            MnuClearCacheCurrentMap.Text = "Current map";
            MnuClearCacheCurrentMap.Click += new EventHandler(MnuClearCacheCurrentMap_Click);
            // 
            // MnuClearCacheMapGroup
            // 
            MnuClearCacheMapGroup.Name = "MnuClearCacheMapGroup";
            MnuClearCacheMapGroup.Size = new Size(204, 22);
            MnuClearCacheMapGroup.Text = "Maps from current group";
            MnuClearCacheMapGroup.Click += new EventHandler(MnuClearCacheMapGroup_Click);
            // 
            // MnuClearCacheAll
            // 
            MnuClearCacheAll.Name = "MnuClearCacheAll";
            MnuClearCacheAll.Size = new Size(204, 22);
            MnuClearCacheAll.Text = "All";
            MnuClearCacheAll.Click += new EventHandler(MnuClearCacheAll_Click);
            // 
            // MnuZoomLevels
            // 
            MnuZoomLevels.Name = "MnuZoomLevels";
            MnuZoomLevels.Size = new Size(75, 20);
            MnuZoomLevels.Text = "Zoom levels";
            // 
            // selectionToolStripMenuItem
            // 
            selectionToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { MnuSelectionRectangle, MnuSelectionPolygon, MnuSelectionEnterValues, MnuSelectionClear, MnuSelectionAll, toolStripSeparator2, MnuSelection2Clipboard, MnuSelectionPaste, toolStripSeparator1, MnuSelectionHistory, MnuSelectionHistoryRemove, MnuSelectionHistoryLabel });
            selectionToolStripMenuItem.Name = "selectionToolStripMenuItem";
            selectionToolStripMenuItem.Size = new Size(62, 20);
            selectionToolStripMenuItem.Text = "Selection";
            selectionToolStripMenuItem.DropDownOpening += new EventHandler(selectionToolStripMenuItem_DropDownOpening);
            // 
            // MnuSelectionRectangle
            // 
            MnuSelectionRectangle.Name = "MnuSelectionRectangle";
            MnuSelectionRectangle.Size = new Size(191, 22);
            MnuSelectionRectangle.Text = "Rectangle selection";
            MnuSelectionRectangle.Click += new EventHandler(MnuSelectionRectangle_Click);
            // 
            // MnuSelectionPolygon
            // 
            MnuSelectionPolygon.Name = "MnuSelectionPolygon";
            MnuSelectionPolygon.Size = new Size(191, 22);
            MnuSelectionPolygon.Text = "Polygon selection";
            MnuSelectionPolygon.Click += new EventHandler(MnuSelectionPolygon_Click);
            // 
            // MnuSelectionEnterValues
            // 
            MnuSelectionEnterValues.Name = "MnuSelectionEnterValues";
            MnuSelectionEnterValues.Size = new Size(191, 22);
            MnuSelectionEnterValues.Text = "Enter values";
            MnuSelectionEnterValues.Click += new EventHandler(MnuSelectionEnterValues_Click);
            // 
            // MnuSelectionClear
            // 
            MnuSelectionClear.Name = "MnuSelectionClear";
            MnuSelectionClear.Size = new Size(191, 22);
            MnuSelectionClear.Text = "Clear";
            MnuSelectionClear.Click += new EventHandler(MnuSelectionClear_Click);
            // 
            // MnuSelectionAll
            // 
            MnuSelectionAll.Name = "MnuSelectionAll";
            MnuSelectionAll.Size = new Size(191, 22);
            MnuSelectionAll.Text = "Select all";
            MnuSelectionAll.Click += new EventHandler(MnuSelectionAll_Click);
            // 
            // toolStripSeparator2
            // 
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new Size(188, 6);
            // 
            // MnuSelection2Clipboard
            // 
            MnuSelection2Clipboard.Name = "MnuSelection2Clipboard";
            MnuSelection2Clipboard.Size = new Size(191, 22);
            MnuSelection2Clipboard.Text = "Copy to clipboard";
            MnuSelection2Clipboard.Click += new EventHandler(MnuSelection2Clipboard_Click);
            // 
            // MnuSelectionPaste
            // 
            MnuSelectionPaste.Name = "MnuSelectionPaste";
            MnuSelectionPaste.Size = new Size(191, 22);
            MnuSelectionPaste.Text = "Paste from clipboard";
            MnuSelectionPaste.Click += new EventHandler(MnuSelectionPaste_Click);
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(188, 6);
            // 
            // MnuSelectionHistory
            // 
            MnuSelectionHistory.Name = "MnuSelectionHistory";
            MnuSelectionHistory.Size = new Size(191, 22);
            MnuSelectionHistory.Text = "History";
            // 
            // MnuSelectionHistoryRemove
            // 
            MnuSelectionHistoryRemove.Name = "MnuSelectionHistoryRemove";
            MnuSelectionHistoryRemove.Size = new Size(191, 22);
            MnuSelectionHistoryRemove.Text = "Remove from history";
            MnuSelectionHistoryRemove.Click += new EventHandler(MnuSelectionHistoryRemove_Click);
            // 
            // MnuSelectionHistoryLabel
            // 
            MnuSelectionHistoryLabel.Name = "MnuSelectionHistoryLabel";
            MnuSelectionHistoryLabel.Size = new Size(191, 22);
            MnuSelectionHistoryLabel.Text = "Add label for selection";
            MnuSelectionHistoryLabel.Click += new EventHandler(MnuSelectionHistoryLabel_Click);
            // 
            // gotoToolStripMenuItem
            // 
            gotoToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { MnuGotoPosition, MnuGotoGlink, MnuGotoPasteLatLon });
            gotoToolStripMenuItem.Name = "gotoToolStripMenuItem";
            gotoToolStripMenuItem.Size = new Size(45, 20);
            gotoToolStripMenuItem.Text = "Go to";
            // 
            // MnuGotoPosition
            // 
            MnuGotoPosition.Name = "MnuGotoPosition";
            MnuGotoPosition.Size = new Size(198, 22);
            MnuGotoPosition.Text = "GPS position";
            MnuGotoPosition.Click += new EventHandler(MnuGotoPosition_Click);
            // 
            // MnuGotoGlink
            // 
            MnuGotoGlink.Name = "MnuGotoGlink";
            MnuGotoGlink.Size = new Size(198, 22);
            MnuGotoGlink.Text = "Paste maps.google link";
            MnuGotoGlink.Click += new EventHandler(mnuGotoGurl_Click);
            // 
            // MnuGotoPasteLatLon
            // 
            MnuGotoPasteLatLon.Name = "MnuGotoPasteLatLon";
            MnuGotoPasteLatLon.Size = new Size(198, 22);
            MnuGotoPasteLatLon.Text = "Paste latitude longitude";
            MnuGotoPasteLatLon.Click += new EventHandler(MnuGotoPasteLatLon_Click);
            // 
            // wptrkToolStripMenuItem
            // 
            wptrkToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { MnuWptrkVisible, MnuWaypoints, MnuTracks, MnuWptTrkArea, MnuTrkWptPasteGoogleTrack, MnuAddWaypoint, MnuAddWaypointsOnClick });
            wptrkToolStripMenuItem.Name = "wptrkToolStripMenuItem";
            wptrkToolStripMenuItem.Size = new Size(105, 20);
            wptrkToolStripMenuItem.Text = "Waypoints,Tracks";
            wptrkToolStripMenuItem.DropDownOpening += new EventHandler(wptrkToolStripMenuItem_DropDownOpening);
            // 
            // MnuWptrkVisible
            // 
            MnuWptrkVisible.Name = "MnuWptrkVisible";
            MnuWptrkVisible.Size = new Size(203, 22);
            MnuWptrkVisible.Text = "Visible";
            MnuWptrkVisible.Click += new EventHandler(MnuWptrkVisible_Click);
            // 
            // MnuWaypoints
            // 
            MnuWaypoints.Name = "MnuWaypoints";
            MnuWaypoints.Size = new Size(203, 22);
            MnuWaypoints.Text = "Waypoints table";
            MnuWaypoints.Click += new EventHandler(MnuWaypoints_Click);
            // 
            // MnuTracks
            // 
            MnuTracks.Name = "MnuTracks";
            MnuTracks.Size = new Size(203, 22);
            MnuTracks.Text = "Tracks table";
            MnuTracks.Click += new EventHandler(MnuTracks_Click);
            // 
            // MnuWptTrkArea
            // 
            MnuWptTrkArea.Name = "MnuWptTrkArea";
            MnuWptTrkArea.Size = new Size(203, 22);
            MnuWptTrkArea.Text = "Create selection";
            MnuWptTrkArea.Click += new EventHandler(MnuWptTrkArea_Click);
            // 
            // MnuTrkWptPasteGoogleTrack
            // 
            MnuTrkWptPasteGoogleTrack.Name = "MnuTrkWptPasteGoogleTrack";
            MnuTrkWptPasteGoogleTrack.Size = new Size(203, 22);
            MnuTrkWptPasteGoogleTrack.Text = "Paste maps.google track";
            MnuTrkWptPasteGoogleTrack.Click += new EventHandler(MnuTrkWptPasteGoogleTrack_Click);
            // 
            // MnuAddWaypoint
            // 
            MnuAddWaypoint.Name = "MnuAddWaypoint";
            MnuAddWaypoint.Size = new Size(203, 22);
            MnuAddWaypoint.Text = "Add waypoint";
            MnuAddWaypoint.Click += new EventHandler(MnuAddWaypoint_Click);
            // 
            // MnuAddWaypointsOnClick
            // 
            MnuAddWaypointsOnClick.Name = "MnuAddWaypointsOnClick";
            MnuAddWaypointsOnClick.Size = new Size(203, 22);
            MnuAddWaypointsOnClick.Text = "Add waypoints on click";
            MnuAddWaypointsOnClick.Click += new EventHandler(MnuAddWaypointsOnClick_Click);
            // 
            // MnuDevice
            // 
            MnuDevice.Name = "MnuDevice";
            MnuDevice.Size = new Size(51, 20);
            MnuDevice.Text = "Device";
            MnuDevice.DropDownOpening += new EventHandler(MnuDevice_DropDownOpening);
            // 
            // helpToolStripMenuItem
            // 
            helpToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { MnuHelpHelp, MnuHelpAbout });
            helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            helpToolStripMenuItem.Size = new Size(40, 20);
            helpToolStripMenuItem.Text = "Help";
            // 
            // MnuHelpHelp
            // 
            MnuHelpHelp.Name = "MnuHelpHelp";
            MnuHelpHelp.Size = new Size(152, 22);
            MnuHelpHelp.Text = "Help";
            MnuHelpHelp.Click += new EventHandler(MnuHelpHelp_Click);
            // 
            // MnuHelpAbout
            // 
            MnuHelpAbout.Name = "MnuHelpAbout";
            MnuHelpAbout.Size = new Size(152, 22);
            MnuHelpAbout.Text = "About";
            MnuHelpAbout.Click += new EventHandler(MnuHelpAbout_Click);
            // 
            // statusStrip1
            // 
            statusStrip1.Items.AddRange(new ToolStripItem[] { StsTextBar, StsLatLonBar, StsProgressBar, StsGrid });
            statusStrip1.Location = new Point(0, 280);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.ShowItemToolTips = true;
            statusStrip1.Size = new Size(624, 22);
            statusStrip1.TabIndex = 2;
            statusStrip1.Text = "statusStrip1";
            // 
            // StsTextBar
            // 
            StsTextBar.BorderSides = ToolStripStatusLabelBorderSides.All;
            StsTextBar.BorderStyle = Border3DStyle.SunkenOuter;
            StsTextBar.Name = "StsTextBar";
            StsTextBar.Size = new Size(360, 17);
            StsTextBar.Spring = true;
            StsTextBar.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // StsLatLonBar
            // 
            StsLatLonBar.BorderSides = ToolStripStatusLabelBorderSides.All;
            StsLatLonBar.BorderStyle = Border3DStyle.SunkenOuter;
            StsLatLonBar.Name = "StsLatLonBar";
            StsLatLonBar.Size = new Size(94, 17);
            StsLatLonBar.Text = "latitude longitude";
            // 
            // StsProgressBar
            // 
            StsProgressBar.Name = "StsProgressBar";
            StsProgressBar.Size = new Size(100, 16);
            // 
            // StsGrid
            // 
            StsGrid.DisplayStyle = ToolStripItemDisplayStyle.Text;
            StsGrid.DropDownItems.AddRange(new ToolStripItem[] { StsGridUTM, StsGridGlobal, StsGridNoGrid, StsGridMapDatum });
            StsGrid.ImageTransparentColor = Color.Magenta;
            StsGrid.Name = "StsGrid";
            StsGrid.Size = new Size(53, 20);
            StsGrid.Text = "no grid";
            // 
            // StsGridUTM
            // 
            StsGridUTM.Name = "StsGridUTM";
            StsGridUTM.Size = new Size(138, 22);
            StsGridUTM.Text = "UTM";
            // 
            // StsGridGlobal
            // 
            StsGridGlobal.Name = "StsGridGlobal";
            StsGridGlobal.Size = new Size(138, 22);
            StsGridGlobal.Text = "global";
            // 
            // StsGridNoGrid
            // 
            StsGridNoGrid.Name = "StsGridNoGrid";
            StsGridNoGrid.Size = new Size(138, 22);
            StsGridNoGrid.Text = "no grid";
            // 
            // StsGridMapDatum
            // 
            StsGridMapDatum.DropDownItems.AddRange(new ToolStripItem[] { StsGridWgs84, StsGridS42 });
            StsGridMapDatum.Name = "StsGridMapDatum";
            StsGridMapDatum.Size = new Size(138, 22);
            StsGridMapDatum.Text = "map datum";
            StsGridMapDatum.DropDownOpening += new EventHandler(StsGridMapDatum_DropDownOpening);
            // 
            // StsGridWgs84
            // 
            StsGridWgs84.Name = "StsGridWgs84";
            StsGridWgs84.Size = new Size(123, 22);
            StsGridWgs84.Tag = "WGS 84";
            StsGridWgs84.Text = "WGS 84";
            // 
            // StsGridS42
            // 
            StsGridS42.Name = "StsGridS42";
            StsGridS42.Size = new Size(123, 22);
            StsGridS42.Tag = "S-42";
            StsGridS42.Text = "S-42";
            // 
            // showMapControl1
            // 
            showMapControl1.Dock = DockStyle.Fill;
            showMapControl1.Location = new Point(0, 24);
            showMapControl1.MapDatum = "WGS 84";
            showMapControl1.Name = "showMapControl1";
            showMapControl1.Size = new Size(624, 256);
            showMapControl1.TabIndex = 1;
            showMapControl1.ZoomLevel = 0;
            // 
            // toolStripSeparator3
            // 
            toolStripSeparator3.Name = "toolStripSeparator3";
            toolStripSeparator3.Size = new Size(231, 6);
            // 
            // toolStripSeparator4
            // 
            toolStripSeparator4.Name = "toolStripSeparator4";
            toolStripSeparator4.Size = new Size(231, 6);
            // 
            // FormMainUI
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(624, 302);
            Controls.Add(showMapControl1);
            Controls.Add(statusStrip1);
            Controls.Add(menuStrip1);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MainMenuStrip = menuStrip1;
            Name = "FormMainUI";
            Text = "Terra Incognita";
            menuStrip1.ResumeLayout(false);
            menuStrip1.PerformLayout();
            statusStrip1.ResumeLayout(false);
            statusStrip1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        private MenuStrip menuStrip1;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem MnuMapSource;
        private ToolStripMenuItem MnuSaveMap;
        /// <summary>
        /// The map view. The constructor hands it to the core, and the handlers above repaint it
        /// with Invalidate.
        /// </summary>
        private ButtonsControl showMapControl1;
        private ToolStripMenuItem MnuZoomLevels;
        private ToolStripMenuItem selectionToolStripMenuItem;
        private ToolStripMenuItem MnuSelectionPolygon;
        private ToolStripMenuItem MnuSelectionRectangle;
        private ToolStripMenuItem MnuSelectionEnterValues;
        private ToolStripMenuItem MnuSelectionClear;
        private ToolStripMenuItem gotoToolStripMenuItem;
        private ToolStripMenuItem MnuGotoPosition;
        private ToolStripMenuItem MnuGotoGlink;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel StsTextBar;
        private ToolStripProgressBar StsProgressBar;
        private ToolStripStatusLabel StsLatLonBar;
        private ToolStripMenuItem MnuExit;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripMenuItem MnuHelpAbout;
        private ToolStripMenuItem MnuHelpHelp;
        private ToolStripMenuItem MnuSettings;
        private ToolStripMenuItem MnuSelectionAll;
        private ToolStripMenuItem MnuStopSave;
        private ToolStripMenuItem MnuSelection2Clipboard;
        private ToolStripMenuItem MnuSelectionPaste;
        private ToolStripMenuItem MnuLoadWaypointsTracks;
        private ToolStripMenuItem wptrkToolStripMenuItem;
        private ToolStripMenuItem MnuWptrkVisible;
        private ToolStripMenuItem MnuWaypoints;
        private ToolStripMenuItem MnuTracks;
        private ToolStripMenuItem MnuWptTrkArea;
        private ToolStripMenuItem MnuGotoPasteLatLon;
        private ToolStripMenuItem MnuSaveWaypointsTracks;
        private ToolStripMenuItem MnuTrkWptPasteGoogleTrack;
        private ToolStripMenuItem MnuClearCacheRoot;
        private ToolStripMenuItem MnuClearCacheAll;
        private ToolStripMenuItem MnuClearCacheCurrentMap;
        private ToolStripMenuItem MnuClearCacheMapGroup;
        private ToolStripMenuItem MnuDevice;
        private ToolStripMenuItem MnuAddWaypoint;
        private ToolStripMenuItem MnuSelectionHistory;
        private ToolStripMenuItem MnuSelectionHistoryRemove;
        private ToolStripMenuItem MnuSelectionHistoryLabel;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem MnuAddWaypointsOnClick;
        private ToolStripDropDownButton StsGrid;
        private ToolStripMenuItem StsGridUTM;
        private ToolStripMenuItem StsGridGlobal;
        private ToolStripMenuItem StsGridNoGrid;
        private ToolStripMenuItem StsGridMapDatum;
        private ToolStripMenuItem StsGridWgs84;
        private ToolStripMenuItem StsGridS42;
        private ToolStripMenuItem MnuOpenMap;
        private ToolStripMenuItem MnuRecentMaps;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripSeparator toolStripSeparator4;

        #endregion
    }
}
