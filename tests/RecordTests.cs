/*
 * Checks, against the live database, that a tank which heats until destroyed writes exactly one
 * spoiled-batch row and one explosion row, and that both repositories pass the same insert, read,
 * list, count, update and delete routine. Each test takes a fresh GUID as Identifier and filters
 * every query by it, so rows left by earlier runs never change the counts. All tests share the
 * static creds.
 */
using Commons.DAL;
using Commons.DataLayer;
using Commons.Domain.Data;
using calsaza.NET.DataLayer;
using calsaza.NET.Domain;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static calsaza.NET.Tests.Station;

namespace calsaza.NET.Tests
{
    /// <summary>
    /// Spoiled batches and explosions in the MariaDB database that db/schema.sql sets up, reached
    /// through the connection string of App.config.
    /// </summary>
    public class RecordTests
    {
        /// <summary>
        /// Built once for the class; if App.config lacks the "calsaza" entry, the indexer gives
        /// null and the type initializer throws before any test runs.
        /// </summary>
        static readonly Creds creds = new Creds(ConfigurationManager.ConnectionStrings["calsaza"].ConnectionString, 1, typeof(Role));

        /// <summary>
        /// Scopes a query to the rows of one run, since each test stores its GUID in Identifier.
        /// </summary>
        static List<Expr> Of(string identifier) => new List<Expr> { new Expr("Identifier", "=", identifier) };

        [Fact]
        public void TankRecordsOneSpoiledBatchAndOneExplosion()
        {
            // The assertions below find the tank's records by this value as Identifier.
            string teacher = Guid.NewGuid().ToString();
            var tank = NewTank(NewController());
            tank.Teacher = teacher;
            Click(tank, MouseButtons.Middle, FillingValveX, FillingValveY);
            Run(tank, 60);
            Click(tank, MouseButtons.Middle, FillingValveX, FillingValveY);
            // As MouseOperatesAndBreaksParts shows, a middle click on the vessel switches heating
            // on.
            Click(tank, MouseButtons.Middle, VesselX, VesselY);
            // The loop stops at 5000 steps, so a tank that never explodes fails the asserts
            // instead of hanging.
            for (int i = 0; i < 5000 && !tank.TankDestroyed; i++) tank.Run();
            tank.Run();

            Assert.True(tank.BatchDestroyed);
            Assert.True(tank.TankDestroyed);
            var batch = new BatchFailRep(creds).Read(Of(teacher));
            Assert.Equal("?", batch.StationNo);
            // The extra Run after the loop steps past destruction, so a count of 1 shows the
            // failure is not recorded again.
            Assert.Equal(1, new BatchFailRep(creds).Count(Of(teacher)));
            Assert.Equal(1, new ExplosionRep(creds).Count(Of(teacher)));
        }

        /// <summary>
        /// Insert, read, list with a condition, sorting and paging, count, update and delete, by
        /// item and by condition, on one repository.
        /// </summary>
        static void KeepsRecords<T>(BaseRep<T, T> rep, Func<string, string, T> make, Func<T, long> id, Func<T, string> station, Action<T, string> setStation) where T : class, new()
        {
            string teacher = Guid.NewGuid().ToString();
            // Inserted as 2, 1, 3 so that insertion order differs from sort order.
            var items = new[] { "2", "1", "3" }.Select(no => make(teacher, no)).ToList();
            items.ForEach(item => rep.Insert(item));
            // Insert writes the generated id back into the item itself.
            Assert.True(id(items[0]) > 0);

            var read = rep.Read(new List<Expr> { new Expr("Id", "=", id(items[1])) });
            Assert.Equal("1", station(read));
            // Read gives null when no row matches.
            Assert.Null(rep.Read(new List<Expr> { new Expr("Identifier", "=", "nobody " + teacher) }));

            // Descending order is 3, 2, 1; with two per page, page 1 holds only "1", so pages
            // count from 0.
            var page = rep.ReadAll(Of(teacher), new SortingOptions { DomainName = "StationNo", Descending = true }, new PagingOptions { Page = 1, PageSize = 2 });
            Assert.Equal(new[] { "1" }, page.Select(station));
            Assert.Equal(3, rep.Count(Of(teacher)));

            setStation(read, "7");
            rep.Update(read);
            // Station 1 became 7, so ascending order is now 2, 3, 7.
            Assert.Equal(new[] { "2", "3", "7" }, rep.ReadAll(Of(teacher), new SortingOptions { DomainName = "StationNo" }).Select(station));

            rep.Delete(read);
            Assert.Equal(2, rep.Count(Of(teacher)));
            // Deleting by condition returns the number of rows removed.
            Assert.Equal(1, rep.Delete(new List<Expr> { new Expr("Identifier", "=", teacher), new Expr("StationNo", "=", "2") }));
            Assert.Equal(new[] { "3" }, rep.ReadAll(Of(teacher)).Select(station));
        }

        [Fact]
        public void RepositoriesKeepTheRecords()
        {
            // The lambdas adapt each item type to the shared routine.
            KeepsRecords(new BatchFailRep(creds), (t, no) => new BatchFailItm { Identifier = t, StationNo = no, Timestamp = DateTime.Now }, i => i.Id, i => i.StationNo, (i, no) => i.StationNo = no);
            KeepsRecords(new ExplosionRep(creds), (t, no) => new ExplosionItm { Identifier = t, StationNo = no, Timestamp = DateTime.Now }, i => i.Id, i => i.StationNo, (i, no) => i.StationNo = no);
        }
    }
}
