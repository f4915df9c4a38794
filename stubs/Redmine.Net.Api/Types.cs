// Stand-in for the Redmine.Net.Api types (the NuGet package is not served): only the members that
// Obrinex.Chemometrics.CID.SubstanceStructure calls.
using System;
using System.Collections.Generic;

namespace Redmine.Net.Api.Types
{
    public class IdentifiableName
    {
        public int Id { get; set; }
        public string Name { get; set; }

        public static T Create<T>(int id) where T : IdentifiableName, new()
        {
            return new T { Id = id };
        }
    }

    /// <summary>
    /// Redmine.Net.Api's IssueStatus also has IsClosed and IsDefault; this stub has only the Id and
    /// Name it inherits.
    /// </summary>
    public class IssueStatus : IdentifiableName
    {
    }

    public class CustomFieldValue
    {
        public string Info { get; set; }
    }

    public class IssueCustomField : IdentifiableName
    {
        public IList<CustomFieldValue> Values { get; set; }
    }

    public class Issue
    {
        public int Id { get; set; }
        public string Subject { get; set; }
        public string Description { get; set; }
        public IdentifiableName Author { get; set; }
        public IdentifiableName Project { get; set; }
        public IdentifiableName Tracker { get; set; }
        public IdentifiableName Status { get; set; }
        public IdentifiableName Priority { get; set; }
        public IdentifiableName AssignedTo { get; set; }
        public IdentifiableName FixedVersion { get; set; }
        public IdentifiableName ParentIssue { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? UpdatedOn { get; set; }
        public DateTime? StartDate { get; set; }
        public IList<IssueCustomField> CustomFields { get; set; } = new List<IssueCustomField>();
    }
}
