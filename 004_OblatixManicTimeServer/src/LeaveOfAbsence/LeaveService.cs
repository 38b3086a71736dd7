/*
 * Reads, saves and deletes leaves, passing every read through a visibility filter based on the
 * request's current user. Queries load all stored leaves and filter them in memory by user and
 * inclusive date overlap. Saving reuses that query to reject overlapping leaves while a per-user
 * lock is held. Single and per-user deletions check ownership or authorization, and cleanup
 * methods remove leaves tied to a removed leave type or to users marked as deleted.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence
{
	public class LeaveService
	{
		private readonly LeaveDatabase _leaveDatabase;
		private readonly TimelineServiceHelper _timelineServiceHelper;
		private readonly RequestStore _requestStore;
		private readonly IAuthorizer _authorizer;
		private readonly LeaveTypeDatabase _leaveTypeDatabase;
		private readonly IUserDatabase _userDatabase;
		private readonly AsyncLockWithKey _updateLockWithKey = new AsyncLockWithKey(true);

		public LeaveService(LeaveDatabase leaveDatabase, TimelineServiceHelper timelineServiceHelper, RequestStore requestStore, IAuthorizer authorizer,
			LeaveTypeDatabase leaveTypeDatabase, IUserDatabase userDatabase)
		{
			_leaveDatabase = leaveDatabase;
			_timelineServiceHelper = timelineServiceHelper;
			_requestStore = requestStore;
			_authorizer = authorizer;
			_leaveTypeDatabase = leaveTypeDatabase;
			_userDatabase = userDatabase;
		}

		public async Task<Leave?> GetAsync(int id, CancellationToken cancellationToken)
		{
			var leave = await _leaveDatabase.GetAsync(id, cancellationToken).ConfigureAwait(false);

			if (leave == null)
			{
				return null;
			}

			// The filter can drop the leave, so callers get null both for a missing leave and for
			// one the current user may not see.
			var leavesCurrentUserCanSee = await GetLeavesCurrentUserCanSeeAsync(new[] { leave }, cancellationToken).ConfigureAwait(false);
			return leavesCurrentUserCanSee.FirstOrDefault();
		}

		public async Task<Leave[]> GetAllAsync(CancellationToken cancellationToken)
		{
			var all = await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

			var leavesCurrentUserCanSee = await GetLeavesCurrentUserCanSeeAsync(all, cancellationToken).ConfigureAwait(false);

			return leavesCurrentUserCanSee;
		}

		public async Task<Leave[]> GetAsync(LeaveQuery query, CancellationToken cancellationToken)
		{
			var all = await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
			// Overlap is inclusive: a leave from day 5 to 7 matches a query from day 7 to 10,
			// because 7 <= 7 and 10 >= 5; null UserIds matches every user.
			var matching = all.Where(a =>
				(query.UserIds == null || query.UserIds.Contains(a.UserId))
				&& query.FromDate <= a.To
				&& query.ToDate >= a.From
				).ToArray();

			var leavesCurrentUserCanSee = await GetLeavesCurrentUserCanSeeAsync(matching, cancellationToken).ConfigureAwait(false);

			return leavesCurrentUserCanSee;
		}

		public async Task<bool> TrySaveAsync(Leave leave, CancellationToken cancellationToken)
		{
			// The lock covers the ownership check, the overlap query and the save, so two
			// concurrent saves for the same user cannot both pass the overlap check.
			using (await _updateLockWithKey.LockAsync(leave.UserId.ToString(), cancellationToken))
			{
				if (_requestStore.User == null || leave.UserId != _requestStore.User!.UserId)
				{
					// Clients are only allowed to save new leaves for themselves.
					throw new InvalidOperationException("Cannot save leave");
				}

				// A timestamp marks an update of a stored leave; without one the leave is treated
				// as new and no stored copy is looked up.
				if (leave.Timestamp != null)
				{
					var before = await _leaveDatabase.GetAsync(leave.Id, cancellationToken).ConfigureAwait(false);

					if (before == null)
					{
						throw new System.Data.DBConcurrencyException($"Leave {leave.Id} not found");
					}

					// Clients are not allowed to change user.
					if (before.UserId != leave.UserId)
					{
						throw new InvalidOperationException("Cannot change user for leave");
					}
				}

				// The query is limited to the saving user, who is the current user, so the
				// visibility filter returns every match.
				var others = await GetAsync(new LeaveQuery(new[] { leave.UserId }, leave.From, leave.To), cancellationToken).ConfigureAwait(false);

				// The leave's own stored copy is skipped, so an update may keep or move its dates;
				// any other overlapping leave returns false without saving.
				if (others.Any(a => a.Id != leave.Id))
				{
					return false;
				}

				await _leaveDatabase.SaveAsync(leave, cancellationToken);

				return true;
			}
		}

		public async Task DeleteAsync(int leaveId, CancellationToken cancellationToken)
		{
			// Going through the visibility filter means a leave the current user cannot see is
			// handled like a missing one, and nothing is deleted.
			var leave = await GetAsync(leaveId, cancellationToken).ConfigureAwait(false);

			if (leave == null)
			{
				return;
			}

			if (_requestStore.User == null || leave.UserId != _requestStore.User.UserId)
			{
				// Clients are only allowed to delete their own leave.
				throw new InvalidOperationException("Cannot delete leave");
			}

			await _leaveDatabase.DeleteAsync(leaveId, cancellationToken);
		}

		public async Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
		{
			// Authorization is asserted before any leave is read or deleted, and it uses
			// CancellationToken.None rather than the caller's token.
			await _authorizer.AssertAuthorizationAsync(Operation.EditTeams, CancellationToken.None);

			var all = await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

			var matchingIds = all.Where(a => userId == a.UserId)
				.Select(a => a.Id)
				.ToArray();

			foreach (var id in matchingIds)
			{
				await _leaveDatabase.DeleteAsync(id, cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task DeleteLeaveTypeAsync(int leaveTypeId, CancellationToken cancellationToken)
		{
			// Leaves of this type are deleted first and the type itself last, so no remaining
			// leave points at a removed type.
			foreach (var leave in (await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(a => a.LeaveTypeId == leaveTypeId))
			{
				await _leaveDatabase.DeleteAsync(leave.Id, cancellationToken).ConfigureAwait(false);
			}

			await _leaveTypeDatabase.DeleteAsync(leaveTypeId, cancellationToken).ConfigureAwait(false);
		}

		public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
		{
			var deletedUserIds = (await _userDatabase.GetAsync(UserDatabaseQuery.AllMarkedAsDeleted, cancellationToken).ConfigureAwait(false)).Select(a => a.UserId).ToHashSet();
			foreach (var leave in (await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(a => deletedUserIds.Contains(a.UserId)))
			{
				await _leaveDatabase.DeleteAsync(leave.Id, cancellationToken).ConfigureAwait(false);
			}
		}

		private async Task<Leave[]> GetLeavesCurrentUserCanSeeAsync(Leave[] leaves, CancellationToken cancellationToken)
		{
			// With no request user, or when every leave belongs to that user (an empty array
			// included), the list is returned unchanged without asking which other users are
			// visible.
			if (_requestStore.User == null || leaves.All(a => a.UserId == _requestStore.User.UserId))
			{
				return leaves;
			}

			var userIdsCanGet = (await _timelineServiceHelper.GetOtherUserIdsCurrentUserIsAuthorizedAsync(Operation.ViewTimelines, cancellationToken).ConfigureAwait(false))?.ToHashSet();

			// A null set from the helper leaves the list unfiltered.
			if (userIdsCanGet == null)
			{
				return leaves;
			}

			var currentUserId = _requestStore.User.UserId;

			// Otherwise only the current user's own leaves remain, plus those of users whose
			// timelines the current user may view.
			return leaves.Where(l => l.UserId == currentUserId ||
									 userIdsCanGet.Contains(l.UserId)).ToArray();
		}
	}
}
