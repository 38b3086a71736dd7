/*
 * Hosts a WebHostController as a Windows service. Starting starts the server and, on failure, sets
 * exit code 1 and stops the service. Stopping stops the server.
 */
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace Server.Shell;

[SupportedOSPlatform("windows")]
public class WebHostService : ServiceBase
{
    private readonly WebHostController _controller;

    public WebHostService(WebHostController controller)
    {
        _controller = controller;
    }

    protected override void OnStart(string[] args)
    {
        if (!_controller.Start())
        {
            ExitCode = 1;
            Stop();
        }
    }

    protected override void OnStop() => _controller.Stop();
}
