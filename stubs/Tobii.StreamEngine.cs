// Stand-in for Tobii's Stream Engine binding (namespace Tobii.StreamEngine), which no package registry serves here.
// A tracker is found only when the environment variable TOBII_STANDIN_DEVICE is set; its value is the device name reported.
using System;
using System.Collections.Generic;

namespace Tobii.StreamEngine
{
    public static class Interop
    {
        public enum tobii_field_of_use_t
        {
            TOBII_FIELD_OF_USE_INTERACTIVE
        }

        private const string DeviceVariable = "TOBII_STANDIN_DEVICE";
        private const string DeviceUrl = "standin://mouse-pointer";

        public static void tobii_api_create(out IntPtr api, object logger)
        {
            api = new IntPtr(1);
        }

        public static void tobii_enumerate_local_device_urls(IntPtr api, out List<string> urls)
        {
            urls = new List<string>();
            if (Environment.GetEnvironmentVariable(DeviceVariable) != null)
                urls.Add(DeviceUrl);
        }

        public static void tobii_device_create(IntPtr api, string url, tobii_field_of_use_t fieldOfUse, out IntPtr device)
        {
            device = url == DeviceUrl ? new IntPtr(2) : IntPtr.Zero;
        }

        public static void tobii_get_device_name(IntPtr device, out string deviceName)
        {
            deviceName = Environment.GetEnvironmentVariable(DeviceVariable) ?? "";
        }
    }
}
