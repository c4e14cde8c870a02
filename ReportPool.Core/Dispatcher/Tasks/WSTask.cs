/*
 * AbstractTask subclass whose only constructor is private, so only the class itself can create
 * instances.
 */
using ReportPool.Core.Common;
using Allabex.Repmaker;
using Allabex.Repmaker.RepmakerEnum;


namespace ReportPool.Core.Dispatcher.Tasks
{
    class WSTask : AbstractTask
    {
        private WSTask(TaskTemplate taskTemplate):base(taskTemplate)
        {

        }

    
    }
}
