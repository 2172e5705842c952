/*
 * Exercises VFPHelper against real .dbf files in a throwaway temp folder: SQL through Update,
 * GetSingleResult, GetDataTable and ExecuteTransaction, and the conversion path from a DataTable
 * to a DataType list to a saved table. Most tests start from SavedSheet, which writes the
 * six-column Sheet through SaveXlsxToDisk using the types GetDataTypesFromDT reads from it. Reads
 * afterwards show how values were padded, rounded, cast or dropped. The DataType tests pin the
 * clamping of widths and decimals and the mapping from .NET type names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using Xunit;

namespace BRIVEVAN.Framework.ControlUtil.Tests
{
    public class VFPHelperTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own uniquely named
        /// folder and table names never collide between tests.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vfphelper-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            // Deletes recursively, so every table a test created goes with the folder.
            Directory.Delete(folder, true);
        }

        private string Table(string name)
        {
            // Tables are addressed by full path in the SQL text, so the folder needs no connection
            // setup of its own.
            return Path.Combine(folder, name + ".dbf");
        }

        /// <summary>
        /// A sheet as a caller reads it from Excel
        /// </summary>
        private static DataTable Sheet()
        {
            // One column per mapped .NET type, and two rows whose values differ in length, scale
            // and order, so width, decimals and sort order can all be checked.
            DataTable dt = new DataTable();
            dt.Columns.Add("name", typeof(string));
            dt.Columns.Add("amount", typeof(decimal));
            dt.Columns.Add("rate", typeof(double));
            dt.Columns.Add("qty", typeof(int));
            dt.Columns.Add("ok", typeof(bool));
            dt.Columns.Add("day", typeof(DateTime));
            dt.Rows.Add("张三's", 12.5m, 0.25, 3, true, new DateTime(2024, 5, 6, 7, 8, 9));
            dt.Rows.Add("Alice", 1234.567m, 1E-05, -4, false, new DateTime(1999, 12, 31));
            return dt;
        }

        private string SavedSheet()
        {
            string path = Table("sheet");
            // Sheet() is called twice, so the types are derived from one instance and the rows are
            // written from another with the same contents.
            Assert.True(VFPHelper.SaveXlsxToDisk(VFPHelper.GetDataTypesFromDT(Sheet()), Sheet(), path));
            return path;
        }

        private static OleDbParameter[] Parameters(params object[] values)
        {
            // Every parameter has the same name because OleDb binds positional ? markers by order,
            // not by name.
            return values.Select(v => new OleDbParameter("p", v)).ToArray();
        }

        [Fact]
        public void UpdateReturnsTheRowsAffected()
        {
            string t = Table("people");
            // A DDL statement affects no rows, so 0 is the expected count.
            Assert.Equal(0, VFPHelper.Update("create table " + t + " (id I, name C(10))"));
            Assert.Equal(1, VFPHelper.Update("insert into " + t + " (id, name) values (?, ?)", Parameters(1, "Ann")));
            Assert.Equal(1, VFPHelper.Update("insert into " + t + " (id, name) values (?, ?)", Parameters(2, "Bob")));
            // Both rows match id >= 1, so two are updated.
            Assert.Equal(2, VFPHelper.Update("update " + t + " set name = ? where id >= ?", Parameters("Zed", 1)));
            Assert.Equal(1, VFPHelper.Update("delete from " + t + " where id = ?", Parameters(1)));
            // Only the Zed row survives the delete, and a C(10) column pads it to ten characters.
            Assert.Equal("Zed       ", VFPHelper.GetSingleResult("select name from " + t));
        }

        [Fact]
        public void GetSingleResultReadsOneValue()
        {
            string t = SavedSheet();
            Assert.Equal(2, VFPHelper.GetSingleResult("select count(*) from " + t));
            // Of the two rows, only the one with qty 3 is positive and has ok true, so the count
            // is 1.
            Assert.Equal(1, VFPHelper.GetSingleResult("select count(*) from " + t + " where qty > ? and ok = .t.", Parameters(0)));
            // When no row matches, the single result is null, not an empty string.
            Assert.Null(VFPHelper.GetSingleResult("select name from " + t + " where qty = ?", Parameters(99)));
        }

        [Fact]
        public void GetDataTableReadsTheRowsOfASelect()
        {
            DataTable dt = VFPHelper.GetDataTable("select name, qty from " + SavedSheet() + " where day < ?", Parameters(new DateTime(2000, 1, 1)));
            Assert.Equal(new[] { "name", "qty" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Single(dt.Rows);
            // Character columns get a new width of 20, so values read back are padded to 20.
            Assert.Equal("Alice".PadRight(20), dt.Rows[0]["name"]);
            Assert.Equal(-4, dt.Rows[0]["qty"]);
        }

        [Fact]
        public void ExecuteTransactionKeepsAllOrNone()
        {
            string t = Table("people");
            VFPHelper.Update("create table " + t + " (id I, name C(10))");
            // The single parameter 7 is bound in both statements, so the update finds the row that
            // the insert just added.
            Assert.True(VFPHelper.ExecuteTransaction(new[] { "insert into " + t + " (id, name) values (?, 'a')", "update " + t + " set name = 'b' where id = ?" }, Parameters(7)));
            Assert.Equal("b", ((string)VFPHelper.GetSingleResult("select name from " + t + " where id = 7")).Trim());

            string[] failing = { "insert into " + t + " (id, name) values (8, 'c')", "insert into " + t + " (nosuch) values (1)" };
            Exception error = Assert.Throws<InvalidOperationException>(() => VFPHelper.ExecuteTransaction(failing));
            Assert.Contains("nosuch", error.Message);
            // The second statement fails, so the id 8 insert is rolled back and only the id 7 row
            // remains.
            Assert.Equal(1, VFPHelper.GetSingleResult("select count(*) from " + t));
        }

        [Fact]
        public void GetDataTypesFromDTDescribesEachColumn()
        {
            List<VFPHelper.DataType> types = VFPHelper.GetDataTypesFromDT(Sheet());
            // Each column's .NET type maps to one of these type names.
            Assert.Equal(new[] { "字符型", "数值型", "双精度型", "整型", "逻辑型", "日期型" }, types.Select(t => t.原字段类型));
            Assert.Equal(new[] { 5, 4, 8, 0, 0, 0 }, types.Select(t => t.原字段宽度));
            Assert.Equal(new[] { 0, 1, 2, 0, 0, 0 }, types.Select(t => t.原字段小数位数));
            Assert.Equal(new[] { 20, 10, 8, 4, 1, 8 }, types.Select(t => t.新字段宽度));
            Assert.Equal(2, types[1].新字段小数位数);
            // Clone copies the columns but not the rows, and with no rows the list is empty.
            Assert.Empty(VFPHelper.GetDataTypesFromDT(Sheet().Clone()));

            DataTable odd = new DataTable();
            odd.Columns.Add("big", typeof(decimal));
            odd.Columns.Add("loss", typeof(decimal));
            odd.Columns.Add("blank", typeof(string));
            odd.Columns.Add("serial", typeof(long));
            odd.Rows.Add(DBNull.Value, -123.5m, "", 12345678901L);
            odd.Rows.Add(5000000000m, 5m, null, DBNull.Value);
            types = VFPHelper.GetDataTypesFromDT(odd);
            // Widths come from the values, and DBNull is skipped: 5000000000 gives 10, -123.5
            // gives 4, an empty string and a null give 0, and 12345678901 gives 11.
            Assert.Equal(new[] { 10, 4, 0, 11 }, types.Select(t => t.原字段宽度));
            // The long column gets a new width of 20, the same as the string column.
            Assert.Equal(new[] { 10, 10, 20, 20 }, types.Select(t => t.新字段宽度));
        }

        [Fact]
        public void GetDbfTop1000ToDTPreviewsOrderedByTheFirstColumn()
        {
            DataTable dt = VFPHelper.GetDbfTop1000ToDT(SavedSheet());
            // Rows come back sorted on the first column, so Alice comes before 张三's.
            Assert.Equal(new[] { "Alice", "张三's" }, dt.Rows.Cast<DataRow>().Select(r => ((string)r["name"]).Trim()));
            Assert.Equal(new[] { typeof(string), typeof(decimal), typeof(double), typeof(int), typeof(bool), typeof(DateTime) }, dt.Columns.Cast<DataColumn>().Select(c => c.DataType));
            // The amount column was saved with 2 decimals, so 1234.567 reads back as 1234.57.
            Assert.Equal(1234.57m, dt.Rows[0]["amount"]);
            Assert.Equal(1E-05, dt.Rows[0]["rate"]);
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), dt.Rows[1]["day"]);
            Assert.Equal(true, dt.Rows[1]["ok"]);
        }

        [Fact]
        public void SaveDbfToDiskCastsToTheNewTypes()
        {
            string open = SavedSheet();
            // The types are derived from the preview of the saved table, not from the sheet in
            // memory.
            List<VFPHelper.DataType> types = VFPHelper.GetDataTypesFromDT(VFPHelper.GetDbfTop1000ToDT(open));
            // A width of 3 truncates Alice to Ali, which the select below relies on.
            types[0].新字段宽度 = 3;
            types[1].新字段类型 = "双精度型";
            types[2].新字段类型 = "数值型";
            types[2].新字段宽度 = 12;
            types[2].新字段小数位数 = 6;
            types[3].新字段类型 = "字符型";
            types[3].新字段宽度 = 4;
            string save = Table("copy");
            Assert.True(VFPHelper.SaveDbfToDisk(types, open, save));

            DataTable copy = VFPHelper.GetDataTable("select * from " + save + " where name = 'Ali'");
            Assert.Equal(new[] { typeof(string), typeof(double), typeof(decimal), typeof(string), typeof(bool), typeof(DateTime) }, copy.Columns.Cast<DataColumn>().Select(c => c.DataType));
            // Each cast shows up in the copy: amount becomes a double 1234.57, rate fits
            // numeric(12,6) as 0.00001, and qty -4 becomes a four-character string padded to "-4
            // ".
            Assert.Equal(new object[] { "Ali", 1234.57, 0.00001m, "-4  ", false, new DateTime(1999, 12, 31) }, copy.Rows[0].ItemArray);
        }

        [Fact]
        public void SaveXlsxToDiskWritesEveryRowThatParses()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("qty", typeof(string));
            dt.Columns.Add("note", typeof(string));
            for (int i = 0; i < 1200; i++)
            {
                // Every hundredth row gets an x prefix: x0, x100 and so on up to x1100, which is
                // 12 rows that cannot parse as integers.
                dt.Rows.Add(i % 100 == 0 ? "x" + i : i.ToString(), "第" + i);
            }
            List<VFPHelper.DataType> types = VFPHelper.GetDataTypesFromDT(dt);
            types[0].新字段类型 = "整型";
            types[0].新字段宽度 = 4;
            string path = Table("rows");
            Assert.True(VFPHelper.SaveXlsxToDisk(types, dt, path));
            // 1200 rows minus the 12 that fail to parse leaves 1188 written.
            Assert.Equal(1188, VFPHelper.GetSingleResult("select count(*) from " + path));
            // Row 100 was one of the dropped x rows, so nothing matches.
            Assert.Equal(0, VFPHelper.GetSingleResult("select count(*) from " + path + " where qty = 100"));
            // The last row is still written, so writing does not stop after the first 1000 rows.
            Assert.Equal("第1199", ((string)VFPHelper.GetSingleResult("select note from " + path + " where qty = 1199")).Trim());
        }

        [Fact]
        public void GetStrLengthCountsGB2312Bytes()
        {
            // a, b and c take one byte each and each of the two CJK characters takes two, so the
            // total is 7.
            Assert.Equal(7, VFPHelper.GetStrLength("ab中文c"));
            Assert.Equal(0, VFPHelper.GetStrLength(null));
            Assert.Equal(0, VFPHelper.GetStrLength(""));
        }

        [Theory]
        [InlineData(1.25, 2)]
        [InlineData(1E-05, 5)]
        [InlineData(-1.5E-05, 6)]
        public void GetNumberOfDecimalPlacesCountsScientificNotation(double value, int places)
        {
            // The places are counted in the expanded form: 1E-05 is 0.00001, giving 5, and
            // -1.5E-05 is -0.000015, giving 6.
            Assert.Equal(places, VFPHelper.GetNumberOfDecimalPlaces(value));
        }

        [Theory]
        [InlineData("字符型", 300, 254, 5, 0)]
        [InlineData("字符型", -3, 1, 0, 0)]
        [InlineData("数值型", 25, 20, 30, 19)]
        [InlineData("数值型", 8, 8, -1, 0)]
        [InlineData("双精度型", 20, 8, 9, 7)]
        [InlineData("日期型", 20, 8, 0, 0)]
        [InlineData("整型", 20, 4, 0, 0)]
        [InlineData("逻辑型", 20, 1, 0, 0)]
        public void DataTypeClampsWidthAndDecimals(string type, int width, int clampedWidth, int decimals, int clampedDecimals)
        {
            // Clamping happens in the setters, so the values read back differ from the ones
            // assigned. For example, a width of 300 reads back as 254, and 30 decimals on a
            // numeric of width 20 read back as 19.
            VFPHelper.DataType dataType = new VFPHelper.DataType { 新字段类型 = type, 新字段宽度 = width, 新字段小数位数 = decimals };
            Assert.Equal(clampedWidth, dataType.新字段宽度);
            Assert.Equal(clampedDecimals, dataType.新字段小数位数);
        }

        [Fact]
        public void DataTypeNamesTypesFromDotNetNames()
        {
            string[] names = { "String", "Decimal", "DateTime", "Double", "Int32", "Boolean", "Guid" };
            // Each name is assigned to 原字段类型 and read straight back, so the mapping happens on
            // assignment. Guid has no mapping of its own and falls back to the string type name.
            string[] types = names.Select(n => new VFPHelper.DataType { 原字段类型 = n }.原字段类型).ToArray();
            Assert.Equal(new[] { "字符型", "数值型", "日期型", "双精度型", "整型", "逻辑型", "字符型" }, types);
        }
    }
}
