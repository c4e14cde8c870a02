/*
 * Moves objects to and from XML, and reads a few settings and diagnostics for report tasks. The
 * XML helpers build an XmlSerializer for the given or runtime type and work on memory streams, raw
 * byte buffers or files. A task travels over the network as a byte array: GetBytes serializes it
 * by its runtime type, ReadToEnd collects incoming bytes into a fixed buffer, and GetTask restores
 * the task as TCPTask. GetTaskString renders a task's main fields as readable text, and
 * ReadRegistry fetches a string value from the local machine registry.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;
using ReportPool.Core.Dispatcher;
using ReportPool.Core.Dispatcher.Tasks;



namespace ReportPool.Core.Common
{
    public class Utilities
    {
        #region Сериализация/десериализация объекта

        /// <summary>
        /// The returned stream is rewound to position 0, so the caller can read the XML from the
        /// start. The caller owns the stream and must dispose it.
        /// </summary>
        public static MemoryStream Serialize(object serializedObject)
        {
            if (serializedObject == null)
            {
                throw new Exception("Сериализации неинициализированных объектов запрещена.");
            }

            MemoryStream output = new MemoryStream();
            XmlSerializer Serializer = new XmlSerializer(serializedObject.GetType());
            output.Position = 0;
            Serializer.Serialize(output, serializedObject);
            output.Position = 0;
            return output;
        }

        /// <summary>
        /// Passing a totalBytes larger than the buffer makes MemoryStream.Write throw an
        /// ArgumentException. A zero-length buffer is rejected before any copy is made.
        /// </summary>
        public static object Deserialize(byte[] sourceBuffer, Type objectType, int totalBytes)
        {
            if ((sourceBuffer == null) || (sourceBuffer.Length == 0) || (objectType == null))
            {
                throw new Exception("Десериализации неинициализированного объекта запрещена, либо не задан тип объекта");
            }
            
            using (MemoryStream output = new MemoryStream())
            {
                // Copies the first totalBytes bytes, the count actually received.
                output.Write(sourceBuffer, 0, totalBytes);
                // Writing leaves the stream positioned at its end, but the overload it calls
                // rewinds the stream to 0 first, so no explicit seek is needed here.
                return Deserialize(output, objectType);
            }
        }

        public static object Deserialize(System.IO.MemoryStream deserializerStream, Type objectType)
        {
            if (deserializerStream == null)
            {
                throw new Exception("Десериализации неинициализированных потоков запрещена.");
            }
            XmlSerializer DeSerializer = new XmlSerializer(objectType);
            // Rewinding before and after the read lets a stream that was just written be
            // deserialized, and then reused by the caller from its start.
            deserializerStream.Position = 0;
            object obj = DeSerializer.Deserialize(deserializerStream);
            deserializerStream.Position = 0;
            return obj;
        }
        #endregion

        #region Сериализация/десериализация объекта с сохранением в файл

        /// <summary>
        /// Сериализация данного объекта в файл
        /// </summary>
        public static void Serialize(string objectPath, object serializedObject)
        {
            if (serializedObject == null)
            {
                throw new ArgumentNullException("Сериализации неинициализированных объектов запрещена.");
            }
            if (objectPath == null || objectPath == string.Empty)
            {
                throw new Exception("Неверный путь.");
            }
            // File.Create truncates an existing file at this path, so any earlier content is
            // replaced rather than appended to.
            using (System.IO.FileStream Stream = System.IO.File.Create(objectPath))
            {
                XmlSerializer Serializer = new XmlSerializer(serializedObject.GetType());
                Serializer.Serialize(Stream, serializedObject);
                Stream.Close();
            }
        }

        /// <summary>
        /// Десериализация объекта из файла
        /// </summary>
        public static object Deserialize(string objectPath, Type objectType)
        {
            // A missing file is reported with its path in the message, before any attempt to open
            // it.
            if (objectPath == null || objectPath == string.Empty || !File.Exists(objectPath))
            {
                throw new Exception(String.Format("Ошибка при десериализации объекта. Файл [\"{0}\"] не найден.", objectPath));
            }
            using (System.IO.FileStream Stream = System.IO.File.OpenRead(objectPath))
            {
                XmlSerializer DeSerializer = new XmlSerializer(objectType);
                object TransferedObject = DeSerializer.Deserialize(Stream);
                Stream.Close();
                return TransferedObject;
            }
        }
        #endregion
                
        /// <summary>
        /// The XML is produced for the task's runtime type, not for ITask, so the receiver has to
        /// deserialize it with a matching concrete type.
        /// </summary>
        public static byte[] GetBytes(ITask task)
        {
            using (MemoryStream stream = Serialize(task))
            {
                // ToArray returns just the XML written, without the stream's unused capacity.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reads into the buffer until the other side ends its sending or the buffer is full;
        /// returns the number of bytes read.
        /// </summary>
        public static int ReadToEnd(Stream stream, byte[] buffer)
        {
            int total = 0, read;
            // The loop stops on the first zero-byte read, which signals end of stream, or once the
            // buffer is full. For example, with a 1024-byte buffer, reads of 600 and then 424
            // bytes return 1024 without another Read call. Data beyond the buffer's size stays
            // unread. An empty buffer returns 0 without reading.
            while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
                total += read;
            return total;
        }

        public static ITask GetTask(byte[] buffer)
        {
            // The whole buffer is deserialized, so it must hold exactly the XML bytes. Any unused
            // tail beyond the received count would be parsed too.
            using (MemoryStream stream = new MemoryStream(buffer.Length))
            {
                stream.Write(buffer, 0, buffer.Length);
                return Deserialize(stream, typeof(TCPTask)) as ITask;
            }
        }

        public static string ReadRegistry(string key)
        {
            // The method returns "" when either key is absent. If the keys exist but the value
            // does not, GetValue yields null and null is returned. A non-string value makes the
            // cast throw InvalidCastException.
            string val = "";
            // Both keys are opened read-only, as only a read is needed, and closed once read.
            RegistryKey softwareKey = Registry.LocalMachine.OpenSubKey("Software");
            if(softwareKey != null)
            {
                RegistryKey registryKey = softwareKey.OpenSubKey("AllaBex");
                softwareKey.Close();
                if (registryKey != null)
                {
                    object obj = registryKey.GetValue(key);
                    registryKey.Close();
                    val = (string)obj;
                }
            }
            return val;
        }

       /// <summary>
        /// Полезно для тестирования поведения репмейкера
        /// </summary>
        public static string GetTaskString(ITask task)
        {
            StringBuilder sb = new StringBuilder();
            // The leading empty line makes the block start on its own line when it is appended to
            // a log entry.
            sb.AppendLine("");
            sb.AppendLine(string.Format(" ID = {0}",                    task.ID));
            sb.AppendLine(string.Format(" NameReport = {0}",            task.NameReport));
            sb.AppendLine(string.Format(" ReportDataQuery = {0}",       task.ReportDataQuery));
            sb.AppendLine(string.Format(" ReportTemplateQuery = {0}",   task.ReportTemplateQuery));
            sb.AppendLine(string.Format(" UserSettingsQuery = {0}",     task.UserSettingsQuery));
            sb.AppendLine(string.Format(" ReportData = {0}",            GetInfoDS(task.ReportData)));
            sb.AppendLine(string.Format(" ReportTemplate = {0}",        GetInfoDS(task.ReportTemplate)));
            // UserSettingsTable is shown as its row count, or as "null" when it is not set.
            sb.AppendLine(string.Format(" UserSettingsTable = {0}",     task.UserSettingsTable == null ? "null" : task.UserSettingsTable.Rows.Count.ToString()));
            sb.AppendLine(string.Format(" Status = {0}",                task.Status));
            sb.AppendLine(string.Format(" ErrorCode = {0}",             task.ErrorCode));
            sb.AppendLine(string.Format(" ExternalProtocol = {0}",      task.ExternalProtocol));
            sb.AppendLine(string.Format(" ConnectionString = {0}",      task.ConnectionString));
            sb.AppendLine(string.Format(" RepMode = {0}",               task.repMode));
            return sb.ToString();
        }

        /// <summary>
        /// A DataSet with two tables of 3 and 0 rows yields "Таблица[1] - 3 строк, Таблица[2] - 0
        /// строк, ", which keeps the trailing separator. A DataSet with no tables yields " count =
        /// 0".
        /// </summary>
        static string GetInfoDS(DataSet ds)
        {
            string res = "";
            if (ds == null)
            {
                return "null";
            }

            if (ds.Tables.Count == 0)
            {
                return " count = 0";
            }

            int i = 1;
            if (ds.Tables.Count > 0)
            {
                foreach (DataTable dt in ds.Tables)
                {
                    res += string.Format("Таблица[{0}] - {1} строк, ", i++, dt.Rows.Count);
                }
            }
            return res;
        }
    }
}
