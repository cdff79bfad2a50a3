/*
 * Runs DebitoreCalculator.Recalculate through ChangeBalanceStored against a TdsServer built from
 * schema.sql, then checks what lands in ent_ChangeBalance, in ent_Agreement and in the per-day XML
 * folder. Each test seeds a contact and an agreement with AddAgreement, bulk-loads its source
 * changes into deb_ShortBalance, recalculates from the first day and reads the agreement's rows
 * back with Select. The tests share one database, so each uses its own agreement ids. The static
 * constructor clears the XML folder before starting the server, so the single-file checks see only
 * this run's output. The last tests cover the stored value parsers and SqlBulkCopyHelper directly.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SqlServerStandIn;
using Xunit;

namespace ChangeBalances.Tests
{
    /// <summary>
    /// Recalculate and the stored procedures against the SQL Server stand-in, started here on the
    /// port of App.config. Each test works on agreements of its own.
    /// </summary>
    public class StoredTests
    {
        static readonly string ConnectionString = ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString;
        static readonly DateTime Day1 = new DateTime(2024, 5, 1);

        static StoredTests()
        {
            if (Directory.Exists("ChangeBalanceXml"))
                Directory.Delete("ChangeBalanceXml", true);
            // The port is the last comma-separated part of the connection string's DataSource, so
            // a DataSource ending in ,1433 gives 1433; int.Parse throws if that part is not a
            // number.
            new TdsServer(Database.Load("schema.sql", null)).Start(new SqlConnectionStringBuilder(ConnectionString).DataSource.Split(',').Select(int.Parse).Last());
        }

        /// <summary>
        /// The property names of Contact and ShortBalance match the columns of ent_Contacts and
        /// deb_ShortBalance they are bulk-loaded into.
        /// </summary>
        public class Contact
        {
            public int id_contact { get; set; }
            public int? parentHolding_id { get; set; }
        }

        public class ShortBalance
        {
            public int agreement_id { get; set; }
            public DateTime date { get; set; }
            public int ChangeBalanceType { get; set; }
            public decimal changeSum { get; set; }
            public decimal balance { get; set; }
            public string entityKey { get; set; }
            public int? entityType_id { get; set; }
            public Guid? entity_guid { get; set; }
            public string DebitoreDocumentKey { get; set; }
            public DateTime DebitoreDocumentDate { get; set; }
        }

        /// <summary>
        /// Each agreement gets a contact with the same id, so contactId equals id, and
        /// parentHolding points at another contact's id. The agreement row goes in through a
        /// DataTable, since no class models it.
        /// </summary>
        static void AddAgreement(int id, bool isDocumentAccounting, int? parentHolding = null)
        {
            var helper = new SqlBulkCopyHelper(ConnectionString);
            helper.Run(new[] { new Contact { id_contact = id, parentHolding_id = parentHolding } }, "ent_Contacts");
            var agreements = new DataTable();
            agreements.Columns.Add("id", typeof(int));
            agreements.Columns.Add("contactId", typeof(int));
            agreements.Columns.Add("isDocumentAccounting", typeof(bool));
            agreements.Rows.Add(id, id, isDocumentAccounting);
            helper.RunFromDataTable(agreements, "ent_Agreement");
        }

        /// <summary>
        /// entityType_id is fixed at 1 and DebitoreDocumentKey is doc- plus the key; day 1 maps to
        /// Day1.
        /// </summary>
        static ShortBalance Change(int agreement, int day, ChangeBalanceTypeCode type, decimal sum, Guid guid, string key)
        {
            return new ShortBalance { agreement_id = agreement, date = Day1.AddDays(day - 1), ChangeBalanceType = (int)type, changeSum = sum, entityKey = key, entityType_id = 1, entity_guid = guid, DebitoreDocumentKey = "doc-" + key, DebitoreDocumentDate = Day1.AddDays(day - 1) };
        }

        /// <summary>
        /// Loads the whole table and filters it in memory, so the column must hold a non-null int
        /// or the cast throws.
        /// </summary>
        static DataRow[] Select(string table, string column, int value)
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                var result = new DataTable();
                result.Load(new SqlCommand("select * from " + table, connection).ExecuteReader());
                return result.Rows.Cast<DataRow>().Where(el => (int)el[column] == value).ToArray();
            }
        }

        static DataRow[] Recalculate(int agreement, params ShortBalance[] changes)
        {
            // The source rows must be in deb_ShortBalance before Recalculate reads them for the
            // agreement.
            new SqlBulkCopyHelper(ConnectionString).Run(changes, "deb_ShortBalance");
            DebitoreCalculator.Recalculate(Day1, agreement, new ChangeBalanceStored(agreement));
            return Select("ent_ChangeBalance", "agreement_id", agreement);
        }

        [Fact]
        public void PerItemAgreementIsSavedToTableAndXml()
        {
            Guid delivery1 = Guid.NewGuid(), delivery2 = Guid.NewGuid();
            AddAgreement(201, false);
            var rows = Recalculate(201,
                Change(201, 1, ChangeBalanceTypeCode.Delivery, -100, delivery1, "D1"),
                Change(201, 2, ChangeBalanceTypeCode.Delivery, -50, delivery2, "D2"),
                Change(201, 3, ChangeBalanceTypeCode.Payment, 120, Guid.NewGuid(), "P1"));

            // These are the same numbers as the in-memory per-item case: an Init row (6), two
            // deliveries (1) and two settlements (2).
            Assert.Equal(new[] { 6, 1, 1, 2, 2 }, rows.Select(el => (int)el["changeBalanceType_id"]));
            Assert.Equal(new[] { 0m, -100m, -50m, 100m, 20m }, rows.Select(el => (decimal)el["changeSum"]));
            Assert.Equal(new[] { 0m, -100m, -150m, -50m, -30m }, rows.Select(el => (decimal)el["balance"]));
            Assert.Equal(new[] { 0m, -100m, -50m, 0m, -30m }, rows.Select(el => (decimal)el["deliveryBalance"]));
            Assert.Equal(delivery2, rows[4]["entity_guid"]);
            Assert.Equal(DebitoreCalculator.MaxDateCompensation, rows[4]["dateCompensation"]);
            Assert.Equal(false, Select("ent_Agreement", "id", 201).Single()["isRealDocAccounting"]);

            // The XML goes into ChangeBalanceXml under today's date as yyyy-MM-dd, with a name
            // starting with the agreement id and two underscores; Single requires exactly one such
            // file.
            string file = Directory.GetFiles(Path.Combine("ChangeBalanceXml", DateTime.Now.ToString("yyyy-MM-dd")), "201__*.xml").Single();
            var xml = new DataSet();
            xml.ReadXml(file);
            // DataSet.ReadXml without a schema reads every value as a string, hence the
            // decimal.Parse.
            Assert.Equal(new[] { 0m, -100m, -50m, 100m, 20m }, xml.Tables[0].Rows.Cast<DataRow>().Select(el => decimal.Parse((string)el["changeSum"])));
        }

        [Fact]
        public void FailedSaveFailsTheRecalculation()
        {
            AddAgreement(208, false);
            // A file where the day's XML folder belongs stops the XML write, and with it the save.
            string folder = Path.Combine("ChangeBalanceXml", DateTime.Now.ToString("yyyy-MM-dd"));
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory("ChangeBalanceXml");
            // The folder path is cleared first and a file is created in its place; WriteAllText
            // needs the parent folder to exist.
            File.WriteAllText(folder, "");
            try
            {
                Assert.Throws<IOException>(() => Recalculate(208, Change(208, 1, ChangeBalanceTypeCode.Delivery, -100, Guid.NewGuid(), "D1")));
            }
            finally
            {
                // The file is removed even when the assertion fails, so later tests can write
                // their XML.
                File.Delete(folder);
            }
            // No rows for 208 means the table write did not persist once the XML write failed.
            Assert.Empty(Select("ent_ChangeBalance", "agreement_id", 208));
        }

        [Fact]
        public void LaterRecalculationContinuesFromSavedRows()
        {
            AddAgreement(205, false);
            Recalculate(205, Change(205, 1, ChangeBalanceTypeCode.Delivery, -100, Guid.NewGuid(), "D1"));
            // The first run has saved Init and D1. A payment on day 3 is added, and the
            // recalculation starts from that day, so the earlier rows stay and only the payment is
            // appended (-100 + 40 = -60).
            new SqlBulkCopyHelper(ConnectionString).Run(new[] { Change(205, 3, ChangeBalanceTypeCode.Payment, 40, Guid.NewGuid(), "P1") }, "deb_ShortBalance");

            DebitoreCalculator.Recalculate(Day1.AddDays(2), 205, new ChangeBalanceStored(205));

            var rows = Select("ent_ChangeBalance", "agreement_id", 205);
            Assert.Equal(new[] { 0m, -100m, 40m }, rows.Select(el => (decimal)el["changeSum"]));
            Assert.Equal(-60m, rows[2]["balance"]);
        }

        [Fact]
        public void DocumentAgreementMatchesPerDocument()
        {
            Guid delivery1 = Guid.NewGuid(), delivery2 = Guid.NewGuid();
            AddAgreement(202, true);
            var rows = Recalculate(202,
                Change(202, 1, ChangeBalanceTypeCode.Delivery, -100, delivery1, "D1"),
                Change(202, 2, ChangeBalanceTypeCode.Delivery, -50, delivery2, "D2"),
                Change(202, 3, ChangeBalanceTypeCode.Payment, 50, delivery2, "P1"));

            // The first pass settles the payment against its own document, not the older one; the
            // still open document is recalculated in the sequential second pass.
            Assert.Equal(new[] { -50m, 50m, -100m, -50m, 50m }, rows.Select(el => (decimal)el["changeSum"]));
            Assert.Equal(new[] { -50m, 0m, -100m, -50m, -50m }, rows.Select(el => (decimal)el["deliveryBalance"]));
            // The settlement rows take their delivery's guid, so the order reads D2 and its
            // settlement from the first pass, then D1, D2 and the payment on D1 from the second.
            Assert.Equal(new[] { delivery2, delivery2, delivery1, delivery2, delivery1 }, rows.Select(el => (Guid)el["entity_guid"]));
            Assert.Equal(new[] { -150m, -100m }, rows.Take(2).Select(el => (decimal)el["balance"]));
            // A document agreement is recorded with isRealDocAccounting true.
            Assert.Equal(true, Select("ent_Agreement", "id", 202).Single()["isRealDocAccounting"]);
        }

        [Fact]
        public void DocumentSecondPassSettlesNoDeliveryWithADelivery()
        {
            Guid delivery1 = Guid.NewGuid(), delivery2 = Guid.NewGuid();
            AddAgreement(206, true);
            // A payment of 10 on D2 comes before both deliveries, and D1 must come out as its own
            // -20 row only, with nothing settled against it.
            var rows = Recalculate(206,
                Change(206, 1, ChangeBalanceTypeCode.Payment, 10, delivery2, "P1"),
                Change(206, 2, ChangeBalanceTypeCode.Delivery, -20, delivery1, "D1"),
                Change(206, 3, ChangeBalanceTypeCode.Delivery, -40, delivery2, "D2"));
            Assert.Equal(new[] { -20m }, rows.Where(el => (Guid)el["entity_guid"] == delivery1).Select(el => (decimal)el["changeSum"]));

            // The settled payment left at zero has no start change to fall back to, so the
            // delivery stays open instead of settling it over and over.
            AddAgreement(207, true);
            // The 30-second Wait turns a calculation that never finishes into a failed assertion
            // instead of a hung test run; the task itself keeps running.
            var run = Task.Run(() => Recalculate(207,
                Change(207, 1, ChangeBalanceTypeCode.Payment, 10, delivery1, "P1"),
                Change(207, 2, ChangeBalanceTypeCode.DebitoreCorrect, -10, delivery2, "R1"),
                Change(207, 3, ChangeBalanceTypeCode.Delivery, -40, delivery1, "D1")));
            Assert.True(run.Wait(TimeSpan.FromSeconds(30)));
            Assert.Equal(-40m, run.Result.Last()["deliveryBalance"]);
        }

        [Fact]
        public void HoldingAgreementTakesParentFlagButIsCalculatedPerItem()
        {
            AddAgreement(203, true);
            // 204's contact has 203's contact as its holding parent, and 203 is a document
            // agreement.
            AddAgreement(204, false, 203);
            var rows = Recalculate(204,
                Change(204, 1, ChangeBalanceTypeCode.Delivery, -70, Guid.NewGuid(), "D1"),
                Change(204, 2, ChangeBalanceTypeCode.Payment, 50, Guid.NewGuid(), "P1"));

            // 204 still reads isRealDocAccounting false, and its rows are per-item: Init, -70,
            // then a 50 settlement that leaves -20.
            Assert.Equal(false, Select("ent_Agreement", "id", 204).Single()["isRealDocAccounting"]);
            Assert.Equal(new[] { 0m, -70m, 50m }, rows.Select(el => (decimal)el["changeSum"]));
            Assert.Equal(-20m, rows[2]["deliveryBalance"]);
        }

        [Fact]
        public void UnknownAgreementFails()
        {
            // Agreement 299 was never added. The exact base Exception is expected, its message
            // must name the id, and nothing may be written.
            var error = Assert.Throws<Exception>(() => DebitoreCalculator.Recalculate(Day1, 299, new ChangeBalanceStored(299)));
            Assert.Contains("299", error.Message);
            Assert.Empty(Select("ent_ChangeBalance", "agreement_id", 299));
        }

        [Fact]
        public void StoredValuesParseNullsAndRejectBadGuids()
        {
            // DBNull and an empty string both parse to null, and text that is not a guid throws
            // with that text in the message.
            Assert.Null(ChangeBalanceStored.ParseInt(DBNull.Value));
            Assert.Null(ChangeBalanceStored.ParseGuidNullable(""));
            var error = Assert.Throws<Exception>(() => ChangeBalanceStored.ParseGuidNullable("not-a-guid"));
            Assert.Contains("not-a-guid", error.Message);
        }

        [Fact]
        public void BulkCopyLoadsPropertiesAndStopsOnMissingColumn()
        {
            var helper = new SqlBulkCopyHelper(ConnectionString);
            helper.Run(new[] { new Contact { id_contact = 281, parentHolding_id = 7 } }, "ent_Contacts");
            // The nullable parentHolding_id of 7 comes back unchanged through the bulk copy.
            Assert.Equal(7, Select("ent_Contacts", "id_contact", 281).Single()["parentHolding_id"]);

            // ShortBalance's properties do not all match ent_ChangeBalance's columns, so the copy
            // throws InvalidOperationException and leaves no partial row.
            Assert.Throws<InvalidOperationException>(() => helper.Run(new[] { new ShortBalance { agreement_id = 282 } }, "ent_ChangeBalance"));
            Assert.Empty(Select("ent_ChangeBalance", "agreement_id", 282));
            // Asking GetDataTable for a column that is not a property of Contact throws
            // ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => SqlBulkCopyHelper.GetDataTable(new[] { new Contact() }, new[] { "id_contact", "name" }));
        }
    }
}
