/*
 * Reads installation details for several programs from subkeys of
 * HKEY_LOCAL_MACHINE\Software\Obrinex into HSRegistryEntry objects. Create hands out one shared
 * instance, built under a lock. On that first build it scans every subkey for entries whose
 * install path ends in "IdentExtension". Each named property reads its subkey on first access and
 * caches the result. The reading helpers turn missing values or errors into defaults instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using Obrinex.Common.I18n;
using Microsoft.Win32;

namespace Obrinex.Common.RegistryManagement;


public class MSRegistry
{
	private const string FULL_VERION_KEY = "FullVersion";
	private const string INSTALL_PATH_KEY = "InstallPath";
	private const string INSTALL_DATE_KEY = "InstallDate";
	private const string LOCALE_KEY = "Locale";
	private const string EXECUTING_FILE = "ExecutingFile";
	private const string CORRECTION_TOOL = "CorrectionTool";
	private const string PDF_INFO = "PdfInfo";
	private const string QS_OPEN = "QuickStepOS";
	private const string QS_CLOSE = "QuickStepCS";
	private const string IDENT_MODULE = "IdentModule";
	private const string QUANTIFIER_MODULE = "QuantifierModule";
	private const string APOIDENT = "Apo-Ident";


	/// <summary>
	/// Default for missing or unparsable dates; HSRegistryEntry also starts with it.
	/// </summary>
	public static DateTime NO_DATE = DateTime.MinValue;


	private List<HSRegistryEntry> IdentExtensionEntries { get; set; } = new();
	private static MSRegistry? Instance { get; set; } = null;
	private static readonly object Sync = new();
	private HSRegistryEntry? quickstep_open;
	private HSRegistryEntry? apoident;
	private HSRegistryEntry? quickstep_close;
	private HSRegistryEntry? ident_module;
	private HSRegistryEntry? quantifier_module;
	private HSRegistryEntry? pdf_info;
	private HSRegistryEntry? correction_tool;


	// Public methods
	[SupportedOSPlatform("windows")]
	public static MSRegistry Create()
	{
		// The lock ensures concurrent first calls build and scan only once. Later calls return the
		// same instance, so the ident-extension list reflects the registry as it was then.
		lock (Sync) {
			if (Instance == null) {
				Instance = new MSRegistry();
				Instance.GetIdentExenstionEntries();
			}
			return Instance;
		}
	}


	[SupportedOSPlatform("windows")]
	private MSRegistry()
	{
		// OpenSubKey opens the key read-only and returns null when it is absent. A null key makes
		// every entry come back empty with HasRegistryEntry false.
		try {
			string RegistryKeyPath = string.Format(@"Software\Obrinex");
			ObriNexRegistryKey = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
		} catch (Exception) {
			ObriNexRegistryKey = null;
		}
	}



	[SupportedOSPlatform("windows")]
	private HSRegistryEntry GetHsRegistryEntry(string name)
	{
		// A missing subkey returns this default entry. If reading throws part way, values already
		// read stay set but HasRegistryEntry is false.
		HSRegistryEntry Entry = new();

		try {
			if (!HasObriNexRegistryKey) {
				return Entry;
			}
			RegistryKey? KeyName = ObriNexRegistryKey!.OpenSubKey(name);
			if (KeyName == null) {
				return Entry;
			}
			Entry.FullVersion = GetStringValue(KeyName, FULL_VERION_KEY);
			Entry.InstallPath = GetStringValue(KeyName, INSTALL_PATH_KEY);
			Entry.InstallDate = GetDateValue(KeyName, INSTALL_DATE_KEY);
			Entry.Locale = GetLocaleValue(KeyName, LOCALE_KEY);
			Entry.ExecutingFile = GetStringValue(KeyName, EXECUTING_FILE);
			Entry.HasRegistryEntry = true;
		} catch (Exception) {
			Entry.HasRegistryEntry = false;
		}
		return Entry;
	}


	[SupportedOSPlatform("windows")]
	private void GetIdentExenstionEntries()
	{
		if (!HasObriNexRegistryKey) {
			return;
		}

		string[]? RegistrySubkeys = ObriNexRegistryKey!.GetSubKeyNames();

		foreach (string key_name in RegistrySubkeys) {
			HSRegistryEntry Entry = GetHsRegistryEntry(key_name);
			if (Entry.HasRegistryEntry) {
				string InstallPath = Entry.InstallPath ?? string.Empty;

				// Trailing backslashes are removed first, so "C:\Tools\IdentExtension\" matches;
				// the comparison is case-sensitive.
				if (InstallPath.TrimEnd('\\').EndsWith("IdentExtension", StringComparison.InvariantCulture)) {
					IdentExtensionEntries.Add(Entry);
				}
			}
		}
	}


	[SupportedOSPlatform("windows")]
	private CatalogLocale.LocaleType GetLocaleValue(RegistryKey key, string name)
	{
		try {

			// The cast throws for non-string registry values such as DWORDs, and the catch turns
			// that into the default; the same holds in the two helpers below.
			string? value = (string?)key.GetValue(name);
			if (value == null) {
				return CatalogLocale.LocaleType.Unknown;
			}
			// Enum.Parse is case-sensitive here and also accepts numeric text.
			return (CatalogLocale.LocaleType)Enum.Parse(typeof(CatalogLocale.LocaleType), value);

		} catch (Exception) {
			return CatalogLocale.LocaleType.Unknown;
		}
	}


	[SupportedOSPlatform("windows")]
	private DateTime GetDateValue(RegistryKey key, string name)
	{
		try {

			string? value = (string?)key.GetValue(name);
			if (value == null) {
				return NO_DATE;
			}
			// DateTime.Parse uses the current culture, so the same stored text can parse
			// differently on machines with other settings.
			return DateTime.Parse(value);

		} catch (Exception) {
			return NO_DATE;
		}
	}


	[SupportedOSPlatform("windows")]
	private string GetStringValue(RegistryKey key, string name)
	{
		try {

			string? value = (string?)key.GetValue(name);
			return value ?? string.Empty;

		} catch (Exception) {
			return string.Empty;
		}
	}


	// Public Methods (Properties)
	[SupportedOSPlatform("windows")]
	public HSRegistryEntry QuickStepOpen {
		get {
			// Read once and cached, so later registry changes are not seen by this instance; the
			// properties below work the same way.
			if (quickstep_open == null) {
				quickstep_open = GetHsRegistryEntry(QS_OPEN);
			}
			return quickstep_open;
		}
	}

	[SupportedOSPlatform("windows")]
	public HSRegistryEntry ApoIdent {
		get {
			if (apoident == null) {
				apoident = GetHsRegistryEntry(APOIDENT);
			}
			return apoident;
		}
	}

	[SupportedOSPlatform("windows")]
	public HSRegistryEntry QuickStepClose {
		get {
			if (quickstep_close == null) {
				quickstep_close = GetHsRegistryEntry(QS_CLOSE);
			}
			return quickstep_close;
		}
	}
	[SupportedOSPlatform("windows")]
	public HSRegistryEntry IdentModule {
		get {
			if (ident_module == null) {
				ident_module = GetHsRegistryEntry(IDENT_MODULE);
			}
			return ident_module;
		}
	}
	[SupportedOSPlatform("windows")]
	public HSRegistryEntry QuantifierModule {
		get {
			if (quantifier_module == null) {
				quantifier_module = GetHsRegistryEntry(QUANTIFIER_MODULE);
			}
			return quantifier_module;
		}
	}
	[SupportedOSPlatform("windows")]
	public HSRegistryEntry PdfInfo {
		get {
			if (pdf_info == null) {
				pdf_info = GetHsRegistryEntry(PDF_INFO);
			}
			return pdf_info;
		}
	}
	[SupportedOSPlatform("windows")]
	public HSRegistryEntry CorrectionTool {
		get {
			if (correction_tool == null) {
				correction_tool = GetHsRegistryEntry(CORRECTION_TOOL);
			}
			return correction_tool;
		}
	}
	private bool HasObriNexRegistryKey {
		get {
			return ObriNexRegistryKey != null;
		}
	}
	public IReadOnlyCollection<HSRegistryEntry> IdentExtensions {
		get {
			// A read-only view of the list filled by Create, not a copy.
			return IdentExtensionEntries.AsReadOnly();
		}
	}
	private RegistryKey? ObriNexRegistryKey { get; set; }
}
