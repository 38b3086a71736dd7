using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Web.ScopedTasks
{
    /// <summary>Runs work in a lifetime scope of its own, as a request does.</summary>
    public interface IScopedTaskRunner
    {
        Task ExecuteAsync<T>(Func<T, Task> action, CancellationToken cancellationToken, params ScopeInstance[] scopeInstances);

        Task ExecuteAsync<T1, T2>(Func<T1, T2, Task> action, CancellationToken cancellationToken, params ScopeInstance[] scopeInstances);
    }

    public interface IScopedTask
    {
        void Execute(object parameters);
    }
}
