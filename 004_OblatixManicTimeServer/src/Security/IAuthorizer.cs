using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Security
{
    /// <summary>What the user of the request may do, by the roles that it has on the server and on its resources.</summary>
    public interface IAuthorizer
    {
        Task<bool> IsAuthorizedAsync(Operation operation, CancellationToken cancellationToken = default);

        Task<bool> IsAuthorizedAsync(ResourceKey resourceKey, Operation operation, CancellationToken cancellationToken = default);

        /// <summary>Throws a <see cref="System.Security.SecurityException"/> (403) when the user may not.</summary>
        Task AssertAuthorizationAsync(Operation operation, CancellationToken cancellationToken = default);

        Task AssertAuthorizationAsync(ResourceKey resourceKey, Operation operation, CancellationToken cancellationToken = default);

        Task<Operation[]> GetAuthorizedOperationsAsync(CancellationToken cancellationToken = default);

        Task<Operation[]> GetAuthorizedOperationsAsync(ResourceKey resourceKey, CancellationToken cancellationToken = default);

        Task<string[]> GetAuthorizedResourceIdsAsync(ResourceType resourceType, Operation operation, CancellationToken cancellationToken = default);
    }
}
