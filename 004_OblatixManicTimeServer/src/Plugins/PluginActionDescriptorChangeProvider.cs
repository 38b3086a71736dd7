/*
 * Signals MVC to rebuild its actions. NotifyChanged cancels the token that GetChangeToken last
 * issued, which fires that token's callbacks. Each GetChangeToken call disposes the old source and
 * issues a fresh token.
 */
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Primitives;
using System.Threading;

namespace Oblatix.ManicTime.Server.Plugins;

public class PluginActionDescriptorChangeProvider : IActionDescriptorChangeProvider
{
    private CancellationTokenSource _tokenSource = new CancellationTokenSource();

    public void NotifyChanged()
    {
        _tokenSource.Cancel();
    }

    public IChangeToken GetChangeToken()
    {
        _tokenSource?.Dispose();
        _tokenSource = new CancellationTokenSource();
        return new CancellationChangeToken(_tokenSource.Token);
    }
}
