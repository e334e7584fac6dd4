/*
 * Shows waypoints in an owner-drawn, multi-select list and keeps each waypoint's selected flag in
 * step with the list's selection, raising InvalidateParent so the owner can redraw the map. Every
 * selection change funnels through m_listbox_SelectedIndexChanged, which a nesting counter
 * (BeginSelecting/EndSelecting) holds back during bulk selection so it runs once at the end. The
 * toolbar and keys act on the selected rows: sorting reorders the shared
 * MainClass.WptTrack.Waypoints list and reloads it through SetData, while delete, edit, color,
 * save and compare pass the selection to other forms or to MainClass. Column widths are worked out
 * on the first draw and reused by click hit-testing, and OnMapClick lets the map pick the nearest
 * visible waypoint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TerraIncognita
{
partial class FormWaypoints : Form
{
/// <summary>
/// Raised with null arguments whenever waypoint selection, visibility, order or color changes here.
/// </summary>
public event EventHandler InvalidateParent;


/// <summary>
/// Depth of nested bulk selection; while it is above zero the selection handler returns at once, so
/// a loop of SetSelected calls does not re-sync every flag and redraw the map per row.
/// </summary>
private int isSelectingCount = 0;

private void BeginSelecting(){
    isSelectingCount++;
    }
private void EndSelecting(){
    // Only the outermost EndSelecting brings the count back to zero and runs the handler, once, to
    // apply the final selection.
    isSelectingCount--;
    if (isSelectingCount <= 0) {
        m_listbox_SelectedIndexChanged(null, null);
        }
    }
    
public FormWaypoints()
{
InitializeComponent();
m_listbox.DrawItem += m_listbox_DrawItem;
m_listbox.Click += m_listbox_Click;
m_listbox.DoubleClick += m_listbox_DoubleClick;
m_listbox.SelectedIndexChanged += m_listbox_SelectedIndexChanged;
// Rows have a fixed height and are painted entirely by m_listbox_DrawItem.
m_listbox.DrawMode = DrawMode.OwnerDrawFixed;
m_listbox.HorizontalScrollbar = false;

m_toolTip.SetToolTip(BtnGoto, Languages.TranslateText("locate on map"));
m_toolTip.SetToolTip(BtnSortName, Languages.TranslateText("sort by name"));
m_toolTip.SetToolTip(BtnSortDistance, Languages.TranslateText("sort by distance"));
m_toolTip.SetToolTip(BtnSortTime, Languages.TranslateText("sort by timestamp"));
m_toolTip.SetToolTip(BtnDelete, Languages.TranslateText("delete"));
m_toolTip.SetToolTip(BtnColor, Languages.TranslateText("change color"));
m_toolTip.SetToolTip(BtnEdit, Languages.TranslateText("edit"));
m_toolTip.SetToolTip(BtnFileCompare, Languages.TranslateText("select equal in file"));
m_toolTip.SetToolTip(BtnSaveSelected, Languages.TranslateText("save selected"));
m_toolTip.SetToolTip(BtnSaveMaps, Languages.TranslateText("save maps"));

Languages.TranslateForm(this);
}

/// <summary>
/// Items hold the same Waypoint objects as the list passed in, so flags set through the list box
/// are the ones the map reads; BeginUpdate/EndUpdate avoid a repaint per Add, and clearing the
/// items also drops the selection.
/// </summary>
public void SetData(List<Waypoint> data)
{
m_listbox.BeginUpdate();
m_listbox.Items.Clear();
for (int i = 0; i < data.Count; i++) {
	m_listbox.Items.Add(data[i]);
	}
m_listbox.EndUpdate();
}

private void m_listbox_Click(object sender, EventArgs e)
{
// Mono raises Click with plain EventArgs, so the point is taken from the mouse.
Point pt = m_listbox.PointToClient(Control.MousePosition);

int index = m_listbox.IndexFromPoint(pt);
// IndexFromPoint returns -1 when the click lands below the last row.
if (index < 0 || index >= m_listbox.Items.Count)
	{
	return;
	}
Waypoint wpt = (Waypoint)m_listbox.Items[index];

// Hit-test by x: the icon column toggles visibility, the color swatch column opens the color
// dialog for the selected item, and clicks further right do nothing here.
if (pt.X<colWidth[0])
	{
	wpt.visible = !wpt.visible;
	m_listbox.Invalidate();
	if (InvalidateParent!=null)
		InvalidateParent(this, null);
	}
else if (pt.X<colWidth[0]+colWidth[1])
	{
	BtnColor_Click(sender, e);
	}
}

private void m_listbox_DoubleClick(object sender, EventArgs e)
{
BtnGoto_Click(sender, e);
}

private void m_listbox_KeyUp(object sender, KeyEventArgs e)
{
// KeyData carries the modifiers, so Ctrl+A matches only with Ctrl alone; Ctrl+A selects inside
// Begin/EndSelecting so the map is synced once.
switch (e.KeyData)
	{
	case Keys.Return:
		BtnEdit_Click(sender, e);
		e.Handled = true;
		break;
	case (Keys.Control | Keys.A):
		BeginSelecting();
		for (int i = 0; i < m_listbox.Items.Count; i++) {
			m_listbox.SetSelected(i, true);
			}
		EndSelecting();
		e.Handled = true;
		break;
	case (Keys.Delete):
		BtnDelete_Click(null, null);
		e.Handled = true;
		break;
	}
}

private void m_listbox_SelectedIndexChanged(object sender, EventArgs e)
{
if (isSelectingCount > 0)
	return;
	
EnableDisableButtons();
//update selection for map
foreach (Waypoint wpt in m_listbox.Items)
	{
	wpt.selected = false;
	}
foreach (Waypoint wpt in m_listbox.SelectedItems)
	{
	wpt.selected = true;
	}
if (InvalidateParent != null)
	InvalidateParent(this, null);
	
//update detail dialog
if (m_listbox.SelectedItem != null && FormWptDetail.Instance != null && !FormWptDetail.Instance.IsModified)
	{
	if (m_listbox.SelectedItems.Count > 1)
		{
		List<Waypoint> selectedItems = new List<Waypoint>();
		foreach (Waypoint wpt in m_listbox.SelectedItems)
			{
			selectedItems.Add(wpt);
			}
		FormWptDetail.Waypoints = selectedItems;
		}	
	else
		{
		FormWptDetail.Waypoint = (Waypoint)m_listbox.SelectedItem;
		}
	}
}

private void EnableDisableButtons()
{
// Sort and file-compare buttons stay enabled with no selection; the rest need at least one
// selected row.
bool b = m_listbox.SelectedItems.Count > 0;	
BtnGoto.Enabled = b;
BtnDelete.Enabled = b;
BtnColor.Enabled = b;
BtnEdit.Enabled = b;
BtnSaveSelected.Enabled = b;
BtnSaveMaps.Enabled = b;
}
protected override void OnActivated(EventArgs e)
{
base.OnActivated(e);
// Re-applies the selected flags that OnDeactivate cleared; the list's own selection survives
// deactivation.
EnableDisableButtons();
if (m_listbox.SelectedItems==null || m_listbox.SelectedItems.Count==0)
	return;
m_listbox_SelectedIndexChanged(null, null);
}

protected override void OnDeactivate(EventArgs e) 
{
base.OnDeactivate(e);
// Clears map highlights while another window is active, leaving the list selection for
// reactivation.
if (m_listbox.SelectedItems==null || m_listbox.SelectedItems.Count==0)
	return;
foreach (Waypoint wpt in m_listbox.Items) {
	wpt.selected = false;
	}
if (InvalidateParent != null)
	InvalidateParent(this, null);
}

protected override void OnClosed(EventArgs e)
{
base.OnClosed(e);
if (m_listbox.SelectedItems==null || m_listbox.SelectedItems.Count==0)
	return;
foreach (Waypoint wpt in m_listbox.Items) {
	wpt.selected = false;
	}
if (InvalidateParent != null)
	InvalidateParent(this, null);
}

private void m_listbox_DrawItem(object sender, DrawItemEventArgs e)
{
StringFormat tFormat = new StringFormat(StringFormat.GenericDefault);
tFormat.Alignment = StringAlignment.Far;
tFormat.Trimming = StringTrimming.EllipsisCharacter;
StringFormat textFormat = new StringFormat(StringFormat.GenericDefault);
textFormat.Trimming = StringTrimming.EllipsisCharacter;

// Widths are fixed from the first drawn row: icon = row height, swatch = height + 2, text columns
// scale with 0.8 × font points; e.g. 8.25 pt and a 13 px row give 13, 15, 66, 198, 145, 46, total
// 483.
if (colWidth == null)
	{
	float size = e.Font.SizeInPoints * 0.8f;
	colWidth = new int[6];
	colWidth[0] = e.Bounds.Height;
	colWidth[1] = e.Bounds.Height + 2;
	colWidth[2] = (int)(10 * size);
	colWidth[3] = (int)(30 * size);
	colWidth[4] = (int)(22 * size);
	colWidth[5] = (int)(7 * size);
	int total = 0;
	for (int i=0; i<colWidth.Length; i++) {
		total += colWidth[i];
		}
	m_listbox.HorizontalExtent = total;

	int width = 0;
	foreach (Control ctrl in panel1.Controls) {
		if (ctrl.Right > width)
		width = ctrl.Right;
		}
	// Width = wider of columns or button row, plus the form's border width (form width minus list
	// client width), plus 16; height = primary screen working area.
	this.MaximumSize = new Size(Math.Max(total,width) + this.Width - m_listbox.ClientSize.Width + 16, Screen.PrimaryScreen.WorkingArea.Height);
	// The window opens at the MaximumSize set just above, the full width of all columns (Mono
	// does not clamp a wider request to it).
	this.Width = this.MaximumSize.Width;
	this.AutoScroll = true;
	this.AutoScrollMinSize = new Size(Math.Max(total+2,width), 70);
	}

e.DrawBackground();
// Index is -1 when the list is empty; only the background is drawn.
if (e.Index == -1)
	{
	tFormat.Dispose();
	textFormat.Dispose();
	return;
	}

Waypoint wpt1 = (Waypoint)m_listbox.Items[e.Index];
using (SolidBrush br = new SolidBrush(e.ForeColor))
using (SolidBrush brightness = new SolidBrush(Color.FromArgb(192, e.BackColor)))
	{
	int x = 0;
	
	Bitmap iconTmp = wpt1.icon;
	if (iconTmp == null)
		iconTmp = TerraIncognita.Properties.Resources.waypoint;
	
	Rectangle rect2 = new Rectangle(e.Bounds.X + x, e.Bounds.Y, e.Bounds.Height, e.Bounds.Height);
	// Fits a non-square icon into the row-height square keeping its aspect; e.g. 16×32 icon in a
	// 13 px row: width 13*16/32 = 6, shifted right (13-6)/2 = 3.
	if (iconTmp.Width != iconTmp.Height)
		{
		if (iconTmp.Width < iconTmp.Height)
			{
			rect2.Width = (rect2.Height * iconTmp.Width) / iconTmp.Height;
			rect2.X += (rect2.Height - rect2.Width) / 2;
			}
		else
			{
			rect2.Height = (rect2.Width * iconTmp.Height) / iconTmp.Width;
			rect2.Y += (rect2.Width - rect2.Height) / 2;
			}
		}
	e.Graphics.DrawImage(iconTmp, rect2);
	x += (int)colWidth[0];
	
	Rectangle rect1 = new Rectangle(e.Bounds.X + x + 1, e.Bounds.Y, colWidth[1]-1, e.Bounds.Height-1);
	// Outer rectangle gets the background color, the 2 px inset the waypoint color; empty colors
	// fall back to the track defaults.
	using (SolidBrush br1 = new SolidBrush(wpt1.colorWaypointBackground.IsEmpty ? MainClass.WptTrack.DefaultColorWaypointBackground : wpt1.colorWaypointBackground))
		e.Graphics.FillRectangle(br1, rect1);
	rect1.Inflate(-2, -2);
	using (SolidBrush br1 = new SolidBrush(wpt1.colorWaypoint.IsEmpty ? MainClass.WptTrack.DefaultColorWaypoint : wpt1.colorWaypoint))
		e.Graphics.FillRectangle(br1, rect1);
	x += (int)colWidth[1];
	
	//text
	if (string.IsNullOrEmpty(wpt1.description))
		{
		DrawColumn(wpt1.name, x, colWidth[2]+colWidth[3], textFormat, e, br, false);
		}
	else
		{
		DrawColumn(wpt1.name, x, colWidth[2], textFormat, e, br, false);
		DrawColumn(wpt1.description, x+colWidth[2], colWidth[3], textFormat, e, br, true);	
		}
	
	x += (int)colWidth[2] + (int)colWidth[3];

	DrawColumn(wpt1.ToString(), x, colWidth[4], textFormat, e, br, true);
	x += (int)colWidth[4];

	// Elevation is right-aligned (tFormat uses Far) with no decimals.
	DrawColumn(wpt1.elevation.ToString("F0")+" m", x, colWidth[5], tFormat, e, br, true);
	x += (int)colWidth[5];
	
	// A hidden waypoint's row is faded by a 192-alpha wash of the back color.
	if (!wpt1.visible)
		e.Graphics.FillRectangle(brightness, e.Bounds);
	}
	tFormat.Dispose();
	textFormat.Dispose();
	e.DrawFocusRectangle();
}

private void DrawColumn(string text, int x, int width, StringFormat tFormat, DrawItemEventArgs e, Brush br, bool separator)
{
// Columns starting beyond the row's width are skipped; with a separator a gray line is drawn at
// x+1 and the text starts 3 px to its right.
if (x > e.Bounds.Width)
	return;
	
if (separator)
	e.Graphics.DrawLine(Pens.Gray, x+1, e.Bounds.Top, x+1, e.Bounds.Bottom);

int offset = separator ? 3 : 0;
Rectangle rect = new Rectangle(e.Bounds.X + x + offset, e.Bounds.Y, width-offset, e.Bounds.Height);
e.Graphics.DrawString(text, e.Font, br, rect, tFormat);
}

int[] colWidth;

private void BtnGoto_Click(object sender, EventArgs e)
{
if (m_listbox.SelectedIndex == -1)
	return;

// In multi-select SelectedIndex gives the first selected row; setting PositionCenter moves the map
// there.
Waypoint wpt = (Waypoint)m_listbox.Items[m_listbox.SelectedIndex];
MainClass.Instance.PositionCenter = wpt;
}

private void BtnSortName_Click(object sender, EventArgs e)
{
// Sorts the shared list in place, then reloads the list box from it, which discards the current
// selection.
MainClass.WptTrack.Waypoints.Sort(sort_name);
SetData(MainClass.WptTrack.Waypoints);
m_listbox.Invalidate();
if (InvalidateParent != null)
	InvalidateParent(this, null);
}

private int sort_name(Waypoint x, Waypoint y)
{
// Culture-sensitive comparison; a null name sorts before any string.
return String.Compare(x.name, y.name);
}

private void BtnSortDistance_Click(object sender, EventArgs e)
{
MainClass.WptTrack.Waypoints.Sort(sort_distance);
SetData(MainClass.WptTrack.Waypoints);
m_listbox.Invalidate();
if (InvalidateParent != null)
	InvalidateParent(this, null);
}

private int sort_distance(Waypoint x, Waypoint y)
{
// Distance from the current map center, so nearest waypoints come first.
double d1 = MainClass.Instance.PositionCenter.DistanceTo(x);
double d2 = MainClass.Instance.PositionCenter.DistanceTo(y);
if (d1 < d2)
	return -1;
if (d1 > d2)
	return 1;
return 0;
}

private void BtnSortTime_Click(object sender, EventArgs e)
{
MainClass.WptTrack.Waypoints.Sort(sort_time);
SetData(MainClass.WptTrack.Waypoints);
m_listbox.Invalidate();
if (InvalidateParent != null)
	InvalidateParent(this, null);
}

private int sort_time(Waypoint x, Waypoint y)
{
return DateTime.Compare(x.timestamp, y.timestamp);
}

private void BtnDelete_Click(object sender, EventArgs e)
{
if (m_listbox.SelectedItems==null || m_listbox.SelectedItems.Count==0)
	return;
	
// The selection is copied first because removing items changes SelectedItems while it would be
// enumerated.
List<Waypoint> toremove = new List<Waypoint>();
foreach(Waypoint wpt in m_listbox.SelectedItems)
	{
	toremove.Add(wpt);
	}
foreach (Waypoint wpt in toremove)
	{
	m_listbox.Items.Remove(wpt);
	}
MainClass.Instance.RemoveWaypointsTracks(toremove.ToArray());
// An emptied list closes the form.
if (m_listbox.Items.Count == 0)
	Close();
m_listbox.Invalidate();
}

private void BtnEdit_Click(object sender, EventArgs e)
{
if (m_listbox.SelectedItem == null)
	return;
	
if (m_listbox.SelectedItems.Count > 1)
	{
	List<Waypoint> objs = new List<Waypoint>();
	foreach(object obj in m_listbox.SelectedItems)
		{
		objs.Add((Waypoint)obj);
		}
	FormWptDetail.Open(this, objs);
	}
else
	{
	FormWptDetail.Open(this, (Waypoint)m_listbox.SelectedItem);
	}
// Subscribes after Open so the list and map are redrawn when the detail window closes with OK.
FormWptDetail.Instance.ClosedOK += frmDetail_ClosedOk;
}

private void frmDetail_ClosedOk(object sender, EventArgs e)
{
m_listbox.Invalidate();
if (InvalidateParent != null)
	InvalidateParent(this, null);
}

private void BtnFileCompare_Click(object sender, EventArgs e)
{
using (OpenFileDialog ofd = new OpenFileDialog())
	{
	ofd.AddExtension = true;
	ofd.CheckPathExists = true;
	ofd.CheckFileExists = true;
	ofd.Filter = MainClass.WptTrack.LoadWaypointsFilter;
	ofd.Multiselect = true;
	if (ofd.ShowDialog() != DialogResult.OK)
		return;

	WptTrack.stChangeset csOther;
	// Loads the chosen files into a separate changeset; nothing is added to the list.
	MainClass.WptTrack.LoadWaypointsTracks(ofd.FileNames, out csOther);
	if (csOther == null || csOther.m_waypoints == null)
		return;
	
	WptTrack.stChangeset cs = new WptTrack.stChangeset();
	foreach (Waypoint wpt in m_listbox.Items)
		{
		cs.AppendWaypoint(wpt);
		}

	// The result is read as one entry per list row, in row order; rows whose entry is not -1 get
	// selected.
	int[] exists = cs.CompareWaypointPositions(csOther.m_waypoints);
	BeginSelecting();
	m_listbox.ClearSelected();
	for (int i=0; i<exists.Length; i++) {
		if (exists[i] != -1)
			{
			m_listbox.SetSelected(i, true);
			}
		}
	EndSelecting();
	}
}

public bool OnMapClick(int x, int y, MouseButtons button)
{
if (button != MouseButtons.Left)
	return false;
// Picks the visible waypoint with the smallest squared distance within 16 px on each axis; e.g.
// click (100,100): waypoint at (110,105) scores 125 and beats one at (90,115) at 325.
int ndist = Int32.MaxValue;
int iClicked = -1;
for (int i=0; i<m_listbox.Items.Count; i++) {
	Waypoint wpt = (Waypoint)m_listbox.Items[i];
	if (!wpt.visible)
		continue;
	int dx = Math.Abs(wpt.XY.X - x);
	int dy = Math.Abs(wpt.XY.Y - y);
	if (dx > 16 || dy > 16)
		continue;

	int dist = dx * dx + dy * dy;
	if (dist < ndist)
		{
		ndist = dist;
		iClicked = i;
		}
	}
if (iClicked != -1)
	{
	BeginSelecting();
	m_listbox.ClearSelected();
	m_listbox.SetSelected(iClicked, true);
	EndSelecting();
	// Focus moves keyboard input (Enter, Delete) to the list after a map pick.
	m_listbox.Focus();
	return true;
	}
	
return false;
}

private void BtnSaveSelected_Click(object sender, EventArgs e)
{
// Only the selected rows are written, through the format chosen in the dialog filter.
WptTrack.stChangeset cs = new WptTrack.stChangeset();
foreach (Waypoint wpt in m_listbox.SelectedItems)
	{
	cs.AppendWaypoint(wpt);
	}

using (SaveFileDialog sfd = new SaveFileDialog())
	{
	sfd.AddExtension = true;
	sfd.CheckPathExists = true;
	sfd.Filter = MainClass.WptTrack.SaveWaypointsFilter;
	if (sfd.ShowDialog() != DialogResult.OK)
		return;

	MainClass.WptTrack.SaveWaypointsTracks(sfd.FileName, cs);
	}
}

private void BtnSaveMaps_Click(object sender, EventArgs e)
{
if (m_listbox.SelectedItems.Count == 0)
	return;
// The selection is copied up front so the dialogs below work on a fixed set.
Waypoint[] wpts = new Waypoint[m_listbox.SelectedItems.Count];
m_listbox.SelectedItems.CopyTo(wpts, 0);

using (FormSaveMapWaypoint frm = new FormSaveMapWaypoint())
{
if (frm.ShowDialog(this) != DialogResult.OK)
	return;
if (frm.SelectedPlugin == null)
	return;

using (SaveFileDialog sfd = new SaveFileDialog())
	{
	// The extension alone: the dialog adds it to a name typed without one.
	sfd.DefaultExt = frm.SelectedPlugin.FileExtension;
	sfd.AddExtension = true;
	sfd.CheckPathExists = true;
	sfd.Filter = "All files (*.*)|*.*|" + frm.SelectedPlugin.Name + " (*." + frm.SelectedPlugin.FileExtension + ")|*." + frm.SelectedPlugin.FileExtension;
	// FilterIndex is 1-based, so 2 preselects the plugin's own file type.
	sfd.FilterIndex = 2;
	if (sfd.ShowDialog() != DialogResult.OK)
		return;

	MainClass.Instance.SaveMaps(frm.SelectedPlugin, sfd.FileName, wpts, frm.Perimeter, frm.WithIcons);
	}
}
}

private void BtnColor_Click(object sender, EventArgs e)
{
if (m_listbox.SelectedItem == null)
	return;

using (FormWptColor frm = new FormWptColor())
{
// Only the first selected waypoint is passed to the color dialog; on OK the list and map are
// redrawn.
frm.Waypoint = (Waypoint)m_listbox.SelectedItem;
if (frm.ShowDialog(this) == DialogResult.OK)
	{
	m_listbox.Invalidate();
	if (InvalidateParent != null)
	InvalidateParent(this, null);
	}
}
}
}
}
