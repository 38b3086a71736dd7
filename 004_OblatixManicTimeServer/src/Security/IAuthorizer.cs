/*
 * Contract for permission checks. It offers a yes/no check and an asserting variant, each with or
 * without a resource key. It also lists the operations the caller may perform, and the resource
 * ids of a given type on which an operation is allowed.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Security
{
    public interface IAuthorizer
    {
        Task<bool> IsAuthorizedAsync(Operation operation, CancellationToken cancellationToken = default);

        Task<bool> IsAuthorizedAsync(ResourceKey resourceKey, Operation operation, CancellationToken cancellationToken = default);

        Task AssertAuthorizationAsync(Operation operation, CancellationToken cancellationToken = default);

        Task AssertAuthorizationAsync(ResourceKey resourceKey, Operation operation, CancellationToken cancellationToken = default);

        Task<Operation[]> GetAuthorizedOperationsAsync(CancellationToken cancellationToken = default);

        Task<Operation[]> GetAuthorizedOperationsAsync(ResourceKey resourceKey, CancellationToken cancellationToken = default);

        Task<string[]> GetAuthorizedResourceIdsAsync(ResourceType resourceType, Operation operation, CancellationToken cancellationToken = default);
    }
}
