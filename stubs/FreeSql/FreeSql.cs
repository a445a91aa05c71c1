// Stand-in for the FreeSql package (not served here): IFreeSql with the select, insert, update, delete and transaction calls the client makes, over a local SQLite file (Microsoft.Data.Sqlite).
using System.Collections;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using FreeSql;
using FreeSql.DataAnnotations;
using Microsoft.Data.Sqlite;

public interface IFreeSql
{
    IAdo Ado { get; }

    ISelect<T1> Select<T1>() where T1 : class;

    IInsert<T1> Insert<T1>(T1 source) where T1 : class;

    IUpdate<T1> Update<T1>() where T1 : class;

    IDelete<T1> Delete<T1>() where T1 : class;

    IInsertOrUpdate<T1> InsertOrUpdate<T1>() where T1 : class;
}

namespace FreeSql
{
    public enum DataType
    {
        Sqlite,
    }

    public class FreeSqlBuilder
    {
        private string connectionString = "";
        private bool autoSyncStructure;

        public FreeSqlBuilder UseConnectionString(DataType dataType, string connectionString)
        {
            this.connectionString = connectionString;
            return this;
        }

        /// <summary>Creates each entity's table, and adds its missing columns, on first use.</summary>
        public FreeSqlBuilder UseAutoSyncStructure(bool value)
        {
            autoSyncStructure = value;
            return this;
        }

        public IFreeSql Build() => new SqliteFreeSql(connectionString, autoSyncStructure);
    }

    public interface IAdo
    {
        /// <summary>Runs the handler in one transaction: every call made on this thread inside it joins it.</summary>
        void Transaction(Action handler);
    }

    public interface ISelect<T1> where T1 : class
    {
        ISelect<T1> Where(Expression<Func<T1, bool>> exp);

        ISelect<T1> OrderBy<TMember>(Expression<Func<T1, TMember>> column);

        ISelect<T1> OrderByDescending<TMember>(Expression<Func<T1, TMember>> column);

        ISelect<T1> Take(int limit);

        List<T1> ToList();

        Task<List<T1>> ToListAsync(CancellationToken cancellationToken = default);

        T1 First();

        Task<T1> FirstAsync(CancellationToken cancellationToken = default);

        Task<long> CountAsync(CancellationToken cancellationToken = default);
    }

    public interface IInsert<T1> where T1 : class
    {
        int ExecuteAffrows();
    }

    public interface IInsertOrUpdate<T1> where T1 : class
    {
        IInsertOrUpdate<T1> SetSource(T1 source);

        IInsertOrUpdate<T1> SetSource(IEnumerable<T1> source);

        int ExecuteAffrows();

        Task<int> ExecuteAffrowsAsync(CancellationToken cancellationToken = default);
    }

    public interface IUpdate<T1> where T1 : class
    {
        IUpdate<T1> Where(Expression<Func<T1, bool>> exp);

        IUpdate<T1> Set<TMember>(Expression<Func<T1, TMember>> column, TMember value);

        IUpdate<T1> SetSource(T1 source);

        /// <summary>Sets the columns named by a dictionary's keys or by an object's properties.</summary>
        IUpdate<T1> SetDto(object dto);

        int ExecuteAffrows();

        Task<int> ExecuteAffrowsAsync(CancellationToken cancellationToken = default);
    }

    public interface IDelete<T1> where T1 : class
    {
        IDelete<T1> Where(Expression<Func<T1, bool>> exp);

        IDelete<T1> WhereIf(bool condition, Expression<Func<T1, bool>> exp);

        int ExecuteAffrows();

        Task<int> ExecuteAffrowsAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// One table per entity type, named after it, one column per public read/write property not
    /// marked IsIgnore. Conditions are the callers' lambdas, applied to the table's rows as read.
    /// </summary>
    internal sealed class SqliteFreeSql : IFreeSql, IAdo
    {
        [ThreadStatic]
        private static (SqliteConnection Connection, SqliteTransaction Transaction)? current;

        private readonly string connectionString;
        private readonly bool autoSyncStructure;
        private readonly HashSet<Type> synced = new();

        public SqliteFreeSql(string connectionString, bool autoSyncStructure)
        {
            this.connectionString = connectionString;
            this.autoSyncStructure = autoSyncStructure;
        }

        public IAdo Ado => this;

        public ISelect<T1> Select<T1>() where T1 : class => new Selector<T1>(this);

        public IInsert<T1> Insert<T1>(T1 source) where T1 : class => new Writer<T1>(this, false).Add(source);

        public IUpdate<T1> Update<T1>() where T1 : class => new Updater<T1>(this);

        public IDelete<T1> Delete<T1>() where T1 : class => new Deleter<T1>(this);

        public IInsertOrUpdate<T1> InsertOrUpdate<T1>() where T1 : class => new Writer<T1>(this, true);

        public void Transaction(Action handler)
        {
            if (current != null)
            {
                handler();
                return;
            }
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            current = (connection, transaction);
            try
            {
                handler();
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
            finally
            {
                current = null;
            }
        }

        internal TResult Run<TResult>(Table table, Func<SqliteCommand, TResult> action)
        {
            if (current is { } joined)
            {
                using var command = joined.Connection.CreateCommand();
                command.Transaction = joined.Transaction;
                Sync(table, joined.Connection, joined.Transaction);
                return action(command);
            }
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            Sync(table, connection, null);
            using var ownCommand = connection.CreateCommand();
            return action(ownCommand);
        }

        private void Sync(Table table, SqliteConnection connection, SqliteTransaction? transaction)
        {
            lock (synced)
            {
                if (!autoSyncStructure || synced.Contains(table.Type))
                {
                    return;
                }
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = table.CreateSql();
                command.ExecuteNonQuery();
                command.CommandText = $"PRAGMA table_info(\"{table.Name}\")";
                var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        existing.Add(reader.GetString(1));
                    }
                }
                foreach (var column in table.Columns.Where(x => !existing.Contains(x.Name)))
                {
                    command.CommandText = $"ALTER TABLE \"{table.Name}\" ADD COLUMN \"{column.Name}\" {column.SqlType}";
                    command.ExecuteNonQuery();
                }
                synced.Add(table.Type);
            }
        }
    }

    internal sealed class Column
    {
        public Column(PropertyInfo property, ColumnAttribute? attribute)
        {
            Property = property;
            Name = attribute?.Name ?? property.Name;
            IsPrimary = attribute?.IsPrimary == true;
            IsIdentity = attribute?.IsIdentity == true;
            StoredType = attribute?.MapType ?? property.PropertyType;
        }

        public PropertyInfo Property { get; }

        public string Name { get; }

        public bool IsPrimary { get; set; }

        public bool IsIdentity { get; }

        public Type StoredType { get; }

        public string SqlType
        {
            get
            {
                var type = Nullable.GetUnderlyingType(StoredType) ?? StoredType;
                if (type.IsEnum || type == typeof(bool) || type == typeof(int) || type == typeof(long) || type == typeof(short)
                    || type == typeof(byte) || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) || type == typeof(sbyte))
                {
                    return "INTEGER";
                }
                if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
                {
                    return "REAL";
                }
                return type == typeof(byte[]) ? "BLOB" : "TEXT";
            }
        }

        public object ToDb(object? value)
        {
            if (value is null)
            {
                return DBNull.Value;
            }
            return value switch
            {
                Enum => Convert.ToInt64(value, CultureInfo.InvariantCulture),
                bool flag => flag ? 1L : 0L,
                DateTime time => time.ToString("O", CultureInfo.InvariantCulture),
                DateTimeOffset time => time.ToString("O", CultureInfo.InvariantCulture),
                Guid or TimeSpan => value.ToString()!,
                string or byte[] or decimal => value,
                IConvertible => value,
                _ => JsonSerializer.Serialize(value, Property.PropertyType),
            };
        }

        public object? FromDb(object value)
        {
            var type = Nullable.GetUnderlyingType(Property.PropertyType) ?? Property.PropertyType;
            if (value is DBNull)
            {
                return null;
            }
            if (type.IsEnum)
            {
                return Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            if (type == typeof(bool))
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
            }
            if (type == typeof(DateTime))
            {
                return DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            if (type == typeof(DateTimeOffset))
            {
                return DateTimeOffset.Parse((string)value, CultureInfo.InvariantCulture);
            }
            if (type == typeof(Guid))
            {
                return Guid.Parse((string)value);
            }
            if (type == typeof(TimeSpan))
            {
                return TimeSpan.Parse((string)value, CultureInfo.InvariantCulture);
            }
            if (type == typeof(string) || type == typeof(byte[]))
            {
                return value;
            }
            if (typeof(IConvertible).IsAssignableFrom(type))
            {
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            return JsonSerializer.Deserialize((string)value, Property.PropertyType);
        }
    }

    internal sealed class Table
    {
        private static readonly Dictionary<Type, Table> tables = new();

        private Table(Type type)
        {
            Type = type;
            Name = type.Name;
            Columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(x => x.CanRead && x.SetMethod?.IsPublic == true && x.GetIndexParameters().Length == 0)
                .Select(x => (Property: x, Attribute: x.GetCustomAttribute<ColumnAttribute>()))
                .Where(x => x.Attribute?.IsIgnore != true)
                .Select(x => new Column(x.Property, x.Attribute))
                .ToList();
            // Without a marked key, a column named id is the key.
            if (!Columns.Any(x => x.IsPrimary) && Columns.FirstOrDefault(x => string.Equals(x.Name, "id", StringComparison.OrdinalIgnoreCase)) is { } id)
            {
                id.IsPrimary = true;
            }
            Identity = Columns.FirstOrDefault(x => x.IsIdentity);
            // SQLite numbers an identity only as the table's sole key.
            Keys = Identity != null ? new List<Column> { Identity } : Columns.Where(x => x.IsPrimary).ToList();
        }

        public Type Type { get; }

        public string Name { get; }

        public List<Column> Columns { get; }

        public Column? Identity { get; }

        public List<Column> Keys { get; }

        public static Table Of(Type type)
        {
            lock (tables)
            {
                if (!tables.TryGetValue(type, out var table))
                {
                    tables[type] = table = new Table(type);
                }
                return table;
            }
        }

        public string CreateSql()
        {
            var columns = Columns.Select(x => x == Identity
                ? $"\"{x.Name}\" INTEGER PRIMARY KEY AUTOINCREMENT"
                : $"\"{x.Name}\" {x.SqlType}");
            var key = Identity == null && Keys.Count > 0 ? $", PRIMARY KEY ({string.Join(", ", Keys.Select(x => $"\"{x.Name}\""))})" : "";
            return $"CREATE TABLE IF NOT EXISTS \"{Name}\" ({string.Join(", ", columns)}{key})";
        }

        public List<T> ReadAll<T>(SqliteCommand command)
        {
            command.CommandText = $"SELECT * FROM \"{Name}\"";
            var rows = new List<T>();
            using var reader = command.ExecuteReader();
            var ordinals = Columns.Select(x => (Column: x, Ordinal: TryOrdinal(reader, x.Name))).Where(x => x.Ordinal >= 0).ToList();
            while (reader.Read())
            {
                var row = (T)Activator.CreateInstance(typeof(T), true)!;
                foreach (var (column, ordinal) in ordinals)
                {
                    var value = column.FromDb(reader.GetValue(ordinal));
                    if (value != null || !column.Property.PropertyType.IsValueType || Nullable.GetUnderlyingType(column.Property.PropertyType) != null)
                    {
                        column.Property.SetValue(row, value);
                    }
                }
                rows.Add(row);
            }
            return rows;
        }

        public int Write(SqliteCommand command, string verb, object row, bool skipIdentity)
        {
            var columns = Columns.Where(x => !(skipIdentity && x == Identity)).ToList();
            command.Parameters.Clear();
            for (int i = 0; i < columns.Count; i++)
            {
                command.Parameters.AddWithValue($"@p{i}", columns[i].ToDb(columns[i].Property.GetValue(row)));
            }
            command.CommandText = $"{verb} INTO \"{Name}\" ({string.Join(", ", columns.Select(x => $"\"{x.Name}\""))}) VALUES ({string.Join(", ", columns.Select((_, i) => $"@p{i}"))})";
            return command.ExecuteNonQuery();
        }

        /// <summary>Sets the given columns on the row that has this row's key.</summary>
        public int Update(SqliteCommand command, object row, IEnumerable<(Column Column, object? Value)> values)
        {
            var sets = values.ToList();
            if (sets.Count == 0 || Keys.Count == 0)
            {
                return 0;
            }
            command.Parameters.Clear();
            for (int i = 0; i < sets.Count; i++)
            {
                command.Parameters.AddWithValue($"@s{i}", sets[i].Column.ToDb(sets[i].Value));
            }
            for (int i = 0; i < Keys.Count; i++)
            {
                command.Parameters.AddWithValue($"@k{i}", Keys[i].ToDb(Keys[i].Property.GetValue(row)));
            }
            command.CommandText = $"UPDATE \"{Name}\" SET {string.Join(", ", sets.Select((x, i) => $"\"{x.Column.Name}\" = @s{i}"))} WHERE {KeyCondition()}";
            return command.ExecuteNonQuery();
        }

        public int Delete(SqliteCommand command, object row)
        {
            command.Parameters.Clear();
            for (int i = 0; i < Keys.Count; i++)
            {
                command.Parameters.AddWithValue($"@k{i}", Keys[i].ToDb(Keys[i].Property.GetValue(row)));
            }
            command.CommandText = $"DELETE FROM \"{Name}\" WHERE {KeyCondition()}";
            return command.ExecuteNonQuery();
        }

        public Column ColumnOf(LambdaExpression column)
        {
            var body = column.Body is UnaryExpression { NodeType: ExpressionType.Convert } convert ? convert.Operand : column.Body;
            var name = (body as MemberExpression)?.Member.Name ?? throw new NotSupportedException("A column is chosen as x => x.Property.");
            return Columns.First(x => x.Property.Name == name);
        }

        private string KeyCondition() => string.Join(" AND ", Keys.Select((x, i) => $"\"{x.Name}\" = @k{i}"));

        private static int TryOrdinal(SqliteDataReader reader, string name)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }

    internal sealed class Selector<T1> : ISelect<T1> where T1 : class
    {
        private readonly SqliteFreeSql db;
        private readonly List<Func<T1, bool>> conditions = new();
        private readonly List<(Func<T1, object?> Key, bool Descending)> orders = new();
        private int? limit;

        public Selector(SqliteFreeSql db)
        {
            this.db = db;
        }

        public ISelect<T1> Where(Expression<Func<T1, bool>> exp)
        {
            conditions.Add(exp.Compile());
            return this;
        }

        public ISelect<T1> OrderBy<TMember>(Expression<Func<T1, TMember>> column)
        {
            var key = column.Compile();
            orders.Add((x => key(x), false));
            return this;
        }

        public ISelect<T1> OrderByDescending<TMember>(Expression<Func<T1, TMember>> column)
        {
            var key = column.Compile();
            orders.Add((x => key(x), true));
            return this;
        }

        public ISelect<T1> Take(int limit)
        {
            this.limit = limit;
            return this;
        }

        public List<T1> ToList()
        {
            var table = Table.Of(typeof(T1));
            IEnumerable<T1> rows = db.Run(table, command => table.ReadAll<T1>(command)).Where(x => conditions.All(c => c(x)));
            IOrderedEnumerable<T1>? ordered = null;
            foreach (var (key, descending) in orders)
            {
                ordered = ordered == null
                    ? (descending ? rows.OrderByDescending(key) : rows.OrderBy(key))
                    : (descending ? ordered.ThenByDescending(key) : ordered.ThenBy(key));
            }
            rows = ordered ?? rows;
            return (limit is { } count ? rows.Take(count) : rows).ToList();
        }

        public Task<List<T1>> ToListAsync(CancellationToken cancellationToken = default) => Task.FromResult(ToList());

        public T1 First()
        {
            Take(1);
            return ToList().FirstOrDefault()!;
        }

        public Task<T1> FirstAsync(CancellationToken cancellationToken = default) => Task.FromResult(First());

        public Task<long> CountAsync(CancellationToken cancellationToken = default) => Task.FromResult((long)ToList().Count);
    }

    /// <summary>Insert, or with upsert an insert-or-replace by key (a row whose identity is unset is inserted).</summary>
    internal sealed class Writer<T1> : IInsert<T1>, IInsertOrUpdate<T1> where T1 : class
    {
        private readonly SqliteFreeSql db;
        private readonly bool upsert;
        private readonly List<T1> rows = new();

        public Writer(SqliteFreeSql db, bool upsert)
        {
            this.db = db;
            this.upsert = upsert;
        }

        public Writer<T1> Add(T1 source)
        {
            rows.Add(source);
            return this;
        }

        public IInsertOrUpdate<T1> SetSource(T1 source) => Add(source);

        public IInsertOrUpdate<T1> SetSource(IEnumerable<T1> source)
        {
            rows.AddRange(source);
            return this;
        }

        public int ExecuteAffrows()
        {
            var table = Table.Of(typeof(T1));
            return db.Run(table, command => rows.Sum(row =>
            {
                var unsetIdentity = table.Identity != null && Equals(table.Identity.Property.GetValue(row), Activator.CreateInstance(table.Identity.Property.PropertyType));
                return table.Write(command, upsert && !unsetIdentity ? "INSERT OR REPLACE" : "INSERT", row, unsetIdentity);
            }));
        }

        public Task<int> ExecuteAffrowsAsync(CancellationToken cancellationToken = default) => Task.FromResult(ExecuteAffrows());
    }

    internal sealed class Updater<T1> : IUpdate<T1> where T1 : class
    {
        private readonly SqliteFreeSql db;
        private readonly Table table = Table.Of(typeof(T1));
        private readonly List<Func<T1, bool>> conditions = new();
        private readonly List<(Column Column, object? Value)> sets = new();
        private readonly List<T1> sources = new();

        public Updater(SqliteFreeSql db)
        {
            this.db = db;
        }

        public IUpdate<T1> Where(Expression<Func<T1, bool>> exp)
        {
            conditions.Add(exp.Compile());
            return this;
        }

        public IUpdate<T1> Set<TMember>(Expression<Func<T1, TMember>> column, TMember value)
        {
            sets.Add((table.ColumnOf(column), value));
            return this;
        }

        public IUpdate<T1> SetSource(T1 source)
        {
            sources.Add(source);
            return this;
        }

        public IUpdate<T1> SetDto(object dto)
        {
            var values = dto is IDictionary dictionary
                ? dictionary.Keys.Cast<object>().Select(x => (Name: x.ToString()!, Value: dictionary[x]))
                : dto.GetType().GetProperties().Select(x => (Name: x.Name, Value: x.GetValue(dto)));
            foreach (var (name, value) in values)
            {
                if (table.Columns.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)) is { } column)
                {
                    sets.Add((column, value));
                }
            }
            return this;
        }

        public int ExecuteAffrows()
        {
            return db.Run(table, command =>
            {
                if (sources.Count > 0)
                {
                    return sources.Sum(row => table.Update(command, row,
                        table.Columns.Where(x => !table.Keys.Contains(x)).Select(x => (x, x.Property.GetValue(row)))));
                }
                var matched = table.ReadAll<T1>(command).Where(x => conditions.All(c => c(x))).ToList();
                return matched.Sum(row => table.Update(command, row, sets));
            });
        }

        public Task<int> ExecuteAffrowsAsync(CancellationToken cancellationToken = default) => Task.FromResult(ExecuteAffrows());
    }

    internal sealed class Deleter<T1> : IDelete<T1> where T1 : class
    {
        private readonly SqliteFreeSql db;
        private readonly List<Func<T1, bool>> conditions = new();

        public Deleter(SqliteFreeSql db)
        {
            this.db = db;
        }

        public IDelete<T1> Where(Expression<Func<T1, bool>> exp)
        {
            conditions.Add(exp.Compile());
            return this;
        }

        public IDelete<T1> WhereIf(bool condition, Expression<Func<T1, bool>> exp) => condition ? Where(exp) : this;

        /// <summary>Without a condition nothing is deleted.</summary>
        public int ExecuteAffrows()
        {
            if (conditions.Count == 0)
            {
                return 0;
            }
            var table = Table.Of(typeof(T1));
            return db.Run(table, command => table.ReadAll<T1>(command)
                .Where(x => conditions.All(c => c(x)))
                .ToList()
                .Sum(row => table.Delete(command, row)));
        }

        public Task<int> ExecuteAffrowsAsync(CancellationToken cancellationToken = default) => Task.FromResult(ExecuteAffrows());
    }
}
