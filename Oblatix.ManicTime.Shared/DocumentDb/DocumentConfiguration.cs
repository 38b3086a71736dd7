/*
 * Fluent per-type settings for storing documents as rows. Each Set method stores a delegate that
 * takes the id, key, owner, index, timestamp or update time from a document, and returns this for
 * chaining. CreateRow turns a document into a DocumentRow that holds this metadata and compact
 * JSON content, leaving out properties marked with DoNotSerialize. Read deserializes the content
 * and can hand the row's metadata back to the document through the SetUpdateDocumentMetadata
 * delegate.
 */
using System.Globalization;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Shared.DocumentDb;

public static class DocumentConfiguration
{
	public static DocumentConfiguration<T> Create<T>() => new();
}

public class DocumentMetadata
{
	public DocumentMetadata(string id, string key, string owner, string timestamp, DateTime updatedUtcTime)
	{
		Id = id;
		Key = key;
		Owner = owner;
		Timestamp = timestamp;
		UpdatedUtcTime = updatedUtcTime;
	}

	public string Id { get; }

	public string Key { get; }

	public string Owner { get; }

	public string Timestamp { get; }

	public DateTime UpdatedUtcTime { get; }
}

public class DocumentConfiguration<T>
{
	/// <summary>
	/// With no id delegate, every document gets this id, so the type holds a single document.
	/// </summary>
	private const string SingleDocumentId = "0";
	private readonly HashSet<string> _notSerialized = new();
	private Func<T, string> _id;
	private Func<T, bool> _lacksId = _ => false;
	private Func<T, string> _key;
	private bool _isKeyGenerated;
	private Func<T, string> _owner;
	private Func<T, string> _index;
	private Func<T, string> _timestamp;
	private Func<string, string> _nextTimestamp;
	private Func<T, DateTime> _updatedUtcTime;
	/// <summary>
	/// While this is true, rows get the current UTC time instead of the document's own value.
	/// </summary>
	private bool _isUpdatedUtcTimeComputed = true;
	private Func<T, DocumentMetadata, T> _updateDocumentMetadata;

	internal DocumentConfiguration()
	{
	}

	internal string DocumentType { get; private set; } = typeof(T).Name;

	internal bool IsIdGuid { get; private set; }

	internal bool UsesSequence { get; private set; } = true;

	public DocumentConfiguration<T> SetDocumentType(string documentType)
	{
		DocumentType = documentType;
		return this;
	}

	public DocumentConfiguration<T> SetId<TId>(Func<T, TId> id, bool isGenerated = true, bool isGuid = false)
	{
		_id = a => Convert.ToString(id(a), CultureInfo.InvariantCulture);
		// A document lacks an id only when ids are generated and its id equals default(TId), such
		// as 0 for an int or null for a string.
		_lacksId = a => isGenerated && EqualityComparer<TId>.Default.Equals(id(a), default);
		IsIdGuid = isGuid;
		return this;
	}

	public DocumentConfiguration<T> SetComputedId(Func<T, string> id)
	{
		_id = id;
		_lacksId = _ => false;
		return this;
	}

	public DocumentConfiguration<T> DisableSequence()
	{
		UsesSequence = false;
		return this;
	}

	public DocumentConfiguration<T> SetKey(Func<T, string> key, bool isGenerated = true)
	{
		_key = key;
		_isKeyGenerated = isGenerated;
		return this;
	}

	public DocumentConfiguration<T> SetOwner(Func<T, string> owner)
	{
		_owner = owner;
		return this;
	}

	public DocumentConfiguration<T> SetComputedOwner(Func<T, string> owner) => SetOwner(owner);

	public DocumentConfiguration<T> SetComputedIndex(Func<T, string> index)
	{
		_index = index;
		return this;
	}

	public DocumentConfiguration<T> SetComputedTimestamp(Func<T, string> timestamp, Func<string, string> nextTimestamp)
	{
		_timestamp = timestamp;
		_nextTimestamp = nextTimestamp;
		return this;
	}

	public DocumentConfiguration<T> SetUpdatedUtcTime(Func<T, DateTime> updatedUtcTime, bool isComputed = true)
	{
		_updatedUtcTime = updatedUtcTime;
		_isUpdatedUtcTimeComputed = isComputed;
		return this;
	}

	public DocumentConfiguration<T> DoNotSerialize<TProperty>(Expression<Func<T, TProperty>> property)
	{
		// The body must be a plain member access such as x => x.Name; anything else fails this
		// cast.
		var name = ((MemberExpression)property.Body).Member.Name;
		// Going through the serializer's contract maps the property to its JSON name, so a renamed
		// property is removed under the name it is written with. A name that matches no JSON
		// property is ignored.
		var contract = (JsonObjectContract)JsonSettings.DefaultSerializer.ContractResolver.ResolveContract(typeof(T));
		var jsonName = contract.Properties.FirstOrDefault(p => p.UnderlyingName == name)?.PropertyName;
		if (jsonName != null)
		{
			_notSerialized.Add(jsonName);
		}
		return this;
	}

	public DocumentConfiguration<T> SetUpdateDocumentMetadata(Func<T, DocumentMetadata, T> updateDocumentMetadata)
	{
		_updateDocumentMetadata = updateDocumentMetadata;
		return this;
	}

	internal bool LacksId(T document) => _lacksId(document);

	internal string GetId(T document) => _id == null ? SingleDocumentId : _id(document);

	internal string GetTimestamp(T document) => _timestamp?.Invoke(document);

	internal DocumentRow CreateRow(T document, string id, bool isNew)
	{
		// A key from the delegate wins. With no key, a new document with generated keys gets a
		// 32-digit hex GUID, and an existing document gets a null key.
		var key = _key?.Invoke(document) ?? (isNew && _isKeyGenerated ? Guid.NewGuid().ToString("N") : null);
		// The next timestamp is derived from the document's current timestamp. Without
		// SetComputedTimestamp it is null.
		var timestamp = _nextTimestamp?.Invoke(GetTimestamp(document));
		var updatedUtcTime = _updatedUtcTime == null || _isUpdatedUtcTimeComputed ? DateTime.UtcNow : _updatedUtcTime(document);
		// Local times are converted to UTC, then every value is stored with Unspecified kind. A
		// Utc or Unspecified value keeps its clock time.
		updatedUtcTime = DateTime.SpecifyKind(updatedUtcTime.Kind == DateTimeKind.Local ? updatedUtcTime.ToUniversalTime() : updatedUtcTime, DateTimeKind.Unspecified);
		var content = JObject.FromObject(document, JsonSettings.DefaultSerializer);
		foreach (var name in _notSerialized)
		{
			content.Remove(name);
		}
		return new DocumentRow(DocumentType, id, key, _owner?.Invoke(document), _index?.Invoke(document), timestamp, updatedUtcTime, content.ToString(Formatting.None));
	}

	internal T Read(DocumentRow row)
	{
		var document = JsonConvert.DeserializeObject<T>(row.Content, JsonSettings.Default);
		// The stored time comes back marked as UTC.
		var metadata = new DocumentMetadata(row.Id, row.Key, row.Owner, row.Timestamp, DateTime.SpecifyKind(row.UpdatedUtcTime, DateTimeKind.Utc));
		return _updateDocumentMetadata == null ? document : _updateDocumentMetadata(document, metadata);
	}
}
