/*
 * Serves the web UI's leave-type endpoints under ui-api/leaveType to signed-in users: reading one
 * type or all of them, creating or updating one, and deleting one. Deletion involves both stores.
 * ConfirmDelete reports how many leaves use a type, so the caller can warn before deleting. Delete
 * then removes those leaves and finally the type itself.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using System.Threading;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Leave
{
    [Route("ui-api/leaveType")]
    [Authorize]
    public class LeaveTypeController : Controller
    {
        private readonly LeaveTypeDatabase _leaveTypeDatabase;
        private readonly LeaveDatabase _leaveDatabase;

        /// <summary>
        /// Both stores are injected. The leave store is used only to find and remove leaves that
        /// reference a type.
        /// </summary>
        public LeaveTypeController(LeaveTypeDatabase leaveTypeDatabase, LeaveDatabase leaveDatabase)
        {
            _leaveTypeDatabase = leaveTypeDatabase;
            _leaveDatabase = leaveDatabase;
        }

        [HttpGet]
        public Task<LeaveType> Get(int id, CancellationToken cancellationToken)
        {
            return _leaveTypeDatabase.GetAsync(id, cancellationToken);
        }

        [HttpPost]
        [Route("edit")]
        public async Task Edit(int? id, string name, string color)
        {
            LeaveType type;
            // A null id creates a new type. Otherwise the stored type is copied with only Name and
            // Color replaced, so its other values stay as loaded.
            if (id.HasValue)
            {
                var leaveType = await _leaveTypeDatabase.GetAsync(id.Value, CancellationToken.None).ConfigureAwait(false);
                type = leaveType with { Name = name, Color = color };
            }
            else
            {
                type = LeaveType.CreateNew(name, color);
            }

            await _leaveTypeDatabase.SaveAsync(type, CancellationToken.None).ConfigureAwait(false);
        }

        [HttpGet]
        [Route("all")]
        public Task<LeaveType[]> GetAll(CancellationToken cancellationToken)
        {
            return _leaveTypeDatabase.GetAllAsync(cancellationToken);
        }

        [HttpPost]
        [Route("delete")]
        public async Task Delete(int id)
        {
            // Matching leaves are deleted one call at a time, and the type goes last. An exception
            // partway through leaves the earlier deletions in place.
            var leaves = await _leaveDatabase.GetAllAsync(CancellationToken.None).ConfigureAwait(false);
            var leavesToDelete = leaves.Where(a => a.LeaveTypeId == id).Select(a => a.Id).ToArray();
            foreach (var leaveToDelete in leavesToDelete)
            {
                await _leaveDatabase.DeleteAsync(leaveToDelete, CancellationToken.None).ConfigureAwait(false);
            }

            await _leaveTypeDatabase.DeleteAsync(id, CancellationToken.None).ConfigureAwait(false);
        }

        [HttpPost]
        [Route("confirmDelete")]
        public async Task<int> ConfirmDelete(int id)
        {
            var leaves = await _leaveDatabase.GetAllAsync(CancellationToken.None).ConfigureAwait(false);
            // Uses the same LeaveTypeId match as Delete, so the count equals the number of leaves
            // Delete would remove at that moment.
            return leaves.Count(a => a.LeaveTypeId == id);
        }
    }
}
