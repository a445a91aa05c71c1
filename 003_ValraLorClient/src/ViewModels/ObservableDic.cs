/*
 * An int-keyed dictionary of FriendMessage that raises collection and property change events on
 * Add, Remove and indexer writes. FindPair locates an entry by enumerating the dictionary and
 * leaves its position in the shared _index field, which the event arguments use as the item index.
 * Because Add, Remove, Count and the indexer hide the base members with new, events fire only for
 * calls made through an ObservableDic reference.
 */
using ValraLor.Client.Models;
using System.ComponentModel;
using System.Collections.Specialized;

namespace ValraLor.Client.ViewModels;

public sealed class ObservableDic : Dictionary<int, FriendMessage>, INotifyCollectionChanged, INotifyPropertyChanged
{
    /// <summary>
    /// Position of the last key searched by FindPair in enumeration order; each FindPair call
    /// overwrites it.
    /// </summary>
    private int _index;

    public ObservableDic(Dictionary<int, FriendMessage> dic)
    {
        foreach (KeyValuePair<int, FriendMessage> keyValuePair in dic)
            base[keyValuePair.Key] = keyValuePair.Value;
        this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    public new void Add(int key, FriendMessage value)
    {
        base.Add(key, value);
        // FindPair runs after base.Add, so the new key is found and _index holds its position.
        this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, this.FindPair(key), this._index));
        this.OnPropertyChanged("Keys");
        this.OnPropertyChanged("Values");
        this.OnPropertyChanged("Count");
    }

    public new bool Remove(int key)
    {
        // The pair is looked up before removal, while the key still exists; an absent key returns
        // false with no events.
        KeyValuePair<int, FriendMessage> pair = this.FindPair(key);
        if (!base.Remove(key))
            return false;
        this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, pair, this._index));
        this.OnPropertyChanged("Keys");
        this.OnPropertyChanged("Values");
        this.OnPropertyChanged("Count");
        return true;
    }

    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        if (this.CollectionChanged == null)
            return;
        this.CollectionChanged(this, e);
    }

    private void OnPropertyChanged(string propertyName)
    {
        if (this.PropertyChanged == null)
            return;
        this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    public new int Count => base.Count;

    public new FriendMessage this[int key]
    {
        get => base[key];
        set => this.SetValue(key, value);
    }

    private void SetValue(int key, FriendMessage value)
    {
        if (this.ContainsKey(key))
        {
            KeyValuePair<int, FriendMessage> oldPair = this.FindPair(key);
            // Saved now because the second FindPair call overwrites _index.
            int index = this._index;
            base[key] = value;
            KeyValuePair<int, FriendMessage> newPair = this.FindPair(key);
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, newPair, oldPair, index));
            this.OnPropertyChanged("Values");
            this.OnPropertyChanged("Item[]");
        }
        else
            this.Add(key, value);
    }

    /// <summary>
    /// Linear scan; for a missing key it returns the default pair (key 0, null value) with _index
    /// equal to Count.
    /// </summary>
    private KeyValuePair<int, FriendMessage> FindPair(int key)
    {
        this._index = 0;
        foreach (KeyValuePair<int, FriendMessage> keyValuePair in this)
        {
            if (keyValuePair.Key.Equals(key))
                return keyValuePair;
            ++this._index;
        }
        return new KeyValuePair<int, FriendMessage>();
    }
}
