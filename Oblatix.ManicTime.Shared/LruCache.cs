/*
 * A size-bounded cache with an optional age limit. The map finds nodes, and the list keeps them
 * newest first, so the last node is evicted first. One lock on the map guards both. Expiry is
 * checked only on reads, so stale entries still count toward capacity.
 */
namespace Oblatix.ManicTime.Shared;

public class LruCache<TKey, TValue>
{
	private readonly int _capacity;
	private readonly TimeSpan? _maxAge;
	private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime Added)>> _map = new();
	private readonly LinkedList<(TKey Key, TValue Value, DateTime Added)> _list = new();

	public LruCache(int capacity = 1000, TimeSpan? maxAge = null)
	{
		_capacity = capacity;
		_maxAge = maxAge;
	}

	public LruCache(TimeSpan expirationTime)
		: this(maxAge: expirationTime)
	{
	}

	public bool TryGetValue(TKey key, out TValue value)
	{
		lock (_map)
		{
			if (_map.TryGetValue(key, out var node))
			{
				// Age counts from when the value was set; a read moves the entry to the front but
				// does not reset its age.
				if (_maxAge == null || DateTime.UtcNow - node.Value.Added < _maxAge)
				{
					_list.Remove(node);
					_list.AddFirst(node);
					value = node.Value.Value;
					return true;
				}
				_map.Remove(key);
				_list.Remove(node);
			}
			value = default;
			return false;
		}
	}

	public TValue this[TKey key]
	{
		set
		{
			lock (_map)
			{
				Remove(key);
				_map[key] = _list.AddFirst((key, value, DateTime.UtcNow));
				// The old entry for the key is removed first, so each key holds one node. With
				// capacity 2, setting a, b and then c drops a.
				if (_map.Count > _capacity)
				{
					_map.Remove(_list.Last!.Value.Key);
					_list.RemoveLast();
				}
			}
		}
	}

	public void Add(TKey key, TValue value) => this[key] = value;

	public bool Remove(TKey key)
	{
		lock (_map)
		{
			if (!_map.Remove(key, out var node))
			{
				return false;
			}
			_list.Remove(node);
			return true;
		}
	}

	public void Clear()
	{
		lock (_map)
		{
			_map.Clear();
			_list.Clear();
		}
	}
}
