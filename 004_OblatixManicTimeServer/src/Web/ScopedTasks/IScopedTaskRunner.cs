using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Web.ScopedTasks
{
    /// <summary>
    /// The overloads differ only in how many arguments the action takes. Any ScopeInstance values
    /// are passed on through params.
    /// </summary>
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
