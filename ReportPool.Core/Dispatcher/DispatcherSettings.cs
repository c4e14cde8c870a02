/*
 * Holds the dispatcher's run-time settings: task mode, TCP buffer size and worker limit, listener
 * and service endpoints, work directory and the open-after-generate flag. Current builds one
 * shared instance on first access under a lock. It reads the "Task_TCP", "Task_Service" and
 * "General" config sections, and any number or flag that fails to parse falls back to its default.
 * Save writes the same keys back in the text form that Current reads.
 */
namespace ReportPool.Core.Dispatcher
{
    using System;
    using Allabex.WCF.RepmakerService.Client;

    public class DispatcherSettings
    {
        /// <summary>
        /// Shared instance returned by Current; stays null until the first access builds it.
        /// </summary>
        private static DispatcherSettings _dispatcherSettings;

        private static readonly object syncRoot = new object();


        /// <summary>
        /// Defaults that hold only until Current overwrites them with the configured addresses.
        /// </summary>
        private string _serverIP = "127.0.0.1";

        private string _serverServiceIP = "127.0.0.1";

        public bool OpenAfterGenerate;

        public string WorkDir;

        public string ServerIP
        {
            get
            {
                return this._serverIP;
            }

            set
            {
                this._serverIP = value;
            }
        }

        public int ServerPort { get; set; }

        public string ServiceIP
        {
            get
            {
                return this._serverServiceIP;
            }

            set
            {
                this._serverServiceIP = value;
            }
        }

        public int ServicePort { get; set; }

        /// <summary>
        /// Способ обработки задач.
        /// </summary>
        public TaskType WorkMode { get; set; }
         
        /// <summary>
        /// Размер буффера в байтах при обработке TCP задач.
        /// </summary>
        public int BufferSize { get; set; }

        /// <summary>
        /// Число одновременно обрабатываемых TCP задач.
        /// </summary>
        public int Limit { get; set; }

        /// <summary>
        /// Once the instance exists it is returned without taking the lock; only the first build
        /// runs the config reads below.
        /// </summary>
        public static DispatcherSettings Current
        {
            get
            {
                if (_dispatcherSettings != null)
                    return _dispatcherSettings;

                lock (syncRoot)
                {
                    _dispatcherSettings = new DispatcherSettings();

                    // Convert.ToInt32 throws on text such as "abc" or "99999999999", and the catch
                    // then restores the same default passed to ReadValue, e.g. BufferSize becomes
                    // 25600.
                    string value = Config.ReadValue("Task_TCP", "BufferSize", "25600");
                    try
                    {
                        _dispatcherSettings.BufferSize = Convert.ToInt32(value);
                    }
                    catch (Exception)
                    {
                        _dispatcherSettings.BufferSize = 25600;
                    }

                    value = Config.ReadValue("Task_TCP", "Limit", "5");
                    try
                    {
                        _dispatcherSettings.Limit = Convert.ToInt32(value);
                    }
                    catch (Exception)
                    {
                        _dispatcherSettings.Limit = 5;
                    }

                    _dispatcherSettings.ServerIP = Config.ReadValue("Task_TCP", "Server", "127.0.0.1");

                    value = Config.ReadValue("Task_TCP", "Port", "18002");
                    try
                    {
                        _dispatcherSettings.ServerPort = Convert.ToInt32(value);
                    }
                    catch (Exception)
                    {
                        _dispatcherSettings.ServerPort = 18002;
                    }

                    _dispatcherSettings.ServiceIP = Config.ReadValue("Task_Service", "Server", "127.0.0.1");

                    value = Config.ReadValue("Task_Service", "Port", ConnectionParams.DEFAULT_PORT.ToString());
                    try
                    {
                        _dispatcherSettings.ServicePort = Convert.ToInt32(value);
                    }
                    catch (Exception)
                    {
                        _dispatcherSettings.ServicePort = ConnectionParams.DEFAULT_PORT;
                    }

                    // Convert.ToBoolean accepts "True"/"False" in any case; unparsable text gives
                    // false here, even though the default written to the config is "True".
                    value = Config.ReadValue("General", "OpenAfterGenerate", "True");
                    try
                    {
                        _dispatcherSettings.OpenAfterGenerate = Convert.ToBoolean(value);
                    }
                    catch (Exception)
                    {
                        _dispatcherSettings.OpenAfterGenerate = false;
                    }

					// When the registry value RM_LOG_PATH is present, it decides the work
					// directory and the "WorkDirectory" config key is not read.
					string strPath = ReportPool.Core.Common.Utilities.ReadRegistry("RM_LOG_PATH");

					if (String.IsNullOrEmpty(strPath))
					{
						_dispatcherSettings.WorkDir = Config.ReadValue("General", "WorkDirectory", "Reports\\");

						if (!_dispatcherSettings.WorkDir.EndsWith("\\"))
						{
							_dispatcherSettings.WorkDir += "\\";
						}
					}
					else
					{
						// Takes the directory of the registry path, e.g. "C:\Logs\rm.log" gives
						// "C:\Logs\Reports", with no trailing backslash, unlike the config branch
						// above.
						_dispatcherSettings.WorkDir = System.IO.Path.GetDirectoryName(strPath) + "\\Reports";
					}

                    // Matching ignores case, so "TCP", "tcp" and "Tcp" all select TCP_TASK; any
                    // unknown text leaves the LOCAL_TASK set first.
                    value = Config.ReadValue("General", "WorkMode", "Local");
                    _dispatcherSettings.WorkMode = TaskType.LOCAL_TASK;
                    if (value.ToLower() == "local") _dispatcherSettings.WorkMode = TaskType.LOCAL_TASK;
                    if (value.ToLower() == "tcp") _dispatcherSettings.WorkMode = TaskType.TCP_TASK;
                    if (value.ToLower() == "service") _dispatcherSettings.WorkMode = TaskType.SERVICE_TASK;
                }

                return _dispatcherSettings;
            }
            
        }

        /// <summary>
        /// The mode is written as "TCP", "Service" or "Local", which the case-insensitive parsing
        /// in Current maps back to the same TaskType.
        /// </summary>
        public void Save()
        {
            Config.WriteValue("General", "WorkMode",
                              this.WorkMode == TaskType.TCP_TASK ? "TCP"
                              : (this.WorkMode == TaskType.SERVICE_TASK ? "Service" : "Local"));
            Config.WriteValue("General", "OpenAfterGenerate", this.OpenAfterGenerate.ToString());
            Config.WriteValue("General", "WorkDirectory", this.WorkDir);


            Config.WriteValue("Task_TCP", "BufferSize", this.BufferSize.ToString());
            Config.WriteValue("Task_TCP", "Limit", this.Limit.ToString());
            Config.WriteValue("Task_TCP", "Server", this.ServerIP);
            Config.WriteValue("Task_TCP", "Port", this.ServerPort.ToString());
            Config.WriteValue("Task_Service", "Server", this.ServiceIP);
            Config.WriteValue("Task_Service", "Port", this.ServicePort.ToString());
        }

        public void Createsettings()
        {
            DispatcherSettings dispatcherSettings = new DispatcherSettings();
            dispatcherSettings.Save();
        }
    }
}
