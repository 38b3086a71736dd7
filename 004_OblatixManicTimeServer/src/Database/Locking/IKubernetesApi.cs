/*
 * Abstracts the one Kubernetes call the database locking code needs: listing pods by name.
 */
using System.Threading;
using System.Threading.Tasks;
using k8s.Models;

namespace Oblatix.ManicTime.Server.Database.Locking
{
    public interface IKubernetesApi
    {
        Task<V1PodList> ListPodsAsync(string podName, CancellationToken cancellationToken = default);
    }
}
