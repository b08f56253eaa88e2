/*
 * Copies column metadata read from a Snowflake database onto the columns of an ADO.NET DataTable.
 * DataTableColumnDefine carries per-column facts such as nullability, default, identity settings
 * and length limits. DataTableColumnDefineOnTable carries table-level facts: type text, primary
 * key and unique flags. Each TableDefineExtension method walks schema.Columns, finds the matching
 * definition by name, and writes either a DataColumn property or an ExtendedProperties entry;
 * columns with no match are left as they were. AddUnique also reads DataColumn.Unique, so running
 * AddPrimaryKey first lets a single-column primary key be marked as unique too.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using ForguncyCoreUtilities;

namespace SnowflakeWrapper
{
    /// <summary>
    /// Per-column definition. DataType is held as object and read through ToString(), so
    /// AddColumnType compares its text, such as "TEXT" or "TIME".
    /// </summary>
    public class DataTableColumnDefine
    {
        public string Name { get; set; }
        public bool IsNullable { get; set; }
        public object Default { get; set; }
        public bool IsIdentity { get; set; }
        public int IdentityStart { get; set; }
        public object DataType { get; set; }
        public int IdentityIncrement { get; set; }
        public int CharacterMaximumLength { get; set; }
        public int NumericPrecision { get; set; }
        public int NumericPrecisionRadix { get; set; }
        public int NumericScale { get; set; }
        public int DatetimePrecision { get; set; }
    }

    /// <summary>
    /// Column facts at table level. Type is matched by text prefix in AddColumnType, and the two
    /// flags feed AddPrimaryKey and AddUnique.
    /// </summary>
    public class DataTableColumnDefineOnTable
    {
        public string Name { get; set; }
        public object Type { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsUnique { get; set; }
    }

    public static class TableDefineExtension
    {
        /// <summary>
        /// 加入必填属性
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="columnInfos"></param>
        public static void AddRequired(this DataTable schema, List<DataTableColumnDefine> columnInfos)
        {
            foreach (DataColumn column in schema.Columns)
            {
                // Name matching here is exact and case-sensitive, unlike AddPrimaryKey, AddUnique
                // and AddDefaultValue, which compare upper-cased names. A column spelled "id" in
                // the schema and "ID" in columnInfos keeps its AllowDBNull.
                var columnDefine = columnInfos.FirstOrDefault(c => c.Name == column.ColumnName);
                if (columnDefine != null)
                {
                    column.AllowDBNull = columnDefine.IsNullable;
                }
            }
        }

        /// <summary>
        /// 加入主键属性
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="columnInfos"></param>
        public static void AddPrimaryKey(this DataTable schema, List<DataTableColumnDefineOnTable> columnInfos)
        {
            List<DataColumn> primaryKeyList = new List<DataColumn>();
            // Names are upper-cased on both sides, so "Id" in columnInfos matches a DataTable
            // column named "ID".
            var primaryKeys = columnInfos.Where(c => c.IsPrimaryKey).Select(c => c.Name.ToUpper()).ToList();
            foreach (DataColumn column in schema.Columns)
            {
                string colName = column.ColumnName.ToUpper();
                if (primaryKeys.Any(pk => pk == colName))
                {
                    primaryKeyList.Add(column);
                }
            }
            // The key columns follow schema.Columns order, not columnInfos order. When nothing
            // matches, an empty array is assigned, which removes any primary key the table had
            // before.
            schema.PrimaryKey = primaryKeyList.ToArray();
        }

        /// <summary>
        /// 添加唯一键属性
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="columnInfos"></param>
        public static void AddUnique(this DataTable schema, List<DataTableColumnDefineOnTable> columnInfos)
        {
            //Snowflake的唯一约束中，只支持表级别的定义。如果尝试使用列级别设置约束时报错：Feature 'UNIQUE constraint' is not supported.
            //Snowflake中列级别设置约束支持NOT NULL
            //所以，将唯一约束标记到DataColumn的ExtendedProperties
            var uniqueColumns = columnInfos.Where(c => c.IsUnique).Select(c => c.Name.ToUpper()).ToList();
            foreach (DataColumn column in schema.Columns)
            {
                string colName = column.ColumnName.ToUpper();
                // column.Unique is true for a column under a single-column unique constraint,
                // including one created by a single-column primary key, so such columns are marked
                // as well. Columns that are not unique are never unmarked here.
                if (uniqueColumns.Any(c => c == colName) || column.Unique)
                {
                    column.ExtendedProperties["ForguncyUnique"] = "true";
                }
            }
        }
        /// <summary>
        /// Snowflake中修改Default需要使用：alter table 表名 alter column 列名 set default XX
        /// 
        /// 解决方法：
        /// 1、将Column.DefaultValue标记到Column.ExtendedProperties中
        /// 2、消除添加列时的列数据类型和初始值类型的差异，即消除列数据类型为数值，初始值类型为string时引发的异常：Numeric value 'Default Value' is not recognized
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="columnInfos"></param>
        public static void AddDefaultValue(this DataTable schema, List<DataTableColumnDefine> columnInfos)
        {
            foreach (DataColumn column in schema.Columns)
            {
                var columnDefine = columnInfos.FirstOrDefault(c => c.Name.ToUpper() == column.ColumnName.ToUpper());
                if (columnDefine != null)
                {
                    var defaultValue = columnDefine.Default;
                    try
                    {
                        // The raw value is recorded before any conversion, so it is kept even when
                        // the conversion below throws.
                        column.ExtendedProperties["LinkedDBColumnDefaultValue"] = defaultValue;

                        if (column.DataType == typeof(decimal) && defaultValue != null)
                        {
                            //这里指隐式类型转换
                            defaultValue = defaultValue.ToString().TrimStart('$');
                        }
                        // If the conversion throws, the empty catch below leaves
                        // column.DefaultValue as it was, while LinkedDBColumnDefaultValue still
                        // holds the raw default.
                        column.DefaultValue = SuperConverter.Convert(defaultValue, column.DataType);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }

        /// <summary>
        /// 设置数据库原始列类型
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="columnInfos"></param>
        /// <param name="columnExtensionInfos"></param>
        public static void AddColumnType(this DataTable schema, List<DataTableColumnDefine> columnInfos, List<DataTableColumnDefineOnTable> columnExtensionInfos)
        {
            foreach (DataColumn column in schema.Columns)
            {
                var columnDefine = columnInfos.FirstOrDefault(c => c.Name == column.ColumnName);
                var tableColumnDefine = columnExtensionInfos.FirstOrDefault(c => c.Name == column.ColumnName);
                if (columnDefine != null)
                {
                    // Name matching in this method is exact. tableColumnDefine may be null, in
                    // which case a TEXT type stays TEXT.
                    var columnType = columnDefine.DataType;

                    //当使用text的数据类型时,从information_schema中查询会产生varchar并设置长度为0
                    if (columnType.ToString().ToUpper() == "TEXT")
                    {
                        // A TEXT definition whose table-level type text starts with VARCHAR, e.g.
                        // "VARCHAR(100)", is rewritten to the plain string "VARCHAR". That
                        // rewritten value is also what LinkedDBColumnType records below.
                        if (tableColumnDefine?.Type?.ToString().ToUpper().StartsWith("VARCHAR") == true)
                        {
                            columnType = "VARCHAR";
                        }
                    }
                    //TIMESTAMP_NTZ、TIMESTAMP_LTZ、TIMESTAMP_TZ 均是DATETIME类型
                    if (columnType.ToString().ToUpper() == "TIMESTAMP_NTZ" || columnType.ToString().ToUpper() == "TIMESTAMP_LTZ" || columnType.ToString().ToUpper() == "TIMESTAMP_TZ")
                    {
                        // The three timestamp kinds keep column.DataType as loaded and only carry
                        // a DateTime hint in ForguncyDataType.
                        column.ExtendedProperties["ForguncyDataType"] = typeof(DateTime);
                    }
                    //TIME类型作为TimeSpan处理
                    if (columnType.ToString().ToUpper() == "TIME")
                    {
                        // Unlike the timestamp case, TIME changes the column's own DataType to
                        // TimeSpan as well as setting the hint.
                        column.DataType = typeof(TimeSpan);
                        column.ExtendedProperties["ForguncyDataType"] = typeof(TimeSpan);
                    }
                    
                    // These entries keep the database-side type and sizes. The stored type is the
                    // possibly rewritten columnType, not columnDefine.DataType.
                    column.ExtendedProperties["LinkedDBColumnType"] = columnType;
                    column.ExtendedProperties["LinkedDBColumnCharLength"] = columnDefine.CharacterMaximumLength;
                    column.ExtendedProperties["LinkedDBColumnNumericLength"] = columnDefine.NumericPrecision;
                    column.ExtendedProperties["LinkedDBColumnNumericScale"] = columnDefine.NumericScale;
                    column.ExtendedProperties["LinkedDBColumnDateTimeLength"] = columnDefine.DatetimePrecision;
                }
            }
        }

        /// <summary>
        /// 添加自增属性
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="columnInfos"></param>
        public static void AddAutoIncrement(this DataTable schema, List<DataTableColumnDefine> columnInfos)
        {
            foreach (DataColumn column in schema.Columns)
            {
                var columnDefine = columnInfos.FirstOrDefault(c => c.Name == column.ColumnName);
                if (columnDefine != null)
                {
                    // Columns that are not identity columns keep whatever AutoIncrement settings
                    // they already had; nothing is switched off here.
                    if (columnDefine.IsIdentity)
                    {
                        column.AutoIncrement = columnDefine.IsIdentity;
                        // IdentityStart and IdentityIncrement widen from int to the long seed and
                        // step. For example, a start of 1 and an increment of 1 number new
                        // DataTable rows 1, 2, 3.
                        column.AutoIncrementSeed = columnDefine.IdentityStart;
                        column.AutoIncrementStep = columnDefine.IdentityIncrement;
                    }
                }
            }
        }
    }
}
