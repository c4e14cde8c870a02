using Allabex.Repmaker.Common;
using Allabex.Repmaker.InputData;
using Allabex.Repmaker;
using Allabex.Repmaker.Src.WordCommon;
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
