/*
 * Binds ExplosionItm objects to the `explosions` table through the hooks of the generic BaseRep.
 * It builds the SQL for insert, read, count, update and delete, and fills objects from reader
 * rows. All queries use the alias `OriginalTable`, which OnTranslateDomainToTableName returns for
 * every name, so text appended by the inherited AppendConditions and AppendSortingAndPaging can
 * name columns through that alias. Property names Id, Identifier, StationNo and Timestamp are
 * turned into columns and MySqlDbType values by the two translate switches, and the lifecycle
 * hooks are left empty.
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
	public class ExplosionRep : BaseRep<ExplosionItm, ExplosionItm>
	{
		/// <summary>
		/// Each constructor only forwards its arguments to BaseRep.
		/// </summary>
		public ExplosionRep() : base() { }
		public ExplosionRep(Creds cr) : base(cr) { }
		public ExplosionRep(MySqlConnection co, MySqlTransaction trans, Creds cr) : base(co, trans, cr) { }

        /// <summary>
        /// The column list omits `id`; OnAttachId puts the row's id onto the object.
        /// </summary>
        protected override MySqlCommand OnCreateInsertCommand(Creds c, ExplosionItm obj)
        {
            MySqlCommand command = new MySqlCommand("INSERT INTO `explosions` (`identifier`, `station_no`, `timestamp`) VALUES (@identifier, @station_no, @timestamp);");
            command.Parameters.Add("@identifier", MySqlDbType.Text).Value = obj.Identifier;
            command.Parameters.Add("@station_no", MySqlDbType.Text).Value = obj.StationNo;
            command.Parameters.Add("@timestamp", MySqlDbType.DateTime).Value = obj.Timestamp;
			return command;
        }

        protected override MySqlCommand OnCreateReadCommand(Creds creds, List<Expr> conditions = null, SortingOptions sorting = null, PagingOptions paging = null)
        {
            MySqlCommand command = new MySqlCommand();

            command.CommandText = @"SELECT * FROM `explosions` as `OriginalTable`;";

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
FROM `explosions` as `OriginalTable`
";

            // Clause order is conditions, then GROUP BY, then sorting and paging, as SQL demands.
            // The leading text ends in a newline so the appended conditions begin on their own
            // line.
            AppendConditions(ref command, conditions);

            command.CommandText += "GROUP BY `OriginalTable`.`id`";

            AppendSortingAndPaging(ref command, sorting, paging);

            return command;
        }

        protected override MySqlCommand OnCreateCountCommand(Creds creds, List<Expr> conditions=null)
        {
            MySqlCommand command = new MySqlCommand();

			// The grouped subquery `x` yields one row per matching id, which the outer COUNT(1)
			// counts.
			command.CommandText = @"SELECT COUNT(1) FROM (SELECT `OriginalTable`.`id` FROM `explosions` as `OriginalTable`
";

            AppendConditions(ref command, conditions);

			command.CommandText += "GROUP BY `OriginalTable`.`id`) as `x`;";

            return command;
        }

		protected override MySqlCommand OnCreateUpdateCommand(Creds c, ExplosionItm obj)
		{
			MySqlCommand command = new MySqlCommand("UPDATE `explosions` SET `identifier` = @identifier, `station_no` = @station_no, `timestamp` = @timestamp WHERE `id` = @id;");
			// The WHERE on @id needs obj.Id to hold the stored row's id. Identifier, StationNo and
			// Timestamp are all written back.
			command.Parameters.Add("@id", MySqlDbType.Int64).Value = obj.Id;
			command.Parameters.Add("@identifier", MySqlDbType.Text).Value = obj.Identifier;
			command.Parameters.Add("@station_no", MySqlDbType.Text).Value = obj.StationNo;
			command.Parameters.Add("@timestamp", MySqlDbType.DateTime).Value = obj.Timestamp;

			return command;
		}

        protected override MySqlCommand OnCreateDeleteCommand(Creds c, List<Expr> conditions = null)
        {
			MySqlCommand command = new MySqlCommand(
@"DELETE `OriginalTable` FROM `explosions` as `OriginalTable`;"
            );

            AppendConditions(ref command, conditions);

            return command;
        }

		/// <summary>
		/// Removes the row matched by obj.Id only; no condition list is appended here.
		/// </summary>
		protected override MySqlCommand OnCreateDeleteCommand(Creds c, ExplosionItm obj)
		{
			MySqlCommand command = new MySqlCommand("DELETE FROM `explosions` WHERE `id` = @id;");
			command.Parameters.Add("@id", MySqlDbType.Int64).Value = obj.Id;

			return command;
		}

		/// <summary>
		/// Fills the four properties from the current reader row by column name. Timestamp is
		/// unwrapped with Value, as Id is. OnFillObjectList reuses this, so list and single reads
		/// agree.
		/// </summary>
		protected override void OnFillObjectSingle(ref MySqlDataReader r, ref ExplosionItm obj)
		{
			obj.Id = GetLong(ref r, "id").Value;
			obj.Identifier = GetString(ref r, "identifier");
			obj.StationNo = GetString(ref r, "station_no");
			obj.Timestamp = GetTimeStamp(ref r, "timestamp").Value;
		}

        protected override void OnFillObjectList(ref MySqlDataReader r, ref ExplosionItm obj)
        {
            this.OnFillObjectSingle(ref r, ref obj);
        }

		protected override void OnAttachId(ExplosionItm obj, long id)
		{
			obj.Id = id;
		}

		protected override string OnGetIdColumnName()
		{
			return "id";
		}

		/// <summary>
		/// These six hooks get the connection and transaction but add no work for this type.
		/// </summary>
		protected override void OnInserting(MySqlConnection con, MySqlTransaction trans, Creds c, ExplosionItm obj, EChildProcessingType processingType)
		{
			
		}

		protected override void OnInsert(MySqlConnection con, MySqlTransaction trans, Creds c, ExplosionItm obj, EChildProcessingType processingType)
		{
			
		}

		protected override void OnRead(MySqlConnection con, MySqlTransaction trans, Creds c, ExplosionItm obj, EChildProcessingType processingType)
		{
			
		}

		protected override void OnUpdating(MySqlConnection con, MySqlTransaction trans, Creds c, ExplosionItm obj, EChildProcessingType processingType)
		{
			
		}

		protected override void OnUpdate(MySqlConnection con, MySqlTransaction trans, Creds c, ExplosionItm obj, EChildProcessingType processingType)
		{
			
		}

		protected override void OnDelete(MySqlConnection con, MySqlTransaction trans, Creds c, ExplosionItm obj, EChildProcessingType processingType)
		{
			
		}

        /// <summary>
        /// Maps a domain property name to its column, for example "Timestamp" to "timestamp". Any
        /// other name throws NotImplementedException with a message that includes the name.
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
        /// Returns the parameter type for each name handled by OnTranslateDomainToDbName. Both
        /// switches cover the same four names, so an unknown name throws in either.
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
        /// Only a default branch exists, so any property resolves to the `OriginalTable` alias.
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
        /// Keeps the items of collection, in their order, whose Id is (contains=true) or is not
        /// (false) among the Ids of searchedItems. With ids 4,5,6 and searched id 6, true gives [6]
        /// and false gives [4,5].
        /// </summary>
        protected override List<ExplosionItm> OnSearchSubset(List<ExplosionItm> collection, List<ExplosionItm> searchedItems, bool contains)
        {
            if (contains)
				return collection.Where(itm => searchedItems.Select(x => x.Id).Contains(itm.Id)).ToList();
			else
                return collection.Where(itm => !searchedItems.Select(x => x.Id).Contains(itm.Id)).ToList();
        }
	}
}
