/*
 * In-memory change-balance repository over a list the caller owns: reads are LINQ queries over
 * that list, and Add and Delete change it in place, so the owner sees every change.
 * AllNotCompensations, LastChange and LastByGuid throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ChangeBalances
{
    public class ChangeBalanceDbRepository : IChangeBalanceDBRepository
    {
        private IQueryable<ChangeBalanceInfo> _changeBalancesQueryAble;
        private List<ChangeBalanceInfo> _list;

        public ChangeBalanceDbRepository(List<ChangeBalanceInfo> changeBalances)
        {
            _list = changeBalances;
            // AsQueryable wraps the same list rather than a snapshot, so later queries see rows
            // added or removed after construction.
            _changeBalancesQueryAble = _list.AsQueryable();
        }

        public ChangeBalanceInfo GetInit(int agreement_id)
        {
            return _changeBalancesQueryAble.ByAgreement(agreement_id).ByType((int) ChangeBalanceTypeCode.Init).FirstOrDefault();
        } 

        public virtual IEnumerable<ChangeBalanceInfo> NotCompensations(ChangeBalanceInfo tempChangeBalance)
        {
            // Applies ByAgreement with the record's agreement, then GetBalancesBefore with its
            // date, and returns the query unevaluated.
            return _changeBalancesQueryAble.ByAgreement(tempChangeBalance.agreement_id).GetBalancesBefore(tempChangeBalance.date);
        }

        public IEnumerable<ChangeBalanceInfo> AllNotCompensations()
        {
            throw new NotSupportedException();
        }

        public virtual void Add(ChangeBalanceInfo changeBalance)
        {
            // Rows with a positive id are ignored; only id <= 0 rows join the list, and those are
            // the rows ChangeBalanceStored.Save inserts.
            if (changeBalance.id <= 0)
            {
                _list.Add(changeBalance);
            }
        }

        public ChangeBalanceInfo LastChange(ChangeBalanceInfo changeBalanceInfo)
        {
            throw new NotSupportedException();
        }

        public ChangeBalanceInfo LastByGuid(Guid? entity_guid)
        {
            throw new NotSupportedException();
        }

        public void Delete(ChangeBalanceInfo changeBalanceInfo)
        {
            // ChangeBalanceInfo does not override Equals, so only that exact instance is removed;
            // an instance not in the list is ignored.
            _list.Remove(changeBalanceInfo);
        }
    }
}
