/*
 * One balance movement of an agreement: the signed change, the running balance after it, the
 * still-unsettled remainder in deliveryBalance, and the date it was settled, with
 * DebitoreCalculator.MaxDateCompensation meaning still open. Two helpers judge settlement from
 * those fields.
 */
using System;
using System.Diagnostics;

namespace ChangeBalances
{
    [DebuggerDisplay("ent={entityKey}, changeSum={changeSum}, balance={balance}, deliveryBalance={deliveryBalance}, comp={DebitoreDocumentKey}, dcomp={dateCompensation}, DebitoreDocumentDate={DebitoreDocumentDate}, date={date}, guid={entity_guid}")]
    public class ChangeBalanceInfo
    {
        public int id { get; set; }

        public DateTime date { get; set; }

        public int agreement_id { get; set; }

        public decimal balance { get; set; }

        public int changeBalanceType_id { get; set; }

        public decimal changeSum { get; set; }

        public string entityKey { get; set; }

        private decimal _deliveryBalance;
        public decimal deliveryBalance
        {
            get { return _deliveryBalance; }
            set { _deliveryBalance = value; }
        }

        public int? entityType_id { get; set; }

        public Guid? entity_guid { get; set; }

        public DateTime dateCompensation { get; set; }

        public bool IsFullCompensation(decimal startChangeSum)
        {
            // Settled when nothing remains in deliveryBalance or the change still equals the given
            // start sum; a settled record that still carries MaxDateCompensation counts as
            // inconsistent and throws.
            var result = deliveryBalance == 0 || changeSum == startChangeSum;
            if (result && dateCompensation == DebitoreCalculator.MaxDateCompensation)
                throw new Exception("Если баланс по отгрузке равен 0 или сумме первоначального изменения, дата компенсации должна быть не максимальной");
            return result;
        }

        public bool IsCompensationChBalance
        {
            // True when the two fields differ in sign or either is zero: deliveryBalance -40 with
            // changeSum 60 gives -2400, so true; 40 and 60 give 2400, so false.
            get { return deliveryBalance * changeSum <= 0; }
        }

        public decimal StartChangeBalance { get; set; }

        public string DebitoreDocumentKey { get; set; } // = в 1С "комментарий"

        /// <summary>
        /// Дата документа в 1С
        /// </summary>
        public DateTime DebitoreDocumentDate { get; set; }
    }
}
