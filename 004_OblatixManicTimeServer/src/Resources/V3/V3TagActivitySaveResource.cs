using System;

namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>
/// A tag activity that a client creates or changes on its server tag timeline; <see cref="ExpectedLastChangeId"/>, when given,
/// must be the timeline's last change id.
/// </summary>
public class V3TagActivitySaveResource
{
    public string ExpectedLastChangeId { get; set; }

    public V3TagActivityValuesResource Values { get; set; }
}

public class V3TagActivityValuesResource
{
    /// <summary>The tag combination: "Client A, Design".</summary>
    public string Name { get; set; }

    public string Notes { get; set; }

    public V3TimeIntervalResource TimeInterval { get; set; }
}

public class V3TimeIntervalResource
{
    /// <summary>The local start time with its offset.</summary>
    public DateTimeOffset? Start { get; set; }

    /// <summary>Seconds.</summary>
    public int Duration { get; set; }
}
