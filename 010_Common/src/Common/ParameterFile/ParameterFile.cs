/*
 * Loads a text file of "key=value" lines into a string dictionary, then uses reflection to bind
 * those strings onto the derived class's public properties that carry ParameterKeyAttribute. The
 * constructor parses the file and binds the Required group. Derived classes call the other Bind
 * methods for the primary, secondary, overridable and optional groups. WriteLocalParameter parses
 * text into each property's type and ReadLocalParameter formats it back. That pairing is how
 * OverrideParameterFile copies overridable values from a Secondary file into a Primary one. Every
 * key list is rebuilt by reflection on each access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Obrinex.Common.Pharmacy;

namespace Obrinex.Common.ParameterFile;


public abstract class ParameterFile
{
	/// <summary>   
	/// Parameter file defines.
	/// </summary>   
	private const char KEY_VALUE_SEPARATOR = '=';
	private const char COMMENTARY_CHAR = '#';
	private const char LIST_SEPARATOR = ',';
	/// <summary>
	/// Marks "no value". Optional keys missing from the file are written as this text, nullable
	/// properties turn it into null, and a null property reads back as this text.
	/// </summary>
	public const string NONE_VALUE = "NONE";
	/// <summary>
	/// Maps a property to its key in the file; a null or empty key throws FormatException when the
	/// attribute is constructed.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class ParameterKeyAttribute : Attribute
	{
		public ParameterKeyAttribute(string key) : base()
		{
			if (string.IsNullOrEmpty(key)) {
				throw new FormatException(string.Format("Key name '{0} may not be empty.", key));
			}
			Key = key;
		}
		public string Key { get; private set; }
	}
	[AttributeUsage(AttributeTargets.Property)]
	public class OverridableAttribute : Attribute
	{
		public OverridableAttribute() : base()
		{
		}
	}
	/// <summary>
	/// Its key must be in the file, because the base constructor binds it by direct dictionary
	/// lookup.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class RequiredAttribute : Attribute
	{
		public RequiredAttribute() : base()
		{
		}
	}
	[AttributeUsage(AttributeTargets.Property)]
	public class PrimaryRequiredAttribute : Attribute
	{
		public PrimaryRequiredAttribute() : base()
		{
		}
	}
	[AttributeUsage(AttributeTargets.Property)]
	public class SecondaryRequiredAttribute : Attribute
	{
		public SecondaryRequiredAttribute() : base()
		{
		}
	}
	/// <summary>
	/// BindOptionalParameters writes NONE_VALUE into this property when its key is absent.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class PrimaryOptionalAttribute : Attribute
	{
		public PrimaryOptionalAttribute() : base()
		{
		}
	}
	public enum ParameterFileType
	{
		Normal,
		Primary,
		Secondary,
	}


	protected ParameterFile(string filename) : this(filename, CultureInfo.InvariantCulture)
	{
	}


	/// <summary>
	/// GetType() already reports the derived type here, so derived properties are found and bound
	/// before the derived constructor body runs.
	/// </summary>
	protected ParameterFile(string filename, CultureInfo culture_info)
	{
		FilePath = filename;
		CultureInfo = culture_info;

		if (!File.Exists(FilePath)) {
			throw new FileNotFoundException(
				string.Format("Parameter file '{0}' not found.", FilePath));
		}

		using (StreamReader sr = new(FilePath)) {

			int line_number = 0;

			while (!sr.EndOfStream) {

				string line = sr.ReadLine()!.Trim();
				line_number++;

				if (!string.IsNullOrEmpty(line)) {
					if (line.StartsWith(COMMENTARY_CHAR.ToString(), StringComparison.InvariantCulture)) {
						// Only lines that start with '#' after trimming count as comments, and the
						// whole line, '#' included, is kept.
						file_comments.Add(line[line.IndexOf(COMMENTARY_CHAR)..]);
					} else {
						// Splitting on every '=' means a value that itself contains '=' gives
						// three parts and is rejected, as is a line with no '='.
						string[] key_value_pair = line.Split(KEY_VALUE_SEPARATOR);
						if(key_value_pair.Length != 2) {
							throw new FormatException(
								string.Format("Error in parameter file '{0}': Line {1} ({2}) is not a key/value pair.",
											  FilePath, line_number, line));
						}
						// The whole line was already trimmed, so "key=" and "key=   " both end up
						// with an empty value here and are rejected.
						if (string.IsNullOrEmpty(key_value_pair[1])) {
							throw new FormatException(
								string.Format("Error in parameter file '{0}': Do not accept empty value in line {1} ({2}).",
											  FilePath, line_number, line));
						}
						// "Dose = 5" is stored as "Dose" → "5". Dictionary.Add throws
						// ArgumentException on a repeated key, and keys compare case-sensitively.
						file_parameter_strings.Add(key_value_pair[0].Trim(), key_value_pair[1].Trim());
					}
				}
			}
		}

		// Only Required properties are bound here; the other groups keep their defaults until a
		// derived class calls their Bind method.
		BindRequiredParameters();
	}


	private string? ReadString(string key)
	{
		string value = file_parameter_strings[key];

		if (value == ParameterFile.NONE_VALUE) {
			return null;
		} else {
			return value;
		}
	}

	/// <summary>
	/// Matches the attribute key, not the property name; First throws InvalidOperationException
	/// when no property carries the key.
	/// </summary>
	private MemberInfo GetLocalParameterProperty(string parameter_key)
	{
		return LocalParameterProperties
				.First(x => x.GetCustomAttribute<ParameterKeyAttribute>()!.Key == parameter_key);
	}

	/// <summary>
	/// Numbers are parsed with this file's CultureInfo, so with the invariant culture "1.25"
	/// becomes 1.25. Unsupported property types throw FormatException.
	/// </summary>
	protected void WriteLocalParameter(string parameter_name, string value)
	{
		MemberInfo property_info = GetLocalParameterProperty(parameter_name);

		if (property_info == null) {
			throw new MissingMemberException(
				string.Format("Cannot found local Parameter '{0}' in class '{1}'",
							  parameter_name, GetType().Name));
		}

		if (property_info.MemberType != MemberTypes.Property) {
			throw new TypeAccessException(
				string.Format("Local Parameter '{0}' ({1}) is not from member type 'Property'. Member type is {2}.",
							  parameter_name, property_info.Name, property_info.MemberType));
		}

		Type ptype = ((PropertyInfo)property_info).PropertyType;
		object? converted_value = value;

		if (ptype == typeof(int)) {
			converted_value = int.Parse(value, CultureInfo);
		} else if (ptype == typeof(int?)) {
			// Only nullable types turn NONE_VALUE into null. For int, double or bool, the text
			// "NONE" reaches Parse and throws FormatException.
			converted_value = value == ParameterFile.NONE_VALUE ? (int?)null : int.Parse(value, CultureInfo);
		} else if (ptype == typeof(string)) {
			converted_value = value.ToString();
		} else if (ptype == typeof(double)) {
			converted_value = double.Parse(value, CultureInfo);
		} else if (ptype == typeof(double?)) {
			converted_value = value == ParameterFile.NONE_VALUE ? (double?)null : double.Parse(value, CultureInfo);
		} else if (ptype == typeof(bool)) {
			converted_value = bool.Parse(value);
		} else if (ptype == typeof(bool?)) {
			converted_value = value == ParameterFile.NONE_VALUE ? (bool?)null : bool.Parse(value);
		} else if (ptype == typeof(List<string>)) {
			// Items are not trimmed: "a, b" gives "a" and " b".
			converted_value = value.Split(LIST_SEPARATOR).ToList();
		} else {
			throw new FormatException(
					string.Format("Value type '{0}' of '{1}' is not supported", ptype.Name, property_info.Name));
		}

		((PropertyInfo)property_info).SetValue(this, converted_value);
	}


	public string? ReadLocalParameter(string parameter_name)
	{
		return ReadLocalParameter(parameter_name, CultureInfo);
	}


	/// <summary>
	/// Returns the property's value as text in the given culture, the reverse of
	/// WriteLocalParameter. A null value, or a string equal to NONE_VALUE, returns "NONE"; a list
	/// is joined with ','.
	/// </summary>
	public string? ReadLocalParameter(string parameter_name, CultureInfo culture)
	{
		MemberInfo property_info = GetLocalParameterProperty(parameter_name);

		if (property_info.MemberType != MemberTypes.Property) {
			throw new TypeAccessException(
				string.Format("Local Parameter '{0}' ({1}) is not from member type 'Property'. Member type is {2}.",
							  parameter_name, property_info.Name, property_info.MemberType));
		}

		if (property_info == null) {
			return null;
		}

		Type ptype = ((PropertyInfo)property_info).PropertyType;
		object value = ((PropertyInfo)property_info).GetValue(this) ?? NONE_VALUE;

		if (value.ToString() == NONE_VALUE) {
			return value.ToString();
		}

		if (ptype == typeof(int) || ptype == typeof(int?)) {
			// The int cast also serves int?, because a non-null nullable is boxed as its
			// underlying type.
			return ((int)value).ToString(culture);
		} else if (ptype == typeof(string)) {
			return value.ToString();
		} else if (ptype == typeof(double) || ptype == typeof(double?)) {
			return ((double)value).ToString(culture);
		} else if (ptype == typeof(bool) || ptype == typeof(bool?)) {
			return ((bool)value).ToString(culture);
		} else if (ptype == typeof(List<string>)) {
			return string.Join(LIST_SEPARATOR.ToString(), (List<string>)value);
		} else {
			throw new FormatException(
					string.Format("Value type '{0}' of '{1}' is not supported", ptype.Name, property_info.Name));
		}
	}


	/// <summary>
	/// Gathers, for one key, the file text (null when absent), the current property value as text
	/// (NONE_VALUE when null), the property type and which marker attributes are present.
	/// </summary>
	private ParameterInfo? GetParameterInfo(string parameter_key)
	{
		ParameterInfo parameter_info = new();

		MemberInfo? property = GetLocalParameterProperty(parameter_key);

		if (property.MemberType != MemberTypes.Property) {
			throw new TypeAccessException(
				string.Format("Local Parameter '{0}' ({1}) is not from member type 'Property'. Member type is {2}.",
							  parameter_key, property.Name, property.MemberType));
		}

		if (property == null) {
			return null;
		}

		parameter_info.ParameterName = parameter_key;
		parameter_info.ParameterValue = file_parameter_strings.ContainsKey(parameter_key)
										? file_parameter_strings[parameter_key]
										: null;
		parameter_info.PropertyName = property.Name;
		parameter_info.PropertyValue = ((PropertyInfo)property).GetValue(this)?.ToString() ?? NONE_VALUE;
		parameter_info.PropertyType = ((PropertyInfo)property).PropertyType;
		parameter_info.IsOverridable = property.GetCustomAttribute<OverridableAttribute>() != null;
		parameter_info.IsRequired = property.GetCustomAttribute<RequiredAttribute>() != null;
		parameter_info.IsPrimaryRequired = property.GetCustomAttribute<PrimaryRequiredAttribute>() != null;
		parameter_info.IsSecondaryRequired = property.GetCustomAttribute<SecondaryRequiredAttribute>() != null;
		parameter_info.IsPrimaryOptional = property.GetCustomAttribute<PrimaryOptionalAttribute>() != null;

		return parameter_info;
	}


	/// <summary>
	/// These predicates reflect afresh on each call and throw for a key that no property carries.
	/// </summary>
	public bool IsParameterPrimaryRequired(string parameter_key)
	{
		return GetParameterInfo(parameter_key)!.Value.IsPrimaryRequired;
	}


	public bool IsParameterPrimaryOptional(string parameter_key)
	{
		return GetParameterInfo(parameter_key)!.Value.IsPrimaryOptional;
	}


	public bool IsParameterSecondaryRequired(string parameter_key)
	{
		return GetParameterInfo(parameter_key)!.Value.IsSecondaryRequired;
	}


	public bool IsParameterRequired(string parameter_key)
	{
		return GetParameterInfo(parameter_key)!.Value.IsRequired;
	}


	public bool IsParameterOvrerrideable(string parameter_key)
	{
		return GetParameterInfo(parameter_key)!.Value.IsOverridable;
	}


	/// <summary>
	/// Indexing the dictionary makes each key mandatory. The first missing key throws
	/// KeyNotFoundException, and keys bound before it stay bound.
	/// </summary>
	protected void BindRequiredParameters()
	{
		foreach (string key in RequiredParameterKeys) {
			WriteLocalParameter(key, file_parameter_strings[key]);
		}
	}


	protected void BindPrimaryRequiredParameters()
	{
		foreach (string key in PrimaryRequiredParameterKeys) {
			WriteLocalParameter(key, file_parameter_strings[key]);
		}
	}


	protected void BindSecondaryRequiredParameters()
	{
		foreach (string key in SecondaryRequiredParameterKeys) {
			WriteLocalParameter(key, file_parameter_strings[key]);
		}
	}


	/// <summary>
	/// Absent keys are skipped, so the property keeps its current value.
	/// </summary>
	protected void BindOverridableParameters()
	{
		foreach (string key in OverridableParameterKeys) {
			if (file_parameter_strings.ContainsKey(key)) {
				WriteLocalParameter(key, file_parameter_strings[key]);
			}
		}
	}


	/// <summary>
	/// Absent keys get NONE_VALUE. That nulls nullable properties and throws for non-nullable int,
	/// double or bool ones.
	/// </summary>
	protected void BindOptionalParameters()
	{
		foreach (string key in PrimaryOptionalParameterKeys) {

			if (file_parameter_strings.ContainsKey(key)) {

				WriteLocalParameter(key, file_parameter_strings[key]);

			} else {

				WriteLocalParameter(key, ParameterFile.NONE_VALUE);
			}
		}
	}


	/// <summary>
	/// Each overridable key that appears in the other file's text is taken from that file's bound
	/// property. It is formatted with the other file's CultureInfo and parsed with this one's. The
	/// other class must have a property with the same key. IsOverridden is set only after all keys
	/// are copied, so a failure part way leaves some values replaced.
	/// </summary>
	public void OverrideParameterFile(ParameterFile parameter_file)
	{
		if (FileType != ParameterFile.ParameterFileType.Primary) {
			throw new Exception(
				string.Format("File type '{0}' of primary file '{1}' is not from type primary",
							  FileType, FilePath));
		}

		if (parameter_file.FileType != ParameterFile.ParameterFileType.Secondary) {
			throw new Exception(
				string.Format("File type '{0}' of secondary file '{1}' is not from type secondary",
							  parameter_file.FileType, parameter_file.FilePath));
		}

		if (IsOverridden) {
			throw new Exception("Parameter file is already overridden.");
		}

		foreach (string key in OverridableParameterKeys) {
			if (parameter_file.FileParameterKeys.Contains(key)) {
				WriteLocalParameter(key, parameter_file.ReadLocalParameter(key)!);
			}
		}

		IsOverridden = true;
		SecondaryFilePath = parameter_file.FilePath;
	}


	/// <summary>
	/// Dictionary.Add throws ArgumentException if two properties share a key; every key list below
	/// repeats this full reflection pass.
	/// </summary>
	public Dictionary<string, ParameterInfo> ParameterInfos {
		get {
			Dictionary<string, ParameterInfo> parameter_infos = [];

			foreach (string key in LocalParameterKeys) {
				ParameterInfo? parameter_info = GetParameterInfo(key);
				if (parameter_info.HasValue) {
					parameter_infos.Add(key, GetParameterInfo(key)!.Value);
				}
			}

			return parameter_infos;
		}
	}


	public string[] RequiredParameterKeys {
		get {
			return [.. ParameterInfos.Select(x => x.Value)
			                   .Where(x => x.IsRequired)
			                   .Select(x => x.ParameterName)];
		}
	}


	public string[] OverridableParameterKeys {
		get {
			return [.. ParameterInfos.Select(x => x.Value)
			                   .Where(x => x.IsOverridable)
			                   .Select(x => x.ParameterName)];
		}
	}


	/// <summary>
	/// The overridable keys that actually appear in this file's text.
	/// </summary>
	public string[] OverridableAndDefinedParameterKeys {
		get {
			return [.. OverridableParameterKeys
							   .Where(x => file_parameter_strings.ContainsKey(x))];
		}
	}


	public string[] PrimaryRequiredParameterKeys {
		get {
			return [.. ParameterInfos.Select(x => x.Value)
			                   .Where(x => x.IsPrimaryRequired)
			                   .Select(x => x.ParameterName)];
		}
	}


	public string[] PrimaryOptionalParameterKeys {
		get {
			return [.. ParameterInfos.Select(x => x.Value)
			                   .Where(x => x.IsPrimaryOptional)
			                   .Select(x => x.ParameterName)];
		}
	}


	public string[] SecondaryRequiredParameterKeys {
		get {
			return [.. ParameterInfos.Select(x => x.Value)
			                   .Where(x => x.IsSecondaryRequired)
			                   .Select(x => x.ParameterName)];
		}
	}


	public string[] LocalParameterNames {
		get {
			return [.. LocalParameterProperties.Select(x => x.Name)];
		}
	}
	public string[] LocalParameterKeys {
		get {
			return [.. LocalParameterProperties.Select(x => x.GetCustomAttribute<ParameterKeyAttribute>()).Select(x => x!.Key)];
		}
	}


	public string[] FileParameterKeys {
		get {
			return [.. file_parameter_strings.Keys];
		}
	}

	/// <summary>
	/// GetProperties() without flags returns only public properties, so non-public properties are
	/// never bound even if they carry the attribute.
	/// </summary>
	private IEnumerable<MemberInfo> LocalParameterProperties {
		get {
			return GetType()
				.GetProperties()
				.Where(x => x.GetCustomAttribute(typeof(ParameterKeyAttribute)) != null);
		}
	}
	public bool IsOverridden { get; private set; } = false;
	/// <summary>
	/// Stays Normal unless a derived class sets it, and OverrideParameterFile then rejects the
	/// file.
	/// </summary>
	public ParameterFileType FileType { get; protected set; } = ParameterFileType.Normal;
	public string FilePath { get; private set; } = string.Empty;
	public string SecondaryFilePath { get; private set; } = string.Empty;
	public CultureInfo CultureInfo { get; private set; }

	protected Dictionary<string, string> file_parameter_strings = [];
	protected List<string> file_comments = [];
}
