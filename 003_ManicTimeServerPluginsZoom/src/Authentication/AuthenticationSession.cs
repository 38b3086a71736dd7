/*
 * Holds the configuration and test flag for one pending authorization.
 */
using ManicTime.Server.Plugins.Zoom.Settings;

namespace ManicTime.Server.Plugins.Zoom.Authentication;

public record AuthenticationSession(
    Configuration Configuration,
    bool IsTest);
