// STAND-IN for the Infralution licensing library (outside code, not to be had here) that checks a ManicTime Server
// license's name and key. It refuses every name and key: no key, setting or date makes it accept. Compiled into the
// server (linked from 004_OblatixManicTimeServer/ManicTimeServer.csproj); its module registers it as
// IInfralutionLicenseProvider, which LicenseController (ui-api/license/check) takes.
using Autofac;

namespace Oblatix.ManicTime.Server.Licensing
{
    public class InfralutionLicenseProvider : IInfralutionLicenseProvider
    {
        public InfralutionLicenseCheckResult CheckLicense(string licenseName, string licenseKey) => new(false, null, null);
    }

    public class InfralutionLicenseProviderModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<InfralutionLicenseProvider>().As<IInfralutionLicenseProvider>().SingleInstance();
        }
    }
}
