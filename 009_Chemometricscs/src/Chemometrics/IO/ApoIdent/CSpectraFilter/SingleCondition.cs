/*
 * Turns one row of an exclusion table into a set of optional field conditions and tests a
 * spectrum's file info against them. The row needs at least 11 columns: column 0 marks a disabled
 * row, columns 1 to 9 each build a condition when filled, and column 10 holds a required comment.
 * Exclude combines the conditions that are present with AND.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Obrinex.Chemometrics.IO.ApoIdent.CSpectraFilter
{
    public class SingleCondition
    {
        public SingleCondition(System.Collections.Generic.List<String> line, Int32 line_number)
        {
            LineNumber = line_number;

            // A non-empty column 0 may only be "#"; such a row returns early with no conditions
            // and a null Comment, which HasNoConditions lets callers detect.
            if (!String.IsNullOrEmpty(line[0]))
            {
                if (line[0] != "#")
                {
                    throw new Exception(Unix.Catalog.GetString("Invalid entry in Column 'Exclude'."));
                }

                return;
            }

            if (!String.IsNullOrEmpty(line[1]))
                SpectrumDate = new ExcludeDateTimeCondition(line[1]);

            if (!String.IsNullOrEmpty(line[2]))
                ProbeType = new ExcludeStringCondition(line[2]);

            if (!String.IsNullOrEmpty(line[3]))
                IdentModuleVersion = new ExcludeVersionCondition(line[3]);

            if (!String.IsNullOrEmpty(line[4]))
                IdentificationType = new ExcludeBoolCondition(line[4]);

            if (!String.IsNullOrEmpty(line[5]))
                BatchNumber = new ExcludeStringCondition(line[5]);

            if (!String.IsNullOrEmpty(line[6]))
                ExpiryDate = new ExcludeDateTimeCondition(line[6]);

            if (!String.IsNullOrEmpty(line[7]))
                SubstanceClass = new ExcludeStringCondition(line[7]);

            if (!String.IsNullOrEmpty(line[8]))
                Supplier = new ExcludeStringCondition(line[8]);

            if (!String.IsNullOrEmpty(line[9]))
                SubstanceId = new ExcludeStringCondition(line[9]);

            // Every active row must explain itself, so an empty comment column rejects the row
            // even when it has conditions.
            if (String.IsNullOrEmpty(line[10]))
            {
                throw new Exception(Unix.Catalog.GetString("There is no comment."));
            }

            Comment = String.Format(Unix.Catalog.GetString("(Line {0}) -> {1}"), LineNumber, line[10]);

        }

        /// <summary>
        /// The comment is handed out even when the result is false, so callers should use it only
        /// on a true result.
        /// </summary>
        public Boolean Exclude(ExtendedCustomerSpectrumFileInfo csv_info, out String comment)
        {
            comment = Comment;

            // Each condition that is present must match, and the first one that does not match
            // ends the check; absent conditions do not restrict anything.
            if (SpectrumDate != null && !SpectrumDate.Exclude(csv_info.CreationDate))
                return false;

            if (ProbeType != null)
            {
                if (!ProbeType.Exclude(csv_info.ProbeType.ToString()))
                    return false;
            }
            if (IdentModuleVersion != null && !IdentModuleVersion.Exclude(csv_info.SpectrumSoftwareVersion))
                return false;
            if (IdentificationType != null && !IdentificationType.Exclude(csv_info.PositiveIdentified))
                return false;
            if (BatchNumber != null && !BatchNumber.Exclude(csv_info.BatchNumber))
                return false;
            if (ExpiryDate != null && !ExpiryDate.Exclude(csv_info.ExpiryDate))
                return false;
            if (SubstanceClass != null && !SubstanceClass.Exclude(csv_info.SubstanceClass))
                return false;
            if (Supplier != null && !Supplier.Exclude(csv_info.Supplier))
                return false;
            if (SubstanceId != null && !SubstanceId.Exclude(csv_info.SubstanceId))
                return false;

            // Reached when every present condition matched, which is also the case for a row that
            // has no conditions.
            return true;
        }

        /// <summary>
        /// True for a row marked with "#" and for an active row whose columns 1 to 9 are all empty.
        /// </summary>
        public Boolean HasNoConditions
        {
            get
            {
                if (SpectrumDate != null)
                    return false;
                if (ProbeType != null)
                    return false;
                if (IdentModuleVersion != null)
                    return false;
                if (IdentificationType != null)
                    return false;
                if (BatchNumber != null)
                    return false;
                if (ExpiryDate != null)
                    return false;
                if (SubstanceClass != null)
                    return false;
                if (Supplier != null)
                    return false;
                if (SubstanceId != null)
                    return false;

                return true;
            }
        }

        public ExcludeDateTimeCondition SpectrumDate { get; set; }

        public ExcludeStringCondition ProbeType { get; set; }

        public ExcludeVersionCondition IdentModuleVersion { get; set; }

        public ExcludeBoolCondition IdentificationType { get; set; }

        public ExcludeStringCondition BatchNumber { get; set; }

        public ExcludeDateTimeCondition ExpiryDate { get; set; }

        public ExcludeStringCondition SubstanceClass { get; set; }

        public ExcludeStringCondition Supplier { get; set; }

        public ExcludeStringCondition SubstanceId { get; set; }

        public String Comment { get; set; }

        public Int32 LineNumber { get; set; }
    }
}
