/*
 * Identification installer creator that adds nothing to MsiCreator. It only passes the database
 * data and server info to the base constructor.
 */
using Obrinex.AnalysisModule.Access;
using Obrinex.AnalysisModule.Compiler.MSI;

namespace Obrinex.AnalysisModule.Identification
{
    public class IdentMsiCreator : MsiCreator
    {
        public IdentMsiCreator(ADBData data, AnalysisServerInfo server_info) : base(data, server_info)
        {
        }
    }
}
