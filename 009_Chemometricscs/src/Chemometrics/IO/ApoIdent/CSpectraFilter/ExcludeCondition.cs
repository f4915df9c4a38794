/*
 * Generic base for exclusion rules that parses one condition string and tests values against it.
 * The constructor strips quotes and picks a parser: equality and contains only, or all operators
 * including ranges. The parser sets OperationType and returns one or two raw strings, which the
 * subclass's ParseValues turns into StartValue and EndValue. Exclude compares a value using
 * Comparer<T>.Default. ParseValues runs inside this base constructor, so the subclass's
 * constructor body has not run yet.
 */
using System;
using System.Collections.Generic;
using Catalog = Obrinex.Unix.Catalog;

namespace Obrinex.Chemometrics.IO.ApoIdent.CSpectraFilter
{
    public abstract class ExcludeCondition<T>
    {
        protected OperatorType OperationType { get; set; }

        protected T StartValue { get; set; }

        protected T EndValue { get; set; }

        protected abstract void ParseValues(List<string> values);

        protected ExcludeCondition(string condition, bool only_equatable_operator)
        {
            // Removes the double quotes that a CSV cell may wrap around the condition.
            condition = condition.Trim('"');

            if (only_equatable_operator)
                this.ParseValues(this.ParseOnlyEquatableOperatos(condition));
            else
                this.ParseValues(this.ParseAllOperators(condition));
        }

        protected List<string> ParseOnlyEquatableOperatos(string condition)
        {
            // default Operation should be Equals
            this.OperationType = OperatorType.Equals;

            List<string> values = new List<string>();
            if (condition.StartsWith("=", StringComparison.InvariantCulture))
            {
                values.Add(condition.Remove(0, 1).Trim());
            }
            else if (condition.StartsWith("@", StringComparison.InvariantCulture))
            {
                values.Add(condition.Remove(0, 1).Trim());
                this.OperationType = OperatorType.Contains;
            }
            else
            {
                values.Add(condition);
            }
            return values;
        }

        protected List<string> ParseAllOperators(string condition)
        {
            // A '-' marks a range. For example, "3-7" splits into ["3","7"] and becomes a Range.
            // Range parts are not checked for prefixes or trimmed. An empty condition gives no
            // entries, so values[0] below throws.
            List<string> values = new List<string>(condition.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries));
            if (values.Count > 2)
                throw new Exception(Catalog.GetString("The range operator is used more than once."));

            if (values.Count == 2)
            {
                this.OperationType = OperatorType.Range;
            }
            else if (values[0].StartsWith("<=", StringComparison.InvariantCulture))
            {
                this.OperationType = OperatorType.LessEqualsThan;
                values[0] = values[0].Remove(0, 2).Trim();
            }
            else if (values[0].StartsWith(">=", StringComparison.InvariantCulture))
            {
                this.OperationType = OperatorType.GreaterEqualsThan;
                values[0] = values[0].Remove(0, 2).Trim();
            }
            else if (values[0].StartsWith("<", StringComparison.InvariantCulture))
            {
                this.OperationType = OperatorType.LessThan;
                values[0] = values[0].Remove(0, 1).Trim();
            }
            else if (values[0].StartsWith(">", StringComparison.InvariantCulture))
            {
                this.OperationType = OperatorType.GreaterThan;
                values[0] = values[0].Remove(0, 1).Trim();
            }
            else if (values[0].StartsWith("=", StringComparison.InvariantCulture))
            {
                this.OperationType = OperatorType.Equals;
                values[0] = values[0].Remove(0, 1).Trim();
            }
            else if (values[0].StartsWith("@", StringComparison.InvariantCulture))
            {
                this.OperationType = OperatorType.Contains;
                values[0] = values[0].Remove(0, 1).Trim();
            }
            else
            {
                // With no prefix the whole untrimmed text is taken as the value to match.
                this.OperationType = OperatorType.Equals;
            }


            return values;
        }

        /// <summary>
        /// A range is inclusive at both ends. For the range 1 to 5, the value 5 gives start 1 &gt;=
        /// 0 and end 0 &lt;= 0, so it is excluded. The value 6 fails the range test and falls into
        /// the switch, which has no Range case, so it returns false.
        /// </summary>
        public virtual bool Exclude(T value)
        {
            int start_compare = Comparer<T>.Default.Compare(value, this.StartValue);
            if (this.OperationType == OperatorType.Range)
            {
                int end_compare = Comparer<T>.Default.Compare(value, this.EndValue);
                if (start_compare >= 0 && end_compare <= 0)
                    return true;
            }

            bool exclude = false;
            switch (this.OperationType)
            {
                case OperatorType.Equals: exclude = start_compare == 0; break;
                case OperatorType.GreaterThan: exclude = start_compare > 0; break;
                case OperatorType.LessThan: exclude = start_compare < 0; break;
                case OperatorType.GreaterEqualsThan: exclude = start_compare >= 0; break;
                case OperatorType.LessEqualsThan: exclude = start_compare <= 0; break;
                // Contains compares the ToString forms of both values, so for dates the result
                // depends on how the current culture formats them.
                case OperatorType.Contains: exclude = value.ToString().Contains(this.StartValue.ToString()); break;
            }

            return exclude;
        }
    }
}
