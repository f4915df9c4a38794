/*
 * Bundles what a client hands to the analysis server calls: a serial, a model class name, a
 * substance id, the chosen AccessDatabaseInfo and a validation-mode flag, and can print all of
 * them as readable text.
 */
using System;
using System.Runtime.Serialization;

namespace Obrinex.AnalysisModule.Authentication;

[Serializable]
[DataContract]
public class AuthentificationSet
{
    public AuthentificationSet()
    {
        Serial = null;
        ModelClassName = string.Empty;
        SubstanceId = "NOID";
        AccessDatabase = null;
        IsValidationMode = false;
    }

    public override string ToString()
    {
        string ret = "AuthentificationSet:\n";
        ret += string.Format(" => Serial          : {0}\n", Serial);
        ret += string.Format(" => ModelClassName  : {0}\n", ModelClassName);
        ret += string.Format(" => SubstanceId     : {0}\n", SubstanceId);
        ret += string.Format(" => IsValidationMode: {0}\n", IsValidationMode);

        // Without a database, the text ends after the four scalar lines.
        if (AccessDatabase == null)
            return ret;

        // The database text is split into lines with blank ones dropped; its header gets the " =>
        // " prefix and every later line is indented four more spaces, so " => ServerLocation: x"
        // becomes "     => ServerLocation: x" under the nested header.
        string[] text_arr = AccessDatabase.ToString().Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

        ret += " => " + text_arr[0] + '\n';
        for (int i = 1; i < text_arr.Length; i++)
            ret += "    " + text_arr[i] + '\n';

        return ret;
    }

    [DataMember(Order = 1)]
    public string Serial { get; set; }

    [DataMember(Order = 2)]
    public string ModelClassName { get; set; }

    [DataMember(Order = 3)]
    public string SubstanceId { get; set; }

    [DataMember(Order = 4)]
    public AccessDatabaseInfo AccessDatabase { get; set; }

    [DataMember(Order = 5)]
    public bool IsValidationMode { get; set; }
}
