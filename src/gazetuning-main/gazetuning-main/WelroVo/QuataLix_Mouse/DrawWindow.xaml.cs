/*
 * Draws the gaze trace, a preview gaze dot and a dwell-click ring and square onto three images of
 * a mouse-transparent overlay window, turning screen-pixel input into WPF units with the matrix
 * read once the window handle exists. The setter methods only store the size, colour and history
 * length that later drawing calls read. Opacity is the one setting applied at once. Each drawing
 * goes through ScreenImage so its coordinates stay window positions. Before OnSourceInitialized
 * the matrix is identity, so pixels are used as units.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace JalteRio
{
    /// <summary>
    /// DrawWindow.xaml の相互作用ロジック
    /// 画面全体に重ねる透明なウィンドウ：視線トレース(TraceImage)・ドウェルクリックの残り時間(DwellImage)・視線ポイント(GazePointImage)
    /// </summary>
    public partial class DrawWindow : Window
    {
        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        /// <summary>
        /// These extended-style bits are OR'ed onto the window in OnSourceInitialized, so mouse
        /// input goes to the windows underneath.
        /// </summary>
        const int GWL_EXSTYLE = (-20);
        const int WS_EX_TRANSPARENT = 0x00000020;   //クリックを下のウィンドウへ通す
        const int WS_EX_LAYERED = 0x00080000;

        //MainWindow.xaml の ButtonTraceColor_0..7 の順
        static readonly Brush[] traceColors = { Brushes.White, Brushes.Yellow, Brushes.Red, Brushes.Blue, Brushes.Cyan, Brushes.Lime, Brushes.Magenta, Brushes.Black };

        private MainWindow _m;
        /// <summary>
        /// At 150% scaling this divides by 1.5, so pixel 300 becomes 200 units.
        /// </summary>
        private Matrix fromDevice = Matrix.Identity;    //画面のピクセル → ウィンドウの単位
        private List<Point> tracePoints = new List<Point>();
        /// <summary>
        /// Maximum number of trace points kept. It starts at 0, so until KeepValueSet is called
        /// CreateGazePoint drops every point and draws nothing.
        /// </summary>
        private int keepValue;
        private float traceSize = 1;
        private Brush traceBrush = Brushes.White;
        private float pointSize = 30;

        public DrawWindow(MainWindow m)
        {
            InitializeComponent();
            _m = m;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource source = (HwndSource)PresentationSource.FromVisual(this);
            // The window handle and its DPI transform only exist from this point, so the matrix
            // cannot be read in the constructor.
            fromDevice = source.CompositionTarget.TransformFromDevice;
            SetWindowLong(source.Handle, GWL_EXSTYLE, GetWindowLong(source.Handle, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_LAYERED);
        }

        public void KeepValueSet(int n)
        {
            keepValue = n;
        }

        public void GazeTraceSizeChange(float px)
        {
            traceSize = px;
        }

        public void GazeTraceColorChange(int n)
        {
            // Any n outside 0..7 throws IndexOutOfRangeException.
            traceBrush = traceColors[n];
        }

        public void GazeTraceOpacityChange(float percent)
        {
            // For example, 40 becomes an opacity of 0.4.
            TraceImage.Opacity = percent / 100.0f;
        }

        public void GazePointSizeChange(float px)
        {
            pointSize = px;
        }

        public void CreateGazePoint(int x, int y)
        {
            tracePoints.Add(fromDevice.Transform(new Point(x, y)));
            // Drops the oldest points; with keepValue 3 and 5 points, the first 2 are removed.
            if (tracePoints.Count > keepValue)
                tracePoints.RemoveRange(0, tracePoints.Count - keepValue);
            if (tracePoints.Count == 0) return;

            StreamGeometry line = new StreamGeometry();
            using (StreamGeometryContext ctx = line.Open())
            {
                // The figure is open and unfilled and starts at the oldest point; with one point,
                // PolyLineTo gets an empty list.
                ctx.BeginFigure(tracePoints[0], false, false);
                ctx.PolyLineTo(tracePoints.GetRange(1, tracePoints.Count - 1), true, true);
            }
            // The pen uses the current brush and size, so a change repaints the whole line on the
            // next point.
            TraceImage.Source = ScreenImage(new GeometryDrawing(null, new Pen(traceBrush, traceSize), line));
        }

        public void CreatePreviewGazePoint(int x, int y)
        {
            // pointSize is a diameter: 30 gives a radius of 15 units.
            GazePointImage.Source = ScreenImage(new GeometryDrawing(traceBrush, null, new EllipseGeometry(fromDevice.Transform(new Point(x, y)), pointSize / 2, pointSize / 2)));
        }

        //残り時間の円(半径 range)と、CheckDwellClickRange が判定する範囲(中心から ±dwellRange の正方形)
        public void CreateDwellCircle(int range, int dwellRange, int x, int y)
        {
            Point center = fromDevice.Transform(new Point(x, y));
            // For x=500 and dwellRange=50, the square spans pixels 450 to 550, converted corner by
            // corner.
            Rect area = new Rect(fromDevice.Transform(new Point(x - dwellRange, y - dwellRange)), fromDevice.Transform(new Point(x + dwellRange, y + dwellRange)));
            // Only the horizontal scale M11 is applied to the radius.
            double radius = range * fromDevice.M11;
            Pen pen = new Pen(traceBrush, traceSize);

            DrawingGroup group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(null, pen, new RectangleGeometry(area)));
            group.Children.Add(new GeometryDrawing(null, pen, new EllipseGeometry(center, radius, radius)));
            DwellImage.Source = ScreenImage(group);
        }

        public void GazeTraceRemove()
        {
            tracePoints.Clear();
            // Clearing the list as well makes the next point start a new line.
            TraceImage.Source = null;
        }

        //描画の座標がそのまま画面の位置になるよう、左上(0,0)を含め画面の範囲で切り取る
        private ImageSource ScreenImage(Drawing drawing)
        {
            DrawingGroup group = new DrawingGroup();
            // DrawingImage takes its size from the drawing's bounds, so this invisible square at
            // the origin keeps (0,0) as the image's top-left instead of cropping to the geometry.
            group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 1, 1))));
            group.Children.Add(drawing);
            // Clipping limits the bounds to the window size, so shapes beyond the window are cut
            // off.
            group.ClipGeometry = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight));
            return new DrawingImage(group);
        }
    }
}
