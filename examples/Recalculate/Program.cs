using System;
using System.Globalization;
using ChangeBalances;

namespace Recalculate
{
    /// <summary>
    /// Recalculates one agreement from a date: Recalculate &lt;agreement_id&gt; &lt;yyyy-MM-dd&gt;.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int agreementId = int.Parse(args[0]);
            DateTime minDate = DateTime.ParseExact(args[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            DebitoreCalculator.Recalculate(minDate, agreementId, new ChangeBalanceStored(agreementId));
        }
    }
}
