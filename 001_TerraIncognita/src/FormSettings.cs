/*
 * Builds a tabbed editor from dictionaries of named settings and reports back which entries the
 * user changed. AddTab copies each dictionary, creates an editor for each value according to its
 * runtime type and keeps both under the tab's name. GetModified later reads each editor back into
 * the type of the original value and compares the result with the copy. Font and colour values
 * live in the Tag of a button and are replaced through a dialog when it is clicked. A name never
 * passed to AddTab yields an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace TerraIncognita
{
	/// <summary>
	/// File ▸ Settings: one tab per settings part, one editor per entry, chosen by the type of its
	/// value: text, a choice (String[], element 0 chosen), yes/no, a number (Int32[] is
	/// {value, min, max}), a font or a colour. GetModified hands back only the changed entries.
	/// </summary>
	internal class FormSettings : Form
	{
		private TabControl TabSettings;
		private Button BtnOk;
		private Button BtnCancel;

		/// <summary>
		/// Per tab, the values as they were handed in and the editor of each.
		/// </summary>
		private Dictionary<string, Dictionary<string, object>> m_original = new Dictionary<string, Dictionary<string, object>>();
		/// <summary>
		/// Both dictionaries are keyed by the untranslated name, while the tab caption shows the
		/// translated one.
		/// </summary>
		private Dictionary<string, Dictionary<string, Control>> m_editors = new Dictionary<string, Dictionary<string, Control>>();

		public FormSettings()
		{
			InitializeComponent();
			Languages.TranslateForm(this);
		}

		/// <summary>
		/// A part without settings, or one already shown, gets no tab.
		/// </summary>
		public void AddTab(string humanName, Dictionary<string, object> settings)
		{
			if (string.IsNullOrEmpty(humanName) || settings == null || settings.Count == 0 || m_original.ContainsKey(humanName))
				return;

			TabPage page = new TabPage(Languages.TranslateText(humanName));
			page.AutoScroll = true;
			// The dictionary is copied so that later changes to the caller's dictionary leave the
			// baseline alone. The values are not copied, which is why ReadEditor builds new arrays
			// instead of changing these.
			Dictionary<string, object> original = new Dictionary<string, object>(settings);
			Dictionary<string, Control> editors = new Dictionary<string, Control>();
			int top = 8;
			foreach (KeyValuePair<string, object> pair in original)
			{
				Control editor = CreateEditor(pair.Value);
				// Values of any other type get no row and therefore never appear in GetModified.
				if (editor == null)
					continue;
				Label label = new Label();
				label.AutoSize = true;
				label.Location = new System.Drawing.Point(8, top + 3);
				// Underscores become spaces before translation, as "Map_folder" shows as "Map
				// folder". Rows start at 8 pixels and are 28 pixels apart.
				label.Text = Languages.TranslateText(pair.Key.Replace('_', ' '));
				editor.Location = new System.Drawing.Point(170, top);
				editor.Width = 220;
				editor.Name = pair.Key;
				page.Controls.Add(label);
				page.Controls.Add(editor);
				editors.Add(pair.Key, editor);
				top += 28;
			}
			m_original.Add(humanName, original);
			m_editors.Add(humanName, editors);
			TabSettings.TabPages.Add(page);
		}

		/// <summary>
		/// The entries of the tab whose editors differ from the values handed in.
		/// </summary>
		public Dictionary<string, object> GetModified(string humanName)
		{
			Dictionary<string, object> modified = new Dictionary<string, object>();
			if (!m_editors.ContainsKey(humanName))
				return modified;
			foreach (KeyValuePair<string, Control> pair in m_editors[humanName])
			{
				// Every editor key came from this same original dictionary, so the lookup always
				// finds it.
				object oldValue = m_original[humanName][pair.Key];
				object newValue = ReadEditor(pair.Value, oldValue);
				if (!SameValue(oldValue, newValue))
					modified.Add(pair.Key, newValue);
			}
			return modified;
		}

		private static bool SameValue(object a, object b)
		{
			if (a is Array)
				return ((Array)a).GetValue(0).Equals(((Array)b).GetValue(0));
			if (a is Font)
				return new FontConverter().ConvertToInvariantString(a) == new FontConverter().ConvertToInvariantString(b);
			if (a is Color)
				return ((Color)a).ToArgb() == ((Color)b).ToArgb();
			return a.Equals(b);
		}

		private static Control CreateEditor(object value)
		{
			if (value is string)
			{
				TextBox text = new TextBox();
				text.Text = (string)value;
				return text;
			}
			if (value is string[])
			{
				ComboBox choice = new ComboBox();
				choice.DropDownStyle = ComboBoxStyle.DropDownList;
				choice.Items.AddRange((string[])value);
				if (choice.Items.Count > 0)
					choice.SelectedIndex = 0;
				return choice;
			}
			if (value is bool)
			{
				CheckBox check = new CheckBox();
				check.Checked = (bool)value;
				return check;
			}
			if (value is int || value is int[] || value is float || value is double)
			{
				NumericUpDown number = new NumericUpDown();
				// The range is opened wide first because the control's default limits would reject
				// many values when Value is assigned below.
				number.Minimum = int.MinValue;
				number.Maximum = int.MaxValue;
				if (value is int[])
				{
					int[] range = (int[])value;
					// Missing bounds stay open: {5} allows any int, and {5, 0} has a minimum of 0
					// and no maximum.
					number.Minimum = range.Length > 1 ? range[1] : int.MinValue;
					number.Maximum = range.Length > 2 ? range[2] : int.MaxValue;
					number.Value = range[0];
				}
				else if (value is int)
				{
					number.Value = (int)value;
				}
				else
				{
					// Float and double values are shown with two decimals and step by 0.1.
					number.DecimalPlaces = 2;
					number.Increment = 0.1m;
					number.Value = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
				}
				return number;
			}
			if (value is Font || value is Color)
			{
				Button button = new Button();
				button.Tag = value;
				// The current value is kept in Tag, and ReadEditor returns that Tag as the edited
				// value.
				ShowButtonValue(button);
				button.Click += new EventHandler(EditorButton_Click);
				return button;
			}
			return null;
		}

		private static void ShowButtonValue(Button button)
		{
			if (button.Tag is Font)
			{
				button.Text = new FontConverter().ConvertToInvariantString(button.Tag);
			}
			else
			{
				// Only the button background is forced opaque; the Tag keeps the colour's own
				// alpha.
				button.BackColor = Color.FromArgb(255, (Color)button.Tag);
				// The colour shows in HTML form, as "#FF8000".
				button.Text = ColorTranslator.ToHtml((Color)button.Tag);
			}
		}

		private static void EditorButton_Click(object sender, EventArgs e)
		{
			Button button = (Button)sender;
			if (button.Tag is Font)
			{
				using (FontDialog dlg = new FontDialog())
				{
					dlg.Font = (Font)button.Tag;
					// Cancelling keeps the old value, and the button text is refreshed either way.
					if (dlg.ShowDialog() == DialogResult.OK)
						button.Tag = dlg.Font;
				}
			}
			else
			{
				using (ColorDialog dlg = new ColorDialog())
				{
					dlg.Color = (Color)button.Tag;
					if (dlg.ShowDialog() == DialogResult.OK)
						button.Tag = dlg.Color;
				}
			}
			ShowButtonValue(button);
		}

		/// <summary>
		/// The editor's value in the type of the value handed in; a chosen entry of a String[]
		/// is moved to element 0.
		/// </summary>
		private static object ReadEditor(Control editor, object oldValue)
		{
			if (oldValue is string)
				return editor.Text;
			if (oldValue is string[])
			{
				// A new list is built so the array held as the baseline stays unchanged.
				List<string> strings = new List<string>((string[])oldValue);
				string chosen = (string)((ComboBox)editor).SelectedItem;
				if (chosen != null)
				{
					strings.Remove(chosen);
					strings.Insert(0, chosen);
				}
				return strings.ToArray();
			}
			if (oldValue is bool)
				return ((CheckBox)editor).Checked;
			// Each value is cast back to the type that was handed in, so SameValue compares like
			// with like.
			if (oldValue is int)
				return (int)((NumericUpDown)editor).Value;
			if (oldValue is int[])
			{
				// The array is cloned so the min and max are kept and the baseline array is not
				// touched.
				int[] range = (int[])((int[])oldValue).Clone();
				range[0] = (int)((NumericUpDown)editor).Value;
				return range;
			}
			if (oldValue is float)
				return (float)((NumericUpDown)editor).Value;
			if (oldValue is double)
				return (double)((NumericUpDown)editor).Value;
			// Fonts and colours come from the button's Tag, which holds either the value handed in
			// or the one picked in the dialog.
			return editor.Tag;
		}

		private void InitializeComponent()
		{
			this.TabSettings = new System.Windows.Forms.TabControl();
			this.BtnOk = new System.Windows.Forms.Button();
			this.BtnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// TabSettings
			// 
			this.TabSettings.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
				| System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.TabSettings.Location = new System.Drawing.Point(12, 12);
			this.TabSettings.Name = "TabSettings";
			this.TabSettings.Size = new System.Drawing.Size(420, 360);
			this.TabSettings.TabIndex = 0;
			// 
			// BtnOk
			// 
			this.BtnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.BtnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.BtnOk.Location = new System.Drawing.Point(276, 378);
			this.BtnOk.Name = "BtnOk";
			this.BtnOk.Size = new System.Drawing.Size(75, 23);
			this.BtnOk.TabIndex = 1;
			this.BtnOk.Text = "Ok";
			this.BtnOk.UseVisualStyleBackColor = true;
			// 
			// BtnCancel
			// 
			this.BtnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.BtnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.BtnCancel.Location = new System.Drawing.Point(357, 378);
			this.BtnCancel.Name = "BtnCancel";
			this.BtnCancel.Size = new System.Drawing.Size(75, 23);
			this.BtnCancel.TabIndex = 2;
			this.BtnCancel.Text = "Cancel";
			this.BtnCancel.UseVisualStyleBackColor = true;
			// 
			// FormSettings
			// 
			this.AcceptButton = this.BtnOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.BtnCancel;
			this.ClientSize = new System.Drawing.Size(444, 413);
			this.Controls.Add(this.TabSettings);
			this.Controls.Add(this.BtnOk);
			this.Controls.Add(this.BtnCancel);
			this.Name = "FormSettings";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Settings";
			this.ResumeLayout(false);
		}
	}
}
