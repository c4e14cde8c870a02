/*
 * Hands a report task to a remote server over TCP and checks on it there. Execute starts
 * StartReport on a pool thread, which sends the task with Command ADD and expects a reply with
 * Command ACCEPTED. CheckStatus later sends the task with QUERY_STATUS and copies the path and
 * final status once the server reports DONE or ERROR. Each exchange opens a new connection, writes
 * the serialized object, shuts down the send side and reads until the server closes. The class is
 * Serializable because the task object itself travels over the connection.
 */
using System;
using System.Net.Sockets;
using System.Windows.Forms;
using ReportPool.Core.Common;
using Allabex.Repmaker;

namespace ReportPool.Core.Dispatcher.Tasks
{
	[Serializable]
	public class TCPTask : AbstractTask
	{
		public TCPTask(TaskTemplate taskTemplate) : base(taskTemplate)
		{

		}
		public TCPTask()
		{

		}
		public override void Execute()
		{
			StartTime = System.DateTime.Now;
			ChangeStatus(ReportStatus.STARTING);

			//Начинаем выполнять задачу
			CallRepmakerTCP callRepmakerTCP = StartReport;
			// No completion callback is given, so the outcome shows only through the status
			// StartReport sets and through later CheckStatus calls.
			callRepmakerTCP.BeginInvoke(this, null, null);
		}
		private static void StartReport(ITask task)
		{
			if (task == null)
				throw new ApplicationException("Задача не инициализирована.");

			System.Diagnostics.Trace.WriteLine("CLIENT>>>> ОТПРАВЛЯЕМ НОВУЮ ЗАДАЧУ...");
			task.ChangeStatus(ReportStatus.CONNECTING);
			// Command is set before serializing so the server receives it inside the task bytes.
			task.Command = ReportCommand.ADD;
			try
			{
				using (var client = new TcpClient(DispatcherSettings.Current.ServerIP, DispatcherSettings.Current.ServerPort))
				{
					task.ChangeStatus(ReportStatus.SENDING);

					using (var stream = client.GetStream())
					{
						byte[] data = Utilities.GetBytes(task);
						// отправим задачу на сервер
						stream.Write(data, 0, data.Length);
						// Shutting down the send half tells the server the request is complete;
						// the connection stays open for the reply.
						client.Client.Shutdown(SocketShutdown.Send);
						System.Diagnostics.Trace.WriteLine("CLIENT>>>> НОВАЯ ЗАДАЧА ОТПРАВЛЕНА...ОЖИДАЕМ ПОДТВЕРЖДЕНИЯ");

						// тут мы ждем подтверждения о принятии нашего запроса на задачу
						data = new byte[DispatcherSettings.Current.BufferSize];
						// The reply fills a buffer of the configured BufferSize until the server
						// closes the connection; zero bytes means no confirmation arrived.
						var i = Utilities.ReadToEnd(stream, data); // слушаем ответ от сервера, пока он не закроет соединение

						// если байтов пришел 0, то что-то тут не так!
						// необходимо выполняем проверку на этой стороне
						// отменить выполнение задачи на обеих сторонах и
						// информировать юзера
						if (i == 0)
						{
							task.ChangeStatus(ReportStatus.ERROR);
							throw new ApplicationException("Ошибка получения подтверждения о постановке задания в очередь на сервере.");
						}

						// если байты пришли, то нужно декодировать
						// полученное, если это объект класса TCPTask,
						// то задача успешна, работаем дальше
						TCPTask response;
						try
						{
							response = Utilities.GetTask(data) as TCPTask;
						}
						catch (Exception ex)
						{
							throw new ApplicationException("Ошибка при восстановлении ответа от сервера.", ex);
						}

						System.Diagnostics.Trace.WriteLine("CLIENT>>>> ПОДТВЕРЖДЕНИЯ ПОЛУЧЕНО...");

						if (response == null)
						{
							throw new ApplicationException("Ошибка получения подтверждения");
						}
						// Any command other than ACCEPTED marks the task ERROR without raising an
						// exception.
						if (response.Command == ReportCommand.ACCEPTED)
						{
							task.ChangeStatus(ReportStatus.REMOTE_EXECUTING);
						}
						else
						{
							task.ChangeStatus(ReportStatus.ERROR);
						}
						stream.Close();
					}
					client.Close();
				}
			}
			catch (SocketException ex)
			{
				// A connection failure sets ERROR and shows a message box from the pool thread.
				task.ChangeStatus(ReportStatus.ERROR);
				MessageBox.Show(string.Format("Ошибка при выполнении задачи: \r\n{0}", ex), @"Ошибка",
								MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			catch (ApplicationException ex)
			{
				// The message goes into the protocol, with the inner message when deserialization
				// failed. ERROR is set only if it is not already set.
				task.ProtocolAppend(ex.Message, ex.InnerException == null ? null : ex.InnerException.Message);
				if (task.Status != ReportStatus.ERROR)
					task.ChangeStatus(ReportStatus.ERROR);
			}
		}
		/// <summary>
		/// Runs synchronously on the caller's thread and overwrites this object's Command with
		/// QUERY_STATUS.
		/// </summary>
		public void CheckStatus()
		{
			System.Diagnostics.Trace.WriteLine("CLIENT>>>> НАЧИНАЕМ ПРОВЕРКУ СТАТУСА...");
			Command = ReportCommand.QUERY_STATUS;
			try
			{	// открываем подключение к балансировщику
				using (var client = new TcpClient(DispatcherSettings.Current.ServerIP, DispatcherSettings.Current.ServerPort))
				{
					using (var stream = client.GetStream())
					{
						// подготавливаем наш объект к отправке через поток
						// нам нужен байтовые представления объекта, сериализуем
						byte[] data = Utilities.GetBytes(this);

						// теперь эти байты нужно отправить через поток наверх
						stream.Write(data, 0, data.Length);
						client.Client.Shutdown(SocketShutdown.Send);
						System.Diagnostics.Trace.WriteLine("CLIENT>>>> ЗАДАЧА ВЫСЛАНА...ЖДЕМ ОТВЕТ");

						// тут мы ждем подтверждения о принятии нашего запроса на задачу
						data = new byte[DispatcherSettings.Current.BufferSize];
						var i = Utilities.ReadToEnd(stream, data); // слушаем ответ от сервера, пока он не закроет соединение

						// если байтов пришел 0, то что-то тут не так!
						// необходимо выполяем проверку на этой стороне
						// отменить выполнение задачи на обеих сторонах и
						// информировать юзера
						if (i == 0)
						{
							ChangeStatus(ReportStatus.ERROR);
							throw new ApplicationException("Ошибка получения получения состояния задачи.");
						}
						// если байты пришли, то нужно декодировать
						// полученное, если это объект класса TCPTask,
						// то задача успешна, работаем дальше

						System.Diagnostics.Trace.WriteLine("CLIENT>>>> ПОДТВЕРЖДЕНИЯ ПОЛУЧЕНО...");
						TCPTask response;
						try
						{
							response = Utilities.GetTask(data) as TCPTask;
						}
						catch (Exception ex)
						{
							throw new ApplicationException("Ошибка при восстановлении ответа от сервера.", ex);
						}

						if (response == null)
						{
							throw new ApplicationException("Ошибка при восстановлении ответа от сервера.");
						}

						// Only final statuses are copied. While the server is still working, the
						// local status and path stay unchanged and the caller has to check again.
						if (response.Status == ReportStatus.DONE || response.Status == ReportStatus.ERROR)
						{
							Path = response.Path;
							ChangeStatus(response.Status);
						}
						stream.Close();
					}
					client.Close();
				}
			}
			catch (SocketException ex)
			{
				ChangeStatus(ReportStatus.ERROR);
				MessageBox.Show(string.Format("Ошибка при проверке состояния задачи: \r\n{0}", ex), @"Ошибка",
								MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			catch (ApplicationException ex)
			{
				ProtocolAppend(ex.Message, ex.InnerException == null ? null : ex.InnerException.Message);
				if (Status != ReportStatus.ERROR)
					ChangeStatus(ReportStatus.ERROR);
			}
			System.Diagnostics.Trace.WriteLine("CLIENT>>>> ЗАКОНЧИЛИ ПРОВЕРКУ СТАТУСА...");
		}
	}
}
