/*
 * Pairs a configuration with a flag marking test sessions.
 */
using ManicTime.Server.Plugins.GoogleCalendar.Settings;

namespace ManicTime.Server.Plugins.GoogleCalendar.Authentication;

public record AuthenticationSession(Configuration Configuration, bool IsTest);
