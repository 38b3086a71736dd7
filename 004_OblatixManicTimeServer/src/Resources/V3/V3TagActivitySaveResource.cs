/*
 * Request body for saving a tag activity: the change id the client last saw, and the new name,
 * notes and time interval.
 */
using System;

namespace Oblatix.ManicTime.Server.Resources.V3;

public class V3TagActivitySaveResource
{
    public string ExpectedLastChangeId { get; set; }

    public V3TagActivityValuesResource Values { get; set; }
}

public class V3TagActivityValuesResource
{
    public string Name { get; set; }

    public string Notes { get; set; }

    public V3TimeIntervalResource TimeInterval { get; set; }
}

public class V3TimeIntervalResource
{
    public DateTimeOffset? Start { get; set; }

    public int Duration { get; set; }
}
