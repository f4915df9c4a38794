/*
 * Holds the name of one training score column as a serialized data member; the extractor names
 * these by principal component.
 */
using System.Runtime.Serialization;

namespace Obrinex.Chemometrics.Method.XNNClassifier
{
    [DataContract]
    public class XNNColumn
    {
        private XNNColumn()
        {
        }

        public XNNColumn(string name)
        {
            Name = name;
        }

        [DataMember]
        public string Name { get; private set; }
    }
}
