/*
 * Runs the built iboxConsole end to end through ConsoleRun, one process per run call, and checks
 * the key:value lines it prints for each semicolon-separated command string. Most tests assert
 * that the last line is a success flag named after the command, or after the error or reverse
 * event, that ended the run. Runs within one test share the ConsoleRun instance and so its temp
 * folder, which holds the payment server's transaction file. xUnit builds a new instance for each
 * test, so no test sees another's transactions.
 */
using System.Linq;
using Xunit;

namespace iboxConsole.Tests
{
    public class ConsoleTests : ConsoleRun
    {
        /// <summary>
        /// Prefix that signs in before the commands that follow it. Without SetCredentials, every
        /// server request ends in UNAUTHORIZED.
        /// </summary>
        private const string signIn = "Monitor 0; SetCredentials login pass; ";

        [Fact]
        public void WithoutArgumentsPrintsUsage()
        {
            Assert.Contains("Available methods:", run(null));
        }

        [Fact]
        public void PaymentPrintsTransactionSlipAndSuccess()
        {
            var lines = run(signIn + "Enable P17; StartPayment 100.10 0 Coffee");
            Assert.Contains("ibox_Enable_success:1", lines);
            Assert.Contains("ibox_StartPayment_success:1", lines);
            // The ID announced when the transaction starts must be the one the finished payment
            // reports.
            Assert.Equal(value(lines, "ibox_TransactionStarted_transactionID"), value(lines, "ibox_PaymentFinished_transactionID"));
            // The total is written with a decimal comma, as in the ru_RU locale that ConsoleRun
            // passes through LANG.
            Assert.Contains("Итого: 100,10 р", value(lines, "ibox_PaymentFinished_slip"));
            Assert.Equal("ibox_PaymentFinished_success:1", lines.Last());
        }

        [Fact]
        public void PaymentIsShownOnCustomerDisplay()
        {
            // Leaves out "Monitor 0", and then the customer display's lines are expected in
            // standard error, where the Monitor program prefixes each one with "Monitor: ".
            var lines = run("Enable P17; SetCredentials login pass; StartPayment 100.10");
            Assert.Equal("ibox_PaymentFinished_success:1", lines.Last());
            Assert.DoesNotContain(lines, line => line.Contains("monitor_send"));
            Assert.Contains("Monitor: clear::Начало транзакции", display);
            Assert.Contains("Monitor: clear::Транзакция проведена", display);
            Assert.Contains("Monitor: pictureSuccess::", display);
        }

        [Fact]
        public void ReverseInLaterRunTakesNoMoreThanRemains()
        {
            // Each later run reads the payment from the transaction file left by this run in the
            // shared temp folder.
            var id = value(run(signIn + "Enable P17; StartPayment 100.10"), "ibox_PaymentFinished_transactionID");

            var returned = run(signIn + "StartReverse return " + id + " 40.50");
            Assert.Contains("Итого: 40,50 р", value(returned, "ibox_PaymentFinished_slip"));
            Assert.Equal("ibox_PaymentFinished_success:1", returned.Last());

            // 100.10 minus the 40.50 already returned leaves 59.60, so asking for 70 is refused.
            // The mixed-case mode name must still be accepted.
            var aboveRemaining = run(signIn + "StartReverse cancelCNP " + id + " 70");
            Assert.Contains("ibox_EventReverse_event:REQUEST_FAILED", aboveRemaining);
            Assert.Equal("ibox_REQUEST_FAILED_success:0", aboveRemaining.Last());

            // With no amount, the whole remainder is reversed: 100.10 − 40.50 = 59.60.
            var cancelled = run(signIn + "StartReverse CANCEL " + id);
            Assert.Contains("Итого: 59,60 р", value(cancelled, "ibox_PaymentFinished_slip"));
            Assert.Equal("ibox_PaymentFinished_success:1", cancelled.Last());
        }

        [Fact]
        public void DisableNeedsEnabledReaderAndStopsPayments()
        {
            // Disable on a reader that was never enabled gives exactly the error line and the
            // failure flag.
            Assert.Equal(new[] { "ibox_Disable_error:Reader is not enabled", "ibox_Disable_success:0" }, run("Monitor 0; Disable"));

            var lines = run(signIn + "Enable P17; Disable; StartPayment 10");
            Assert.Contains("ibox_Disable_success:1", lines);
            // Once the reader is disabled, StartPayment fails at once with the reader error and no
            // payment events.
            Assert.Contains("ibox_StartPayment_error:Reader is not enabled", lines);
            Assert.Equal("ibox_StartPayment_success:0", lines.Last());
        }

        [Fact]
        public void PaymentAndReverseErrorsEndRunWithFailure()
        {
            // No SetCredentials here, so the server answers with the authorization error, and the
            // run ends on that event's flag.
            var unauthorized = run("Monitor 0; Enable P17; StartPayment 10");
            Assert.Contains("ibox_EventPaymentError_message:Ошибка авторизации", unauthorized);
            Assert.Equal("ibox_UNAUTHORIZED_success:0", unauthorized.Last());

            var zero = run(signIn + "Enable P17; StartPayment 0");
            Assert.Contains("ibox_EventPaymentError_event:AMOUNT_EQUAL_ZERO", zero);
            Assert.Equal("ibox_AMOUNT_EQUAL_ZERO_success:0", zero.Last());

            // StartReverse needs no Enable. An ID that is not in this test's transaction file is
            // reported as not found.
            var unknown = run(signIn + "StartReverse cancel unknown-id");
            Assert.Contains("ibox_EventReverse_event:NO_TRANSACTION_FOUND", unknown);
            Assert.Equal("ibox_NO_TRANSACTION_FOUND_success:0", unknown.Last());
        }

        [Fact]
        public void ParserRunsUsageExamplesAndRefusesWrongArguments()
        {
            // Accepts a lower-case reader type and a space before the semicolon.
            var example = run("Enable p17; SetCredentials login11 pass22 ; StartPayment 100.10 0 MyPayment");
            Assert.Equal("ibox_PaymentFinished_success:1", example.Last());

            // A quoted argument keeps its semicolon and space as part of one credential.
            Assert.Contains("ibox_SetCredentials_success:1", run("Monitor 0; SetCredentials \"123;1 2\" passwd; Disable"));

            // An empty command between two semicolons is passed over. SetCredentials with one
            // argument makes the output only the parser's error and failure lines.
            Assert.Equal(new[] { "ibox_Parser_error:SetCredentials requires 2 args!", "ibox_Parser_success:0" }, run("Monitor 0;; SetCredentials login"));
        }
    }

    public class TimeoutTests : ConsoleRun
    {
        [Fact]
        public void RunWithoutEndingEventTimesOut()
        {
            // Enabling alone raises no ending event, so the run is expected to end with the
            // timeout flag right after Enable's success.
            Assert.Equal(new[] { "ibox_Enable_success:1", "ibox_Timeout_success:0" }, run("Monitor 0; Enable P17"));
        }
    }
}
