/*
 * Drives DebitoreCalculator.BalanceChange one change at a time through an in-memory
 * ChangeBalanceDbRepository wrapped by either the per-item or the per-document caching repository.
 * It then checks the rows written into the list the two repositories share. Run builds that pair
 * over one list, so the rows the calculator adds are exactly what the assertions read. The
 * per-item tests trace how payments settle deliveries oldest first and how an opening credit gets
 * used. The per-document tests trace settlement against the payment's own document and the refusal
 * of rows without a guid.
 */
using System;
using System.Collections.Generic;
using ChangeBalances.Cache;
using Xunit;

namespace ChangeBalances.Tests
{
    /// <summary>
    /// DebitoreCalculator.BalanceChange over a ChangeBalanceDbRepository wrapped by a caching
    /// repository, as Recalculate joins them.
    /// </summary>
    public class CalculatorTests
    {
        static readonly DateTime Day1 = new DateTime(2024, 5, 1);
        /// <summary>
        /// The guids are fresh on every run, so the assertions compare rows against these fields
        /// and never against fixed values.
        /// </summary>
        static readonly Guid Delivery1 = Guid.NewGuid(), Delivery2 = Guid.NewGuid(), Payment = Guid.NewGuid();

        /// <summary>
        /// A change as deb_GetShortBalances hands it in: entityKey is the change's own document.
        /// </summary>
        static ChangeBalanceInfo Change(int day, ChangeBalanceTypeCode type, decimal sum, Guid? guid, string key)
        {
            // StartChangeBalance is seeded with the sum only for deliveries and starts at zero for
            // every other type. DebitoreDocumentKey is the key with a doc- prefix, which lets the
            // asserts tell a settlement row's delivery key from its payment key.
            return new ChangeBalanceInfo
            {
                date = Day1.AddDays(day - 1),
                changeBalanceType_id = (int)type,
                changeSum = sum,
                StartChangeBalance = type == ChangeBalanceTypeCode.Delivery ? sum : 0,
                entity_guid = guid,
                entityKey = key,
                DebitoreDocumentKey = "doc-" + key,
                DebitoreDocumentDate = Day1.AddDays(day - 1)
            };
        }

        static List<ChangeBalanceInfo> Run(bool isDocumentAccounting, params ChangeBalanceInfo[] changes)
        {
            var list = new List<ChangeBalanceInfo>();
            // The repository and the cache get the same list instance, so every row the calculator
            // stores lands in list and is returned to the caller.
            var db = new ChangeBalanceDbRepository(list);
            // The second argument to each cache matches the mode chosen here: true for the
            // per-document cache, false for the per-item one.
            IChangeBalanceDBRepository repository = isDocumentAccounting
                ? new ChangeBalanceRepositoryWithCacheDocAccounting(db, true, list)
                : (IChangeBalanceDBRepository)new ChangeBalanceRepositoryWithCache(db, false, list);
            var calculator = new DebitoreCalculator(repository);
            // Changes go in one at a time in argument order, each at its own date, so callers list
            // them by ascending day.
            foreach (var change in changes)
                calculator.BalanceChange(change, change.date, isDocumentAccounting, 7);
            return list;
        }

        [Fact]
        public void PerItemPaymentSettlesOldestDeliveriesFirst()
        {
            // Deliveries of 100 and 50 leave a balance of -150. The payment of 120 closes D1 with
            // a 100 row, leaving a balance of -50 dated on the payment's day, and puts the
            // remaining 20 on D2, which leaves -30 open.
            var rows = Run(false,
                Change(1, ChangeBalanceTypeCode.Delivery, -100, Delivery1, "D1"),
                Change(2, ChangeBalanceTypeCode.Delivery, -50, Delivery2, "D2"),
                Change(3, ChangeBalanceTypeCode.Payment, 120, Payment, "P1"));

            // Five rows are expected: the Init row, the two deliveries, and one settlement row for
            // each delivery the payment touches.
            Assert.Equal(5, rows.Count);
            Assert.Equal((int)ChangeBalanceTypeCode.Init, rows[0].changeBalanceType_id);
            Assert.Equal(0, rows[0].changeSum);
            // The Init row is dated one day before the first change; its sum is zero here because
            // the first change carries no balance of its own.
            Assert.Equal(Day1.AddDays(-1), rows[0].date);
            Assert.Equal(new[] { -100m, -50m }, new[] { rows[1].changeSum, rows[2].changeSum });

            Assert.Equal(Delivery1, rows[3].entity_guid);
            Assert.Equal(100, rows[3].changeSum);
            Assert.Equal(-50, rows[3].balance);
            Assert.Equal(0, rows[3].deliveryBalance);
            Assert.Equal(Day1.AddDays(2), rows[3].dateCompensation);
            // A settlement row takes the delivery's document key as entityKey and the payment's
            // key as DebitoreDocumentKey, which links the two.
            Assert.Equal("doc-D1", rows[3].entityKey);
            Assert.Equal("doc-P1", rows[3].DebitoreDocumentKey);

            Assert.Equal(Delivery2, rows[4].entity_guid);
            Assert.Equal(20, rows[4].changeSum);
            Assert.Equal(-30, rows[4].balance);
            Assert.Equal(-30, rows[4].deliveryBalance);
            // D2 still owes 30, so its compensation date stays at MaxDateCompensation, as it does
            // for every open row in these tests.
            Assert.Equal(DebitoreCalculator.MaxDateCompensation, rows[4].dateCompensation);
        }

        [Fact]
        public void PerItemOverpaymentLeavesOpenCredit()
        {
            // A payment of 150 against 100 owed: 100 settles D1, and the remaining 50 becomes a
            // row of its own with a positive balance and deliveryBalance that stays open.
            var rows = Run(false,
                Change(1, ChangeBalanceTypeCode.Delivery, -100, Delivery1, "D1"),
                Change(2, ChangeBalanceTypeCode.Payment, 150, Payment, "P1"));

            var last = rows[rows.Count - 1];
            Assert.Equal(100, rows[rows.Count - 2].changeSum);
            Assert.Equal(50, last.changeSum);
            Assert.Equal(50, last.balance);
            Assert.Equal(50, last.deliveryBalance);
            Assert.Equal(DebitoreCalculator.MaxDateCompensation, last.dateCompensation);
        }

        [Fact]
        public void PerItemDeliveryFirstUsesUpStartCredit()
        {
            var first = Change(1, ChangeBalanceTypeCode.Delivery, -100, Delivery1, "D1");
            // A balance of 40 on the first change becomes the starting credit in the Init row.
            first.balance = 40;
            var rows = Run(false, first);

            // The delivery uses up the Init credit on the credit's own date. The delivery splits
            // into -40 against the credit, which is fully settled, and -60 that stays open.
            Assert.Equal((int)ChangeBalanceTypeCode.Init, rows[0].changeBalanceType_id);
            Assert.Equal(40, rows[0].changeSum);
            Assert.Equal(rows[0].date, rows[0].dateCompensation);
            Assert.Equal(-40, rows[1].changeSum);
            Assert.Equal(0, rows[1].deliveryBalance);
            Assert.Equal(-60, rows[2].changeSum);
            Assert.Equal(-60, rows[2].balance);
            Assert.Equal(-60, rows[2].deliveryBalance);
        }

        [Fact]
        public void DocumentPaymentSettlesOnlyItsOwnDocument()
        {
            // The payment carries Delivery2's guid, so in document accounting it reduces only D2
            // (-50 + 30 = -20), while the running balance goes from -150 to -120.
            var rows = Run(true,
                Change(1, ChangeBalanceTypeCode.Delivery, -100, Delivery1, "D1"),
                Change(2, ChangeBalanceTypeCode.Delivery, -50, Delivery2, "D2"),
                Change(3, ChangeBalanceTypeCode.Payment, 30, Delivery2, "P1"));

            // No Init row is added in this mode: the three rows are the two deliveries and one
            // settlement, and the first row stays open.
            Assert.Equal(3, rows.Count);
            Assert.Equal(DebitoreCalculator.MaxDateCompensation, rows[0].dateCompensation);
            Assert.Equal(Delivery2, rows[2].entity_guid);
            Assert.Equal(-20, rows[2].deliveryBalance);
            Assert.Equal(-120, rows[2].balance);
            Assert.Equal("doc-D2", rows[2].entityKey);
        }

        [Fact]
        public void DocumentAccountingRefusesChangesWithoutGuid()
        {
            // Assert.Throws matches the exact exception type. A delivery without a guid fails with
            // NullReferenceException, and building the document cache over a list that holds a
            // guid-less row fails with ArgumentException in the constructor.
            Assert.Throws<NullReferenceException>(() => Run(true, Change(1, ChangeBalanceTypeCode.Delivery, -100, null, "D1")));
            var init = new List<ChangeBalanceInfo> { Change(1, ChangeBalanceTypeCode.Init, 0, null, "000") };
            Assert.Throws<ArgumentException>(() => new ChangeBalanceRepositoryWithCacheDocAccounting(new ChangeBalanceDbRepository(init), true, init));
        }
    }
}
