using System.Globalization;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Shared.Teams;

public class Team
{
	public int TeamId { get; set; }

	public string Name { get; set; }
}

/// <summary>The teams as documents of type "Team", their id from the type's sequence.</summary>
public class TeamDatabase : IDocumentDatabase
{
	private readonly DocumentDatabase _documentDatabase;

	public TeamDatabase(DocumentDatabase documentDatabase)
	{
		_documentDatabase = documentDatabase;
	}

	public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("TeamDatabase.GetAll"))
		{
			return await _documentDatabase.GetAsync<Team>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
		}
	}

	void IDocumentDatabase.Configure()
	{
		_documentDatabase.Configure(DocumentConfiguration.Create<Team>()
			.SetDocumentType("Team")
			.SetId(a => a.TeamId)
			.DoNotSerialize(a => a.TeamId)
			.SetUpdateDocumentMetadata((a, metadata) =>
			{
				a.TeamId = int.Parse(metadata.Id, CultureInfo.InvariantCulture);
				return a;
			}));
	}
}
