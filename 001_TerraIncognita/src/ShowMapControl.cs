using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace TerraIncognita
{
    /// <summary>
    /// Класс, отображающий карту местности.
    /// </summary>
    internal class ShowMapControl: UserControl
    {
        private System.ComponentModel.IContainer components = null;

        // размер поправки точки клика по карте - для незначительных смещений мыши считать тот же объект, чтобы
        // не было ошибочных перемещений объектов их курсором
        public static Size ClickAreaSize = SystemInformation.DragSize;

        //Определения делегатов
        public delegate void delegateMapClick(int x, int y, MouseButtons button, bool gotFocus);
        public delegate void delegateMapPositionChanged();
        public delegate void delegateMapWheel(int x, int y, MouseButtons button, int delta);
        /// <summary>
        /// mapViewRectangle is the repainted clip area with its location in absolute map pixels,
        /// and the Graphics origin is moved to that area's top-left corner, so a handler draws a
        /// map point at that point minus mapViewRectangle.Location. OnPaint passes false for
        /// ignoreVisibleSelected.
        /// </summary>
        public delegate void delegateUserPaint(Graphics graphics, System.Drawing.Rectangle mapViewRectangle, bool ignoreVisibleSelected);
        /// <summary>
        /// Used to re-enter SetPositionCenter on the control's thread through Invoke.
        /// </summary>
        private delegate void delegate_SetPositionCenter(Point value);

        // события
        private delegateMapClick m_mapClick;
        private delegateMapWheel m_mapWheel;
        private delegateMapPositionChanged m_mapPositionChanged;
        private delegateUserPaint m_userPaint;

        /// <summary>
        /// MapClick carries absolute map pixels from GetAbsoluteMapPosition and a flag that is true
        /// when the press came while neither the control nor its form was focused at the last mouse
        /// move. Each accessor reads the current delegate, builds the combined list and installs it
        /// with CompareExchange only if the field still holds what was read; otherwise it retries
        /// with the newly seen value, so concurrent subscriptions are not lost. The other three
        /// events use the same loop.
        /// </summary>
        public event delegateMapClick MapClick
        {
            add
            {
                delegateMapClick delegateMapClick2 = this.m_mapClick;
                delegateMapClick delegateMapClick;
                do
                {
                    delegateMapClick = delegateMapClick2;
                    delegateMapClick2 = System.Threading.Interlocked.CompareExchange<delegateMapClick>(ref this.m_mapClick, (delegateMapClick)System.Delegate.Combine(delegateMapClick, value), delegateMapClick2);
                }
                while (delegateMapClick2 != delegateMapClick);
            }
            // Removal uses the same retry loop; Delegate.Remove returns the list unchanged when
            // the handler is not in it.
            remove
            {
                delegateMapClick delegateMapClick2 = this.m_mapClick;
                delegateMapClick delegateMapClick;
                do
                {
                    delegateMapClick = delegateMapClick2;
                    delegateMapClick2 = System.Threading.Interlocked.CompareExchange<delegateMapClick>(ref this.m_mapClick, (delegateMapClick)System.Delegate.Remove(delegateMapClick, value), delegateMapClick2);
                }
                while (delegateMapClick2 != delegateMapClick);
            }
        }
        public event delegateMapWheel MapWheel
        {
            add
            {
                delegateMapWheel delegateMapWheel2 = this.m_mapWheel;
                delegateMapWheel delegateMapWheel;
                do
                {
                    delegateMapWheel = delegateMapWheel2;
                    delegateMapWheel2 = System.Threading.Interlocked.CompareExchange<delegateMapWheel>(ref this.m_mapWheel, (delegateMapWheel)System.Delegate.Combine(delegateMapWheel, value), delegateMapWheel2);
                }
                while (delegateMapWheel2 != delegateMapWheel);
            }
            remove
            {
                delegateMapWheel delegateMapWheel2 = this.m_mapWheel;
                delegateMapWheel delegateMapWheel;
                do
                {
                    delegateMapWheel = delegateMapWheel2;
                    delegateMapWheel2 = System.Threading.Interlocked.CompareExchange<delegateMapWheel>(ref this.m_mapWheel, (delegateMapWheel)System.Delegate.Remove(delegateMapWheel, value), delegateMapWheel2);
                }
                while (delegateMapWheel2 != delegateMapWheel);
            }
        }
        public event delegateMapPositionChanged MapPositionChanged
        {
            add
            {
                delegateMapPositionChanged delegateMapPositionChanged2 = this.m_mapPositionChanged;
                delegateMapPositionChanged delegateMapPositionChanged;
                do
                {
                    delegateMapPositionChanged = delegateMapPositionChanged2;
                    delegateMapPositionChanged2 = System.Threading.Interlocked.CompareExchange<delegateMapPositionChanged>(ref this.m_mapPositionChanged, (delegateMapPositionChanged)System.Delegate.Combine(delegateMapPositionChanged, value), delegateMapPositionChanged2);
                }
                while (delegateMapPositionChanged2 != delegateMapPositionChanged);
            }
            remove
            {
                delegateMapPositionChanged delegateMapPositionChanged2 = this.m_mapPositionChanged;
                delegateMapPositionChanged delegateMapPositionChanged;
                do
                {
                    delegateMapPositionChanged = delegateMapPositionChanged2;
                    delegateMapPositionChanged2 = System.Threading.Interlocked.CompareExchange<delegateMapPositionChanged>(ref this.m_mapPositionChanged, (delegateMapPositionChanged)System.Delegate.Remove(delegateMapPositionChanged, value), delegateMapPositionChanged2);
                }
                while (delegateMapPositionChanged2 != delegateMapPositionChanged);
            }
        }
        public event delegateUserPaint UserPaint
        {
            add
            {
                delegateUserPaint delegateUserPaint2 = this.m_userPaint;
                delegateUserPaint delegateUserPaint;
                do
                {
                    delegateUserPaint = delegateUserPaint2;
                    delegateUserPaint2 = System.Threading.Interlocked.CompareExchange<delegateUserPaint>(ref this.m_userPaint, (delegateUserPaint) System.Delegate.Combine(delegateUserPaint, value), delegateUserPaint2);
                }
                while (delegateUserPaint2 != delegateUserPaint);
            }
            remove
            {
                delegateUserPaint delegateUserPaint2 = this.m_userPaint;
                delegateUserPaint delegateUserPaint;
                do
                {
                    delegateUserPaint = delegateUserPaint2;
                    delegateUserPaint2 = System.Threading.Interlocked.CompareExchange<delegateUserPaint>(ref this.m_userPaint, (delegateUserPaint) System.Delegate.Remove(delegateUserPaint, value), delegateUserPaint2);
                }
                while (delegateUserPaint2 != delegateUserPaint);
            }
        }

        /// <summary>
        /// When true, OnPaint outlines each base-layer tile with a gray dashed rectangle and writes
        /// its tile indices, taken after wrapping, in the tile's top-left corner.
        /// </summary>
        public bool TileBordersVisible = false;

        /// <summary>
        /// Index 0 is the base layer: its tiles use m_tileSize, its resolution sets the zoom of the
        /// other layers and the scale bar, and it alone draws placeholders for missing tiles.
        /// Layers are painted in array order, so later layers cover earlier ones. Null or empty
        /// means no map.
        /// </summary>
        public MapLayerTiles[] m_layers = null;
        /// <summary>
        /// When set, tile indices wrap modulo m_tileCropRight and m_tileCropBottom, and
        /// CorrectBordersPosition does no clamping.
        /// </summary>
        private bool m_fullGlobe = false;   // мир гладкий - по горизонтали и вертикали карта зациклена

        /// <summary>
        /// Crop bounds count base tiles: the map spans [left, right) horizontally and [top, bottom)
        /// vertically, and right and bottom are also the wrap counts for a full globe. The defaults
        /// describe a single tile.
        /// </summary>
        private int m_tileCropLeft = 0;   // величина обрезки тайлов слева
        private int m_tileCropTop = 0;    // величина обрезки тайлов сверху
        private int m_tileCropRight = 1;  // величина обрезки тайлов справа
        private int m_tileCropBottom = 1; // величина обрезки тайлов снизу

        /// <summary>
        /// Base-layer tile size in pixels; all center, crop and click arithmetic uses it. A zero
        /// dimension makes NormalizePosition and ToMapTile return early.
        /// </summary>
        internal Size m_tileSize = new Size(16, 16);

        /// <summary>
        /// The view center is tile (m_centerTileX, m_centerTileY) plus this pixel offset, and
        /// NormalizePosition keeps the offset inside one tile. The absolute center is tile * size +
        /// offset: with 256-pixel tiles, tile 10 and offset 100 give x = 2660.
        /// </summary>
        protected Point m_centerTileOffset;
        protected int m_centerTileX;
        protected int m_centerTileY;
        /// <summary>
        /// Control-pixel location of the last press. It is reset to (-1, -1) on release so that
        /// OnMouseMove can ignore moves that have no press behind them.
        /// </summary>
        protected Point m_buttonDownPoint;
        protected Point m_buttonDownPointAbsolute;
        private Point m_cursorPosition;
        /// <summary>
        /// Set once the cursor strays beyond ClickAreaSize from the press point; a release with it
        /// set raises no MapClick.
        /// </summary>
        protected bool m_longMove;
        /// <summary>
        /// hasFocus is refreshed on every mouse move. gotFocus is set at a press that follows a
        /// move made while unfocused, and it is cleared on release.
        /// </summary>
        private bool hasFocus;
        private bool gotFocus;
        /// <summary>
        /// Total cursor displacement from the press point as seen at the previous drag step;
        /// dragging moves the map by the change in this value.
        /// </summary>
        private Point m_relativeMouseMove;
        private int m_zoomLevel;

        // контрастность карты
        private float m_Contrast = 1f;          //[0..128], 128 - полный инвертор, 0 - серый
        private float m_ContrastLevel = 0.5f;   //[0..1], 1 - все пиксели темнее станут черными, 0 - светлыми

        // установка контраста и уровня отсечения
        public void SetContrast(float value, float midLevel)
        {
            // Out-of-range input is clamped rather than rejected: 200 becomes 128, and a midLevel
            // of -0.3 becomes 0. A contrast of exactly 1 means no adjustment, because OnPaint
            // calls AdjustContrast only when the value differs from 1. Invalidate repaints every
            // tile with the new values.
            value = Math.Max(value, 0);  value = Math.Min(value, 128);
            midLevel = Math.Max(midLevel, 0f);  midLevel = Math.Min(midLevel, 1f);
            m_Contrast = value;
            m_ContrastLevel = midLevel;
            Invalidate();
        }

        public ShowMapControl()
        {
            InitializeComponent();

            // Opaque with UserPaint and AllPaintingInWmPaint means no background is erased, so
            // OnPaint must cover every pixel itself. That is why it fills light gray when there
            // are no layers and draws a placeholder for missing base tiles.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.Selectable, false);
            SetStyle(ControlStyles.ResizeRedraw, true);
            // Clicks are reported through MapClick from OnMouseUp, which applies the drag
            // threshold, rather than through the standard click handling.
            SetStyle(ControlStyles.StandardClick, false);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // ShowMapControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "ShowMapControl";
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Удалить все слои за один раз
        /// </summary>
        public void RemoveAllLayers()
        {
            m_layers = null;
        }

        /// <summary>
        /// Add MapSource to an array - use it as a new map layer
        /// </summary>
        public void AddMapLayer(IMapSourcePlugin plugin)
        {
            // The array grows by one element per call, so layers are stacked on top in the order
            // they are added.
            if (m_layers == null)
            {
                m_layers = new MapLayerTiles[1];
            }
            else
            {
                Array.Resize<MapLayerTiles>(ref m_layers, m_layers.Length + 1);
            }

            int newIndex = m_layers.Length - 1;
            m_layers[newIndex] = new MapLayerTiles(this, plugin);
            // A non-base layer takes the base layer's current resolution, so all layers show the
            // same scale. The first layer is not given a zoom here.
            if (newIndex > 0)
            {
                m_layers[newIndex].SetZoomLevel(m_layers[0].Resolution);
            }
            this.Invalidate();
        }

        /// <summary>
        /// Remove the layer with MapSource
        /// </summary>
        public void RemoveMapLayer(IMapSourcePlugin plugin)
        {
            // check if there are no layers
            if (m_layers == null)
            {
                return;
            }

            for (int i = 0; i < m_layers.Length; i++)
            {
                // The first layer whose Equals(plugin) returns true is removed and the method
                // returns, so at most one layer goes per call.
                if (m_layers[i].Equals(plugin))
                {
                    // remove it from the array
                    this.Invalidate();

                    // last map layer will be removed
                    if (m_layers.Length == 1)
                    {
                        // Removing the only layer returns to the null state instead of leaving an
                        // empty array.
                        m_layers = null;
                        return;
                    }

                    // copy the layers back
                    for (; i < m_layers.Length - 1; )
                    {
                        // Every later layer shifts down one slot. Removing index 1 of [A, B, C]
                        // gives [A, C, C], and the resize then drops the trailing C.
                        m_layers[i] = m_layers[i + 1];
                        ++i;
                    }
                    // remove the last one
                    Array.Resize<MapLayerTiles>(ref m_layers, m_layers.Length - 1);

                    return;
                }
            }
        }

        /// <summary>
        /// Перерисовка карты местности
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {

            // With no layers, only the invalid area is filled, since the Opaque style means
            // nothing else paints it.
            if (m_layers == null || m_layers.Length == 0)
            {
                e.Graphics.FillRectangle(Brushes.LightGray, e.ClipRectangle);
                return;
            }

            for (int i = 0; i < m_layers.Length; i++)
            {
                // Finds the leftmost visible base tile. The center point sits at Width/2, so if
                // the center offset is smaller than that, whole tiles are stepped back to cover
                // the gap. With Width 800, 256-pixel tiles, center tile 10 and offset 100, the gap
                // of 300 needs ceil(300/256) = 2 tiles, so drawing starts at tile 8.
                int tileX = m_centerTileX;
                if (m_centerTileOffset.X < this.Width / 2)
                {
                    tileX -= (int)Math.Ceiling((double)(this.Width / 2 - m_centerTileOffset.X) / m_tileSize.Width);
                }

                // Screen x of the first column, which is zero or negative: 400 - 100 = 300, minus
                // 2 * 256, gives -212. Tiles 8, 9 and 10 then land at -212, 44 and 300, and the
                // center point at 300 + 100 = 400. When the offset is at least Width/2, the
                // ceiling is zero and the value stays Width/2 - offset.
                int firstColumnOffset = this.Width / 2 - m_centerTileOffset.X;
                firstColumnOffset -= (int)Math.Ceiling((double)firstColumnOffset / m_tileSize.Width) * m_tileSize.Width;


                // The first row and its screen y are found the same way from Height and the
                // vertical offset.
                int tileY = m_centerTileY;
                if (m_centerTileOffset.Y < this.Height / 2)
                {
                    tileY -= (int)Math.Ceiling((double)(this.Height / 2 - m_centerTileOffset.Y) / m_tileSize.Height);
                }

                int firstLineOffset = this.Height / 2 - m_centerTileOffset.Y;
                firstLineOffset -= (int)Math.Ceiling((double)firstLineOffset / m_tileSize.Height) * m_tileSize.Height;

                Size tileSize = m_tileSize;

                int cropBottom = m_tileCropBottom;
                int cropRight = m_tileCropRight;

                // Layers after the first may have tiles that are a whole multiple of the base tile
                // size; their starting index, screen offset and wrap count are rescaled from the
                // base grid.
                if (i > 0)
                {
                    tileSize = m_layers[i].TileSize;

                    // With base tiles of 256 and layer tiles of 512, divide is 2. Base tile 9 lies
                    // in layer tile 4, one base tile to the right of its edge, so the first column
                    // moves 256 pixels left and tileX becomes 4. The wrap count shrinks by the
                    // same factor, with a floor of 1 to keep the modulo below valid. When divide
                    // is 1 or less, the base values are used unchanged.
                    int divide = tileSize.Width / m_tileSize.Width;
                    if (divide > 1)
                    {
                        firstColumnOffset -= ((tileX % divide) * (m_tileSize.Width));
                        tileX /= divide;

                        cropRight /= divide;
                        if (cropRight < 1)
                        {
                            cropRight = 1;
                        }
                    }

                    // Rows are rescaled the same way.
                    divide = tileSize.Height / m_tileSize.Height;
                    if (divide > 1)
                    {
                        firstLineOffset -= ((tileY % divide) * (m_tileSize.Height));
                        tileY /= divide;

                        cropBottom /= divide;
                        if (cropBottom < 1)
                        {
                            cropBottom = 1;
                        }
                    }
                }

                // On a wrapping map, a negative start index is raised once by the wrap count, and
                // each index is taken modulo it below. With cropRight 4, a start of -1 becomes 3,
                // and the columns load tiles 3, 0, 1 and 2.
                if (tileX < 0 && m_fullGlobe)
                {
                    tileX += cropRight;
                }

                if (tileY < 0 && m_fullGlobe)
                {
                    tileY += cropBottom;
                }

                // Columns needed to reach the right edge from the first column: with Width 800 and
                // a first column at -212, ceil(1012 / 256) = 4 tiles, ending at 812.
                int tilesNumberWidth = (int)Math.Ceiling((double)(this.Width - firstColumnOffset) / (double)tileSize.Width);
                int tilesNumberHeight = (int)Math.Ceiling((double)(this.Height - firstLineOffset) / (double)tileSize.Height);

                for (int yy = 0; yy < tilesNumberHeight; yy++)
                {
                    int tileDisplayY = firstLineOffset + yy * tileSize.Height;
                    int tileLoadY = tileY + yy;
                    if (m_fullGlobe)
                    {
                        tileLoadY %= cropBottom;
                    }
                    for (int xx = 0; xx < tilesNumberWidth; xx++)
                    {
                        int tileDisplayX = firstColumnOffset + xx * tileSize.Width;

                        int tileLoadX = tileX + xx;
                        if (m_fullGlobe)
                        {
                            tileLoadX %= cropRight;
                        }

                        // Tiles that lie entirely outside the clip rectangle are skipped before
                        // any bitmap is requested, so a repaint from InvalidateTile fetches only
                        // the tiles it touches.
                        if (tileDisplayX + tileSize.Width <= e.ClipRectangle.Left)
                        {
                            continue;
                        }
                        if (tileDisplayX >= e.ClipRectangle.Right)
                        {
                            continue;
                        }
                        if (tileDisplayY + tileSize.Height <= e.ClipRectangle.Top)
                        {
                            continue;
                        }
                        if (tileDisplayY >= e.ClipRectangle.Bottom)
                        {
                            continue;
                        }

                        // A null result means the layer has no image for this tile.
                        Bitmap tileImage = m_layers[i].GetBitmapForTile(tileLoadX, tileLoadY);

                        if (tileImage != null)
                        {
                            // draw tile in map
                            if (m_Contrast != 1)
                            {
                                // Contrast is applied to a 24-bit copy drawn from the tile, so the
                                // bitmap returned by the layer is not the one passed to
                                // AdjustContrast. The copy is created and disposed for each tile
                                // on each paint.
                                Bitmap tmp = new Bitmap(tileImage.Width, tileImage.Height, PixelFormat.Format24bppRgb);

                                using (Graphics gr = Graphics.FromImage(tmp))
                                    gr.DrawImage(tileImage, 0, 0, tileImage.Width, tileImage.Height);
                                SaveMapBackground.AdjustContrast(tmp, m_Contrast, m_ContrastLevel);
                                e.Graphics.DrawImage(tmp, tileDisplayX, tileDisplayY, tileImage.Width, tileImage.Height);
                                tmp.Dispose();
                            }
                            else
                            {
                                e.Graphics.DrawImage(tileImage, tileDisplayX, tileDisplayY, tileImage.Width, tileImage.Height);
                            }
                        }
                        else
                        {
                            // Only the base layer shows the placeholder image and the translated
                            // text for a missing tile. Upper layers leave the spot empty, so the
                            // layers beneath show through.
                            if (i == 0)
                            {
                                e.Graphics.DrawImage(Properties.Resources.leones, tileDisplayX, tileDisplayY, tileSize.Width, tileSize.Height);
                                e.Graphics.DrawString(Languages.TranslateText("missing map tile"), this.Font, Brushes.Black, tileDisplayX + 10, tileDisplayY + 10);
                            }
                        }

                        // The border and label use tileLoadX and tileLoadY, the indices after
                        // wrapping and rescaling.
                        if (TileBordersVisible && i == 0)
                        {
                            // border of map tile
                            using (Pen pen = new Pen(Color.Gray))
                            {
                                pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                                e.Graphics.DrawRectangle(pen, tileDisplayX, tileDisplayY, tileSize.Width, tileSize.Height);
                            }
                            // видимые для разработки номера тайлов карт
                            e.Graphics.DrawString(tileLoadX + "," + tileLoadY, this.Font, Brushes.Gray,
                                (float)tileDisplayX, (float)tileDisplayY);
                        }
                    }
                }
            }
            if (m_userPaint != null)
            {
                // The rectangle keeps the clip size, but its location is converted to absolute map
                // pixels: the view center in map pixels, minus half the control, plus the clip
                // origin. With a center x of 2660, Width 800 and a clip X of 44, this gives 2304.
                Rectangle mapViewRectangle = e.ClipRectangle;
                mapViewRectangle.X = m_centerTileX * m_tileSize.Width + m_centerTileOffset.X - this.Width / 2 + e.ClipRectangle.X;
                mapViewRectangle.Y = m_centerTileY * m_tileSize.Height + m_centerTileOffset.Y - this.Height / 2 + e.ClipRectangle.Y;
                
                System.Drawing.Drawing2D.Matrix mat = e.Graphics.Transform;
                e.Graphics.TranslateTransform(e.ClipRectangle.X, e.ClipRectangle.Y);
                m_userPaint(e.Graphics, mapViewRectangle, false);
                e.Graphics.Transform = mat;
                mat.Dispose();
            }

            // вывод копирайтов для источников данных
            List<string> copyrights = new List<string>();
            for (int i = 0; i < m_layers.Length; i++)
            {
                string copyright = m_layers[i].Copyright;
                if (!String.IsNullOrEmpty(copyright) && !copyrights.Contains(copyright))
                {
                    copyrights.Add(copyright);
                }
            }
            float heightY = this.Height;
            foreach (string copyright in copyrights)
            {
                SizeF size = e.Graphics.MeasureString(copyright, this.Font);
                heightY -= size.Height;
                e.Graphics.DrawString(copyright, this.Font, Brushes.White, this.Width - size.Width - 1, heightY - 1);
                e.Graphics.DrawString(copyright, this.Font, Brushes.Black, this.Width - size.Width, heightY);
            }

            // The scale bar needs a positive base resolution, read as distance per pixel; the
            // guard keeps the divisions finite. m_layers[0] exists here because of the early
            // return at the top.
            if (m_layers[0].Resolution > 0)
            {
                // соотношение размеров
                double size = MainClass.Instance.DistanceUnitCoef;            // метры
                // Starts from one DistanceUnitCoef and switches to a thousandth of it when its bar
                // would exceed 250 pixels. It then grows the distance tenfold while the bar is
                // under 50 pixels, and cuts a long bar by a fifth or a half. With DistanceUnitCoef
                // 1000 and resolution 0.5, the bar is 2000 pixels, so the size becomes 1. Tenfold
                // steps give 10 (20 px) and 100 (200 px), and since 200 > 120 it halves to 50 at
                // 100 pixels.
                int length = (int)(size / m_layers[0].Resolution);            // пикселы
                if (length > 250)
                {
                    size /= 1000;   // км
                    length /= 1000;
                }
                while (length < 50)
                {
                    size *= 10;
                    length = (int)(size / m_layers[0].Resolution);
                }
                if (length > 240) size /= 5;
                else if (length > 120) size /= 2;
                length = (int)(size / m_layers[0].Resolution);

                // A half-transparent white box one text line high, 5 pixels above the bottom edge,
                // sits behind a bracket with 6-pixel ticks at both ends of the bar; the distance
                // label is centered in the box.
                Rectangle controlRect = new Rectangle(4,0,length+2,(int)Math.Ceiling((double)Font.GetHeight())+1);
                controlRect.Y = this.Height - controlRect.Height - 5;
                using (Brush brush = new SolidBrush(Color.FromArgb(128, Color.White)))
                    e.Graphics.FillRectangle(brush, controlRect);
                Point[] lines = new Point[] { new Point (5,controlRect.Bottom-7), new Point(5,controlRect.Bottom-1),
                    new Point(5+length,controlRect.Bottom-1), new Point(5+length,controlRect.Bottom-7) };
                e.Graphics.DrawLines(Pens.Black, lines);
                using (StringFormat sf = new StringFormat())
                {
                    sf.Alignment = StringAlignment.Center;
                    e.Graphics.DrawString(MainClass.Instance.ToDistance((float)size), Font, Brushes.Black, controlRect, sf);
                }
            }
        }

        /// <summary>
        /// Перерисовать указанный масштабируемый тайл
        /// </summary>
        public void InvalidateTile(int x, int y)
        {
            // Inverse of the placement in OnPaint, using base tiles only: screen x = (x -
            // centerTileX) * width - offset + Width/2. With center tile 10, offset 100 and Width
            // 800, tile 9 gives -256 - 100 + 400 = 44, which matches the painted column.
            Rectangle rectangle = new Rectangle(0, 0, m_tileSize.Width, m_tileSize.Height);
            rectangle.X = (x - m_centerTileX) * m_tileSize.Width - m_centerTileOffset.X + (this.Width / 2);
            rectangle.Y = (y - m_centerTileY) * m_tileSize.Height - m_centerTileOffset.Y + (this.Height / 2);
            this.Invalidate(rectangle);
        }

        /// <summary>
        /// Обработка события изменения размеров контрола
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            // After a resize the view is re-centered or clamped to the map bounds before listeners
            // are told.
            base.OnSizeChanged(e);
            CorrectBordersPosition();
            UpdateStatusCoordinates();
        }

        /// <summary>
        /// Обработка нажатия мыши
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // hasFocus reflects the focus seen at the last mouse move, so a press that activates
            // the window reports gotFocus as true to MapClick.
            if (!hasFocus)
                gotFocus = true;
            base.OnMouseDown(e);
            m_cursorPosition = e.Location;
            m_buttonDownPoint = e.Location;
            m_buttonDownPointAbsolute = this.GetAbsoluteMapPosition(e.X, e.Y);
            // Each press starts as a potential click; the virtual overload then resets the drag
            // accumulation.
            m_longMove = false;

            OnMouseDown(m_buttonDownPointAbsolute, e.Button);
        }

        /// <summary>
        /// Обработка отпускания мыши
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            m_cursorPosition = e.Location;
            // ClickAreaSize is static and comes from the system drag size, so it is shared by all
            // instances. The distance from the press point is compared per axis, and strictly
            // greater means a drag: with a 4 by 4 area, moving 5 pixels across and 0 down counts
            // as a drag.
            if ((Math.Abs(m_buttonDownPoint.X - m_cursorPosition.X) > ClickAreaSize.Width)
                || (Math.Abs(m_buttonDownPoint.Y - m_cursorPosition.Y) > ClickAreaSize.Height))
            {
                 m_longMove = true;
            }

            // MapClick is raised from the virtual overload before the press point is cleared and
            // gotFocus reset, so handlers see this press's focus state.
            OnMouseUp(this.GetAbsoluteMapPosition(e.X, e.Y), e.Button);

            this.m_buttonDownPoint = new Point(-1, -1);
            gotFocus = false;
        }

        /// <summary>
        /// Обработка перетаскивания курсора мыши
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Focus is sampled on every move, ready for the next press.
            hasFocus = this.Focused || this.ParentForm.Focused;
            base.OnMouseMove(e);
            m_cursorPosition = e.Location;
            // The drag flag is also set during moves, so a drag that returns to the press point
            // still raises no click on release.
            if ((Math.Abs(m_buttonDownPoint.X - m_cursorPosition.X) > ClickAreaSize.Width)
                || (Math.Abs(m_buttonDownPoint.Y - m_cursorPosition.Y) > ClickAreaSize.Height))
            {
                m_longMove = true;
            }

            // The button is the one currently held, so the map pans only while the left or middle
            // button is down.
            OnMouseMove(this.GetAbsoluteMapPosition(e.X, e.Y), e.Button);
        }

        /// <summary>
        /// обработка прокрутки колеса мыши
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            m_cursorPosition = e.Location;

            // Wheel input is forwarded with map coordinates, and the control does no zooming here;
            // listeners are told of a position change after the handler runs.
            if (this.m_mapWheel != null)
            {
                var mousePoint = GetAbsoluteMapPosition(e.X, e.Y);
                m_mapWheel(mousePoint.X, mousePoint.Y, e.Button, e.Delta);
                UpdateStatusCoordinates();
            }
        }

        /// <summary>
        /// Обработка нажатия мыши
        /// </summary>
        protected virtual void OnMouseDown(Point location, MouseButtons button)
        {
            // Resetting the accumulated displacement makes the first drag step measure from the
            // press point.
            m_relativeMouseMove = new Point(0, 0);
        }

        /// <summary>
        /// Обработка отпускания мыши
        /// </summary>
        protected virtual void OnMouseUp(Point location, MouseButtons button)
        {
            // запускать обработку с данными - не для тащения карты (чего быть не может)
            // а для пробуждения запроса информации объектам (чтобы легче было накликивать)
            if ( !m_longMove && this.m_mapClick != null )
            {
                // gotFocus lets the handler tell apart a click that only activated the window.
                m_mapClick(location.X, location.Y, button, gotFocus);
                UpdateStatusCoordinates();
            }
        }

        /// <summary>
        /// Обработка перетаскивания курсора мыши
        /// </summary>
        protected virtual void OnMouseMove(Point location, MouseButtons button)
        {
            if (button == MouseButtons.Left || button == MouseButtons.Middle)
            {
                // проверить, не пришло ли фальшивое сообщение WM_MOUSEMOVE при активации приложения
                // с помощью щелчка по заголовку неактивной формы Маршруты - тогда кнопка мыши не нажата,
                // но m_buttonDownPoint установлен (фальш.сообщ.WM_LBUTTONDOWN)
                if (this.m_buttonDownPoint.X != -1)
                {
                    // запустить тащение
                    Point prevRelativeMouseMove = m_relativeMouseMove;
                    // The map moves by the change since the previous step, in the opposite
                    // direction to the cursor, so the content follows the pointer. Pressing at
                    // (100, 100) and moving to (110, 95) moves the center by (-10, 5); moving on
                    // to (115, 95) adds (-5, 0).
                    m_relativeMouseMove = new Point(m_cursorPosition.X - m_buttonDownPoint.X, m_cursorPosition.Y - m_buttonDownPoint.Y);
                    MoveMapRelative(-(m_relativeMouseMove.X - prevRelativeMouseMove.X), -(m_relativeMouseMove.Y - prevRelativeMouseMove.Y));
                    // Clamping after each step keeps the view inside the map even while dragging
                    // past an edge.
                    CorrectBordersPosition();
                    UpdateStatusCoordinates();
                }
            }
        }
        
        /// <summary>
        /// Расставить границы рисования так, чтобы не вылезали за пределы карты
        /// </summary>
        private void CorrectBordersPosition()
        {
            if (m_fullGlobe)
            {
                // не работает для круглых карт - да и настраивать особо нечего
                return;
            }

            // сдвиг по горизонтали
            int moveX = 0;
            // Map extent in base-tile pixels: with a crop of 0..4 and 256-pixel tiles it is
            // 0..1024.
            int maxX = m_tileCropRight * m_tileSize.Width;
            int minX = m_tileCropLeft * m_tileSize.Width;
            int currentX = m_centerTileX * m_tileSize.Width + m_centerTileOffset.X;
            // When the control is at least as wide as the map, the center snaps to the middle of
            // the map. Otherwise the view shifts just enough for its edges to stay inside the map.
            // With an extent of 0..1024, Width 800 and a center of 900, the right edge at 1300
            // overshoots by 276, so the center moves to 624.
            if (this.Width >= maxX - minX)
            {
                // контрол шире карты
                moveX = currentX - (maxX + minX) / 2;
            }
            else
            {
                // контрол уже карты
                int maxPosition = currentX + this.Width / 2;
                int minPosition = currentX - this.Width / 2;
                if (maxPosition > maxX)
                {
                    moveX = maxPosition - maxX;
                }
                else if (minPosition < minX)
                {
                    moveX = minPosition - minX;
                }
            }

            // сдвиг по вертикали
            int moveY = 0;
            // Vertical bounds follow the same rule, using rows and Height.
            int maxY = m_tileCropBottom * m_tileSize.Height;
            int minY = m_tileCropTop * m_tileSize.Height;
            int currentY = m_centerTileY * m_tileSize.Height + m_centerTileOffset.Y;
            if (this.Height >= maxY - minY)
            {
                // контрол выше карты
                moveY = currentY - (maxY + minY) / 2;
            }
            else
            {
                // контрол ниже карты
                int maxPosition = currentY + this.Height / 2;
                int minPosition = currentY - this.Height / 2;
                if (maxPosition > maxY)
                {
                    moveY = maxPosition - maxY;
                }
                else if (minPosition < minY)
                {
                    moveY = minPosition - minY;
                }
            }

            // The moves are computed as current minus target, hence the negation. A zero move
            // returns early in MoveMapRelative without repainting.
            MoveMapRelative(-moveX, -moveY);
        }

        /// <summary>
        /// сдвинуть координаты в плоскости карты внутри тайлов
        /// </summary>
        private void MoveMapRelative(int x, int y)
        {
            if (x == 0 && y == 0)
            {
                return;
            }

            // The offset moves first, then whole tiles are carried from the offset into the tile
            // index, and the whole control is repainted.
            m_centerTileOffset.Offset(x, y);
            NormalizePosition(ref m_centerTileX, ref m_centerTileY, ref m_centerTileOffset);

            this.Invalidate();
        }

        /// <summary>
        /// Нормализовать координаты размещения объекта на карте внутри тайла
        /// </summary>
        private void NormalizePosition(ref int tileX, ref int tileY, ref Point offset)
        {
            if (m_tileSize.Width == 0 || m_tileSize.Height == 0)
            {
                // деление на ноль
                return;
            }

            // Integer division truncates toward zero, so a negative offset needs one extra tile.
            // An offset of -10 with 256-pixel tiles gives 0 - 1 = -1 tile, and the offset becomes
            // -10 + 256 = 246. A positive 600 gives 2 tiles and an offset of 88.
            int tilesOffsetX = 0;
            if ((offset.X >= m_tileSize.Width) && m_tileSize.Width > 0)
            {
                tilesOffsetX = offset.X / m_tileSize.Width;
            }
            else if (offset.X < 0)
            {
                tilesOffsetX = offset.X / m_tileSize.Width - 1;
            }

            int tilesOffsetY = 0;
            if ((offset.Y >= m_tileSize.Height) && m_tileSize.Height > 0)
            {
                tilesOffsetY = offset.Y / m_tileSize.Height;
            }
            else if (offset.Y < 0)
            {
                tilesOffsetY = offset.Y / m_tileSize.Height - 1;
            }

            if (tilesOffsetX != 0)
            {
                tileX += tilesOffsetX;
                // On a wrapping map the index is brought into [0, m_tileCropRight). C# % keeps the
                // sign, so -1 with 4 stays -1 and is then raised to 3.
                if (m_fullGlobe)
                {
                    tileX %= m_tileCropRight;
                    if (tileX < 0)
                    {
                        tileX += m_tileCropRight;
                    }
                }
                offset.X -= tilesOffsetX * m_tileSize.Width;
            }

            if (tilesOffsetY != 0)
            {
                tileY += tilesOffsetY;
                if (m_fullGlobe)
                {
                    tileY %= m_tileCropBottom;
                    if (tileY < 0)
                    {
                        tileY += m_tileCropBottom;
                    }
                }
                offset.Y -= tilesOffsetY * m_tileSize.Height;
            }
        }

        /// <summary>
        /// установка данных о карте
        /// </summary>
        public void SetMapParameters(int cropLeft, int cropTop, int cropRight, int cropBottom, Size tileSize, bool fullGlobe)
        {
            // Bounds and tile size are stored before CorrectBordersPosition, which reads them.
            // Each layer's ClearTilesCache is called next, and listeners are told last.
            m_tileCropLeft = cropLeft;
            m_tileCropTop = cropTop;
            m_tileCropRight = cropRight;
            m_tileCropBottom = cropBottom;
            m_tileSize = tileSize;
            m_fullGlobe = fullGlobe;
            CorrectBordersPosition();
            if (m_layers != null)
            {
                for (int i = 0; i < m_layers.Length; i++)
                {
                    m_layers[i].ClearTilesCache();
                }
            }
            UpdateStatusCoordinates();
        }

        /// <summary>
        /// Position of the center of the view in map pixels
        /// </summary>
        public Point PositionCenter
        {
            get
            {
                // Normalized tile plus offset gives absolute map pixels, as in the example at the
                // center fields.
                return FromMapTile(m_centerTileX, m_centerTileY, m_centerTileOffset);
            }
        }

        /// <summary>
        /// Sets the position center.
        /// </summary>
        /// <param name="value">The value.</param>
        public void SetPositionCenter(Point value)
        {
            // cросс-поточный вызов старт
            if (this.InvokeRequired)
            {
                // Off the UI thread, the call is re-run on the control's thread through Invoke,
                // which waits for it to finish, and this call then returns.
                delegate_SetPositionCenter d = new delegate_SetPositionCenter(SetPositionCenter);
                this.Invoke(d, new object[] { value });
                return;
            }
            // cросс-поточный вызов финиш

            ToMapTile(value, out m_centerTileX, out m_centerTileY, out m_centerTileOffset);
            // ToMapTile splits the point by truncating division: 2660 with 256-pixel tiles gives
            // tile 10 and offset 100. The new center is then clamped to the map, repainted and
            // reported.
            CorrectBordersPosition();
            this.Invalidate();
            UpdateStatusCoordinates();
        }

        /// <summary>
        /// Abolute position on the map using pixels of click
        /// </summary>
        protected Point GetAbsoluteMapPosition(int x, int y)
        {
            // Starts from the center offset and shifts by the point's distance from the control
            // center. FromMapTile is linear, so the offset need not stay within one tile. With a
            // center of 2660 and Width 800, x = 0 gives 2260.
            Point pos = m_centerTileOffset;
            pos.Offset(x - this.Width / 2, y - this.Height / 2);
            return FromMapTile(m_centerTileX, m_centerTileY, pos);
        }

        /// <summary>
        /// Returns map view rectangle in map coordinates
        /// </summary>
        /// <returns></returns>
        internal System.Drawing.Rectangle GetMapViewRectangle()
        {
            // The top-left corner in map pixels plus the control size in pixels.
            System.Drawing.Rectangle mapViewRectangle = new System.Drawing.Rectangle()
            {
                Location = GetAbsoluteMapPosition(0, 0),
                Width = this.Width,
                Height = this.Height
            };

            return mapViewRectangle;
        }

        /// <summary>
        /// Привести точку на карте с учетом тайлов к абсолютной позиции в пикселах
        /// </summary>
        private Point FromMapTile(int tileX, int tileY, Point tileOffset)
        {
            // tile * size + offset on each axis.
            return new Point(tileX * m_tileSize.Width + tileOffset.X, tileY * m_tileSize.Height + tileOffset.Y);
        }

        /// <summary>
        /// Абсолютная позиция на карте по координатам в пикселах
        /// </summary>
        private void ToMapTile(Point pos, out int tileX, out int tileY, out Point tileOffset)
        {
            if (m_tileSize.Width == 0 || m_tileSize.Height == 0)
            {
                // деление на ноль
                tileX = 0; tileY = 0;
                tileOffset = Point.Empty;
                return;
            }

            // Truncating division: for negative positions the quotient rounds toward zero and the
            // offset comes out negative, so -10 gives tile 0 and offset -10.
            tileX = pos.X / m_tileSize.Width;
            tileY = pos.Y / m_tileSize.Height;
            tileOffset = new Point(pos.X - tileX * m_tileSize.Width, pos.Y - tileY * m_tileSize.Height);
        }

        /// <summary>
        /// доведение до верхнего уровня информации о координатах точек карты и размере контрола
        /// </summary>
        private void UpdateStatusCoordinates()
        {
            // The event carries no data; listeners read PositionCenter or GetMapViewRectangle
            // themselves.
            if (m_mapPositionChanged != null)
            {
                m_mapPositionChanged();
            }
        }

        public int ZoomLevel
        {
            get { return m_zoomLevel; }
            set
            {
                // The level is stored even when there are no layers; layers receive a level only
                // through this setter.
                m_zoomLevel = value;
            
                if (m_layers == null || m_layers.Length == 0)
                {
                    return;
                }
            
                // The base layer takes the level, and every other layer takes the base layer's
                // resulting resolution, as AddMapLayer does for new layers.
                m_layers[0].SetZoomLevel(value);
                float resolution = m_layers[0].Resolution;
                for (int i = 1; i < m_layers.Length; i++)
                {
                    m_layers[i].SetZoomLevel(resolution);
                }
            }
        }
    }
}
