using System;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;

namespace Oblatix.ManicTime.Server.Timelines
{
    /// <summary>How the web pages name the devices of timelines; the server's own device is "Server".</summary>
    public class TimelinesViewHelper
    {
        public const string ServerDeviceName = "Server";

        public string GetDeviceName(Timeline timeline, EnvironmentSettings deviceInfo, Func<string, TimelineEnvironment> getEnvironment) =>
            timeline.EnvironmentId == deviceInfo.EnvironmentId
                ? ServerDeviceName
                : timeline.GetDeviceDisplayName(timeline.EnvironmentId == null ? null : getEnvironment(timeline.EnvironmentId));

        public string GetDeviceName(string environmentId, string deviceEnvironmentId, Func<string> getDeviceSystemName) =>
            environmentId == deviceEnvironmentId ? ServerDeviceName : getDeviceSystemName();

        public string GetDeviceSystemName(Timeline timeline, EnvironmentSettings deviceInfo, Func<string, TimelineEnvironment> getEnvironment) =>
            timeline.EnvironmentId == null ? null : getEnvironment(timeline.EnvironmentId)?.Environment.DeviceSystemName;
    }
}
