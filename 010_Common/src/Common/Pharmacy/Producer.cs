/*
 * Holds producer names as string constants and can return them as a sorted list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Obrinex.Common.Pharmacy;


public static class Producer
{
	public const string Caelo = "Caelo";
	public const string FAGRON = "Fagron";
	public const string EURO_OTC = "Euro-OTC";
	public const string BOMBASTUS = "Bombastus";
	public const string APOMIX = "apomix";
	public const string HEDINGER = "Hedinger";
	public const string HENRY_LAMOTTE = "Henry Lamotte";
	public const string ICHTHYOL = "Ichthyol";


	///
	/// <summary>
	/// Get all <see cref="Producer"/> values as list of strings.
	/// </summary>
	/// <returns>List of producers</returns>
	///
	public static List<string> GetAsList(bool to_lower_case = false, bool without_spaces = false)
	{
		// Collects every public string constant of this class by reflection, so a new constant is
		// picked up without other changes. With both flags, "Henry Lamotte" becomes
		// "henrylamotte". Lowercasing and sorting use the current culture.
		return [.. typeof(Producer)
				.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
				.Where(x => x.IsLiteral && x.FieldType == typeof(string))
				.Select(x => (string)x.GetRawConstantValue()!)
				.Select(x => to_lower_case ? x.ToLower() : x)
				.Select(x => without_spaces ? x.Replace(" ", string.Empty) : x)
				.OrderBy(x => x)];
	}
}
