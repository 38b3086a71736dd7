using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Backed by a plain Dictionary, so concurrent writers need outside synchronization.
/// </summary>
public class RequestState : IRequestState, IEnumerable<KeyValuePair<string, object>>
{
    #region Instance Fields
    private readonly IDictionary<string, object> _state = new Dictionary<string, object>();
    #endregion

    #region IRequestState Members
    /// <summary>
    /// Через этот интерфейс можно хранить некоторое состояние запроса.
    /// В отличии от HttpContext.Current.Items, которое используют в некоторых обработчиках, данный интерфейс не использует потоко-локальных переменных 
    /// и может поддерживать асинхронные обработчики, которым важен переход состояния через await 
    /// </summary>
    public object this[string key]
    {
        // A missing key reads as null instead of throwing.
        get
        {
            object value;
            _state.TryGetValue(key, out value);
            return value;
        }
        set
        {
            // Adds the key or overwrites its existing value.
            _state[key] = value;
        }
    }

    public bool ContainsKey(string key)
    {
        return _state.ContainsKey(key);
    }
    
    /// <summary>
    /// Removing a key that is not present does nothing.
    /// </summary>
    public void Remove(string key)
    {
        _state.Remove(key);
    }

    public IEnumerable<string> Keys
    {
        get
        {
            return _state.Keys;
        }
    }
    #endregion

    #region IEnumerable Members
    /// <summary>
    /// Returns an enumerator that iterates through a collection.
    /// </summary>
    /// <returns>
    /// A <see cref="IEnumerator"/> object that can be used to iterate through the collection.
    /// </returns>
    public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
    {
        // Modifying the state while enumerating makes the enumerator throw.
        return _state.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
    #endregion
}
