/*
 * Holds a boolean exclusion rule that accepts only the "=" and "@" prefixes. The value is
 * lower-cased before bool.Parse, and any text other than true or false throws.
 */
namespace Obrinex.Chemometrics.IO.ApoIdent.CSpectraFilter
{
    public class ExcludeBoolCondition : ExcludeCondition<bool>
    {
        public ExcludeBoolCondition(string condition)
            : base(condition, true)
        {
        }

        protected override void ParseValues(System.Collections.Generic.List<string> values)
        {
            this.StartValue = bool.Parse(values[0].ToLower());

            if (values.Count == 2)
                this.EndValue = bool.Parse(values[0].ToLower());
        }
    }
}
