/*
 * Holds a date exclusion rule that supports every operator, including ranges. Both dates are
 * parsed with the German culture, so the text must be in day.month.year order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Obrinex.Chemometrics.IO.ApoIdent.CSpectraFilter
{
    public class ExcludeDateTimeCondition : ExcludeCondition<DateTime>
    {
        public ExcludeDateTimeCondition(string condition)
            : base(condition, false)
        {
        }

        protected override void ParseValues(List<string> values)
        {
            CultureInfo cultureInfo = new CultureInfo("de-DE");

            this.StartValue = DateTime.Parse(values[0], cultureInfo);

            if (values.Count == 2)
                this.EndValue = DateTime.Parse(values[1], cultureInfo);
        }
    }
}
