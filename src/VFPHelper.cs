/*
 * Wraps Visual FoxPro data access over OleDb and uses it to convert tables into dbf files. Update,
 * GetSingleResult, GetDataTable and ExecuteTransaction each open their own connection from the
 * shared static connection string and dispose it when done. A typical flow has three steps.
 * GetDbfTop1000ToDT loads a sample of a source table. GetDataTypesFromDT turns that sample into
 * one DataType descriptor per column, which the caller may edit. SaveDbfToDisk or SaveXlsxToDisk
 * then builds VFP SQL from the descriptors. The DataType setters clamp widths and decimals against
 * 新字段类型, so set 新字段类型 first, then 新字段宽度, then 新字段小数位数.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;

namespace BRIVEVAN.Framework.ControlUtil
{
    /// <summary>
    /// VPF数据库辅助类
    /// 连接字符串格式：Provider=VFPOLEDB.1;Data Source=dbc路径
    /// </summary>
    public class VFPHelper
    {
        /// <summary>
        /// 连接字符串
        /// </summary>
        private static string connString = "Driver={Microsoft Visual FoxPro Driver}; Provider=VFPOLEDB;Data Source = " + Directory.GetCurrentDirectory() + "; Collating Sequence = machine;";

        #region 执行增、删、改（一条）

        /// <summary>
        /// 执行增、删、改（一条）
        /// </summary>
        public static int Update(string sql, OleDbParameter[] param = null)
        {
            // The connection is created per call and disposed by the using block even when the
            // command throws. Parameters are added in array order, and OleDb binds them by
            // position to the ? placeholders in the SQL. The result is the affected-row count
            // reported by ExecuteNonQuery.
            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                OleDbCommand comm = new OleDbCommand(sql, conn);
                try
                {
                    conn.Open();
                    if (param != null)
                    {
                        comm.Parameters.AddRange(param);
                    }
                    return comm.ExecuteNonQuery();
                }
                catch (Exception ex)
                {

                    // The exception reaches the caller after the using block has closed the
                    // connection.
                    throw ex;
                }
            }
        }

        #endregion

        #region 获取单一值

        /// <summary>
        /// 获取单一值
        /// </summary>
        public static object GetSingleResult(string sql, OleDbParameter[] param = null)
        {
            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                OleDbCommand comm = new OleDbCommand(sql, conn);
                try
                {
                    conn.Open();
                    if (param != null)
                    {
                        comm.Parameters.AddRange(param);
                    }
                    // ExecuteScalar yields the first column of the first row. It returns null when
                    // the query produces no rows and DBNull when that cell is null.
                    return comm.ExecuteScalar();
                }
                catch (Exception ex)
                {

                    throw ex;
                }
            }
        }

        #endregion       

        #region 返回DataTable

        /// <summary>
        /// 返回DataTable
        /// </summary>
        public static DataTable GetDataTable(string sql, OleDbParameter[] param = null)
        {
            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                OleDbCommand comm = new OleDbCommand(sql, conn);
                OleDbDataAdapter adapter = new OleDbDataAdapter(comm);
                DataTable dt = new DataTable();
                // Parameters only need to be attached before Fill runs; their position relative to
                // Open does not matter.
                if (param != null)
                {
                    comm.Parameters.AddRange(param);
                }
                try
                {
                    conn.Open();
                    // Fill loads every returned row into the new table, so an empty result gives a
                    // table that has columns but no rows.
                    adapter.Fill(dt);
                    return dt;
                }
                catch (Exception ex)
                {

                    throw ex;
                }
            }
        }

        #endregion

        #region 为DataTable添加guid唯一标识

        /// <summary>
        /// 为DataTable添加guid唯一标识
        /// </summary>
        private static DataTable AddGuid(DataTable dt)
        {
            // GetColumnsByDataTable lowercases names, so an existing column spelled "GUID" or
            // "Guid" also prevents a second column from being added.
            if (!GetColumnsByDataTable(dt).Contains("guid"))
            {
                dt.Columns.Add("guid", typeof(Guid));
                // Moving the column to ordinal 0 makes it the first column. Every other column's
                // index shifts by one, so callers that read by index must allow for this.
                dt.Columns["guid"].SetOrdinal(0);//调整guid字段顺序
                if (dt.Rows.Count > 0)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Each existing row gets its own Guid; rows added to dt later receive no
                        // value from this method.
                        dt.Rows[i]["guid"] = Guid.NewGuid();//每行值赋值为唯一标识
                    }
                }
            }
            return dt;
        }

        #endregion

        #region 从DataTable获取所有列名

        /// <summary>
        /// 从DataTable获取所有列名
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        private static List<string> GetColumnsByDataTable(DataTable dt)
        {
            // Names are lowercased, so callers that compare against these names must compare in
            // lowercase.
            List<string> columnNames = new List<string>();
            if (dt.Columns.Count > 0)
            {
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    columnNames.Add(dt.Columns[i].ColumnName.ToLower());
                }
            }
            return columnNames;
        }

        #endregion

        #region 从DataTable获取每列的属性

        /// <summary>
        /// 从DataTable获取每列的属性
        /// </summary>
        public static List<DataType> GetDataTypesFromDT(DataTable dt)
        {
            // Builds one descriptor per column of dt, in column order. The new name and type start
            // as copies of the original ones, so the caller can edit them before saving.
            List<DataType> listDataTypes = new List<DataType>();
            // A table with columns but no rows yields an empty list, because the width and decimal
            // rules below read row values.
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    string columnType = dt.Columns[i].DataType.Name;
                    DataType dataType = new DataType();
                    // The original column name is the key that SaveDbfToDisk and SaveXlsxToDisk
                    // later use to find this descriptor.
                    dataType.原字段名称 = dt.Columns[i].ColumnName;
                    dataType.原字段类型 = columnType;
                    dataType.新字段名称 = dt.Columns[i].ColumnName;
                    // The new type is set before any width or decimal assignment below, because
                    // those setters clamp according to 新字段类型. 原字段类型 has already been mapped to a
                    // label such as 数值型 by its setter.
                    dataType.新字段类型 = dataType.原字段类型;
                    if (columnType.ToLower() == "decimal")//原字段类型数值型
                    {
                        // The width is the longest integer-part text across all rows, and null
                        // cells count as 0. For example, 123.45 truncates to 123, giving length 3,
                        // and -12.5 gives "-12", length 3.
                        dataType.原字段宽度 = dt.AsEnumerable().Select(p => decimal.Truncate(p.Field<decimal?>(dataType.原字段名称) ?? 0).ToString().Length).Max();
                        double value;
                        // Only the first row is sampled for decimals. If parsing fails, value
                        // stays 0 and the result is 0 decimal places.
                        double.TryParse(dt.Rows[0][i].ToString(), out value);
                        dataType.原字段小数位数 = VFPHelper.GetNumberOfDecimalPlaces(value);
                        dataType.新字段宽度 = 10;
                        // The decimals setter compares against the width of 10 just assigned, so 2
                        // is kept unchanged.
                        dataType.新字段小数位数 = 2;                        
                    }
                    else if (columnType.ToLower() == "double")//原字段类型双精度
                    {                        
                        dataType.原字段宽度 = 8;
                        double value;
                        double.TryParse(dt.Rows[0][i].ToString(), out value);
                        dataType.原字段小数位数 = VFPHelper.GetNumberOfDecimalPlaces(value);
                        // The 双精度型 width setter always stores 8, whatever value is passed. 新字段小数位数
                        // is left at 0 here.
                        dataType.新字段宽度 = 8;
                    }
                    else if (columnType.ToLower() == "int32")//原字段类型整型
                    {
                        dataType.新字段宽度 = 4;
                    }
                    else if (columnType.ToLower() == "datetime")//原字段类型日期
                    {
                        dataType.新字段宽度 = 8;
                    }
                    else if (columnType.ToLower() == "boolean")//原字段类型逻辑
                    {
                        // The 逻辑型 setter stores 1 regardless of the 4 passed, so 新字段宽度 ends up as
                        // 1.
                        dataType.新字段宽度 = 4;
                    }
                    else
                    {
                        // Empty and DBNull cells are skipped. DefaultIfEmpty makes Max return 0
                        // instead of throwing when every cell is empty.
                        int maxValue = dt.AsEnumerable().Where(p => !string.IsNullOrEmpty(p[dataType.原字段名称].ToString())).Select(p => p[dataType.原字段名称].ToString().Length).DefaultIfEmpty().Max();
                        dataType.原字段宽度 = maxValue;//原字段类型字符型
                        // The new width is at least 20, and the 字符型 setter caps it at 254. For
                        // example, a longest value of 300 characters stores 254, and one of 5
                        // characters stores 20.
                        dataType.新字段宽度 = maxValue > 20 ? maxValue : 20;//新字段宽度设置
                    }
                    listDataTypes.Add(dataType);
                }
            }
            return listDataTypes;
        }

        #endregion

        #region 显示前10000数据到DataTable

        /// <summary>
        /// 显示前10000数据到DataTable
        /// </summary>
        public static DataTable GetDbfTop1000ToDT(string openFilePath, OleDbParameter[] param = null)
        {
            // The always-false condition returns the schema with no rows, so the column names are
            // available without reading data. openFilePath is placed directly into the SQL text.
            DataTable dtWhere1 = VFPHelper.GetDataTable("select * from " + openFilePath + " where 1 = 2");  //提高读取效率
            List<string> columnsNames = VFPHelper.GetColumnsByDataTable(dtWhere1); //获取dbf中所有列的名称（注意：dbf中没有定义主键，按第一列排序）
            if (columnsNames.Count > 0)
            {
                // Ordering by the first column makes the 10000-row sample repeatable between
                // calls.
                return VFPHelper.GetDataTable("select top 10000 * from " + openFilePath + " order by " + columnsNames[0]);
            }
            // Reached only when the table has no columns; the empty schema table is returned as
            // is.
            return dtWhere1;
        }

        #endregion

        #region 将Excel生成dbf文件到硬盘

        /// <summary>
        /// 将Excel生成dbf文件到硬盘
        /// </summary>
        public static bool SaveDbfToDisk(List<DataType> listDataTypes, string openFilePath, string saveFilePath)
        {
            List<string> sqls = new List<string>();
            // Reads only the schema of the source table, to obtain its column list in table order.
            string sql = "select * from " + openFilePath + " where 1 = 2";
            List<string> columnsNames = VFPHelper.GetColumnsByDataTable(VFPHelper.GetDataTable(sql));     //获取dbf中所有列的名称
            StringBuilder columnNames = new StringBuilder();
            foreach (var item in columnsNames)
            {
                // item is the lowercased column name, and it is compared exactly with 原字段名称.
                var p = listDataTypes.Where(t => t.原字段名称 == item).FirstOrDefault();
                string dataType = p.新字段类型;
                if (dataType.ToLower() == "数值型")//原字段类型数值型
                {
                    // Each column keeps its original name through "as item", so 新字段名称 plays no
                    // part in this method. For example, width 10 and 2 decimals produce
                    // "cast(price as n(10,2)) as price,".
                    columnNames.Append("cast(" + item + " as n(" + p.新字段宽度 + "," + p.新字段小数位数 + ")) as " + item + ",");
                }
                else if (dataType == "日期型")//原字段类型日期
                {
                    columnNames.Append("cast(" + item + " as t) as " + item + ",");
                }
                else if (dataType == "双精度型")//原字段类型双精度
                {
                    // The b cast is given 新字段小数位数, not the width.
                    columnNames.Append("cast(" + item + " as b(" + p.新字段小数位数 + ")) as " + item + ",");
                }
                else if (dataType == "整型")//原字段类型整型
                {
                    columnNames.Append("cast(" + item + " as I(" + p.新字段宽度 + ")) as " + item + ",");
                }
                else if (dataType == "逻辑型")//原字段类型逻辑
                {
                    columnNames.Append("cast(" + item + " as l) as " + item + ",");
                }
                else
                {
                    columnNames.Append("cast(" + item + " as c(" + p.新字段宽度 + ")) as " + item + ",");
                }
            }
            // Drops the trailing comma. The "into dbf" clause makes VFP write the cast result as a
            // new table at saveFilePath.
            sql = "select " + columnNames.ToString().Substring(0, columnNames.ToString().Length - 1) + " from " + openFilePath + " into dbf " + saveFilePath;
            sqls.Add(sql);
            return VFPHelper.ExecuteTransaction(sqls.ToArray());
        }

        #endregion

        #region 将Excel生成xlsx文件到硬盘

        /// <summary>
        /// 将Excel生成xlsx文件到硬盘
        /// </summary>
        public static bool SaveXlsxToDisk(List<DataType> listDataTypes, DataTable dt, string saveFilePath)
        {
            List<string> sqls = new List<string>();
            //创建dbf表格
            string columnNames = string.Empty;
            // Builds the column list for the new table from 新字段名称 and 新字段类型, using the widths and
            // decimals already clamped by the setters. For example, 数值型 width 10 with 2 decimals
            // gives "amount N(10,2),".
            foreach (DataType dataType in listDataTypes)
            {
                if (dataType.新字段类型 == "数值型")
                {
                    columnNames += string.Format("{0} N({1},{2}),", dataType.新字段名称.Trim(), dataType.新字段宽度, dataType.新字段小数位数);
                }
                else if (dataType.新字段类型 == "日期型")
                {
                    columnNames += dataType.新字段名称.Trim() + " T,";
                }
                else if (dataType.新字段类型 == "双精度型")
                {
                    columnNames += string.Format("{0} B({1}),", dataType.新字段名称.Trim(), dataType.新字段宽度);
                }
                else if (dataType.新字段类型 == "整型")
                {
                    columnNames += string.Format("{0} I({1}),", dataType.新字段名称.Trim(), dataType.新字段宽度);
                }
                else if (dataType.新字段类型 == "逻辑型")
                {
                    columnNames += dataType.新字段名称.Trim() + " L,";
                }
                else
                {
                    columnNames += string.Format("{0} C({1}),", dataType.新字段名称.Trim(), dataType.新字段宽度);
                }
            }
            // The table-creation statement is the first entry of sqls, so it runs in the same
            // transaction as the first batch of inserts.
            string sql = "creat table " + saveFilePath + " (" + columnNames.Substring(0, columnNames.Length - 1) + ")";
            sqls.Add(sql);
            // 每1000行数据插入dbf表格
            string insertColumns = string.Empty;
            string dbfFieldValues = string.Empty;
            StringBuilder sbColumn = new StringBuilder();
            StringBuilder sbValue = new StringBuilder();
            foreach (DataType dataType in listDataTypes)
            {
                sbColumn.Append(dataType.新字段名称.Trim() + ",");
            }
            // The insert column order follows listDataTypes. The values below are appended in dt
            // column order. They line up only when listDataTypes has one entry per matched dt
            // column, in the same order.
            insertColumns = sbColumn.ToString().Substring(0, sbColumn.ToString().Length - 1);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                sbValue = new StringBuilder();
                // isOk stays false when no column of dt matches a descriptor, so such a row is
                // never inserted.
                bool isOk = false;
                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    // Columns without a descriptor are left out of the values. This is why
                    // matching order between dt and listDataTypes matters.
                    DataType dataType = listDataTypes.Where(p => p.原字段名称 == dt.Columns[j].ColumnName).FirstOrDefault();
                    if (dataType != null)
                    {
                        string fieldValue = dt.Rows[i][j].ToString().Trim();
                        if (dataType.新字段类型 == "字符型")
                        {
                            isOk = true;
                            // An embedded quote is split into VFP string concatenation. For
                            // example, O'Brien becomes 'O'+CHR(39)+'Brien'.
                            sbValue.Append("'" + fieldValue.Replace("'", "'+CHR(39)+'") + "',");
                        }
                        else if (dataType.新字段类型 == "日期型")
                        {
                            if (!string.IsNullOrEmpty(fieldValue))
                            {
                                DateTime dTime;
                                isOk = DateTime.TryParse(fieldValue, out dTime);
                                if (isOk)
                                {
                                    // Uses the VFP strict date-time literal, written with the
                                    // invariant culture. Parsing, however, uses the current
                                    // culture.
                                    sbValue.Append("{^" + dTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "},");
                                }
                            }
                            else
                            {
                                isOk = true;
                                // An empty cell becomes the VFP empty date {}.
                                sbValue.Append("{},");
                            }
                        }
                        else if (dataType.新字段类型 == "数值型")
                        {
                            if (!string.IsNullOrEmpty(fieldValue))
                            {
                                decimal decimalValue;
                                isOk = decimal.TryParse(fieldValue, out decimalValue);
                                if (isOk)
                                {
                                    // Output uses the invariant culture, so the decimal point is
                                    // always '.' whatever the current culture is.
                                    sbValue.Append(decimalValue.ToString(CultureInfo.InvariantCulture) + ",");
                                }
                            }
                            else
                            {
                                isOk = true;
                                // Empty numeric cells are stored as 0, not as null.
                                sbValue.Append("0,");
                            }
                        }
                        else if (dataType.新字段类型 == "双精度型")
                        {
                            if (!string.IsNullOrEmpty(fieldValue))
                            {
                                double doubleValue;
                                isOk = double.TryParse(fieldValue, out doubleValue);
                                if (isOk)
                                {
                                    // The round-trip "R" format keeps every significant digit of
                                    // the double.
                                    sbValue.Append(doubleValue.ToString("R", CultureInfo.InvariantCulture) + ",");
                                }
                            }
                            else
                            {
                                isOk = true;
                                sbValue.Append("0,");
                            }
                        }
                        else if (dataType.新字段类型 == "整型")
                        {
                            if (!string.IsNullOrEmpty(fieldValue))
                            {
                                int intValue;
                                isOk = int.TryParse(fieldValue, out intValue);
                                if (isOk)
                                {
                                    sbValue.Append(intValue.ToString(CultureInfo.InvariantCulture) + ",");
                                }
                            }
                            else
                            {
                                isOk = true;
                                sbValue.Append("0,");
                            }
                        }
                        else if (dataType.新字段类型 == "逻辑型")
                        {
                            bool boolValue;
                            // bool.TryParse accepts only "True" or "False", in any letter case.
                            // Any other text, including an empty cell, falls to .f. and never
                            // rejects the row.
                            isOk = bool.TryParse(fieldValue, out boolValue);
                            if (isOk)
                            {
                                string boolText = boolValue == false ? ".f." : ".t.";
                                sbValue.Append(boolText + ",");
                            }
                            else
                            {
                                isOk = true;
                                sbValue.Append(".f.,");
                            }
                        }
                        else
                        {
                            isOk = true;
                            sbValue.Append("'" + fieldValue.Replace("'", "'+CHR(39)+'") + "',");
                        }
                        // One unparsable value rejects the whole row. The remaining columns are
                        // skipped and no insert is built.
                        if (!isOk)
                        {
                            break;
                        }
                    }
                }
                if (isOk)
                {
                    dbfFieldValues = sbValue.ToString().Substring(0, sbValue.ToString().Length - 1);
                    sqls.Add("insert into " + saveFilePath + " (" + insertColumns + ") values (" + dbfFieldValues + ")");
                    // Every 1000 queued statements run as one transaction. The first batch is the
                    // create statement plus 999 inserts. A failed batch throws out of this method,
                    // so earlier batches stay committed.
                    if (sqls.Count > 0 && sqls.Count % 1000 == 0)
                    {
                        VFPHelper.ExecuteTransaction(sqls.ToArray());
                        sqls.Clear();
                    }
                }
            }
            // Runs the remainder. If the row count left nothing queued, an empty transaction
            // commits and true is returned.
            return VFPHelper.ExecuteTransaction(sqls.ToArray());
        }

        #endregion

        #region 计算字符串字节数（GB2312即：汉字占两个字节）

        /// <summary>
        /// 计算字符串字节数（GB2312）
        /// </summary>
        public static int GetStrLength(string str)
        {
            // Null and empty strings count as 0 bytes.
            if (string.IsNullOrEmpty(str))
            {
                return 0;
            }
            ASCIIEncoding ascii = new ASCIIEncoding();//实例化一个ASCIIEncoding类型的对象
            int length = 0;
            // ASCIIEncoding replaces every non-ASCII character with '?' (63). Each such byte is
            // counted as two bytes.
            byte[] asciiChars = ascii.GetBytes(str); //将字符串根据ASCII编码开始对字符数组进行编码，并将生成的数组赋值给asciiChars
            foreach (byte asciiChar in asciiChars) //检查数组中的每个元素值是否为63：如果是汉字或全角符号将对应元素置为63
            {
                if (asciiChar == 63)
                {
                    length += 2; //如果数组元素的值为63那么length的值加2
                }
                else
                {
                    length += 1; //否则length的值加1
                }
            }
            // Real question marks were also counted as 2, so one is subtracted for each. For
            // example, "a汉?" encodes to 97, 63, 63, giving 1+2+2=5, minus 1, which is 4.
            length -= str.Count(c => c == '?'); //字符串中原有的问号只占一个字节
            return length;
        }

        #endregion

        #region 执行增、删、改事务

        /// <summary>
        /// 执行增、删、改事务
        /// </summary>
        public static bool ExecuteTransaction(string[] sql, params OleDbParameter[] paras)
        {
            bool blResult = false;
            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                // All statements share this single connection, command and transaction, so they
                // commit or roll back together.
                conn.Open();
                OleDbCommand comm = new OleDbCommand();
                // Parameters are attached once and stay on the command for every statement in the
                // array. With no arguments, paras is an empty array rather than null.
                if (paras != null)
                    comm.Parameters.AddRange(paras);
                comm.Connection = conn;
                comm.Transaction = conn.BeginTransaction();   //在执行前 设置事务   
                try
                {
                    for (int i = 0; i < sql.Length; i++)
                    {
                        comm.CommandText = sql[i];
                        // Statements run strictly in array order, so a create statement must come
                        // before inserts into that table.
                        comm.ExecuteNonQuery(); //执行SQL语句    
                    }
                    comm.Transaction.Commit();
                    blResult = true;
                }
                catch (Exception ex)
                {
                    // Rollback undoes every statement already run in this call. The exception is
                    // then rethrown, so a value is returned only after a successful commit.
                    comm.Transaction.Rollback();
                    blResult = false;
                    throw ex;
                }
            }
            return blResult;
        }

        #endregion

        #region 计算小数点后的位数

        /// <summary>
        /// 计算小数点后的位数
        /// </summary>
        public static int GetNumberOfDecimalPlaces(double decimalV)
        {
            int decimalPlaces = 0;
            // The double is formatted with the current culture and split on '.'. For example,
            // 12.34 gives "12" and "34".
            string[] values = decimalV.ToString().Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);//判断是否为小数
            // The exponent branch below is used for formats such as "1.5E-05", and also when there
            // is no fraction part.
            if (values.Length == 2 && values[1].Length > 0 && !values[1].ToUpper().Contains("E"))
            {
                // Scans back from the last fraction digit past trailing zeros. For "34", the index
                // stops at 1, giving 2 places.
                int lastNonZero = values[1].Length - 1;
                do
                {
                    if (values[1][lastNonZero] == '0')
                    {
                        lastNonZero--;
                    }
                    else
                    {
                        break;
                    }
                }
                while (lastNonZero >= 0);
                decimalPlaces = lastNonZero + 1;
            }
            else
            {
                // Splitting "1.5E-05" on '-' gives "1.5E" and "05", so the exponent contributes 5.
                // For an integer such as "3" there is one piece and nothing is added.
                values = decimalV.ToString().Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                if (values.Length == 2 && values[1].Length > 0)
                {
                    decimalPlaces = int.Parse(values[1]);
                }
                // Drops the trailing 'E' from the mantissa. "1.5E" becomes "1.5", which adds 1
                // place for a total of 6, matching 0.000015.
                values = values[0].Substring(0, values[0].Length - 1).Split('.');
                if (values.Length == 2 && values[1].Length > 0)
                {
                    int lastNonZero = values[1].Length - 1;
                    do
                    {
                        if (values[1][lastNonZero] == '0')
                        {
                            lastNonZero--;
                        }
                        else
                        {
                            break;
                        }
                    }
                    while (lastNonZero >= 0);
                    decimalPlaces = decimalPlaces + lastNonZero + 1;
                }
            }
            return decimalPlaces;
        }

        #endregion

        #region 数据类型实体类

        /// <summary>
        /// 数据类型实体类
        /// </summary>
        public class DataType
        {
            /// <summary>
            /// 原字段名称
            /// </summary>
            public string 原字段名称 { get; set; }

            private string _原字段类型;
            /// <summary>
            /// 原字段类型
            /// </summary>
            public string 原字段类型
            {
                get
                {
                    return _原字段类型;
                }
                set
                {
                    // Maps .NET type names, case-insensitively, to the Chinese type labels used
                    // throughout the save methods. Any unlisted type becomes 字符型.
                    if (value.ToLower() == "string")
                    {
                        _原字段类型 = "字符型";
                    }
                    else if (value.ToLower() == "decimal")
                    {
                        _原字段类型 = "数值型";
                    }
                    else if (value.ToLower() == "datetime")
                    {
                        _原字段类型 = "日期型";
                    }
                    else if (value.ToLower() == "double")
                    {
                        _原字段类型 = "双精度型";
                    }
                    else if (value.ToLower() == "int32")
                    {
                        _原字段类型 = "整型";
                    }
                    else if (value.ToLower() == "boolean")
                    {
                        _原字段类型 = "逻辑型";
                    }
                    else
                    {
                        _原字段类型 = "字符型";
                    }
                }
            }

            /// <summary>
            /// 原字段宽度
            /// </summary>
            public int 原字段宽度{ get; set; }

            /// <summary>
            /// 原字段小数位数
            /// </summary>
            public int 原字段小数位数 { get; set; }

            /// <summary>
            /// 新字段名称
            /// </summary>
            public string 新字段名称 { get; set; }

            /// <summary>
            /// 新字段类型
            /// </summary>
            public string 新字段类型 { get; set; }

            private int _新字段宽度;
            /// <summary>
            /// 新字段宽度
            /// </summary>
            public int 新字段宽度
            {
                get
                {
                    return _新字段宽度;
                }
                set
                {
                    // The clamping depends on the current 新字段类型. Changing the type later does not
                    // re-clamp a width that was already stored.
                    if (新字段类型 == "字符型")
                    {
                        if (value > 254)
                        {
                            _新字段宽度 = 254;
                        }
                        else if (value < 0)
                        {
                            // A negative width becomes 1, while 0 is stored unchanged. Values
                            // above 254 are capped, so 300 becomes 254.
                            _新字段宽度 = 1;
                        }
                        else
                        {
                            _新字段宽度 = value;
                        }
                    }
                    else if (新字段类型 == "数值型")
                    {
                        if (value > 20)
                        {
                            // 数值型 widths are capped at 20.
                            _新字段宽度 = 20;
                        }
                        else if (value < 0)
                        {
                            _新字段宽度 = 1;
                        }
                        else
                        {
                            _新字段宽度 = value;
                        }
                    }
                    else if (新字段类型 == "日期型")
                    {
                        // Date, double, integer and logical widths are fixed by type and ignore
                        // the value passed in.
                        _新字段宽度 = 8;
                    }
                    else if (新字段类型 == "双精度型")
                    {
                        _新字段宽度 = 8;
                    }
                    else if (新字段类型 == "整型")
                    {
                        _新字段宽度 = 4;
                    }
                    else if (新字段类型 == "逻辑型")
                    {
                        _新字段宽度 = 1;
                    }
                    else
                    {
                        // Any type label not listed above is clamped the same way as 字符型.
                        if (value > 254)
                        {
                            _新字段宽度 = 254;
                        }
                        else if (value < 0)
                        {
                            _新字段宽度 = 1;
                        }
                        else
                        {
                            _新字段宽度 = value;
                        }
                    }
                }
            }

            private int _新字段小数位数;
            /// <summary>
            /// 新字段小数位数
            /// </summary>
            public int 新字段小数位数
            {
                get
                {
                    return _新字段小数位数;
                }
                set
                {
                    // The decimals are clamped against the width already stored. For example, 数值型
                    // with width 10 and 12 requested stores 9, and -1 stores 0.
                    if (新字段类型 == "字符型")
                    {
                        _新字段小数位数 = 0;
                    }
                    else if (新字段类型 == "数值型")
                    {
                        if (value >= 新字段宽度)
                        {
                            _新字段小数位数 = 新字段宽度 - 1;
                        }
                        else if (value < 0)
                        {
                            _新字段小数位数 = 0;
                        }
                        else
                        {
                            _新字段小数位数 = value;
                        }
                    }
                    else if (新字段类型 == "双精度型")
                    {
                        if (value >= 新字段宽度)
                        {
                            _新字段小数位数 = 新字段宽度 - 1;
                        }
                        else if (value < 0)
                        {
                            _新字段小数位数 = 0;
                        }
                        else
                        {
                            _新字段小数位数 = value;
                        }
                    }
                    else
                    {
                        // Types other than character, numeric and double keep any value as given,
                        // without clamping.
                        _新字段小数位数 = value;
                    }
                }
            }
        }

        #endregion
    }
}
