/*
 * An event argument that carries an ITask, so handlers receive the task the event concerns; the
 * task is set once and exposed read-only through Task.
 */
using System;
using ReportPool.Core.Common;

namespace ReportPool.Core.Dispatcher.Tasks
{

    public class TaskEvent : EventArgs
    {
        private readonly ITask _task;

        /// <summary>
        /// Create new instance of TaskEvent classs.
        /// </summary>
        public TaskEvent(ITask task)
        {
            _task = task;
        }
        /// <summary>
        /// Данные состояния в зависимости от времени.
        /// </summary>
        /// <value>Данные состояния.</value>
        public ITask Task
        {
            get { return _task; }
        }
    }
}
