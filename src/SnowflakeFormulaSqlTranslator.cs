/*
 * Sets up a Snowflake formula-to-SQL translator context. The constructor sets the boolean
 * literals, installs translation delegates for date parts, concatenation and ATAN2, and maps the
 * LIST aggregate. It then passes itself to a helper along with the context's custom function
 * table. Each delegate has the context translate the argument nodes into SQL text. It returns a
 * prefix, a separator, the arguments and a suffix for the caller to join.
 */
using GrapeCity.Forguncy.DataBaseApi;
using GrapeCity.Forguncy.DataBaseApi.Context;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SnowflakeWrapper
{
    public class SnowflakeFormulaSqlTranslator
    {
        public SnowflakeFormulaSqlTranslator(ISqlTranslatorContext sqlTranslatorContext)
        {
            _sqlTranslatorContext = sqlTranslatorContext;
            // Boolean results are written as the numeric literals 1 and 0 in generated SQL.
            _sqlTranslatorContext.TrueSQLString = "1";
            _sqlTranslatorContext.FalseSQLString = "0";

            // Year, quarter, month and day share one builder that wraps the translated argument in
            // the named Snowflake function, for example YEAR(x).
            sqlTranslatorContext.TranslateCalcYearFunction = TranslateCalcDateFunction("YEAR");
            sqlTranslatorContext.TranslateCalcQuarterFunction = TranslateCalcDateFunction("QUARTER");
            sqlTranslatorContext.TranslateCalcMonthFunction = TranslateCalcDateFunction("MONTH");
            sqlTranslatorContext.TranslateCalcDayFunction = TranslateCalcDateFunction("DAY");
            sqlTranslatorContext.TranslateCalcConcatenateFunction = TranslateCalcConcatenateFunction();
            sqlTranslatorContext.TranslateCalcAtan2Function = TranslateCalcAtan2Function();

            // The LIST aggregate becomes a comma-separated LISTAGG, with {0} standing for the
            // aggregated expression.
            sqlTranslatorContext.AggregationFunctionMap["LIST"] = "LISTAGG({0}, ',')";

            // This runs last, after every built-in hook above is assigned, and hands this instance
            // together with the context's custom function table to the helper.
            DBTranslateHelper.VisitCustomTranslateFunctions<SnowflakeFormulaSqlTranslator>(sqlTranslatorContext.OtherCustomFunctions, this);
        }

        public ITranslateInfo TranslateCalcQuarterFunction(IList<FgcSyntaxNode> expressionList)
        {
            var translatedExpList = _sqlTranslatorContext.GetTranslatedCalcExpressionList(expressionList);
            return new FgcTranslateInfo() { Prefix = "QUARTER(", Separator = "", Args = translatedExpList, Suffix = ")" };
        }

        /// <summary>
        /// Translates LOG10(x) as LOG(10,x): the base is inserted as the first argument, ahead of
        /// the translated value.
        /// </summary>
        public ITranslateInfo TranslateCalcLog10Function(IList<FgcSyntaxNode> expressionList)
        {
            var translatedExpList = _sqlTranslatorContext.GetTranslatedCalcExpressionList(expressionList);
            translatedExpList.Insert(0, "10");
            return new FgcTranslateInfo() { Prefix = "LOG(", Separator = ",", Args = translatedExpList, Suffix = ")" };
        }

        private Func<IList<FgcSyntaxNode>, ITranslateInfo> TranslateCalcAtan2Function()
        {
            return new Func<IList<FgcSyntaxNode>, ITranslateInfo>((expressionList) =>
            {
                var translatedExpList = _sqlTranslatorContext.GetTranslatedCalcExpressionList(expressionList);
                // The translated arguments are swapped in place, so formula ATAN2(a, b) becomes
                // SQL ATAN2(b,a).
                translatedExpList?.Reverse();
                return new FgcTranslateInfo() { Prefix = "ATAN2(", Separator = ",", Args = translatedExpList, Suffix = ")" };
            });
        }

        public Func<IList<FgcSyntaxNode>, ITranslateInfo> TranslateCalcConcatenateFunction()
        {
            return new Func<IList<FgcSyntaxNode>, ITranslateInfo>((expressionList) =>
            {
                var translatedExpList = _sqlTranslatorContext.GetTranslatedCalcExpressionList(expressionList);
                for (int i = 0; i < translatedExpList.Count; i++)
                {
                    // CONCAT gives NULL when any argument is NULL, so a NULL argument becomes empty
                    // text; the expression text appears twice per argument in the SQL.
                    translatedExpList[i] = $"(CASE WHEN ({translatedExpList[i]}) IS NULL THEN '' ELSE CAST(({translatedExpList[i]}) AS VARCHAR) END)";
                }
                return new FgcTranslateInfo() { Prefix = "CONCAT(", Separator = ",", Args = translatedExpList, Suffix = ")" };
            });
        }

        private Func<IList<FgcSyntaxNode>, ITranslateInfo> TranslateCalcDateFunction(string functionName)
        {
            return new Func<IList<FgcSyntaxNode>, ITranslateInfo>((expressionList) =>
            {
                var translatedExpList = _sqlTranslatorContext.GetTranslatedCalcExpressionList(expressionList);
                translatedExpList.Reverse(0, 1);
                return new FgcTranslateInfo() { Prefix = functionName + "(", Separator = "", Args = translatedExpList, Suffix = ")" };
            });
        }

        /// <summary>
        /// Assigned once in the constructor and read by every translation delegate when it runs.
        /// </summary>
        private ISqlTranslatorContext _sqlTranslatorContext;
    }
}
