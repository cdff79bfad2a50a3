/*
 * Recalculates an agreement's balance history from a start date by replaying each balance change,
 * in order, through a repository that holds the current state. A change either extends the running
 * balance as a new record, or, when its sign runs against the current balance or open record, is
 * split into records that settle earlier open records, with any remainder kept as one more record.
 * New records take their own date as dateCompensation when deliveryBalance is zero and
 * MaxDateCompensation otherwise. Under document accounting, a second pass replays all changes in
 * plain mode before everything is saved.
 */
using System;
using System.Linq;
using NLog;

namespace ChangeBalances
{
    public class DebitoreCalculator
    {
        private static Logger logger = LogManager.GetLogger("ChangeBalanceLog");
        /// <summary>
        /// Marks a record as not yet compensated; IsFullCompensation rejects a settled record that
        /// still carries it.
        /// </summary>
        public static readonly DateTime MaxDateCompensation = new DateTime(2200, 1, 1);
        private IChangeBalanceDBRepository _cbRepository;
        private bool _refresh = false;

        public DebitoreCalculator(IChangeBalanceDBRepository cbRepository)
        {
            _cbRepository = cbRepository;
        }

        public void BalanceChange(ChangeBalanceInfo changeBalanceInfo, DateTime oldDate, bool isDocumentAccounting, int agreementId)
        {
            var lastChange = _cbRepository.LastChange(changeBalanceInfo);
            if(lastChange != null)
                logger.Info(string.Format("Найдено последнее изменение {0} на сумму {1}", lastChange.entity_guid, lastChange.changeSum));
            else
                logger.Info("Последнее изменение отстутствует");
            
            // The copy takes its balance from the last change, or from the incoming row when there
            // is none, and swaps entityKey and DebitoreDocumentKey between the two. It starts
            // uncompensated; the incoming row itself is never added, only this copy and the
            // records derived from it.
            var tempChangeBalance = new ChangeBalanceInfo
            {
                id = changeBalanceInfo.id, 
                date = changeBalanceInfo.date,
                changeSum = changeBalanceInfo.changeSum,
                StartChangeBalance = changeBalanceInfo.StartChangeBalance,
                entity_guid = changeBalanceInfo.entity_guid,
                entityType_id = changeBalanceInfo.entityType_id,
                balance = lastChange==null?changeBalanceInfo.balance:lastChange.balance,
                changeBalanceType_id = changeBalanceInfo.changeBalanceType_id,
                agreement_id = agreementId,
                entityKey = changeBalanceInfo.DebitoreDocumentKey,
                dateCompensation = MaxDateCompensation,
                DebitoreDocumentDate = changeBalanceInfo.DebitoreDocumentDate,
                DebitoreDocumentKey = changeBalanceInfo.entityKey
            };
            AddChangeBalance(tempChangeBalance, lastChange, isDocumentAccounting);
        }

        /// <summary>
        /// True adds the change directly; false sends it to NoStartBalance. It is true with no last
        /// change, or in document mode with no open record. Otherwise plain mode compares the last
        /// balance with the change (balance -100 and change +30 give false), and document mode
        /// compares the open record's deliveryBalance. A zero change against a negative value
        /// passes in plain mode but not in document mode.
        /// </summary>
        private bool CheckChangeBalance(ChangeBalanceInfo lastChange, ChangeBalanceInfo beforeBalance, ChangeBalanceInfo tempChangeBalance, bool isDocumentAccounting)
        {
            if (lastChange != null)
            {
                if (!isDocumentAccounting || beforeBalance != null)
                    return !isDocumentAccounting && ((lastChange.balance >= 0 && tempChangeBalance.changeSum >= 0) || (lastChange.balance < 0 && tempChangeBalance.changeSum <= 0)) || isDocumentAccounting && beforeBalance != null && ((beforeBalance.deliveryBalance >= 0 && tempChangeBalance.changeSum >= 0) || (beforeBalance.deliveryBalance < 0 && tempChangeBalance.changeSum < 0));
            }
            return true;
        }

        private void AddChangeBalance(ChangeBalanceInfo tempChangeBalance, ChangeBalanceInfo lastChange, bool isDocumentAccounting)
        {
            ChangeBalanceInfo beforeBalance = null;
            if (isDocumentAccounting)
                beforeBalance = _cbRepository.NotCompensations(tempChangeBalance).FirstOrDefault();

            if (CheckChangeBalance(lastChange, beforeBalance, tempChangeBalance, isDocumentAccounting))
            {
                // First plain-mode change with no history: an Init record dated the day before is
                // stored, reusing the repository's Init when one exists. It carries the incoming
                // balance as its change, balance and deliveryBalance, and is closed at once when
                // that balance is not negative.
                if (lastChange == null && !isDocumentAccounting)
                {
                    var init = _cbRepository.GetInit(tempChangeBalance.agreement_id) ?? new ChangeBalanceInfo
                                                                                            {
                                                                                                entity_guid = null,
                                                                                                entityType_id = null,
                                                                                                changeBalanceType_id = (int)ChangeBalanceTypeCode.Init,
                                                                                                agreement_id = tempChangeBalance.agreement_id,
                                                                                                entityKey = "000",
                                                                                                dateCompensation = MaxDateCompensation,
                                                                                                DebitoreDocumentDate = tempChangeBalance.date.AddDays(-1),
                                                                                                DebitoreDocumentKey = "000"
                                                                                            };
                    init.date = tempChangeBalance.date.AddDays(-1);
                    init.changeSum = tempChangeBalance.balance;
                    init.balance = tempChangeBalance.balance;
                    init.deliveryBalance = tempChangeBalance.balance;
                    if (init.balance >= 0)
                    {
                        init.dateCompensation = init.date;
                    }
                    _cbRepository.Add(init);
                    // A non-zero start becomes the last change and the same change runs again so
                    // the sign check sees it: start 500 and change 200 pass, giving balance 700
                    // and deliveryBalance 200. A zero start continues below with balance 0.
                    if (init.changeSum != 0)
                    {
                        lastChange = init;
                        tempChangeBalance.balance = lastChange.balance;
                        AddChangeBalance(tempChangeBalance, lastChange, isDocumentAccounting);
                        return;
                    }
                }

                decimal prevDocChangeSum = 0;
                if (isDocumentAccounting)
                {
                    // An open record absorbs the change: its deliveryBalance becomes the base, it
                    // is marked compensated at this change's date, and a shared entity_guid passes
                    // its key on. Without a Guid or an open record, the base stays 0.
                    if (tempChangeBalance.entity_guid != null)
                        if (beforeBalance != null)
                        {
                            prevDocChangeSum = beforeBalance.deliveryBalance;
                            beforeBalance.dateCompensation = tempChangeBalance.date;
                            if (tempChangeBalance.entity_guid == beforeBalance.entity_guid)
                            {
                                tempChangeBalance.entityKey = beforeBalance.entityKey;
                            }
                        }
                }
                else
                {
                    // The old balance is the base only when change and balance differ in sign:
                    // change -50 on balance 30 gives base 30 and deliveryBalance -20. Otherwise
                    // the base is 0.
                    prevDocChangeSum = tempChangeBalance.changeSum * tempChangeBalance.balance >= 0 ? 0 : tempChangeBalance.balance;
                }
                    
                tempChangeBalance.balance += tempChangeBalance.changeSum;
                
                logger.Info(string.Format("Отгрузка {2} баланс {0} изменение баланса={1}", prevDocChangeSum, tempChangeBalance.changeSum, tempChangeBalance.entity_guid));
                
                tempChangeBalance.deliveryBalance = prevDocChangeSum + tempChangeBalance.changeSum;
                // Zero deliveryBalance closes the record at its own date; anything else leaves it
                // open.
                tempChangeBalance.dateCompensation = tempChangeBalance.deliveryBalance == 0 ? tempChangeBalance.date : MaxDateCompensation;
                _cbRepository.Add(tempChangeBalance);
            }
            else
            {
                NoStartBalance(tempChangeBalance, lastChange, isDocumentAccounting);
            }
                
        }

        /// <summary>
        /// Reached only with a last change present, since CheckChangeBalance returns true without
        /// one.
        /// </summary>
        private void NoStartBalance(ChangeBalanceInfo tempChangeBalance, ChangeBalanceInfo lastChange, bool isDocumentAccounting)
        {
            logger.Info("Компенсируем предыдущие изменения баланса");
            if (isDocumentAccounting)
            {
                // A document-mode change with no entity_guid only moves the balance; it is stored
                // with deliveryBalance 0 and still open.
                if (tempChangeBalance.entity_guid == null)
                {
                    tempChangeBalance.balance = lastChange.balance + tempChangeBalance.changeSum;
                    _cbRepository.Add(tempChangeBalance);
                    return;
                }
            }
            var beforeBalances = _cbRepository.NotCompensations(tempChangeBalance);
            var sumAdd = tempChangeBalance.changeSum;
            logger.Info(tempChangeBalance.entityKey + " Сумма изменений=" + sumAdd);


            var balance = lastChange == null ? 0 : lastChange.balance;
            bool anyCompensated = false;
            // Settles records in the order the repository returns them, carrying the remaining sum
            // and running balance. Example: last balance -300, open records at -100 and -250,
            // change +300. That gives +100 (balance -200, first record closed) and +200 (balance
            // 0, -50 left open), with nothing left over.
            foreach (var compensationChB in beforeBalances)
            {
                if (sumAdd == 0)
                {
                    break;
                }
                // A positive change can only settle records that are still negative, and a negative
                // change records that are positive or at zero with a start change to fall back to;
                // the first other one stops the pass.
                if (sumAdd > 0 && compensationChB.deliveryBalance >= 0 || sumAdd < 0 && (compensationChB.deliveryBalance < 0 || compensationChB.deliveryBalance == 0 && compensationChB.StartChangeBalance == 0))
                {
                    break;
                }
                anyCompensated = true;
                var newChangeBalance = AddByNegativeChangeSum(tempChangeBalance, compensationChB, sumAdd, balance, _cbRepository, isDocumentAccounting);
                sumAdd -= newChangeBalance.changeSum;
                balance = newChangeBalance.balance;
            }
            // Any remainder becomes one more record on the running balance; its deliveryBalance
            // builds on the latest record with the same entity_guid only when nothing was settled,
            // and starts from 0 otherwise.
            if (sumAdd != 0)
            {
                tempChangeBalance.balance = balance + sumAdd;
                tempChangeBalance.changeSum = sumAdd;
                decimal deliveryBalance = 0;
                if (!anyCompensated)
                {
                    var beforeDelivery = _cbRepository.LastByGuid(tempChangeBalance.entity_guid);
                    if (beforeDelivery != null)
                        deliveryBalance = beforeDelivery.deliveryBalance;
                }
                tempChangeBalance.deliveryBalance = deliveryBalance + sumAdd;
                tempChangeBalance.dateCompensation = tempChangeBalance.deliveryBalance == 0 ? tempChangeBalance.date : MaxDateCompensation;
                _cbRepository.Add(tempChangeBalance);
            }
        }

        /// <summary>
        /// Добавляет измение 
        /// </summary>
        private ChangeBalanceInfo AddByNegativeChangeSum(ChangeBalanceInfo tempChb, ChangeBalanceInfo compensationChB, decimal sumAdd, decimal balance, IChangeBalanceDBRepository cbRepository, bool isDocumentAccounting)
        {
            if (compensationChB.dateCompensation == MaxDateCompensation)
            {
                compensationChB.dateCompensation = tempChb.date;
            }

            decimal changeSum;
            // A positive sum pays at most what the record still owes: deliveryBalance -100 against
            // +300 gives +100.
            if (sumAdd > 0)
            {
                changeSum = Math.Min(-compensationChB.deliveryBalance, sumAdd);
            }
            else
            {
                // A negative sum takes at most the record's open amount. That is deliveryBalance
                // when it differs in sign from changeSum, the negated StartChangeBalance when
                // deliveryBalance is 0, and changeSum otherwise. deliveryBalance 80 with changeSum
                // -20 against -100 gives -80, closing it and leaving -20.
                changeSum = -Math.Min((compensationChB.changeSum * compensationChB.deliveryBalance < 0) ? compensationChB.deliveryBalance : (compensationChB.deliveryBalance == 0 ? -compensationChB.StartChangeBalance : compensationChB.changeSum), -sumAdd);
            }

            balance += changeSum;
            decimal deliveryBalance = compensationChB.deliveryBalance + changeSum;
            // The new record keeps the settled record's Guid, entity key, document date and start
            // change, but takes the incoming change's date, type and agreement, and the change's
            // entityKey becomes its DebitoreDocumentKey.
            var newChangeBalance = new ChangeBalanceInfo
            {
                date = tempChb.date,
                changeSum = changeSum,
                StartChangeBalance = compensationChB.StartChangeBalance,
                entity_guid = compensationChB.entity_guid,
                entityType_id = compensationChB.entityType_id,
                balance = balance,
                changeBalanceType_id = tempChb.changeBalanceType_id,
                agreement_id = tempChb.agreement_id,
                deliveryBalance = deliveryBalance,
                entityKey = compensationChB.entityKey,
                dateCompensation = deliveryBalance == 0 ? tempChb.date : MaxDateCompensation,
                DebitoreDocumentDate = compensationChB.DebitoreDocumentDate,
                DebitoreDocumentKey = tempChb.entityKey
            };
            cbRepository.Add(newChangeBalance);
            return newChangeBalance;
        }

        /// <summary>
        /// The accounting flag is settled and stored before the repository kind is chosen.
        /// CreateCBDbRepository runs before Save so Save has the list, and changes are loaded from
        /// the day before minDate.
        /// </summary>
        public static void Recalculate(DateTime minDate, int agreement_id, IChangeBalanceStored stored)
        {
            logger.Info("Пересчет баланса по договору {0} с даты {1}", agreement_id, minDate);
            bool isDocumentAccounting = stored.IsDocumentAccounting();

            var initChangeBalances = stored.GetInitBalances(minDate, logger);
            IChangeBalanceDBRepository initBalanceChange = stored.CreateCBDbRepository(initChangeBalances);
            // The database function is consulted only when the agreement flag is set; the final
            // value is written back either way.
            if (isDocumentAccounting)
                isDocumentAccounting = stored.IsRealyDocAccountingAgreement(logger);
            stored.SetIsRealDocAccountingToAgreement(agreement_id, isDocumentAccounting);
     
            logger.Info("Учет по документам ?? = " + isDocumentAccounting);
 
            IChangeBalanceDBRepository cbRepository = !isDocumentAccounting ? new Cache.ChangeBalanceRepositoryWithCache(initBalanceChange, isDocumentAccounting, initChangeBalances) : new Cache.ChangeBalanceRepositoryWithCacheDocAccounting(initBalanceChange, isDocumentAccounting, initChangeBalances);
            var debitoreCalculator = new DebitoreCalculator(cbRepository);
            var changeBalances = stored.ChangeBalanceWithDate(minDate.AddDays(-1), logger);

            foreach (var changeBalance in changeBalances)
            {
                try
                {
                    // A failing change is logged with its type and key and skipped, so the
                    // remaining changes are still applied and saved.
                    debitoreCalculator.BalanceChange(changeBalance, changeBalance.date, isDocumentAccounting, agreement_id);
                }
                catch (Exception exception)
                {
                    logger.Error(string.Format("При пересчете баланса по {0} {1} произошла ошибка: {2}", changeBalance.changeBalanceType_id, changeBalance.entityKey, exception));
                }
            }

            if (isDocumentAccounting)
            {
                // Records still open after the first pass are removed from the shared list, then
                // every change is replayed in plain mode on a fresh cache seeded with those
                // records, skipping failures the same way.
                var notCompensations = cbRepository.AllNotCompensations();
                foreach (var notCompensation in notCompensations)
                {
                    initBalanceChange.Delete(notCompensation);
                }
                var calculate1C = new DebitoreCalculator(new Cache.ChangeBalanceRepositoryWithCache(initBalanceChange, false, notCompensations));
                
                foreach (var changeBalance in changeBalances)
                {
                    try
                    {
                        calculate1C.BalanceChange(changeBalance, changeBalance.date, false, agreement_id);
                    }
                    catch (Exception exception)
                    {
                        logger.Error(string.Format("При пересчете баланса по {0} {1} произошла ошибка: {2}", changeBalance.changeBalanceType_id, changeBalance.entityKey, exception));
                    }
                }
            }
            // Inserts the id <= 0 rows both passes left in the shared list.
            stored.Save();
        }
    }
}
