/*
 * Stores one screenshot document per user and environment in the shared document database. Each
 * document is keyed by an id computed from the user id and the environment id, and indexed by user
 * id. Reads map stored DTOs to ScreenshotDocument, parsing the stored timestamp text. Writes go
 * the other way through ToDto. ReplaceEnvironmentAsync moves a document to a new environment id by
 * writing a copy under the new id and then deleting the old one. Configure registers the document
 * type, id, index and timestamp rules with the document database.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Screenshots
{
    public class ScreenshotsDatabase : IDocumentDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        public ScreenshotsDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
        }

        public Task<ScreenshotDocument[]> GetAllAsync(CancellationToken cancellationToken) => GetAsync(DocumentQuery.All, cancellationToken);

        public Task<ScreenshotDocument[]> GetByUsersAsync(string[] userIds, CancellationToken cancellationToken) =>
            GetAsync(DocumentQuery.All.WithIndexes(userIds), cancellationToken);

        public Task<ScreenshotDocument[]> GetByUserAsync(string userId, CancellationToken cancellationToken) => GetByUsersAsync(new[] { userId }, cancellationToken);

        /// <summary>
        /// The computed id finds at most the one document for this pair; null is returned when none
        /// exists.
        /// </summary>
        public async Task<ScreenshotDocument> GetAsync(string userId, string environmentId, CancellationToken cancellationToken) =>
            (await GetAsync(DocumentQuery.All.WithIds(new[] { ScreenshotDocumentDto.CreateComputedId(userId, environmentId) }), cancellationToken)).SingleOrDefault();

        public Task DeleteAsync(string userId, string environmentId, CancellationToken cancellationToken) =>
            _documentDatabase.DeleteAsync<ScreenshotDocumentDto>(DocumentQuery.All.WithIds(new[] { ScreenshotDocumentDto.CreateComputedId(userId, environmentId) }), cancellationToken);

        public async Task ReplaceEnvironmentAsync(string userId, string environmentId, string newEnvironmentId, CancellationToken cancellationToken)
        {
            var document = await GetAsync(userId, environmentId, cancellationToken);
            // Does nothing when the source document is missing, when the two ids are equal, or
            // when the target already has a document, so an existing target is never overwritten.
            if (document == null || environmentId == newEnvironmentId || await GetAsync(userId, newEnvironmentId, cancellationToken) != null)
            {
                return;
            }

            // The copy keeps storage id, screenshot time, sequence and update time but leaves
            // Timestamp null. It is created before the old document is deleted, so a failure in
            // between leaves the original in place.
            await _documentDatabase.CreateAsync(ToDto(new ScreenshotDocument(userId, newEnvironmentId, document.StorageId, document.ScreenshotTime,
                document.Sequence, null, document.UpdatedUtcTime)), cancellationToken);
            await DeleteAsync(userId, environmentId, cancellationToken);
        }

        /// <summary>
        /// Each stored timestamp string is parsed back into a RandomSequence.
        /// </summary>
        private async Task<ScreenshotDocument[]> GetAsync(DocumentQuery query, CancellationToken cancellationToken) =>
            (await _documentDatabase.GetAsync<ScreenshotDocumentDto>(query, cancellationToken))
            .Select(a => new ScreenshotDocument(a.UserId, a.EnvironmentId, a.StorageId, a.ScreenshotTime, a.Sequence, RandomSequence.Parse(a.Timestamp), a.UpdatedUtcTime))
            .ToArray();

        private static ScreenshotDocumentDto ToDto(ScreenshotDocument document) => new()
        {
            UserId = document.UserId,
            EnvironmentId = document.EnvironmentId,
            StorageId = document.StorageId,
            Sequence = document.Sequence,
            ScreenshotTime = document.ScreenshotTime,
            Timestamp = document.Timestamp?.Format(),
            UpdatedUtcTime = document.UpdatedUtcTime,
        };

        void IDocumentDatabase.Configure()
        {
            // On each write, the timestamp rule parses the stored timestamp and advances it with
            // Next, or creates a new sequence when parsing yields null. The metadata callback then
            // copies the database's timestamp back onto the DTO.
            _documentDatabase.Configure(DocumentConfiguration.Create<ScreenshotDocumentDto>()
                .SetDocumentType("Screenshot")
                .SetComputedId(a => ScreenshotDocumentDto.CreateComputedId(a.UserId, a.EnvironmentId))
                .SetComputedIndex(a => a.UserId)
                .SetComputedTimestamp(a => a.Timestamp, a => (RandomSequence.Parse(a)?.Next() ?? RandomSequence.CreateNew()).Format())
                .SetUpdateDocumentMetadata((a, metadata) =>
                {
                    a.Timestamp = metadata.Timestamp;
                    return a;
                }));
        }
    }
}
