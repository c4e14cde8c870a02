/*
 * Keeps the in-process pool of report tasks and serves remote clients over TCP. Add builds a task
 * from a template, subscribes to its status changes and stores it under syncRoot, and
 * ReportStatusChanged relays every change to listeners. StartTCPListener opens the configured
 * endpoint and starts Limit worker threads, each running Service. A worker reads one serialized
 * TCPTask per connection and passes it to ParseTask, which enqueues and starts it or reports a
 * pooled task's state, then writes the task back as the reply. StartCheckTask polls
 * remote-executing TCP tasks every ten seconds, and Close stops the listener, timer and workers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ReportPool.Core.Dispatcher.Tasks;
using System.Diagnostics;


namespace ReportPool.Core.Dispatcher
{
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Windows.Forms;

    using ReportPool.Core.Common;

    /// <summary>
    /// The constructor is private, so Instance is the only dispatcher and all callers share its
    /// task list and event.
    /// </summary>
    public class PoolDispatcher
    {

        private PoolDispatcher(){}

     
        
        /// <summary>
        /// Задачи.
        /// </summary>
        public readonly List<ITask> tasks = new List<ITask>();


        /// <summary>
        /// Переменная для блокировки коллекции задач.
        /// </summary>
        private static readonly object syncRoot = new object();

        /// <summary>
        /// Экземпляр.
        /// </summary>
        public static PoolDispatcher Instance = new PoolDispatcher();

        /// <summary>
        /// Raised for every status change of a pooled task, with the task as sender, and once on
        /// Add with the dispatcher as sender.
        /// </summary>
        public event EventHandler<TaskEvent> ReportStatusChanged;

        /// <summary>
        /// Static listener shared by all worker threads; StartTCPListener must create it before
        /// Service or Close use it.
        /// </summary>
        private static TcpListener server;

        /// <summary>
        /// Loop flag checked by every worker; Close clears it so each loop ends after its current
        /// accept returns.
        /// </summary>
        private bool isListening = true;

        /// <summary>
        /// потоки.
        /// </summary>
        public List<Thread> threads;

        /// <summary>
        /// Status-polling timer created by StartCheckTask and disposed by Close.
        /// </summary>
        private System.Threading.Timer timer;

        /// <summary>
        /// Кол-во заданий.
        /// </summary>
        public int TasksCount
        {
            get { return this.tasks.Count; }
        }

        private void OnTaskStatusChanged(object sender, TaskEvent e)
        {
            if (ReportStatusChanged != null)
            {
                ReportStatusChanged(sender, e);
            }
        }

        /// <summary>
        /// Добавление задания.
        /// </summary>
        /// <param name="taskTemplate"></param>
        public ITask Add(TaskTemplate taskTemplate)
        {
            Trace.WriteLine("PoolDispatcher>>> Постановка задачи в пул.");

            // определяем задачу
            ITask task = TaskFactory.CreateTask(taskTemplate);

            // если не сдалось определить задачу
            if (task == null)
            {
                throw new ApplicationException("Ошибка постановки очета в очередь.");
            }

            // Only AbstractTask exposes StatusChanged, so any other ITask returned by the factory
            // is rejected before it reaches the pool.
            var abstractTask = task as AbstractTask;

            if (abstractTask == null)
            {
                throw new ApplicationException("Ошибка постановки отчета в очередь (Неккоректное приведение типов).");
            }

            // Subscribes before the task joins the list, so no status change after it becomes
            // visible to others is missed.
            abstractTask.StatusChanged += new EventHandler<TaskEvent>(OnTaskStatusChanged);


            //Устанавливаем время старта.
            task.StartTime = DateTime.Now;
            // блокируем нафиг остальное
            lock (syncRoot)
            {
                // добавляем задачу
                this.tasks.Add(task);
            }

            // Announces the new task through the same event used for later status changes.
            OnTaskStatusChanged(this, new TaskEvent(task));

            Trace.WriteLine("PoolDispatcher>>> Задача добавлена в пул.");

            return task;
        }

        /// <summary>
        /// Удаление задачи из пула.
        /// </summary>
        /// <param name="task"></param>
        public void Remove(ITask task)
        {
            ((AbstractTask)task).StatusChanged -= new EventHandler<TaskEvent>(OnTaskStatusChanged);

            // Unsubscribing with a new delegate works because delegates compare by target and
            // method, so the handler attached in Add is detached before the task leaves the list.
            lock (syncRoot)
            {
                this.tasks.Remove(task);
            }
        }

        /// <summary>
        /// Запуск задачи на выполнение.
        /// </summary>
        /// <param name="task"></param>
        public void Execute(ITask task)
        {
            // Only delegates to the task; whether the work runs on another thread depends on the
            // task type.
            if (task == null) throw new ApplicationException("Ошибка выполнения задачи (Задача не инициализирована).");
            Trace.WriteLine("PoolDispatcher>>> Старт выполнения задачи.");
            task.Execute();
            Trace.WriteLine("PoolDispatcher>>> Задача стартована.");
        }

        public void Stop(ITask task)
        {
            if (task == null) throw new ApplicationException("Ошибка выполнения задачи (Задача не инициализирована).");
            Trace.WriteLine("PoolDispatcher>>> Отмена выполнения задачи.");
            task.Stop();
            Trace.WriteLine("PoolDispatcher>>> Задача отменена.");

        }

        /// <summary>
        /// Each worker handles one connection at a time, so the Limit threads started by
        /// StartTCPListener bound how many TCP requests run at once.
        /// </summary>
        private void Service()
        {
            while (isListening)
            {
                try
                {
                    Trace.WriteLine("PoolDispatcher>>> ОЖИДАЕМ СОЕДИНЕНИЕ...");
                    using (TcpClient client = server.AcceptTcpClient())
                    {
                        Trace.WriteLine("PoolDispatcher>>> СОЕДИНИЛИСЬ...");
                        using (Stream networkStream = client.GetStream())
                        {
                            Trace.WriteLine("PoolDispatcher>>> ЧИТАЕМ ЗАДАЧУ...");

                            // читаем задачу, пока клиент не закончит передачу
                            byte[] dataBuffer = new byte[DispatcherSettings.Current.BufferSize];
                            // A fresh buffer of BufferSize bytes (25600 by default) is allocated
                            // for every connection.
                            Utilities.ReadToEnd(networkStream, dataBuffer);

                            Trace.WriteLine("PoolDispatcher>>> СЧИТАЛИ...");

                            TCPTask task;

                            try
                            {
                                // Anything that deserializes to a type other than TCPTask becomes
                                // null and is rejected below.
                                task = Utilities.GetTask(dataBuffer) as TCPTask;
                            }
                            catch (Exception e)
                            {
                                // This and the next exception reach the general catch, which shows
                                // a dialog and loops to the next connection; the client gets no
                                // reply because ParseTask is never reached.
                                throw new ApplicationException("Ошибка при десериализации задачи из TCP", e);
                            }
                            if (task == null)
                            {
                                throw new ApplicationException("Ошибка при получении задачи по TCP");
                            }

                            Trace.WriteLine("PoolDispatcher>>> ВОССТАНОВИЛИ...ОБРАБАТЫВАЕМ");

                            ParseTask(task, networkStream);

                            networkStream.Close();
                        }
                        client.Close();
                    }
                }
                catch (SocketException socketException)
                {
                    // A blocked AcceptTcpClient fails with SocketError.Interrupted when Close
                    // stops the listener, so shutdown is not reported as an error; other socket
                    // errors show a dialog.
                    if (socketException.SocketErrorCode != SocketError.Interrupted)
                    {
                        MessageBox.Show(socketException.ToString(), "Ошибка",
                                 MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    Trace.WriteLine(socketException.ToString());
                   
                }
                catch (Exception exception)
                {
                    Trace.WriteLine(exception.ToString());
                    MessageBox.Show(exception.ToString(), "Ошибка",
                                   MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        

        private void ParseTask(ITask task, Stream networkStream)
        {
            bool isError = false;

            try
            {
                if (task == null)
                    throw new ApplicationException("Ошибка разбора полученной задачи, задача не инициализирована.");

                if (task.Command == ReportCommand.ADD)
                {
                    Trace.WriteLine("PoolDispatcher>>> Получена команда на постановку задачи в очередь...");
                    // The ?? binds looser than +, so a null UserSettings gives "#" +
                    // UserSettingsQuery, e.g. "#SELECT ..."; the client's ID is reused so a later
                    // QUERY_STATUS can find the task, and the report type is fixed to "Excel".
                    TaskTemplate taskTemplate = new TaskTemplate(task.ConnectionString,
                        task.ReportDataQuery, task.ReportUserTemplate, task.ReportTemplateQuery, task.UserSettings ?? "#" + task.UserSettingsQuery,
                        task.ID, "Excel");

                   var workTask = Add(taskTemplate);

                    // Changing the command to ACCEPTED also keeps the QUERY_STATUS branch below
                    // from running for this same request.
                    task.Command = ReportCommand.ACCEPTED;


                    Execute(workTask);
                    Trace.WriteLine("PoolDispatcher>>> Задача добавлена в очередь и запущена...");
                }

                if (task.Command == ReportCommand.QUERY_STATUS)
                {
                    Trace.WriteLine("PoolDispatcher>>> ЗАПРОС СОСТОЯНИЯ...");
                    // Looks the task up by the client's ID; when none matches, the request is sent
                    // back unchanged.
                    ITask currentTask = tasks.Find(obj => obj.ID == task.ID);
                    if (currentTask != null)
                    {
                        task.Status = currentTask.Status;
                        task.Command = currentTask.Command;
                        task.FinishTime = currentTask.FinishTime;
                        task.ID = currentTask.ID;
                        task.Path = currentTask.Path;
                        task.StartTime = currentTask.StartTime;
                    }
                }
            }
            catch (Exception e)
            {
                // isError lets the finally block mark the reply as failed without skipping the
                // reply itself.
                isError = true;
               MessageBox.Show(string.Format("Ошибка при постановки задачи в очередь [{0}].", e));
            }
            finally
            {
                // A reply is written whenever a task exists, with Status ERROR if anything above
                // failed, so the client always gets an answer; errors while serializing or writing
                // propagate to Service.
                if(isError && task!= null)
                {
                    task.Status = ReportStatus.ERROR;
                }
                if (task != null)
                {
                    byte[] resultBytes = Utilities.GetBytes(task);
                    networkStream.Write(resultBytes, 0, resultBytes.Length);
                    Trace.WriteLine("PoolDispatcher>>> Отправили ответ...");
                }
            }
        }

        

        /// <summary>
        /// ServerIP must be a literal address, because IPAddress.Parse throws on a host name and
        /// the catch then only shows a dialog.
        /// </summary>
        public void StartTCPListener()
        {
            try
            {
                string ipAddress = DispatcherSettings.Current.ServerIP;
                IPAddress ip = IPAddress.Parse(ipAddress);

                server = new TcpListener(ip, DispatcherSettings.Current.ServerPort);

                server.Start();

                Trace.WriteLine("Сервер запущен, прослушивается порт " + DispatcherSettings.Current.ServerPort );

                isListening = true;
                this.threads = new List<Thread>(DispatcherSettings.Current.Limit);

                // Starts one worker per unit of Limit; a Limit of 0 starts the listener with no
                // thread accepting connections.
                for (int i = 0; i < DispatcherSettings.Current.Limit; i++)
                {
                    Thread thread = new Thread(this.Service);
                    this.threads.Add(thread);
                    thread.Start();
                }
            }
            catch (Exception exception)
            {
                System.Windows.Forms.MessageBox.Show(string.Format("Ошибка инициализации сервера: {0} [{1}]", Environment.NewLine, exception), "Ошибка",
                                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        public void StartCheckTask()
        {
                // First callback after 10 s, then every 10 s, on a thread-pool thread.
                timer = new System.Threading.Timer(TimerCallback,
                    null, 10000, 10000);
        }

       
        void TimerCallback(object state)
        {
            ITask[] current;
            // Copies the list under the lock so CheckStatus calls run without holding it and
            // cannot block Add or Remove.
            lock (syncRoot)
            {
                current = tasks.ToArray();
            }
            foreach (ITask task in current)
            {
                TCPTask tcpTask = task as TCPTask;
                if(tcpTask!= null && task.Status == ReportStatus.REMOTE_EXECUTING)
                {
                    tcpTask.CheckStatus();
                }
            }
        }

        /// <summary>
        /// Clears the flag before stopping the listener, so workers woken by the interrupted accept
        /// leave their loops; the remaining threads are then aborted.
        /// </summary>
        public void Close()
        {
            isListening = false;
            server.Stop();
            if(timer != null) timer.Dispose();
            if (threads != null)
                foreach ( Thread thread in threads)
                {
                    thread.Abort();
                }
        }
    }
}
