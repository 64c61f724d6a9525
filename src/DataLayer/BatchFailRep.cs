/*
 * Maps BatchFailItm objects to the `batch_failures` table for the generic BaseRep. It supplies the
 * SQL text and parameter bindings for insert, read, count, update and delete, plus the mapping
 * from reader rows to objects. Every query aliases the table as `OriginalTable`, and
 * OnTranslateDomainToTableName returns that alias for any name, so the text added by the inherited
 * AppendConditions and AppendSortingAndPaging can refer to columns through it. The two translate
 * methods turn the property names Id, Identifier, StationNo and Timestamp into column names and
 * MySqlDbType values. The lifecycle hooks are empty, so no other records are touched around an
 * operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Commons.DataLayer;
using Commons.Domain.Data;
using MySql.Data.MySqlClient;
using Commons.DAL;
using calsaza.NET.Domain;

namespace calsaza.NET.DataLayer
{
	public class BatchFailRep : BaseRep<BatchFailItm, BatchFailItm>
	{
		/// <summary>
		/// The three constructors only pass their arguments on to BaseRep.
		/// </summary>
		public BatchFailRep() : base() { }
		public BatchFailRep(Creds cr) : base(cr) { }
		public BatchFailRep(MySqlConnection co, MySqlTransaction trans, Creds cr) : base(co, trans, cr) { }

        /// <summary>
        /// Leaves `id` out of the column list; the row's id reaches the object through OnAttachId
        /// instead.
        /// </summary>
        protected override MySqlCommand OnCreateInsertCommand(Creds c, BatchFailItm obj)
        {
            MySqlCommand command = new MySqlCommand("INSERT INTO `batch_failures` (`identifier`, `station_no`, `timestamp`) VALUES (@identifier, @station_no, @timestamp);");
            command.Parameters.Add("@identifier", MySqlDbType.Text).Value = obj.Identifier;
            command.Parameters.Add("@station_no", MySqlDbType.Text).Value = obj.StationNo;
            command.Parameters.Add("@timestamp", MySqlDbType.DateTime).Value = obj.Timestamp;
			return command;
        }

        protected override MySqlCommand OnCreateReadCommand(Creds creds, List<Expr> conditions = null, SortingOptions sorting = null, PagingOptions paging = null)
        {
            MySqlCommand command = new MySqlCommand();

            command.CommandText = @"SELECT * FROM `batch_failures` as `OriginalTable`;";

            AppendConditions(ref command, conditions);
            AppendSortingAndPaging(ref command, sorting, paging);

            return command;
        }

        protected override MySqlCommand OnCreateReadAllCommand(Creds creds, List<Expr> conditions = null, SortingOptions sorting = null, PagingOptions paging = null)
        {
            MySqlCommand command = new MySqlCommand();

            command.CommandText = @"
SELECT
	`OriginalTable`.*
FROM `batch_failures` as `OriginalTable`
";

            // Conditions go before GROUP BY, and sorting and paging after it, matching the clause
            // order SQL requires. The query text ends with a newline, so the appended conditions
            // start on a fresh line.
            AppendConditions(ref command, conditions);

            command.CommandText += "GROUP BY `OriginalTable`.`id`";

            AppendSortingAndPaging(ref command, sorting, paging);

            return command;
        }

        protected override MySqlCommand OnCreateCountCommand(Creds creds, List<Expr> conditions=null)
        {
            MySqlCommand command = new MySqlCommand();

			// Grouping by id inside the subquery `x` makes COUNT(1) count one row per distinct id
			// that passes the conditions.
			command.CommandText = @"SELECT COUNT(1) FROM (SELECT `OriginalTable`.`id` FROM `batch_failures` as `OriginalTable`
";

            AppendConditions(ref command, conditions);

			command.CommandText += "GROUP BY `OriginalTable`.`id`) as `x`;";

            return command;
        }

		protected override MySqlCommand OnCreateUpdateCommand(Creds c, BatchFailItm obj)
		{
			MySqlCommand command = new MySqlCommand("UPDATE `batch_failures` SET `identifier` = @identifier, `station_no` = @station_no, `timestamp` = @timestamp WHERE `id` = @id;");
			// @id picks the row to change, so obj.Id must already hold the stored row's id. All
			// three other columns are overwritten, even if unchanged.
			command.Parameters.Add("@id", MySqlDbType.Int64).Value = obj.Id;
			command.Parameters.Add("@identifier", MySqlDbType.Text).Value = obj.Identifier;
			command.Parameters.Add("@station_no", MySqlDbType.Text).Value = obj.StationNo;
			command.Parameters.Add("@timestamp", MySqlDbType.DateTime).Value = obj.Timestamp;

			return command;
		}

        protected override MySqlCommand OnCreateDeleteCommand(Creds c, List<Expr> conditions = null)
        {
			MySqlCommand command = new MySqlCommand(
@"DELETE `OriginalTable` FROM `batch_failures` as `OriginalTable`;"
            );

            AppendConditions(ref command, conditions);

            return command;
        }

		/// <summary>
		/// Deletes by obj.Id alone, without the condition list used by the other overload.
		/// </summary>
		protected override MySqlCommand OnCreateDeleteCommand(Creds c, BatchFailItm obj)
		{
			MySqlCommand command = new MySqlCommand("DELETE FROM `batch_failures` WHERE `id` = @id;");
			command.Parameters.Add("@id", MySqlDbType.Int64).Value = obj.Id;

			return command;
		}

		/// <summary>
		/// Reads the four columns by name from the current reader row. OnFillObjectList calls this
		/// too, so single and list reads map rows the same way.
		/// </summary>
		protected override void OnFillObjectSingle(ref MySqlDataReader r, ref BatchFailItm obj)
		{
			obj.Id = GetLong(ref r, "id").Value;
			obj.Identifier = GetString(ref r, "identifier");
			obj.StationNo = GetString(ref r, "station_no");
			obj.Timestamp = GetTimeStamp(ref r, "timestamp");
		}

        protected override void OnFillObjectList(ref MySqlDataReader r, ref BatchFailItm obj)
        {
            this.OnFillObjectSingle(ref r, ref obj);
        }

		protected override void OnAttachId(BatchFailItm obj, long id)
		{
			obj.Id = id;
		}

		protected override string OnGetIdColumnName()
		{
			return "id";
		}

		/// <summary>
		/// These six hooks receive the open connection and transaction but do nothing for this
		/// type.
		/// </summary>
		protected override void OnInserting(MySqlConnection con, MySqlTransaction trans, Creds c, BatchFailItm obj, EChildProcessingType processingType)
		{
			
		}

		protected override void OnInsert(MySqlConnection con, MySqlTransaction trans, Creds c, BatchFailItm obj, EChildProcessingType processingType)
		{
			
		}

		protected override void OnRead(MySqlConnection con, MySqlTransaction trans, Creds c, BatchFailItm obj, EChildProcessingType processingType)
		{
			
		}

		protected override void OnUpdating(MySqlConnection con, MySqlTransaction trans, Creds c, BatchFailItm obj, EChildProcessingType processingType)
		{
			
		}

		protected override void OnUpdate(MySqlConnection con, MySqlTransaction trans, Creds c, BatchFailItm obj, EChildProcessingType processingType)
		{
			
		}

		protected override void OnDelete(MySqlConnection con, MySqlTransaction trans, Creds c, BatchFailItm obj, EChildProcessingType processingType)
		{
			
		}

        /// <summary>
        /// Turns a domain property name into its column: for example, "StationNo" gives
        /// "station_no", while any name outside the four cases throws NotImplementedException with
        /// a message naming it.
        /// </summary>
        protected override string OnTranslateDomainToDbName(string domainName)
        {
            switch(domainName)
            {
				case "Id":
					return "id";
				case "Identifier":
					return "identifier";
				case "StationNo":
					return "station_no";
				case "Timestamp":
					return "timestamp";
				default:
                    throw new NotImplementedException(
                        "Nelze určit jméno db sloupce '" + domainName + "' ve funkci OnTranslateDomainToDbName.");
            }
        }

        /// <summary>
        /// Gives the parameter type for each column of OnTranslateDomainToDbName. Both switches
        /// list the same four names, so a name unknown to one also throws in the other.
        /// </summary>
        protected override MySqlDbType OnTranslateDomainToDbType(string domainName)
        {
            switch(domainName)
            {
				case "Id":
					return MySqlDbType.Int64;
				case "Identifier":
					return MySqlDbType.Text;
				case "StationNo":
					return MySqlDbType.Text;
				case "Timestamp":
					return MySqlDbType.DateTime;
                default:
                    throw new NotImplementedException(
                        "Nelze určit typ db sloupce '" + domainName + "' ve funkci OnTranslateDomainToDbType."
                        );
            }
        }

        /// <summary>
        /// Has only a default branch, so every property maps to the `OriginalTable` alias used by
        /// all queries here.
        /// </summary>
        protected override string OnTranslateDomainToTableName(string domainName)
        {
            switch(domainName)
            {
                default:
                    return "OriginalTable";
            }
        }

        /// <summary>
        /// Filters collection by whether each item's Id occurs among the Ids of searchedItems,
        /// keeping collection order. For collection ids 1,2,3 and searched id 2, contains=true
        /// gives [2] and false gives [1,3]. The searched ids are re-scanned for every item.
        /// </summary>
        protected override List<BatchFailItm> OnSearchSubset(List<BatchFailItm> collection, List<BatchFailItm> searchedItems, bool contains)
        {
            if (contains)
				return collection.Where(itm => searchedItems.Select(x => x.Id).Contains(itm.Id)).ToList();
			else
                return collection.Where(itm => !searchedItems.Select(x => x.Id).Contains(itm.Id)).ToList();
        }
	}
}
