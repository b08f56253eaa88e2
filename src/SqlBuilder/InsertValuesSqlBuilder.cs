/*
 * Builds one parameterized Snowflake INSERT statement for a single row, given as a column-to-value
 * dictionary, together with its parameters. The constructor fixes the quoted column names and
 * generated parameter names in one pass. GetInsertValuesSqlBuilder turns these into SQL text, and
 * AddInsertValuesParameters adds matching SnowflakeDbParameter objects, built by
 * CreateDbParameter, to a command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ForguncyCoreUtilities;
using Snowflake.Data.Client;

namespace SnowflakeWrapper.SqlBuilder
{
    public class InsertValuesSqlBuilder
    {
        private string _tableSchema;

        private string _tableName;
        private readonly List<string> _columnNames = new List<string>();
        private readonly Dictionary<string, object> _columnParamValues = new Dictionary<string, object>();
        private Dictionary<string, object> _rowValue;

        public InsertValuesSqlBuilder(string tableSchema, string tableName, Dictionary<string, object> rowValue)
        {
            _tableSchema = tableSchema;
            _tableName = tableName;
            _rowValue = rowValue;
            if (_rowValue != null)
            {
                // Names and parameters are filled in the same loop, so the i-th column lines up
                // with parameter "a" + i. For example, {X:1, Y:2} gives columns "X","Y" and
                // parameters a0, a1.
                var paramIndex = 0;
                foreach (var keyValuePair in _rowValue)
                {
                    _columnNames.Add(SnowflakeDBUtilities.Instance.GetObjectNameWithSeparator(keyValuePair.Key));
                    _columnParamValues.Add($"a{paramIndex++}", keyValuePair.Value);
                }
            }
        }

        public string GetInsertValuesSqlBuilder()
        {
            List<string> sqlBuilder = new List<string>();
            sqlBuilder.Add("INSERT INTO");

            sqlBuilder.Add(SnowflakeDBUtilities.Instance.GetWrapperFullName(_tableName, _tableSchema));

            // A null row gives INSERT INTO "S"."T" DEFAULT VALUES. An empty but non-null
            // dictionary instead produces empty lists, "() VALUES ()".
            if (_rowValue == null)
            {
                sqlBuilder.Add("DEFAULT VALUES");
                return string.Join(" ", sqlBuilder);
            }

            sqlBuilder.Add($"({string.Join(",", _columnNames)})");
            sqlBuilder.Add("VALUES");
            // Only the SQL text carries the ":" symbol, giving VALUES (:a0,:a1); the parameter
            // objects keep the bare names.
            sqlBuilder.Add($"({string.Join(",", _columnParamValues.Keys.Select(k => $"{SnowflakeDBUtilities.Instance.ParameterSymbol}{k}"))})");
            return string.Join(" ", sqlBuilder);
        }

        public void AddInsertValuesParameters(DbParameterCollection commandParameters)
        {
            foreach (var keyValuePair in _columnParamValues)
            {
                commandParameters.Add(CreateDbParameter(keyValuePair.Key, keyValuePair.Value));
            }
        }

        public static SnowflakeDbParameter CreateDbParameter(string name, object value)
        {
            var parameter = new SnowflakeDbParameter()
            {
                ParameterName = name,
                Value = value,
                DbType = System.Data.DbType.String,
            };
            // For a non-null value, emptiness replaces the value with DBNull, but the type checks
            // below still look at the original value to choose DbType.
            if (value.IsEmpty())
            {
                parameter.Value = DBNull.Value;
            }
            if (value == null)
            {
                parameter.Value = DBNull.Value;
                return parameter;
            }

            if (value.GetType().IsDateTime())
            {
                parameter.DbType = System.Data.DbType.DateTime;
            }
            else if (value is TimeSpan)
            {
                parameter.DbType = System.Data.DbType.String;
                // A TimeSpan is sent as its text: 1 hour 30 minutes becomes "01:30:00".
                parameter.Value = value.ToString();
            }
            else if (value is bool)
            {
                parameter.DbType = System.Data.DbType.Boolean;
            }
            else if (value.GetType().IsInteger())
            {
                // All integer types are bound as Int64.
                parameter.DbType = System.Data.DbType.Int64;
            }
            else if (value.GetType().IsDecimal())
            {
                parameter.DbType = System.Data.DbType.Decimal;
            }
            else if (value is byte[])
            {
                parameter.DbType = System.Data.DbType.Binary;
            }
            return parameter;
        }
    }
}
