/*
 * Bundles the settings snapshot, the timelines and the translation strings that ConnectionRegistry
 * passes to each connection provider.
 */
using System.Collections.Generic;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Plugins.Connections;

public record ConnectionContext(
    IGlobalAppSettingsSnapshot AppSettingsSnapshot,
    IReadOnlyList<Timeline> Timelines,
    ReadOnlyDictionary<string, string> Translation);
