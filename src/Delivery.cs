using System;
using System.Collections.Generic;

namespace ChangeBalances
{

    /// <summary>
    /// Kinds of balance change. The values are compared as ints with changeBalanceType_id.
    /// </summary>
    public enum ChangeBalanceTypeCode
    {
        /// доставка любого типа взаиморасчетов
        Delivery = 1,
        /// платеж любого типа взаиморасчетов
        Payment = 2,
        /// Списание долга по РПО
        PaymentOrder = 3,
        /// возврат любого типа взаиморасчетов (не отказной)
        Return = 4,
        /// коррекция задолженности (ДЗ или КЗ). Это человек дал команду что-то исправить
        DebitoreCorrect = 5,
        /// инициализация. 
        Init = 6,
        /// списание долга по ПК
        PaymentOrderOutcome = 7,
    }



    /// <summary>
    /// Storage for balance changes of one agreement. The cached repositories above implement its
    /// reads from memory.
    /// </summary>
    public interface IChangeBalanceDBRepository
    {
        ChangeBalanceInfo GetInit (int agreement_id);
        /// <summary>
        /// Предыдущие невернувшиеся изменения отностьно данного
        /// </summary>
        IEnumerable<ChangeBalanceInfo> NotCompensations (ChangeBalanceInfo tempChangeBalance);
        /// <summary>
        /// Получить все невернувшиеся изменения баланса
        /// </summary>
        IEnumerable<ChangeBalanceInfo> AllNotCompensations();
        /// <summary>
        /// Добавить изменение
        /// </summary>
        void Add (ChangeBalanceInfo changeBalance);
        /// <summary>
        /// Последне изменение баланса
        /// </summary>
        ChangeBalanceInfo LastChange (ChangeBalanceInfo changeBalanceInfo);
        /// <summary>
        /// Последнее изменение баланса по внутреннему ключу (по GUID доставки или GUID расчетного зачета)
        /// </summary>
        ChangeBalanceInfo LastByGuid (Guid? entity_guid);
        /// <summary>
        /// Удалить данное изменение
        /// </summary>
        void Delete (ChangeBalanceInfo changeBalanceInfo);
    }

    public interface IChangeBalanceStored
    {
        List<ChangeBalanceInfo> ChangeBalanceWithDate (DateTime minDate, NLog.Logger logger);
        /// <summary>
        /// Все инициализации с датой меньше чем minDate
        /// </summary>
        List<ChangeBalanceInfo> GetInitBalances (DateTime minDate, NLog.Logger logger);

        /// <summary>
        /// Учет по документам (false - поштучно)
        /// </summary>
        bool IsDocumentAccounting ();
        bool IsRealyDocAccountingAgreement (NLog.Logger logger);
        void SetIsRealDocAccountingToAgreement (int agreement_id, bool value);
        void Save ();
        /// <summary>
        /// Builds a repository seeded with the given initial changes.
        /// </summary>
        IChangeBalanceDBRepository CreateCBDbRepository (List<ChangeBalanceInfo> initChangeBalances);
    }
}
