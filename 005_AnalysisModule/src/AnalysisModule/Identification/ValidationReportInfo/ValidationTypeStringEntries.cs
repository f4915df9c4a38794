/*
 * Maps each ValidationTypes value to a text, serialized through the private dictionary; passing
 * true to the constructor fills A, B and C with empty strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrinex.AnalysisModule.Identification.ValidationReportInfo;

[Serializable]
[DataContract]
public class ValidationTypeStringEntries
{
    public ValidationTypeStringEntries()
    {
    }

    public ValidationTypeStringEntries(bool pre_init)
    {
        if (pre_init) {
            Items.Add(ValidationTypes.A, string.Empty);
            Items.Add(ValidationTypes.B, string.Empty);
            Items.Add(ValidationTypes.C, string.Empty);
        }
    }

    public string this[ValidationTypes type] {
        // Reading a type that was never added throws KeyNotFoundException; setting a value adds
        // the type or overwrites it.
        get => Items[type];
        set => Items[type] = value;
    }

    [DataMember(Order = 1)]
    private Dictionary<ValidationTypes, string> Items { get; set; } = new();
}
