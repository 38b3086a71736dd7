/*
 * Implements the pod lookup with the official Kubernetes client, scoped to one namespace.
 */
using System.Threading;
using System.Threading.Tasks;
using k8s;
using k8s.Models;

namespace Oblatix.ManicTime.Server.Database.Locking
{
    public class KubernetesApi : IKubernetesApi
    {
        private readonly Kubernetes _client;
        private readonly string _namespace;

        /// <summary>
        /// Uses the in-cluster configuration, which works only when the process runs inside a pod.
        /// </summary>
        public KubernetesApi()
            : this(KubernetesClientConfiguration.InClusterConfig())
        {
        }

        public KubernetesApi(KubernetesClientConfiguration configuration)
        {
            _client = new Kubernetes(configuration);
            // Falls back to the namespace "default" when the configuration names none.
            _namespace = configuration.Namespace ?? "default";
        }

        /// <summary>
        /// The field selector matches the exact pod name, so the list holds that pod or is empty.
        /// </summary>
        public Task<V1PodList> ListPodsAsync(string podName, CancellationToken cancellationToken = default) =>
            _client.CoreV1.ListNamespacedPodAsync(_namespace, fieldSelector: "metadata.name=" + podName, cancellationToken: cancellationToken);
    }
}
