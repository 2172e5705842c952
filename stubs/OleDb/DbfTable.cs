// Stand-in for the Visual FoxPro OLE DB provider, used off Windows: one free table (.dbf) held in memory,
// read from a real dBASE or FoxPro file and written back as a Visual FoxPro free table.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace System.Data.OleDb
{
    /// <summary>
    /// A field: its name, type (C N F B I L D T), width and decimals
    /// </summary>
    internal class DbfField
    {
        public readonly string Name;
        public readonly char Type;
        public readonly int Width;
        public readonly int Decimals;

        public DbfField(string name, char type, int width, int decimals)
        {
            Name = DbfTable.Cut(name, 10);
            Type = char.ToUpperInvariant(type);
            Width = width;
            Decimals = decimals;
        }

        /// <summary>
        /// The .NET type that the provider gives this field's values as
        /// </summary>
        public Type ClrType
        {
            get
            {
                switch (Type)
                {
                    case 'C': return typeof(string);
                    case 'B': return typeof(double);
                    case 'I': return typeof(int);
                    case 'L': return typeof(bool);
                    case 'D':
                    case 'T': return typeof(DateTime);
                    default: return typeof(decimal);
                }
            }
        }

        /// <summary>
        /// Turns a value into what this field stores and reads back
        /// </summary>
        public object Coerce(object value)
        {
            // This stub turns a DBNull into blanks, zero, false or an empty date. Visual FoxPro
            // instead stores the null in a field that allows nulls and rejects it in one that does
            // not; these fields have no such setting.
            switch (Type)
            {
                case 'C':
                    string text = value is DBNull ? "" : value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
                    text = DbfTable.Cut(text, Width);
                    return text + new string(' ', Width - DbfTable.Text.GetByteCount(text));
                case 'B':
                    return value is double number ? number : (double)ToDecimal(value);
                case 'I':
                    return decimal.ToInt32(Math.Round(ToDecimal(value), MidpointRounding.AwayFromZero));
                case 'L':
                    return value is bool flag ? flag : value is string letter ? "TY".Contains(letter.Trim().Trim('.').ToUpperInvariant().PadRight(1)[0]) : ToDecimal(value) != 0;
                case 'D':
                case 'T':
                    if (value is string date)
                    {
                        value = DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed) ? parsed : DBNull.Value;
                    }
                    if (value is DateTime time)
                    {
                        return Type == 'D' ? time.Date : new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond);
                    }
                    return DBNull.Value;
                default:
                    decimal rounded = Math.Round(ToDecimal(value), Decimals, MidpointRounding.AwayFromZero);
                    if (rounded.ToString("F" + Decimals, CultureInfo.InvariantCulture).Length > Width)
                    {
                        throw new OverflowException("Numeric overflow: " + rounded + " does not fit field " + Name + " " + Type + "(" + Width + "," + Decimals + ")");
                    }
                    return rounded;
            }
        }

        private static decimal ToDecimal(object value)
        {
            if (value is string text)
            {
                return decimal.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number) ? number : 0;
            }
            return value is DBNull ? 0 : value is bool flag ? (flag ? 1 : 0) : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }
    }

    internal class DbfRow
    {
        public bool Deleted;
        public object[] Values;
    }

    internal class DbfTable
    {
        /// <summary>
        /// Code page 936, in which C fields and field names are stored
        /// </summary>
        public static readonly Encoding Text;

        private const int JulianDayOfYearOne = 1721426;

        static DbfTable()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Every table is read and written here in code page 936, whatever code page mark its
            // header carries. The Visual FoxPro provider goes by that mark.
            Text = Encoding.GetEncoding(936);
        }

        public readonly string Path;
        public readonly List<DbfField> Fields;
        public List<DbfRow> Rows = new List<DbfRow>();

        /// <summary>
        /// Set when the table must be written to its file
        /// </summary>
        public bool Changed = true;

        /// <summary>
        /// The header of the file that the table was read from, kept when it is written back
        /// </summary>
        private byte[] header;

        public DbfTable(string path, List<DbfField> fields)
        {
            Path = path;
            Fields = fields;
        }

        /// <summary>
        /// Shortens a string to at most the given number of bytes in code page 936
        /// </summary>
        public static string Cut(string text, int bytes)
        {
            while (Text.GetByteCount(text) > bytes)
            {
                text = text.Substring(0, text.Length - 1);
            }
            return text;
        }

        public int Index(string name)
        {
            string fieldName = Cut(name, 10);
            int index = Fields.FindIndex(f => f.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                throw new InvalidOperationException("SQL: Column '" + name + "' is not found in " + Path + ".");
            }
            return index;
        }

        public static DbfTable Load(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("File '" + path + "' does not exist.", path);
            }
            byte[] data = File.ReadAllBytes(path);
            int headerLength = BitConverter.ToUInt16(data, 8);
            int recordLength = BitConverter.ToUInt16(data, 10);
            DbfTable table = new DbfTable(path, new List<DbfField>()) { header = data.Take(headerLength).ToArray(), Changed = false };
            List<int> offsets = new List<int>();
            for (int at = 32, offset = 1; at + 32 <= headerLength && data[at] != 0x0D; at += 32)
            {
                string name = Text.GetString(data, at, 11).Split('\0')[0].Trim();
                char type = (char)data[at + 11];
                // Only these types are read here. Visual FoxPro free tables may also hold memo
                // (M), currency (Y) and general (G) fields, and the hidden null-flags field (type
                // 0) of tables with nullable fields. The provider reads these, while this stub
                // rejects the whole table.
                if (!"CNFBILDT".Contains(type))
                {
                    throw new NotSupportedException("Field '" + name + "' of " + path + " has type '" + type + "', which is not read.");
                }
                table.Fields.Add(new DbfField(name, type, data[at + 16], data[at + 17]));
                offsets.Add(offset);
                offset += data[at + 16];
            }
            int count = Math.Min(BitConverter.ToInt32(data, 4), (data.Length - headerLength) / recordLength);
            for (int i = 0, start = headerLength; i < count; i++, start += recordLength)
            {
                object[] values = table.Fields.Select((f, j) => Decode(data, start + offsets[j], f)).ToArray();
                table.Rows.Add(new DbfRow { Deleted = data[start] == '*', Values = values });
            }
            return table;
        }

        private static object Decode(byte[] data, int at, DbfField field)
        {
            string text = Text.GetString(data, at, field.Width);
            switch (field.Type)
            {
                case 'C': return text;
                case 'B': return BitConverter.ToDouble(data, at);
                case 'I': return BitConverter.ToInt32(data, at);
                case 'L': return "TtYy".Contains(text[0]);
                case 'D':
                    return DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) ? date : DBNull.Value;
                case 'T':
                    int day = BitConverter.ToInt32(data, at);
                    if (day <= 0 || text.Trim() == "")
                    {
                        return DBNull.Value;
                    }
                    return DateTime.MinValue.AddDays(day - JulianDayOfYearOne).AddMilliseconds(BitConverter.ToInt32(data, at + 4));
                default:
                    return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number) ? number : 0m;
            }
        }

        private static byte[] Encode(object value, DbfField field)
        {
            switch (field.Type)
            {
                case 'C': return Text.GetBytes((string)value);
                case 'B': return BitConverter.GetBytes((double)value);
                case 'I': return BitConverter.GetBytes((int)value);
                case 'L': return Text.GetBytes((bool)value ? "T" : "F");
                case 'D': return Text.GetBytes(value is DateTime date ? date.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : "        ");
                case 'T':
                    if (value is DateTime time)
                    {
                        int day = (time - DateTime.MinValue).Days + JulianDayOfYearOne;
                        return BitConverter.GetBytes(day).Concat(BitConverter.GetBytes((int)time.TimeOfDay.TotalMilliseconds)).ToArray();
                    }
                    return new byte[8];
                default:
                    return Text.GetBytes(((decimal)value).ToString("F" + field.Decimals, CultureInfo.InvariantCulture).PadLeft(field.Width));
            }
        }

        /// <summary>
        /// Writes the table to its file, when it has changed
        /// </summary>
        public void Save()
        {
            if (!Changed)
            {
                return;
            }
            int headerLength = header != null ? header.Length : 32 + 32 * Fields.Count + 1 + 263;
            int recordLength = 1 + Fields.Sum(f => f.Width);
            byte[] data = new byte[headerLength + recordLength * Rows.Count + 1];
            if (header != null)
            {
                header.CopyTo(data, 0);
            }
            else
            {
                data[0] = 0x30;   // Visual FoxPro
                data[29] = 0x7A;  // code page 936
                for (int i = 0, offset = 1; i < Fields.Count; offset += Fields[i].Width, i++)
                {
                    int at = 32 + 32 * i;
                    Text.GetBytes(Fields[i].Name).CopyTo(data, at);
                    data[at + 11] = (byte)Fields[i].Type;
                    BitConverter.GetBytes(offset).CopyTo(data, at + 12);
                    data[at + 16] = (byte)Fields[i].Width;
                    data[at + 17] = (byte)Fields[i].Decimals;
                }
                data[32 + 32 * Fields.Count] = 0x0D;
            }
            DateTime today = DateTime.Today;
            data[1] = (byte)(today.Year - 1900);
            data[2] = (byte)today.Month;
            data[3] = (byte)today.Day;
            BitConverter.GetBytes(Rows.Count).CopyTo(data, 4);
            BitConverter.GetBytes((ushort)headerLength).CopyTo(data, 8);
            BitConverter.GetBytes((ushort)recordLength).CopyTo(data, 10);
            for (int i = 0, start = headerLength; i < Rows.Count; i++, start += recordLength)
            {
                data[start] = (byte)(Rows[i].Deleted ? '*' : ' ');
                for (int j = 0, at = start + 1; j < Fields.Count; at += Fields[j].Width, j++)
                {
                    Encode(Rows[i].Values[j], Fields[j]).CopyTo(data, at);
                }
            }
            data[data.Length - 1] = 0x1A;
            File.WriteAllBytes(Path, data);
            Changed = false;
        }
    }
}
