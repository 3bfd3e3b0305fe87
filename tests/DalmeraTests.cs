/*
 * Drives the Dalmera terminal wrapper against the BPOS1Lib class: each test opens a terminal, runs
 * purchases, refunds, voids or cancels, and checks the transaction data and decoded errors.
 * Expected values trace through that class's queued cashier prompts, invoices counted from 1, and
 * bank or link errors.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Dalmera.Терминал;
using Terminal = Dalmera.Терминал.ECRCommX;
using Xunit;

/// <summary>
/// ECRCommX gets the gateway stand-in by its private static field `type`, the part that COM
/// activation by ProgID does on Windows; then only its public calls are used.
/// </summary>
public class DalmeraTests
{
	static DalmeraTests()
	{
		// Runs once before any test; GetField gives null if the field is renamed, SetValue then
		// throws, and every test fails in type initialization.
		typeof(Terminal).GetField("type", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, typeof(global::ECRCommX.BPOS1Lib));
	}

	static Terminal Open(string port = null)
	{
		var ecr = new Terminal { Port = port };
		ecr.Open();
		return ecr;
	}

	[Fact]
	public void Open_automatic_or_by_port_and_close()
	{
		var auto = Open();
		Assert.True(auto.IsOpen);
		auto.Close();
		Assert.False(auto.IsOpen);

		var com3 = Open("COM3");
		Assert.True(com3.IsOpen);
		Assert.NotNull(com3.Purchase(1m).RRN);
		com3.Close();

		Assert.Throws<InvalidOperationException>(() => Open("LPT1"));
	}

	[Fact]
	public void Purchase_prompts_the_cashier_and_returns_the_transaction()
	{
		var ecr = Open();
		var prompts = new List<string>();
		ecr.StatusChanged += prompts.Add;

		var ti = ecr.Purchase(12.34m);

		// BPOS1Lib queues the card prompt twice but it is expected once, so StatusChanged should
		// fire only when the text changes; the last prompt comes from Confirm.
		Assert.Equal(new[] { "Вставьте карту клиента", "Введите PIN-код", "Запрашиваем авторизацию", "Подтверждение операции" }, prompts);
		Assert.Equal(1u, ti.InvoiceNumber);
		// For invoice 1 and 1234 cents the code is (1 * 7919 + 1234) % 1000000 = 9153, shown as
		// 009153; the RRN is yyMMdd plus 000001.
		Assert.Matches("^[0-9]{6}$", ti.AuthCode);
		Assert.Matches("^[0-9]{12}$", ti.RRN);
		// Amounts are kept in cents: 1234 / 100 = 12 and 1234 % 100 = 34 as D2 give 12.34.
		Assert.Contains("Сумма: 12.34", ti.Receipt);
		Assert.Contains("RRN: " + ti.RRN, ti.Receipt);
		Assert.Equal(string.Format("Invoice #1, AuthCode:{0}, RRN:{1}", ti.AuthCode, ti.RRN), ti.ToString());

		// A third decimal can't be held in whole cents, so this amount is expected to be refused.
		Assert.Throws<InvalidOperationException>(() => ecr.Purchase(12.345m));
	}

	[Fact]
	public void Refund_by_RRN_and_void_of_an_unconfirmed_purchase()
	{
		var ecr = Open();
		var bought = ecr.Purchase(5m);
		var refund = ecr.Refund(5m, bought.RRN);
		Assert.NotEqual(bought.RRN, refund.RRN);
		Assert.StartsWith("Возврат", refund.Receipt);

		// Cancelled while confirming, the next purchase stays unconfirmed; only it can be voided.
		Action<string> cancel_at_confirm = s => { if (s == "Подтверждение операции") ecr.Cancel(); };
		ecr.StatusChanged += cancel_at_confirm;
		// Cancel clears the queued prompts and swaps Confirm's outcome for link error -1, so this
		// purchase stays unconfirmed.
		Assert.Throws<OperationCanceledException>(() => ecr.Purchase(7m));
		ecr.StatusChanged -= cancel_at_confirm;
		// Invoices run 1 for the first purchase, 2 for the refund and 3 for the cancelled
		// purchase.
		var unconfirmed = refund.InvoiceNumber + 1;

		var voided = ecr.Void(unconfirmed);
		Assert.StartsWith("Отмена", voided.Receipt);
		Assert.Contains("Сумма: 7.00", voided.Receipt);
		// The second void finds the purchase already voided and ends in bank error 4.
		Assert.Equal(4, Assert.Throws<ECRCommXException>(() => ecr.Void(unconfirmed)).ErrorCode);
		// The first purchase was confirmed, and Void matches only unconfirmed purchases.
		Assert.Equal(4, Assert.Throws<ECRCommXException>(() => ecr.Void(bought.InvoiceNumber)).ErrorCode);
	}

	[Fact]
	public void Cancel_from_a_prompt_cancels_only_that_operation()
	{
		var ecr = Open();
		var cancelled = false;
		// The flag limits cancelling to the first prompt, so the second purchase runs through.
		ecr.StatusChanged += s => { if (!cancelled) { cancelled = true; ecr.Cancel(); } };
		Assert.Throws<OperationCanceledException>(() => ecr.Purchase(3m));
		// Starting a command clears leftover prompts and sets its own outcome, so the earlier
		// cancel doesn't carry over.
		Assert.NotNull(ecr.Purchase(3m).Receipt);
	}

	[Fact]
	public void Terminal_errors_are_decoded()
	{
		var ecr = Open();
		// No purchase has this RRN, so Refund ends in the bank error: code 4, response code 12.
		var refused = Assert.Throws<ECRCommXException>(() => ecr.Refund(1m, "000000000000"));
		Assert.Equal(4, refused.ErrorCode);
		Assert.Equal(12, (int)refused.ResponseCode);
		Assert.Equal("Ошибка при работе с терминалом: Код ответа: 12 (Недопустимая транзакция)", refused.Message);

		var closed = new Terminal();
		// On a terminal never opened, the command ends at once in link error 1 with description
		// -12.
		var link = Assert.Throws<ECRCommXException>(() => closed.Purchase(1m));
		Assert.Equal(1, link.ErrorCode);
		Assert.Equal("Ошибка при работе с терминалом: -12", link.Message);

		// A code with no known description is expected to show as its two-digit number alone.
		ISO8583_ResponseCode other = 5;
		Assert.Equal("Код ответа: 05", other.ToString());
		Assert.Equal("Код ответа: 05", other.Description);
		Assert.Equal("Недопустимая транзакция", ((ISO8583_ResponseCode)12).Description);
	}
}
