/*
 * Loads the message catalog for an application domain and reports whether a translation was
 * actually found. The catalog comes from a "Messages" folder beside the entry assembly, or from
 * the assembly folder itself when that subfolder is absent.
 */
using System;
using System.Reflection;
using System.IO;

namespace Obrinex.Common.I18n
{
public static class I18NCreator
{
    public static bool Init(string application_domain = "Obrinex",
                            bool   print_result       = false)
    {
        string assembly_path = Assembly.GetEntryAssembly().Location;
        assembly_path = Path.GetDirectoryName(assembly_path);
        
        string message_path = Path.Combine(assembly_path, "Messages");
        
        if (!Directory.Exists(message_path))
            message_path = assembly_path;

        Unix.Catalog.Init(application_domain, message_path);
    
        if (print_result)
            Console.WriteLine(CatalogLocale.Info);
    
        // The marker key translates to different text only when a catalog containing it was
        // loaded. Getting the key back unchanged gives false.
        return ("__i18n_complete__" != Unix.Catalog.GetString("__i18n_complete__"));
    }
}
}
