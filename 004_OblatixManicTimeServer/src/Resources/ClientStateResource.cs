namespace Oblatix.ManicTime.Server.Resources
{
    public class ClientStateResource
    {
        public StopwatchStateResource StopwatchState { get; set; }

        public dynamic ClientEnvironment { get; set; }
    }

    /// <summary>A running stopwatch of the client: its tags and when it started.</summary>
    public class StopwatchStateResource
    {
        public string Tags { get; set; }

        public System.DateTime StartTime { get; set; }
    }
}
