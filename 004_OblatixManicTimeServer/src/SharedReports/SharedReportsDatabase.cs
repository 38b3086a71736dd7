/*
 * Stores shared reports through a caching document database that Configure builds, so Configure
 * has to run before any other method. Lookups by hash or by owner scan the full list. Saves and
 * deletes run under a lock keyed by report Id. Each save, and each delete that finds its report,
 * publishes a SharedReportSaved with the before and after copies once the lock is released.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.SharedReports
{
	public class SharedReportsDatabase : IDocumentDatabase
	{
		private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
		private readonly IObserver<SharedReportSaved> _sharedReportSavedObserver;
		private readonly AsyncLockWithKey _updateLock = new AsyncLockWithKey(true);

		/// <summary>
		/// Null until Configure runs, and every data method dereferences it.
		/// </summary>
		private DocumentDatabaseWithCaching<SharedReport, int, SharedReportDto> _documentDatabase;


		public SharedReportsDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory, IObserver<SharedReportSaved> sharedReportSavedObserver)
		{
			_documentDatabaseFactory = documentDatabaseFactory;
			_sharedReportSavedObserver = sharedReportSavedObserver;
		}


		public async Task<SharedReport[]> GetSharedReportsAsync(CancellationToken cancellationToken)
		{
			using (var profiledTask = Profiler.Task("SharedReportsDatabase.GetAll"))
			{
				return await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task<SharedReport> GetSharedReportAsync(int id, CancellationToken cancellationToken)
		{
			using (var profiledTask = Profiler.Task("SharedReportsDatabase.Get"))
			{
				return await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task<SharedReport> GetSharedReportByHashAsync(string hash, CancellationToken cancellationToken)
		{
			using (var profiledTask = Profiler.Task("SharedReportsDatabase.GetByHash"))
			{
				var reports = await GetSharedReportsAsync(cancellationToken).ConfigureAwait(false);
				// Linear search over all reports with an ordinal string comparison; returns null
				// when no hash matches.
				return reports.FirstOrDefault(a => a.Hash.Equals(hash));
			}
		}

		public async Task<SharedReport[]> GetSharedReportsByOwnerAsync(string ownerId, CancellationToken cancellationToken)
		{
			using (var profiledTask = Profiler.Task("SharedReportsDatabase.GetForOwner"))
			{
				var reports = await GetSharedReportsAsync(cancellationToken).ConfigureAwait(false);
				// Returns an empty array when the owner has no reports.
				return reports.Where(a => a.OwnerId == ownerId).ToArray();
			}
		}

		public async Task<SharedReport> SaveSharedReportAsync(SharedReport sharedReport, CancellationToken cancellationToken)
		{
			using (var profiledTask = Profiler.Task("SharedReportsDatabase.Save"))
			{
				SharedReport sharedReportBeforeSave;
				SharedReport sharedReportAfterSave;
				// The lock key is the Id as text; a new report still has Id 0, so every create
				// shares the key "0".
				using (await _updateLock.LockAsync(sharedReport.Id.ToString(), cancellationToken).ConfigureAwait(false))
				{
					// A null Timestamp, as CreateNew sets it, means the report was never stored,
					// so it is created rather than updated.
					if (sharedReport.Timestamp == null)
					{
						sharedReportBeforeSave = null;
						sharedReportAfterSave = await _documentDatabase.CreateAsync(sharedReport, cancellationToken).ConfigureAwait(false);
					}
					else
					{
						// Updating a report that is no longer stored throws DBConcurrencyException
						// instead of recreating it; the copy read here becomes the before side of
						// the notice.
						sharedReportBeforeSave = await _documentDatabase.GetSingleAsync(sharedReport.Id, cancellationToken).ConfigureAwait(false);
						if (sharedReportBeforeSave == null)
							throw new DBConcurrencyException($"{nameof(SharedReport)} {sharedReport.Id} not found");

						sharedReportAfterSave = await _documentDatabase.UpdateAsync(sharedReport, cancellationToken).ConfigureAwait(false);
					}
				}

				// Published after the lock is released, so observers run without holding the
				// per-report key.
				_sharedReportSavedObserver.OnNext(new SharedReportSaved(sharedReportBeforeSave, sharedReportAfterSave));
				return sharedReportAfterSave;
			}
		}

		public async Task DeleteSharedReportAsync(int id, CancellationToken cancellationToken)
		{
			using (var profiledTask = Profiler.Task("SharedReportsDatabase.Delete"))
			{
				SharedReport sharedReportBefore;
				using (await _updateLock.LockAsync(id.ToString(), cancellationToken).ConfigureAwait(false))
				{
					sharedReportBefore = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);

					// Deleting an Id that is not stored does nothing and publishes nothing.
					if (sharedReportBefore == null)
						return;

					await _documentDatabase.DeleteAsync(sharedReportBefore, cancellationToken).ConfigureAwait(false);
				}

				_sharedReportSavedObserver.OnNext(new SharedReportSaved(sharedReportBefore, null));
			}
		}


		public void Configure()
		{
			// Maps DTO fields to document metadata: Id as the id, Hash as the key, OwnerId as the
			// owner. Timestamp is left out of the serialized body. The computed-timestamp function
			// parses the current text and returns its Next sequence as text.
			var sharedReportConfiguration = DocumentConfiguration
				.Create<SharedReportDto>()
				.SetDocumentType("SharedReport")
				.SetId(u => u.Id)
				.SetKey(u => u.Hash)
				.SetOwner(u => u.OwnerId)
				.SetComputedTimestamp(
					a => a.Timestamp,
					a =>
					{
						var nextSequence = RandomSequence.Parse(a).Next();
						return nextSequence.Format();
					}
				)
				.SetUpdatedUtcTime(t => t.UpdatedUtcTime)
				.DoNotSerialize(t => t.Timestamp)
				.SetUpdateDocumentMetadata((a, b) =>
				{
					// Copies the stored metadata back into the DTO, converting the id to int, so
					// Id, Hash, OwnerId, Timestamp and UpdatedUtcTime match the stored values.
					a.Id = Convert.ToInt32(b.Id);
					a.Hash = b.Key;
					a.OwnerId = b.Owner;
					a.Timestamp = b.Timestamp;
					a.UpdatedUtcTime = b.UpdatedUtcTime;
					return a;
				});

			// Supplies the conversions between SharedReport, its int Id and the DTO, the selectors
			// for Id, Timestamp and UpdatedUtcTime, and a five-minute TimeSpan.
			_documentDatabase = _documentDatabaseFactory.Create(
				DocumentDatabaseWithCachingConfiguration.Create<SharedReport, int, SharedReportDto>(
					sharedReportConfiguration,
					dto => dto.CreateSharedReport(),
					Convert.ToInt32,
					SharedReportDto.CreateFromSharedReport,
					Convert.ToString,
					sharedReport => sharedReport.Id,
					sharedReport => sharedReport.Timestamp,
					sharedReport => sharedReport.UpdatedUtcTime,
					TimeSpan.FromMinutes(5)
				)
			);
		}
	}
}
