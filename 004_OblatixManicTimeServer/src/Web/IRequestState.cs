using System.Collections.Generic;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// String-keyed state for a single request, read and written through the indexer.
/// </summary>
public interface IRequestState
{
    object this[string key] { get; set; }

    bool ContainsKey(string key);

    void Remove(string key);

    IEnumerable<string> Keys { get; }
}
