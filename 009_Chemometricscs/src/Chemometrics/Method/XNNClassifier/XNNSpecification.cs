/*
 * Ties a named specification to its classification for serialization. Equality and hashing use
 * Name alone, so two specifications with the same name but different classifications are equal.
 * Changing Name while a specification sits in a hash set breaks its lookup.
 */
using System.Runtime.Serialization;

namespace Obrinex.Chemometrics.Method.XNNClassifier
{
    [DataContract]
    public class XNNSpecification
    {
        public XNNSpecification(XNNClassification classification, string name)
        {
            this.Classification = classification;
            Name = name;
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var other = obj as XNNSpecification;
            return other != null && Name == other.Name;
        }

        [DataMember(Order = 0)]
        public string Name { get; set; }

        [DataMember(Order = 1)]
        public XNNClassification Classification { get; private set; }
    }
}
