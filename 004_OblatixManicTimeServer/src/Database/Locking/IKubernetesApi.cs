using System.Threading;
using System.Threading.Tasks;
using k8s.Models;

namespace Oblatix.ManicTime.Server.Database.Locking
{
    public interface IKubernetesApi
    {
        /// <summary>The pods of this pod's namespace that are named <paramref name="podName"/>.</summary>
        Task<V1PodList> ListPodsAsync(string podName, CancellationToken cancellationToken = default);
    }
}
