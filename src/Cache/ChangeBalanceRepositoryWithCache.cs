/*
 * Answers last-change and not-yet-offset queries from one in-memory CacheChangeBalance seeded from
 * initBalances, while Add still forwards every change to the base repository. LastChange and
 * LastByGuid ignore their argument and return the cache's latest change.
 */
using System;
using System.Collections.Generic;

namespace ChangeBalances.Cache
{
    public class ChangeBalanceRepositoryWithCache : BaseChangeBalanceRepository
    {
        private CacheChangeBalance _cache;
        private ChangeBalanceInfo _last;

        public ChangeBalanceRepositoryWithCache (
            IChangeBalanceDBRepository repository,
            bool isDocumentAccounting,
            IEnumerable<ChangeBalanceInfo> initBalances = null) : base (repository)
        {
            _cache = new CacheChangeBalance (isDocumentAccounting);
            // Seed changes enter the cache without Add's zero-sum filter and are not forwarded to
            // the base.
            if (initBalances != null)
                foreach (var changeBalance in initBalances)
                {
                    _cache.Add (changeBalance);
                }
        }
        public override ChangeBalanceInfo LastChange (ChangeBalanceInfo changeBalanceInfo)
        {
            return _cache.GetLast ();
        }
        public override ChangeBalanceInfo LastByGuid (Guid? entityGuid)
        {
            return LastChange (null);
        }
        public override void Delete (ChangeBalanceInfo changeBalanceInfo) {
            throw new NotSupportedException();
        }
        public override IEnumerable<ChangeBalanceInfo> AllNotCompensations() {
            throw new NotSupportedException();
        }

        public override void Add (ChangeBalanceInfo changeBalance)
        {
            // Changes with zero changeSum skip the cache but still reach the base repository.
            if (changeBalance.changeSum != 0)
                _cache.Add (changeBalance);
            base.Add (changeBalance);
        }

        /// <summary>
        /// Deferred: each step of the enumeration calls NextNotCompensation, which may move the
        /// cache cursor, and the enumeration stops at the first null.
        /// </summary>
        public override IEnumerable<ChangeBalanceInfo> NotCompensations(ChangeBalanceInfo newChangeBalance)
        {
            while (true)
            {
                var changeBalance = _cache.NextNotCompensation (newChangeBalance);
                if (changeBalance == null)
                    break;
                yield return changeBalance;
            }
        }
    }
}
