using System.Collections.Specialized;
using System.Collections.Generic;
using System.Collections;

namespace LorveVo.LibV.Metadata.Osd
{
  /// <summary>
  /// A name/value collection of OSDs referenced by package "name"
  /// where key = package name and value = OSD object references.
  /// </summary>
  public class NameOsdFileCollection : NameObjectCollectionBase
  {
    /// <summary>
    /// Instantiates a new instance.
    /// </summary>
    public NameOsdFileCollection()
    {
    }

    /// <summary>
    /// Instantiates a new instance populated with specified key-value pairs.
    /// </summary>
    /// <param name="valuePairs">The package name/OSD pairs to populate the collection with.</param>
    /// <param name="readOnly">Whether or not the collection should be readonly.</param>
    public NameOsdFileCollection(IEnumerable<KeyValuePair<string, OsdFile>> valuePairs, bool readOnly)
    {
      // BaseAdd allows duplicate names, so a repeated package name adds a second entry rather than
      // replacing the first; lookup by name returns the first match.
      foreach (KeyValuePair<string, OsdFile> valuePair in valuePairs)
      {
        this.BaseAdd(valuePair.Key, valuePair.Value);
      }
      // Read-only is set after filling because BaseAdd throws on a read-only collection; setting
      // it first would make every add fail.
      this.IsReadOnly = readOnly;
    }

    /// <summary>
    /// Instantiates a new instance populated with specified key-value pairs.
    /// </summary>
    /// <param name="valuePairs">The package name/OSD pairs to populate the collection with.</param>
    public NameOsdFileCollection(IEnumerable<KeyValuePair<string, OsdFile>> valuePairs)
      : this(valuePairs, false)
    { }

    /// <summary>
    /// Instantiates a new instance populated with specified key-value pairs.
    /// </summary>
    /// <param name="valuePairs">The OSD/package name pairs to populate the collection with.</param>
    /// <param name="readOnly">Whether or not the collection should be readonly.</param>
    public NameOsdFileCollection(IEnumerable<KeyValuePair<OsdFile, string>> valuePairs, bool readOnly)
    {
      foreach (KeyValuePair<OsdFile, string> valuePair in valuePairs)
      {
        // Pairs arrive as OSD then name, so key and value are swapped to keep package name as the
        // collection key.
        this.BaseAdd(valuePair.Value, valuePair.Key);
      }
      this.IsReadOnly = readOnly;
    }

    /// <summary>
    /// Instantiates a new instance populated with specified key-value pairs.
    /// </summary>
    /// <param name="valuePairs">The OSD/package name pairs to populate the collection with.</param>
    public NameOsdFileCollection(IEnumerable<KeyValuePair<OsdFile, string>> valuePairs)
      : this(valuePairs, false)
    { }

    /// <summary>
    /// The DictionaryEntry at a specifed index (not recommended to use).
    /// </summary>
    /// <param name="index">The index to obtain (starting from 0).</param>
    public DictionaryEntry this[int index]
    {
      get
      {
        // Index order follows insertion order, and duplicate names appear as separate entries here
        // even though name lookup sees only the first.
        return new DictionaryEntry(this.BaseGetKey(index), base.BaseGet(index));
      }
    }

    /// <summary>
    /// Get/set the OSD file corresponding to the package name.
    /// </summary>
    /// <param name="key">The package name.</param>
    public OsdFile this[string key]
    {
      // Lookup of a missing name yields null, not an exception.
      get { return (OsdFile)base.BaseGet(key); }
      // Setting a name that is not present adds a new entry; an existing name has its first entry
      // replaced.
      set { base.BaseSet(key, value); }
    }

    /// <summary>
    /// All of the names of the packages (keys).
    /// </summary>
    public string[] AllKeys
    {
      get
      {
        return base.BaseGetAllKeys();
      }
    }

    /// <summary>
    /// All of the OSD objects.
    /// </summary>
    public OsdFile[] AllValues
    {
      get
      {
        // The typed array cast works because every stored value came in through OsdFile-typed
        // members.
        return (OsdFile[])this.BaseGetAllValues(typeof(OsdFile));
      }
    }

    /// <summary>
    /// Whether or not there are keys within this object instance.
    /// </summary>
    public bool HasKeys
    {
      get
      {
        return BaseHasKeys();
      }
    }

    /// <summary>
    /// Adds a name/value pair to the collection.
    /// </summary>
    /// <param name="key">The name.</param>
    /// <param name="value">OSD file</param>
    public void Add(string key, OsdFile value)
    {
      this.BaseAdd(key, value);
    }

    /// <summary>
    /// Removes a name/value pair base on the key (name).
    /// </summary>
    /// <param name="key">The name of the pair to remove.</param>
    public void Remove(string key)
    { 
      this.BaseRemove(key);
    }

    /// <summary>
    /// Removes a pair based on index.
    /// </summary>
    /// <param name="index">The zero-based index.</param>
    public void RemoveAt(int index)
    { 
      this.BaseRemoveAt(index);
    }

    /// <summary>
    /// Clears the collection.
    /// </summary>
    public void Clear()
    { 
      this.BaseClear();
    }
  }
}
