/*
 * Tracks a stream of balance changes as an append-ordered list of entries plus a cursor marking
 * the oldest entry not yet offset. Add either appends a change or, when its entity_guid equals
 * that of the cursor entry, overwrites that entry and may advance the cursor past entries with
 * zero deliveryBalance. NextNotCompensation reads and may move the same cursor, so its results
 * depend on the earlier Add calls. A cursor resting on the list's sentinel head has a null value.
 */
using System.Collections.Generic;
using System.Linq;

namespace ChangeBalances.Cache
{
    public class CacheChangeBalance
    {
        public readonly bool IsDocumentAccounting;
        DoubleLinkedList<ChangeBalanceWithStartChangeSum> listUniqueCompensation = new DoubleLinkedList<ChangeBalanceWithStartChangeSum> ();
        /// <summary>
        /// Null until the first Add; it may rest on the sentinel (value null) after a walk runs
        /// past either end of the list.
        /// </summary>
        Node<ChangeBalanceWithStartChangeSum> firstNotCompensation;

        /// <summary>
        /// Holds an entry's current change and the StartChangeBalance of the change that created
        /// it; later same-guid changes replace ChangeBalanceInfo but keep startChangeSum, which
        /// NextNotCompensation uses for its sign tests.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay ("changeSum={ChangeBalanceInfo.changeSum}, delB={ChangeBalanceInfo.deliveryBalance}, bal={ChangeBalanceInfo.balance}, dcomp={ChangeBalanceInfo.dateCompensation}, key={ChangeBalanceInfo.entityKey}, date={ChangeBalanceInfo.date}")]
        class ChangeBalanceWithStartChangeSum
        {
            public ChangeBalanceInfo ChangeBalanceInfo { get; set; }

            public  decimal startChangeSum { get; set; }
            public ChangeBalanceWithStartChangeSum (ChangeBalanceInfo changeBalance, decimal startChangeSum)
            {
                this.ChangeBalanceInfo = changeBalance;
                this.startChangeSum = startChangeSum;
            }
        }
        /// <summary>
        /// Set on every Add before any branch, including changes that only overwrite an existing
        /// entry.
        /// </summary>
        ChangeBalanceInfo lastAdded;

        public CacheChangeBalance (bool isDocumentAccounting)
        {
            this.IsDocumentAccounting = isDocumentAccounting;
        }
        public void Add (ChangeBalanceInfo newChangeBalance)
        {
            // Mutates the caller's object: a change with zero deliveryBalance takes its own date
            // as dateCompensation.
            if (newChangeBalance.deliveryBalance == 0)
                newChangeBalance.dateCompensation = newChangeBalance.date;

            lastAdded = newChangeBalance;

            if (firstNotCompensation == null)
            {
                PushValue (newChangeBalance);
                return;
            }

            // The cursor is on the sentinel, so the new entry becomes the cursor; execution
            // continues and the guid check below then matches the entry with itself.
            if (firstNotCompensation.value == null)
            {
                PushValue (newChangeBalance);
            }

            // entity_guid is nullable, so two changes without a guid also count as equal here.
            if (IsCompensateCurrentTop (newChangeBalance))
            {
                var top = firstNotCompensation.value;
                // If no later entry has a nonzero deliveryBalance, the method returns and the
                // entry keeps its old change; otherwise the matched entry is still overwritten,
                // since top was captured before the cursor moved.
                if (newChangeBalance.IsCompensationChBalance && newChangeBalance.IsFullCompensation (top.startChangeSum))
                {
                    if (!MoveToNotCompensated ())
                        return;
                }

                top.ChangeBalanceInfo = newChangeBalance;
            }
            else
            {
                // If the cursor is on the first entry and the change is negative, or on a later
                // entry and the change is positive, and the cursor entry's deliveryBalance is
                // nonzero, the change is appended and the cursor stays.
                if ((IsFirstElement (firstNotCompensation) && newChangeBalance.changeSum < 0) ||
                    (!IsFirstElement (firstNotCompensation) && newChangeBalance.changeSum > 0    ))
                {
                    var deliveryBalance = firstNotCompensation.value.ChangeBalanceInfo.deliveryBalance;
                    if(deliveryBalance != 0)
                    {
                        listUniqueCompensation.PushTop (new ChangeBalanceWithStartChangeSum (newChangeBalance, newChangeBalance.StartChangeBalance));
                        return;
                    }
                }
                listUniqueCompensation.PushTop (new ChangeBalanceWithStartChangeSum (newChangeBalance, newChangeBalance.StartChangeBalance));

                // Example with the cursor past the first entry: changeSum -10 and a cursor
                // deliveryBalance of 5 advances the cursor, while a deliveryBalance of -5 leaves
                // it in place.
                if (newChangeBalance.changeSum > 0)
                {
                    if (firstNotCompensation.value.ChangeBalanceInfo.deliveryBalance == 0)
                        MoveToNextNotCompensation ();
                }
                else
                {
                    if (firstNotCompensation.value.ChangeBalanceInfo.deliveryBalance >= 0)
                        MoveToNextNotCompensation ();
                }
            }
        }

        private void PushValue (ChangeBalanceInfo newChangeBalance)
        {
            firstNotCompensation = listUniqueCompensation.PushTop (new ChangeBalanceWithStartChangeSum (newChangeBalance, newChangeBalance.StartChangeBalance));
        }

        private bool IsCompensateCurrentTop (ChangeBalanceInfo newChangeBalance)
        {
            return newChangeBalance.entity_guid == firstNotCompensation.value.ChangeBalanceInfo.entity_guid;
        }

        public ChangeBalanceInfo NextNotCompensation (ChangeBalanceInfo newChangeBalance)
        {
            if (firstNotCompensation == null)
                return null;
            if (firstNotCompensation.value == null)
                return null;

            // Returns the cursor entry without moving the cursor, so repeated calls give the same
            // entry until Add moves the cursor.
            if (IsDocumentAccounting)
                return firstNotCompensation.value.ChangeBalanceInfo;

            var firstNotCompensationValue =  firstNotCompensation.value;
            var notCompensation = firstNotCompensationValue.ChangeBalanceInfo;
            if (newChangeBalance.changeSum == 0)
                return notCompensation;

            if (newChangeBalance.changeSum > 0)
            {
                if (notCompensation.deliveryBalance < 0)
                    return notCompensation;
                else if (MoveToNextNotCompensation ())
                {
                    return firstNotCompensation.value.ChangeBalanceInfo;
                }
            }
            else
            {
                if (notCompensation.deliveryBalance > 0 ||
                    (notCompensation.deliveryBalance == 0 && firstNotCompensationValue.startChangeSum < 0))
                    return notCompensation;
                else
                {
                    // Unless the change is DebitoreCorrect, a negative change whose own
                    // deliveryBalance is zero or more advances forward like a positive one.
                    if (newChangeBalance.changeBalanceType_id != (int)ChangeBalanceTypeCode.DebitoreCorrect && newChangeBalance.deliveryBalance >= 0)
                    {
                        if (MoveToNextNotCompensation ())
                        {
                            return firstNotCompensation.value.ChangeBalanceInfo;
                        }
                        return null;
                    }

                    // Walks back to the first earlier entry whose startChangeSum has the same sign
                    // as changeSum: for changeSum -50, startChangeSum -30 gives 1500 and is
                    // returned, while 20 gives -1000 and the walk continues.
                    while (MoveToPrevNotCompensation ())
                    {
                        if (firstNotCompensation.value.startChangeSum * newChangeBalance.changeSum > 0)
                            return firstNotCompensation.value.ChangeBalanceInfo;
                    }

                    if (firstNotCompensation.value == null)
                        return null;

                    if (firstNotCompensation.value.startChangeSum >= 0)
                        this.MoveToLastCompensation ();
                }
            }
            return null;
        }

        public ChangeBalanceInfo GetLast ()
        {
            return lastAdded;
        }

        /// <summary>
        /// On false the cursor is left on the sentinel.
        /// </summary>
        bool MoveToNextNotCompensation ()
        {
            while (listUniqueCompensation.MoveNext (ref firstNotCompensation))
                if (firstNotCompensation.value.ChangeBalanceInfo.deliveryBalance != 0)
                    return true;
            return false;
        }
        bool MoveToPrevNotCompensation ()
        {
            return listUniqueCompensation.MovePrev (ref firstNotCompensation);
        }

        private bool IsFirstElement (Node<ChangeBalanceWithStartChangeSum> notCompensation)
        {
            return ReferenceEquals (notCompensation.value, listUniqueCompensation.FirstValue ());
        }

        void MoveToLastCompensation ()
        {
            while (firstNotCompensation.next.value != null)
                listUniqueCompensation.MoveNext (ref firstNotCompensation);
        }
        bool MoveToNotCompensated ()
        {
            return MoveToNextNotCompensation ();
        }


        public IEnumerable<ChangeBalanceInfo> GetNotCompensations ()
        {
            return from el in listUniqueCompensation
                   select el.ChangeBalanceInfo;
        }
    }
}
