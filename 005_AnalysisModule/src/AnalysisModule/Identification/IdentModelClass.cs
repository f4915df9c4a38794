namespace Obrinex.AnalysisModule.Identification
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.Serialization;

	// ReSharper disable FieldCanBeMadeReadOnly.Global

	using Obrinex.Common.I18n;

	/// <summary>
	/// Model class.
	/// </summary>
	[System.Serializable]
	[DataContract]
	public class IdentModelClass : AnalysisModelClass
	{
		/// <summary>
		/// Gets or sets the model classes, which will stored sorted by classification name.
		/// </summary>
		/// <value>The classification by string.</value>
		[DataMember(Order = 1)]
		public List<IdentClassification> Classifications { get; set; } = new List<IdentClassification>();

		/// <summary>
		/// Gets or sets the substance dictionary, which is used to find all substances by name.
		/// </summary>
		/// <value>The substance name_ substance_ resolver.</value>
		[IgnoreDataMember]
		private Dictionary<string, IdentSubstance> SubstanceId_Substance_Resolver { get; set; } = new Dictionary<string, IdentSubstance>();

		/// <summary>
		/// Gets or sets the substance name_ substance_ resolver, which will stored all substances (primary and other names) to refer to a stubstance.
		/// </summary>
		/// <value>The substance name_ substance_ resolver.</value>
		[IgnoreDataMember]
		private Dictionary<string, IdentSubstance> SubstanceName_Substance_Resolver { get; set; } = new Dictionary<string, IdentSubstance>();

		/// <summary>
		/// Initializes the resolver.
		/// </summary>
		public virtual void InitResolver()
		{
			// Both resolvers and Collisions are rebuilt from scratch on every call. Until the
			// first call, Collisions is null and every lookup finds nothing.
			SubstanceId_Substance_Resolver = new Dictionary<string, IdentSubstance>();
			SubstanceName_Substance_Resolver = new Dictionary<string, IdentSubstance>();

			Collisions = new Dictionary<string, List<IdentSubstance>>();

			// Add all visible entries to the resolver.
			foreach (var class_ in Classifications)
			{
				foreach (var subst in class_.Substances)
				{
					if (subst.IsVisible == true)
					{
						// Back-references are set only on visible substances. Invisible ones keep
						// whatever they held before.
						subst.Classification = class_;
						subst.ModelClass = this;

						// Add throws if two visible substances share an Id, even when they belong
						// to different classifications.
						SubstanceId_Substance_Resolver.Add(subst.Id, subst);

						foreach (var name in subst.AllSubstanceNames)
						{
							// The first substance registered under a name keeps it. Later
							// claimants are only recorded in Collisions.
							if (!SubstanceName_Substance_Resolver.ContainsKey(name))
							{
								SubstanceName_Substance_Resolver.Add(name, subst);
							}
							else
							{
								// On the first clash for a name, the substance already registered
								// goes into the list first. Each list then holds every claimant in
								// registration order. For example, three substances named "X" give
								// a list of three, and the resolver still maps "X" to the first.
								if (!Collisions.ContainsKey(name))
								{
									Collisions.Add(name, new List<IdentSubstance>());
									var aleady_collected = SubstanceName_Substance_Resolver[name];
									Collisions[name].Add(aleady_collected);
								}

								Collisions[name].Add(subst);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets the collissions. No two substances with the same name can exists within a model class.
		/// </summary>
		[IgnoreDataMember]
		public Dictionary<string, List<IdentSubstance>> Collisions { get; set; }

		/// <summary>
		/// Calcs the fuzzy search prameters for each substance from the given reference name.
		/// </summary>
		public void CalcFuzzy(string reference_substance_name)
		{
			// Reaches only visible substances, and none before InitResolver, because the list
			// comes from the id resolver.
			foreach (var subst in GetAllSubstances())
			{
				subst.FindFuzzyParameters(reference_substance_name);
			}
		}

		/// <summary>
		/// Gets all substances.
		/// </summary>
		/// <returns>A sorted substance list.</returns>
		public List<IdentSubstance> GetAllSubstances()
		{
			// ReSharper disable once SuspiciousTypeConversion.Global
			// ReSharper disable once CollectionNeverUpdated.Local
			return SubstanceId_Substance_Resolver.Values.ToList();
		}

		/// <summary>
		/// Gets the substance by substance name.
		/// </summary>
		/// <param name="substance_name">Name of the substance.</param>
		/// <returns>A substance or null if substance name doesn't exists within the resolver.</returns>
		public IdentSubstance GetSubstanceBySubstanceName(string substance_name)
		{
			// A null substance_name throws ArgumentNullException from the dictionary instead of
			// returning null.
			if (SubstanceName_Substance_Resolver.ContainsKey(substance_name))
			{
				return SubstanceName_Substance_Resolver[substance_name];
			}

			return null;
		}

		/// <summary>
		/// Gets the substance by the substance unique id.
		/// </summary>
		/// <param name="substance_id">The substance id.</param>
		/// <returns>A substance or null if substance id doesn't exists within the resolver.</returns>
		public IdentSubstance GetSubstanceBySubstanceId(string substance_id)
		{
			if (SubstanceId_Substance_Resolver.ContainsKey(substance_id))
			{
				return SubstanceId_Substance_Resolver[substance_id];
			}

			return null;
		}

		/// <summary>
		/// Clones this instance and create a new reference.
		/// The resolver will be newly created to reference to the new reference id's.
		/// </summary>
		/// <returns>A cloned IdentModelClass.</returns>
		public IdentModelClass Clone()
		{
			var result = new IdentModelClass
			{
				Id = Id,
				Name = Name,
				AccessDefinitionName = AccessDefinitionName,
				SubstanceType = SubstanceType,
				HasValidationDocument = HasValidationDocument,
				HasAdditionalTestDocument = HasAdditionalTestDocument,
				DefaultSupplierName = DefaultSupplierName,
				DatabaseInfo = DatabaseInfo?.Clone(),
				PlsnApplication = PlsnApplication,
				Classifications = Classifications.Select(c => c.Clone()).ToList(),
			};

			// Must run after Classifications is assigned. Only then do the cloned substances point
			// their Classification and ModelClass at the clone instead of the original.
			result.InitResolver();

			return result;
		}

		/// <summary>
		/// Creates database info for the pre-created user defined container.
		/// </summary>
		/// <returns>A access database info.</returns>
		public static Authentication.AccessDatabaseInfo GetUserDefinedDatabaseInfo()
		{
			// ReSharper disable once UseObjectOrCollectionInitializer
			return new Authentication.AccessDatabaseInfo(
				"userdefined",
				Authentication.AccessDatabaseType.UserDefined,
				AnalysisType.ByCustomer);
		}

		/// <summary>
		/// Gets the name of the user defined database model container
		/// </summary>
		/// <param name="locale">The actual locale.</param>
		public static string GetUserDefinedModelClassName(CatalogLocale.LocaleType locale)
		{
			// Any locale not listed falls back to the English name.
			switch (locale)
			{
				case CatalogLocale.LocaleType.de_DE:
					return "Benutzerdefinierte Substanzen";

				case CatalogLocale.LocaleType.pt_BR:
					return "Substâncias definidas pelo usuário";

				// LocaleType.English
				default:
					return "User-defined Substances";
			}
		}

		/// <summary>
		/// Gets the messages describing all name collisions within this model class.
		/// </summary>
		/// <returns>The collision messages.</returns>
		public string GetCollissionMessages()
		{
			// This also covers Collisions still being null before InitResolver, so Collisions is
			// not dereferenced below.
			if (!HasCollisions)
			{
				return $"There are no collisions within the model class {Name}";
			}

			var message = $"====== Model Class '{Name}' has {Collisions.Count} collision(s).\n";
			foreach (var collision in Collisions.Keys)
			{
				message += $"Substance name '{collision}' is not unique:\n";

				foreach (var doubling_entry in Collisions[collision])
				{
					message += $"  => SubstanceId {doubling_entry.Id} with names: {string.Join("; ", doubling_entry.AllSubstanceNames)}\n";
				}
			}

			message += $"====== End of Model Class '{Name}'.\n";

			return message;
		}

		/// <summary>
		/// Gets a value indicating whether this instance has collisions.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance has collisions; otherwise, <c>false</c>.
		/// </value>
		public bool HasCollisions
		{
			get
			{
				if (Collisions == null)
				{
					return false;
				}

				return Collisions.Count > 0;
			}
		}
	}
}
