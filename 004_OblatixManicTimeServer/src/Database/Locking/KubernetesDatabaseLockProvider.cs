/*
 * Implements database locking for pods: a lock value is JSON holding the current machine name,
 * which CreateLock produces and the other methods parse back. Ownership is a case-insensitive name
 * match against this process's machine name, and liveness asks the Kubernetes API for pods under
 * the stored name.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DatabaseInitialization.Locking;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Json;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Database.Locking
{
    public class KubernetesDatabaseLockProvider : IDatabaseLockProvider
    {
        private readonly IKubernetesApi _kubernetesApi;

        public KubernetesDatabaseLockProvider(IKubernetesApi kubernetesApi)
        {
            _kubernetesApi = kubernetesApi;
        }

        public bool IsLockOwnedByMe(string value)
        {
            return value != null && LockBelongsToPod(CreateDto(value), Environment.MachineName);
        }

        public async Task<bool> IsLockOwnerAliveAsync(string value, CancellationToken cancellationToken = default)
        {
            // A missing lock value has no owner, so it counts as not alive.
            if (value == null)
            {
                return false;
            }

            KubernetesDatabaseLockDto dto = CreateDto(value);
            var pods = await _kubernetesApi.ListPodsAsync(dto.PodName, cancellationToken).ConfigureAwait(false);
            // Alive when any returned pod is in a phase other than Succeeded or Failed, such as
            // Running or Pending; an empty pod list yields false.
            return pods.Items.Any(a => !a.Status.Phase.IsAnyOf("Succeeded", "Failed"));
        }

        public string CreateLock()
        {
            var lockDto = new KubernetesDatabaseLockDto
            {
                PodName = Environment.MachineName
            };
            return JsonConvert.SerializeObject(lockDto, JsonSettings.Default);
        }

        private bool LockBelongsToPod(KubernetesDatabaseLockDto dto, string podName)
        {
            return dto.PodName.Equals(podName, StringComparison.OrdinalIgnoreCase);
        }

        private KubernetesDatabaseLockDto CreateDto(string value)
        {
            return JsonConvert.DeserializeObject<KubernetesDatabaseLockDto>(value);
        }
    }
}
