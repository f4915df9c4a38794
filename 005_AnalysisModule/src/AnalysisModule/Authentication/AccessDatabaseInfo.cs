/*
 * Describes one analysis database a client may open: its directory name, database kind, analysis
 * type, an optional device key and whether access is granted. Two instances are equal when DirName
 * and AnyalysisType match, whatever the other three members hold, and AuthentificationSet
 * re-indents the lines of ToString inside its own text.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Obrinex.AnalysisModule.Authentication;

[Serializable]
[DataContract]
public class AccessDatabaseInfo
{
    /// <summary>
    /// The parameterless constructor stays private; Clone uses it with an object initializer, which
    /// can reach the private setters from inside the class.
    /// </summary>
    private AccessDatabaseInfo()
    {
    }

    public AccessDatabaseInfo(string dir_name,
        AccessDatabaseType database_type,
        AnalysisType analysis_type)
    {
        DirName = dir_name;
        DatabaseType = database_type;
        AnyalysisType = analysis_type;
        DeviceKey = null;
    }

    public AccessDatabaseInfo Clone()
    {
        // DeviceKey is copied into a new array, so changing the clone's key bytes leaves this
        // instance untouched; a null key stays null.
        return new AccessDatabaseInfo {
            AnyalysisType = AnyalysisType,
            DatabaseType = DatabaseType,
            DeviceKey = DeviceKey?.ToArray(),
            DirName = DirName,
            HasAccess = HasAccess
        };
    }

    public override string ToString()
    {
        string text = "AccessDatabaseInfo:\n";
        text += string.Format(" => AnalysisType  :  {0}\n", AnyalysisType);
        text += string.Format(" => DatabaseType  : {0}\n", DatabaseType);
        // Only whether a key is present is printed, never its bytes.
        text += string.Format(" => DeviceKey     : {0}\n", DeviceKey == null ? "No" : "Yes");
        text += string.Format(" => ServerLocation: {0}\n", DirName);
        text += string.Format(" => HasAccess     : {0}\n", HasAccess);

        return text;
    }

    public override int GetHashCode()
    {
        // Uses the same two members as Equals, so equal instances get the same hash.
        return DirName.GetHashCode() + AnyalysisType.GetHashCode();
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;

        if (this == obj)
            return true;

        if (obj is not AccessDatabaseInfo other)
            return false;

        return DirName == other.DirName && AnyalysisType == other.AnyalysisType;
    }

    [DataMember(Order = 1)]
    public string DirName { get; private set; }

    [DataMember(Order = 2)]
    public AccessDatabaseType DatabaseType { get; private set; }

    [DataMember(Order = 3)]
    public AnalysisType AnyalysisType { get; private set; }

    [DataMember(Order = 4)]
    public byte[] DeviceKey { get; set; }

    [DataMember(Order = 5)]
    public bool HasAccess { get; set; }
}
