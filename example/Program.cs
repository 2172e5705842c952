/*
 * Takes a source and a target table path and gets a DataTable preview of the source from
 * VFPHelper. It derives per-column type descriptions from that preview and prints them as
 * tab-separated rows. The same description list goes with both paths to SaveDbfToDisk, so the
 * copy's layout comes from the preview, and a COUNT(*) over the target reports the copy's row
 * count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BRIVEVAN.Framework.ControlUtil;

namespace Example
{
    /// <summary>
    /// Previews a DBF, prints its column types and saves a copy with them
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Any other argument count prints the usage line and exits with 1.
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: dotnet run --project example -- <table.dbf> <copy.dbf>");
                return 1;
            }
            DataTable preview = VFPHelper.GetDbfTop1000ToDT(args[0]);
            Console.WriteLine("Rows read: " + preview.Rows.Count);
            List<VFPHelper.DataType> dataTypes = VFPHelper.GetDataTypesFromDT(preview);
            Console.WriteLine("原字段名称\t原字段类型\t原字段宽度\t原字段小数位数\t新字段类型\t新字段宽度\t新字段小数位数");
            foreach (VFPHelper.DataType dataType in dataTypes)
            {
                Console.WriteLine(string.Join("\t", dataType.原字段名称, dataType.原字段类型, dataType.原字段宽度, dataType.原字段小数位数,
                    dataType.新字段类型, dataType.新字段宽度, dataType.新字段小数位数));
            }
            VFPHelper.SaveDbfToDisk(dataTypes, args[0], args[1]);
            Console.WriteLine("Rows in the copy: " + VFPHelper.GetSingleResult("select count(*) from " + args[1]));
            return 0;
        }
    }
}
