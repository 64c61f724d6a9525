/*
 * Runs a repository's reads and writes against MySQL, while abstract hooks in a subclass build the
 * SQL and map rows to objects. Each public call passes a lambda to Execute, which uses either the
 * shared connection and transaction or a connection it opens itself. Prepare then binds the hook's
 * command to that connection. Insert, Read, Update and single-object Delete also call hooks on the
 * same connection and transaction, so their extra work joins the same transaction. Command hooks
 * use AppendConditions before AppendSortingAndPaging, since each adds its clause at the end of the
 * text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Commons.DAL;
using Commons.Domain.Data;
using MySql.Data.MySqlClient;

namespace Commons.DataLayer
{
    /// <summary>
    /// Runs the SQL that a repository builds. Made with Creds it opens its own connection from the
    /// connection string for each call; made with a connection and a transaction it uses those.
    /// T is the item read singly, TList the item read in lists.
    /// </summary>
    public abstract class BaseRep<T, TList> where T : class, new() where TList : new()
    {
        /// <summary>
        /// Execute reads its ConnectionString only when no connection was given; the hooks receive
        /// it in every case.
        /// </summary>
        protected Creds creds;
        /// <summary>
        /// When set, every call runs on this connection and on transaction, and the repository
        /// never opens or closes it.
        /// </summary>
        protected MySqlConnection connection;
        protected MySqlTransaction transaction;

        protected BaseRep() { }

        protected BaseRep(Creds cr)
        {
            creds = cr;
        }

        protected BaseRep(MySqlConnection co, MySqlTransaction trans, Creds cr)
        {
            connection = co;
            transaction = trans;
            creds = cr;
        }

        public void Insert(T obj, EChildProcessingType processingType = EChildProcessingType.None)
        {
            // The order matters: OnInserting runs before the row exists, OnAttachId stores
            // LastInsertedId on obj, so OnInsert already sees the new id. The lambda returns 0
            // only because Execute needs a result.
            Execute((con, trans) =>
            {
                OnInserting(con, trans, creds, obj, processingType);
                MySqlCommand command = Prepare(OnCreateInsertCommand(creds, obj), con, trans);
                command.ExecuteNonQuery();
                OnAttachId(obj, command.LastInsertedId);
                OnInsert(con, trans, creds, obj, processingType);
                return 0;
            });
        }

        /// <summary>
        /// The first item that meets the conditions, or null.
        /// </summary>
        public T Read(List<Expr> conditions = null, EChildProcessingType processingType = EChildProcessingType.None)
        {
            return Execute((con, trans) =>
            {
                T obj = null;
                // Only the first row is used; any further rows are left unread.
                using (MySqlDataReader r = Prepare(OnCreateReadCommand(creds, conditions), con, trans).ExecuteReader())
                {
                    MySqlDataReader reader = r;
                    if (reader.Read())
                    {
                        obj = new T();
                        OnFillObjectSingle(ref reader, ref obj);
                    }
                }
                // OnRead runs after the reader is disposed, because a MySqlConnection allows only
                // one open data reader, so a hook running its own commands would fail while it is
                // open. With no row, no hook runs and null is returned.
                if (obj != null) OnRead(con, trans, creds, obj, processingType);
                return obj;
            });
        }

        public List<TList> ReadAll(List<Expr> conditions = null, SortingOptions sorting = null, PagingOptions paging = null)
        {
            // Rows are turned into TList items through OnFillObjectList, and no OnRead hook runs
            // for them; an empty result gives an empty list, never null.
            return Execute((con, trans) =>
            {
                List<TList> list = new List<TList>();
                using (MySqlDataReader r = Prepare(OnCreateReadAllCommand(creds, conditions, sorting, paging), con, trans).ExecuteReader())
                {
                    MySqlDataReader reader = r;
                    while (reader.Read())
                    {
                        TList obj = new TList();
                        OnFillObjectList(ref reader, ref obj);
                        list.Add(obj);
                    }
                }
                return list;
            });
        }

        public long Count(List<Expr> conditions = null)
        {
            // ExecuteScalar gives the first column of the first row, and Convert.ToInt64 turns a
            // null result into 0.
            return Execute((con, trans) => Convert.ToInt64(Prepare(OnCreateCountCommand(creds, conditions), con, trans).ExecuteScalar()));
        }

        public void Update(T obj, EChildProcessingType processingType = EChildProcessingType.None)
        {
            Execute((con, trans) =>
            {
                // OnUpdating runs before the UPDATE and OnUpdate after it, both on the same
                // connection and transaction.
                OnUpdating(con, trans, creds, obj, processingType);
                Prepare(OnCreateUpdateCommand(creds, obj), con, trans).ExecuteNonQuery();
                OnUpdate(con, trans, creds, obj, processingType);
                return 0;
            });
        }

        public void Delete(T obj, EChildProcessingType processingType = EChildProcessingType.None)
        {
            Execute((con, trans) =>
            {
                // OnDelete runs before the DELETE, while the row still exists; the affected count
                // goes back to Execute but this overload discards it.
                OnDelete(con, trans, creds, obj, processingType);
                return Prepare(OnCreateDeleteCommand(creds, obj), con, trans).ExecuteNonQuery();
            });
        }

        /// <summary>
        /// Deletes every row that meets the conditions and returns how many went.
        /// </summary>
        public int Delete(List<Expr> conditions)
        {
            return Execute((con, trans) => Prepare(OnCreateDeleteCommand(creds, conditions), con, trans).ExecuteNonQuery());
        }

        public List<TList> SearchSubset(List<TList> collection, List<TList> searchedItems, bool contains)
        {
            return OnSearchSubset(collection, searchedItems, contains);
        }

        private TResult Execute<TResult>(Func<MySqlConnection, MySqlTransaction, TResult> work)
        {
            // With a shared connection the work runs on it as it is, and the caller owns opening,
            // committing and closing it. Otherwise a new connection is opened from creds with a
            // null transaction, and it is disposed when the work returns or throws.
            if (connection != null) return work(connection, transaction);
            using (MySqlConnection con = new MySqlConnection(creds.ConnectionString))
            {
                con.Open();
                return work(con, null);
            }
        }

        private static MySqlCommand Prepare(MySqlCommand command, MySqlConnection con, MySqlTransaction trans)
        {
            // Any connection or transaction the hook set on the command is replaced, so every
            // command runs where the current call runs.
            command.Connection = con;
            command.Transaction = trans;
            return command;
        }

        /// <summary>
        /// Adds a clause to the command text, before its closing ';' where it has one.
        /// </summary>
        private static void AppendClause(MySqlCommand command, string clause)
        {
            // TrimEnd drops the newline left by an earlier call, so clauses join in the order they
            // are added. For example, appending " LIMIT 5" turns "SELECT * FROM t;" into "SELECT *
            // FROM t LIMIT 5;", and turns "SELECT * FROM t" into "SELECT * FROM t LIMIT 5"
            // followed by a newline.
            string text = command.CommandText.TrimEnd();
            bool closed = text.EndsWith(";");
            if (closed) text = text.Substring(0, text.Length - 1);
            command.CommandText = text + clause + (closed ? ";" : "\n");
        }

        /// <summary>
        /// Adds a WHERE clause that joins the conditions by AND; each value goes in as a parameter.
        /// </summary>
        protected void AppendConditions(ref MySqlCommand command, List<Expr> conditions)
        {
            // Null or empty conditions leave the command text unchanged.
            if (conditions == null || conditions.Count == 0) return;
            StringBuilder sb = new StringBuilder(" WHERE ");
            for (int i = 0; i < conditions.Count; i++)
            {
                Expr e = conditions[i];
                // Parameter names follow the position in the list. Two conditions on the same
                // domain name therefore get @condition0 and @condition1 and do not collide, giving
                // text such as " WHERE `a`.`b` = @condition0 AND `a`.`b` = @condition1". The
                // operator is written in as given; only the value becomes a parameter, typed by
                // OnTranslateDomainToDbType.
                string parameter = "@condition" + i;
                if (i > 0) sb.Append(" AND ");
                sb.Append(ColumnOf(e.DomainName)).Append(' ').Append(e.Operator).Append(' ').Append(parameter);
                command.Parameters.Add(parameter, OnTranslateDomainToDbType(e.DomainName)).Value = e.Value;
            }
            AppendClause(command, sb.ToString());
        }

        protected void AppendSortingAndPaging(ref MySqlCommand command, SortingOptions sorting, PagingOptions paging)
        {
            // ORDER BY is always placed before LIMIT, as SQL requires. Sorting alone adds only
            // ORDER BY, paging alone only LIMIT, and neither leaves the command as it is.
            string clause = "";
            if (sorting != null)
                clause += " ORDER BY " + ColumnOf(sorting.DomainName) + (sorting.Descending ? " DESC" : " ASC");
            if (paging != null)
            {
                clause += " LIMIT @pagingOffset, @pagingCount";
                // Pages count from 0: Page 2 with PageSize 20 gives offset 40, so LIMIT 40, 20
                // returns rows 41 to 60.
                command.Parameters.AddWithValue("@pagingOffset", paging.Page * paging.PageSize);
                command.Parameters.AddWithValue("@pagingCount", paging.PageSize);
            }
            if (clause != "") AppendClause(command, clause);
        }

        private string ColumnOf(string domainName)
        {
            // Both names come from the hooks and are wrapped in backticks, so table x and column y
            // give `x`.`y`.
            return "`" + OnTranslateDomainToTableName(domainName) + "`.`" + OnTranslateDomainToDbName(domainName) + "`";
        }

        protected long? GetLong(ref MySqlDataReader r, string column)
        {
            // GetOrdinal finds the column by name. Convert.ToInt64 accepts any numeric column
            // type, and a NULL comes back as null instead of throwing.
            int i = r.GetOrdinal(column);
            return r.IsDBNull(i) ? (long?)null : Convert.ToInt64(r.GetValue(i));
        }

        protected string GetString(ref MySqlDataReader r, string column)
        {
            int i = r.GetOrdinal(column);
            // A NULL maps to null here as well, and in GetTimeStamp below.
            return r.IsDBNull(i) ? null : r.GetString(i);
        }

        protected DateTime? GetTimeStamp(ref MySqlDataReader r, string column)
        {
            int i = r.GetOrdinal(column);
            return r.IsDBNull(i) ? (DateTime?)null : r.GetDateTime(i);
        }

        /// <summary>
        /// These are the hooks a subclass implements. The command builders return commands that
        /// Prepare then binds, and the fill hooks copy the reader's current row into an object. The
        /// translate hooks map a domain property name to its table, its column and its parameter
        /// type, for ColumnOf and AppendConditions.
        /// </summary>
        protected abstract MySqlCommand OnCreateInsertCommand(Creds c, T obj);
        protected abstract MySqlCommand OnCreateReadCommand(Creds creds, List<Expr> conditions = null, SortingOptions sorting = null, PagingOptions paging = null);
        protected abstract MySqlCommand OnCreateReadAllCommand(Creds creds, List<Expr> conditions = null, SortingOptions sorting = null, PagingOptions paging = null);
        protected abstract MySqlCommand OnCreateCountCommand(Creds creds, List<Expr> conditions = null);
        protected abstract MySqlCommand OnCreateUpdateCommand(Creds c, T obj);
        protected abstract MySqlCommand OnCreateDeleteCommand(Creds c, List<Expr> conditions = null);
        protected abstract MySqlCommand OnCreateDeleteCommand(Creds c, T obj);
        protected abstract void OnFillObjectSingle(ref MySqlDataReader r, ref T obj);
        protected abstract void OnFillObjectList(ref MySqlDataReader r, ref TList obj);
        protected abstract void OnAttachId(T obj, long id);
        protected abstract string OnGetIdColumnName();
        protected abstract void OnInserting(MySqlConnection con, MySqlTransaction trans, Creds c, T obj, EChildProcessingType processingType);
        protected abstract void OnInsert(MySqlConnection con, MySqlTransaction trans, Creds c, T obj, EChildProcessingType processingType);
        protected abstract void OnRead(MySqlConnection con, MySqlTransaction trans, Creds c, T obj, EChildProcessingType processingType);
        protected abstract void OnUpdating(MySqlConnection con, MySqlTransaction trans, Creds c, T obj, EChildProcessingType processingType);
        protected abstract void OnUpdate(MySqlConnection con, MySqlTransaction trans, Creds c, T obj, EChildProcessingType processingType);
        protected abstract void OnDelete(MySqlConnection con, MySqlTransaction trans, Creds c, T obj, EChildProcessingType processingType);
        protected abstract string OnTranslateDomainToDbName(string domainName);
        protected abstract MySqlDbType OnTranslateDomainToDbType(string domainName);
        protected abstract string OnTranslateDomainToTableName(string domainName);
        protected abstract List<TList> OnSearchSubset(List<TList> collection, List<TList> searchedItems, bool contains);
    }
}
