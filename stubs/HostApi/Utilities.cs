// Plain stand-in for the host platform's API: helpers, logging and plug-in attributes.
using System.Data;
using System.Data.Common;
using System.Globalization;
using Forguncy.Log.Abstractions;
using GrapeCity.Forguncy.DataBaseApi.Context;

namespace ForguncyCoreUtilities
{
    public static class ObjectExtenstion
    {
        public static bool IsEmpty(this object value)
        {
            return value == null || value == DBNull.Value || value as string == "";
        }

        public static bool IsInteger(this Type type)
        {
            return type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort)
                || type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong);
        }

        public static bool IsDecimal(this Type type)
        {
            return type == typeof(decimal) || type == typeof(double) || type == typeof(float);
        }

        public static bool IsDateTime(this Type type)
        {
            return type == typeof(DateTime);
        }

        /// <summary>
        /// The native type that GetTableDefine stored, with the length for VARCHAR.
        /// </summary>
        public static string GetColumnDBType(this DataColumn column)
        {
            var type = column.ExtendedProperties["LinkedDBColumnType"]?.ToString() ?? "";
            if (type.Equals("VARCHAR", StringComparison.OrdinalIgnoreCase) && column.ExtendedProperties["LinkedDBColumnCharLength"] is int length && length > 0)
            {
                return $"{type}({length})";
            }
            return type;
        }
    }

    public static class DataColumnCollectionExtensions
    {
        public static void Insert(this DataColumnCollection columns, int index, DataColumn column)
        {
            columns.Add(column);
            column.SetOrdinal(index);
        }
    }

    public static class SuperConverter
    {
        public static object Convert(object value, Type type)
        {
            if (value == null || value == DBNull.Value)
            {
                return DBNull.Value;
            }
            if (type == typeof(TimeSpan))
            {
                return TimeSpan.Parse(value.ToString(), CultureInfo.InvariantCulture);
            }
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}

namespace Forguncy.DBTypeExtensions
{
    public static class DataColumnExtensions
    {
        public static bool IsColumnSupportChangeLength(this DataColumn column)
        {
            return column.DataType == typeof(string);
        }

        public static void ChangeColumnNameLength(this DataColumn column, string length)
        {
            column.ExtendedProperties["LinkedDBColumnCharLength"] = int.Parse(length, CultureInfo.InvariantCulture);
        }
    }
}

namespace ForguncyDataAccess
{
    public abstract class SqlStringBuilderBase
    {
        protected SqlStringBuilderBase(ISqlStringBuilderContext context)
        {
        }
    }

    public static class DataAccessUtilities
    {
        public static List<string> GetQueryColumns(DataTable table, string tableSchema, string connectionString, string databaseWrapperType)
        {
            return table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
        }
    }
}

namespace Forguncy
{
    public static class DbCommandExtensions
    {
        public static async Task<object> ForguncyExecuteScalarAsync(this DbCommand command, ExecutionLogs logs)
        {
            logs.Add(command.CommandText);
            return await command.ExecuteScalarAsync();
        }
    }
}

namespace Forguncy.Log.Abstractions
{
    /// <summary>
    /// The SQL texts that a wrapper ran.
    /// </summary>
    public class ExecutionLogs : List<string>
    {
    }
}

namespace GrapeCity.Forguncy.Log
{
    public static class Logger
    {
        public static void Exception(Exception exception, string message, Microsoft.Extensions.Logging.LogLevel level)
        {
            Console.Error.WriteLine($"{level}: {message} {exception}");
        }

        public static void Exception(Exception exception, string message, string source)
        {
            Console.Error.WriteLine($"{source}: {message} {exception}");
        }
    }
}

namespace GrapeCity.Forguncy.Plugin
{
    [AttributeUsage(AttributeTargets.Class)]
    public class IconAttribute : Attribute
    {
        public IconAttribute(string path)
        {
        }
    }
}
