/*
 * Two serializable model nodes that keep child collections together with fast lookup caches.
 * Classification holds a set of substances and builds dictionaries by Id and by Key on demand; any
 * change to the set drops both dictionaries. Identity holds samples and asks its parent substance
 * to reset its sample dictionaries whenever its sample set changes. The data contract serializer
 * does not run these constructors, so the change handlers are attached again in OnDeserialized.
 * Parent links are not serialized, so they are restored afterwards by calling SetParents from the
 * top of the tree downward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using Obrinex.Unix;

namespace Obrinex.Chemometrics.CID.ModelStructure
  {
  /// <summary>
  /// Holds two evaluation strings; it is not a data member of Classification, which creates a fresh
  /// instance in its constructor and again in SetParents.
  /// </summary>
  public class ValidationResultInfo
    {
    public string PositiveEvaluationValue;
    public string NegativeEvaluationValue;

    public ValidationResultInfo() { }
    }

    /// <summary>
    /// IExtensibleDataObject keeps members the contract does not know in ExtensionData, so a round
    /// trip does not lose them.
    /// </summary>
    [DataContract(Name = "Classification", Namespace = "http://www.obrinex.com/cid/model-structure")]
  public class Classification : IExtensibleDataObject
    {
    [DataMember(Order = 0)] public string Id { get; private set; }

    [DataMember(Order = 1)] public string Key { get; private set; }

    [DataMember(Order = 2)] public string Name { get; set; }

    [DataMember(Order = 3)] public bool MultipleSubstance { get; set; }

    [DataMember(Order = 4)] public ObservableHashSet<Substance> Substances { get; private set; }

    public Model Parent { get; private set; }

    public ValidationResultInfo ValidationResultInfo { get; private set; }

    [NonSerialized] private ExtensionDataObject extension_data;

    public virtual ExtensionDataObject ExtensionData { get => this.extension_data; set => this.extension_data = value; }

    /// <summary>
    /// Lookup caches built from Substances on first access; null means they must be rebuilt.
    /// </summary>
    [NonSerialized] private Dictionary<string, Substance> _substance_id_dict;
    [NonSerialized] private Dictionary<string, Substance> _substance_key_dict;

    private Classification()
      {
      Id                = string.Empty;
      Key               = string.Empty;
      Name              = string.Empty;
      MultipleSubstance = true;
      Substances        = new ObservableHashSet<Substance>();
      // Any add or remove clears both caches, so the next dictionary access reflects the current
      // set.
      Substances.CollectionChanged += (a, c) => { _substance_id_dict = null; _substance_key_dict = null; }; // erzwinge Rebuild des Dictionaries
      this.ValidationResultInfo    = new ValidationResultInfo();
      }

    [OnDeserialized]
    private void OnDeserialized(StreamingContext context)
      {
      // Deserialization skips the private constructor, so the handler it attaches would be missing
      // here without this line.
      Substances?.CollectionChanged += (a, c) => { _substance_id_dict = null; _substance_key_dict = null; };
      }

    public Classification(Model parent, string id, string key, string name) : this()
      {
      this.Parent = parent;
      Id          = id;
      Key         = key;
      Name        = name;
      }

    /// <summary>
    /// Uses the cached Id dictionary; an unknown id raises KeyNotFoundException with a localized
    /// message naming this classification.
    /// </summary>
    public Substance GetSubstance(string substance_id)
      {
      if (!this.SubstanceIdDictionary.ContainsKey(substance_id))
        throw new KeyNotFoundException(string.Format(Catalog.GetString("Cannot find Substance with ID {0} in Classification '{1}'."), substance_id, this.Name));
      return this.SubstanceIdDictionary[substance_id];
      }

    /// <summary>
    /// Uses only Id and Key, both of which Equals also compares, so equal objects get equal hashes.
    /// </summary>
    public override int GetHashCode() => this.Id.GetHashCode() ^ this.Key.GetHashCode();

    /// <summary>
    /// Parent and ValidationResultInfo are not compared; substances are compared as sets, so their
    /// order does not matter.
    /// </summary>
    public override bool Equals(object obj)
      {
      if (!(obj is Classification model))
        return false;

      if (!this.Id.Equals(model.Id)) return false;
      if (!this.Key.Equals(model.Key)) return false;
      if (!this.Name.Equals(model.Name)) return false;
      if (!this.MultipleSubstance.Equals(model.MultipleSubstance)) return false;

      if (this.Substances is null && model.Substances is not null) return false;
      if (this.Substances is not null && !this.Substances.SetEquals(model.Substances)) return false;
      return true;
      }

    public Dictionary<string, Substance> SubstanceIdDictionary
      {
      get
        {
        // ToDictionary throws if two substances share an Id, so this property requires unique Ids.
        if (_substance_id_dict is null)
          _substance_id_dict = this.Substances.ToDictionary(s => s.Id);
        return _substance_id_dict;
        }
      }

    public Dictionary<string, Substance> SubstanceKeyDictionary
      {
      get
        {
        // Same rule as the Id dictionary: Keys must be unique or this property throws.
        if (_substance_key_dict is null)
          _substance_key_dict = this.Substances.ToDictionary(s => s.Key);
        return _substance_key_dict;
        }
      }

    internal void SetParent(Model parent) => this.Parent = parent;

    /// <summary>
    /// Each substance first links its own children and is then linked to this classification;
    /// ValidationResultInfo is recreated because it is not serialized.
    /// </summary>
    internal void SetParents()
      {
      this.ValidationResultInfo = new ValidationResultInfo();
      if (this.Substances is null)
        return;

      foreach (var substance_issue in this.Substances)
        {
        substance_issue.SetParents();
        substance_issue.SetParent(this);
        }
      }
    }

  /// <summary>
  /// One identity of a substance, identified by Key and holding its samples.
  /// </summary>
  [DataContract(Name = "Identity", Namespace = "http://www.obrinex.com/cid/model-structure")]
  public class Identity : IExtensibleDataObject
    {
    [DataMember(Order = 0)] public string Key   { get; private set; }
    [DataMember(Order = 1)] public bool   NoId  { get; set; }
    [DataMember(Order = 2)] public ObservableHashSet<Sample> Samples { get; private set; }

    public Substance Parent { get; private set; }

    [NonSerialized] private ExtensionDataObject extension_data;

    public virtual ExtensionDataObject ExtensionData { get => extension_data; set => extension_data = value; }

    private Identity()
      {
      Key = string.Empty;
      Samples = new ObservableHashSet<Sample>();
      // The handler dereferences Parent, so Parent must be set before Samples changes.
      Samples.CollectionChanged += (a, c) => { this.Parent.ResetSampleDictionaries(); }; // erzwinge Rebuild des Dictionaries
      }

    [OnDeserialized]
    private void OnDeserialized(StreamingContext context)
      {
      // Restores the handler after deserialization; Parent is supplied later through SetParent by
      // the owning substance.
      Samples?.CollectionChanged += (a, c) => { this.Parent.ResetSampleDictionaries(); };
      }

    public Identity(Substance parent, string key) : this()
      {
      this.Parent = parent;
      Key          = key;
      }

    public override int GetHashCode() => this.Key.GetHashCode();

    /// <summary>
    /// Hash uses Key only, while equality also requires matching NoId and equal sample sets.
    /// </summary>
    public override bool Equals(object obj)
      {
      if (!(obj is Identity identity))
        return false;

      if (!this.Key.Equals(identity.Key)) return false;
      if (!this.NoId.Equals(identity.NoId)) return false;
      if (this.Samples == null && identity.Samples != null) return false;
      if (this.Samples != null && !this.Samples.SetEquals(identity.Samples)) return false;

      return true;
      }

    /// <summary>
    /// Samples link their own children first and are then pointed at this identity.
    /// </summary>
    internal void SetParents()
      {
      if (this.Samples is null)
        return;
      foreach (var sample in this.Samples)
        {
        sample.SetParents();
        sample.SetParent(this);
        }
      }

    internal void SetParent(Substance parent) => this.Parent = parent;
    }
  }
