// Plain stand-in for the host platform's API: the contexts through which the host joins a plug-in's
// formula translator and select builder.
using System.Data.Common;
using GrapeCity.Forguncy.DataBaseApi;

namespace GrapeCity.Forguncy.DataBaseApi.Context
{
    public interface ISqlTranslatorContext
    {
        string TrueSQLString { get; set; }
        string FalseSQLString { get; set; }
        Func<IList<FgcSyntaxNode>, ITranslateInfo> TranslateCalcYearFunction { get; set; }
        Func<IList<FgcSyntaxNode>, ITranslateInfo> TranslateCalcQuarterFunction { get; set; }
        Func<IList<FgcSyntaxNode>, ITranslateInfo> TranslateCalcMonthFunction { get; set; }
        Func<IList<FgcSyntaxNode>, ITranslateInfo> TranslateCalcDayFunction { get; set; }
        Func<IList<FgcSyntaxNode>, ITranslateInfo> TranslateCalcConcatenateFunction { get; set; }
        Func<IList<FgcSyntaxNode>, ITranslateInfo> TranslateCalcAtan2Function { get; set; }
        Dictionary<string, string> AggregationFunctionMap { get; }
        Dictionary<string, Func<IList<FgcSyntaxNode>, ITranslateInfo>> OtherCustomFunctions { get; }
        List<string> GetTranslatedCalcExpressionList(IList<FgcSyntaxNode> expressionList);
    }

    /// <summary>
    /// The host's translator context: a call NAME(args) renders the registered translation.
    /// </summary>
    public class SqlTranslatorContext : ISqlTranslatorContext, IFormulaSqlTranslator
    {
        public string TrueSQLString { get; set; } = "TRUE";
        public string FalseSQLString { get; set; } = "FALSE";
        public Func<IList<FgcSyntaxNode>, ITranslateInfo> TranslateCalcYearFunction { get; set; }
        public Func<IList<FgcSyntaxNode>, ITranslateInfo> TranslateCalcQuarterFunction { get; set; }
        public Func<IList<FgcSyntaxNode>, ITranslateInfo> TranslateCalcMonthFunction { get; set; }
        public Func<IList<FgcSyntaxNode>, ITranslateInfo> TranslateCalcDayFunction { get; set; }
        public Func<IList<FgcSyntaxNode>, ITranslateInfo> TranslateCalcConcatenateFunction { get; set; }
        public Func<IList<FgcSyntaxNode>, ITranslateInfo> TranslateCalcAtan2Function { get; set; }
        public Dictionary<string, string> AggregationFunctionMap { get; } = new Dictionary<string, string>();
        public Dictionary<string, Func<IList<FgcSyntaxNode>, ITranslateInfo>> OtherCustomFunctions { get; } = new Dictionary<string, Func<IList<FgcSyntaxNode>, ITranslateInfo>>();

        public List<string> GetTranslatedCalcExpressionList(IList<FgcSyntaxNode> expressionList)
        {
            return expressionList.Select(e => e.Sql).ToList();
        }

        public string TranslateFunction(string name, params string[] operandSqls)
        {
            name = name.ToUpperInvariant();
            var function = name switch
            {
                "YEAR" => TranslateCalcYearFunction,
                "QUARTER" => TranslateCalcQuarterFunction,
                "MONTH" => TranslateCalcMonthFunction,
                "DAY" => TranslateCalcDayFunction,
                "CONCATENATE" => TranslateCalcConcatenateFunction,
                "ATAN2" => TranslateCalcAtan2Function,
                _ => null
            } ?? OtherCustomFunctions[name];
            var info = (FgcTranslateInfo)function(operandSqls.Select(s => new FgcSyntaxNode(s)).ToList());
            return info.Prefix + string.Join(info.Separator, info.Args) + info.Suffix;
        }

        public string TranslateAggregation(string name, string operandSql)
        {
            return string.Format(AggregationFunctionMap[name.ToUpperInvariant()], operandSql);
        }
    }

    public class TopSqlConditionBase
    {
        public int TopCount { get; set; }
    }

    public class OffsetSqlCondition
    {
        public int Offset { get; set; }
    }

    public class FgcSqlSelectStrings
    {
        public string OriginalSelectString { get; set; }
        public string WhereString { get; set; }
        public string GroupByString { get; set; }
        public string OrderByString { get; set; }
        public string TopString { get; set; }
    }

    public interface ISqlStringBuilderContext
    {
        Func<TopSqlConditionBase, OffsetSqlCondition, List<DbParameter>, string> BuildTopString { get; set; }
        Func<FgcSqlSelectStrings, string> CombineSelectString { get; set; }
    }

    /// <summary>
    /// The host's select builder context: the host fills the select strings and calls the plug-in's
    /// delegates.
    /// </summary>
    public class SqlStringBuilderContext : ISqlStringBuilderContext
    {
        public Func<TopSqlConditionBase, OffsetSqlCondition, List<DbParameter>, string> BuildTopString { get; set; }
        public Func<FgcSqlSelectStrings, string> CombineSelectString { get; set; }

        public string BuildSelectSql(FgcSqlSelectStrings selectStrings, TopSqlConditionBase topCondition, OffsetSqlCondition offsetCondition)
        {
            selectStrings.TopString = BuildTopString(topCondition, offsetCondition, new List<DbParameter>());
            return CombineSelectString(selectStrings);
        }
    }

    public class DataBasePluginConfig
    {
    }
}
