/*
 * Resolves display names for resource keys. Keys are deduplicated and grouped by type, and the
 * server type maps to an empty name. Every other type is sent to the one registered
 * IResourceNameProvider whose class carries a ServiceProviderAttribute for that type. The result
 * has an entry only for each name a provider returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Security
{
    public interface IResourceNameProvider
    {
        Task<Dictionary<string, string>> GetResourceNamesAsync(IEnumerable<string> resourceIds, CancellationToken cancellationToken);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceProviderAttribute : Attribute
    {
        public ServiceProviderAttribute(ResourceType resourceType)
        {
            ResourceType = resourceType;
        }

        public ResourceType ResourceType { get; }
    }

    public class ResourceService
    {
        private readonly IEnumerable<IResourceNameProvider> _resourceNameProviders;

        public ResourceService(IEnumerable<IResourceNameProvider> resourceNameProviders)
        {
            _resourceNameProviders = resourceNameProviders;
        }

        public async Task<Dictionary<ResourceKey, string>> GetResourceNamesAsync(IEnumerable<ResourceKey> resourceKeys, CancellationToken cancellationToken)
        {
            var result = new Dictionary<ResourceKey, string>();
            foreach (var group in resourceKeys.Distinct().GroupBy(a => a.Type))
            {
                // A server group adds the single ResourceKey.Server entry with an empty name and
                // asks no provider.
                if (group.Key == ResourceType.Server)
                {
                    result.Add(ResourceKey.Server, "");
                    continue;
                }

                // Throws when no provider is marked for the type, and SingleOrDefault also throws
                // when more than one is marked.
                var provider = _resourceNameProviders.SingleOrDefault(a => a.GetType().GetCustomAttribute<ServiceProviderAttribute>()?.ResourceType == group.Key)
                    ?? throw new InvalidOperationException($"No name provider for resources of type {group.Key}.");
                var names = await provider.GetResourceNamesAsync(group.Select(a => a.Id), cancellationToken).ConfigureAwait(false);
                // Ids that the provider leaves out of its answer are simply missing from the
                // result.
                foreach (var name in names)
                {
                    result.Add(new ResourceKey(group.Key, name.Key), name.Value);
                }
            }
            return result;
        }
    }
}
