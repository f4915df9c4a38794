/*
 * Holds the values read from the registry for one installed program; setters are internal so that
 * MSRegistry fills them.
 */
using System;
using System.Text.RegularExpressions;
using Obrinex.Common.I18n;

namespace Obrinex.Common.RegistryManagement;


public class HSRegistryEntry
{
	public static readonly Version NO_VERSION = new(0, 0, 0);


	public string InstallPath { get; internal set; } = string.Empty;
	public string FullVersion { get; internal set; } = string.Empty;
	public DateTime InstallDate { get; internal set; } = MSRegistry.NO_DATE;
	/// <summary>
	/// Takes the first three-part number, such as "2.4.1", from FullVersion. With no match, the
	/// empty string makes Version throw, so a two-part number like "3.2" is tried next. If both
	/// fail, the result is NO_VERSION (0.0.0).
	/// </summary>
	public Version AssemblyVersion
	{
		get {
			try {
				Regex reg_ex = new(@"\d+\.\d+\.\d+");
				return new Version(reg_ex.Match(FullVersion).Value);
			} catch (Exception) {
				try
				{
					Regex reg_ex = new(@"\d+\.\d+");
					return new Version(reg_ex.Match(FullVersion).Value);
				} catch (Exception) {
					return NO_VERSION;
				}
			}
		}
	}
	public CatalogLocale.LocaleType Locale { get; internal set; }
	public bool HasRegistryEntry { get; internal set; }
	public string? ExecutingFile { get; set; }
}
