/*
 * Checks the IQueryable filters and NotCompensations of ChangeBalanceDbRepository on hand-built
 * rows, along with the mapping from type code to short name and the DoubleLinkedList the caching
 * repositories walk. Each test builds its data in memory, so no database is involved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChangeBalances.Cache;
using Xunit;

namespace ChangeBalances.Tests
{
    /// <summary>
    /// The query helpers, the type codes and the list the caches walk.
    /// </summary>
    public class QueryTests
    {
        static readonly DateTime Day1 = new DateTime(2024, 5, 1);

        /// <summary>
        /// Fills only the fields the filters and NotCompensations read. Type defaults to 1, the
        /// code the delivery rows carry in the stored tests.
        /// </summary>
        static ChangeBalanceInfo Row(int agreement, int day, Guid? guid, string key, decimal deliveryBalance, decimal balance, int type = 1)
        {
            return new ChangeBalanceInfo { agreement_id = agreement, date = Day1.AddDays(day), entity_guid = guid, entityKey = key, deliveryBalance = deliveryBalance, balance = balance, changeBalanceType_id = type };
        }

        [Fact]
        public void FiltersSelectByAgreementTypeKeyAndGuid()
        {
            Guid guid = Guid.NewGuid();
            // Two rows belong to agreement 1, one of them an Init row of type 6 with no guid; the
            // third belongs to agreement 2 and shares key A and the guid with the first.
            var rows = new List<ChangeBalanceInfo> { Row(1, 0, guid, "A", -10, -10), Row(1, 1, null, "B", 0, 0, 6), Row(2, 0, guid, "A", -5, -5) }.AsQueryable();

            Assert.Equal(2, rows.ByAgreement(1).Count());
            // Assert.Same checks reference identity, so the filters hand back the original row
            // objects.
            Assert.Same(rows.ElementAt(1), rows.ByType((int)ChangeBalanceTypeCode.Init).Single());
            Assert.Equal(2, rows.ByEntityKey("A").Count());
            Assert.Equal(2, rows.ByDocumentGuid(guid).Count());
            // A null guid filter selects the rows whose guid is null rather than matching nothing.
            Assert.Same(rows.ElementAt(1), rows.ByDocumentGuid(null).Single());
        }

        [Fact]
        public void BalancesBeforeAreLatestOpenChangesUntilBalanceTurns()
        {
            Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid(), d = Guid.NewGuid();
            var aLatest = Row(1, 2, a, "A", -40, -90);
            // Rows for A to D, plus E, which has no guid and is dated after the cut-off. B's
            // latest row is settled to zero, and C's running balance is positive.
            var rows = new List<ChangeBalanceInfo>
            {
                Row(1, 0, a, "A", -100, -100), aLatest,
                Row(1, 1, b, "B", -50, -150), Row(1, 2, b, "B", 0, -100),
                Row(1, 3, c, "C", -20, 10),
                Row(1, 4, d, "D", -30, -20),
                Row(1, 9, null, "E", -5, -5)
            };
            var repository = new ChangeBalanceDbRepository(rows);

            // Only the probe's agreement and date are set; day 5 lies after every row but E.
            var result = repository.NotCompensations(new ChangeBalanceInfo { agreement_id = 1, date = Day1.AddDays(5) }).ToList();

            // Only A's latest row, still owing 40, is expected back; A's older row is superseded
            // by it.
            Assert.Equal(new[] { aLatest }, result);
        }

        [Fact]
        public void TypeCodesAreShortNames()
        {
            // Entry i of the table gives the short name for code i, for codes 1 to 7.
            Assert.Equal(new[] { "D", "P", "PO", "R", "DC", "I", "POO" },
                Enumerable.Range(1, 7).Select(type => ChangeBalanceTypeString.ChangeBalanceTypeCodeToString[type]));
        }

        [Fact]
        public void DoubleLinkedListKeepsOrderBothWays()
        {
            var list = new DoubleLinkedList<string>();
            Assert.True(list.IsEmpty);
            // An empty list has no first value, and Pop on it throws the base Exception type
            // exactly.
            Assert.Null(list.FirstValue());
            Assert.Throws<Exception>(() => list.Pop());

            // PushTop appends at the tail, so pushing b then d gives b,d, and InsertBefore then
            // fills in a and c to give abcd.
            var b = list.PushTop("b");
            var d = list.PushTop("d");
            var a = list.InsertBefore("a", b);
            var c = list.InsertBefore("c", d);
            Assert.Equal("a", list.FirstValue());
            Assert.Equal("abcd", string.Concat(list));
            var reverse = new List<string>();
            for (var e = list.GetReverseEnumerator(); e.MoveNext();)
                reverse.Add(e.Current);
            Assert.Equal("dcba", string.Concat(reverse));

            Assert.True(list.HasNext(c));
            Assert.False(list.HasNext(d));
            Assert.True(list.HasPrev(b));
            Assert.False(list.HasPrev(a));

            // Stepping past the last node lands on the head sentinel, where IsHead holds and
            // MoveNext returns false; MovePrev from there goes back to the tail.
            var cursor = c;
            Assert.True(list.MoveNext(ref cursor));
            Assert.Same(d, cursor);
            Assert.False(list.MoveNext(ref cursor));
            Assert.True(list.IsHead(cursor));
            Assert.True(list.MovePrev(ref cursor));
            Assert.Same(d, cursor);

            // Pop removes the tail node, and Splice unlinks the given node and clears its next
            // link, which leaves a and c.
            Assert.Same(d, list.Pop());
            Assert.Same(b, list.Splice(b));
            Assert.Null(b.next);
            Assert.Equal("ac", string.Concat(list));
        }
    }
}
