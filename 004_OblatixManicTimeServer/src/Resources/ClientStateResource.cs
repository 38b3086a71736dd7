/*
 * Client state: a stopwatch state with tags and a start time, plus the client environment as an
 * untyped value.
 */
namespace Oblatix.ManicTime.Server.Resources
{
    public class ClientStateResource
    {
        public StopwatchStateResource StopwatchState { get; set; }

        public dynamic ClientEnvironment { get; set; }
    }

    public class StopwatchStateResource
    {
        public string Tags { get; set; }

        public System.DateTime StartTime { get; set; }
    }
}
