using System.Collections.Generic;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Plugins.Connections;

/// <summary>What a plug-in sees of the request: the settings of its scopes, the user's timelines, the texts.</summary>
public record ConnectionContext(
    IGlobalAppSettingsSnapshot AppSettingsSnapshot,
    IReadOnlyList<Timeline> Timelines,
    ReadOnlyDictionary<string, string> Translation);
