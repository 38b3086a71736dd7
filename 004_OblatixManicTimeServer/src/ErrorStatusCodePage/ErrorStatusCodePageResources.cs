/*
 * Reads a string resource by its full name through ResourceHelper into a static field that is set
 * once, when the class is initialized.
 */
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.ErrorStatusCodePage
{
    public static class ErrorStatusCodePageResources
    {
        public static readonly string Error = ResourceHelper.GetStringResourceByFullName($"Oblatix.ManicTime.Server.ErrorStatusCodePage.Error.html");
    }
}
