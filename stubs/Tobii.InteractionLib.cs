// Stand-in for Tobii's Interaction Library (namespace Tobii.InteractionLib), which no package registry serves here.
// Its tracker senses no eyes and no head: the gaze point is the mouse pointer at 90 Hz, eye origins and head pose are Invalid.
using System;
using System.Threading;
using TrackerStandIns;

namespace Tobii.InteractionLib
{
    public enum FieldOfUse
    {
        Interactive
    }

    public enum Validity
    {
        Invalid,
        Valid
    }

    public struct GazePointData
    {
        public float x, y;
        public Validity validity;
    }

    public struct GazeOriginData
    {
        public long timestamp_us;
        public Validity leftValidity;
        public float left_x, left_y, left_z;
        public Validity rightValidity;
        public float right_x, right_y, right_z;
    }

    public struct HeadPoseData
    {
        public long timestamp_us;
        public Validity position_validity;
        public float position_x, position_y, position_z;
        public Validity rotation_validity_x, rotation_validity_y, rotation_validity_z;
        public float rotation_x, rotation_y, rotation_z;
    }

    public interface IInteractionLib : IDisposable
    {
        event Action<GazePointData> GazePointDataEvent;
        event Action<GazeOriginData> GazeOriginDataEvent;
        event Action<HeadPoseData> HeadPoseDataEvent;

        void CoordinateTransformAddOrUpdateDisplayArea(float width, float height, float originX, float originY, float offsetX, float offsetY, string displayId);
        void CoordinateTransformSetOriginOffset(float x, float y);
        void WaitForDeviceConnection();
        void WaitAndUpdate(int timeout);
    }

    public static class InteractionLibFactory
    {
        public static IInteractionLib CreateInteractionLib(FieldOfUse fieldOfUse)
        {
            // The fieldOfUse argument is ignored, and every call returns a new pointer-driven
            // instance.
            return new MousePointerInteractionLib();
        }
    }

    internal class MousePointerInteractionLib : IInteractionLib
    {
        private const int SamplePeriodMs = 1000 / 90;
        private bool disposed;

        public event Action<GazePointData> GazePointDataEvent;
        public event Action<GazeOriginData> GazeOriginDataEvent;
        public event Action<HeadPoseData> HeadPoseDataEvent;

        // The pointer's position is already in the display's pixels, with the origin at its top left.
        public void CoordinateTransformAddOrUpdateDisplayArea(float width, float height, float originX, float originY, float offsetX, float offsetY, string displayId) { }
        public void CoordinateTransformSetOriginOffset(float x, float y) { }

        /// <summary>
        /// Returns at once because this stub has no device to wait for.
        /// </summary>
        public void WaitForDeviceConnection() { }

        public void WaitAndUpdate(int timeout)
        {
            if (disposed) throw new ObjectDisposedException(nameof(MousePointerInteractionLib));
            // Each call sleeps for up to one sample period, which is 11 ms after integer division.
            // It then raises exactly one event of each kind.
            Thread.Sleep(Math.Min(SamplePeriodMs, timeout));

            GazePointData gaze = new GazePointData { validity = Validity.Valid };
            MousePointer.Position(out gaze.x, out gaze.y);
            long timestamp = MousePointer.TimestampMicroseconds();
            GazePointDataEvent?.Invoke(gaze);
            GazeOriginDataEvent?.Invoke(new GazeOriginData { timestamp_us = timestamp });
            HeadPoseDataEvent?.Invoke(new HeadPoseData { timestamp_us = timestamp });
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}
