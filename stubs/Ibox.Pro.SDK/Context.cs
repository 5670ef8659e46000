// Stand-in for the iBox Pro SDK's payment and result contexts, written from iboxConsole's calls.
using System;
using System.Collections.Generic;

namespace Ibox.Pro.SDK.External.Context
{
    public class PaymentContext
    {
        public decimal Amount { get; set; }
        public Currency Currency { get; set; }
        public string Description { get; set; }

        public override string ToString()
        {
            return String.Format("Amount: {0}, Currency: {1}, Description: {2}", Amount, Currency, Description);
        }
    }

    public class PaymentResultContext
    {
        public TransactionItem TransactionItem { get; set; }
    }

    public class TransactionItem
    {
        public string ID { get; set; }
        public DateTime Date { get; set; }
        public string TerminalName { get; set; }
        public string Invoice { get; set; }
        public string AcquirerApprovalCode { get; set; }
        public Card Card { get; set; }
        public Dictionary<string, string> EMVData { get; set; }
        public string CardholderName { get; set; }
        public string Operation { get; set; }
        public decimal Amount { get; set; }
        public bool SignatureRequired { get; set; }
        public Entry.InputType InputType { get; set; }
    }

    public class Card
    {
        public string IIN { get; set; }
        public string PANMasked { get; set; }
    }
}
