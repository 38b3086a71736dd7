/*
 * Maps the legacy UserSettings documents in the document database and offers read-all and save
 * operations to the user-settings migration service.
 */
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Settings;

public class MigrateLegacyUserSettingsDatabase : IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase;

    public MigrateLegacyUserSettingsDatabase(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    void IDocumentDatabase.Configure()
    {
        // The document id is the owner's id, and Timestamp is kept out of the body and stored as
        // document metadata instead. The metadata callback rebuilds OwnerId from the id string, so
        // id "42" gives 42, and restores Timestamp from the stored timestamp.
        _documentDatabase.Configure(
            DocumentConfiguration.Create<UserSettings>()
                .SetDocumentType("UserSettings")
                .SetId(t=>t.OwnerId, false)
                .DisableSequence()
                .SetComputedOwner(a => a.OwnerId.ToString())
                .SetComputedTimestamp(a => a.Timestamp?.Format(), a =>  RandomSequence.Parse(a).Next().Format())
                .DoNotSerialize(t => t.Timestamp)
                .SetUpdateDocumentMetadata((a, b) =>
                {
                    // Set users ID to OwnerId.
                    a.OwnerId = int.Parse(b.Id);
                    a.Timestamp = RandomSequence.Parse(b.Timestamp); // used when updating
                    return a;
                })
        );
    }

    public async Task<UserSettings[]> GetSettingsForAllUsers(CancellationToken cancellationToken)
    {
        return await _documentDatabase.GetAsync<UserSettings>(
            DocumentQuery.All,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<UserSettings> SaveSettings(UserSettings userSettings, CancellationToken cancellationToken)
    {
        // The update relies on the Timestamp restored by the metadata callback when the document
        // was read.
        return await _documentDatabase.UpdateAsync(userSettings, cancellationToken).ConfigureAwait(false);
    }
}
