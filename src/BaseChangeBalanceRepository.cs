/*
 * Abstract base for change-balance repositories that wrap another IChangeBalanceDBRepository.
 * GetInit and Add pass straight through to the wrapped instance, while subclasses supply the
 * lookups and Delete. Subclasses may override Add and can still call this version to keep the
 * pass-through.
 */
using System;
using System.Collections.Generic;

namespace ChangeBalances
{
    public abstract class BaseChangeBalanceRepository:IChangeBalanceDBRepository
    {
        private readonly IChangeBalanceDBRepository _repository;
        private ChangeBalanceInfo _last;

        public BaseChangeBalanceRepository(IChangeBalanceDBRepository repository)
        {
            // Every pass-through call goes to this instance, so a null repository only fails when
            // GetInit or Add is first called.
            _repository = repository;
        }

        public ChangeBalanceInfo GetInit(int agreement_id)
        {
            return _repository.GetInit(agreement_id);
        }


        public virtual void Add(ChangeBalanceInfo changeBalance)
        {
            _repository.Add(changeBalance);
            
        }

        public abstract IEnumerable<ChangeBalanceInfo> NotCompensations(ChangeBalanceInfo tempChangeBalance);

        public abstract IEnumerable<ChangeBalanceInfo> AllNotCompensations();

        public abstract ChangeBalanceInfo LastChange(ChangeBalanceInfo balanceInfo);

        public abstract ChangeBalanceInfo LastByGuid(Guid? entityGuid);

        public abstract void Delete(ChangeBalanceInfo changeBalanceInfo);
    }
}
