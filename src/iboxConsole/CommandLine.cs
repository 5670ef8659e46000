/*
 * Turns parsed console commands into calls on the shared payment controller, and turns the
 * controller's callbacks into prefixed output lines, optional monitor messages and process exit.
 * Commands such as Enable or StartPayment only start work and print an immediate success line. The
 * real outcome arrives later through the handlers wired in the constructor. Terminal outcomes go
 * through finalizeSuccess, finalizeFail or finalizeTimeout, which print a success flag, close the
 * monitor window and call Environment.Exit(0), so the exit code is 0 whatever the result. Handlers
 * that show a result on the monitor pause first so it stays visible before the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ibox.Pro.SDK.External;
using Ibox.Pro.SDK.External.Context;

namespace iboxConsole
{
    public class CommandLine
    {
        /// <summary>
        /// Prefix of every output line, giving lines shaped like ibox_Enable_success:1.
        /// </summary>
        public static readonly string consolePrefix = "ibox";
        /// <summary>
        /// Static and incremented once per log call, so log lines are numbered log0, log1 and so
        /// on, in the order they are written, across all instances.
        /// </summary>
        private static int logCount = 0;

        /// <summary>
        /// Receives all monitor text and pictures, and is closed by finalize just before the
        /// process exits.
        /// </summary>
        private MonitorPort monitorPort;

        /// <summary>
        /// PaymentController.Instance is a singleton, so the handlers and the SinglestepEMV flag
        /// set through this field apply to every user of Instance.
        /// </summary>
        PaymentController mPaymentController = PaymentController.Instance;
        /// <summary>
        /// Milliseconds to keep the success or failure picture on the monitor before finalize
        /// closes it.
        /// </summary>
        int monitorPauseSuccess = 1500;
        int monitorPauseFail = 3500;

        /// <summary>
        /// When false, no monitor text is sent and no result pause is taken; output lines and exits
        /// stay the same.
        /// </summary>
        bool useMonitor = true;

        /// <summary>
        /// Must be built before any command runs: it links the monitor back to this object for
        /// error logging and installs every callback that later ends the process.
        /// </summary>
        public CommandLine(MonitorPort monitorPort)
        {
            this.monitorPort = monitorPort;
            this.monitorPort.setCommandLine(this);

            // Fixed answers to interactive requests: the first offered application, schedule
            // always accepted, and false when schedule creation fails.
            mPaymentController.SelectApplicationDelegate = onRequestSelectApplication;
            mPaymentController.ConfirmScheduleDelegate = onRequestConfirmSchedule;
            mPaymentController.ScheduleCreationFailedDelegate = onScheduleCreationFailed;

            // Outcome events; each handler below decides on its own whether the process ends.
            mPaymentController.ErrorEvent += onPaymentError;
            mPaymentController.ReaderEvent += onReaderEvent;
            mPaymentController.TransactionStartedEvent += onTransactionStarted;
            mPaymentController.TransactionFinishedEvent += onPaymentFinished;
            mPaymentController.ReverseEvent += onReverseEvent;
        }

        /// <summary>
        /// Only the value 1 turns the monitor on; 0, 2 or any other integer turns it off.
        /// </summary>
        public void Monitor(string enable)
        {
            useMonitor = int.Parse(enable) == 1;
        }

        public void Enable(string reader, string btPort)
        {
            try
            {
                // Parsing ignores case, so p17 and P17 name the same reader type; btPort is null
                // when the command gave no port.
                ReaderType readerType = (ReaderType)Enum.Parse(typeof(ReaderType), reader, true);

                mPaymentController.SetReaderType(readerType, btPort);
                mPaymentController.Enable();
                // Prints success without finalizing, so later commands in the same input still
                // run.
                printSuccess("Enable", true);
            }
            catch (InvalidOperationException ex)
            {
                // Only an InvalidOperationException is reported here; it ends the process with
                // success 0.
                printValue("Enable", "error", ex.Message);
                finalizeFail("Enable");
            }
        }

        /// <summary>
        /// Same pattern as Enable: prints success and continues, or reports the exception message
        /// and exits.
        /// </summary>
        public void Disable()
        {
            try
            {
                mPaymentController.Disable();
                printSuccess("Disable", true);
            }
            catch (InvalidOperationException ex)
            {
                printValue("Disable", "error", ex.Message);
                finalizeFail("Disable");
            }
        }
    
        /// <summary>
        /// Reports success right after passing the pair on; nothing here checks the values.
        /// </summary>
        public void SetCredentials(string login, string password)
        {
            mPaymentController.SetCredentials(login, password);
            printSuccess("SetCredentials", true);
        }
    
        public void StartPayment(params string[] list)
        {
            // An empty list ends the process inside finalizeFail, so the code below never runs
            // with list[0] missing.
            if (list.Length == 0)
            {
                printValue("StartPayment", "error", "StartPayment has at least one parameter - amount");
                finalizeFail("StartPayment");
            }
    
            try
            {
                PaymentContext context = new PaymentContext();
                // Invariant culture means a dot is the decimal separator on any system locale,
                // e.g. 100.10 parses to 100.10; the currency is always RUB.
                context.Amount = Decimal.Parse(list[0], System.Globalization.CultureInfo.InvariantCulture);
                context.Currency = Currency.RUB;

                // Set on every call, so a value from an earlier payment never carries over; only 1
                // turns it on.
                if (list.Length > 1)
                    mPaymentController.SinglestepEMV = int.Parse(list[1]) == 1;
                else
                    mPaymentController.SinglestepEMV = false;

                if (list.Length > 2)
                    context.Description = list[2];
                else
                    context.Description = null;

                

                // The payment's result, errors and reader events come through the handlers; the
                // success line printed below only covers starting.
                mPaymentController.StartPayment(context);
                log("StartPayment", context.ToString());
                printSuccess("StartPayment", true);
            }
            catch (Exception ex)
            {
                // Any exception, including a badly formatted amount or flag, ends the process with
                // success 0.
                printValue("StartPayment", "error", ex.Message);
                finalizeFail("StartPayment");
            }
        }
    
        public void StartReverse(string mode, string transactionID, string amount)
        {
            try
            {
                ReverseMode reverseMode = (ReverseMode)Enum.Parse(typeof(ReverseMode), mode, true);
                // A null or empty amount is passed as null; any other text must be an
                // invariant-culture decimal, e.g. 50.00.
                decimal? value = !String.IsNullOrEmpty(amount) ? Decimal.Parse(amount, System.Globalization.CultureInfo.InvariantCulture) : null;
                mPaymentController.StartReverse(transactionID, reverseMode, value);
                printSuccess("StartReverse", true);
            }
            catch (Exception ex)
            {
                printValue("StartReverse", "error", ex.Message);
                finalizeFail("StartReverse");
            }
        }
    
        /// <summary>
        /// Replaces newlines with the &amp;#10 marker so a multi-line message stays on one output
        /// line, e.g. ibox_StartPayment_log3:text.
        /// </summary>
        public void log(string method, string message)
        {
            Program.Output.WriteLine(String.Format("{0}_{1}_{2}{3}:{4}", consolePrefix, method, "log", logCount++, message.Replace(Environment.NewLine, "&#10")));
        }
    
        /// <summary>
        /// Writes one line shaped prefix_method_name:value; value is written unchanged, so callers
        /// must keep it on a single line themselves.
        /// </summary>
        public void printValue(string method, string name, string value)
        {
            Program.Output.WriteLine(String.Format("{0}_{1}_{2}:{3}", consolePrefix, method, name, value));
        }
    
        /// <summary>
        /// Prints only; unlike finalizeSuccess it does not end the process.
        /// </summary>
        public void printSuccess(string method, bool success)
        {
            printValue(method, "success", success ? "1" : "0");
        }
    
        /// <summary>
        /// The finalize methods print the flag, close the monitor and exit the process.
        /// </summary>
        public void finalizeSuccess(string method)
        {
            printValue(method, "success", "1");
            finalize();
        }
    
        public void finalizeFail(string method)
        {
            printValue(method, "success", "0");
            finalize();
        }
    
        /// <summary>
        /// Reached when Main's wait ends without any handler having finalized first.
        /// </summary>
        public void finalizeTimeout()
        {
            printValue("Timeout", "success", "0");
            finalize();
        }
    
        public void finalize()
        {
            // Closes the monitor before exiting, which is why result handlers sleep before calling
            // a finalize method.
            monitorPort.closeMonitor();
            // Environment.Exit ends the process at once with code 0, so no statement after a
            // finalize call ever runs.
            Environment.Exit(0);
        }
    
        private int onRequestSelectApplication(List<string> apps)
        {
            // Lists the offered applications one per line, which log turns into &#10 markers.
            log("EventRequestSelectApplication", String.Join(Environment.NewLine, apps));
            return 0; // Return position of selected application in the list
        }
    
        private Boolean onRequestConfirmSchedule(List<KeyValuePair<DateTime, decimal>> steps, decimal totalAmount)
        {
            // Each schedule step is written in KeyValuePair form, date then amount, followed by a
            // separate total line.
            log("EventRequestConfirmSchedule", String.Join(Environment.NewLine, steps));
            log("EventRequestConfirmSchedule", String.Format("Total : {0}", totalAmount));
            return true;
        }
    
        private Boolean onScheduleCreationFailed(PaymentError error, String description = null)
        {
            log("EventScheduleCreationFailed", String.Format("PAYMENT CREATION FAILED : {0}({1})", error, description ?? ""));
            return false;
        }
    
        /// <summary>
        /// Reports every reader event, maps known ones to monitor text, and ends the process only
        /// on cancelled card input or a disconnected reader.
        /// </summary>
        private void onReaderEvent(ReaderEvent readerEvent)
        {
            printValue("EventReader", "event", readerEvent.ToString());

            // Informational events append to the monitor text; the two ending events clear earlier
            // text first.
            if (useMonitor)
            {
                switch (readerEvent)
                {
                    case ReaderEvent.EVENT_MAGSTRIPE_INPUT_DETECTED:
                        monitorPort.sendText("Магнитная полоса проведена", false);
                        break;
                    case ReaderEvent.EVENT_EMV_INPUT_STARTED:
                        monitorPort.sendText("Начата чиповая транзакция", false);
                        break;
                    case ReaderEvent.EVENT_WAITING_CARD:
                        monitorPort.sendText("Ожидание проведения магнитной полосой или вставки карты", false);
                        break;
                    case ReaderEvent.EVENT_CARD_DATA_READ_ERROR:
                        monitorPort.sendText("Ошибка считывания магнитной полосы", false);
                        break;
                    case ReaderEvent.EVENT_CARD_REMOVED_SUCCESFULLY:
                        monitorPort.sendText("Можно извлечь карту", false);
                        break;
                    case ReaderEvent.EVENT_LOW_BATTERY:
                        monitorPort.sendText("Низкий заряд батареи!", false);
                        break;
                    case ReaderEvent.EVENT_CARD_INPUT_CANCELLED:
                        monitorPort.sendText("Платеж отменен пользователем", true);
                        break;
                    case ReaderEvent.EVENT_READER_DISCONNECTED:
                        monitorPort.sendText("Считыватель был отключен!", true);
                        break;
                }
            }

            // Shows the failure picture and waits monitorPauseFail so the message is visible
            // before finalize closes the monitor.
            if (readerEvent == ReaderEvent.EVENT_CARD_INPUT_CANCELLED || readerEvent == ReaderEvent.EVENT_READER_DISCONNECTED)
            {
                if (useMonitor)
                {
                    monitorPort.sendShowFail();
                    System.Threading.Thread.Sleep(monitorPauseFail);
                }
                finalizeFail(readerEvent.ToString());
            }
        }
    
        /// <summary>
        /// Every payment error ends the process with success 0, after an optional monitor message
        /// that clears earlier text.
        /// </summary>
        private void onPaymentError(PaymentError error, string errorMsg)
        {
            printValue("EventPaymentError", "event", error.ToString());
            printValue("EventPaymentError", "message", errorMsg);
            
            if (useMonitor)
            {
                switch (error)
                {
                    case PaymentError.CONNECTION:
                        monitorPort.sendText("Ошибка подключения!", true);
                        break;
                    case PaymentError.CUSTOMER_CANCEL:
                        monitorPort.sendText("Транзакция отменена!", true);
                        break;
                    case PaymentError.CARD_BLOCKED:
                        monitorPort.sendText("Карта заблокирована!", true);
                        break;
                    case PaymentError.CARD:
                        monitorPort.sendText("Ошибка карты!", true);
                        break;
                    case PaymentError.CARD_NOT_SUPPORTED:
                        monitorPort.sendText("Карта не поддерживается!", true);
                        break;
                    case PaymentError.DECLINED:
                        monitorPort.sendText("Транзакция отклонена!", true);
                        break;
                    case PaymentError.READER:
                        monitorPort.sendText("Ошибка ридера!", true);
                        break;
                    case PaymentError.EMV:
                        monitorPort.sendText("Общая ошибка EMV!", true);
                        break;
                    case PaymentError.FALLBACK:
                        monitorPort.sendText("Чиповая транзакция не разрешена!", true);
                        break;
                    case PaymentError.INTERRUPTED:
                        monitorPort.sendText("Транзакция прервана!", true);
                        break;
                    case PaymentError.AMOUNT_EQUAL_ZERO:
                        monitorPort.sendText("Попытка провести транзакцию на нулевую сумму!", true);
                        break;
                    case PaymentError.PAYMENT:
                        monitorPort.sendText("Ошибка выполнения платежа!", true);
                        break;
                    case PaymentError.UNAUTHORIZED:
                        // Adds a credentials hint only when the message contains the
                        // authorization-error phrase.
                        if (errorMsg.Contains("Ошибка авторизации"))
                        {
                            errorMsg += ". Возможно, неверный логин или пароль.";
                        }
                        monitorPort.sendText("Ошибка выполнения транзакции! " + errorMsg, true);
                        break;
                    // Errors without their own text show the enum name followed by the raw
                    // message.
                    default:
                        monitorPort.sendText(error.ToString() + " " + errorMsg, true);
                        break;
                }
                monitorPort.sendShowFail();
                System.Threading.Thread.Sleep(monitorPauseFail);
            }
            finalizeFail(error.ToString());
        }
    
        /// <summary>
        /// Prints the ID, which StartReverse later takes; the process keeps waiting for the payment
        /// result.
        /// </summary>
        private void onTransactionStarted(string transactionID)
        {
            printValue("TransactionStarted", "transactionID", transactionID);
            if (useMonitor)
            {
                monitorPort.sendText("Начало транзакции", true);
            }
        }
    
        /// <summary>
        /// Builds a text slip from the finished transaction, prints it as one line and ends the
        /// process with success 1.
        /// </summary>
        private void onPaymentFinished(PaymentResultContext result)
        {
            printValue("PaymentFinished", "transactionID", result.TransactionItem.ID);
    
            var builder = new StringBuilder();
            // Lines are separated by &#10 rather than newlines because printValue does not replace
            // newlines and the slip must stay one output line.
            builder.Append("___________SLIP___________&#10");
            builder.AppendFormat("Дата и время операции: {0}&#10", result.TransactionItem.Date);
            builder.AppendFormat("Терминал: {0}&#10", result.TransactionItem.TerminalName);
            builder.AppendFormat("Чек: {0}&#10", result.TransactionItem.Invoice);
            builder.AppendFormat("Код подтверждения: {0}&#10", result.TransactionItem.AcquirerApprovalCode);
            // Each asterisk in the masked PAN is widened, e.g. 4111*1111 becomes 4111 **** 1111.
            builder.AppendFormat("Карта: {0} {1}&#10", result.TransactionItem.Card.IIN, result.TransactionItem.Card.PANMasked.Replace("*", " **** "));
            // When present, EMV tags are listed as key: value in the dictionary's enumeration
            // order.
            if (result.TransactionItem.EMVData != null)
            {
                foreach (string key in result.TransactionItem.EMVData.Keys)
                {
                    builder.AppendFormat("{0}: {1}&#10", key, result.TransactionItem.EMVData[key]);
                }
            }
            builder.AppendFormat("Имя: {0}&#10", result.TransactionItem.CardholderName);
            builder.AppendFormat("Операция: {0}&#10", result.TransactionItem.Operation);
            // Amount is shown with two decimals, e.g. 100.1 as 100.10; the fee and status lines
            // are fixed text.
            builder.AppendFormat("Итого: {0:0.00} р&#10", result.TransactionItem.Amount);
            builder.Append("Комиссия: 0.00 р&#10");
            builder.Append("Статус: Успешно&#10");
            // A signature line takes precedence; the PIN line appears only for chip input that
            // needs no signature, and other inputs get neither.
            if (result.TransactionItem.SignatureRequired)
                builder.Append("Подпись клиента____________________&#10");
            else if (result.TransactionItem.InputType == Entry.InputType.CHIP)
                builder.Append("Подтверждено вводом PIN&#10");

            printValue("PaymentFinished", "slip", builder.ToString());

            if (useMonitor)
            {
                monitorPort.sendText("Транзакция проведена", true);
                monitorPort.sendShowSuccess();
                System.Threading.Thread.Sleep(monitorPauseSuccess);
            }
            // Success is reported only here, after the slip, so a caller sees the slip line before
            // the final success flag.
            finalizeSuccess("PaymentFinished");
        }
    
        /// <summary>
        /// Shows the message on the monitor, adds a failure text and picture for the two failure
        /// events, and ends the process only for those.
        /// </summary>
        private void onReverseEvent(ReverseEvent reverseEvent, string message)
        {
            printValue("EventReverse", "event", reverseEvent.ToString());
            printValue("EventReverse", "message", message);

            if (useMonitor)
            {
                monitorPort.sendText(message, true);
                if (reverseEvent == ReverseEvent.NO_TRANSACTION_FOUND)
                {
                    monitorPort.sendText("Транзакция не найдена!", false);
                    monitorPort.sendShowFail();
                    System.Threading.Thread.Sleep(monitorPauseFail);
                }
                else if (reverseEvent == ReverseEvent.REQUEST_FAILED)
                {
                    monitorPort.sendText("Операция отмены/возврата не может быть выполнена", false);
                    monitorPort.sendShowFail();
                    System.Threading.Thread.Sleep(monitorPauseFail);
                }
            }

            // Other reverse events leave the process running until another event finalizes it or
            // Main's timeout fires.
            if (reverseEvent == ReverseEvent.REQUEST_FAILED || reverseEvent == ReverseEvent.NO_TRANSACTION_FOUND)
                finalizeFail(reverseEvent.ToString());
        }
    
    }
}
