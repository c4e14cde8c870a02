namespace Allabex.WCF.RepmakerService.Common
{
    /// <summary>
    /// Тип активности сервиса
    /// </summary>
    public enum ServiceActionType  
    {        
        /// <summary>
        /// Генерация отчёта
        /// </summary>
        GenerateReport
    }            
}
