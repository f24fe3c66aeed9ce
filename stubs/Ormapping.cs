// Replacement for the maker's Prisavia.Ormapping: expression trees translated into parameterised SQL and run
// on PostgreSQL through Npgsql. Table = entity class name without "Entity", column = property name, the Id
// property is the column <Table>Id; DateTime.MinValue is written as NULL and NULL reads back as MinValue.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Npgsql;
using Prisavia.Utilities;

namespace Prisavia.Ormapping
{
    public enum ProcessMode
    {
        DataState, Insert, Delete, Remove
    }

    public class SimpleObjectPair<TFirst, TSecond>
    {
        public TFirst FirstObject { get; set; }
        public TSecond SecondObject { get; set; }
    }

    /// <summary>A query result: column names and types, and the rows as arrays.</summary>
    public class ExpressTable
    {
        public List<SimpleObjectPair<string, Type>> Columns { get; } = new List<SimpleObjectPair<string, Type>>();
        public List<object[]> Rows { get; } = new List<object[]>();
    }

    public static class Factory
    {
        public static T Queryable<T>() where T : new()
        {
            return new T();
        }

        /// <summary>A condition that holds for every row, to be narrowed with AndAlso.</summary>
        public static Expression Where()
        {
            return Where(_ => true);
        }

        public static Expression Where(Expression<Func<object, bool>> condition)
        {
            return condition;
        }
    }

    public class SqlExpression
    {
        public T Qry<T>() where T : new()
        {
            return new T();
        }

        public WhereExpression<T> Select<T>(Expression<Func<object, T>> columns)
        {
            return new WhereExpression<T>(columns, null);
        }

        public WhereExpression<T> Delete<T>(Expression<Func<object, T>> table)
        {
            return new WhereExpression<T>(null, table);
        }

        public Expression AndAlso(Expression left, Expression<Func<object, bool>> right)
        {
            return Expression.Lambda<Func<object, bool>>(Expression.AndAlso(SqlTranslator.Body(left), right.Body), right.Parameters);
        }
    }

    /// <summary>A select or delete under construction; the objects named in From (or Delete) stand for tables.</summary>
    internal interface IDeleteCommand
    {
        int ExecuteDelete(NpgsqlConnection connection);
    }

    public class WhereExpression<T> : IDeleteCommand
    {
        private readonly LambdaExpression _columns;
        private readonly LambdaExpression _deleteTable;
        private LambdaExpression _from;
        private Expression _where;
        private LambdaExpression _orderBy;

        internal WhereExpression(LambdaExpression columns, LambdaExpression deleteTable)
        {
            _columns = columns;
            _deleteTable = deleteTable;
        }

        public WhereExpression<T> From<TFrom>(Expression<Func<object, TFrom>> tables)
        {
            _from = tables;
            return this;
        }

        public WhereExpression<T> Where(Expression<Func<object, bool>> condition)
        {
            _where = condition;
            return this;
        }

        public WhereExpression<T> Where(Expression condition)
        {
            _where = condition;
            return this;
        }

        public WhereExpression<T> OrderBy<TOrder>(Expression<Func<object, TOrder>> columns)
        {
            _orderBy = columns;
            return this;
        }

        public List<T> GetEntities()
        {
            List<string> names;
            ExpressTable table = Query(out names);
            ConstructorInfo ctor = typeof(T).GetConstructors().FirstOrDefault(c => c.GetParameters().Length == names.Count);
            var result = new List<T>();
            foreach (object[] row in table.Rows)
            {
                if (ctor != null && names.Count > 0)
                {
                    ParameterInfo[] ps = ctor.GetParameters();
                    result.Add((T)ctor.Invoke(ps.Select((p, i) => SqlTranslator.FromDb(row[i], p.ParameterType)).ToArray()));
                    continue;
                }
                T item = Activator.CreateInstance<T>();
                for (int i = 0; i < names.Count; i++)
                {
                    PropertyInfo p = typeof(T).GetProperty(names[i]);
                    p.SetValue(item, SqlTranslator.FromDb(row[i], p.PropertyType));
                }
                result.Add(item);
            }
            return result;
        }

        public DataTable GetTable()
        {
            List<string> names;
            ExpressTable table = Query(out names);
            var result = new DataTable();
            for (int i = 0; i < names.Count; i++)
                result.Columns.Add(names[i], table.Columns[i].SecondObject);
            foreach (object[] row in table.Rows)
                result.Rows.Add(row);
            result.AcceptChanges();
            return result;
        }

        private ExpressTable Query(out List<string> names)
        {
            var translator = new SqlTranslator();
            translator.AddTables(_from);
            var select = (NewExpression)_columns.Body;
            names = select.Members.Select(m => m.Name).ToList();
            string sql = "SELECT " + string.Join(", ", select.Arguments.Select(translator.Translate))
                + " FROM " + translator.TableList();
            if (_where != null) sql += " WHERE " + translator.Translate(SqlTranslator.Body(_where));
            if (_orderBy != null)
                sql += " ORDER BY " + string.Join(", ", ((NewExpression)_orderBy.Body).Arguments.Select(translator.Translate));
            return MappingFacade.Run(conn => MappingFacade.Read(conn, sql, translator.Parameters));
        }

        int IDeleteCommand.ExecuteDelete(NpgsqlConnection connection)
        {
            var translator = new SqlTranslator();
            translator.AddTables(_deleteTable);
            string sql = "DELETE FROM " + translator.TableList();
            if (_where != null) sql += " WHERE " + translator.Translate(SqlTranslator.Body(_where));
            return MappingFacade.NonQuery(connection, sql, translator.Parameters);
        }
    }

    /// <summary>Turns the callers' expression trees into SQL; closure values become parameters.</summary>
    internal class SqlTranslator
    {
        private readonly List<KeyValuePair<object, string>> _tables = new List<KeyValuePair<object, string>>();
        private readonly List<string> _tableSql = new List<string>();
        public readonly Dictionary<string, object> Parameters = new Dictionary<string, object>();

        public static string TableName(Type type)
        {
            return StripEntity(type.Name);
        }

        public static Expression Body(Expression condition)
        {
            var lambda = condition as LambdaExpression;
            return lambda != null ? lambda.Body : condition;
        }

        public void AddTables(LambdaExpression tables)
        {
            var created = tables.Body as NewExpression;
            if (created == null)
            {
                AddTable(tables.Body, "t0");
                return;
            }
            for (int i = 0; i < created.Arguments.Count; i++)
                AddTable(created.Arguments[i], created.Members[i].Name);
        }

        private void AddTable(Expression source, string alias)
        {
            object table = Evaluate(source);
            // An anonymous placeholder stands for the table (or view) named by its variable.
            string name = table.GetType().Name.Contains("AnonymousType")
                ? StripEntity(((MemberExpression)source).Member.Name) : TableName(table.GetType());
            _tables.Add(new KeyValuePair<object, string>(table, alias));
            _tableSql.Add(name + " AS \"" + alias + "\"");
        }

        private static string StripEntity(string name)
        {
            return name.EndsWith("Entity") ? name.Substring(0, name.Length - 6) : name;
        }

        public string TableList()
        {
            return string.Join(", ", _tableSql);
        }

        public string Translate(Expression e)
        {
            string column;
            if (TryColumn(e, out column)) return column;
            switch (e.NodeType)
            {
                case ExpressionType.Convert:
                case ExpressionType.ConvertChecked:
                    return Translate(((UnaryExpression)e).Operand);
                case ExpressionType.Not:
                    return "NOT (" + Translate(((UnaryExpression)e).Operand) + ")";
                case ExpressionType.AndAlso:
                case ExpressionType.OrElse:
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                    return TranslateBinary((BinaryExpression)e);
                case ExpressionType.Call:
                    var call = (MethodCallExpression)e;
                    if (call.Method.Name == "EqualsHosCode")
                        return "(" + Translate(call.Arguments[0]) + " = " + Translate(call.Arguments[1]) + ")";
                    if (call.Method.Name == "Contains" && HasColumn(call))
                    {
                        Expression item = call.Arguments.Last();
                        Expression source = call.Object ?? call.Arguments[0];
                        if (item.Type == typeof(string) && source.Type == typeof(string))
                            return "(" + Translate(source) + " LIKE '%' || " + Translate(item) + " || '%')";
                        return "(" + Translate(item) + " = ANY(" + Translate(source) + "))";
                    }
                    break;
                case ExpressionType.Constant:
                    if (Equals(((ConstantExpression)e).Value, true)) return "TRUE";
                    break;
            }
            if (HasColumn(e)) throw new NotSupportedException("不支持的查询表达式：" + e);
            return AddParameter(Evaluate(e));
        }

        private string TranslateBinary(BinaryExpression b)
        {
            string op;
            switch (b.NodeType)
            {
                case ExpressionType.AndAlso: op = "AND"; break;
                case ExpressionType.OrElse: op = "OR"; break;
                case ExpressionType.Equal: op = "="; break;
                case ExpressionType.NotEqual: op = "<>"; break;
                case ExpressionType.LessThan: op = "<"; break;
                case ExpressionType.LessThanOrEqual: op = "<="; break;
                case ExpressionType.GreaterThan: op = ">"; break;
                default: op = ">="; break;
            }
            if (op == "=" || op == "<>")
            {
                Expression other = IsNull(b.Right) ? b.Left : IsNull(b.Left) ? b.Right : null;
                if (other != null) return "(" + Translate(other) + (op == "=" ? " IS NULL)" : " IS NOT NULL)");
            }
            return "(" + Translate(b.Left) + " " + op + " " + Translate(b.Right) + ")";
        }

        private bool IsNull(Expression e)
        {
            return !HasColumn(e) && Evaluate(e) == null;
        }

        private string AddParameter(object value)
        {
            string name = "@p" + Parameters.Count;
            if (value is IEnumerable && !(value is string) && !(value is byte[]))
            {
                List<object> items = ((IEnumerable)value).Cast<object>().ToList();
                Array array = Array.CreateInstance(items.Count > 0 ? items[0].GetType() : typeof(string), items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                value = array;
            }
            Parameters.Add(name, value);
            return name;
        }

        private bool TryColumn(Expression e, out string column)
        {
            column = null;
            var member = e as MemberExpression;
            if (member == null || member.Expression == null || HasParameter(member.Expression)) return false;
            object owner = Evaluate(member.Expression);
            foreach (var table in _tables)
            {
                if (!ReferenceEquals(table.Key, owner)) continue;
                string name = member.Member.Name == "Id" ? TableName(owner.GetType()) + "Id" : member.Member.Name;
                column = "\"" + table.Value + "\"." + name;
                return true;
            }
            return false;
        }

        private bool HasColumn(Expression e)
        {
            string column;
            if (e == null) return false;
            if (TryColumn(e, out column)) return true;
            if (e is UnaryExpression) return HasColumn(((UnaryExpression)e).Operand);
            if (e is BinaryExpression) return HasColumn(((BinaryExpression)e).Left) || HasColumn(((BinaryExpression)e).Right);
            if (e is MethodCallExpression)
                return HasColumn(((MethodCallExpression)e).Object) || ((MethodCallExpression)e).Arguments.Any(HasColumn);
            return false;
        }

        private static bool HasParameter(Expression e)
        {
            while (e is MemberExpression) e = ((MemberExpression)e).Expression;
            return e is ParameterExpression;
        }

        private static object Evaluate(Expression e)
        {
            var constant = e as ConstantExpression;
            if (constant != null) return constant.Value;
            var member = e as MemberExpression;
            if (member != null)
            {
                object owner = member.Expression == null ? null : Evaluate(member.Expression);
                var field = member.Member as FieldInfo;
                return field != null ? field.GetValue(owner) : ((PropertyInfo)member.Member).GetValue(owner);
            }
            return Expression.Lambda(e).Compile().DynamicInvoke();
        }

        public static object ToDb(object value)
        {
            if (value == null || (value is DateTime && (DateTime)value == DateTime.MinValue)) return DBNull.Value;
            if (value is Enum) return Convert.ToInt32(value);
            return value;
        }

        public static object FromDb(object value, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || value is DBNull)
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (target.IsEnum) return Enum.ToObject(target, Convert.ToInt32(value));
            if (target.IsInstanceOfType(value)) return value;
            return Convert.ChangeType(value, target);
        }
    }

    public static class ConvertExtensions
    {
        /// <summary>Copies the members of each item into a new T by name.</summary>
        public static List<T> ConvertTo<T>(this IEnumerable items) where T : new()
        {
            var result = new List<T>();
            foreach (object item in items)
            {
                var entity = new T();
                foreach (PropertyInfo source in item.GetType().GetProperties())
                {
                    PropertyInfo target = typeof(T).GetProperty(source.Name);
                    if (target != null && target.CanWrite) target.SetValue(entity, source.GetValue(item));
                }
                result.Add(entity);
            }
            return result;
        }
    }

    public static class EntityCommon
    {
        /// <summary>Whether the ORM stores values of this type in a column.</summary>
        public static bool IsOrmContent(Type type)
        {
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)
                || t == typeof(Guid) || t == typeof(byte[]);
        }
    }

    public static class BussinessExtenstions
    {
        /// <summary>Whether two unit codes name the same unit; in a query it is the SQL "=".</summary>
        public static bool EqualsHosCode(this string hosCode, string other)
        {
            return hosCode == other;
        }
    }

    public static class EntityExtensions
    {
        /// <summary>Takes a new id from the generator and marks the entity as a new row.</summary>
        public static void OpenIdHolder(this HisEntityBase entity)
        {
            entity.Id = MappingFacade.GetEntitiesIds(entity.GetType(), 1);
            entity.IsOpenIdHolder = true;
        }
    }

    /// <summary>The database handle a service facade holds; it works on the same database as MappingFacade.</summary>
    public class MappingContext
    {
        public void UpdateList(IEnumerable list) { MappingFacade.UpdateList(list); }
        public ExpressTable QueryExpressTable(string sql, Dictionary<string, object> parameters) { return MappingFacade.QueryExpressTable(sql, parameters); }
        public void Execute(IEnumerable<SimpleObjectPair<string, Dictionary<string, object>>> commands) { MappingFacade.Execute(commands); }
        public object QueryForObject(string statement, Dictionary<string, object> parameters) { return MappingFacade.QueryForObject(statement, parameters); }
        public string GetFullTableName(string tableName) { return MappingFacade.GetFullTableName(tableName); }
        public string GetEntitiesIds(Type type, int count) { return MappingFacade.GetEntitiesIds(type, count); }
    }

    public static class MappingFacade
    {
        /// <summary>The Npgsql connection string: the setting ENGINE_DB, by default the local database.</summary>
        public static string GetConnectionString()
        {
            return Environment.GetEnvironmentVariable("ENGINE_DB")
                ?? "Host=localhost;Port=5432;Database=engine;Username=engine;Password=engine";
        }

        public static string GetFullTableName(string tableName)
        {
            return "gdaflow." + tableName;
        }

        /// <summary>Reserves count ids for the type's table and returns the first.</summary>
        public static string GetEntitiesIds(Type type, int count)
        {
            var parameters = new Dictionary<string, object>
            {
                { "VARENTITYID", 0 }, { "VARENTITYNAME", SqlTranslator.TableName(type) }, { "VARENTITYCOUNT", count }
            };
            QueryForObject("GetMultiGeneratorId", parameters);
            return parameters["VARENTITYID"].ToString();
        }

        /// <summary>Runs the named database function with the values as named arguments, and writes the
        /// columns it returns back into the dictionary.</summary>
        public static object QueryForObject(string statement, Dictionary<string, object> parameters)
        {
            if (!statement.All(c => char.IsLetterOrDigit(c) || c == '_')) throw new ArgumentException(statement);
            var values = new Dictionary<string, object>();
            var arguments = new List<string>();
            foreach (var pair in parameters)
            {
                if (!pair.Key.All(c => char.IsLetterOrDigit(c) || c == '_')) throw new ArgumentException(pair.Key);
                arguments.Add(pair.Key + " => @p" + values.Count);
                values.Add("@p" + values.Count, pair.Value);
            }
            ExpressTable table = Run(conn => Read(conn, "SELECT * FROM " + statement + "(" + string.Join(", ", arguments) + ")", values));
            if (table.Rows.Count == 0) return null;
            for (int i = 0; i < table.Columns.Count; i++)
            {
                string key = parameters.Keys.FirstOrDefault(k => string.Equals(k, table.Columns[i].FirstObject, StringComparison.OrdinalIgnoreCase));
                if (key != null) parameters[key] = table.Rows[0][i];
            }
            return table.Rows[0][0];
        }

        /// <summary>Runs the SQL; each key of the dictionary (such as {0} or #guid#) stands in it for a value.</summary>
        public static ExpressTable QueryExpressTable(string sql, Dictionary<string, object> parameters)
        {
            Dictionary<string, object> values;
            sql = BindTokens(sql, parameters, out values);
            return Run(conn => Read(conn, sql, values));
        }

        public static void Execute(IEnumerable<SimpleObjectPair<string, Dictionary<string, object>>> commands)
        {
            Run(conn =>
            {
                foreach (var command in commands)
                {
                    Dictionary<string, object> values;
                    string sql = BindTokens(command.FirstObject, command.SecondObject, out values);
                    NonQuery(conn, sql, values);
                }
                return 0;
            });
        }

        /// <summary>Writes the list in one transaction, in order: deletes, inserts and updates.</summary>
        public static void UpdateList(IEnumerable list)
        {
            Run(conn =>
            {
                foreach (object item in list)
                {
                    var entity = item as HisEntityBase;
                    if (entity != null)
                        Save(conn, entity);
                    else if (item is IDeleteCommand)
                        ((IDeleteCommand)item).ExecuteDelete(conn);
                    else
                        throw new ArgumentException("无法保存的对象：" + item.GetType());
                }
                return 0;
            });
        }

        private static void Save(NpgsqlConnection conn, HisEntityBase entity)
        {
            string table = SqlTranslator.TableName(entity.GetType());
            string key = table + "Id";
            var values = new Dictionary<string, object> { { "@id", entity.Id } };
            if (entity.ProcessMode == ProcessMode.Delete || entity.ProcessMode == ProcessMode.Remove)
            {
                NonQuery(conn, "DELETE FROM " + table + " WHERE " + key + " = @id", values);
                return;
            }
            List<string> columns = entity.Changes.Keys.Where(k => k != "Id").ToList();
            for (int i = 0; i < columns.Count; i++)
                values.Add("@v" + i, SqlTranslator.ToDb(entity.Changes[columns[i]]));
            if (entity.ProcessMode != ProcessMode.Insert && !entity.IsOpenIdHolder)
            {
                string sets = string.Join("", columns.Select((c, i) => ", " + c + " = @v" + i));
                if (!string.IsNullOrEmpty(entity.Id) && NonQuery(conn, "UPDATE " + table + " SET " + key + " = @id" + sets + " WHERE " + key + " = @id", values) > 0)
                {
                    entity.Changes.Clear();
                    return;
                }
            }
            if (string.IsNullOrEmpty(entity.Id))
            {
                entity.Id = GetEntitiesIds(entity.GetType(), 1);
                values["@id"] = entity.Id;
            }
            NonQuery(conn, "INSERT INTO " + table + " (" + key + string.Join("", columns.Select(c => ", " + c))
                + ") VALUES (@id" + string.Join("", columns.Select((c, i) => ", @v" + i)) + ")", values);
            // The row now exists: later saves of the same object update it.
            entity.Changes.Clear();
            entity.IsOpenIdHolder = false;
            entity.ProcessMode = ProcessMode.DataState;
        }

        private static string BindTokens(string sql, Dictionary<string, object> parameters, out Dictionary<string, object> values)
        {
            values = new Dictionary<string, object>();
            foreach (var pair in parameters.OrderByDescending(p => p.Key.Length))
            {
                string name = "@t" + values.Count;
                sql = sql.Replace(pair.Key, name);
                values.Add(name, pair.Value);
            }
            return sql;
        }

        [ThreadStatic] private static NpgsqlConnection _current;

        internal static TResult Run<TResult>(Func<NpgsqlConnection, TResult> work)
        {
            if (_current != null) return work(_current);
            using (var conn = new NpgsqlConnection(GetConnectionString()))
            {
                conn.Open();
                using (NpgsqlTransaction transaction = conn.BeginTransaction())
                {
                    _current = conn;
                    try
                    {
                        TResult result = work(conn);
                        transaction.Commit();
                        return result;
                    }
                    finally
                    {
                        _current = null;
                    }
                }
            }
        }

        private static NpgsqlCommand Command(NpgsqlConnection conn, string sql, Dictionary<string, object> values)
        {
            var command = new NpgsqlCommand(sql, conn);
            foreach (var pair in values)
                command.Parameters.AddWithValue(pair.Key.TrimStart('@'), SqlTranslator.ToDb(pair.Value));
            return command;
        }

        internal static int NonQuery(NpgsqlConnection conn, string sql, Dictionary<string, object> values)
        {
            using (NpgsqlCommand command = Command(conn, sql, values))
                return command.ExecuteNonQuery();
        }

        internal static ExpressTable Read(NpgsqlConnection conn, string sql, Dictionary<string, object> values)
        {
            var table = new ExpressTable();
            using (NpgsqlCommand command = Command(conn, sql, values))
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                    table.Columns.Add(new SimpleObjectPair<string, Type> { FirstObject = reader.GetName(i), SecondObject = reader.GetFieldType(i) });
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    table.Rows.Add(row);
                }
            }
            return table;
        }
    }
}
