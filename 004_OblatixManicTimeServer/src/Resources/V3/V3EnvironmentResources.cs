/*
 * Shapes timeline environments for the V3 API. Each environment becomes a resource with its id,
 * display name, key/value data, update time and a self link built from that id, and a list wrapper
 * holds many of them. Also defines the body posted with environment data and the holder for a
 * client's stopwatch state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;

namespace Oblatix.ManicTime.Server.Resources.V3;

public class V3EnvironmentGetResource
{
    public string EnvironmentId { get; set; }

    public string DeviceDisplayName { get; set; }

    public Dictionary<string, string> Environment { get; set; }

    public DateTime UpdatedUtcTime { get; set; }

    public V3Link[] Links { get; set; }

    public static V3EnvironmentGetResource Create(IUris uris, TimelineEnvironment environment) => new()
    {
        EnvironmentId = environment.Environment.EnvironmentId,
        DeviceDisplayName = environment.GetDisplayName(),
        Environment = environment.Environment,
        UpdatedUtcTime = environment.UpdatedUtcTime,
        Links = new[] { new V3Link("self", uris.Environment(environment.Environment.EnvironmentId)) },
    };
}

public class V3EnvironmentsResource
{
    /// <summary>
    /// Starts as an empty array, so an instance built without Create serializes an empty list
    /// rather than null.
    /// </summary>
    public V3EnvironmentGetResource[] Environments { get; set; } = Array.Empty<V3EnvironmentGetResource>();

    public static V3EnvironmentsResource Create(IUris uris, IEnumerable<TimelineEnvironment> environments) =>
        new() { Environments = environments.Select(a => V3EnvironmentGetResource.Create(uris, a)).ToArray() };
}

public class V3EnvironmentPostResource
{
    public string ReplaceEnvironmentId { get; set; }

    public Dictionary<string, string> Environment { get; set; }
}

public class V3ClientStateResource
{
    public StopwatchStateResource StopwatchState { get; set; }
}
