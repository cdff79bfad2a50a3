/*
 * Maps change-balance type codes to short letter codes, one entry for each of seven types.
 */
using System.Collections.Generic;

namespace ChangeBalances
{
    public static class ChangeBalanceTypeString
    {
        /// <summary>
        /// The collection initializer calls Add, so two types with the same int value would throw
        /// at class initialization; the indexer throws KeyNotFoundException for an unlisted code.
        /// </summary>
        public static readonly Dictionary<int, string> ChangeBalanceTypeCodeToString = new Dictionary<int, string>{{(int)ChangeBalanceTypeCode.Delivery, "D"},
                                                                {(int)ChangeBalanceTypeCode.Payment, "P"},
                                                                {(int)ChangeBalanceTypeCode.PaymentOrder, "PO"},
                                                                {(int)ChangeBalanceTypeCode.Return, "R"},
                                                                {(int)ChangeBalanceTypeCode.DebitoreCorrect, "DC"},
                                                                {(int)ChangeBalanceTypeCode.Init, "I"},
                                                                {(int)ChangeBalanceTypeCode.PaymentOrderOutcome, "POO"},
                                                                };
    }
}
