// Stand-in for the iBox Pro SDK's PaymentController, written from iboxConsole's calls: it simulates
// the card reader (with one chip card in it) and the iBox payment and sign-in server, which keeps
// its transactions in a file in the system temp folder. It is not the real SDK.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Ibox.Pro.SDK.External.Context;

namespace Ibox.Pro.SDK.External
{
    public enum ReaderType { P15, P16, P17 }

    public enum Currency { RUB }

    public enum ReverseMode { Cancel, CancelCNP, Return }

    public enum ReaderEvent
    {
        EVENT_MAGSTRIPE_INPUT_DETECTED, EVENT_EMV_INPUT_STARTED, EVENT_WAITING_CARD, EVENT_CARD_DATA_READ_ERROR,
        EVENT_CARD_REMOVED_SUCCESFULLY, EVENT_LOW_BATTERY, EVENT_CARD_INPUT_CANCELLED, EVENT_READER_DISCONNECTED
    }

    public enum PaymentError
    {
        CONNECTION, CUSTOMER_CANCEL, CARD_BLOCKED, CARD, CARD_NOT_SUPPORTED, DECLINED, READER, EMV, FALLBACK,
        INTERRUPTED, AMOUNT_EQUAL_ZERO, PAYMENT, UNAUTHORIZED
    }

    public enum ReverseEvent { NO_TRANSACTION_FOUND, REQUEST_FAILED }

    public static class Entry
    {
        public enum InputType { CHIP, SWIPE }
    }

    public class PaymentController
    {
        public static readonly PaymentController Instance = new PaymentController();

        public Func<List<string>, int> SelectApplicationDelegate;
        public Func<List<KeyValuePair<DateTime, decimal>>, decimal, bool> ConfirmScheduleDelegate;
        public Func<PaymentError, string, bool> ScheduleCreationFailedDelegate;

        public event Action<PaymentError, string> ErrorEvent;
        public event Action<ReaderEvent> ReaderEvent;
        public event Action<string> TransactionStartedEvent;
        public event Action<PaymentResultContext> TransactionFinishedEvent;
        public event Action<ReverseEvent, string> ReverseEvent;

        public bool SinglestepEMV { get; set; }

        // The simulated chip card
        private static readonly string cardNumber = "4276380012345678";
        private static readonly List<string> cardApplications = new List<string> { "VISA DEBIT", "VISA ELECTRON" };

        private string terminalName;
        private bool enabled;
        private string login;
        private string password;

        private static string storeFile
        {
            get { return Path.Combine(Path.GetTempPath(), "ibox-server-transactions.txt"); }
        }

        public void SetReaderType(ReaderType readerType, string port)
        {
            terminalName = ("iBox " + readerType + " " + port).Trim();
        }

        public void Enable()
        {
            enabled = true;
        }

        public void Disable()
        {
            if (!enabled)
                throw new InvalidOperationException("Reader is not enabled");
            enabled = false;
        }

        public void SetCredentials(string login, string password)
        {
            this.login = login;
            this.password = password;
        }

        public void StartPayment(PaymentContext context)
        {
            if (!enabled)
                throw new InvalidOperationException("Reader is not enabled");
            startOnServer(() =>
            {
                if (context.Amount <= 0)
                {
                    ErrorEvent?.Invoke(PaymentError.AMOUNT_EQUAL_ZERO, "Сумма платежа должна быть больше нуля");
                    return;
                }
                ReaderEvent?.Invoke(External.ReaderEvent.EVENT_WAITING_CARD);
                Thread.Sleep(500); // the card goes in
                ReaderEvent?.Invoke(External.ReaderEvent.EVENT_EMV_INPUT_STARTED);
                string application = cardApplications[SelectApplicationDelegate(cardApplications)];
                string transactionID = Guid.NewGuid().ToString();
                TransactionStartedEvent?.Invoke(transactionID);
                ReaderEvent?.Invoke(External.ReaderEvent.EVENT_CARD_REMOVED_SUCCESFULLY);
                finish(transactionID, "", context.Amount, "Оплата", new Dictionary<string, string> { { "APP", application } });
            });
        }

        public void StartReverse(string transactionID, ReverseMode mode, decimal? amount)
        {
            startOnServer(() =>
            {
                var transactions = File.Exists(storeFile) ? File.ReadAllLines(storeFile).Select(line => line.Split('\t')).ToList() : new List<string[]>();
                var payment = transactions.FirstOrDefault(t => t[0] == transactionID && t[1] == "");
                if (payment == null)
                {
                    ReverseEvent?.Invoke(External.ReverseEvent.NO_TRANSACTION_FOUND, "Транзакция " + transactionID + " не найдена");
                    return;
                }
                decimal remaining = decimal.Parse(payment[2], CultureInfo.InvariantCulture)
                    - transactions.Where(t => t[1] == transactionID).Sum(t => decimal.Parse(t[2], CultureInfo.InvariantCulture));
                decimal value = amount ?? remaining;
                if (value <= 0 || value > remaining)
                {
                    ReverseEvent?.Invoke(External.ReverseEvent.REQUEST_FAILED, String.Format("Сумма {0} не может быть возвращена, остаток по транзакции {1}", value, remaining));
                    return;
                }
                finish(Guid.NewGuid().ToString(), transactionID, value, mode == ReverseMode.Return ? "Возврат" : "Отмена", null);
            });
        }

        // Runs a request on its own thread, as the server answers later, once the login is checked
        private void startOnServer(Action request)
        {
            new Thread(() =>
            {
                Thread.Sleep(200);
                if (String.IsNullOrEmpty(login) || String.IsNullOrEmpty(password))
                    ErrorEvent?.Invoke(PaymentError.UNAUTHORIZED, "Ошибка авторизации");
                else
                    request();
            }).Start();
        }

        private void finish(string transactionID, string paymentID, decimal amount, string operation, Dictionary<string, string> emvData)
        {
            int invoice = File.Exists(storeFile) ? File.ReadAllLines(storeFile).Length + 1 : 1;
            File.AppendAllText(storeFile, String.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\n", transactionID, paymentID, amount));

            var item = new TransactionItem
            {
                ID = transactionID,
                Date = DateTime.Now,
                TerminalName = terminalName,
                Invoice = invoice.ToString(),
                AcquirerApprovalCode = transactionID.Substring(0, 6).ToUpperInvariant(),
                Card = new Card { IIN = cardNumber.Substring(0, 6), PANMasked = "*" + cardNumber.Substring(cardNumber.Length - 4) },
                EMVData = emvData,
                CardholderName = "IVAN PETROV",
                Operation = operation,
                Amount = amount,
                InputType = Entry.InputType.CHIP
            };
            TransactionFinishedEvent?.Invoke(new PaymentResultContext { TransactionItem = item });
        }
    }
}
