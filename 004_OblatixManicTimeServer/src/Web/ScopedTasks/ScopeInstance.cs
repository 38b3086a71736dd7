/*
 * Describes one object to register in a child lifetime scope: the instance, the service types to
 * expose it as, and whether disposal is left to the caller.
 */
using System;
using Autofac.Builder;

namespace Oblatix.ManicTime.Server.Web.ScopedTasks
{
    public class ScopeInstance
    {
        public object Instance { get; private set; }
        public Type[] Types { get; private set; }
        public bool ExternallyOwned { get; private set; }

        /// <summary>
        /// Defaults ExternallyOwned to false, so the scope disposes the instance.
        /// </summary>
        public ScopeInstance(object instance, params Type[] types)
            : this(instance, false, types)
        {
        }

        public ScopeInstance(object instance, bool externallyOwned, params Type[] types)
        {
            Instance = instance;
            ExternallyOwned = externallyOwned;
            Types = types;
        }

        /// <summary>
        /// Registers the instance only as T; its concrete type is not exposed in the scope.
        /// </summary>
        public static ScopeInstance Create<T>(object instance, bool externallyOwned = false)
        {
            return new ScopeInstance(instance, externallyOwned, typeof (T));
        }
    }
}
