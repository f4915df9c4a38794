/*
 * WCF service contract for querying substance data remotely: fetching substances and samples by
 * ID, checking existence, listing every ID and testing the connection.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace Obrinex.Chemometrics.CID.SubstanceStructure
{
  [ServiceContract]
  public interface IStructure
  {
    [OperationContract]
    Substance GetSubstance(string substance_id);

    [OperationContract]
    Sample GetSample(string sample_id);

    [OperationContract]
    bool TestConnection();

    [OperationContract]
    bool ContainsSubstance(string substance_id);

    [OperationContract]
    bool ContainsSample(string sample_id);

    [OperationContract]
    IEnumerable<string> GetSampleIds();

    [OperationContract]
    IEnumerable<string> GetSubstanceIds();
  }
}
