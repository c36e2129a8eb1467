// Stand-in for Miyasuku's SDK for the EyeTech TM5 (namespace Miyasuku.TM5), which no package registry serves here.
// A TM5 is found only when the environment variable TM5_STANDIN_DEVICE is set (its value is the device's Name);
// its gaze is the mouse pointer at 60 Hz, and it has no eyes to calibrate.
using System;
using System.Diagnostics;
using System.Threading;
using TrackerStandIns;

namespace Miyasuku.TM5
{
    public static class ApplicationTraceSource
    {
        public static readonly TraceSource Source = new TraceSource("Miyasuku.TM5");
    }

    public struct GazePoint
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class EyeData
    {
        public GazePoint? GazePosition { get; set; }
    }

    public class ReportEyeDataEventArgs : EventArgs
    {
        public EyeData Data { get; set; }
    }

    public class ReportConnectionResultEventArgs : EventArgs
    {
    }

    public class TM5Client : IDisposable
    {
        private const string DeviceVariable = "TM5_STANDIN_DEVICE";
        private const int SamplePeriodMs = 1000 / 60;
        private bool initialized, connected;
        private Timer sampler;

        public event EventHandler<ReportConnectionResultEventArgs> ReportConnectionResult;
        public event EventHandler<ReportEyeDataEventArgs> ReportEyeData;

        public string Name
        {
            get { return Environment.GetEnvironmentVariable(DeviceVariable); }
        }

        public bool CanCalibrate
        {
            get { return connected; }
        }

        public bool CanOnePointCalibrate
        {
            get { return connected; }
        }

        public void Initialize()
        {
            initialized = true;
        }

        public void Connect()
        {
            connected = initialized && Name != null;
            ReportConnectionResult?.Invoke(this, new ReportConnectionResultEventArgs());
        }

        public bool CheckDeviceConnected()
        {
            return connected && Name != null;
        }

        public void Activate()
        {
            if (connected && sampler == null)
                sampler = new Timer(Sample, null, 0, SamplePeriodMs);
        }

        private void Sample(object state)
        {
            float x, y;
            MousePointer.Position(out x, out y);
            EyeData data = new EyeData { GazePosition = new GazePoint { X = x, Y = y } };
            ReportEyeData?.Invoke(this, new ReportEyeDataEventArgs { Data = data });
        }

        public void Calibrate()
        {
            ApplicationTraceSource.Source.TraceInformation("Calibrate: the stand-in TM5 has no eyes to calibrate.");
        }

        public void CalibrateWithOnePoint()
        {
            ApplicationTraceSource.Source.TraceInformation("CalibrateWithOnePoint: the stand-in TM5 has no eyes to calibrate.");
        }

        public void Disconnect()
        {
            connected = false;
            if (sampler != null)
            {
                sampler.Dispose();
                sampler = null;
            }
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
