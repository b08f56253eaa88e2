/*
 * Supplies Snowflake-specific naming and parameter conventions to the shared DBUtilities base,
 * through one lazily created object reached by Instance. Object names are wrapped in double
 * quotes, and parameters are written with a ":" prefix in SQL. The parameter types offered for SQL
 * execution come from every SFDataType value, with TEXT as the default.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GrapeCity.Forguncy.DataBaseApi;
using Snowflake.Data.Core;

namespace SnowflakeWrapper.SqlBuilder
{
    public class SnowflakeDBUtilities : DBUtilities
    {
        private static SnowflakeDBUtilities _instance;
        public static SnowflakeDBUtilities Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SnowflakeDBUtilities();
                }
                return _instance;
            }
        }

        public override string PreIdentifier => "\"";
        public override string EndIdentifier => "\"";
        public override string ParameterSymbol => ":";
        public override string DbParameterNamePrefix => "p";
        public override bool DbParameterNameWithSymbol => false;
        public override bool IsNeedSetRowVersionInDesigner => false;
        public override bool IsSupportCreateProcess => false;
        public override string GetObjectNameWithSeparator(string objectName)
        {
            return $"\"{FixDoubleQuotation(objectName)}\"";
        }
        public override string GetWrapperFullName(string objectName, string tableSchema = null)
        {
            if (string.IsNullOrEmpty(objectName))
            {
                return string.Empty;
            }
            // Any name that already holds two double quotes is treated as quoted and returned
            // unchanged, with tableSchema ignored; "\"PUBLIC\".\"Orders\"" passes through as it
            // is.
            if (Regex.IsMatch(objectName, ".*\".*\""))
            {
                return objectName;
            }
            objectName = FixDoubleQuotation(objectName);
            if (string.IsNullOrEmpty(tableSchema))
            {
                // Without a schema, Orders becomes "Orders"; with schema PUBLIC, it becomes
                // "PUBLIC"."Orders".
                return $"\"{objectName}\"";
            }
            tableSchema = FixDoubleQuotation(tableSchema);
            return $"\"{tableSchema}\".\"{objectName}\"";
        }
        public override string GetDefaultCreateViewSql()
        {
            // {0} is left as a format placeholder inside double quotes, to be filled with an
            // object name.
            return "SELECT * FROM \"{0}\"";
        }
        public override int GetExecuteSqlDefaultParamType()
        {
            return (int)SFDataType.TEXT;
        }
        public override Dictionary<string, int> GetExecuteSqlParamTypes()
        {
            return LoadDbTypes(Enum.GetValues<SFDataType>());
        }
    }
}
