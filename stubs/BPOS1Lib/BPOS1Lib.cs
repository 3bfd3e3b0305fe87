// Stand-in for the card terminal's COM gateway (ProgID ECRCommX.BPOS1Lib), which talks to the
// terminal device and the bank; neither can be had here. Only the members that Dalmera's ECRCommX
// calls. A command runs for a few reads of LastResult (2, with a cashier prompt each), then ends
// with 0 (done) or 1 (error: LastErrorCode 1 for the link, 4 with ResponseCode for the bank).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ECRCommX
{
	[ComVisible(true)]
	[ProgId("ECRCommX.BPOS1Lib")]
	public class BPOS1Lib
	{
		class Transaction
		{
			public string Kind;
			public int Amount;
			public uint Invoice;
			public string RRN, AuthCode;
			public bool Confirmed, Voided;
		}

		readonly object sync = new object();
		readonly List<Transaction> transactions = new List<Transaction>();
		readonly Queue<string> prompts = new Queue<string>();
		Action finish;
		int result;
		bool open;
		Transaction last;

		public int LastErrorCode { get; private set; }
		public string LastErrorDescription { get; private set; }
		public int ResponseCode { get; private set; }
		public string LastStatMsgDescription { get; private set; }
		public uint InvoiceNum { get; private set; }
		public string AuthCode { get; private set; }
		public string RRN { get; private set; }
		public string Receipt { get; private set; }

		public int LastResult
		{
			get
			{
				lock (sync)
				{
					if (prompts.Count > 0)
					{
						LastStatMsgDescription = prompts.Dequeue();
						return 2;
					}
					var f = finish;
					finish = null;
					if (f != null)
						f();
					return result;
				}
			}
		}

		/// <summary>
		/// The descriptions here come in one language only.
		/// </summary>
		public void SetErrorLang(int lang) { }
		public void CommOpenAuto(int bitrate) { open = true; result = 0; }
		public void CommOpen(int port, int bitrate) { open = true; result = 0; }
		public void CommClose() { open = false; }

		public void Purchase(int amount, int add_amount, int merchant_id)
		{
			run(() => done(issue("Оплата", amount + add_amount)), "Вставьте карту клиента", "Вставьте карту клиента", "Введите PIN-код", "Запрашиваем авторизацию");
		}

		public void Refund(int amount, int add_amount, int merchant_id, string rrn)
		{
			run(() =>
			{
				if (transactions.Any(t => t.Kind == "Оплата" && t.RRN == rrn))
					done(issue("Возврат", amount));
				else
					bank_error();
			}, "Приложите карту клиента", "Запрашиваем авторизацию");
		}

		public void Void(uint invoice, int merchant_id)
		{
			run(() =>
			{
				var t = transactions.FirstOrDefault(x => x.Invoice == invoice && x.Kind == "Оплата" && !x.Confirmed && !x.Voided);
				if (t == null)
				{
					bank_error();
					return;
				}
				t.Voided = true;
				done(issue("Отмена", t.Amount));
			}, "Запрашиваем авторизацию");
		}

		public void Confirm()
		{
			run(() =>
			{
				if (last == null)
				{
					bank_error();
					return;
				}
				last.Confirmed = true;
				done(last);
			}, "Подтверждение операции");
		}

		public void ReqCurrReceipt()
		{
			run(() =>
			{
				if (last == null)
				{
					bank_error();
					return;
				}
				Receipt = string.Format("{0}\r\nСумма: {1}.{2:D2}\r\nЧек: {3}\r\nRRN: {4}\r\nКод авторизации: {5}",
					last.Kind, last.Amount / 100, last.Amount % 100, last.Invoice, last.RRN, last.AuthCode);
				done(last);
			});
		}

		public void Cancel()
		{
			lock (sync)
			{
				if (prompts.Count == 0 && finish == null)
					return;
				prompts.Clear();
				finish = () => error(1, "-1");
			}
		}

		void run(Action outcome, params string[] cashier_prompts)
		{
			lock (sync)
			{
				prompts.Clear();
				if (!open)
				{
					finish = () => error(1, "-12");
					return;
				}
				foreach (var p in cashier_prompts)
					prompts.Enqueue(p);
				finish = outcome;
				result = 2;
			}
		}

		Transaction issue(string kind, int amount)
		{
			var invoice = (uint)transactions.Count + 1;
			var t = new Transaction
			{
				Kind = kind,
				Amount = amount,
				Invoice = invoice,
				RRN = DateTime.Now.ToString("yyMMdd") + invoice.ToString("D6"),
				AuthCode = ((invoice * 7919 + (uint)amount) % 1000000).ToString("D6"),
			};
			transactions.Add(t);
			return last = t;
		}

		void done(Transaction t)
		{
			InvoiceNum = t.Invoice;
			AuthCode = t.AuthCode;
			RRN = t.RRN;
			LastErrorCode = 0;
			ResponseCode = 0;
			result = 0;
		}

		void bank_error()
		{
			error(4, "0000:00");
			ResponseCode = 12;
		}

		void error(int code, string description)
		{
			LastErrorCode = code;
			LastErrorDescription = description;
			result = 1;
		}
	}
}
