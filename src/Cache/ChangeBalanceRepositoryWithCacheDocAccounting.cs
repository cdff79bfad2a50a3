/*
 * Keeps a separate CacheChangeBalance for each entity_guid, so changes are offset only against
 * changes with the same guid. Add and the constructor route changes by guid, create a cache the
 * first time a guid appears, and record the overall latest change. NotCompensations reads only the
 * cache for the given change's guid, and AllNotCompensations scans the latest change of every
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ChangeBalances.Cache
{
    public class ChangeBalanceRepositoryWithCacheDocAccounting : BaseChangeBalanceRepository
    {
        private Dictionary<Guid, CacheChangeBalance> _cache;
        private ChangeBalanceInfo last;
        private bool IsDocumentAccounting;

        public ChangeBalanceRepositoryWithCacheDocAccounting (
            IChangeBalanceDBRepository repository,
            bool isDocumentAccounting,
            IEnumerable<ChangeBalanceInfo> initBalances = null) : base (repository)
        {
            IsDocumentAccounting = isDocumentAccounting;
            _cache = new Dictionary<Guid, CacheChangeBalance> ();
            if (initBalances != null)
            {
                foreach (var changeBalance in initBalances)
                {
                    if (!changeBalance.entity_guid.HasValue)
                        throw new ArgumentException (string.Format (
                            "В изменении {0} с учетом по документам не может быть delivery_id null!",
                            changeBalance.id));
                    AddToCache (isDocumentAccounting, changeBalance);
                }
            }
        }

        private void AddToCache (bool isDocumentAccounting, ChangeBalanceInfo changeBalance)
        {
            // A change without a guid enters no cache but still becomes last.
            if (changeBalance.entity_guid.HasValue)
            {
                if (!_cache.ContainsKey (changeBalance.entity_guid.Value))
                    _cache.Add (changeBalance.entity_guid.Value, new CacheChangeBalance (isDocumentAccounting));
                _cache[changeBalance.entity_guid.Value].Add (changeBalance);
            }
            last = changeBalance;
        }

        public override ChangeBalanceInfo LastChange (ChangeBalanceInfo changeBalanceInfo)
        {
            return last;
        }
        public override ChangeBalanceInfo LastByGuid (Guid? entity_guid)
        {
            // An unknown guid gets an empty cache created with document accounting on, so the
            // result is null; a null entity_guid throws InvalidOperationException from
            // Nullable.Value.
            if (!_cache.ContainsKey (entity_guid.Value))
                _cache.Add (entity_guid.Value, new CacheChangeBalance (true));
            return _cache[entity_guid.Value].GetLast ();
        }

        public override void Delete (ChangeBalanceInfo changeBalanceInfo) {
            throw new NotSupportedException();
        }

        public override IEnumerable<ChangeBalanceInfo> AllNotCompensations() {
            // Null latest changes, such as those of the empty caches made by LastByGuid, are
            // filtered out before the dateCompensation comparison.
            return _cache
                .Select(el => el.Value.GetLast())
                .Where(el => el != null && el.dateCompensation == DebitoreCalculator.MaxDateCompensation);
        }

        public override void Add (ChangeBalanceInfo changeBalance)
        {
            // Caches created here always get document accounting on, unlike the constructor, which
            // passes its isDocumentAccounting flag.
            if (changeBalance.changeSum != 0)
                AddToCache (true, changeBalance);
            base.Add (changeBalance);
        }

        public override IEnumerable<ChangeBalanceInfo> NotCompensations(ChangeBalanceInfo changeBalance)
        {
            // This is an iterator, so the exception is raised when enumeration starts, not when
            // the method is called.
            if (!changeBalance.entity_guid.HasValue)
            {
                throw new NullReferenceException (string.Format (
                    "В учете по документам ChangeBalanceInfo {0} id= {1}, entityKey={2} имеет entity_guid = null! (isDocumentAccounting={3}",
                    (ChangeBalanceTypeCode) changeBalance.changeBalanceType_id,
                    changeBalance.id,
                    changeBalance.entityKey,
                    IsDocumentAccounting
                ));
            }
            CacheChangeBalance cacheChangeBalance;
            // A guid with no cache yields an empty sequence.
            if (!_cache.TryGetValue (changeBalance.entity_guid.Value, out cacheChangeBalance))
                yield break;

            // Each step calls NextNotCompensation, which may move that cache's cursor; the
            // enumeration ends at the first null.
            while (true)
            {
                var changeBalanceItem = cacheChangeBalance.NextNotCompensation(changeBalance);
                if (changeBalanceItem == null)
                    break;
                yield return changeBalanceItem;
            }
        }
    }
}
