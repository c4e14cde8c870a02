namespace ReportPool.Core.Dispatcher.Tasks
{
    /// <summary>
    /// Делегат для добавления и выполнения локальной задачи 
    /// </summary>
    internal delegate ITask CallRepmaker(ITask task);
    /// <summary>
    /// Делегат для добавления и выполнения задачи серввиса WCF
    /// </summary>
    internal delegate ITask CallRepmakerService(ITask task);
    /// <summary>
    /// Делегат для добавления и выполнения TCP задачи
    /// </summary>
    internal delegate void CallRepmakerTCP(ITask task);
}
