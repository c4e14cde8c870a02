using System.Data.SqlClient;
using Allabex.Repmaker;
using Repmaker = Allabex.Repmaker.Repmaker;
using System.Xml.Serialization;
using System.Net.Sockets;
using ReportPool.Core.Dispatcher.Tasks;

namespace ReportPool.Core.Dispatcher
{
    /// <summary>
    /// The numeric values are set explicitly, so they stay fixed when jobs are exchanged between
    /// client and server; renumbering or reusing a value breaks the other side.
    /// </summary>
    public enum ReportStatus
    {
        /// <summary>
        /// Отчет добавлен в очередь
        /// </summary>
        ADDED = 0,
        /// <summary>
        /// Ожидает подключения к базе данных
        /// </summary>
        QUERING = 1,
        /// <summary>
        /// Ожидает начала выполнения задачи
        /// </summary>
        WAITING = 2,
        /// <summary>
        /// Отчет загруженного в репмейкер
        /// </summary>
        STARTING = 3,
        /// <summary>
        /// Выполняется
        /// </summary>
        EXECUTING = 4,
        /// <summary>
        /// Выполнение отчета завершилось удачно
        /// </summary>
        DONE = 5,
        /// <summary>
        /// Выполнение отчета завершилось с ошибкой
        /// </summary>
        ERROR = 6,
        /// <summary>
        /// Подключение к сокету
        /// </summary>
        CONNECTING = 7,
        /// <summary>
        /// Отправка
        /// </summary>
        SENDING = 8,
        /// <summary>
        /// Выполнение в режиме удаленного сервиса
        /// </summary>
        REMOTE_EXECUTING = 9,
        /// <summary>
        /// Отчет остановлен
        /// </summary>
        CANCELED = 10,
        /// <summary>
        /// Ошибка при подключении
        /// </summary>
        NOT_CONNECTED = 11,
        /// <summary>
        /// Сервер остановлен
        /// </summary>
        EXIT = 12
    }
    
    /// <summary>
    /// The values are fixed for the same reason; the comments describe QUERY_STATUS and ACCEPTED as
    /// the request for the server version and its reply.
    /// </summary>
    public enum ReportCommand
    {
        /// <summary>
        /// Команда добавить отчет
        /// </summary>
        ADD = 0,
        /// <summary>
        /// Команда получить версию сервера
        /// </summary>
        QUERY_STATUS = 1,
        /// <summary>
        /// Получена информация о версии сервера
        /// </summary>
        ACCEPTED = 2
    }

    /// <summary>
    /// The kind of job follows from how it was launched: locally on the server, by a TCP client, or
    /// through the WCF service.
    /// </summary>
    public enum TaskType
    {
        /// <summary>
        /// Отчеты запущены локально с сервера
        /// </summary>
        LOCAL_TASK = 0,
        /// <summary>
        /// Отчет простыл через TCP сокет, запуск клиентом TCPRepmaker
        /// </summary>
        TCP_TASK = 1,
        /// <summary>
        /// Отчет запущен через службу WCF, запуск сервисным клиентом
        /// </summary>
        SERVICE_TASK = 2
    }
}
