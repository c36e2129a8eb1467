/*
 * Drives the mouse pointer from an eye tracker. At startup it probes for a TM5 client device and a
 * Tobii tracker. Each gaze sample is smoothed with a moving average over a ring buffer, the cursor
 * is moved to the result, and the point is written to standard output as '@'-separated records
 * ending in '#'. A second loop reads colon-separated commands from standard input to toggle the
 * gaze mouse, change smoothing or dwell times and report device state, passing UI work to the
 * SynchronizationContext captured at start. Dwell clicking runs in two stages checked every 0.1 s:
 * a steady gaze fixes a target, then staying inside a box around it until a shrinking circle
 * closes sends a left click there. Start runs Init_Form, Init_DrawWindow, Init_GazeDevice and
 * Init_ClickTimer in that order, and the handlers started by Init_GazeDevice rely on main_thread
 * and drawWindow set by the earlier steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.CompilerServices;
using Tobii.InteractionLib;
using Tobii.StreamEngine;
using System.Diagnostics;
using System.IO;
using System.Media;
using Miyasuku.TM5;

namespace JalteRio
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>

    //変化が激しかったので、ネットを参考に移動平均を取ることにしました。

    

    public partial class MainWindow : Window
    {
        
        //使用するデバイスの情報
        private class GazeInfo
        {
            private MainWindow _m;
            bool _mouseEnable = false;

            /// <summary>
            /// Holds the primary screen size in physical pixels from Check_Resolution, which
            /// New_Tobii_GazeData registers as the display area; Resolution_X and Resolution_Y are
            /// separate properties that Init_GazeDevice does not fill.
            /// </summary>
            public Vector2 Resolution {get; set; }
            public int Resolution_X { get; set; }
            public int Resolution_Y { get; set; }
            /// <summary>
            /// Gates cursor movement and dwell checks in both gaze handlers; calibration and the
            /// dwell click clear it for their duration and set it again afterwards.
            /// </summary>
            public bool Mouse_Enable {
                get { return _mouseEnable; }
                set { _mouseEnable = value; }
            }

            /// <summary>
            /// Move_Average is the moving-average window length in samples and the modulus into the
            /// 60-slot ring buffers, so it has to stay between 1 and 60; Move_Pow is the device
            /// divisor that SmoothButtonChange divides by to get that length.
            /// </summary>
            public int Move_Average { get; set; }
            public int Move_Pow { get; set; }

            /// <summary>
            /// Device names hold what CheckDeviceName_Tobii and CheckDeviceName_Miyasuku return,
            /// and a name containing "Not" marks the device unusable in Init_GazeDevice. Use_Device
            /// is the label sent in reply to the EyeTracker_Use command.
            /// </summary>
            public string Tobii_Device_Name { get; set; }
            public bool Tobii_Device_CanUse { get; set; }
            public string Miyasuku_Device_Name { get; set; }
            public bool Miyasuku_Device_CanUse { get; set; }
            public string Use_Device { get; set; }

            public GazeInfo(MainWindow m)
            {
                _m = m;
            }
        }

        //視線情報
        public class Vector2
        {
            /// <summary>
            /// Plain integer pair; in this file it carries the screen size in physical pixels.
            /// </summary>
            public int X { get; set; }
            public int Y { get; set; }
            public Vector2(int _x, int _y)
            {
                this.X = _x;
                this.Y = _y;
            }
        }
        /// <summary>
        /// PathNameConverter splices tg into a composite format string and formats it, so any brace
        /// inside tg would be parsed as a format item; every caller here passes a fixed path or the
        /// result of GetCalibrationPath.
        /// </summary>
        public static class PNC
        {    /// <summary>
             /// ファイル名を修正出来ます
             /// Builder版は %launcher_location% が修正可能です
             /// Launcher版は %launcher_location% が修正可能です
             /// </summary>   
            public static string PathNameConverter(string tg)
                            => string.Format("{0}" + tg + "{1}", "", "");
        }



        // 以下コールバックメソッドで必要な初期化処理などをして、
        // その後、`intlib.WaitAndUpdate()` を周期的に呼んでください。
        // このスレッドは止めないでください。

        #region private 
        private const char wordSepChar = '@';
        /// <summary>
        /// Separators and tags of the records written to standard output (tag@field@...#); the
        /// writers below spell these strings out literally, so any change here has to be made there
        /// as well.
        /// </summary>
        private const char blockSepChar = '#';
        private const string WelroVoStr = "WelroVo";
        private const string eyePosStr = "EyePos";
        private const string headPosStr = "HeadPos";
        private const string headRotStr = "HeadRot";
        private const string eyeToScreenStr = "EyeToScreen";

        /// <summary>
        /// Created by New_Tobii_GazeData and pumped by its background loop; it is disposed either
        /// by that loop when no gaze data arrives or by _FormClosed.
        /// </summary>
        private Tobii.InteractionLib.IInteractionLib intlib;

        //視線情報管理
        static GazeInfo GI  = null;
        /// <summary>
        /// Created in CheckDeviceName_Miyasuku and set back to null when no device is connected or
        /// at shutdown; WndProc and the calibration methods read it as a static field.
        /// </summary>
        private static Miyasuku.TM5.TM5Client tm5;

        //GazeData保存
        static string clickSEStr = App.DataFilePath + "\\clickSE.wav";
        static string dwellClickSEStr = App.DataFilePath + @".\Resources\dwellClickSE.wav";
        /// <summary>
        /// Timestamp in microseconds of the first eye-origin and first head-pose event; later
        /// records print their time relative to it in milliseconds, and 0 means not yet set.
        /// </summary>
        static float fTimeStampEyePos = 0.0f, fTimeStampHeadPos = 0.0f;
        static bool tobiiGazeDataFlag = false;
        static List<double> origin_x = new List<double>();
        static List<double> origin_y = new List<double>();
        /// <summary>
        /// Ring buffers for the moving average, indexed by count % Move_Average; their length of 60
        /// equals the largest window SmoothButtonChange can return (60 / 1).
        /// </summary>
        static double[] ar_origin_x = new double[60];
        static double[] ar_origin_y = new double[60];
        /// <summary>
        /// Running sums of the samples currently in the window; each new sample is added and the
        /// one it overwrites is subtracted, so every average costs constant time.
        /// </summary>
        static double sum_x = 0;
        static double sum_y = 0;
        /// <summary>
        /// Number of valid samples since the last reset; an average is produced only once this
        /// exceeds Move_Average, that is once every ring slot holds a sample from the current run.
        /// </summary>
        static int count = 0;
        /// <summary>
        /// Last smoothed gaze point in screen pixels; -1 until the first full window, which
        /// DrawWindowTimer(object, EventArgs) checks for.
        /// </summary>
        static int v_x = -1;
        static int v_y = -1;
        static double sum_time;

        //3Dモデル用のデータ
        static float leftEyePoseData_z = 0;
        /// <summary>
        /// Latest valid z of each eye from the Tobii origin events, sent in reply to the PosZ
        /// command.
        /// </summary>
        static float rightEyePoseData_z = 0;


        //視線情報トレース
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Cancellation sources for the Tobii pump loop (cancellation) and the fallback dwell
        /// poller (clickTraceCancellation); each is cancelled and disposed before it is replaced.
        /// </summary>
        private CancellationTokenSource clickTraceCancellation;
        /// <summary>
        /// Seconds between dwell checks in DrawWindowTimer; it is also the time per trace point
        /// used to turn gazeTraceTime into a point count.
        /// </summary>
        static float drawWindowInterval = 0.1f;
        static DrawWindow drawWindow;
        /// <summary>
        /// UI SynchronizationContext captured in Start; device callbacks and the stdin reader use
        /// Post or Send on it to touch WPF objects.
        /// </summary>
        static SynchronizationContext main_thread;
        static Stopwatch drawWindowWatch;
        /// <summary>
        /// Current trace and point settings; gazeTraceOpacity and gazePointSize are 0–4 level
        /// indices that GazeTraceOpacity_Change and GazePointSize_Change map to real values.
        /// </summary>
        static float gazeTraceTime = 3;
        static float gazeTraceSize = 1;
        static int gazeTraceOpacity = 3;
        static int gazePointSize = 2;

        //デバッグ用
        static Stopwatch DebugWatch = new System.Diagnostics.Stopwatch();

        //視線内の動作関連
        bool trace_flag,gazePoint_flag;

        //ボタンの動作関連
        static int clickWaitValue = 0;
        SoundPlayer clickSE_Player;
        SoundPlayer dwellClickSE_Player;
        public const uint WM_DEVICECHANGE = 0x0219;             //デバイス接続時の作動
        /// <summary>
        /// Device-change wParam codes; WndProc only reacts to DEVNODES_CHANGED, DEVICEARRIVAL and
        /// DEVICEREMOVECOMPLETE.
        /// </summary>
        public const uint DBT_DEVNODES_CHANGED = 0x0007;
        public const uint DBT_DEVICEARRIVAL = 0x8000;
        public const uint DBT_DEVICEQUERYREMOVE = 0x8001;
        public const uint DBT_DEVICEQUERYREMOVEFAILED = 0x8002;
        public const uint DBT_DEVICEREMOVEPENDING = 0x8003;
        public const uint DBT_DEVICEREMOVECOMPLETE = 0x8004;


        /// <summary>
        /// Divisor per device used by SmoothButtonChange, where a larger value gives a shorter
        /// averaging window. EYETRACKER5 and PCEYE5 share the value 3, so a comparison against
        /// either one matches both.
        /// </summary>
        private enum GazeDevice_Pow
        {
            EYETRACKER5 = 3,
            EYETRACKER4C = 1,
            PCEYE5 = 3,
            Unknown = 1,
            TM5 = 1,
            EYEX = 1,
        }


        //視線によるボタン制御
        #region ClickFlag:視線ドウェルメソッド
        delegate void CallBack();
        private delegate void clickMethod(CallBack callBack);
        /// <summary>
        /// Point fixed by the first dwell stage; the click box and the click itself both use it.
        /// </summary>
        int target_x, target_y;
        bool click_flag = false;  //GaseClickFlag

        /// <summary>
        /// interval_timer is the seconds the gaze must stay in the click box before the click;
        /// interval_timer_dwell_s is the seconds of steady gaze needed to fix the target.
        /// </summary>
        float interval_timer = 2.0f, interval_timer_dwell_s = 2.0f;

        /// <summary>
        /// dwellRangeFlag selects the dwell stage: false while looking for a steady point, true
        /// once a target is fixed. dwellClickRangeFlag is set while a click is being sent and stops
        /// the gaze handlers from starting new dwell checks.
        /// </summary>
        bool dwellRangeFlag = false;
        Stopwatch dwellRangeWatch;
        bool dwellClickRangeFlag = false;
        Stopwatch dwellClickRangeWatch;
        /// <summary>
        /// Dwell tolerance in pixels: the largest allowed distance between consecutive samples in
        /// stage one and the half-width of the square click box in stage two. dwell_ellipse_range
        /// scales the countdown circle, which starts at 100 × 2 = 200.
        /// </summary>
        int dwell_range = 200;
        float dwell_ellipse_range = 2;
        /// <summary>
        /// Cleared while a click is being sent so the gaze handlers do not move the cursor away
        /// from the target.
        /// </summary>
        bool gazePointer_flag = true;
        /// <summary>
        /// Previous sample given to CheckDwellRange, used for its distance test.
        /// </summary>
        float one_back_data_x, one_back_data_y;
        #region User32の読み込み
        /// <summary>
        /// Win32 cursor and input calls; mouse_event with LEFTDOWN followed by LEFTUP produces a
        /// left click at the current cursor position.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern bool GetCursorPos(out POINT lppoint);
        [DllImport("USER32.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void SetCursorPos(int X, int Y);
        [DllImport("USER32.dll", CallingConvention = CallingConvention.StdCall)]
        extern static void mouse_event(int dwFlags, int dx, int dy, int cButtons, int dwExtraInfo);
        const int MOUSEEVENTF_LEFTDOWN = 0x0002;            //左クリックボタンダウン
        const int MOUSEEVENTF_LEFTUP = 0x0004;              //左クリックボタン上げ
        #region Windowの構造体
        /// <summary>
        /// Matches the Win32 POINT layout of two 32-bit integers that GetCursorPos fills; the
        /// implicit operator lets it be used as a WPF Point.
        /// </summary>
        private struct POINT
        {
            public int X { get; set; }
            public int Y { get; set; }
            public static implicit operator Point(POINT point)
            {
                return new Point(point.X, point.Y);
            }
        }
        #endregion
        [DllImport("USER32.DLL")]//システムメニューのハンドルを取得
        static extern IntPtr GetSystemMenu(IntPtr hWnd, uint bRevert);
        [DllImport("USER32.DLL")]//既存のメニューを削除
        static extern uint RemoveMenu(IntPtr hMenu, uint nPosition, uint wFlags);
        [DllImport("user32.dll")]//ウィンドウスタイルを取得
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]//ウィンドウスタイルを変更
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        //閉じるボタン有効無効のうち無効にする
        const uint SC_CLOSE = 0xF060;
        //閉じるボタンを有効、または、無効にする
        const uint MF_BYCOMMAND = 0x00000000;
        //ウィンドウスタイルの値
        const int GWL_STYLE = (-16);//ウィンドウのスタイルを変更・取得
        const int WS_MAXIMIZEBOX = 0x00010000;//最大化無し
        #endregion
        /// <summary>
        /// Registers the Alt+X and Alt+C global shortcuts in Init_Form.
        /// </summary>
        private HotKeySample.HotKeyHelper _hotkey;
        #endregion
        #region SmoothChange:感度自動調整
        /// <summary>
        /// Background colours for the selected and unselected option buttons.
        /// </summary>
        static SolidColorBrush btn_on_color = Brushes.YellowGreen;
        static SolidColorBrush btn_off_color = Brushes.Gray;
        #endregion
        #endregion

        #region Connection

        public MainWindow()
        {
            InitializeComponent();
            
            
        }

        /// <summary>
        /// Runs once from Window_Loaded, after the window exists, so its handle and
        /// PresentationSource are available to Init_Form and Check_Resolution. main_thread is
        /// captured first because the later steps start handlers that post to it.
        /// </summary>
        void Start() {
            main_thread = SynchronizationContext.Current;
            Init_Form();                //フォーム自体の機能設定
            Init_DrawWindow();          //視線可視化フォーム準備
            Init_GazeDevice();          //視線検知装置準備
            Init_ClickTimer();          //ドウェルタイマー
        }

        /// <summary>
        /// Probes for TM5 and then Tobii, fills GI for whichever device is found and starts that
        /// device's data path. When both are present, the Tobii block runs last and overwrites the
        /// label, Move_Pow, Move_Average and Use_Device, while the branch below still takes the TM5
        /// path because it is tested first.
        /// </summary>
        private void Init_GazeDevice()
        {
            GI = new GazeInfo(this);

            // Has to run before New_Tobii_GazeData, which registers this size as the display area.
            GI.Resolution = Check_Resolution();

            GI.Miyasuku_Device_Name = CheckDeviceName_Miyasuku();
            // The probe returns "Not" or "NotConnecting" when there is no device, and this
            // Contains test catches both.
            if(GI.Miyasuku_Device_Name.Contains("Not"))
                GI.Miyasuku_Device_CanUse = false;
            else
            {
                GI.Miyasuku_Device_CanUse = true;
                Label_Tracker.Content = "Tracker: " + GI.Miyasuku_Device_Name;

                // Move_Pow is set before SmoothButtonChange because that method divides by it to
                // get the window length.
                GI.Move_Pow = CheckDevicePow_Miyasuku(GI.Miyasuku_Device_Name);
                GI.Move_Average = SmoothButtonChange(JalteRio.Properties.Settings.Default.sensitivity_value);
                GI.Mouse_Enable = true;
                GI.Use_Device = "EyeTech TM5";
            }

            
            GI.Tobii_Device_Name = CheckDeviceName_Tobii();
            if (GI.Tobii_Device_Name.Contains("Not"))
                GI.Tobii_Device_CanUse = false;
            else
            {
                GI.Tobii_Device_CanUse = true;
                Label_Tracker.Content = "Tracker: " + EyeTrackerNameContent(GI.Tobii_Device_Name);

                GI.Move_Pow = CheckDevicePow_Tobii(GI.Tobii_Device_Name);
                GI.Move_Average = SmoothButtonChange(JalteRio.Properties.Settings.Default.sensitivity_value);
                GI.Mouse_Enable = true;
                GI.Use_Device = "Tobii EyeTracker";
            }
            
            if(GI.Miyasuku_Device_CanUse) //テスト用
                Console.WriteLine("Miyasuku_" + GI.Miyasuku_Device_Name);
            if (GI.Tobii_Device_CanUse)
                Console.WriteLine("Tobii_" + GI.Tobii_Device_Name);
            Console.WriteLine("Use_" + GI.Use_Device);

            // All calibration buttons start hidden; each branch below shows only the ones its
            // device supports.
            Button_Normal.Visibility = Visibility.Hidden;
            Button_OnePoint.Visibility = Visibility.Hidden;
            Button_QuickCalibration.Visibility = Visibility.Hidden;

            // TM5 takes precedence: its two calibration buttons are shown and the device is
            // activated. If Activate throws, the exception is only logged, and the stdin command
            // reader is still started from finally.
            if (GI.Miyasuku_Device_CanUse)
            {
                try
                {
                    Button_Normal.Visibility = Visibility.Visible;
                    Button_OnePoint.Visibility = Visibility.Visible;

                    tm5.Activate();

                    clickWaitValue = 500;
                }catch(Exception e)
                {
                    Console.WriteLine(e);
                }
                finally
                {                    
                    Task.Run(() => { UnityConnectionMethod(); });
                }
                
            }
            else if(GI.Tobii_Device_CanUse)
            {

                
                Button_QuickCalibration.Visibility = Visibility.Visible;
                // GetCalibrationPath returns "NotWork" for a 4C when the older configuration tool
                // is installed, so quick calibration is disabled in that case.
                if (GetCalibrationPath(GI.Tobii_Device_Name) == "NotWork")
                {
                    Button_QuickCalibration.IsEnabled = false;
                }

                //Unityと接続させる
                if (cancellation != null)   //変に上書きされるのを阻止
                {
                    cancellation.Cancel();
                    cancellation.Dispose();
                    cancellation = null;
                }
                // A fresh source for each start, so any earlier pump loop sees its own token
                // cancelled.
                cancellation = new CancellationTokenSource();
                CancellationToken token = cancellation.Token;
                // Not awaited: it registers the callbacks, starts the pump loop and the command
                // reader on background tasks, and then control returns to startup.
                New_Tobii_GazeData(token);

            }
            else
            {
                // No tracker found: the quick-calibration button is shown but disabled, and
                // neither the gaze handlers nor the stdin reader start.
                Button_QuickCalibration.Visibility = Visibility.Visible;
                Button_QuickCalibration.IsEnabled = false;
            }

                

            // Each *_Onclick method takes the current state and switches to the opposite, so
            // passing true turns the feature off; here the gaze mouse starts off.
            GazeMouseEnableButton_Onclick(true);
            // StandUpPattern 0 starts with point and trace off. Pattern 1 shows the gaze point and
            // restores the saved trace setting by passing its negation. Any other value shows the
            // point with trace off.
            if (App.StandUpPattern == 0)
            {
                GazePointEnableButton_Onclick(true);
                GazeTraceEnableButton_Onclick(true);
            }
            else if (App.StandUpPattern == 1)
            {
                GazePointEnableButton_Onclick(false);
                GazeTraceEnableButton_Onclick(!JalteRio.Properties.Settings.Default.GazeTraceEnable);
            }
            else
            {
                GazePointEnableButton_Onclick(false);
                GazeTraceEnableButton_Onclick(true);
            }
        }


        /// <summary>
        /// Sets up the Tobii interaction library for the whole primary screen, attaches handlers
        /// for gaze point, eye origin and head pose, then pumps events on a background task until
        /// cancelled. The setup calls before the first await, WaitForDeviceConnection included, run
        /// on the calling UI thread.
        /// </summary>
        private async void New_Tobii_GazeData(CancellationToken cancelToken)
        {
            // The display area is registered at origin 0,0 with no offset, and the gaze handler
            // passes the reported coordinates straight to SetCursorPos.
            intlib = InteractionLibFactory.CreateInteractionLib(FieldOfUse.Interactive);
            intlib.CoordinateTransformAddOrUpdateDisplayArea(GI.Resolution.X, GI.Resolution.Y, 0, 0, 0, 0, "");
            intlib.CoordinateTransformSetOriginOffset(0.0f,0.0f);
            intlib.WaitForDeviceConnection();
            Console.WriteLine("StartUp");
            // Counts gaze events up to 2; the pump loop treats fewer than 2 after ten passes as no
            // live device.
            int evt_count = 0;
            #region GazeDataCallback
            #region GazeXYData
            // Handler for screen gaze points. Invalid samples are skipped and leave the window
            // unchanged, but the overflow reset at the end still runs.
            intlib.GazePointDataEvent += delegate (GazePointData evt)
            {
                if (evt_count < 2)  //Unity用
                    evt_count = evt_count + 1;
                if (evt.validity == Validity.Valid)
                {
                    // Moving average over a ring of Move_Average slots. Example with Move_Average
                    // 5: samples 1–5 fill slots 0–4 and are only added to the sum. Sample 6 goes
                    // into slot 0 and count becomes 6 > 5, so sample 1, read from slot 0 before
                    // the overwrite, is subtracted, leaving the sum of samples 2–6 divided by 5.
                    sum_x += evt.x;
                    sum_y += evt.y;
                    // The slot is read before it is overwritten because it holds the sample that
                    // is leaving the window.
                    double oldest_origin_x = ar_origin_x[count % GI.Move_Average];
                    double oldest_origin_y = ar_origin_y[count % GI.Move_Average];
                    ar_origin_x[count % GI.Move_Average] = evt.x;
                    ar_origin_y[count % GI.Move_Average] = evt.y;
                    count++;

                    // Nothing is output until the window is full, so no average ever contains a
                    // stale slot or a partial sum.
                    if (count > GI.Move_Average)
                    {
                        sum_x = sum_x - oldest_origin_x;
                        sum_y = sum_y - oldest_origin_y;
                        v_x = (int)(sum_x / GI.Move_Average);
                        v_y = (int)(sum_y / GI.Move_Average);

                        // Cursor placement and dwell checks happen only while the gaze mouse is
                        // on; the overlay drawing and the output record below run either way.
                        if (GI.Mouse_Enable)
                        {
                            if (gazePointer_flag)
                                SetCursorPos(v_x, v_y);

                            // Skipped while a dwell click is being sent. DrawWindowTimer itself
                            // limits dwell checks to one per drawWindowInterval.
                            if (!dwellClickRangeFlag)
                            {
                                DrawWindowTimer(); //クリック判定
                            }
                        }

                        if (gazePoint_flag)
                        {
                            // WPF objects may only be touched on the UI thread, so drawing is
                            // posted to main_thread; the lambda reads the static v_x and v_y when
                            // it runs, which may already hold a later sample.
                            main_thread.Post((_) =>
                            {
                                if (drawWindow != null)
                                {
                                    DrawWindow_GazePoint(v_x, v_y);
                                }
                            }, null);
                        }

                        // Adds the smoothed point to the trace on the UI thread.
                        if (trace_flag)
                        {
                            main_thread.Post((_) =>
                            {
                                drawWindow.CreateGazePoint(v_x, v_y);
                            }, null);
                        }
                        // Smoothed-point record for the reader on standard output:
                        // WelroVo@EyeToScreen@x@y#.
                        Console.WriteLine("WelroVo@EyeToScreen@" + v_x.ToString() + "@" + v_y.ToString() + "#");
                    }
                }
                // Resets long before int overflow: the average restarts from an empty window and
                // resumes after Move_Average new samples, since each ring slot is overwritten
                // before it is next subtracted.
                if (count >= 100000000)
                {
                    count = 0;
                    sum_x = 0;
                    sum_y = 0;
                }
            };
            #endregion
            #region GazeOriginData
            // Eye origin handler: stores each eye's z when it is valid and writes an EyePos record
            // with the time in ms since the first event, followed by each eye's validity and x, y,
            // z.
            intlib.GazeOriginDataEvent += delegate (GazeOriginData ev)
            {
                // 0 means unset, so the first event's timestamp becomes the zero point.
                if (fTimeStampEyePos == 0.0f)
                {
                    fTimeStampEyePos = ev.timestamp_us;
                }
                if (ev.leftValidity == Validity.Valid)
                {
                    leftEyePoseData_z = ev.left_z;
                }
                if (ev.rightValidity == Validity.Valid)
                {
                    rightEyePoseData_z = ev.right_z;
                }

                Console.WriteLine("WelroVo@EyePos@" + ((ev.timestamp_us - fTimeStampEyePos)/1000.0f).ToString()
                    + "@" + ev.leftValidity.ToString() + "@" + ev.left_x.ToString() + "@" + ev.left_y.ToString() + "@" + ev.left_z.ToString()
                    + "@" + ev.rightValidity.ToString() + "@" + ev.right_x.ToString() + "@" + ev.right_y.ToString() + "@" + ev.right_z.ToString() + "#");
            };
            #endregion
            #region HeadPoseData
            // Head pose handler: writes a HeadPos record (position validity and x, y, z) and a
            // HeadRot record (per-axis validity and rotation), both timed relative to the first
            // head event.
            intlib.HeadPoseDataEvent += delegate (HeadPoseData hev)
            {
                if (fTimeStampHeadPos == 0.0f)
                {
                    fTimeStampHeadPos = hev.timestamp_us;
                }

                Console.WriteLine("WelroVo@HeadPos@" + ((hev.timestamp_us - fTimeStampHeadPos) / 1000.0f).ToString()
                    + "@" + hev.position_validity.ToString() + "@" + hev.position_x.ToString() + "@" + hev.position_y.ToString() + "@" + hev.position_z.ToString() + "#");

                Console.WriteLine("WelroVo@HeadRot@" + ((hev.timestamp_us - fTimeStampHeadPos) / 1000.0f).ToString()
                    + "@" + hev.rotation_validity_x.ToString() + "@" + hev.rotation_validity_y.ToString() + "@" + hev.rotation_validity_z.ToString()
                    + "@" + hev.rotation_x.ToString() + "@" + hev.rotation_y.ToString() + "@" + hev.rotation_z.ToString() + "#");
            };
            #endregion
            #endregion
            // Background pump. The command reader starts on its own task, then the loop calls
            // WaitAndUpdate repeatedly, which dispatches the handlers above.
            await Task.Run(() => {
                int ver_count = 0;
                Task.Run(() => { UnityConnectionMethod(); });
                while (true)
                {
                    try
                    {
                        // Cancellation is turned into an exception so the catch below ends the
                        // loop; any other exception thrown inside the try ends it too.
                        if (cancelToken.IsCancellationRequested)
                        {
                            Console.WriteLine("Canceled");
                            cancelToken.ThrowIfCancellationRequested();
                        }
                        else
                        {
                            if (intlib != null)
                            {
                                intlib.WaitAndUpdate(1000);
                            }

                            // Connection check: ver_count stops at 10 and evt_count at 2. After
                            // ten pump passes with fewer than two gaze events, the Tobii path is
                            // torn down and dwell checks move to Gaze_Click_Trace_Manager.
                            if (ver_count < 10)  //Unity用、切断かどうかを判断する
                                ver_count = ver_count + 1;
                            if (ver_count >= 10 && evt_count < 2)
                            {
                                if (cancellation != null)   //変に上書きされるのを阻止
                                {
                                    cancellation.Cancel();
                                    cancellation.Dispose();
                                    cancellation = null;
                                }
                                if (intlib != null)
                                {
                                   intlib.Dispose();
                                }
                                // Device state and the new poller are set up on the UI thread.
                                main_thread.Post((_) => { 
                                    GI.Tobii_Device_CanUse = false;
                                    Gaze_Click_Trace_Manager();
                                }, null);
                                // Setting the count to 2 keeps this teardown from running again.
                                evt_count = 2;
                            }
                        }                        
                    }
                    catch(Exception e)
                    {
                        break;
                    }                    
                }
            },cancelToken);
        }

        /// <summary>
        /// TM5 eye-data handler using the same ring-buffer average as the Tobii handler, but it
        /// only collects samples while Mouse_Enable is on. A disabled mouse or a missing gaze
        /// position empties the window, so old samples are never averaged in when tracking resumes.
        /// </summary>
        private void TM5Client_ReportEyeData(object sender, ReportEyeDataEventArgs evt)
        {
            
            if (evt.Data.GazePosition != null)
            {
                if (GI.Mouse_Enable)
                {
                    sum_x += evt.Data.GazePosition.Value.X;
                    sum_y += evt.Data.GazePosition.Value.Y;
                    double oldest_origin_x = ar_origin_x[count % GI.Move_Average];
                    double oldest_origin_y = ar_origin_y[count % GI.Move_Average];
                    ar_origin_x[count % GI.Move_Average] = evt.Data.GazePosition.Value.X;
                    ar_origin_y[count % GI.Move_Average] = evt.Data.GazePosition.Value.Y;
                    count++;

                    // Same window-full rule as the Tobii handler; until then only the running sums
                    // grow.
                    if (count > GI.Move_Average)
                    {
                        sum_x = sum_x - oldest_origin_x;
                        sum_y = sum_y - oldest_origin_y;
                        v_x = (int)(sum_x / GI.Move_Average);
                        v_y = (int)(sum_y / GI.Move_Average);
                        if (gazePointer_flag)
                        {
                            SetCursorPos(v_x, v_y);
                        }


                        // Here the dwell check is posted to the UI thread, and DrawWindowTimer
                        // then posts again to read the cursor.
                        if (!dwellClickRangeFlag)
                        {
                            main_thread.Post((_) =>
                            {
                                DrawWindowTimer(); //クリック判定
                            }, null);
                        }
                    }

                    if (gazePoint_flag)
                    {
                        main_thread.Post((_) =>
                        {
                            DrawWindow_GazePoint(v_x, v_y);
                        }, null);
                    }

                    // Written for every sample, including before the window is full, when it
                    // repeats the last v_x and v_y (-1 before any average exists).
                    Console.WriteLine("WelroVo@EyeToScreen@" + v_x.ToString() + "@" + v_y.ToString() + "#");

                    if (count >= 100000000)
                    {
                        count = 0;
                        sum_x = 0;
                        sum_y = 0;
                    }
                }
                else
                {
                    // Clears the window once; later samples while paused find count already at 0.
                    if (count != 0)
                    {
                        count = 0;
                        sum_x = 0;
                        sum_y = 0;
                    }
                }
            }
            else
            {
                if (count != 0)
                {
                    count = 0;
                    sum_x = 0;
                    sum_y = 0;
                }
            }
        }
        #endregion

        #region Unity連携
        /// <summary>
        /// Command reader on standard input, one command per line in the form name or
        /// name:argument. UI work goes through main_thread.Send, which waits for the UI thread to
        /// finish before a reply line is written. exit is the only command that ends the loop, and
        /// a null line matches no command, so the loop reads again.
        /// </summary>
        void UnityConnectionMethod()
        {
            while (true)
            {
                // Console.ReadLine blocks until a line arrives, which is why this method runs on
                // its own pool task.
                string str = Console.ReadLine();       //入力スロット
                string[] str_parts = { null, null };

                if (str != null)
                    str_parts = str.Split(':');
                else
                    str_parts[0] = str;

                //メソッド分岐先
                if (str_parts[0] == "mouse_on")
                {
                    // mouse_on passes false, the "currently off" state, so the toggle turns the
                    // gaze mouse on; mouse_off does the reverse. The reply is 0 or 1 respectively.
                    main_thread.Send((_) => { GazeMouseEnableButton_Onclick(false); }, null);
                    Console.WriteLine("0");
                }
                else if (str_parts[0] == "mouse_off")
                {
                    main_thread.Send((_) => { GazeMouseEnableButton_Onclick(true); }, null);
                    Console.WriteLine("1");
                }
                else if (str_parts[0] == "exit")
                {
                    main_thread.Send((_) => { _FormClosed(); }, null);
                    break;
                }
                else if (str_parts[0] == "TotalChange")
                {
                    // TotalChange:n sets the smoothing level 0–4 as the buttons do; int.Parse
                    // throws on a missing or non-numeric argument, which ends this reader task.
                    // The window is emptied so samples averaged at the old length do not mix with
                    // the new one, and the new length is echoed after '!'.
                    int sm = int.Parse(str_parts[1]);
                    main_thread.Send((_) => { GI.Move_Average = SmoothButtonChange(sm); }, null);
                    count = 0;
                    sum_x = 0; sum_y = 0;
                    Console.WriteLine("!" + GI.Move_Average.ToString());
                    JalteRio.Properties.Settings.Default.sensitivity_value = sm;
                    JalteRio.Properties.Settings.Default.Save();
                }
                else if(str_parts[0] == "EyeTracker_Name")
                {
                    if (GI.Miyasuku_Device_CanUse) //テスト用
                        Console.WriteLine("Miyasuku_" + GI.Miyasuku_Device_Name);
                    if (GI.Tobii_Device_CanUse)
                        Console.WriteLine("Tobii_" + GI.Tobii_Device_Name);
                }
                else if(str_parts[0] == "EyeTracker_Use")
                {
                    Console.WriteLine("Use_" + GI.Use_Device);
                }
                else if (str_parts[0] == "Dwell")
                {
                    // Dwell:n and Dwell_S:n set the click time and the target time in whole
                    // seconds, since the argument is parsed as an int, and reset both dwell
                    // stages.
                    interval_timer = int.Parse(str_parts[1]);
                    CheckDwellRange_Reset();
                    main_thread.Send((_) => { CheckDwellClickRange_Reset(); }, null);
                }
                else if (str_parts[0] == "Dwell_S")
                {
                    interval_timer_dwell_s = int.Parse(str_parts[1]);
                    CheckDwellRange_Reset();
                    main_thread.Send((_) => { CheckDwellClickRange_Reset(); }, null);
                }
                else if (str_parts[0] == "PosZ")
                {
                    // The reply uses '_' separators, EyePosZ_left_right, taken from the last valid
                    // Tobii origin events.
                    Console.WriteLine("EyePosZ_" + leftEyePoseData_z.ToString() + "_" + rightEyePoseData_z.ToString());
                }
                else if (str_parts[0] == "PositionStart")
                {
                    // PositionStart and PositionEnd only send an acknowledgement and set
                    // tobiiGazeDataFlag.
                    Console.WriteLine("OK_S");
                    tobiiGazeDataFlag = true;
                }
                else if (str_parts[0] == "PositionEnd")
                {
                    Console.WriteLine("OK_E");
                    tobiiGazeDataFlag = false;
                }

            }
        }

        #endregion

        #region 視線可視化
        /// <summary>
        /// Fallback dwell poller started after the Tobii path gives up: it calls DrawWindowTimer
        /// every 25 ms on a pool thread, and DrawWindowTimer still allows only one real check per
        /// drawWindowInterval. Any earlier poller's source is cancelled and replaced first.
        /// </summary>
        private async void Gaze_Click_Trace_Manager()
        {
            if (clickTraceCancellation != null)
            {
                clickTraceCancellation.Cancel();
                clickTraceCancellation.Dispose();
                clickTraceCancellation = null;
            }
            clickTraceCancellation = new CancellationTokenSource();
            CancellationToken token = clickTraceCancellation.Token;
            

            await Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(25);
                    DrawWindowTimer();
                }
            }, token);
        }

        #region 視線情報トレース関連フォーム

        /// <summary>
        /// Creates and shows the overlay window, then loads the saved trace and point settings into
        /// both the labels and the overlay.
        /// </summary>
        private void Init_DrawWindow()
        {
            drawWindow = new DrawWindow(this);
            drawWindow.Show();
            drawWindowWatch = new Stopwatch();

            //視線トレース描画時間の取得と設定
            gazeTraceTime = JalteRio.Properties.Settings.Default.GazeTraceTime;
            GTT_Value.Content = gazeTraceTime.ToString("F1") + " [s]";
            // Trace time divided by drawWindowInterval and passed to KeepValueSet; for example, 3
            // s / 0.1 s gives about 30.
            int gazeTraceKeepValue = (int)(gazeTraceTime / drawWindowInterval);

            gazeTraceSize = JalteRio.Properties.Settings.Default.GazeTraceSize;
            GTS_Value.Content = gazeTraceSize.ToString("F0") + " [px]";
            drawWindow.GazeTraceSizeChange(gazeTraceSize);

            drawWindow.KeepValueSet(gazeTraceKeepValue);

            drawWindow.GazeTraceColorChange(JalteRio.Properties.Settings.Default.GazeTraceColor);

            gazePointSize = JalteRio.Properties.Settings.Default.GazePointSize;
            // gazePointSize is a level from 0 to 4; GazePointSize_Change turns it into 10–50 px.
            GPS_Value.Content = GazePointSize_Change(gazePointSize).ToString("F0") + "[px]";
            drawWindow.GazePointSizeChange(GazePointSize_Change(gazePointSize));

            gazeTraceOpacity = JalteRio.Properties.Settings.Default.GazeTraceOpacity;
            // TraceOpacityButtonChange both highlights the matching level button and returns the
            // opacity value, between 20 and 100.
            drawWindow.GazeTraceOpacityChange(TraceOpacityButtonChange(gazeTraceOpacity));
        }
        /// <summary>
        /// Throttle for dwell checks: it does nothing unless gaze click is on and runs a check at
        /// most once per drawWindowInterval, and the first call only starts the stopwatch. The
        /// check reads the real cursor position on the UI thread, so it follows the placed pointer.
        /// </summary>
        private void DrawWindowTimer()
        {
            if (!click_flag) return;
            if (drawWindowWatch == null) return;

            if (drawWindow != null)
            {
                if (!drawWindowWatch.IsRunning)
                {
                    drawWindowWatch.Start();
                }
                else
                {
                    // Seconds is the whole-second part and Milliseconds the remainder, so for
                    // spans under a minute the sum is the elapsed time in seconds. Example: at
                    // 0.12 s, 0 + 0.12 ≥ 0.1, so a check is posted and the stopwatch is reset to
                    // zero and stopped; the next call starts it again.
                    if (drawWindowWatch.Elapsed.Seconds + drawWindowWatch.Elapsed.Milliseconds / 1000f >= drawWindowInterval)
                    {
                        main_thread.Post((_) => { 
                            POINT point;
                            GetCursorPos(out point);
                            // click_flag is tested again because gaze click may have been switched
                            // off between posting and running.
                            if (click_flag)
                                DwellManage(point.X, point.Y);
                        }, null);
                        drawWindowWatch.Reset();
                    }
                }
            }
        }

        /// <summary>
        /// Timer-style overload that adds the latest smoothed point to the trace and does nothing
        /// until the first average exists.
        /// </summary>
        private void DrawWindowTimer(object sender, EventArgs e)
        {
            if (drawWindow != null && v_x != -1)
            {
                drawWindow.CreateGazePoint(v_x, v_y);
            }
        }

        /// <summary>
        /// Moves the preview dot, and does nothing until the overlay exists.
        /// </summary>
        private void DrawWindow_GazePoint(int x, int y)
        {
            if (drawWindow == null) return;
            drawWindow.CreatePreviewGazePoint(x, y);
        }


        #endregion
        #endregion

        #region 必要情報の取得
        #region 解像度取得
        /// <summary>
        /// Primary screen size in physical pixels: WPF reports it in device-independent units, so
        /// it is scaled by the main window's DPI transform. Example: 1536 × 864 at a 1.25 scale
        /// gives 1920 × 1080.
        /// </summary>
        private Vector2 Check_Resolution()
        {
            PresentationSource p = PresentationSource.FromVisual(Application.Current.MainWindow);
            Matrix m = p.CompositionTarget.TransformToDevice;
            double dx = m.M11;
            double dy = m.M22;
            int width = (int)(SystemParameters.PrimaryScreenWidth * dx);
            int height = (int)(SystemParameters.PrimaryScreenHeight * dy);

            return new Vector2(width, height);
        }
        #endregion
        #region デバイス情報取得
        /// <summary>
        /// Opens the Tobii Stream Engine API, takes the first local device URL and reads that
        /// device's name, mapping known names to the keys used by the switch tables below. Returns
        /// "NotConnecting" when no device is listed or any call throws.
        /// </summary>
        private static string CheckDeviceName_Tobii()
        {
            try
            {
                IntPtr api;
                Tobii.StreamEngine.Interop.tobii_api_create(out api, null);
                List<string> urls;
                Tobii.StreamEngine.Interop.tobii_enumerate_local_device_urls(api, out urls);
                if (urls.Count == 0)
                {
                    Console.WriteLine("Error: No device found");
                    return "NotConnecting";
                }
                IntPtr device;
                Tobii.StreamEngine.Interop.tobii_device_create(api, urls[0], Tobii.StreamEngine.Interop.tobii_field_of_use_t.TOBII_FIELD_OF_USE_INTERACTIVE, out device);
                string device_name;
                Tobii.StreamEngine.Interop.tobii_get_device_name(device, out device_name);
                Console.WriteLine("d_name:" + device_name);

                if (device_name == "") device_name = "EYETRACKER4C"; //名前が得られないのはEyeTracker4Cだけ
                else if (device_name.Contains("EyeX")) device_name = "EYEX";
                else if (device_name.Contains("Large_Eyetracker_5")) device_name = "EYETRACKER5";
                else if (device_name.Contains("Large_PC_Eye_5")) device_name = "PCEYE5";
                // Names that match none of the tests are returned as reported and fall to the
                // default cases: divisor 1, label Unknown, and no calibration path.
                return device_name;
            }catch(Exception e)
            {
                return "NotConnecting";
            }
        }

        /// <summary>
        /// Maps the device key to its GazeDevice_Pow divisor; any unknown name gets 1.
        /// </summary>
        private static int CheckDevicePow_Tobii(string device_name)
        {
            switch (device_name)
            {
                case "EYETRACKER5":
                    return (int)GazeDevice_Pow.EYETRACKER5;
                case "EYETRACKER4C":
                    return (int)GazeDevice_Pow.EYETRACKER4C;
                case "PCEYE5":
                    return (int)GazeDevice_Pow.PCEYE5;
                case "EYEX":
                    return (int)GazeDevice_Pow.EYEX;
                default:
                    return (int)GazeDevice_Pow.Unknown;
            }
        }
        #endregion
        #region キャリブレーション関連
        /// <summary>
        /// Launches the device's configuration tool with the RunAs verb on a pool thread, and
        /// returns without starting anything when no path is known. If the elevation prompt is
        /// refused or the executable is missing, Start throws and the exception is ignored.
        /// </summary>
        private static async void Tobii_Calibration(string device_name)
        {
            await Task.Run(() => {
                Process p = new Process();

                p.StartInfo.FileName = PNC.PathNameConverter(GetCalibrationPath(device_name));

                if (string.IsNullOrEmpty(p.StartInfo.FileName))
                {
                    return;
                }
                else
                {
                    p.StartInfo.Arguments = GetCalibrationOption(device_name);

                    p.StartInfo.Verb = "RunAs";
                    p.Exited += new EventHandler((o, e) => {
                        return;
                    });
                    try { p.Start(); } catch (Exception) { } //昇格の確認で「いいえ」、または設定ソフトが無い
                }
                return;
            });
        }

        /// <summary>
        /// Tool path for each device key. For EYETRACKER5 the x86 configuration path is used when
        /// that file exists. For EYETRACKER4C, the presence of the older EyeX configuration tool
        /// yields "NotWork", which Init_GazeDevice turns into a disabled button. Unknown keys give
        /// null.
        /// </summary>
        private static string GetCalibrationPath(string device_name)
        {
            switch (device_name)
            {
                case "EYETRACKER5":
                    if (File.Exists(PNC.PathNameConverter(@"C:\Program Files (x86)\Tobii\Tobii Configuration\Tobii.Configuration.exe")))
                        return @"C:\Program Files (x86)\Tobii\Tobii Configuration\Tobii.Configuration.exe";
                    else
                        return @"C:\Program Files\Tobii\Tobii EyeX\Tobii.Configuration.exe";
                case "EYETRACKER4C":
                    if (File.Exists(PNC.PathNameConverter(@"C:\Program Files (x86)\Tobii\Tobii EyeX Config\Tobii.EyeX.Configuration.exe")))
                        return "NotWork";
                    else
                        return @"C:\Program Files\Tobii\Tobii EyeX\Tobii.Configuration.exe";
                case "PCEYE5":
                    return @"C:\Program Files (x86)\Tobii Dynavox\Eye Tracking Settings\TobiiDynavox.EyeTrackingSettings";
                case "EYEX":
                    return @"C:\Program Files (x86)\Tobii\Tobii EyeX Config\Tobii.EyeX.Configuration.exe";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Command-line arguments added to the launch; null means none.
        /// </summary>
        private static string GetCalibrationOption(string device_name)
        {
            switch (device_name)
            {
                case "EYETRACKER5":
                    return @" -Q"; //実行後自動で閉じる
                case "EYETRACKER4C":
                    return @" -Q";
                case "PCEYE5":
                    return null;
                case "EYEX":
                    return @" -Q";
                default:
                    return null;
            }
        }
        #endregion
        #region デバイス名対応問題解決のため
        /// <summary>
        /// Display label for the tracker; the keys match the ones produced by
        /// CheckDeviceName_Tobii.
        /// </summary>
        private static string EyeTrackerNameContent(string deviceName)
        {
            switch (deviceName) {
                case "EYETRACKER5":
                    return "Eye Tracker 5";
                case "EYETRACKER4C":
                    return "Eye Tracker 4C / PCEye Mini";
                case "PCEYE5":
                    return "PCEye 5";
                case "EYEX":
                    return "EyeX";
                default:
                    return "Unknown";
            }
        }
        #endregion
        /// <summary>
        /// Sets tracing to all levels, creates a TM5Client, hooks its connection and eye-data
        /// events and connects. Returns the device name when a device is connected; otherwise it
        /// disposes the client, sets tm5 to null and returns "NotConnecting". Any exception returns
        /// "Not", and both failure strings pass the Contains("Not") test in Init_GazeDevice.
        /// </summary>
        private string CheckDeviceName_Miyasuku()
        {
            Miyasuku.TM5.ApplicationTraceSource.Source.Switch.Level = SourceLevels.All;
            try
            {
                tm5 = new TM5Client();
                tm5.Initialize();
                tm5.ReportConnectionResult += TM5Client_ReportConnectionResult;
                tm5.ReportEyeData += TM5Client_ReportEyeData;
                tm5.Connect();
                if (!tm5.CheckDeviceConnected()) 
                { 
                    tm5.Dispose();
                    tm5 = null;
                    return "NotConnecting";
                }
                else return tm5.Name;
            }catch(Exception e)
            {
                return "Not";
            }
            
        }

        /// <summary>
        /// Both branches return 1, so every TM5 name gets divisor 1.
        /// </summary>
        private static int CheckDevicePow_Miyasuku(string device_name)
        {
            if (device_name == "TM5") return 1;
            else return 1;
        }
        #endregion
        #region キャリブレーションメソッド関連
        #region Calibration関連
        /// <summary>
        /// Turns the gaze mouse off around the calibration call and back on afterwards. Nothing is
        /// awaited, so the whole body runs synchronously on the caller, and device_name is not
        /// read.
        /// </summary>
        private static async void Miyasuku_NormalCalibration(string device_name)
        {
            GI.Mouse_Enable = false;
            if (tm5.CanCalibrate)
            {
                tm5.Calibrate();
            }
            GI.Mouse_Enable = true;
        }

        /// <summary>
        /// Same pattern using the one-point calibration, guarded by CanOnePointCalibrate.
        /// </summary>
        private static async void Miyasuku_OnePointCalibration(string device_name)
        {
            GI.Mouse_Enable = false;
            if (tm5.CanOnePointCalibrate)
            {
                tm5.CalibrateWithOnePoint();
            }
            GI.Mouse_Enable = true;
        }
        #endregion

        #region ApplicationTraceSourceの不要なデータを表示しないよう簡単に変更
        /// <summary>
        /// A connection result only writes a StartUp line to standard output.
        /// </summary>
        private static void TM5Client_ReportConnectionResult(object sender, ReportConnectionResultEventArgs e)
        {
            Console.WriteLine("StartUp");

        }
        #endregion
        #endregion

        #region Connection 

        #region デバイス認識イベント

        /// <summary>
        /// Window message hook added in Init_Form. On device arrival, device removal or node
        /// changes it disconnects the TM5 client if the client no longer reports a connected
        /// device. It never sets handled, so WPF still processes every message.
        /// </summary>
        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            //デバイスが抜き差しされたら実行
            if (msg == WM_DEVICECHANGE)
            {
                //デバイス抜き差しによって処理を分ける
                //接続完了時・接続解除時・構成の変更が完了した時
                if (wParam.ToInt64() == DBT_DEVICEARRIVAL || wParam.ToInt64() == DBT_DEVICEREMOVECOMPLETE || wParam.ToInt64() == DBT_DEVNODES_CHANGED)
                {
                    if (tm5 != null && !tm5.CheckDeviceConnected())
                    {
                        tm5.Disconnect();
                    }
                }

            }
            return IntPtr.Zero;
        }
        #endregion



        #region ClickFlag:視線ドウェルメソッド
        /// <summary>
        /// Creates both dwell stopwatches and loads the saved click state, dwell range and times
        /// into the fields and labels. GazeClickEnableButton_OnClick is passed the negated saved
        /// flag so the toggle lands on the saved state, and it acts only while Mouse_Enable is
        /// true.
        /// </summary>
        void Init_ClickTimer()
        {
            dwellRangeWatch = new Stopwatch();
            dwellClickRangeWatch = new Stopwatch();

            GazeClickEnableButton_OnClick(!JalteRio.Properties.Settings.Default.GazeClickEnable);
            dwell_range = JalteRio.Properties.Settings.Default.gazeRange3;
            interval_timer = JalteRio.Properties.Settings.Default.gazeTime;
            interval_timer_dwell_s = JalteRio.Properties.Settings.Default.gazeRangeTime;
            GT_Value.Content = interval_timer.ToString("F2") + " [s]";
            GR_Value.Content = dwell_range.ToString() + " [px]";
            GRT_Value.Content = interval_timer_dwell_s.ToString("F2") + " [s]"; 
        }

        /// <summary>
        /// Sends the point to the current dwell stage. Entering stage two hides and clears the
        /// trace image, and CheckDwellClickRange_Reset shows it again.
        /// </summary>
        private void DwellManage(int x, int y)
        {
            if (!dwellRangeFlag)
            {
                CheckDwellRange(x,y);
            }
            else
            {
                drawWindow.TraceImage.Visibility = Visibility.Hidden;
                drawWindow.TraceImage.Source = null;
                CheckDwellClickRange(x,y);
            }
        }

        /// <summary>
        /// Stage one compares this sample with the previous one, taken one drawWindowInterval
        /// earlier. While every step stays under dwell_range px the stopwatch runs, and once it
        /// reaches interval_timer_dwell_s the current point becomes the target and stage two
        /// starts; a larger jump resets the timer. Example: with dwell_range 200, steps of 50 px
        /// every 0.1 s for 2 s fix a target even though the gaze has moved 1000 px in total.
        /// </summary>
        private void CheckDwellRange(int x, int y)
        {
            if (Math.Sqrt(Math.Pow(x - one_back_data_x, 2) + Math.Pow(y - one_back_data_y, 2)) < dwell_range)
            {
                if (!dwellRangeWatch.IsRunning)
                {
                    dwellRangeWatch.Start();
                }
                else
                {
                    if (dwellRangeWatch.Elapsed.Seconds + dwellRangeWatch.Elapsed.Milliseconds / 1000f >= interval_timer_dwell_s)
                    {
                        target_x = x;
                        target_y = y;
                        dwellRangeFlag = true;

                        CheckDwellRange_Reset();
                    }
                }
            }  
            else
                CheckDwellRange_Reset();

            // Stored on every call, so the next distance is always measured to the immediately
            // preceding sample.
            one_back_data_x = x;
            one_back_data_y = y;
        }

        /// <summary>
        /// Stops and zeroes the stage-one timer; there is nothing to do when it is not running or
        /// not yet created.
        /// </summary>
        private void CheckDwellRange_Reset()
        {
            if (dwellRangeWatch == null)
                return;
            if (dwellRangeWatch.IsRunning)
            {
                dwellRangeWatch.Stop();
                dwellRangeWatch.Reset();
            }
        }

        /// <summary>
        /// Stage two: while the point stays within ±dwell_range px of the target on both axes (a
        /// square box), the countdown runs. Leaving the box cancels stage two and goes back to
        /// stage one. The circle radius shrinks linearly from 200 to 0 over interval_timer seconds.
        /// </summary>
        private void CheckDwellClickRange(int x, int y)
        {
            if ((x <= target_x + dwell_range) && (x >= target_x - dwell_range))
            {
                if ((y <= target_y + dwell_range) && (y >= target_y - dwell_range))
                {
                    if (!dwellClickRangeWatch.IsRunning)
                    {
                        dwellClickRangeWatch.Start();

                    }
                    else
                    {
                        // Example with interval_timer 2.0: at 0.5 s timeRatio is 0.75 and the
                        // radius is 150, and from 2.0 s on the ratio is clamped to 0.
                        float time = dwellClickRangeWatch.Elapsed.Seconds + dwellClickRangeWatch.Elapsed.Milliseconds / 1000.0f;
                        float timeRatio = 1.0f - time / interval_timer;
                        if (timeRatio < 0) timeRatio = 0;

                        float range = timeRatio * (100.0f * dwell_ellipse_range);

                        main_thread.Post((_) => {
                            drawWindow.CreateDwellCircle((int)range, dwell_range, target_x, target_y);
                        }, null);

                        // Fires once per countdown, because dwellClickRangeFlag blocks re-entry
                        // until ExtendObj clears it.
                        if (timeRatio == 0 && dwellClickRangeFlag == false) {
                            dwellClickRangeFlag = true;
                            DwellClickMethod();

                        }
                    }
                }
                else
                    CheckDwellClickRange_Reset();
            }
            else
                CheckDwellClickRange_Reset();
        }

        /// <summary>
        /// Cancels stage two: stops its timer, returns to stage one, clears the dwell circle on the
        /// UI thread and shows the trace image again. The null test on dwellRangeWatch returns only
        /// before Init_ClickTimer has created both watches.
        /// </summary>
        private void CheckDwellClickRange_Reset()
        {
            if (dwellRangeWatch == null)
                return;
            if (dwellClickRangeWatch.IsRunning)
            {
                dwellClickRangeWatch.Stop();
                dwellClickRangeWatch.Reset();
            }

            // Back in stage one, a new steady point has to be found before another target is
            // fixed.
            dwellRangeFlag = false;
            main_thread.Post((_) => {                
                drawWindow.DwellImage.Source = null;
            }, null);
            drawWindow.TraceImage.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Hides the overlay images and pauses the gaze mouse, sends the click, then in finally
        /// restores everything and resets stage two, even if the click throws.
        /// </summary>
        private void DwellClickMethod()
        {
            try
            {
                HideObj(ClickMethodManage);
            }
            finally
            {
                ExtendObj();                
            }
        }
        #region !!複数の処理を場合分けする!!
        /// <summary>
        /// Pauses gaze-driven cursor movement and dwell input before running the callback, so the
        /// cursor is not moved off the target during the click.
        /// </summary>
        private void HideObj(CallBack callBack)
        {
            gazePointer_flag = false;
            GI.Mouse_Enable = false;
            drawWindow.DwellImage.Visibility = Visibility.Hidden;
            drawWindow.DwellImage.Source = null;
            // The callback is ClickMethodManage, which clicks at the fixed target.
            callBack();
        }
        #region クリックメソッド管理
        private void ClickMethodManage()
        {
            Click_Event_PointSelect(target_x, target_y);
        }
        #endregion
        /// <summary>
        /// Undoes HideObj, resets stage two and clears dwellClickRangeFlag last, so no new dwell
        /// click can start before the reset is done.
        /// </summary>
        private void ExtendObj()
        {
            drawWindow.TraceImage.Visibility = Visibility.Visible;
            drawWindow.DwellImage.Visibility = Visibility.Visible;
            gazePointer_flag = true;
            GI.Mouse_Enable = true;
            CheckDwellClickRange_Reset();
            dwellClickRangeFlag = false;
        }
        #endregion
        /// <summary>
        /// Moves the cursor to the dwell target, sends a left button down and then up there, and
        /// plays the dwell sound; it does nothing if gaze click has been switched off in the
        /// meantime. The nested finally blocks make every later step run even when an earlier one
        /// throws.
        /// </summary>
        private void Click_Event_PointSelect(int x, int y)
        {
            if (click_flag)
            {
                try
                {
                    gazePointer_flag = false;
                }
                finally
                {
                    try
                    {
                        SetCursorPos(x, y);
                    }
                    finally
                    {
                        try
                        {
                        // The empty catch lets the finally block still send the button-up, so the
                        // button is not left pressed.
                        mouse_event(MOUSEEVENTF_LEFTDOWN, 0, 0, 0, 0);
                        }
                        catch (Exception) { }
                        finally
                        {
                            mouse_event(MOUSEEVENTF_LEFTUP, 0, 0, 0, 0);
                            POINT point;
                            GetCursorPos(out point);
                            
                            gazePointer_flag = true;
                            dwellClickSE_Player.Play();
                        }
                    }
                }
            }

        }

        #endregion

        #region 手動クリックメソッド
        private void Image1_VisibleChange(object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        /// <summary>
        /// Manual click helpers that act at the current cursor position.
        /// </summary>
        private void Click_Event()
        {
            mouse_event(MOUSEEVENTF_LEFTDOWN, 0, 0, 0, 0);
            mouse_event(MOUSEEVENTF_LEFTUP, 0, 0, 0, 0);
        }

        private void Click_Down()
        {
            mouse_event(MOUSEEVENTF_LEFTDOWN, 0, 0, 0, 0);
        }

        private void Click_Up()
        {
            mouse_event(MOUSEEVENTF_LEFTUP, 0, 0, 0, 0);
        }
        #endregion

        #region フォームの設定
        /// <summary>
        /// Deferred to Loaded so the window handle and PresentationSource already exist.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Start();
        }


        /// <summary>
        /// Sets the start-up window state, removes the Close item from the system menu and the
        /// maximize box, hooks WndProc for device-change messages, registers the global hotkeys and
        /// loads the two sound players. Only StandUpPattern 0 starts minimized.
        /// </summary>
        void Init_Form()
        {
            if (App.StandUpPattern == 0)
                this.WindowState = WindowState.Minimized;
            else if (App.StandUpPattern == 1)
                this.WindowState = WindowState.Normal;
            else
                this.WindowState = WindowState.Normal;

            // With the Close command removed, the app is closed through _FormClosed, reached from
            // the Exit button, the Esc key or the exit command.
            RemoveMenu(GetSystemMenu(new WindowInteropHelper(this).Handle, 0), SC_CLOSE, MF_BYCOMMAND);
            IntPtr hWnd = new WindowInteropHelper(this).Handle;
            // The hook needs the window's HWND, which exists once the window has loaded.
            HwndSource.FromHwnd(hWnd).AddHook(WndProc);
            //ウィンドウのスタイルを得る
            int style = GetWindowLong(hWnd, GWL_STYLE);
            //ウィンドウから最大化ボタンを除く
            SetWindowLong(hWnd, GWL_STYLE, style & ~WS_MAXIMIZEBOX);

            _hotkey = new HotKeySample.HotKeyHelper(this);
            // The hotkeys pass the current state to the toggles: Alt+X flips the gaze mouse and
            // Alt+C flips gaze click.
            _hotkey.Register(ModifierKeys.Alt, Key.X,
                delegate
                {
                    GazeMouseEnableButton_Onclick(GI.Mouse_Enable);
                }
                );
            _hotkey.Register(ModifierKeys.Alt, Key.C,
                delegate
                {
                    GazeClickEnableButton_OnClick(click_flag);
                }
                );

            clickSE_Player = new SoundPlayer(clickSEStr);
            dwellClickSE_Player = new SoundPlayer(dwellClickSEStr);
        }

        /// <summary>
        /// Button feedback sound; any playback error is ignored.
        /// </summary>
        private void ClickSEPlayer_Play()
        {
            try
            {
                clickSE_Player.Play();
            }catch(Exception e) { }
        }

        #region 終了ボタン
        /// <summary>
        /// Shutdown: shows the closing dialogs, stops the Tobii pump and disposes the library,
        /// detaches and disposes the TM5 client, cancels the fallback poller, then closes the
        /// overlay and this window. If any step throws, the process exits at once with code 0.
        /// </summary>
        private async void _FormClosed()
        {
            CloseDialog1.Visibility = Visibility.Visible;
            CloseDialog2.Visibility = Visibility.Visible;
            try
            {
                // Cancelling the token ends the pump loop at its next check, and the library is
                // disposed afterwards.
                if (GI.Tobii_Device_CanUse)
                {
                    if (cancellation != null)
                    {
                        cancellation.Cancel();
                        cancellation.Dispose();
                        cancellation = null;
                    }
                    if (intlib != null)
                    {
                        intlib.Dispose();
                    }
                }
                
                if (GI.Miyasuku_Device_CanUse)
                {
                    try 
                    {
                        if (tm5 != null)
                        {
                            //後始末。終了時にイベントハンドラから抜けておかないと、すでに解放済みのオブジェクトのメソッドを呼ぼうとしてしまい落ちる。
                            tm5.ReportConnectionResult -= TM5Client_ReportConnectionResult;
                            tm5.ReportEyeData -= TM5Client_ReportEyeData;
                            tm5.Dispose();
                            tm5 = null;
                        }
                    }
                    catch (Exception e) { }
                }
                
                if(clickTraceCancellation != null)
                {
                    clickTraceCancellation.Cancel();
                    clickTraceCancellation.Dispose();
                    clickTraceCancellation = null;
                }
                // The overlay is closed before this window.
                drawWindow.Close();
                this.Close();
            }
            catch (Exception)
            {
                Environment.Exit(0);
            }
        }
        #endregion
        /// <summary>
        /// Waits half a second, then gives this window focus.
        /// </summary>
        private async void DelayActive()
        {
            await Task.Delay(500);
            this.Focus();
        }

        
        #region 視線感度自動調整関連
        /// <summary>
        /// Maps smoothing level 0–4 to a window length in samples and highlights the matching
        /// button. Levels 1–4 divide 15, 30, 45 and 60 by Move_Pow using integer division; for
        /// example, Move_Pow 3 at level 2 gives 10 samples. Level 0 gives 2 for divisor 3 and 5
        /// otherwise, and any other level gives 30 / Move_Pow. If Move_Pow is 0, the division
        /// throws and the catch returns 30.
        /// </summary>
        private int SmoothButtonChange(int num)
        {
            try
            {
                switch (num)
                {
                    case 0:
                        Button_0.Background = btn_on_color;
                        Button_1.Background = btn_off_color;
                        Button_2.Background = btn_off_color;
                        Button_3.Background = btn_off_color;
                        Button_4.Background = btn_off_color;
                        if (GI.Move_Pow == (int)GazeDevice_Pow.PCEYE5) return 2;
                        else return 5;
                    case 1:
                        Button_0.Background = btn_off_color;
                        Button_1.Background = btn_on_color;
                        Button_2.Background = btn_off_color;
                        Button_3.Background = btn_off_color;
                        Button_4.Background = btn_off_color;
                        return 15 / GI.Move_Pow;
                    case 2:
                        Button_0.Background = btn_off_color;
                        Button_1.Background = btn_off_color;
                        Button_2.Background = btn_on_color;
                        Button_3.Background = btn_off_color;
                        Button_4.Background = btn_off_color;
                        return 30 / GI.Move_Pow;
                    case 3:
                        Button_0.Background = btn_off_color;
                        Button_1.Background = btn_off_color;
                        Button_2.Background = btn_off_color;
                        Button_3.Background = btn_on_color;
                        Button_4.Background = btn_off_color;
                        return 45 / GI.Move_Pow;
                    case 4:
                        Button_0.Background = btn_off_color;
                        Button_1.Background = btn_off_color;
                        Button_2.Background = btn_off_color;
                        Button_3.Background = btn_off_color;
                        Button_4.Background = btn_on_color;
                        return 60 / GI.Move_Pow;
                    default:
                        return 30 / GI.Move_Pow;
                }
            }
            catch (Exception)
            {
                return 30;
            }
        }

        /// <summary>
        /// Click handler for Button_0 to Button_4: the digit after '_' in the button name is the
        /// level, so Button_3 gives 3. The window is emptied after the change so the ring buffer
        /// restarts at the new length.
        /// </summary>
        private void SmoothButtonChange(object sender, RoutedEventArgs e)
        {
            Button _btn = sender as Button;
            if (_btn != null)
            {
                int num = int.Parse(_btn.Name.Split('_')[1]);
                GI.Move_Average = SmoothButtonChange(num);
                Console.WriteLine("!" + GI.Move_Average.ToString());
                JalteRio.Properties.Settings.Default.sensitivity_value = num;
                JalteRio.Properties.Settings.Default.Save();
                count = 0;
                sum_x = 0; sum_y = 0;
            }

            ClickSEPlayer_Play();
        }
        #endregion
        #region 終了・最小化ボタン
        private void Button_Exit_Click(object sender, RoutedEventArgs e)
        {
            _FormClosed();
            ClickSEPlayer_Play();
        }

        private void Button_Minimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
            ClickSEPlayer_Play();
        }

        #endregion

        #region 視線クリック関連

        /// <summary>
        /// The checkbox handlers set the flag directly and save it; the unchecked path also cancels
        /// both dwell stages.
        /// </summary>
        private void GazeClickCheckBox_Checked(object sender, EventArgs e)
        {
            click_flag = true;
            JalteRio.Properties.Settings.Default.GazeClickEnable = click_flag;
            JalteRio.Properties.Settings.Default.Save();
        }

        private void GazeClickCheckBox_Unchecked(object sender, EventArgs e)
        {
            click_flag = false;
            JalteRio.Properties.Settings.Default.GazeClickEnable = click_flag;
            JalteRio.Properties.Settings.Default.Save();
            CheckDwellRange_Reset();
            CheckDwellClickRange_Reset();
        }

        private void GazeClickEnableButton_Click(object sender, RoutedEventArgs e)
        {
            GazeClickEnableButton_OnClick(click_flag);
            ClickSEPlayer_Play();
        }

        /// <summary>
        /// Toggle that takes the current state: true turns gaze click off, clears both dwell stages
        /// and greys the button, while false turns it on. It is ignored while the gaze mouse is
        /// off.
        /// </summary>
        private void GazeClickEnableButton_OnClick(bool value)
        {
            if (!GI.Mouse_Enable) return;
            if (value)
            {
                click_flag = false;
                JalteRio.Properties.Settings.Default.GazeClickEnable = click_flag;
                JalteRio.Properties.Settings.Default.Save();
                CheckDwellRange_Reset();
                CheckDwellClickRange_Reset();
                GazeClickEnableButton.Background = new SolidColorBrush(Color.FromRgb(100, 100, 100));
            }
            else
            {
                click_flag = true;
                JalteRio.Properties.Settings.Default.GazeClickEnable = click_flag;
                JalteRio.Properties.Settings.Default.Save();
                GazeClickEnableButton.Background = btn_on_color;
            }
        }

        /// <summary>
        /// Click-time buttons step by 0.1 s while the value is above 1.0 or below 5.0, save it, and
        /// restart both dwell stages so a countdown already running does not finish under the old
        /// time.
        /// </summary>
        private void GT_CountDown_Click(object sender, RoutedEventArgs e)
        {
            if (interval_timer > 1.0f)
            {
                interval_timer -= 0.1f;
            }

            GT_Value.Content = interval_timer.ToString("F2") + " [s]";
            JalteRio.Properties.Settings.Default.gazeTime = interval_timer;
            JalteRio.Properties.Settings.Default.Save();
            
            CheckDwellRange_Reset();
            CheckDwellClickRange_Reset();
            ClickSEPlayer_Play();
        }

        private void GT_CountUp_Click(object sender, RoutedEventArgs e)
        {
            if (interval_timer < 5.0f)
            {
                interval_timer += 0.1f;
            }

            GT_Value.Content = interval_timer.ToString("F2") + " [s]";
            JalteRio.Properties.Settings.Default.gazeTime = interval_timer;
            JalteRio.Properties.Settings.Default.Save();
            CheckDwellRange_Reset();
            CheckDwellClickRange_Reset();
            ClickSEPlayer_Play();
        }

        /// <summary>
        /// Range buttons step by 25 px while the value is above 25 or below 500; this one value
        /// bounds stage one's step distance, stage two's box and the circle drawing.
        /// </summary>
        private void GR_CountDown_Click(object sender, RoutedEventArgs e)
        {
            if (dwell_range > 25)
            {
                dwell_range -= 25;
            }

            GR_Value.Content = dwell_range.ToString() + " [px]";
            JalteRio.Properties.Settings.Default.gazeRange3 = dwell_range;
            JalteRio.Properties.Settings.Default.Save();
            
            CheckDwellRange_Reset();
            CheckDwellClickRange_Reset();
            ClickSEPlayer_Play();
        }

        private void GR_CountUp_Click(object sender, RoutedEventArgs e)
        {
            if (dwell_range < 500)
            {
                dwell_range += 25;
            }

            GR_Value.Content = dwell_range.ToString() + " [px]";
            JalteRio.Properties.Settings.Default.gazeRange3 = dwell_range;
            JalteRio.Properties.Settings.Default.Save();
            CheckDwellRange_Reset();
            CheckDwellClickRange_Reset();
            ClickSEPlayer_Play();
        }

        /// <summary>
        /// Target-time buttons use the same 0.1 s steps and limits as the click time.
        /// </summary>
        private void GRT_CountDown_Click(object sender, RoutedEventArgs e)
        {
            if (interval_timer_dwell_s > 1.0f)
            {
                interval_timer_dwell_s -= 0.1f;
            }

            GRT_Value.Content = interval_timer_dwell_s.ToString("F2") + " [s]";
            JalteRio.Properties.Settings.Default.gazeRangeTime = interval_timer_dwell_s;
            JalteRio.Properties.Settings.Default.Save();
            CheckDwellRange_Reset();
            CheckDwellClickRange_Reset();
            ClickSEPlayer_Play();
        }

        private void GRT_CountUp_Click(object sender, RoutedEventArgs e)
        {
            if (interval_timer_dwell_s < 5.0f)
            {
                interval_timer_dwell_s += 0.1f;
            }

            GRT_Value.Content = interval_timer_dwell_s.ToString("F2") + " [s]";
            JalteRio.Properties.Settings.Default.gazeRangeTime = interval_timer_dwell_s;
            JalteRio.Properties.Settings.Default.Save();
            CheckDwellRange_Reset();
            CheckDwellClickRange_Reset();
            ClickSEPlayer_Play();
        }

        /// <summary>
        /// Trace checkbox handlers; unchecking also removes the trace already drawn.
        /// </summary>
        private void GazeTraceCheckBox_Checked(object sender, EventArgs e)
        {
            trace_flag = true;
            JalteRio.Properties.Settings.Default.GazeTraceEnable = trace_flag;
            JalteRio.Properties.Settings.Default.Save();
        }
        private void GazeTraceCheckBox_Unchecked(object sender, EventArgs e)
        {
            try
            {
                trace_flag = false;
                JalteRio.Properties.Settings.Default.GazeTraceEnable = trace_flag;
                JalteRio.Properties.Settings.Default.Save();
            }
            finally
            {
                if (drawWindow != null)
                {
                    drawWindow.GazeTraceRemove();
                }
            }
        }

        private void GazeTraceEnableButton_Click(object sender, RoutedEventArgs e)
        {
            GazeTraceEnableButton_Onclick(trace_flag);
            ClickSEPlayer_Play();
        }

        /// <summary>
        /// Toggle that takes the current state: true turns tracing off, saves, removes the drawn
        /// trace and greys the button, while false turns tracing on.
        /// </summary>
        private void GazeTraceEnableButton_Onclick(bool value)
        {
            if (value)
            {
                try
                {
                    trace_flag = false;
                    JalteRio.Properties.Settings.Default.GazeTraceEnable = trace_flag;
                    JalteRio.Properties.Settings.Default.Save();
                }
                finally
                {
                    if (drawWindow != null)
                    {
                        drawWindow.GazeTraceRemove();
                    }
                    GazeTraceEnableButton.Background = new SolidColorBrush(Color.FromRgb(100, 100, 100));
                }
            }
            else
            {
                trace_flag = true;
                JalteRio.Properties.Settings.Default.GazeTraceEnable = trace_flag;
                JalteRio.Properties.Settings.Default.Save();
                GazeTraceEnableButton.Background = btn_on_color;
            }
        }

        /// <summary>
        /// Trace time steps by 0.5 s while the value is above 1.0 or below 5.0; the overlay's kept
        /// point count is updated only while tracing is on.
        /// </summary>
        private void GTT_CountDown_Click(object sender, RoutedEventArgs e)
        {
            if (gazeTraceTime > 1.0f)
            {
                gazeTraceTime -= 0.5f;
            }

            GTT_Value.Content = gazeTraceTime.ToString("F1") + " [s]";
            JalteRio.Properties.Settings.Default.GazeTraceTime = gazeTraceTime;
            JalteRio.Properties.Settings.Default.Save();
            // Recomputed the same way as in Init_DrawWindow.
            int gazeTraceKeepValue = (int)(gazeTraceTime / drawWindowInterval);
            if (trace_flag)
            {
                drawWindow.KeepValueSet(gazeTraceKeepValue);
            }
            ClickSEPlayer_Play();
        }

        private void GTT_CountUp_Click(object sender, RoutedEventArgs e)
        {
            if (gazeTraceTime < 5.0f)
            {
                gazeTraceTime += 0.5f;
            }

            GTT_Value.Content = gazeTraceTime.ToString("F1") + " [s]";
            JalteRio.Properties.Settings.Default.GazeTraceTime = gazeTraceTime;
            JalteRio.Properties.Settings.Default.Save();
            int gazeTraceKeepValue = (int)(gazeTraceTime / drawWindowInterval);
            if (trace_flag)
            {
                drawWindow.KeepValueSet(gazeTraceKeepValue);
            }
            ClickSEPlayer_Play();
        }

        #endregion

        private void Button_Normal_Click(object sender, RoutedEventArgs e)
        {
            Miyasuku_NormalCalibration(GI.Miyasuku_Device_Name);
            ClickSEPlayer_Play();
        }

        #region 視線ガイド関連
        /// <summary>
        /// These checkbox handlers set Mouse_Enable only, without the button colour and
        /// click-button state that the toggle below also updates.
        /// </summary>
        private void GazeMouseCheckBox_Checked(object sender, EventArgs e)
        {
            GI.Mouse_Enable = true;
        }


        private void GazeMouseCheckBox_Unchecked(object sender, EventArgs e)
        {
            GI.Mouse_Enable = false;
        }

        private void GazeMouseEnableButton_Click(object sender, RoutedEventArgs e)
        {
            GazeMouseEnableButton_Onclick(GI.Mouse_Enable);
            ClickSEPlayer_Play();
        }

        /// <summary>
        /// Toggle that takes the current state. Turning the gaze mouse off also disables the
        /// gaze-click button and requests gaze click off; turning it on enables that button again
        /// but leaves click_flag unchanged.
        /// </summary>
        private void GazeMouseEnableButton_Onclick(bool value)
        {
            if (value)
            {
                GI.Mouse_Enable = false;
                GazeMouseEnableButton.Background = new SolidColorBrush(Color.FromRgb(100, 100, 100));
                GazeClickEnableButton.IsEnabled = false;
                GazeClickEnableButton_OnClick(true);
            }
            else
            {
                GI.Mouse_Enable = true;
                GazeMouseEnableButton.Background = btn_on_color;
                GazeClickEnableButton.IsEnabled = true;
            }
        }
        #endregion

        #region 視線ポイント関連処理
        private void GazePointCheckBox_Checked(object sender, EventArgs e)
        {
            gazePoint_flag = true;
        }

        private void GazePointCheckBox_Unchecked(object sender, EventArgs e)
        {
            gazePoint_flag = false;

            if (drawWindow != null)
            {
                drawWindow.GazePointImage.Source = null;
            }
        }

        private void GazePointEnableButton_Click(object sender, RoutedEventArgs e)
        {
            GazePointEnableButton_Onclick(gazePoint_flag);
            ClickSEPlayer_Play();
        }

        /// <summary>
        /// Toggle that takes the current state for the gaze point dot; turning it off also clears
        /// the dot image.
        /// </summary>
        private void GazePointEnableButton_Onclick(bool value)
        {

            if (value)
            {
                gazePoint_flag = false;
                if (drawWindow != null)
                {
                    drawWindow.GazePointImage.Source = null;
                }
                GazePointEnableButton.Background = new SolidColorBrush(Color.FromRgb(100, 100, 100));
            }
            else
            {
                gazePoint_flag = true;
                GazePointEnableButton.Background = btn_on_color;
            }
        }
        #endregion
        #region キー
        /// <summary>
        /// Window keys: Esc closes, C toggles gaze click and M toggles the gaze mouse, each
        /// followed by the click sound.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case (Key.Escape):
                    _FormClosed();
                    ClickSEPlayer_Play();
                    break;
                case (Key.C):
                    GazeClickEnableButton_OnClick(click_flag);
                    ClickSEPlayer_Play();
                    break;
                case (Key.M):
                    GazeMouseEnableButton_Onclick(GI.Mouse_Enable);
                    ClickSEPlayer_Play();
                    break;
            }
        }
        #endregion

        #region 視線トレースのサイズ指定
        /// <summary>
        /// Trace dot size in 1 px steps between 1 and 10, saved and sent to the overlay.
        /// </summary>
        private void GTS_CountUp_Click(object sender, RoutedEventArgs e)
        {
            if (gazeTraceSize < 10.0f)
            {
                gazeTraceSize += 1.0f;
            }

            GTS_Value.Content = gazeTraceSize.ToString("F0") + " [px]";
            JalteRio.Properties.Settings.Default.GazeTraceSize = gazeTraceSize;
            JalteRio.Properties.Settings.Default.Save();
            drawWindow.GazeTraceSizeChange(gazeTraceSize);
            ClickSEPlayer_Play();
        }

        private void GTS_CountDown_Click(object sender, RoutedEventArgs e)
        {
            if (gazeTraceSize > 1.0f)
            {
                gazeTraceSize -= 1.0f;
            }

            GTS_Value.Content = gazeTraceSize.ToString("F0") + " [px]";
            JalteRio.Properties.Settings.Default.GazeTraceSize = gazeTraceSize;
            JalteRio.Properties.Settings.Default.Save();
            drawWindow.GazeTraceSizeChange(gazeTraceSize);
            ClickSEPlayer_Play();
        }

        /// <summary>
        /// Point size level from 0 to 4, shown and sent to the overlay as 10–50 px through
        /// GazePointSize_Change.
        /// </summary>
        private void GPS_CountUp_Click(object sender, RoutedEventArgs e)
        {
            if (gazePointSize < 4)
            {
                gazePointSize += 1;
            }

            GPS_Value.Content = GazePointSize_Change(gazePointSize).ToString("F0") + "[px]";
            JalteRio.Properties.Settings.Default.GazePointSize = gazePointSize;
            JalteRio.Properties.Settings.Default.Save();
            drawWindow.GazePointSizeChange(GazePointSize_Change(gazePointSize));
            ClickSEPlayer_Play();
        }

        private void GPS_CountDown_Click(object sender, RoutedEventArgs e)
        {
            if (gazePointSize > 0)
            {
                gazePointSize -= 1;
            }

            GPS_Value.Content = GazePointSize_Change(gazePointSize).ToString("F0") + "[px]";
            JalteRio.Properties.Settings.Default.GazePointSize = gazePointSize;
            JalteRio.Properties.Settings.Default.Save();
            drawWindow.GazePointSizeChange(GazePointSize_Change(gazePointSize));
            ClickSEPlayer_Play();
        }

        /// <summary>
        /// Level to size: 0→10, 1→20, 2→30, 3→40, 4→50 px; any other level gives 30.
        /// </summary>
        private float GazePointSize_Change(int num)
        {
            float px = 30;
            switch (num)
            {
                case 0:
                    px = 10;
                    break;
                case 1:
                    px = 20;
                    break;
                case 2:
                    px = 30;
                    break;
                case 3:
                    px = 40;
                    break;
                case 4:
                    px = 50;
                    break;
            }

            return px;
        }
        #endregion
        #region 視線トレースの不透明度
        /// <summary>
        /// Opacity level from 0 to 4 in steps of 1, converted by GazeTraceOpacity_Change, which
        /// leaves the level buttons' colours as they are.
        /// </summary>
        private void GTO_CountUp_Click(object sender, RoutedEventArgs e)
        {
            if (gazeTraceOpacity < 4)
            {
                gazeTraceOpacity += 1;
            }
            JalteRio.Properties.Settings.Default.GazeTraceOpacity = gazeTraceOpacity;
            JalteRio.Properties.Settings.Default.Save();
            drawWindow.GazeTraceOpacityChange(GazeTraceOpacity_Change(gazeTraceOpacity));
            ClickSEPlayer_Play();
        }

        private void GTO_CountDown_Click(object sender, RoutedEventArgs e)
        {
            if (gazeTraceOpacity > 0)
            {
                gazeTraceOpacity -= 1;
            }
            JalteRio.Properties.Settings.Default.GazeTraceOpacity = gazeTraceOpacity;
            JalteRio.Properties.Settings.Default.Save();
            drawWindow.GazeTraceOpacityChange(GazeTraceOpacity_Change(gazeTraceOpacity));
            ClickSEPlayer_Play();
        }

        /// <summary>
        /// Highlights the button for the opacity level and returns its value, 20 per level from 20
        /// to 100; levels outside 0–4 and any exception give 60.
        /// </summary>
        private int TraceOpacityButtonChange(int num)
        {
            try
            {
                switch (num)
                {
                    case 0:
                        ButtonOpacity_0.Background = btn_on_color;
                        ButtonOpacity_1.Background = btn_off_color;
                        ButtonOpacity_2.Background = btn_off_color;
                        ButtonOpacity_3.Background = btn_off_color;
                        ButtonOpacity_4.Background = btn_off_color;
                        return 20;
                    case 1:
                        ButtonOpacity_0.Background = btn_off_color;
                        ButtonOpacity_1.Background = btn_on_color;
                        ButtonOpacity_2.Background = btn_off_color;
                        ButtonOpacity_3.Background = btn_off_color;
                        ButtonOpacity_4.Background = btn_off_color;
                        return 40;
                    case 2:
                        ButtonOpacity_0.Background = btn_off_color;
                        ButtonOpacity_1.Background = btn_off_color;
                        ButtonOpacity_2.Background = btn_on_color;
                        ButtonOpacity_3.Background = btn_off_color;
                        ButtonOpacity_4.Background = btn_off_color;
                        return 60;
                    case 3:
                        ButtonOpacity_0.Background = btn_off_color;
                        ButtonOpacity_1.Background = btn_off_color;
                        ButtonOpacity_2.Background = btn_off_color;
                        ButtonOpacity_3.Background = btn_on_color;
                        ButtonOpacity_4.Background = btn_off_color;
                        return 80;
                    case 4:
                        ButtonOpacity_0.Background = btn_off_color;
                        ButtonOpacity_1.Background = btn_off_color;
                        ButtonOpacity_2.Background = btn_off_color;
                        ButtonOpacity_3.Background = btn_off_color;
                        ButtonOpacity_4.Background = btn_on_color;
                        return 100;
                    default:
                        return 60;
                }
            }
            catch (Exception)
            {
                return 60;
            }
        }

        /// <summary>
        /// Click handler for ButtonOpacity_n: the digit after '_' is the level.
        /// </summary>
        private void TraceOpacityButtonChange(object sender, RoutedEventArgs e)
        {
            Button _btn = sender as Button;
            if (_btn != null)
            {
                int num = int.Parse(_btn.Name.Split('_')[1]);
                gazeTraceOpacity = num;
                JalteRio.Properties.Settings.Default.GazeTraceOpacity = gazeTraceOpacity;
                JalteRio.Properties.Settings.Default.Save();
                drawWindow.GazeTraceOpacityChange(TraceOpacityButtonChange(gazeTraceOpacity));
            }

            ClickSEPlayer_Play();
        }

        /// <summary>
        /// Same level-to-opacity table as TraceOpacityButtonChange, without touching the buttons.
        /// </summary>
        private float GazeTraceOpacity_Change(int num)
        {
            float op = 60;
            switch (num)
            {
                case 0:
                    op = 20;
                    break;
                case 1:
                    op = 40;
                    break;
                case 2:
                    op = 60;
                    break;
                case 3:
                    op = 80;
                    break;
                case 4:
                    op = 100;
                    break;
            }

            return op;
        }
        #endregion
        #region タブ設定
        private void TabItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Tab change sound; the null test skips it while clickSE_Player has not yet been created
        /// in Init_Form.
        /// </summary>
        private void Tab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (clickSE_Player != null)
                ClickSEPlayer_Play();
        }

        #endregion
        #region その他

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Example Institute\nGaze Developers", "About");
        }
        #endregion

        #region キャリブレーション設定
        private void Button_OnePoint_Click(object sender, RoutedEventArgs e)
        {
            Miyasuku_OnePointCalibration(GI.Miyasuku_Device_Name);
            ClickSEPlayer_Play();
        }

        private void Button_QuickCalibration_Click(object sender, RoutedEventArgs e)
        {
            Tobii_Calibration(GI.Tobii_Device_Name);
            ClickSEPlayer_Play();
        }
        #endregion
        

        /// <summary>
        /// Colour buttons named *_n pass the index n to GazeTraceColorChange and save it.
        /// </summary>
        private void GazeTraceColorButtonChange(object sender, RoutedEventArgs e)
        {
            Button _btn = sender as Button;
            if (_btn != null)
            {
                int num = int.Parse(_btn.Name.Split('_')[1]);
                drawWindow.GazeTraceColorChange(num);
                JalteRio.Properties.Settings.Default.GazeTraceColor = num;
                JalteRio.Properties.Settings.Default.Save();
            }
            ClickSEPlayer_Play();
        }

        #endregion
        #endregion
    }
}
