// Plain stand-in for the host platform's API: the database-plug-in types that the plug-in uses.
using System.Collections;
using System.Data;
using System.Reflection;
using System.Text.RegularExpressions;

namespace GrapeCity.Forguncy.DataBaseApi
{
    public interface IDBUtilities
    {
        string ParameterSymbol { get; }
        string GetWrapperFullName(string objectName, string tableSchema = null);
    }

    public abstract class DBUtilities : IDBUtilities
    {
        public abstract string PreIdentifier { get; }
        public abstract string EndIdentifier { get; }
        public abstract string ParameterSymbol { get; }
        public abstract string DbParameterNamePrefix { get; }
        public abstract bool DbParameterNameWithSymbol { get; }
        public abstract bool IsNeedSetRowVersionInDesigner { get; }
        public abstract bool IsSupportCreateProcess { get; }
        public abstract string GetObjectNameWithSeparator(string objectName);
        public abstract string GetWrapperFullName(string objectName, string tableSchema = null);
        public abstract string GetDefaultCreateViewSql();
        public abstract int GetExecuteSqlDefaultParamType();
        public abstract Dictionary<string, int> GetExecuteSqlParamTypes();

        public string FixDoubleQuotation(string name)
        {
            return name?.Replace("\"", "\"\"");
        }

        public Dictionary<string, int> LoadDbTypes<T>(IEnumerable<T> values) where T : Enum
        {
            return values.ToDictionary(v => v.ToString(), v => Convert.ToInt32(v));
        }

        public Dictionary<string, object> GetRowValue(DataRow row, DataTable table)
        {
            return table.Columns.Cast<DataColumn>()
                .Where(c => !c.AutoIncrement && row[c] != DBNull.Value)
                .ToDictionary(c => c.ColumnName, c => row[c]);
        }
    }

    public class DbAbilitySupport
    {
        public virtual bool IsSupportInsertColumn => true;
        public virtual bool IsSupportRowVersionColumn => true;
        public virtual bool IsSupportChangeColumnUnique => true;
        public virtual bool IsColumnSupportChangeDefaultValue(string columnType, object defaultValue, Hashtable props) => true;
        public virtual bool IsColumnSupportUnique(string columnType, Hashtable props) => true;
        public virtual bool IsInvalidDataColumnType(string columnType) => false;
    }

    public static class DbCommonHelper
    {
        public static string GetDefaultName(string name, ICollection<string> usedNames)
        {
            var index = 1;
            while (usedNames.Contains(name + index))
            {
                index++;
            }
            return name + index;
        }
    }

    public interface IMigrateSqlBuilderBase
    {
    }

    [Flags]
    public enum ColumnPropertyType
    {
        None = 0,
        Name = 1,
        DBType = 2,
        Require = 4,
        MaxLength = 8,
        IsUnique = 16
    }

    public class FgcColumnDefine
    {
        public string Name { get; set; }
        public string DBType { get; set; }
        public int MaxLength { get; set; }
        public bool Require { get; set; }
        public object DefaultValue { get; set; }
        public bool AutoIncrement { get; set; }
        public long AutoIncrementSeed { get; set; }
        public long AutoIncrementStep { get; set; }
        public bool IsUnique { get; set; }
        public bool IsPrimaryKey { get; set; }

        public ColumnPropertyType PropertyDiff(FgcColumnDefine other)
        {
            var diff = ColumnPropertyType.None;
            if (Name != other.Name) diff |= ColumnPropertyType.Name;
            if (DBType != other.DBType) diff |= ColumnPropertyType.DBType;
            if (Require != other.Require) diff |= ColumnPropertyType.Require;
            if (MaxLength != other.MaxLength) diff |= ColumnPropertyType.MaxLength;
            if (IsUnique != other.IsUnique) diff |= ColumnPropertyType.IsUnique;
            return diff;
        }
    }

    public class FgcPrimaryKeyDefine
    {
        public List<string> PrimaryKeys { get; set; } = new List<string>();

        public bool PropertyEquals(FgcPrimaryKeyDefine other)
        {
            return PrimaryKeys.SequenceEqual(other.PrimaryKeys);
        }
    }

    public class FgcSyntaxNode
    {
        public FgcSyntaxNode(string sql)
        {
            Sql = sql;
        }

        public string Sql { get; }
    }

    public interface ITranslateInfo
    {
    }

    public class FgcTranslateInfo : ITranslateInfo
    {
        public string Prefix { get; set; }
        public string Separator { get; set; }
        public List<string> Args { get; set; }
        public string Suffix { get; set; }
    }

    public interface IFormulaSqlTranslator
    {
        string TranslateFunction(string name, params string[] operandSqls);
        string TranslateAggregation(string name, string operandSql);
    }

    public static class DBTranslateHelper
    {
        public static void VisitCustomTranslateFunctions<T>(Dictionary<string, Func<IList<FgcSyntaxNode>, ITranslateInfo>> functions, T translator)
        {
            foreach (var method in typeof(T).GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                var match = Regex.Match(method.Name, "^TranslateCalc(.+)Function$");
                var parameters = method.GetParameters();
                if (match.Success && method.ReturnType == typeof(ITranslateInfo) && parameters.Length == 1 && parameters[0].ParameterType == typeof(IList<FgcSyntaxNode>))
                {
                    functions[match.Groups[1].Value.ToUpperInvariant()] = method.CreateDelegate<Func<IList<FgcSyntaxNode>, ITranslateInfo>>(translator);
                }
            }
        }
    }

    public class FgcCreateTableOptions
    {
        public bool AutoCreateID { get; set; }
    }

    public enum CreateObjectOption
    {
        All
    }

    public enum ColumnUpdateType
    {
        Default,
        Unique,
        NotNull
    }

    public class ColumnInfo
    {
        public string DataType { get; set; }
    }

    public class DBTableInfo
    {
        public string Name { get; set; }
        public string DBType { get; set; }
        public string Schema { get; set; }
    }

    public class DBViewInfo : DBTableInfo
    {
        public string CreateViewSql { get; set; }
        public bool IsUpdatable { get; set; }
    }

    public class FgcRelationInfo
    {
    }

    public class DBIndexColumn
    {
    }

    public class FgcParameterInfo
    {
        public string Name { get; set; }
        public string DataType { get; set; }
        public ParameterDirection ParDirection { get; set; }
    }

    public class FgcStoredProcedureInfo
    {
        public string Name { get; set; }
        public string Schema { get; set; }
        public string NameWithSchema { get; set; }
        public string DisplayName { get; set; }
        public List<FgcParameterInfo> Parameters { get; set; }
    }

    public class FgcStoredProcedureParameter
    {
        public object Value { get; set; }
    }

    public interface IStoredProcedureResult
    {
    }

    public class FgcStoredProcedureResult : IStoredProcedureResult
    {
        public DataTable Result { get; set; }
    }

    public class FgcAutoGenreatedIDInfo
    {
    }

    public class FgcDbException : Exception
    {
        public FgcDbException(string message) : base(message)
        {
        }
    }
}
