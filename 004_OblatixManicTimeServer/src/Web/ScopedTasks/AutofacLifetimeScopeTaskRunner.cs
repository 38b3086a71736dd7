/*
 * Runs work inside a new child lifetime scope of an injected Autofac scope. Each call begins the
 * child scope and registers the caller's ScopeInstance objects into it. It then resolves one or
 * more services and passes them to a callback or an IScopedTask. Finally it disposes the scope,
 * releasing the components created for that call. Synchronous overloads dispose when the call
 * returns, and ExecuteAsync<T> disposes after the awaited work completes. CreateScope hands the
 * open scope to the caller. ExecuteTaskAsync queues IScopedTask.Execute to the thread pool, and
 * the worker disposes the scope. Overloads taking implementation types resolve those and cast to
 * the generic parameters. KeyValuePair inputs are converted to ScopeInstance by Transform.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Builder;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;

#endregion

namespace Oblatix.ManicTime.Server.Web.ScopedTasks
{
    public class AutofacLifetimeScopeTaskRunner : IScopedTaskRunner
    {
        /// <summary>
        /// Parent of every scope this runner creates, so components shared at this level are reused
        /// while per-scope components are built fresh for each call.
        /// </summary>
        private readonly ILifetimeScope _lifetimeScope;

        public AutofacLifetimeScopeTaskRunner(ILifetimeScope lifetimeScope)
        {
            _lifetimeScope = lifetimeScope;
        }

        #region ExecuteTask

        /// <summary>
        /// Executes the task in a new lifetime scope.
        /// </summary>
        /// <typeparam name="TTask">Task type to execute.</typeparam>
        /// <param name="parameters">Parameters to pass to the task.</param>
        /// <param name="scopeInstances">Instances registered in scope</param>
        public void ExecuteTask<TTask>(object parameters = null, params ScopeInstance[] scopeInstances) where TTask : IScopedTask
        {
            // No runtime type check is needed here because the generic constraint already requires
            // IScopedTask.
            Execute(typeof(TTask), parameters, scopeInstances, false);
        }

        /// <summary>
        /// Executes the task in a new lifetime scope.
        /// </summary>
        /// <param name="taskType">Task type to execute.</param>
        /// <param name="parameters">Parameters to pass to the task.</param>
        /// <param name="scopeInstances">Instances registered in scope</param>
        /// <exception cref="ArgumentException">taskType does not implement IScopedTask interface.</exception>
        public void ExecuteTask(Type taskType, object parameters, IEnumerable<KeyValuePair<object, Type[]>> scopeInstances)
        {
            // Each pair's key is the instance to register and its value the service types it is
            // exposed as. The type is checked at run time because an arbitrary Type carries no
            // constraint.
            Execute(taskType, parameters, Transform(scopeInstances), true);
        }

        /// <summary>
        /// Executes the task in a new lifetime scope.
        /// </summary>
        /// <param name="taskType">Task type to execute.</param>
        /// <param name="parameters">Parameters to pass to the task.</param>
        /// <param name="scopeInstances">Instances registered in scope</param>
        /// <exception cref="ArgumentException">taskType does not implement IScopedTask interface.</exception>
        public void ExecuteTask(Type taskType, object parameters = null, params ScopeInstance[] scopeInstances)
        {
            Execute(taskType, parameters, scopeInstances, true);
        }

        #endregion

        #region ExecuteTaskAsync

        /// <summary>
        /// Queue user work item for execution asynchronously and return the task to caller. Returns after task has successfully queued to thread pool.
        /// </summary>
        /// <typeparam name="TTask">Task type to execute.</typeparam>
        /// <param name="parameters">Parameters to pass to the task.</param>
        /// <param name="scopeInstances">Instances registered in scope</param>
        public TTask ExecuteTaskAsync<TTask>(object parameters, params ScopeInstance[] scopeInstances) where TTask : IScopedTask
        {
            // Returns the resolved task as soon as it is queued, so its Execute may not have
            // started yet. Its scope is disposed by the worker once Execute ends.
            return (TTask) ExecuteAsync(typeof(TTask), parameters, scopeInstances, false);
        }

        /// <summary>
        /// Queue user work item for execution asynchronously and return the task to caller. Returns after task has successfully queued to thread pool.
        /// </summary>
        /// <param name="taskType">Type of task to execute.</param>
        /// <param name="parameters">Parameters to pass to the task.</param>
        /// <param name="scopeInstances">Instances registered in scope</param>
        /// <exception cref="ArgumentException">taskType does not implement IScopedTask interface.</exception>
        public object ExecuteTaskAsync(Type taskType, object parameters, params ScopeInstance[] scopeInstances)
        {
            return ExecuteAsync(taskType, parameters, scopeInstances, true);
        }

        #endregion
        
        #region ExecuteAsync

        /// <summary>
        /// The using block wraps the await, so the scope stays open until the task returned by
        /// action completes. Services resolved from it therefore stay usable across the action's
        /// awaits.
        /// </summary>
        public async Task ExecuteAsync<T>(Func<T, Task> action, CancellationToken cancellationToken, params ScopeInstance[] scopeInstances)
        {
            using (var lifetime = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, scopeInstances)))
            {
                await action.Invoke(lifetime.Resolve<T>());
            }
        }

        /// <summary>
        /// Both services come from the same child scope, so they share any per-scope instances.
        /// </summary>
        public async Task ExecuteAsync<T1, T2>(Func<T1, T2, Task> action, CancellationToken cancellationToken, params ScopeInstance[] scopeInstances)
        {
            using (var lifetime = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, scopeInstances)))
            {
                await action.Invoke(lifetime.Resolve<T1>(), lifetime.Resolve<T2>());
            }
        }

        #endregion
        
        #region Execute (resolve single)

        public void Execute<T>(Action<T> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetime = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, scopeInstances)))
            {
                // An exception from the action propagates to the caller after the using block has
                // disposed the scope.
                action(lifetime.Resolve<T>());
            }
        }

        public TResult Execute<T, TResult>(Func<T, TResult> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetime = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, scopeInstances)))
            {
                // The result is returned after the scope is disposed, so it should not depend on
                // disposable components resolved from that scope.
                return action(lifetime.Resolve<T>());
            }
        }

        public void Execute<T>(Type implType, Action<T> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetime = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, scopeInstances)))
            {
                // implType selects a specific registration to resolve, falling back to typeof(T)
                // when null. For example, with T = IFoo and implType = typeof(Foo), Foo is
                // resolved and cast to IFoo. The cast throws InvalidCastException if the resolved
                // object is not a T.
                action((T) lifetime.Resolve(implType ?? typeof(T)));
            }
        }

        public TResult Execute<T, TResult>(Type implType, Func<T, TResult> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetime = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, scopeInstances)))
            {
                return action((T) lifetime.Resolve(implType ?? typeof(T)));
            }
        }
        
        #endregion
        #region Execute (resolve two)

        public void Execute<T1, T2>(Action<T1, T2> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetime = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, scopeInstances)))
            {
                action(lifetime.Resolve<T1>(), lifetime.Resolve<T2>());
            }
        }

        public TResult Execute<T1, T2, TResult>(Func<T1, T2, TResult> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetime = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, scopeInstances)))
            {
                return action(lifetime.Resolve<T1>(), lifetime.Resolve<T2>());
            }
        }

        public void Execute<T1, T2>(Type implType1, Type implType2, Action<T1, T2> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetime = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, scopeInstances)))
            {
                // Each implementation type falls back independently, so one may be null while the
                // other is given.
                action((T1) lifetime.Resolve(implType1 ?? typeof(T1)), (T2) lifetime.Resolve(implType2 ?? typeof(T2)));
            }
        }

        public TResult Execute<T1, T2, TResult>(Type implType1, Type implType2, Func<T1, T2, TResult> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetime = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, scopeInstances)))
            {
                return action((T1) lifetime.Resolve(implType1 ?? typeof(T1)), (T2) lifetime.Resolve(implType2 ?? typeof(T2)));
            }
        }

        #endregion
        #region Execute (resolve three)

        public void Execute<T1, T2, T3>(Action<T1, T2, T3> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetime = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, scopeInstances)))
            {
                // All three services are resolved from one scope before the action runs, so a
                // failed resolve means the action is never called.
                action(lifetime.Resolve<T1>(), lifetime.Resolve<T2>(), lifetime.Resolve<T3>());
            }
        }

        public TResult Execute<T1, T2, T3, TResult>(Func<T1, T2, T3, TResult> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetime = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, scopeInstances)))
            {
                return action(lifetime.Resolve<T1>(), lifetime.Resolve<T2>(), lifetime.Resolve<T3>());
            }
        }

        public void Execute<T1, T2, T3>(Type implType1, Type implType2, Type implType3, Action<T1, T2, T3> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetime = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, scopeInstances)))
            {
                // Resolves each of the three services from its own implementation type, or from
                // its generic parameter type when that argument is null.
                action((T1) lifetime.Resolve(implType1 ?? typeof(T1)), (T2) lifetime.Resolve(implType2 ?? typeof(T2)), (T3) lifetime.Resolve(implType3 ?? typeof(T3)));
            }
        }

        public TResult Execute<T1, T2, T3, TResult>(Type implType1, Type implType2, Type implType3, Func<T1, T2, T3, TResult> action, params ScopeInstance[] scopeInstances)
        {
            using (var lifetime = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, scopeInstances)))
            {
                return action((T1) lifetime.Resolve(implType1 ?? typeof(T1)), (T2) lifetime.Resolve(implType2 ?? typeof(T2)), (T3) lifetime.Resolve(implType3 ?? typeof(T3)));
            }
        }

        #endregion
        #region ExecuteAction

        public void ExecuteAction<T>(Action<T> action, IEnumerable<KeyValuePair<object, Type[]>> scopeInstances)
        {
            // Transform turns a null sequence into null, which RegisterScopeInstances treats as
            // nothing to register.
            using (var lifetime = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, Transform(scopeInstances))))
            {
                action(lifetime.Resolve<T>());
            }
        }

        public void ExecuteAction<T1, T2>(Action<T1, T2> action, IEnumerable<KeyValuePair<object, Type[]>> scopeInstances)
        {
            using (var lifetime = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, Transform(scopeInstances))))
            {
                action(lifetime.Resolve<T1>(), lifetime.Resolve<T2>());
            }
        }

        public void ExecuteAction<T1, T2, T3>(Action<T1, T2, T3> action, IEnumerable<KeyValuePair<object, Type[]>> scopeInstances)
        {
            using (var lifetime = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, Transform(scopeInstances))))
            {
                action(lifetime.Resolve<T1>(), lifetime.Resolve<T2>(), lifetime.Resolve<T3>());
            }
        }

        public void ExecuteAction<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action, IEnumerable<KeyValuePair<object, Type[]>> scopeInstances)
        {
            using (var lifetime = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, Transform(scopeInstances))))
            {
                action(lifetime.Resolve<T1>(), lifetime.Resolve<T2>(), lifetime.Resolve<T3>(), lifetime.Resolve<T4>());
            }
        }

        #endregion
        
        #region CreateScope

        /// <summary>
        /// Creates a new scope and resolves the service from it. Dispose
        /// the scope to release the instances it exposes.
        /// </summary>
        /// <param name="service">Service resolved from the new scope.</param>
        /// <param name="scopeInstances">Instances registered in scope</param>
        /// <returns>A new, independent nested lifetime scope.</returns>
        public IDisposable CreateScope<T>(out T service, params ScopeInstance[] scopeInstances)
        {
            // Unlike Execute, the scope is not in a using block: on success it is returned and the
            // caller owns it.
            var scope = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, scopeInstances));
            try
            {
                service = scope.Resolve<T>();
                return scope;
            }
            catch (Exception)
            {
                // Disposes the scope when resolution fails, since the caller never receives it to
                // dispose.
                scope.Dispose();
                throw;
            }
        }

        public IDisposable CreateScope<T1, T2>(out T1 service1, out T2 service2, params ScopeInstance[] scopeInstances)
        {
            var scope = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, scopeInstances));
            try
            {
                service1 = scope.Resolve<T1>();
                // If this resolve throws, disposing the scope also releases service1, which was
                // already resolved from it.
                service2 = scope.Resolve<T2>();
                return scope;
            }
            catch (Exception)
            {
                scope.Dispose();
                throw;
            }
        }

        public IDisposable CreateScope<T1, T2, T3>(out T1 service1, out T2 service2, out T3 service3, params ScopeInstance[] scopeInstances)
        {
            var scope = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, scopeInstances));
            try
            {
                service1 = scope.Resolve<T1>();
                service2 = scope.Resolve<T2>();
                // Same ownership rule with three services: the caller disposes the returned scope
                // only once it has finished with all three services.
                service3 = scope.Resolve<T3>();
                return scope;
            }
            catch (Exception)
            {
                scope.Dispose();
                throw;
            }
        }

        public IDisposable CreateScope<T1, T2, T3, T4>(out T1 service1, out T2 service2, out T3 service3, out T4 service4, params ScopeInstance[] scopeInstances)
        {
            var scope = _lifetimeScope.BeginLifetimeScope(a => RegisterScopeInstances(a, scopeInstances));
            try
            {
                service1 = scope.Resolve<T1>();
                service2 = scope.Resolve<T2>();
                service3 = scope.Resolve<T3>();
                // A failure resolving any of the four services disposes the scope and rethrows to
                // the caller.
                service4 = scope.Resolve<T4>();
                return scope;
            }
            catch (Exception)
            {
                scope.Dispose();
                throw;
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The scope is not in a using block because it must outlive this method. The queued worker
        /// disposes it after Execute runs, and the catch below disposes it only if something fails
        /// before that hand-off.
        /// </summary>
        private object ExecuteAsync(Type type, object parameters, IEnumerable<ScopeInstance> scopeInstances, bool typeCheckRequired)
        {
            if (typeCheckRequired)
            {
                AssertTaskType(type);
            }

            var lifetime = _lifetimeScope.BeginLifetimeScope(container => RegisterScopeInstances(container, scopeInstances));
            try
            {
                // Resolved on the calling thread, so resolution errors reach the caller rather
                // than the log.
                var scopedTask = (IScopedTask) lifetime.Resolve(type)!;
                ThreadHelper.QueueUserWorkItem(() =>
                {
                    try
                    {
                        scopedTask.Execute(parameters);
                    }
                    catch (Exception x)
                    {
                        // Nothing waits on the queued item, so failures inside Execute are logged
                        // instead of rethrown.
                        ApplicationLog.WriteError(x);
                    }
                    finally
                    {
                        // Runs after Execute whether it succeeds or fails, ending the scope the
                        // task came from.
                        lifetime.Dispose();
                    }
                });
                return scopedTask;
            }
            catch
            {
                // Covers failures in Resolve or in queueing; once queued, the worker owns
                // disposal.
                lifetime.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Synchronous counterpart of the queued path: the task runs on the calling thread and its
        /// scope is disposed when Execute returns or throws.
        /// </summary>
        private void Execute(Type type, object parameters, IEnumerable<ScopeInstance> scopeInstances, bool typeCheckRequired)
        {
            if (typeCheckRequired)
            {
                AssertTaskType(type);
            }

            // An exception from Execute reaches the caller after the using block has disposed the
            // scope.
            using (var lifetime = _lifetimeScope.BeginLifetimeScope(container => RegisterScopeInstances(container, scopeInstances)))
            {
                var task = (IScopedTask) lifetime.Resolve(type)!;
                task.Execute(parameters);
            }
        }

        #endregion


        /// <summary>
        /// Called as the configuration callback of BeginLifetimeScope, so each instance is
        /// registered only in the new child scope.
        /// </summary>
        private static void RegisterScopeInstances(ContainerBuilder container, IEnumerable<ScopeInstance> scopeInstances)
        {
            if (scopeInstances == null) return;
            
            foreach (var instance in scopeInstances)
            {
                // Without an As call, Autofac exposes a registered instance as its own concrete
                // type.
                IRegistrationBuilder<object, SimpleActivatorData, SingleRegistrationStyle> scopeRegistration =
                    container.RegisterInstance(instance.Instance);

                if (instance.Types != null && instance.Types.Length > 0)
                {
                    // Replaces that default: the instance then resolves only as the listed types.
                    scopeRegistration = scopeRegistration.As(instance.Types);
                }

                if (instance.ExternallyOwned)
                {
                    // Without this, the scope owns the instance and disposes it, if it is
                    // disposable, when the scope ends.
                    scopeRegistration.ExternallyOwned();
                }
            }
        }

        private static void AssertTaskType(Type type)
        {
            // Runs before any scope is begun, so a wrong type fails without creating one.
            if (!type.ImplementsInterface<IScopedTask>())
            {
                throw new ArgumentException($"Task type {type} does not impelement interface {typeof(IScopedTaskRunner)}");
            }
        }

        private static IEnumerable<ScopeInstance> Transform(IEnumerable<KeyValuePair<object, Type[]>> src)
        {
            // Null stays null. Select is lazy, so pairs are read only when the registration
            // callback enumerates them, and each becomes a scope-owned ScopeInstance because the
            // two-argument constructor sets ExternallyOwned to false.
            return src?.Select(x => new ScopeInstance(x.Key, x.Value));
        }
    }
}
