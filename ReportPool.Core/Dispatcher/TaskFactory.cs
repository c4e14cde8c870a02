/*
 * Picks the task class from the dispatcher's configured work mode, labels the template's taskType
 * to match, and wraps the template. An unknown mode returns null, so callers must check the
 * result.
 */
using ReportPool.Core.Common;
using ReportPool.Core.Dispatcher.Tasks;

namespace ReportPool.Core.Dispatcher
{
    public class TaskFactory
    {
        public static ITask CreateTask(TaskTemplate taskTemplate)
        {
            switch (DispatcherSettings.Current.WorkMode)
            {
                case TaskType.LOCAL_TASK:
                    taskTemplate.taskType = "Local";
                    return new LocalTask(taskTemplate);
                case TaskType.TCP_TASK:
                    taskTemplate.taskType = "TCP";
                    return new TCPTask(taskTemplate);
                case TaskType.SERVICE_TASK:
                    taskTemplate.taskType = "Service";
                    return new ServiceTask(taskTemplate);
                default:
                    // No taskType is written in this case.
                    return null;
            }
        }
    }
}
