// Stand-in for the Visual FoxPro OLE DB provider, used off Windows: parses one statement of its SQL and runs it
// on free tables: CREATE TABLE, INSERT, SELECT (TOP, CAST, COUNT(*), INTO DBF, WHERE, ORDER BY), UPDATE, DELETE.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace System.Data.OleDb
{
    internal class FoxSql
    {
        private readonly string sql;
        private int position;
        private readonly string folder;
        private readonly Dictionary<string, DbfTable> tables;
        private readonly Queue<object> parameters;

        /// <summary>
        /// The table that column names refer to, and every column name read, checked once that table is known
        /// </summary>
        private DbfTable table;
        private readonly List<string> columns = new List<string>();

        public FoxSql(string sql, string folder, Dictionary<string, DbfTable> tables, IEnumerable<object> parameters)
        {
            this.sql = sql;
            this.folder = folder;
            this.tables = tables;
            this.parameters = new Queue<object>(parameters);
        }

        /// <summary>
        /// Runs the statement; returns the rows inserted, changed, deleted or selected, and a SELECT's rows in result
        /// </summary>
        public int Execute(out DataTable result)
        {
            result = null;
            string command = Name();
            int rows;
            // Only these five statements are parsed. The provider also runs other Visual FoxPro
            // commands, such as ALTER TABLE and DROP TABLE.
            if (IsCommand(command, "CREATE"))
            {
                rows = Create();
            }
            else if (IsCommand(command, "INSERT"))
            {
                rows = Insert();
            }
            else if (IsCommand(command, "SELECT"))
            {
                rows = Select(out result);
            }
            else if (IsCommand(command, "UPDATE"))
            {
                rows = Update();
            }
            else if (IsCommand(command, "DELETE"))
            {
                rows = Delete();
            }
            else
            {
                throw Error("Unrecognized command verb '" + command + "'");
            }
            string rest = Next();
            if (rest != "")
            {
                throw Error("Unexpected '" + rest + "'");
            }
            return rows;
        }

        /// <summary>
        /// A command word may be cut to four letters or more
        /// </summary>
        private static bool IsCommand(string word, string command)
        {
            return word.Length >= 4 && command.StartsWith(word, StringComparison.OrdinalIgnoreCase);
        }

        private int Create()
        {
            Expect("TABLE");
            string path = TablePath();
            List<DbfField> fields = new List<DbfField>();
            Expect("(");
            do
            {
                fields.Add(Field(Name()));
            }
            while (Accept(","));
            Expect(")");
            tables[path] = new DbfTable(path, fields);
            return 0;
        }

        private int Insert()
        {
            Expect("INTO");
            DbfTable target = Open(TablePath());
            List<string> names = new List<string>();
            // A column list is required here. Visual FoxPro also takes INSERT INTO table VALUES
            // (...) without one, and INSERT ... SELECT.
            Expect("(");
            do
            {
                names.Add(Name());
            }
            while (Accept(","));
            Expect(")");
            Expect("VALUES");
            List<Func<object[], object>> values = new List<Func<object[], object>>();
            Expect("(");
            do
            {
                values.Add(Expression());
            }
            while (Accept(","));
            Expect(")");
            if (names.Count != values.Count)
            {
                throw Error("The INSERT has " + names.Count + " columns and " + values.Count + " values");
            }
            Bind(target);
            object[] row = target.Fields.Select(f => f.Coerce(DBNull.Value)).ToArray();
            for (int i = 0; i < names.Count; i++)
            {
                int index = target.Index(names[i]);
                row[index] = target.Fields[index].Coerce(values[i](row));
            }
            target.Rows.Add(new DbfRow { Values = row });
            target.Changed = true;
            return 1;
        }

        private int Select(out DataTable result)
        {
            int top = Accept("TOP") ? int.Parse(Next(), CultureInfo.InvariantCulture) : int.MaxValue;
            List<Func<DbfField>> fields = new List<Func<DbfField>>();
            List<Func<IList<object[]>, object>> values = new List<Func<IList<object[]>, object>>();
            result = null;
            bool all = Accept("*");
            bool count = false;
            while (!all)
            {
                if (Peek().Equals("COUNT", StringComparison.OrdinalIgnoreCase))
                {
                    Next();
                    Expect("(");
                    Expect("*");
                    Expect(")");
                    count = true;
                    fields.Add(() => new DbfField("cnt", 'I', 4, 0));
                    values.Add(rows => rows.Count);
                }
                else if (Peek().Equals("CAST", StringComparison.OrdinalIgnoreCase))
                {
                    Next();
                    Expect("(");
                    Func<object[], object> value = Expression();
                    Expect("AS");
                    DbfField field = Field("exp_" + (fields.Count + 1));
                    Expect(")");
                    fields.Add(() => field);
                    values.Add(rows => rows.Count > 0 ? field.Coerce(value(rows[rows.Count - 1])) : DBNull.Value);
                }
                else
                {
                    string column = Name();
                    columns.Add(column);
                    fields.Add(() => table.Fields[table.Index(column)]);
                    values.Add(rows => rows.Count > 0 ? rows[rows.Count - 1][table.Index(column)] : DBNull.Value);
                }
                if (Accept("AS"))
                {
                    string alias = Name();
                    Func<DbfField> named = fields[fields.Count - 1];
                    fields[fields.Count - 1] = () =>
                    {
                        DbfField field = named();
                        return new DbfField(alias, field.Type, field.Width, field.Decimals);
                    };
                }
                if (!Accept(","))
                {
                    break;
                }
            }
            // Only one table is read, and the select list holds only columns, CAST and COUNT(*).
            // Visual FoxPro SQL also allows joins, GROUP BY, DISTINCT, HAVING and other aggregates
            // and functions, none of which this stub parses.
            Expect("FROM");
            DbfTable source = Open(TablePath());
            string into = null;
            string order = null;
            Func<object[], bool> where = row => true;
            while (true)
            {
                if (Accept("INTO"))
                {
                    Expect("DBF");
                    into = TablePath();
                }
                else if (Accept("WHERE"))
                {
                    where = Condition();
                }
                else if (Accept("ORDER"))
                {
                    Expect("BY");
                    // Only a single column is sorted, always ascending. Visual FoxPro takes
                    // several keys, each with ASC or DESC.
                    columns.Add(order = Name());
                }
                else
                {
                    break;
                }
            }
            Bind(source);
            IEnumerable<object[]> found = source.Rows.Where(r => !r.Deleted).Select(r => r.Values).Where(where);
            if (order != null)
            {
                int index = source.Index(order);
                found = found.OrderBy(row => row[index], Comparer<object>.Create(Compare));
            }
            List<object[]> matched = found.Take(top).ToList();
            List<DbfField> resultFields = all ? source.Fields : fields.Select(f => f()).ToList();
            List<object[]> resultRows = count
                ? new List<object[]> { values.Select(v => v(matched)).ToArray() }
                : matched.Select(row => all ? (object[])row.Clone() : values.Select(v => v(new[] { row })).ToArray()).ToList();
            if (into != null)
            {
                tables[into] = new DbfTable(into, resultFields) { Rows = resultRows.Select(row => new DbfRow { Values = row }).ToList() };
            }
            else
            {
                result = new DataTable();
                foreach (DbfField field in resultFields)
                {
                    result.Columns.Add(field.Name.ToLowerInvariant(), field.ClrType);
                }
                foreach (object[] row in resultRows)
                {
                    result.Rows.Add(row);
                }
            }
            return resultRows.Count;
        }

        private int Update()
        {
            DbfTable target = Open(TablePath());
            Expect("SET");
            List<string> names = new List<string>();
            List<Func<object[], object>> values = new List<Func<object[], object>>();
            do
            {
                names.Add(Name());
                Expect("=");
                values.Add(Expression());
            }
            while (Accept(","));
            columns.AddRange(names);
            Func<object[], bool> where = Accept("WHERE") ? Condition() : row => true;
            Bind(target);
            List<DbfRow> matched = target.Rows.Where(r => !r.Deleted && where(r.Values)).ToList();
            foreach (DbfRow row in matched)
            {
                object[] newValues = values.Select(value => value(row.Values)).ToArray();
                for (int i = 0; i < names.Count; i++)
                {
                    int index = target.Index(names[i]);
                    row.Values[index] = target.Fields[index].Coerce(newValues[i]);
                }
            }
            target.Changed |= matched.Count > 0;
            return matched.Count;
        }

        private int Delete()
        {
            Expect("FROM");
            DbfTable target = Open(TablePath());
            Func<object[], bool> where = Accept("WHERE") ? Condition() : row => true;
            Bind(target);
            List<DbfRow> matched = target.Rows.Where(r => !r.Deleted && where(r.Values)).ToList();
            matched.ForEach(row => row.Deleted = true);
            target.Changed |= matched.Count > 0;
            return matched.Count;
        }

        /// <summary>
        /// A field's type: C(w), N(w,d), F(w,d), B(d), I, L, D or T
        /// </summary>
        private DbfField Field(string name)
        {
            // Fewer types are accepted here than in Visual FoxPro's CREATE TABLE, which also takes
            // memo, currency and other types, plus NULL and NOT NULL clauses.
            string type = Name().ToUpperInvariant();
            int? width = null;
            int? decimals = null;
            if (Accept("("))
            {
                width = int.Parse(Next(), CultureInfo.InvariantCulture);
                if (Accept(","))
                {
                    decimals = int.Parse(Next(), CultureInfo.InvariantCulture);
                }
                Expect(")");
            }
            switch (type)
            {
                case "C":
                case "N":
                case "F": return new DbfField(name, type[0], width ?? 10, decimals ?? 0);
                case "B": return new DbfField(name, 'B', 8, decimals ?? width ?? 0);
                case "I": return new DbfField(name, 'I', 4, 0);
                case "L": return new DbfField(name, 'L', 1, 0);
                case "D":
                case "T": return new DbfField(name, type[0], 8, 0);
                default: throw Error("Unknown field type '" + type + "'");
            }
        }

        /// <summary>
        /// Comparisons joined by AND
        /// </summary>
        private Func<object[], bool> Condition()
        {
            // Only comparisons joined by AND are parsed, with no OR, NOT, parentheses, LIKE,
            // BETWEEN or IN, all of which Visual FoxPro SQL accepts.
            Func<object[], object> left = Expression();
            string comparison = Next();
            Func<object[], object> right = Expression();
            Func<int, bool> holds;
            switch (comparison)
            {
                case "=": holds = c => c == 0; break;
                case "<>":
                case "!=": holds = c => c != 0; break;
                case "<": holds = c => c < 0; break;
                case "<=": holds = c => c <= 0; break;
                case ">": holds = c => c > 0; break;
                case ">=": holds = c => c >= 0; break;
                default: throw Error("Expected a comparison, not '" + comparison + "'");
            }
            Func<object[], bool> test = row => holds(Compare(left(row), right(row)));
            if (Accept("AND"))
            {
                Func<object[], bool> rest = Condition();
                return row => test(row) && rest(row);
            }
            return test;
        }

        /// <summary>
        /// Strings compare without their trailing blanks, by their bytes in code page 936; empty values come first
        /// </summary>
        private static int Compare(object left, object right)
        {
            if (left is DBNull || right is DBNull)
            {
                // Here two empty values compare equal, and an empty value sorts below anything
                // else, so = can match two of them. In Visual FoxPro a comparison with .NULL.
                // yields .NULL., and the row is not selected.
                return (left is DBNull ? 0 : 1) - (right is DBNull ? 0 : 1);
            }
            if (left is string a && right is string b)
            {
                return DbfTable.Text.GetBytes(a.TrimEnd()).AsSpan().SequenceCompareTo(DbfTable.Text.GetBytes(b.TrimEnd()));
            }
            if (left is DateTime || left is bool)
            {
                return Comparer<object>.Default.Compare(left, right);
            }
            if (left is double || right is double)
            {
                return Convert.ToDouble(left, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(right, CultureInfo.InvariantCulture));
            }
            return Convert.ToDecimal(left, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(right, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Values joined by +: strings are joined, numbers added
        /// </summary>
        private Func<object[], object> Expression()
        {
            // Only + is supported here. Visual FoxPro also has -, *, / and many functions, of
            // which only CHR is parsed by this stub.
            Func<object[], object> left = Value();
            while (Accept("+"))
            {
                Func<object[], object> first = left;
                Func<object[], object> second = Value();
                left = row =>
                {
                    object a = first(row);
                    object b = second(row);
                    if (a is string || b is string)
                    {
                        return (string)a + (string)b;
                    }
                    if (a is double || b is double)
                    {
                        return Convert.ToDouble(a, CultureInfo.InvariantCulture) + Convert.ToDouble(b, CultureInfo.InvariantCulture);
                    }
                    return Convert.ToDecimal(a, CultureInfo.InvariantCulture) + Convert.ToDecimal(b, CultureInfo.InvariantCulture);
                };
            }
            return left;
        }

        /// <summary>
        /// A column, ? parameter, 'string', CHR(n), number, {^date}, .t. or .f.
        /// </summary>
        private Func<object[], object> Value()
        {
            string token = Next();
            object value;
            if (token == "?")
            {
                if (parameters.Count == 0)
                {
                    throw Error("Missing parameter for ?");
                }
                value = parameters.Dequeue() ?? DBNull.Value;
            }
            else if (token == "-")
            {
                Func<object[], object> negated = Value();
                return row => negated(row) is double number ? -number : (object)-Convert.ToDecimal(negated(row), CultureInfo.InvariantCulture);
            }
            else if (token.StartsWith("'") || token.StartsWith("\""))
            {
                value = token.Substring(1, token.Length - 2);
            }
            else if (token.StartsWith("{"))
            {
                string date = token.Trim('{', '}', '^', ' ');
                value = date.Trim('/', '-', ':', ' ') == "" ? DBNull.Value : (object)DateTime.Parse(date, CultureInfo.InvariantCulture);
            }
            else if (token.Length == 3 && token[0] == '.' && token[2] == '.')
            {
                value = "tTyY".Contains(token[1]);
            }
            else if (token != "" && (char.IsDigit(token[0]) || token[0] == '.'))
            {
                value = decimal.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number) ? number : (object)double.Parse(token, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            else if (token.Equals("CHR", StringComparison.OrdinalIgnoreCase) && Accept("("))
            {
                Func<object[], object> code = Expression();
                Expect(")");
                return row => DbfTable.Text.GetString(new[] { Convert.ToByte(code(row), CultureInfo.InvariantCulture) });
            }
            else if (token != "" && (char.IsLetter(token[0]) || token[0] == '_'))
            {
                columns.Add(token);
                return row => row[table.Index(token)];
            }
            else
            {
                throw Error("Unexpected '" + token + "'");
            }
            return row => value;
        }

        private void Bind(DbfTable target)
        {
            table = target;
            columns.ForEach(column => target.Index(column));
        }

        /// <summary>
        /// A table as the tables of this statement (or of the open transaction) hold it, else read from its file
        /// </summary>
        private DbfTable Open(string path)
        {
            if (!tables.TryGetValue(path, out DbfTable found))
            {
                tables[path] = found = DbfTable.Load(path);
            }
            return found;
        }

        /// <summary>
        /// A table's file: .dbf is added when it has no extension, a relative path is taken from the data source
        /// </summary>
        private string TablePath()
        {
            Skip();
            int start = position;
            while (position < sql.Length && !char.IsWhiteSpace(sql[position]) && sql[position] != '(')
            {
                position++;
            }
            string name = sql.Substring(start, position - start);
            if (name == "")
            {
                throw Error("Missing table name");
            }
            if (Path.GetExtension(name) == "")
            {
                name += ".dbf";
            }
            return Path.GetFullPath(Path.Combine(folder, name));
        }

        private void Skip()
        {
            while (position < sql.Length && char.IsWhiteSpace(sql[position]))
            {
                position++;
            }
        }

        /// <summary>
        /// The next token: a name, number, 'string', {date}, .t./.f., operator or punctuation; "" at the end
        /// </summary>
        private string Next()
        {
            Skip();
            int start = position;
            if (position >= sql.Length)
            {
                return "";
            }
            char c = sql[position];
            char after = position + 1 < sql.Length ? sql[position + 1] : '\0';
            // Strings are delimited only by quotes here; Visual FoxPro also accepts square
            // brackets as string delimiters.
            if (c == '\'' || c == '"' || c == '{')
            {
                int end = sql.IndexOf(c == '{' ? '}' : c, position + 1);
                if (end < 0)
                {
                    throw Error("Missing closing " + (c == '{' ? '}' : c));
                }
                position = end + 1;
            }
            else if (c == '.' && position + 2 < sql.Length && sql[position + 2] == '.' && char.IsLetter(after))
            {
                position += 3;
            }
            else if (char.IsDigit(c) || c == '.' && char.IsDigit(after))
            {
                while (position < sql.Length && (char.IsDigit(sql[position]) || sql[position] == '.'))
                {
                    position++;
                }
                if (position + 1 < sql.Length && char.ToUpperInvariant(sql[position]) == 'E' && (char.IsDigit(sql[position + 1]) || "+-".Contains(sql[position + 1])))
                {
                    position += 2;
                    while (position < sql.Length && char.IsDigit(sql[position]))
                    {
                        position++;
                    }
                }
            }
            else if (char.IsLetter(c) || c == '_')
            {
                while (position < sql.Length && (char.IsLetterOrDigit(sql[position]) || sql[position] == '_'))
                {
                    position++;
                }
            }
            else
            {
                position += c == '<' && (after == '>' || after == '=') || (c == '>' || c == '!') && after == '=' ? 2 : 1;
            }
            return sql.Substring(start, position - start);
        }

        private string Peek()
        {
            int start = position;
            string token = Next();
            position = start;
            return token;
        }

        private bool Accept(string token)
        {
            if (Peek().Equals(token, StringComparison.OrdinalIgnoreCase))
            {
                Next();
                return true;
            }
            return false;
        }

        private void Expect(string token)
        {
            if (!Accept(token))
            {
                throw Error("Expected " + token + ", not '" + Peek() + "'");
            }
        }

        private string Name()
        {
            string token = Next();
            if (token == "" || !(char.IsLetter(token[0]) || token[0] == '_'))
            {
                throw Error("Expected a name, not '" + token + "'");
            }
            return token;
        }

        private Exception Error(string message)
        {
            return new InvalidOperationException("SQL: " + message + " in: " + sql);
        }
    }
}
