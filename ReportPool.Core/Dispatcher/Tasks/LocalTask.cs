/*
 * Runs report generation inside this process. Execute starts StartReport on a pool thread through
 * the CallRepmaker delegate, FinishedGeneration completes it, and Stop cancels by aborting the
 * recorded worker thread. StartReport gets the template from GetShablon, then the data and
 * settings tables, either preloaded on the task or queried through SqlHelper. It passes them to
 * Repmaker.ReportGenerate and stores the returned paths in task.Path. Progress and errors go into
 * the task protocol, and failures set Path to a marker starting with "#" instead of file paths.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Threading;
using Allabex.Repmaker;
using Microsoft.ApplicationBlocks.Data;
using ReportPool.Core.Common;


namespace ReportPool.Core.Dispatcher.Tasks
{
	/// <summary>
	/// Задача, которая выполняется локально, без потоков. Недоступна в многопоточном приложении
	/// </summary>
	internal class LocalTask : AbstractTask
	{
		public LocalTask(TaskTemplate template)
			: base(template)
		{

		}
		public override void Execute()
		{
			StartTime = System.DateTime.Now;
			ChangeStatus(ReportStatus.STARTING);
			CallRepmaker callRepmaker = StartReport;
			// BeginInvoke returns at once. FinishedGeneration is called when StartReport returns
			// or throws.
			callRepmaker.BeginInvoke(this, FinishedGeneration, null);
		}
		private ITask StartReport(ITask task)
		{
		    Logger.Info(Utilities.GetTaskString(task));
			// The worker thread is stored so StopReport can abort it; FinishedGeneration clears it
			// again.
			task.ThreadReport = Thread.CurrentThread;
			if (task.Status == ReportStatus.CANCELED)
				return task;

			Repmaker oRepmaker = new Repmaker();
			DataSet ReportTemplate = new DataSet();

			DataSet dsData;
			DataSet dsNastr;

			string strConnection = task.ConnectionString;

			task.ChangeStatus(ReportStatus.QUERING);

			//если запроса к данным нет, то отчёт выполнять нельзя
			if (string.IsNullOrEmpty(task.ReportDataQuery))
			{
				// The status is still QUERING here, so FinishedGeneration will mark the task DONE
				// with no paths.
				return task;
			}

			// A preset error code skips generation: the external protocol is copied and Path
			// becomes "#" followed by the code's name. Status is not set to ERROR, so
			// FinishedGeneration ends the task as DONE.
			if (task.ErrorCode != Allabex.Repmaker.RepmakerEnum.ErrorCode.Undefined)
			{
				task.ProtocolAppend(task.ExternalProtocol);
				task.Path = new List<string> { "#" + task.ErrorCode };
				return task;
			}

			ReportTemplate = GetShablon(task);

			// When GetShablon returns null, it has already set ERROR and the "#TEMPLATE_DAMAGED"
			// path.
			if (ReportTemplate == null)
			{
				return task;
			}
			try
			{
				// Preloaded data replaces the database query, and the external protocol is copied
				// instead of the query messages.
				if (task.ReportData != null)
				{
                    task.ProtocolAppend(task.ExternalProtocol);
					dsData = task.ReportData;
				}
				else
				{
					task.ProtocolAppend(string.Format(">>> {0}: Запрос данных для печати отчёта из Базы Данных...", DateTime.Now));
					dsData = SqlHelper.ExecuteDataset(strConnection, CommandType.Text, task.ReportDataQuery, 3600);
					task.ProtocolAppend(string.Format(">>> {0}: Данные успешно загружены.", DateTime.Now));
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Критическая ошибка при запросе из БД данных для отчёта:", ex);
				task.ProtocolAppend("Критическая ошибка при запросе из БД данных для отчёта:", ex.Message);
				// A CANCELED status is kept, so a Stop during the query is not overwritten with
				// ERROR.
				if (task.Status != ReportStatus.CANCELED) task.ChangeStatus(ReportStatus.ERROR);
				return task;
			}

			if (!string.IsNullOrEmpty(task.UserSettingsQuery))
			{
				try
				{
					// The leading "#" that marks a query is removed before running it, and the
					// stripped query is written back to the task.
					if (task.UserSettingsQuery.IndexOf("#") == 0)
					{
						task.UserSettingsQuery = task.UserSettingsQuery.Remove(0, 1);
					}

					// Preloaded settings take priority over the query.
					if (task.ReportNastr != null)
					{
						task.UserSettingsTable = task.ReportNastr;
					}
					else
					{
						task.ProtocolAppend(string.Format(">>> {0}: Запрос настроечных переменных из Базы Данных...", DateTime.Now));

						dsNastr = SqlHelper.ExecuteDataset(strConnection, CommandType.Text, task.UserSettingsQuery, 60);
						// Only the first table is used. If the query returns no tables,
						// UserSettingsTable keeps its earlier value.
						if (dsNastr.Tables.Count > 0)
						{
							task.UserSettingsTable = dsNastr.Tables[0];
							// The temporary table name runs from the first "##" to the end of the
							// query; for example, "SELECT * FROM ##n" runs "DROP TABLE ##n". It is
							// dropped only after its rows have been read.
							if (task.UserSettingsQuery.Contains("##"))	//На SQLSERVER2005 сразу после загрузки удаляем внутреннюю вр.таблицу
							{
								SqlHelper.ExecuteNonQuery(strConnection, CommandType.Text, "DROP TABLE " + task.UserSettingsQuery.Substring(task.UserSettingsQuery.IndexOf("##")), 60);
							}
						}
						task.ProtocolAppend(string.Format(">>> {0}: Настроечные переменные успешно загружены.", DateTime.Now));
					}
				}
				catch (Exception ex)
				{
					Logger.Error("Критическая ошибка при запросе из БД данных по настроечным переменным (C_NASTR):", ex);
					task.ProtocolAppend("Критическая ошибка при запросе из БД данных по настроечным переменным (C_NASTR):", ex.Message);
					task.ChangeStatus(ReportStatus.ERROR);
					return task;
				}
			}
			try
			{
				task.ChangeStatus(ReportStatus.EXECUTING);

				// Modes map to reportType as excel 1, openoffice 2, textfile 3 and html 4. Any
				// other mode leaves reportType at the value Repmaker starts with.
				if (task.repMode.ToLower() == "excel")
				{
					oRepmaker.reportType = 1;
				}
				if (task.repMode.ToLower() == "openoffice")
				{
					oRepmaker.reportType = 2;
				}
				if (task.repMode.ToLower() == "textfile")
				{
					oRepmaker.reportType = 3;
				}
				if (task.repMode.ToLower() == "html")
				{
					oRepmaker.reportType = 4;
				}

				task.ProtocolAppend(string.Format(">>> {0}: Начало расчёта отчёта...", DateTime.Now));

				// Passes the template, data, settings table, dispatcher work directory and
				// template query; the returned paths become task.Path.
				var paths = oRepmaker.ReportGenerate(ReportTemplate, dsData,
					task.UserSettingsTable,
					DispatcherSettings.Current.WorkDir,
					task.ReportTemplateQuery);

				task.ProtocolAppend(string.Format(">>> {0}: Расчёт отчёта закончен...", DateTime.Now));
				if (oRepmaker.protocol.Length > 0)
				{
					task.ProtocolAppend(">>> Протокол расчёта отчёта:");
					// The generator's own protocol is appended unchanged after a heading line.
					task.Protocol.Append(oRepmaker.protocol);
				}
				else
				{
					task.ProtocolAppend(">>> Во время расчёта отчёта ошибок не обнаружено.");
				}

				task.Path = paths;
				task.FinishTime = DateTime.Now;
			}
			catch (Exception ex)
			{
				string strError = "Критическая ошибка при генерации отчета (repmaker.dll):";
				Logger.Error(strError, ex);
				task.ProtocolAppend(strError, ex.Message);
				task.ChangeStatus(ReportStatus.ERROR);
			}
			return task;
		}
		/// <summary>
		/// Recovers the delegate from the AsyncResult. EndInvoke returns the task or rethrows an
		/// exception raised inside StartReport. A canceled or failed task keeps its status; any
		/// other task ends as DONE.
		/// </summary>
		private static void FinishedGeneration(IAsyncResult ar)
		{
			var result = ar as System.Runtime.Remoting.Messaging.AsyncResult;
			if (result == null)
			{
				System.Diagnostics.Trace.WriteLine("Не удалось получить результат выполнения задачи.");
				throw new ApplicationException("Не удалось получить результат выполнения задачи.");
			}
			var callRepmaker = (CallRepmaker)result.AsyncDelegate;
			if (callRepmaker == null)
			{
				System.Diagnostics.Trace.WriteLine("Не удалось получить результат выполнения задачи.");
				throw new ApplicationException("Не удалось получить результат выполнения задачи.");
			}

			ITask task = callRepmaker.EndInvoke(ar);
			if (task == null)
			{
				System.Diagnostics.Trace.WriteLine("Не удалось получить результат выполнения задачи.");
				throw new ApplicationException("Не удалось получить результат выполнения задачи.");
			}
			task.ThreadReport = null;

			if (task.Status == ReportStatus.CANCELED)
				return;

			if (task.Status != ReportStatus.ERROR)
			{
				task.ChangeStatus(ReportStatus.DONE);
			}

		}
		/// <summary>
		/// Marks the task CANCELED before aborting, so the CANCELED checks in StartReport and
		/// FinishedGeneration leave it alone. The abort itself runs asynchronously.
		/// </summary>
		public override void Stop()
		{
			FinishTime = System.DateTime.Now;
			ChangeStatus(ReportStatus.CANCELED);

			CallRepmaker callRepmaker = StopReport;
			callRepmaker.BeginInvoke(this, StopGeneration, null);
		}
		private static ITask StopReport(ITask task)
		{
			// ThreadReport is null before StartReport begins and after FinishedGeneration, so in
			// those cases nothing is aborted. Any exception from the abort or the updates is
			// swallowed.
			if (task.ThreadReport != null)
			{
				try
				{
					task.ThreadReport.Abort();
					if (!string.IsNullOrEmpty(task.ReportDataQuery))
					{
						task.ProtocolAppend(">>> Операция отменена пользователем.");
						// A single empty entry replaces any result paths.
						task.Path = new List<string> { "" };
						task.ChangeStatus(ReportStatus.CANCELED);
					}
				}
				catch
				{ }
			}
			return task;
		}
		private static void StopGeneration(IAsyncResult ar)
		{

		}
		/// <summary>
		/// Returns the template, or null after setting ERROR and Path "#TEMPLATE_DAMAGED". The
		/// source order is: a preloaded template; then a named user template file; then the
		/// template query, falling back to the system template file when the query returns no
		/// tables; with no query, the system template file. nTemplGet records which file was used
		/// (1 for user, 2 for system), so the error names the right file.
		/// </summary>
		private DataSet GetShablon(ITask task)
		{
			int nTemplGet = 0;
			bool bTemplErr = false;
			Allabex.CellConvert.CellConvert oCellConv = new Allabex.CellConvert.CellConvert();
			DataSet dsData = new DataSet();

			if (task.ReportTemplate != null)
			{
				return task.ReportTemplate;
			}

            Logger.Info(Utilities.GetTaskString(task));
			task.ProtocolAppend(string.Format(">>> {0}: Задача принята к исполнению.", DateTime.Now));

			//Загрузка шаблона отчёта из БД

			if (!string.IsNullOrEmpty(task.ReportUserTemplate))
			{
				nTemplGet = 1;
				try
				{
					task.ProtocolAppend(string.Format(">>> {0}: Загрузка пользовательского шаблона из файла '{1}'...", DateTime.Now, task.ReportUserTemplate));
					if (dsData.Tables.Count == 0)
						dsData = oCellConv.ConvertToDataSet(task.ReportUserTemplate, true);
				}
				catch
				{
					bTemplErr = true;
				}
			}
			else
			{
				if (!string.IsNullOrEmpty(task.ReportTemplateQuery))
				{
					// The name shown starts at the query's first apostrophe: "EXEC t 'A'" shows
					// "'A'". Without an apostrophe, IndexOf gives -1, Math.Max turns it into 0,
					// and the whole query is shown.
					string sTemName = task.ReportTemplateQuery.Substring(Math.Max(0, task.ReportTemplateQuery.IndexOf("'")));
					task.ProtocolAppend(string.Format(">>> {0}: Загрузка шаблона {1} из Базы Данных...", DateTime.Now, sTemName));
					try
					{
						dsData = SqlHelper.ExecuteDataset(task.ConnectionString, CommandType.Text, task.ReportTemplateQuery, 1200);
					}
					catch (Exception ex)
					{
						Logger.Error("Критическая ошибка при запросе шаблона из Базы Данных:", ex);
						int firstIndex = task.ReportTemplateQuery.IndexOf("'");
						int lastIndex = task.ReportTemplateQuery.LastIndexOf("'");
						// The error text shows the span from the first to the last apostrophe
						// inclusive, or the whole query when it has no apostrophe.
						task.ProtocolAppend("Критическая ошибка при запросе шаблона из Базы Данных:", "Ошибка в структуре шаблона " + (firstIndex < 0 ? task.ReportTemplateQuery : task.ReportTemplateQuery.Substring(firstIndex, lastIndex - firstIndex + 1)));
						task.Path = new List<string> { "#TEMPLATE_DAMAGED" };
						task.FinishTime = DateTime.Now;
						task.ChangeStatus(ReportStatus.ERROR);
						return null;
					}

					if (dsData.Tables.Count == 0)
					{
						nTemplGet = 2;
						task.ProtocolAppend(string.Format(">>> {0}: Загрузка базового шаблона из файла '{1}'...", DateTime.Now, task.ReportSystemTemplate));
						//загружаем базовый шаблон из файла
						try
						{
							dsData = oCellConv.ConvertToDataSet(task.ReportSystemTemplate, true);
						}
						catch
						{
							bTemplErr = true;
						}
					}
				}
				else
				{
					nTemplGet = 2;
					task.ProtocolAppend(string.Format(">>> {0}: Загрузка базового шаблона из файла '{1}'...", DateTime.Now, task.ReportSystemTemplate));
					//загружаем базовый шаблон из файла
					try
					{
						dsData = oCellConv.ConvertToDataSet(task.ReportSystemTemplate, true);
					}
					catch
					{
						bTemplErr = true;
					}
				}
			}

			// A conversion exception was caught into bTemplErr, so it is reported here together
			// with the converter's error list.
			if (bTemplErr)
			{
				task.ProtocolAppend(string.Format("Критическая ошибка при обработке шаблона '{0}'!", ((nTemplGet == 1) ? task.ReportUserTemplate : task.ReportSystemTemplate)));
				task.Path = new List<string> { "#TEMPLATE_DAMAGED" };
				task.FinishTime = DateTime.Now;
				if (oCellConv.ErrorsCount > 0)
				{
					task.ProtocolAppend("Протокол загрузки шаблона из файла:", oCellConv.Errors);
				}
				task.ChangeStatus(ReportStatus.ERROR);
				return null;
			}

			// Converter errors that did not throw are only written to the protocol, and the
			// template is still used.
			if (nTemplGet > 0 && oCellConv.ErrorsCount > 0)
			{
				task.ProtocolAppend("Во время обработки шаблона из файла были выявлены ошибки:", oCellConv.Errors);
			}

			// A usable template must have more than six tables. Six or fewer, such as an empty
			// result, stops the task.
			if (dsData == null || dsData.Tables.Count <= 6)
			{
				string strError = "Шаблон не был найден или оказался повреждён. Выполнение задачи остановлено.";
				task.ProtocolAppend(string.Format(">>> {0}: {1}", DateTime.Now, strError));
				task.Path = new List<string> { "#TEMPLATE_DAMAGED" };
				task.FinishTime = DateTime.Now;
				task.ChangeStatus(ReportStatus.ERROR);
				return null;
			}

			task.ProtocolAppend(string.Format(">>> {0}: Шаблон был успешно загружен в память.", DateTime.Now));
			return dsData;
		}
	}
}
