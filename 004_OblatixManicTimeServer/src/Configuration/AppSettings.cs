/*
 * Holds seven named settings as public static string fields that start empty and can be reassigned
 * by any code in the assembly at run time.
 */
using System.Collections.Concurrent;
using System.Xml.Serialization;
using Oblatix.ManicTime.Server.Resources;

namespace Oblatix.ManicTime.Server.Configuration
{
    static class AppSettings
    {
        public static string AppName = string.Empty;
        public static string AppServiceName = string.Empty;
        public static string UsernameName = string.Empty;
        public static string PasswordName = string.Empty;
        public static string DomainName = string.Empty;
        public static string DatabaseName = string.Empty;
        public static string ConnectionStringName = string.Empty;
    }
}
