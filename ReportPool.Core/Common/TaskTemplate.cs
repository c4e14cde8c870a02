/*
 * Holds the fixed inputs for one report task: connection string, data, template and settings
 * queries, template file paths, report mode, an ID and optional preloaded data sets. TaskFactory
 * hands the template to a task class. Each constructor fills a different set of fields, and any
 * field it leaves out stays null, so consumers must cope with null strings and tables. Only the
 * TaskCommands-based constructors turn null strings into empty ones and lower-case the report
 * mode. The only member that can change afterwards is taskType, which TaskFactory writes.
 */
using System;
using System.Data;
using Allabex.Repmaker;

namespace ReportPool.Core.Common
{
    /// <summary>
    /// Хранит информацию о всех необходимых вещах чтоб в последстви создать задачу построения отчёта.
    /// </summary>
    public class TaskTemplate
    {
        private readonly string _connectionString;			//Строка подключения
        private readonly string _dataQuery;					//Запрос на данные
        private readonly Guid _guid;						//Идентификатор задачи
        private readonly string _repMode;					//Excel / OpenOffice
        private readonly string _reportTemplateQuery;		//Запрос на шаблон отчёта
        private readonly string _reportUserTemplate;		//Шаблон пользователя
        private readonly string _reportSystemTemplate;		//Шаблон системы (если пользоваетль не указал свой)
        private readonly string _userSettings;				//Настройки пользователя
        private readonly string _userSettingsQuery;			//Запрос на настроечные переменные
        /// <summary>
        /// Preloaded data, template and settings tables are set only by the TaskCommands
        /// constructors. When they are present, LocalTask uses them instead of querying the
        /// database.
        /// </summary>
        private readonly DataSet _reportData;					//Данные, если они загружены заране
        private readonly DataSet _reportTemplate;				//Шаблон отчёта, если он был загружен заранее
        private readonly DataTable _reportNastr;				//Настройки отчёта, если они загружены заранее
        private readonly DataTable _userSettingsTable;			//Настройки пользователя в виде таблицы
        private readonly string _nameReport;

        /// <summary>
        /// The error code and external protocol are assigned only by the constructor that takes a
        /// TaskCommands object. The string constructor leaves them at their default values.
        /// </summary>
        private readonly Allabex.Repmaker.RepmakerEnum.ErrorCode _errorCode;                      //Специальный код
        private readonly string _externalProtocol;                  //Внешний протокол

        //конструктор для отчёта из C#
        public TaskTemplate(Allabex.Repmaker.TaskCommands commands)
        {
            // Every null string from the commands becomes an empty string, so later IsNullOrEmpty
            // checks and ToLower calls can run on these fields.
            _dataQuery = commands.SqlDataQuery ?? "";
            _reportTemplateQuery = commands.SqlTemplateQuery ?? "";
            _reportUserTemplate = commands.FileUserTemplate ?? "";
            _reportSystemTemplate = commands.FileSystemTemplate ?? "";
            _nameReport = commands.ReportName??"";
            _userSettingsQuery = commands.SqlNastrQuery ?? "";
            // An empty Guid means the caller gave no ID, so a fresh one is generated. Any other
            // value is kept, so the caller can track the task by its own ID.
            if (commands.ID == Guid.Empty)
            {
                _guid = System.Guid.NewGuid();
            }
            else
            {
                _guid = commands.ID;
            }
            _connectionString = commands.ConnectionString ?? "";
            // Lower-casing lets later mode comparisons ignore case; for example, "Excel" becomes
            // "excel".
            _repMode = commands.ReportMode ?? "";
            if (_repMode != null) _repMode = _repMode.ToLower();
            _reportData = commands.ReportData;
            _reportNastr = commands.ReportNastr;
            _reportTemplate = commands.ReportTemplate;
            _errorCode = commands.ErrorCode;
            _externalProtocol = commands.Protocol;
        }

        /// <summary>
        /// Parses a command string. The ID is always newly generated here, and ErrorCode and
        /// ExternalProtocol are not assigned.
        /// </summary>
        public TaskTemplate(string cmds)
        {
            // A leading "@task:" marker, six characters long, is removed before parsing, so the
            // string parses the same with or without it.
            if (cmds.StartsWith("@task:")) cmds = cmds.Substring(6);
            var commands = new TaskCommands(cmds);
            _dataQuery = commands.SqlDataQuery ?? "";
            _reportTemplateQuery = commands.SqlTemplateQuery ?? "";
            _reportUserTemplate = commands.FileUserTemplate ?? "";
            _reportSystemTemplate = commands.FileSystemTemplate ?? "";
            _nameReport = commands.ReportName??"";
            _userSettingsQuery = commands.SqlNastrQuery ?? "";
            _guid = System.Guid.NewGuid();
        
            _connectionString = commands.ConnectionString??"";
            _repMode = commands.ReportMode??"";
            if (_repMode != null) _repMode = _repMode.ToLower();
            _reportData = commands.ReportData;
            _reportNastr = commands.ReportNastr;
            _reportTemplate = commands.ReportTemplate;
         }

        /// <summary>
        /// userSettings must not be null, because StartsWith is called on it.
        /// </summary>
        public TaskTemplate(string connectionString, string dataQuery, string reportUserTemplate, string reportSystemTemplate, string reportTemplateQuery, string userSettings, string repMode, string nameReport)
        {
            _dataQuery = dataQuery;
            _reportTemplateQuery = reportTemplateQuery;
            _reportUserTemplate = reportUserTemplate;
            _reportSystemTemplate = reportSystemTemplate;
            _nameReport = nameReport;
            // A userSettings value without a leading "#" is taken as an XML file name; both its
            // schema and its rows are loaded into a DataTable. A value starting with "#" is a
            // settings query: "#SELECT ..." is stored as "SELECT ...".
            if (!userSettings.StartsWith("#"))
            {
                _userSettingsTable = new DataTable();
                _userSettingsTable.ReadXmlSchema(userSettings);
                _userSettingsTable.ReadXml(userSettings);
                _userSettings = userSettings;
            }
            else
            {
                _userSettingsQuery = userSettings.Substring(1);
            }
            _guid = System.Guid.NewGuid();
            _connectionString = connectionString;
            // The mode is stored as given, not lower-cased; LocalTask lower-cases it when
            // comparing.
            _repMode = repMode;
        }

        /// <summary>
        /// Handles settings the same way as the previous constructor, but keeps the caller's ID. It
        /// sets no system template and no report name, so both stay null.
        /// </summary>
        public TaskTemplate(string connectionString, string dataQuery, string reportUserTemplate,
                            string reportTemplateQuery, string userSettings, System.Guid guid, string repMode)
        {
            _dataQuery = dataQuery;
            _reportTemplateQuery = reportTemplateQuery;
            _reportUserTemplate = reportUserTemplate;
            if (!userSettings.StartsWith("#"))
            {
                _userSettingsTable = new DataTable();
                _userSettingsTable.ReadXmlSchema(userSettings);
                _userSettingsTable.ReadXml(userSettings);
                _userSettings = userSettings;
            }
            else
            {
                _userSettingsQuery = userSettings.Substring(1);
            }
            _guid = guid;
            _connectionString = connectionString;
            _repMode = repMode;
        }

        /// <summary>
        /// Constructors that take a ready DataTable skip XML loading. They leave UserSettings,
        /// UserSettingsQuery, ReportSystemTemplate and the report name null.
        /// </summary>
        public TaskTemplate(string connectionString, string dataQuery, string reportTemplateQuery, DataTable userSettingsTable, string repMode)
        {
            _userSettingsTable = userSettingsTable;
            _dataQuery = dataQuery;
            _reportTemplateQuery = reportTemplateQuery;
            _guid = System.Guid.NewGuid();
            _connectionString = connectionString;
            _repMode = repMode;
        }

        public TaskTemplate(string connectionString, string dataQuery, string reportUserTemplate,
                            string reportTemplateQuery, DataTable userSettingsTable, string repMode)
        {
            _userSettingsTable = userSettingsTable;
            _dataQuery = dataQuery;
            _reportTemplateQuery = reportTemplateQuery;
            _reportUserTemplate = reportUserTemplate;
            _guid = System.Guid.NewGuid();
            _connectionString = connectionString;
            _repMode = repMode;
        }
        /// <summary>
        /// Same as the previous constructor, but keeps the caller's ID instead of generating one.
        /// </summary>
        public TaskTemplate(string connectionString, string dataQuery, string reportUserTemplate,
           string reportTemplateQuery, DataTable userSettingsTable, System.Guid guid, string repMode)
        {
            _userSettingsTable = userSettingsTable;
            _dataQuery = dataQuery;
            _reportTemplateQuery = reportTemplateQuery;
            _reportUserTemplate = reportUserTemplate;
            _guid = guid;
            _connectionString = connectionString;
            _repMode = repMode;
        }

        public string ConnectionString
        {
            get { return _connectionString; }
        }

        public DataTable UserSettingsTable
        {
            get { return _userSettingsTable; }
        }

        public string DataQuery
        {
            get { return _dataQuery; }
        }

        public string ReportTemplateQuery
        {
            get { return _reportTemplateQuery; }
        }

        public string ReportUserTemplate
        {
            get { return _reportUserTemplate; }
        }

        public string ReportSystemTemplate
        {
            get { return _reportSystemTemplate; }
        }

        /// <summary>
        /// Holds the XML file name only when settings were loaded from a file; otherwise it is
        /// null.
        /// </summary>
        public string UserSettings
        {
            get { return _userSettings; }
        }

        public string UserSettingsQuery
        {
            get { return _userSettingsQuery; }
        }

        public System.Guid ID
        {
            get { return _guid; }
        }

        public string repMode
        {
            get { return _repMode; }
        }
        /// <summary>
        /// TaskFactory sets this to "Local", "TCP" or "Service" when it picks the task class.
        /// </summary>
        public string taskType { get; set; }
        public string NameReport
        {
            get { return _nameReport; }
        }
        public DataSet ReportData
        {
            get { return _reportData; }
        }
        public DataSet ReportTemplate
        {
            get { return _reportTemplate; }
        }
        public DataTable ReportNastr
        {
            get { return _reportNastr; }
        }

        public Allabex.Repmaker.RepmakerEnum.ErrorCode ErrorCode
        {
            get { return _errorCode; }
        }

        public string ExternalProtocol
        {
            get { return _externalProtocol; }
        }
    }

}
