using System.Collections.Generic;

namespace ChangeBalances
{
    /// <summary>
    /// Short codes for each change type. A type missing from this map has no code, so lookups must
    /// handle a missing key.
    /// </summary>
    public static class ChangeBalanceTypeString
    {
        public static readonly Dictionary<int, string> ChangeBalanceTypeCodeToString = new Dictionary<int, string>{{(int)ChangeBalanceTypeCode.Debit, "D"},
                                                                {(int)ChangeBalanceTypeCode.Payment, "P"},
                                                                {(int)ChangeBalanceTypeCode.PaymentOther, "PO"},
                                                                {(int)ChangeBalanceTypeCode.Return, "R"},
                                                                {(int)ChangeBalanceTypeCode.DebitCorrection, "DC"},
                                                                {(int)ChangeBalanceTypeCode.StartBalance, "I"},
                                                                {(int)ChangeBalanceTypeCode.PaymentOtherBefore, "POO"},
                                                                };
    }
}
