/*
 * Holds one parameter's metadata: its name and requirement flags, the property it maps to and that
 * property's type, and the parameter and property values as strings.
 */
using System;

namespace Obrinex.Common.ParameterFile
{
    /// <summary>
    /// As a struct it is copied on assignment, so changing a copy read from a collection leaves the
    /// stored element unchanged.
    /// </summary>
    public struct ParameterInfo
    {
        public string ParameterName
        {
            get;
            set;
        }

        public bool IsRequired
        {
            get;
            set;
        }

        public bool IsPrimaryRequired
        {
            get;
            set;
        }

        public bool IsPrimaryOptional
        {
            get;
            set;
        }

        public bool IsSecondaryRequired
        {
            get;
            set;
        }

        public bool IsOverridable
        {
            get;
            set;
        }

        public string PropertyName
        {
            get;
            set;
        }

        public Type PropertyType
        {
            get;
            set;
        }

        public string ParameterValue
        {
            get;
            set;
        }

        public string PropertyValue
        {
            get;
            set;
        }
    }
}
