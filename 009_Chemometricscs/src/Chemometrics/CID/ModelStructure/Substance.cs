/*
 * Represents a substance as a serializable contract: IDs, descriptive strings, an insert flag, and
 * an observable set of identities that each own samples. Two lookup tables over all samples of all
 * identities, one keyed by sample Id and one by sample Key, are built lazily and dropped whenever
 * the identity set changes. Deserialization does not run constructors, so OnDeserialized attaches
 * the change handler again. SetParents rebuilds the Parent links that serialization does not
 * store.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Runtime.Serialization;

namespace Obrinex.Chemometrics.CID.ModelStructure
{
  [DataContract(Name = "Substance", Namespace = "http://www.obrinex.com/cid/model-structure")]
  public class Substance : IExtensibleDataObject
  {
    [NonSerialized] private ExtensionDataObject extension_data;

    [NonSerialized] private Dictionary<string, Sample> _sample_id_dict;
    [NonSerialized] private Dictionary<string, Sample> _sample_key_dict;

    [DataMember(Order = 0)] public string Id { get; private set; }
    [DataMember(Order = 1)] public string Key { get; private set; }
    [DataMember(Order = 2)] public bool CanSampleInsert { get; set; }
    [DataMember(Order = 3)] public string PrimaryNameInfo { get; set; }
    [DataMember(Order = 4)] public string PrimaryLatinNameInfo { get; set; }
    [DataMember(Order = 5)] public string IssueIdInfo { get; set; }

    [DataMember(Order = 6)]
    public ObservableHashSet<Identity> Identities { get; private set; }

    public Classification Parent { get; private set; }

    public virtual ExtensionDataObject ExtensionData
    {
      get { return extension_data; }
      set { extension_data = value; }
    }

    private Substance()
    {
      this.Id = string.Empty;
      this.Key = string.Empty;
      this.PrimaryNameInfo = string.Empty;
      this.PrimaryLatinNameInfo = string.Empty;
      this.IssueIdInfo = string.Empty;

      this.Identities = new ObservableHashSet<Identity>();
      // Any add or remove on the identity set clears both cached dictionaries, so the next access
      // rebuilds them.
      this.Identities.CollectionChanged += (a, c) => this.ResetSampleDictionaries();
    }

    [OnDeserialized]
    private void OnDeserialized(StreamingContext context)
    {
      // Needed because the private constructor's handler is missing on deserialized objects.
      // Without it, the caches would go stale after identities change.
      this.Identities?.CollectionChanged += (a, c) => this.ResetSampleDictionaries();
    }

    public Substance(Classification parent, string id, string key)
      : this()
    {
      this.Parent = parent;
      this.Id = id;
      this.Key = key;
    }

    public void ResetSampleDictionaries()
    {
      this._sample_id_dict = null;
      this._sample_key_dict = null;
    }

    public override int GetHashCode()
    {
      // Hashes by Id alone. Equals requires equal Id, so this stays consistent.
      return this.Id.GetHashCode();
    }

    public override bool Equals(object obj)
    {
      var a = obj as Substance;
      if (a == null)
        return false;

      if (!this.Id.Equals(a.Id) ||
          !this.Key.Equals(a.Key) ||
          !this.PrimaryNameInfo.Equals(a.PrimaryNameInfo) ||
          !this.PrimaryLatinNameInfo.Equals(a.PrimaryLatinNameInfo) ||
          !this.IssueIdInfo.Equals(a.IssueIdInfo) ||
          !this.CanSampleInsert.Equals(a.CanSampleInsert) ||
          !this.IssueIdInfo.Equals(a.IssueIdInfo))
        return false;

      if (this.Identities == null && a.Identities != null)
        return false;
      // Compares the identity sets ignoring order, using the Identity type's own equality.
      if (this.Identities != null && false == this.Identities.SetEquals(a.Identities))
        return false;

      return true;
    }

    public Dictionary<string, Sample> SampleIdDictionary
    {
      get
      {
        // Built on first access by flattening every identity's Samples. ToDictionary throws if two
        // samples share an Id, even across identities. Changing an identity's own Samples does not
        // clear this cache; call ResetSampleDictionaries for that.
        if (this._sample_id_dict == null)
          this._sample_id_dict = this.Identities.SelectMany((i) => i.Samples)
                                                .ToDictionary((s) => s.Id);

        return this._sample_id_dict;
      }
    }

    public Dictionary<string, Sample> SampleKeyDictionary
    {
      get
      {
        // Same rule as the Id table, keyed by Key instead: a duplicate sample Key throws while
        // building.
        if (this._sample_key_dict == null)
          this._sample_key_dict = this.Identities.SelectMany((i) => i.Samples)
                                                .ToDictionary((s) => s.Key);

        return this._sample_key_dict;
      }
    }

    internal void SetParents()
    {
      if (this.Identities == null)
        return;

      // Each identity first links its own children, then gets this substance as its parent, so the
      // whole tree is linked top-down.
      foreach (var i in this.Identities)
      {
        i.SetParents();
        i.SetParent(this);
      }
    }

    internal void SetParent(Classification parent)
    {
      this.Parent = parent;
    }
  }
}
