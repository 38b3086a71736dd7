/*
 * Response shape for the tags GET: whether tags exist, last update time, and tag lines.
 */
using System;

namespace Oblatix.ManicTime.Server.Handlers.WebSite;

public class TagsHandler_Tags
{
    public bool AreTagsDefined { get; set; }

    public DateTime LastUpdate { get; set; }

    public string[] ManualTags { get; set; }
}
