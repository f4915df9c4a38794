/*
 * Plugs the identification steps into the generic database creator. Model class creation and
 * custom classifier creation both hand the shared data, cast to IdentADBData, to static Run
 * helpers.
 */
using Obrinex.AnalysisModule.Access;

namespace Obrinex.AnalysisModule.Identification
{
    public class IdentADBCreator : ADBCreator
    {
        public IdentADBCreator(ADBData adb_data) : base(adb_data)
        {
        }

        protected override void CreateModelClasses()
        {
            IdentModelClassCreator.Run(this.ADBData as IdentADBData);
        }

        protected override void CreateCustomClassifier()
        {
            IdentCustomerClassifierCreator.Run(this.ADBData as IdentADBData);
        }
    }
}
