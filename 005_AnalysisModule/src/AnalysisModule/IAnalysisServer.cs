/*
 * Service contracts for the analysis server. The base contract covers listing databases and
 * opening one, model class lookup, a validation document, server info, the license, log files and
 * a ping; the database, model and document calls take an AuthentificationSet. IIdentServer adds
 * classification into a ResultSet, and IQuantifierServer adds quantification into a PlsnResultSet,
 * each from an AnalysisRequest.
 */
using System;
using System.Collections.Generic;

using System.ServiceModel;

using Obrinex.AnalysisModule.Identification.Result;
using Obrinex.AnalysisModule.PlsnStructure;
using Obrinex.AnalysisModule.Authentication;

namespace Obrinex.AnalysisModule;

[ServiceContract]
public interface IAnalysisServer
{
    List<AccessDatabaseInfo> GetChallenges();

    AuthentificationSet OpenDatabase(AuthentificationSet authentication);

    List<string> GetModelClassNames(AuthentificationSet authentication);

    AnalysisModelClass GetModelClass(AuthentificationSet authentication);

    byte[] GetValidationDocument(AuthentificationSet authentication);

    AnalysisServerInfo GetServerInfo();

    byte[] GetLicense();

    Dictionary<string, byte[]> GetLogfiles();

    String Ping();
}

[ServiceContract]
public interface IIdentServer : IAnalysisServer
{
    ResultSet Classify(AnalysisRequest analysis_request);

    byte[] GetAdditionalTestPdf();

    byte[] GetUpdateChangesFile();
}

[ServiceContract]
public interface IQuantifierServer : IAnalysisServer
{
    PlsnResultSet Quantify(AnalysisRequest analysis_request);

    /// <summary>
    /// Unlike the IIdentServer version, this one takes the caller's AuthentificationSet.
    /// </summary>
    byte[] GetAdditionalTestPdf(AuthentificationSet authentication);
}
