using System;
using System.Threading;
using System.Runtime.InteropServices;
using NLog;
using System.Diagnostics;
using Helpers;

namespace Dalmera.Терминал
{
	/// <summary>
	/// Класс для работы с COM-объектом шлюза для работы с банковскими терминалами
	/// по стандарту EMV 4.0 (AC_ECR_EMV_40_soft.exe).
	/// 
	/// Об ошибках рекомендуется читать здесь:
	/// >i100166.html<
	/// 
	/// По полю 39 стандарта ISO8583 см. также:
	/// >40038.html<
	/// пример приложения на VB:
	/// >i16035.html<
	/// 
	/// LastResult
	///     0 - команда выполнена
	///     1 - ошибка выполнения команды, выкинуть исключение с расшифровкой
	///     2 - операция выполняется. перед дальнейшим ожиданием проверяем LastStatMsgDescription на наличие инструкций пользователю
	///         
	/// LastErrorCode
	/// 	1 - ошибка транспортного уровня
	/// 	4 - ошибка бизнес уровня
	/// 
	/// ResponseCode (расшифровка кодов)
	/// 	05 - транзакция отклонена
	/// 	06 - системная ошибка
	/// 
	/// LastErrorDescription
	///		1) при LastErrorCode=1 - код ошибки в виде такой строки: "-12"
	///		2) при LastErrorCode=4 - (непонятно) код ошибки в виде такой строки: "0000:00"
	///
	/// Примеры LastStatMsgDescription 
	/// 	Вставьте карту клиента
	/// 	Приложите карту клиента
	/// 	Введите PIN-код 
	/// 	Запрашиваем авторизацию
	/// 	Введите сумму операции
	/// 
	/// </summary>
	public class ECRCommX : IDisposable
	{
		private static volatile Type type;
		private readonly Lazy<comobj> lazy_com_obj = new Lazy<comobj>(() =>
		{
			// компилятор не может нормально передать IBPOSIntf, поэтому явно указываем тип при создании
			if (type == null)
				type = Type.GetTypeFromProgID("ECRCommX.BPOS1Lib", true);

			// The COM object is created on first use of t, not in the constructor, so a class that
			// is never used never loads the gateway.
			var obj = Activator.CreateInstance(type);
			return new comobj(obj);
		}, LazyThreadSafetyMode.ExecutionAndPublication);

		private dynamic t { get { return lazy_com_obj.Value.dyn; } }

		#region settings

		/// <summary>
		/// COM-порт (если null, определяется автоматически)
		/// </summary>
		public string Port { get; set; }
		/// <summary>
		/// Скорость работы COM-порта. Рекомендуемая скорость 115200.
		/// </summary>
		public int Bitrate { get; set; }

		/// <summary>
		/// Идентификатор магазина/торговца. Для авторизации и идентификации терминала в Банке.
		/// </summary>
		public int Merchant_id { get; set; }
		#endregion

		public ECRCommX()
		{
			Merchant_id = 1;
			Bitrate = 115200;
		}

		static int get_port_number(string port)
		{
			// Only names like "COM3" are accepted; "COM3" gives 3, anything else throws. A
			// non-numeric tail makes int.Parse throw FormatException.
			if (port.StartsWith("COM"))
				return int.Parse(port.Substring(3));
			throw new InvalidOperationException("Недопустимый порт");
		}

		public bool IsOpen { get; private set; }

		public void Open()
		{
			lock (this)
			{
				// Must come before the port is opened; the argument selects the language of error
				// descriptions.
				t.SetErrorLang(2); // тут члены тоже обязательно через "t."
				if (string.IsNullOrEmpty(Port))
					t.CommOpenAuto(Bitrate);
				else
					t.CommOpen(get_port_number(Port), Bitrate);
				// Set only after the open call returns, so a failed open leaves IsOpen false and
				// Close will not call CommClose.
				IsOpen = true;
			}
		}

		public void Close()
		{
			lock (this)
			{
				if (IsOpen)
					t.CommClose();
				IsOpen = false;
			}
		}
		public void Dispose()
		{
			lock (this)
			{
				// Checking IsValueCreated keeps Dispose from creating the COM object just to
				// release it.
				if (lazy_com_obj.IsValueCreated)
				{
					Close();
					lazy_com_obj.Value.Dispose();
				}
			}
		}


		int _aborting_internal;
		/// <summary>
		/// Reading the flag also resets it to false, so each cancel request is observed at most
		/// once.
		/// </summary>
		bool aborting { get { return Interlocked.Exchange(ref _aborting_internal, 0) == 1; } set { Interlocked.Exchange(ref _aborting_internal, value ? 1 : 0); } }


		static readonly Logger logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Ожидает результат выполнения последней команды
		/// </summary>
		/// <returns>Возвращает true, если есть результат. Если задать throw_on_error=false, то
		/// в случае ошибки будет возвращено false</returns>
		bool wait(bool throw_on_error = true)
		{
			// Polls LastResult until 0 or 1; there is no timeout here, so the loop ends only when
			// the gateway reports a result or an error.
			string prev_descr = null;
			int iters = 1;
			var sw = Stopwatch.StartNew();
			try
			{
				while (true)
				{
					int last_result = (int)t.LastResult;
					logger.Trace("{1}. last_result={0}", last_result, iters);
					switch (last_result)
					{
						case 0:
							return true;
						case 1:
							// Returns false without reading the error details and without checking
							// the cancel flag.
							if (!throw_on_error)
								return false;

							int ec = (int)t.LastErrorCode;
							// Read and cleared before the error is decoded: if Cancel was called
							// during this command, the failure is reported as
							// OperationCanceledException rather than as a terminal error, and the
							// flag does not carry over to the next wait.
							if (aborting)
								throw new OperationCanceledException();
							if (ec != 4)
								throw new ECRCommXException(string.Format("Ошибка при работе с терминалом: {0}", (string)t.LastErrorDescription))
								{
									ErrorCode = ec,
								};
							// With LastErrorCode 4 the reason is the ISO8583 response code, so it
							// is decoded; other codes carry only the description string.
							ISO8583_ResponseCode response = (ISO8583_ResponseCode)(int)t.ResponseCode;
							throw new ECRCommXException("Ошибка при работе с терминалом: " + response)
							{
								ErrorCode = ec,
								ResponseCode = response,
							};
						case 2:
							// обновить LastStatMsgDescription
							string descr = (string)t.LastStatMsgDescription;
							// Only a new, non-empty prompt is raised to the cashier, so the 20 ms
							// polling does not repeat the same message.
							if (prev_descr != descr && descr != null && descr != "")
							{
								prev_descr = descr;
								StatusChanged.InvokeIfNotNull(descr);
							}
							Thread.Sleep(20);
							break;
						default:
							logger.Warn("Неизвестное состояние терминала: LastResult = {0}", last_result);
							break;
					}
					iters++;
				}
			}
			finally
			{
				logger.Trace("time: {0}", sw.Elapsed);
			}

		}

		public event Action<string> StatusChanged;

		/// <summary>
		/// Обычный цикл работы с Классом ECRCommX
		/// 
		/// 1. Подготавливаем Класс к работе
		/// 2. Устройство присылает запрос
		/// 3. Отправляем запрос устройству (на успех не рассчитываем)
		/// 4. Ожидаем ответа устройства. (раз в 20 мс проверяем LastResult, 0 - ответ получен, 1 - ошибка, 2 - нет ответа, но устройство работает). (закончить ожидание можно с помощью Cancel).
		/// 5. повторяем...
		/// 6. Завершаем работу с Классом (выгружаем из памяти).
		/// </summary>
		TransactionInfo FT(Action cmd, bool confirm = true)
		{
			lock (this)
			{
				// В железном терминале наблюдается застревание на 7..10 секунд на этапах 
				// ожидания ввода карты и работы с картой, если программа не отвечает в эти
				// моменты, то это можно понимать, как то, что одно Cancel сработало в эти моменты,
				// а другое Cancel, пришедшее после операции сработало во время выполнения следующей
				// операции
				aborting = false;

				cmd();

				wait();
				// Transaction fields are read right after the command succeeds and before Confirm,
				// which issues a new command.
				TransactionInfo ti = new TransactionInfo()
				{
					InvoiceNumber = (uint)t.InvoiceNum, // параметр в отчете после покупки
					AuthCode = (string)t.AuthCode, // параметр банка
					RRN = (string)t.RRN, // параметр в отчете после покупки
				};
				if (confirm)
				{
					logger.Debug("Confirm()");
					t.Confirm();

					wait();
				}
				// после успешного Confirm можно получить лог
				ti.Receipt = get_receipt();
				return ti;
			}
		}

		string get_receipt()
		{
			t.ReqCurrReceipt();
			// A missing receipt is not an error: a failure or an empty string gives null, so a
			// completed transaction is still returned.
			if (wait(throw_on_error: false))
			{
				string receipt = (string)t.Receipt;
				if (receipt != null && receipt != "")
					return receipt;
			}
			return null;
		}

		/// <summary>
		/// Используется для прерывания работы ОПОСа (операционного программного средства) (например,
		/// если пользователь пытается отменить операцию). После вызова Cancel выполнение команды может длиться дальше.
		/// 
		/// Если после отправки запроса на отмену не обновляется статус (LastStatMsgDescription),
		/// то ожидание команды прекращается по таймауту, описанному в Документации.
		/// </summary>
		public void Cancel()
		{
			logger.Debug("Cancel()");
			// The flag is set before t.Cancel so that an error caused by the cancel is already
			// seen as a cancellation by wait.
			aborting = true;
			// Not under the lock, so it can interrupt an operation running in FT on another
			// thread.
			t.Cancel();
		}

		/// <summary>
		/// Совершить операцию покупки на терминале
		/// </summary>
		/// <param name="amount">Сумма</param>
		/// <param name="add_amount">Сумма чаевых (TipsAmount)</param>
		public TransactionInfo Purchase(decimal amount, decimal add_amount = 0)
		{
			logger.Debug("Purchase({0}, {1})", amount, add_amount);
			return FT(() =>
			{
				// Amounts go to the gateway in kopecks, converted by convert.to_коп.
				t.Purchase(convert.to_коп(amount), convert.to_коп(add_amount), Merchant_id);
			});
		}

		/// <summary>
		/// Совершить возврат на терминале
		/// </summary>
		/// <param name="amount">Сумма</param>
		/// <param name="RRN">RRN оригинальной транзакции (для Void или Refund)</param>
		public TransactionInfo Refund(decimal amount, string RRN)
		{
			logger.Debug("Refunc({0}, '{1}')", amount, RRN);
			return FT(() =>
			{
				// The second argument, the additional amount, is always 0 for a refund.
				t.Refund(convert.to_коп(amount), 0, Merchant_id, RRN);
			});
		}

		/// <summary>
		/// Отменить не подтвержденную ранее покупку на терминале
		/// </summary>
		/// <param name="invoice_number">Номер транзакции</param>
		public TransactionInfo Void(uint invoice_number)
		{
			logger.Debug("Void({0})", invoice_number);
			// Void cancels an unconfirmed purchase, so it is not confirmed itself.
			return FT(() =>
			{
				t.Void(invoice_number, Merchant_id);
			}, confirm: false);
		}

		private class comobj : IDisposable
		{
			public readonly object obj;
			public readonly dynamic dyn;

			public comobj(object obj)
			{
				this.obj = obj;
				dyn = obj;
			}

			public void Dispose()
			{
				// Releases all runtime references to the object, so neither obj nor dyn may be
				// used after this.
				Marshal.FinalReleaseComObject(obj);
			}
		}
	}
}
