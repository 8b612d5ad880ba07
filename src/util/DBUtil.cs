/*
 * Keeps the print helper's local state in one SQLite file under the user's application-data
 * folder. It holds a key/value config table, problem and stop-task records for print jobs, recent
 * waybill prints for spotting repeat printing, notification messages, serial equipment, scale
 * presets, cloud print clients and per-day print counts. Every member is static and shares one
 * connection. Init builds the schema, and many methods open the connection through InitConnection
 * before running their SQL. The string properties near the end map their own names to config keys
 * through GetValue and SetValue. Print counts build up through InsertLog until UploadLog sends
 * them and clears the table.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using print_helper.Api.Bean;
using print_helper.api;
using print_helper.page;
using print_helper.page.MainPage.Omit;
using print_helper.page.MainPage.UpdateDialog;
using print_helper.page.Pojo;
using Stylet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Data;
using System.Diagnostics;
using Application = System.Windows.Application;

namespace print_helper.util
{
    /// <summary>
    /// Static store over one shared SQLite connection. InitConnection opens it lazily; Init must
    /// run before methods that use the connection directly (addCfgEscale, addColumn, selectPlants,
    /// addEquipment, updataEquipment, deleteEquipment, deleteLocalPath), because those never open
    /// it themselves. Get, Set, SetDouble, AddOmitStopTask and getOmitStopTask return quietly when
    /// the connection is still null.
    /// </summary>
    public class DBUtil
    {

        /// <summary>
        /// Created and opened by InitConnection the first time it is needed; this class never
        /// closes or replaces it once created. Every command here runs on it, so all methods share
        /// one SQLite session.
        /// </summary>
        private static SqliteConnection connection;

        /// <summary>
        /// Delegates over addOmitTask, the TaskDocument overload of removeOmitTask and
        /// AddOmitStopTask, so other code can pass these writes around as callbacks. The
        /// Action&lt;TaskDocument&gt; type is what selects that removeOmitTask overload over the
        /// string one, which deletes rows instead of marking them.
        /// </summary>
        public static Action<TaskDocument> AddOmitTaskAction = new Action<TaskDocument>(addOmitTask);
        public static Action<TaskDocument> RemoveOmitTaskAction = new Action<TaskDocument>(removeOmitTask);
        public static Action<TaskDocument> AddOmitStopTaskAction = new Action<TaskDocument>(AddOmitStopTask);

        /// <summary>
        /// 初始化数据库
        /// </summary>
        public static void Init()
        {
            // Everything runs in one try block, so the first statement that fails ends Init. The
            // tables and columns after it are not created, and only the exception message reaches
            // the log.
            try
            {
                InitConnection();
                // One command object is reused for the whole schema. Only its CommandText changes
                // between statements, and none of them take parameters.
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = "CREATE TABLE IF NOT EXISTS config(key VARCHAR(20) PRIMARY KEY, value TEXT);";
                command.ExecuteNonQuery();

                // Holds the problem list of print jobs. waybill_no is not a key, so one waybill
                // can appear in several rows. addOmitTask looks for an existing row before
                // inserting, and updateOmitTaskStatus changes every row with that waybill.
                command.CommandText = "CREATE TABLE IF NOT EXISTS omit_task(printer VARCHAR(100), platform VARCHAR(20), task_id VARCHAR(100), document_id VARCHAR(100), waybill_no VARCHAR(60), order_no VARCHAR(60), print_data VARCHAR(3000), print_time DATETIME, status VARCHAR(10));";
                command.ExecuteNonQuery();

                // Columns added after the first release go through addColumn, because CREATE TABLE
                // IF NOT EXISTS leaves an existing table unchanged. Rows written before the change
                // hold NULL in these columns, which is why the readers check IsDBNull on them.
                addColumn("omit_task", "error_msg", "VARCHAR(512)");
                addColumn("omit_task", "source", "VARCHAR(60)");

                // Covers the print_time comparisons in getOmitTask, getOmitTaskProblem and the
                // seven-day cleanup in DeleteProblemList.
                command.CommandText = "CREATE INDEX IF NOT EXISTS idx_print_time ON omit_task(print_time);";
                command.ExecuteNonQuery();

                // Has the same columns as omit_task but without error_msg and source. In this
                // class, AddOmitStopTask writes to it and getOmitStopTask reads it.
                command.CommandText = "CREATE TABLE IF NOT EXISTS omit_stop_task(printer VARCHAR(100), platform VARCHAR(20), task_id VARCHAR(100), document_id VARCHAR(100), waybill_no VARCHAR(60), order_no VARCHAR(60), print_data VARCHAR(3000), print_time DATETIME, status VARCHAR(10));";
                command.ExecuteNonQuery();
                
                // notify_time is stored as text, and getNotifyMessage orders by it as text. Its
                // newest-first order therefore holds only when the times are written in a sortable
                // form such as yyyy-MM-dd HH:mm:ss.
                command.CommandText = "CREATE TABLE IF NOT EXISTS notify_message(message_context VARCHAR(100),notify_time VARCHAR(40));";
                command.ExecuteNonQuery();

                // port_number is the primary key. addEquipment with a port already on file fails
                // with a constraint error, and so does updataEquipment when it moves a row onto
                // such a port. Neither method catches the error.
                command.CommandText = "CREATE TABLE IF NOT EXISTS equipment_management(port_number VARCHAR(60) PRIMARY KEY, equipment_type VARCHAR(100) NOT NULL, equipment_number VARCHAR(100) NOT NULL, equipment_name VARCHAR(100) NOT NULL, baud_number VARCHAR(60) NOT NULL);";
                command.ExecuteNonQuery();
                
                // Holds one local path per requestId. A second insertLocalPath for the same
                // requestId raises a constraint error to its caller.
                command.CommandText = "CREATE TABLE IF NOT EXISTS video_localpath(requestId VARCHAR(100) PRIMARY KEY, localPath VARCHAR(100) NOT NULL);";
                command.ExecuteNonQuery();

                // waybillNo is the primary key, so there is one row per waybill and getRepeatPrint
                // returns at most one record.
                command.CommandText = "CREATE TABLE IF NOT EXISTS waybill_record(waybillNo VARCHAR(100) PRIMARY KEY, document_id VARCHAR(100), printer_name VARCHAR(100), order_no VARCHAR(100), platform VARCHAR(20), task_id VARCHAR(100), record_time DATETIME NOT NULL);";
                command.ExecuteNonQuery();
                // Covers the record_time cutoff comparisons in DeleteWaybillRecord and
                // getRepeatPrint.
                command.CommandText = "CREATE INDEX IF NOT EXISTS idx_record_time ON waybill_record(record_time);";
                command.ExecuteNonQuery();

                // All columns, document_count included, have text affinity. InsertLog adds to
                // document_count in SQL, where SQLite turns the stored text into a number and
                // stores the sum back as text. For example, a row holding '5' updated with 3
                // becomes '8', which is why UploadLog can read it with GetString. The
                // printer_driver_version column added next has a default of '', so older rows read
                // as empty text in UploadLog rather than NULL.
                command.CommandText = "CREATE TABLE IF NOT EXISTS log_collect(collect_time VARCHAR(30), pid VARCHAR(10), sid VARCHAR(20), helper_version VARCHAR(10), computer_name VARCHAR(100), printer_name VARCHAR(100), printer_brand VARCHAR(100), printer_model VARCHAR(100), printer_driver VARCHAR(100), platform VARCHAR(20), document_count VARCHAR(10)); ";
                command.ExecuteNonQuery();
                //打印机驱动完整版本字段处理
                addColumn("log_collect", "printer_driver_version", "VARCHAR(100) DEFAULT ''");


                // Scale presets. SQLite accepts the backquoted identifiers as quoted names.
                // addCfgEscale runs right after this so it can seed the table.
                command.CommandText = "CREATE TABLE IF NOT EXISTS cfg_escale(type INT NOT NULL,`name` VARCHAR(50)  NOT NULL , `bandrate` INT  NOT NULL , `pattern` VARCHAR(255) NOT NULL, `capture_id` INT  NOT NULL, `sign_id` INT  NOT NULL, `negative_val` VARCHAR(255)  NOT NULL, `ratio` DECIMAL(10,4)  NOT NULL, `reversed` TINYINT  NOT NULL);";
                command.ExecuteNonQuery();
                // Seeds only while the table is empty, so running Init again keeps the existing
                // rows and adds no duplicates.
                addCfgEscale();

                // clientId is UNIQUE, so inserting the same client twice fails, and
                // updateCloudPrint is how a name changes. SQLite matches column names without
                // regard to case, so the clientid that insertCloudPrint writes is this same
                // column.
                command.CommandText = "CREATE TABLE IF NOT EXISTS cloud_print(id INTEGER PRIMARY KEY AUTOINCREMENT, pid VARCHAR(10) NOT NULL, sid VARCHAR(20) NOT NULL, clientId VARCHAR(100) UNIQUE, clientName VARCHAR(100) NOT NULL); ";
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so the caller goes on with whatever part of the
                // schema was built.
                Logger.Log(ex.Message);
            }
        }

        /// <summary>
        /// Keeps one running document count per day, account, helper version, computer, printer and
        /// platform. It first tries to add documentCount to a matching row for today and inserts a
        /// new row only when nothing was updated. For example, if today's matching row holds 2 and
        /// a job brings 3, the row becomes 5. Errors are logged and not thrown.
        /// </summary>
        public static void InsertLog(PrintServer.PrintTaskData task, int documentCount)
        {
            try
            {
                DBUtil.InitConnection();
                using (SqliteCommand command = new SqliteCommand("update log_collect set document_count = document_count + @document_count  where " +
                                           "collect_time = @collect_time and pid = @pid and sid = @sid and " +
                                           "helper_version = @helper_version and computer_name = @computer_name  and printer_name = @printer_name and platform=@platform", connection))
                {
                    // collect_time is today's date with the time fixed at 00:00:00. A job at 14:20
                    // and one at 09:05 on the same day therefore share the same key value.
                    command.Parameters.AddWithValue("@collect_time", DateTime.Now.ToString("yyyy-MM-dd 00:00:00"));
                    command.Parameters.AddWithValue("@pid", PrintServer.pid);
                    command.Parameters.AddWithValue("@sid", PrintServer.sid);
                    command.Parameters.AddWithValue("@helper_version", Constant.version);
                    command.Parameters.AddWithValue("@computer_name", CommonUtil.diskSerialNumber + "|" + Environment.MachineName);
                    command.Parameters.AddWithValue("@printer_name", task.printer);
                    command.Parameters.AddWithValue("@platform", task.backend.Name);
                    command.Parameters.AddWithValue("@document_count", documentCount);
                    // ExecuteNonQuery gives the number of rows changed. Zero means no matching row
                    // exists yet today, so one is inserted carrying this job's count.
                    if (command.ExecuteNonQuery() <= 0)
                    {
                        using (SqliteCommand insertCommand = new SqliteCommand("INSERT INTO log_collect(collect_time,pid,sid,helper_version,computer_name,printer_name,printer_brand,printer_model,printer_driver,platform,document_count,printer_driver_version)" +
                                                " VALUES(@collect_time,@pid,@sid,@helper_version,@computer_name,@printer_name,@printer_brand,@printer_model,@printer_driver,@platform,@document_count,@printer_driver_version)", connection))
                        {
                            insertCommand.Parameters.AddWithValue("@collect_time", DateTime.Now.ToString("yyyy-MM-dd 00:00:00"));
                            insertCommand.Parameters.AddWithValue("@pid", PrintServer.pid);
                            insertCommand.Parameters.AddWithValue("@sid", PrintServer.sid);
                            insertCommand.Parameters.AddWithValue("@helper_version", Constant.version);
                            insertCommand.Parameters.AddWithValue("@printer_name", task.printer);
                            insertCommand.Parameters.AddWithValue("@platform", task.backend.Name);
                            insertCommand.Parameters.AddWithValue("@document_count", documentCount);
                            // Printer details are gathered only on the insert path, so they are
                            // looked up once per new daily row and not on every job. Keys missing
                            // from the returned info become empty strings through the ?. and ??
                            // checks below.
                            JToken info = CommonUtil.GetInfo(task.printer);
                            insertCommand.Parameters.AddWithValue("@computer_name", (info["pc_disk_code"]?.ToString() ?? string.Empty) + "|" + Environment.MachineName);
                            insertCommand.Parameters.AddWithValue("@printer_driver_version", info["printer_driver_version"]?.ToString() ?? string.Empty);
                            string brand = info["printer_brand"]?.ToString() ?? string.Empty;
                            string driver = info["printer_drive"]?.ToString() ?? string.Empty;
                            string model = info["printer_model"]?.ToString() ?? string.Empty;
                            // When no model is reported, the model is the driver name with the
                            // brand text removed. Example: brand "Acme" and driver "Acme M1" give
                            // " M1", with the leading space kept; with no brand it is the driver name.
                            model = (string.IsNullOrEmpty(model) ? (string.IsNullOrEmpty(brand) ? driver : driver.Replace(brand, "")) : model);
                            insertCommand.Parameters.AddWithValue("@printer_brand", brand);
                            insertCommand.Parameters.AddWithValue("@printer_model", model);
                            insertCommand.Parameters.AddWithValue("@printer_driver", driver);
                            insertCommand.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one while reading printer info, is logged, and this job's
                // count is then not recorded.
                Logger.Log(ex.Message);
            }
        }

        /// <summary>
        /// Records one printed waybill for repeat-print detection. recordTime is stored as given
        /// and later compared as text with SQLite's DATETIME output. It therefore has to be local
        /// time in yyyy-MM-dd HH:mm:ss form for the cutoffs in getRepeatPrint and
        /// DeleteWaybillRecord to apply to it.
        /// </summary>
        public static void insertWaybillRecord(string waybillNo, string printerName, string documentId, string orderNo, string platform,string taskId,string recordTime)
        {
            try
            {
                DBUtil.InitConnection();
                // 使用参数化查询来插入数据
                using (SqliteCommand command = new SqliteCommand("INSERT INTO waybill_record(waybillNo,order_no,printer_name,document_id,platform,task_id,record_time) VALUES(@waybillNo,@order_no,@printer_name,@document_id,@platform,@task_id,@record_time)", connection))
                {
                    command.Parameters.AddWithValue("@waybillNo", waybillNo);
                    command.Parameters.AddWithValue("@order_no", orderNo);
                    command.Parameters.AddWithValue("@printer_name", printerName);
                    command.Parameters.AddWithValue("@document_id", documentId);
                    command.Parameters.AddWithValue("@platform", platform);
                    command.Parameters.AddWithValue("@task_id", taskId);
                    command.Parameters.AddWithValue("@record_time", recordTime);
                    // Fails for a waybill already on file, because waybillNo is the primary key.
                    // The catch below logs the failure, and the earlier record with its earlier
                    // record_time stays.
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"存储面单打印记录失败: 异常消息: {ex.Message}, 异常类型: {ex.GetType()}, 堆栈信息: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Removes waybill records older than the repeat-print window. The window comes from the
        /// config key reperPrintTimeout, with "0.1" as the default, and is multiplied by 60 to get
        /// minutes. The setting is therefore in hours: 0.1 gives 6 minutes and 1.5 gives 90. When
        /// the setting does not parse as a number, nothing is deleted.
        /// </summary>
        public static void DeleteWaybillRecord()
        {
            try
            {
                DBUtil.InitConnection();
                double timeoutMinutes;
                if (double.TryParse(GetValue("0.1","reperPrintTimeout"), out timeoutMinutes))
                {
                    // The cast drops the fraction. For example, 0.01 gives 0.6 and so 0 minutes,
                    // which puts the cutoff at the current time and removes every record older
                    // than now.
                    int minutes = (int)(timeoutMinutes * 60);
                    // The cutoff is an SQLite expression that SQLite evaluates in local time when
                    // the statement runs. Only the whole number of minutes comes from C#, and it
                    // is placed into the statement text.
                    string cutoffTime = $"DATETIME('now', 'localtime','-{minutes} minutes')";

                    using (SqliteCommand command = new SqliteCommand($"Delete FROM waybill_record WHERE record_time < {cutoffTime};" , connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }

                
            }
            catch (Exception ex)
            {
                Logger.Log($"删除面单打印记录失败: 异常消息: {ex.Message}, 异常类型: {ex.GetType()}, 堆栈信息: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Drops problem-list rows older than seven days. The cutoff has no 'localtime' modifier,
        /// so it is a UTC timestamp, which is compared as text with print_time.
        /// </summary>
        public static void DeleteProblemList()
        {
            try
            {
                InitConnection();
                using (SqliteCommand command = new SqliteCommand("Delete FROM omit_task WHERE print_time < DATETIME('now', '-7 days');", connection))
                {
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"删除异常打印记录失败: 异常消息: {ex.Message}, 异常类型: {ex.GetType()}, 堆栈信息: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Looks up a waybill printed within the same window that DeleteWaybillRecord uses. The
        /// result is empty when there is no recent record, when the window setting does not parse,
        /// or when the query fails; a failure is only logged.
        /// </summary>
        public static BindableCollection<TaskDocument> getRepeatPrint(string waybillNo)
        {
            BindableCollection<TaskDocument> records = new BindableCollection<TaskDocument>();
            try
            {
                DBUtil.InitConnection();
                double timeoutMinutes;
                if (double.TryParse(GetValue("0.1", "reperPrintTimeout"), out timeoutMinutes))
                {
                    int minutes = (int)(timeoutMinutes * 60);
                    string cutoffTime = $"DATETIME('now', 'localtime','-{minutes} minutes')";

                    using (SqliteCommand command = new SqliteCommand($"SELECT * FROM waybill_record WHERE waybillNo = @waybillNo AND record_time >= {cutoffTime} ORDER BY record_time DESC;", connection))
                    {
                        command.Parameters.AddWithValue("@waybillNo", waybillNo);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Columns are read by position in table order: waybillNo,
                                // document_id, printer_name, order_no, platform, task_id,
                                // record_time. The indexes follow that order, not the column order
                                // of the INSERT in insertWaybillRecord.
                                records.Add(new TaskDocument
                                {
                                    waybillNo = reader.GetString(0),
                                    orderNo = reader.GetString(3),
                                    documentId = reader.GetString(1),
                                    printer = reader.GetString(2),
                                    platform = reader.GetString(4),
                                    taskId = reader.GetString(5),
                                    printTime = reader.GetString(6)
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"获取重打面单打印记录失败: 异常消息: {ex.Message}, 异常类型: {ex.GetType()}, 堆栈信息: {ex.StackTrace}");
            }

            return records;
        }


        /// <summary>
        /// Returns the stored localPath for requestId, or an empty string when there is no row. A
        /// null requestId is searched as an empty string. Errors are not caught here and reach the
        /// caller.
        /// </summary>
        public static string getLocalPath(string requestId)
        {
            DBUtil.InitConnection();
            if (connection != null)
            {
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = "select * from video_localpath where requestId = @requestId";
                command.Parameters.AddWithValue("@requestId", requestId ?? string.Empty);
                using SqliteDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    // Column 1 is localPath; column 0 is the requestId itself.
                    return reader.GetString(1);
                }
            }
            return "";
           
        }
        /// <summary>
        /// Adds a path for a new requestId with no catch, so a duplicate requestId or any other
        /// failure reaches the caller.
        /// </summary>
        public static void insertLocalPath(string requestId,string localPath)
        {
            DBUtil.InitConnection();
            using (SqliteCommand command = new SqliteCommand("INSERT INTO video_localpath(requestId,localPath) VALUES(@requestId,@localPath)", connection))
            {
                command.Parameters.AddWithValue("@requestId", requestId);
                command.Parameters.AddWithValue("@localPath", localPath);
                command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Stores a message, then reloads the main window's notification list. Dispatcher.Invoke
        /// runs that window work on the UI thread and waits until it is done, so this method can be
        /// called from a background thread.
        /// </summary>
        public static void insertNotifyMessage(string messageContext, string notifyTime)
        {
            try
            {
                DBUtil.InitConnection();
                using (SqliteCommand command = new SqliteCommand("INSERT INTO notify_message(message_context,notify_time) VALUES(@messageContext,@notifyTime)", connection))
                {
                    command.Parameters.AddWithValue("@messageContext", messageContext);
                    command.Parameters.AddWithValue("@notifyTime", notifyTime);
                    command.ExecuteNonQuery();
                    //存储完设置红点显示
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        App.mainWindow.LoadNotificationsFromDatabase();
                        App.mainWindow.HelpRedDot.Visibility = Visibility.Visible;
                    });


                }
            }
            catch (Exception ex)
            {
                // Only the stack trace is logged, not the message. A failure in the insert or in
                // the window refresh ends up here.
                Logger.Log("存储消息通知内容失败" + ex.StackTrace);
            }
        }
        /// <summary>
        /// Deletes the path for requestId. An unknown requestId changes no rows and raises nothing.
        /// </summary>
        public static void deleteLocalPath(string requestId)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = "DELETE FROM video_localpath WHERE requestId = @requestId";
            command.Parameters.AddWithValue("@requestId", requestId);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Registers a cloud print client from a login map. Missing pid, sid, clientId or
        /// clientName entries become empty strings. There is no catch, so a clientId already on
        /// file raises the UNIQUE constraint error to the caller.
        /// </summary>
        public static void insertCloudPrint(Dictionary<string,string> cloudPrintLogin)
        {
            DBUtil.InitConnection();

            using (SqliteCommand command = new SqliteCommand("INSERT INTO cloud_print(pid,sid,clientid,clientName) VALUES(@pid,@sid,@clientid,@clientName)", connection))
            {
                command.Parameters.AddWithValue("@pid", cloudPrintLogin.GetValueOrDefault("pid", ""));
                command.Parameters.AddWithValue("@sid", cloudPrintLogin.GetValueOrDefault("sid", ""));
                command.Parameters.AddWithValue("@clientid", cloudPrintLogin.GetValueOrDefault("clientId", ""));
                command.Parameters.AddWithValue("@clientName", cloudPrintLogin.GetValueOrDefault("clientName", ""));
                command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Sends every collected daily count and then empties log_collect. Columns are read by
        /// position in table order. printer_driver_version comes last, at index 11, because ALTER
        /// TABLE ADD COLUMN appends it. There is no catch: if the upload throws, the delete is not
        /// reached and the rows stay for the next call.
        /// </summary>
        public static void UploadLog()
        {
            DBUtil.InitConnection();
            using (SqliteCommand command = new SqliteCommand("select * from log_collect", DBUtil.connection))
            {
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    JArray collectLog = new JArray();
                    while (reader.Read())
                    {
                        int column=0;
                        collectLog.Add(new JObject
                        {
                            { "collectTime", reader.GetString(column++) },
                            { "pid", reader.GetString(column++) },
                            { "sid", reader.GetString(column++) },
                            { "helperVersion", reader.GetString(column++) },
                            { "computerName", reader.GetString(column++) },
                            { "printerName", reader.GetString(column++) },
                            { "printerBrand", reader.GetString(column++) },
                            { "printerModel", reader.GetString(column++) },
                            { "printerDriverName", reader.GetString(column++) },
                            { "platform", reader.GetString(column++) },
                            { "documentCount", reader.GetString(column++) },
                            { "printerDriverVersion", reader.GetString(column++) }

                        });
                    }
                    // When the table is empty, nothing is uploaded and nothing is deleted.
                    if (collectLog.Count > 0)
                    {
                        BaseApi.UploadLog(collectLog, "/openapi/uploadLogV2");
                        // The delete has no WHERE clause and empties the whole table.
                        using (var deleteCommand = new SqliteCommand("delete from log_collect",DBUtil.connection))
                        {
                            deleteCommand.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the whole config table as one JSON object, with each key mapped to its text value.
        /// The login pid and sid, the computer name and the helper version go with it. It does
        /// nothing unless both loginSid and loginPid are stored and non-empty; failures are logged.
        /// </summary>
        public static void UploadConfig()
        {
            try
            {
                DBUtil.InitConnection();
                string sid = GetValue("", "loginSid");
                string pid = GetValue("", "loginPid");

                if (string.IsNullOrEmpty(sid) || string.IsNullOrEmpty(pid))
                {
                    return;
                }
                using (SqliteCommand command = new SqliteCommand("select * from config", DBUtil.connection))
                {
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        JObject helperConfig = new JObject();
                        JArray collectLog = new JArray();
                        while (reader.Read())
                        {
                            // key is the primary key of config, so each key appears once and no
                            // entry of helperConfig is overwritten.
                            string configKey = reader.GetString(0);
                            string configValue = reader.GetString(1);
                            helperConfig[configKey] = configValue;
                        }
                        collectLog.Add(new JObject
                        {
                            { "pid", pid },
                            {"sid", sid },
                            { "computerName", CommonUtil.diskSerialNumber+"|"+ Environment.MachineName },
                            { "helperVersion", Constant.version },
                            { "helperConfig", helperConfig },

                        });
                        BaseApi.UploadLog(collectLog, "/openapi/uploadUserConfig");
                    }
                }


            }
            catch (Exception ex)
            {
                Logger.Log("上传助手配置失败" + ex.Message);
            }
        }

        /// <summary>
        /// Fills cfg_escale with 14 preset scale models, but only when GetWeighDevice("") finds no
        /// rows at all. Any existing row, preset or not, stops the seeding. It is called from Init
        /// and needs the table to exist already.
        /// </summary>
        public static void addCfgEscale()
        {
            List<WeighVo> cfgEscales = GetWeighDevice("");
            SqliteCommand command = connection.CreateCommand();
            if (cfgEscales.Count == 0)
            {
                // One multi-row INSERT. The C# escapes collapse, so each doubled backslash is
                // stored as a single backslash in the pattern regex. Each row gives type, name,
                // baud rate, pattern, capture_id, sign_id, negative_val, ratio and reversed, in
                // that column order.
                command.CommandText = "INSERT INTO `cfg_escale`(`type`,`name`,`bandrate`,`pattern`,`capture_id`,`sign_id`,`negative_val`,`ratio`,`reversed`) VALUES(1,'湘平',9600,'\\s*([\\d\\.]+)\\s*kg',2,1,'-','1000.0000',0),(2,'耀华(A27E)',1200,'w[nw]([\\+\\-\\d\\.]+)kg',1,-1,'-','1000.0000',0),(4, '耀华(A12+E)', 9600, '\\s*([\\d\\.]+)\\s*kg', 1, -1, '-', '10.0000', 0),(5, '耀华3(XK3190A1+)', 9600, '\\s*([\\d\\.]+)\\s*kg', 1, -1, '-', '100.0000', 0),(6, '耀华3(XK3190A1+)(R)', 9600, '=([^=]{7})', 1, -1, '-', '1000.0000', 1),(7, '英展', 9600, '\\s*([\\d\\.]+)kg\\s*', 2, 1, '-', '1000.0000', 0),(8, '钰恒(LWI9900/9901)', 9600, '\\s*([\\d\\.]+)\\s*kg', 1, -1, '-', '1000.0000', 0),(9, '钰恒(LNW-30K)', 9600, '\\r\\n *([0-9\\+\\-\\.]+) *', 1, -1, '-', '1000.0000', 0),(10, '坤宏', 9600, '\\s*([\\d\\.]+)\\s*kg', 2, 1, '-', '1000.0000', 0),(11, '钰恒(LWI9901)', 9600, '\\s*([\\d\\.]+)\\s*kg', 1, -1, '-', '1000.0000', 0),(12, '友声(TCS-150A)', 9600, '([A-Z][A-Z][,])+\\s*([\\d\\.]+)\\s*kg', 2, -1, '-', '1000.0000', 0),(13, '英展(XK3390-A11)', 9600, '([A-Z][A-Z][,])+\\s*[+]?\\s*([\\d.]+)\\s*kg\\s*', 2, -1, '-', '1000.0000', 0),(14, '秋毫衡器(WXL-Q10)', 9600, '[=]([\\d.]+)\\s*', 1, -1, '-', '1000.0000', 1),(15, '耀华3(XK3190-A12)', 9600, '[\\-=]([\\d.]+)\\s*', 1, -1, '-', '10.0000', 0); ";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Lists all equipment rows. Fields are read by column name and converted with ToString, so
        /// a NULL would come back as an empty string rather than throwing. The schema declares
        /// these columns NOT NULL in any case.
        /// </summary>
        public static List<EquipmentVo> selectPlants()
        {
            List<EquipmentVo> list = new List<EquipmentVo>();
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT port_number,equipment_type,equipment_number,equipment_name,baud_number FROM equipment_management where 1=1";
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    EquipmentVo equipmentVo = new EquipmentVo
                    {
                        port_number = reader["port_number"].ToString(),
                        equipment_type = reader["equipment_type"].ToString(),
                        equipment_number = reader["equipment_number"].ToString(),
                        equipment_name = reader["equipment_name"].ToString(),
                        baud_number = reader["baud_number"].ToString()
                    };
                    list.Add(equipmentVo);
                }
                return list;
            }
        }

        public static void addColumn(string tableName, string columnName, string typeName)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM pragma_table_info('" + tableName + "') WHERE name='" + columnName + "';";
            SqliteDataReader reader = command.ExecuteReader();
            // COUNT(*) is 0 or 1 here, because a table cannot hold two columns with the same name.
            if (reader.Read() && reader.GetInt16(0) == 0)
            {
                var alterCommand = connection.CreateCommand();
                alterCommand.CommandText = "ALTER TABLE " + tableName + " ADD COLUMN " + columnName + " " + typeName + ";";
                alterCommand.ExecuteNonQuery();
                alterCommand.Dispose();
            }
            reader.Close();
        }

        /// <summary>
        /// On first use it creates the folder PrintHelper\Database under the application-data
        /// folder if needed and opens Config.db there; SQLite creates the file when it is missing.
        /// On later calls it only reopens a connection that is no longer open.
        /// </summary>
        public static void InitConnection()
        {
            if (connection == null)
            {

                string dbPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\PrintHelper\Database\";
                Directory.CreateDirectory(dbPath);
                connection = new SqliteConnection("Data Source=" + dbPath + @"Config.db");
                connection.Open();
            }
            else if (connection.State != System.Data.ConnectionState.Open)
            {
                connection.Open();
            }
        }

        /// <summary>
        /// Inserts one device keyed by port_number with no catch, so a port already on file raises
        /// a constraint error to the caller.
        /// </summary>
        public static void addEquipment(EquipmentVo equipment)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = "INSERT INTO equipment_management (port_number, equipment_type, equipment_number, equipment_name, baud_number) " +
                   "VALUES (@port_number, @equipment_type, @equipment_number, @equipment_name, @baud_number)";
            command.Parameters.AddWithValue("@port_number", equipment.port_number);
            command.Parameters.AddWithValue("@equipment_type", equipment.equipment_type);
            command.Parameters.AddWithValue("@equipment_number", equipment.equipment_number);
            command.Parameters.AddWithValue("@equipment_name", equipment.equipment_name);
            command.Parameters.AddWithValue("@baud_number", equipment.baud_number);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// updataPort is the port the row is stored under now, and equipment.port_number is the
        /// port it moves to. Passing the same port for both changes only the other fields. If no
        /// row has updataPort, nothing changes.
        /// </summary>
        public static void updataEquipment(EquipmentVo equipment, string updataPort)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = "UPDATE equipment_management set equipment_type=@equipment_type,equipment_number =@equipment_number,port_number=@port_number,equipment_name=@equipment_name, baud_number =@baud_number" +
                " WHERE port_number = @updataPort";
            command.Parameters.AddWithValue("@port_number", equipment.port_number);
            command.Parameters.AddWithValue("@equipment_type", equipment.equipment_type);
            command.Parameters.AddWithValue("@equipment_number", equipment.equipment_number);
            command.Parameters.AddWithValue("@equipment_name", equipment.equipment_name);
            command.Parameters.AddWithValue("@baud_number", equipment.baud_number);
            command.Parameters.AddWithValue("@updataPort", updataPort);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Only the argument's port_number is used to choose the row to delete.
        /// </summary>
        public static void deleteEquipment(EquipmentVo equipment)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = "DELETE FROM equipment_management WHERE port_number = @port_number";
            command.Parameters.AddWithValue("@port_number", equipment.port_number);
            command.ExecuteNonQuery();


        }

        /// <summary>
        /// Both checks read the config key named by OmitSettingDialog.omitSetting, with "omitNone"
        /// as the default. With nothing stored, isOmitNone is true and isOmitStop is false. Passing
        /// the key explicitly overrides the CallerMemberName default of GetValue.
        /// </summary>
        public static bool isOmitNone()
        {
            return "omitNone".Equals(DBUtil.GetValue("omitNone",OmitSettingDialog.omitSetting));
        }

        /// <summary>
        /// True only when the setting holds exactly "omitStop". Any stored value other than
        /// "omitNone" or "omitStop" makes both checks false.
        /// </summary>
        public static bool isOmitStop()
        {
            return "omitStop".Equals(DBUtil.GetValue("omitNone",OmitSettingDialog.omitSetting));
        }

        /// <summary>
        /// Marks a waybill rather than deleting it. When any omit_task row has this waybill, every
        /// row with it gets the status "已重打". With no row, nothing happens. The string overload
        /// below deletes rows instead.
        /// </summary>
        public static void removeOmitTask(TaskDocument printDocument)
        {
            InitConnection();
            //首先查是否已经存在了
            using (SqliteCommand command = new SqliteCommand("select status from omit_task where waybill_no=@waybill_no limit 1", connection))
            {
                command.Parameters.AddWithValue("@waybill_no", printDocument.waybillNo);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        updateOmitTaskStatus(printDocument.waybillNo, "已重打");
                    }
                }
            }
        }
        /// <summary>
        /// Records a waybill in the problem list. With no row, the document is inserted with its
        /// own status and fields. When rows exist, the status of the first row found decides what
        /// happens: any value other than "漏单" sets every row with this waybill to "漏单", and "漏单"
        /// leaves them as they are.
        /// </summary>
        public static void addOmitTask(TaskDocument printDocument)
        {
            InitConnection();
            //首先查是否已经存在了
            using (SqliteCommand command = new SqliteCommand("select status from omit_task where waybill_no=@waybill_no limit 1", connection))
            {
                command.Parameters.AddWithValue("@waybill_no", printDocument.waybillNo);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // Only the first row (limit 1) is checked, so other rows with this waybill
                        // may hold other statuses that this check does not see.
                        if (reader.GetString(0) != "漏单")
                        {
                            updateOmitTaskStatus(printDocument.waybillNo, "漏单");
                        }
                    }
                    else
                    {
                        insertOmitTask(printDocument);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every problem-list row for the waybill. Nothing fails when there is none.
        /// </summary>
        public static void removeOmitTask(string waybillNo)
        {
            InitConnection();
            using (SqliteCommand command = new SqliteCommand("delete from omit_task where waybill_no=@waybill_no", connection))
            {
                command.Parameters.AddWithValue("@waybill_no", waybillNo);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Renames the registered cloud print client whose clientId matches. An unmatched clientId
        /// changes no rows.
        /// </summary>
        public static void updateCloudPrint(Dictionary<string, string> cloudPrintLogin)
        {
            InitConnection();
            cloudPrintLogin.TryGetValue("clientName", out string clientName);
            cloudPrintLogin.TryGetValue("clientId", out string clientId);
            using (SqliteCommand command = new SqliteCommand("update cloud_print set clientName=@clientName where clientId=@clientId", connection))
            {
                command.Parameters.AddWithValue("@clientName", clientName);
                command.Parameters.AddWithValue("@clientId", clientId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Changes every row with the waybill; an unknown waybill changes nothing.
        /// </summary>
        public static void updateOmitTaskStatus(string waybillNo, string status)
        {
            InitConnection();
            using (SqliteCommand command = new SqliteCommand("update omit_task set status=@status where waybill_no=@waybill_no", connection))
            {
                command.Parameters.AddWithValue("@waybill_no", waybillNo);
                command.Parameters.AddWithValue("@status", status);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes one problem-list row with all omit_task columns, error_msg and source included.
        /// If anything fails, such as a printTime that DateTime.Parse cannot read, the failure is
        /// logged with the waybill and status and the row is skipped.
        /// </summary>
        public static void insertOmitTask(TaskDocument printDocument)
        {
            try
            {
                DBUtil.InitConnection();
                using (SqliteCommand command = new SqliteCommand("INSERT INTO omit_task(printer,platform,task_id,document_id,waybill_no,order_no,print_data,print_time,status,error_msg,source)" +
                                               " VALUES(@printer,@platform,@task_id,@document_id,@waybill_no,@order_no,@print_data,@print_time,@status,@errorMsg,@source)", connection))
                {
                    command.Parameters.AddWithValue("@printer", printDocument.printer);
                    command.Parameters.AddWithValue("@platform", printDocument.platform);
                    command.Parameters.AddWithValue("@task_id", printDocument.taskId);
                    command.Parameters.AddWithValue("@document_id", printDocument.documentId);
                    command.Parameters.AddWithValue("@waybill_no", printDocument.waybillNo);
                    command.Parameters.AddWithValue("@order_no", printDocument.orderNo);
                    command.Parameters.AddWithValue("@print_data", printDocument.printData);
                    // printTime is parsed and rewritten as yyyy-MM-dd HH:mm:ss with zero-padded
                    // fields. This keeps text comparisons and ordering on print_time consistent
                    // across rows.
                    command.Parameters.AddWithValue("@print_time", DateTime.Parse(printDocument.printTime).ToString("yyyy-MM-dd HH:mm:ss"));
                    command.Parameters.AddWithValue("@status", printDocument.status);
                    command.Parameters.AddWithValue("@errorMsg", printDocument.errorMsg);
                    command.Parameters.AddWithValue("@source", printDocument.source);
                    command.ExecuteNonQuery();
                    Logger.Log(printDocument.waybillNo + printDocument.status + "添加异常记录");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(printDocument.waybillNo + printDocument.status + "添加异常记录失败" + ex.Message);
            }
        }

        /// <summary>
        /// Returns at most the three latest messages by notify_time, newest first. Each one is also
        /// written to the log.
        /// </summary>
        public static BindableCollection<NotificationPojo> getNotifyMessage()
        {
            BindableCollection<NotificationPojo> notifications = new BindableCollection<NotificationPojo>();
            InitConnection();

            using (SqliteCommand command = new SqliteCommand("SELECT message_context,notify_time from notify_message ORDER BY notify_time DESC LIMIT 3;", connection))
            {

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string? messageContext = reader.GetString(0);
                        string? notifyTime = reader.GetString(1);
                        Logger.Log(messageContext + notifyTime);
                        // 处理查询结果
                        notifications.Add(new NotificationPojo
                        {
                            Title = reader.GetString(0),
                            NotifyTime=reader.GetString(1)

                        });
                    }
                }
            }
            return notifications;
        }

        /**
         * status 状态
         * date 天数
         */
        public static BindableCollection<TaskDocument> getOmitTaskProblem(TaskProblemVo taskProblemVo)
        {
            // Builds the problem-list query from the filled fields of taskProblemVo. Printer,
            // platform and source are skipped when blank or "全部"; status is skipped only when
            // blank. searchNo matches the waybill, order or task id exactly. Every parameter is
            // set, including those whose clauses are left out.
            BindableCollection<TaskDocument> records = new BindableCollection<TaskDocument>();
            InitConnection();
            StringBuilder str = new StringBuilder("SELECT printer,platform,task_id,document_id,waybill_no,order_no,print_data,print_time,status,error_msg,source from omit_task where 1=1");
            if (!string.IsNullOrWhiteSpace(taskProblemVo.printer) && !taskProblemVo.printer.Equals("全部"))
            {
                str.Append(" and printer = @printer");
            }
            if (!string.IsNullOrWhiteSpace(taskProblemVo.platform) && !taskProblemVo.platform.Equals("全部"))
            {
                str.Append(" and platform = @platform");
            }
            if (!string.IsNullOrWhiteSpace(taskProblemVo.date))
            {
                // date is a number of days. julianday('now') minus that many days, formatted with
                // '%Y-%m-%d', gives a bare UTC date. Compared as text with print_time, it lets
                // through the whole of that day and everything later. For example, date "3" keeps
                // rows from three days ago onward.
                str.Append(" and print_time >=  strftime('%Y-%m-%d',julianday('now')- @date)");
            }

            if (!string.IsNullOrWhiteSpace(taskProblemVo.status))
            {
                str.Append(" and status = @status");
            }
            if (!string.IsNullOrWhiteSpace(taskProblemVo.source) && !taskProblemVo.source.Equals("全部"))
            {
                str.Append(" and source = @source");
            }
            if (!string.IsNullOrWhiteSpace(taskProblemVo.searchNo))
            {
                str.Append(" and (waybill_no = @SearchNo or order_no=@SearchNo or task_id = @SearchNo)");
            }
            str.Append(" order by print_time desc ");
            using (SqliteCommand command = new SqliteCommand(str.ToString(), connection))
            {
                command.Parameters.AddWithValue("@printer", taskProblemVo.printer);
                command.Parameters.AddWithValue("@platform", taskProblemVo.platform);
                // int.Parse throws on a non-numeric date. Nothing here catches it, so the
                // exception reaches the caller.
                command.Parameters.AddWithValue("@date", string.IsNullOrWhiteSpace(taskProblemVo.date) ? 0 : int.Parse(taskProblemVo.date));
                command.Parameters.AddWithValue("@status", taskProblemVo.status);
                command.Parameters.AddWithValue("@source", taskProblemVo.source);
                command.Parameters.AddWithValue("@SearchNo", taskProblemVo.searchNo);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // Columns 0 to 8 are read with GetString, which needs non-NULL values.
                    // error_msg and source fall back to empty strings.
                    while (reader.Read())
                    {
                        // 处理查询结果
                        records.Add(new TaskDocument
                        {
                            printer = reader.GetString(0),
                            platform = reader.GetString(1),
                            taskId = reader.GetString(2),
                            documentId = reader.GetString(3),
                            waybillNo = reader.GetString(4),
                            orderNo = reader.GetString(5),
                            printData = reader.GetString(6),
                            printTime = reader.GetString(7),
                            status = reader.GetString(8),
                            errorMsg= !reader.IsDBNull(9) ?  reader.GetString(9) : "",
                            source = !reader.IsDBNull(10) ? reader.GetString(10) : ""
                        });
                    }
                }
            }
            return records;
        }

        /// <summary>
        /// Asks for version info and waits at most 5 seconds. If the reply has MustUpgrade == 1, it
        /// shows the update dialog modally over the main window and ends the process when the
        /// dialog closes. It is async void, so callers cannot await it; exceptions are caught and
        /// logged here.
        /// </summary>
        public static async void CheckVersion()
        {
            try
            {
                TimeSpan timeout = TimeSpan.FromSeconds(5);
                var getversionTask = BaseApi.GetVersion(Constant.version);
                var timeoutTask= Task.Delay(timeout);
                // Task.WhenAny returns whichever task finishes first. If the delay wins, the
                // request is left running and its result is ignored.
                if (await Task.WhenAny(getversionTask, timeoutTask) == timeoutTask)
                {
                    throw new TimeoutException("请求超时");
                }
                else
                {
                    var response = await getversionTask;
                    if (response != null && response.data != null && response.data.MustUpgrade == 1)
                    {
                        Logger.Log("版本检查不通过，当前版本是：" + Constant.version + ",最新版本是：" + response.data.Version);
                        CheckUpdateDialog checkUpdateDialog = new CheckUpdateDialog(response.data);
                        checkUpdateDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                        // A hidden main window is shown first so that it can own the dialog and
                        // the dialog can center on it.
                        if (!MainWindow.Instance.IsVisible)
                        {
                            MainWindow.Instance.Show();
                        }

                        checkUpdateDialog.title.Text = "最新版本：";
                        checkUpdateDialog.handle.Content = "升级";
                        checkUpdateDialog.Owner = MainWindow.Instance;
                        checkUpdateDialog.ShowInTaskbar = false;

                        checkUpdateDialog.ShowDialog();
                        // This is reached only after ShowDialog returns, so the process ends as
                        // soon as the dialog is closed, whatever was chosen in it. The log line
                        // below is not written in that case.
                        Process.GetCurrentProcess().Kill();
                    }
                    Logger.Log("版本检查通过，当前版本是：" + Constant.version);
                }
            }
            catch (TimeoutException ex)
            {
                // On timeout the method only logs and returns, so the app keeps running on the
                // current version.
                Logger.Log("请求超时: " + ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Log("CheckVersion检查版本更新失败," + ex.Message);
            }
        }
        /// <summary>
        /// Lists registered cloud print clients. It returns all of them when clientId is null or
        /// empty, and otherwise only the one with that clientId.
        /// </summary>
        public static BindableCollection<CloudPrintRegister> getCloudPrint(string clientId)
        {
            BindableCollection<CloudPrintRegister> records = new BindableCollection<CloudPrintRegister>();
            InitConnection();
            StringBuilder str = new StringBuilder("SELECT pid,sid,clientId,clientName from cloud_print where 1=1");
            if (!string.IsNullOrEmpty(clientId))
            {
                str.Append(" and clientId = @clientId");
            }
            using (SqliteCommand command = new SqliteCommand(str.ToString(), connection))
            {
                command.Parameters.AddWithValue("@clientId", clientId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // 处理查询结果
                        records.Add(new CloudPrintRegister
                        {
                            pid = reader.GetString(0),
                            sid = reader.GetString(1),
                            clientId = reader.GetString(2),
                            clientName = reader.GetString(3)

                        });
                    }
                }
            }
            return records;
        }
        /**
         * status 状态
         * date 天数
         */
        public static BindableCollection<TaskDocument> getOmitTask(string printer, string platform, string date, string status)
        {
            // A simpler problem-list query without the source and search filters. Any non-blank
            // printer, platform or status is matched exactly, with no "全部" case. date is a day
            // count, as in getOmitTaskProblem; here DATE() produces the bare yyyy-MM-dd cutoff in
            // UTC.
            BindableCollection<TaskDocument> records = new BindableCollection<TaskDocument>();
            InitConnection();
            StringBuilder str = new StringBuilder("SELECT printer,platform,task_id,document_id,waybill_no,order_no,print_data,print_time,status,error_msg from omit_task where 1=1");
            if (!string.IsNullOrWhiteSpace(printer))
            {
                str.Append(" and printer = @printer");
            }
            if (!string.IsNullOrWhiteSpace(platform))
            {
                str.Append(" and platform = @platform");
            }
            if (!string.IsNullOrWhiteSpace(date))
            {
                str.Append(" and print_time >=  DATE(julianday('now') - @date)");
            }

            if (!string.IsNullOrWhiteSpace(status))
            {
                str.Append(" and status = @status");
            }
            str.Append(" order by print_time desc ");
            using (SqliteCommand command = new SqliteCommand(str.ToString(), connection))
            {
                command.Parameters.AddWithValue("@printer", printer);
                command.Parameters.AddWithValue("@platform", platform);
                command.Parameters.AddWithValue("@date", string.IsNullOrWhiteSpace(date) ? 0 : int.Parse(date));
                command.Parameters.AddWithValue("@status", status);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // error_msg may be NULL and falls back to an empty string. source is not
                    // selected by this query.
                    while (reader.Read())
                    {
                        // 处理查询结果
                        records.Add(new TaskDocument
                        {
                            printer = reader.GetString(0),
                            platform = reader.GetString(1),
                            taskId = reader.GetString(2),
                            documentId = reader.GetString(3),
                            waybillNo = reader.GetString(4),
                            orderNo = reader.GetString(5),
                            printData = reader.GetString(6),
                            printTime = reader.GetString(7),
                            status = reader.GetString(8),
                            errorMsg = !reader.IsDBNull(9) ? reader.GetString(9) : ""
                        });
                    }
                }
            }
            return records;
        }

        /// <summary>
        /// Inserts a stop-task row and stores any null field as an empty string. printTime is
        /// stored exactly as given, unlike insertOmitTask. The time range in getOmitStopTask
        /// therefore matches only when callers use a sortable text format.
        /// </summary>
        public static void AddOmitStopTask(TaskDocument printDocument)
        {
            try
            {
                if (connection == null)
                {
                    return;
                }
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = "INSERT INTO omit_stop_task(printer,platform,task_id,document_id,waybill_no,order_no,print_data,print_time,status) " +
                                       "VALUES(@printer,@platform,@task_id,@document_id,@waybill_no,@order_no,@print_data,@print_time,@status)";
                command.Parameters.AddWithValue("@printer", printDocument.printer ?? string.Empty);
                command.Parameters.AddWithValue("@platform", printDocument.platform ?? string.Empty);
                command.Parameters.AddWithValue("@task_id", printDocument.taskId ?? string.Empty);
                command.Parameters.AddWithValue("@document_id", printDocument.documentId ?? string.Empty);
                command.Parameters.AddWithValue("@waybill_no", printDocument.waybillNo ?? string.Empty);
                command.Parameters.AddWithValue("@order_no", printDocument.orderNo ?? string.Empty);
                command.Parameters.AddWithValue("@print_data", printDocument.printData ?? string.Empty);
                command.Parameters.AddWithValue("@print_time", printDocument.printTime ?? string.Empty);
                command.Parameters.AddWithValue("@status", printDocument.status ?? string.Empty);
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message);
            }
        }

        /// <summary>
        /// Returns the stop-task rows that match the non-blank filters, newest first, or null when
        /// there is no connection. Only the parameters whose clauses are added are set. startTime
        /// and endTime are inclusive text bounds on print_time. On an error the message goes to the
        /// console, and the rows read so far are returned.
        /// </summary>
        public static BindableCollection<TaskDocument>? getOmitStopTask(string printer, string platform, string startTime, string endTime)
        {
            SqliteDataReader? reader = null;
            BindableCollection<TaskDocument>? result = new BindableCollection<TaskDocument>();
            try
            {
                if (connection == null)
                {
                    return null;
                }

                var command = connection.CreateCommand();
                StringBuilder stringBuilder = new StringBuilder(" SELECT printer,platform,task_id,document_id,waybill_no,order_no,print_data,print_time,status from omit_stop_task where 1=1 ");

                if (!string.IsNullOrWhiteSpace(printer))
                {
                    stringBuilder.Append(" and printer = @printer");
                    command.Parameters.AddWithValue("@printer", printer);
                }
                if (!string.IsNullOrWhiteSpace(platform))
                {
                    stringBuilder.Append(" and platform = @platform");
                    command.Parameters.AddWithValue("@platform", platform);
                }
                if (!string.IsNullOrWhiteSpace(startTime))
                {
                    stringBuilder.Append(" and print_time >= @startTime");
                    command.Parameters.AddWithValue("@startTime", startTime);
                }
                if (!string.IsNullOrWhiteSpace(endTime))
                {
                    stringBuilder.Append(" and print_time <= @endTime");
                    command.Parameters.AddWithValue("@endTime", endTime);
                }
                stringBuilder.Append(" order by print_time desc ");
                command.CommandText = stringBuilder.ToString();

                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    TaskDocument task = new TaskDocument
                    {
                        printer = reader.GetString(0),
                        platform = reader.GetString(1),
                        taskId = reader.GetString(2),
                        documentId = reader.GetString(3),
                        waybillNo = reader.GetString(4),
                        orderNo = reader.GetString(5),
                        printData = reader.GetString(6),
                        printTime = reader.GetString(7),
                        status = reader.GetString(8)
                    };
                    result.Add(task);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                // The reader is closed whether the loop ends normally or by an exception.
                reader?.Close();
            }

            return result;
        }

        /// <summary>
        /// Returns the stored value for key. It returns an empty string when the key is missing,
        /// the connection is null or the query fails, so a stored empty value looks the same as a
        /// missing one. The first query only writes the first config row to the console and does
        /// not affect the result.
        /// </summary>
        public static string Get(string key)
        {
            try
            {
                if (connection == null)
                {
                    return "";
                }

                using var command = connection.CreateCommand();
                command.CommandText = "SELECT * from config";
                using SqliteDataReader firstRowReader = command.ExecuteReader();
                if (firstRowReader.Read())
                {
                    Console.WriteLine(firstRowReader.GetString(0) + "  " + firstRowReader.GetString(1));
                }
                using var keyCommand = connection.CreateCommand();
                keyCommand.CommandText = "SELECT * from config WHERE key = @key";
                keyCommand.Parameters.AddWithValue("@key", key ?? string.Empty);

                using SqliteDataReader reader = keyCommand.ExecuteReader();
                if (reader.Read())
                {
                    // Column 1 is value; column 0 is key.
                    return reader.GetString(1);
                }

                return "";
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Each of these properties uses its own name as the config key through CallerMemberName.
        /// For example, reading CnAutoBoots looks up the key "CnAutoBoots" and gives "true" when
        /// nothing non-empty is stored. Renaming a property changes the key it reads and writes.
        /// </summary>
        public static string CnAutoBoots
        {
            get
            {
                return GetValue("true", "CnAutoBoots");
            }
            set
            {
                SetValue(value, "CnAutoBoots");
            }
        }

        public static string PddAutoBoots
        {
            get
            {
                return GetValue("true", "PddAutoBoots");
            }
            set
            {
                SetValue(value, "PddAutoBoots");
            }
        }

        public static string DdAutoBoots
        {
            get
            {
                return GetValue("true", "DdAutoBoots");
            }
            set
            {
                SetValue(value, "DdAutoBoots");
            }
        }

        public static string JdAutoBoots
        {
            get
            {
                return GetValue("true", "JdAutoBoots");
            }
            set
            {
                SetValue(value, "JdAutoBoots");
            }
        }

        public static string KsAutoBoots
        {
            get
            {
                return GetValue("true", "KsAutoBoots");
            }
            set
            {
                SetValue(value, "KsAutoBoots");
            }
        }

        public static string WphAutoBoots
        {
            get
            {
                return GetValue("true", "WphAutoBoots");
            }
            set
            {
                SetValue(value, "WphAutoBoots");
            }
        }

        public static string XhsAutoBoots
        {
            get
            {
                return GetValue("true", "XhsAutoBoots");
            }
            set
            {
                SetValue(value, "XhsAutoBoots");
            }
        }

        public static string VideoNoAutoBoots
        {
            get
            {
                return GetValue("true", "VideoNoAutoBoots");
            }
            set
            {
                SetValue(value, "VideoNoAutoBoots");
            }
        }

        public static string AikucunAutoBoots
        {
            get
            {
                return GetValue("true", "AikucunAutoBoots");
            }
            set
            {
                SetValue(value, "AikucunAutoBoots");
            }
        }

        public static string DeWuAutoBoots
        {
            get
            {
                return GetValue("true", "DeWuAutoBoots");
            }
            set
            {
                SetValue(value, "DeWuAutoBoots");
            }
        }

        public static string MeiTuanBoots
        {
            get
            {
                return GetValue("true", "MeiTuanBoots");
            }
            set
            {
                SetValue(value, "MeiTuanBoots");
            }
        }
        public static string XhsNewBoots
        {
            get
            {
                return GetValue("true", "XhsNewBoots");
            }
            set
            {
                SetValue(value, "XhsNewBoots");
            }
        }
        public static string TxAutoBoots
        {
            get
            {
                return GetValue("true", "TxAutoBoots");
            }
            set
            {
                SetValue(value, "TxAutoBoots");
            }
        }
        /// <summary>
        /// Like the other properties, this stores text, not a bool. The setter writes whatever
        /// string it is given, and "true" is only the getter's fallback.
        /// </summary>
        public static string PrinterHelperAutoBoots
        {
            get
            {
                return GetValue("true", "PrinterHelperAutoBoots");
            }
            set
            {
                SetValue(value, "PrinterHelperAutoBoots");
            }
        }

        /// <summary>
        /// Falls back to defaultValue whenever Get returns an empty string. That covers a missing
        /// key, a stored empty value, and a failed or null connection. name defaults to the calling
        /// member's name, so inside a property getter the key is that property's name. For example,
        /// GetValue("0.1", "reperPrintTimeout") with no row gives "0.1".
        /// </summary>
        public static string GetValue(string defaultValue = "", [CallerMemberName] string name = "")
        {
            string text = Get(name);
            if (text.Length == 0)
            {
                text = defaultValue;
            }
            return text;
        }

        /// <summary>
        /// Inserts or updates a config value: the SELECT decides between UPDATE and INSERT. Both
        /// parameters are added before the first query and stay on the command when its text
        /// changes. A null key or value is stored as an empty string. Errors go to the console
        /// only.
        /// </summary>
        public static void Set(string key, string value)
        {
            try
            {
                if (connection == null)
                {
                    return;
                }

                var command = connection.CreateCommand();
                command.CommandText = "SELECT * from config WHERE key = @key";
                command.Parameters.AddWithValue("@key", key ?? string.Empty);
                command.Parameters.AddWithValue("@value", value ?? string.Empty);
                SqliteDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    // The reader has to be closed before the same command can run another
                    // statement.
                    reader.Close();
                    command.CommandText = "UPDATE config SET value=@value WHERE key = @key";
                    command.ExecuteNonQuery();
                }
                else
                {
                    reader.Close();
                    command.CommandText = "INSERT INTO config(key,value) VALUES (@key,@value)";
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Does the same insert-or-update as Set, for a number. value.ToString() follows the
        /// current culture, so 1.5 is stored as "1,5" where the decimal separator is a comma.
        /// double.TryParse in DeleteWaybillRecord and getRepeatPrint also reads with the current
        /// culture.
        /// </summary>
        public static void SetDouble(string key, double value)
        {
            try
            {
                if (connection == null)
                {
                    return;
                }

                var command = connection.CreateCommand();
                command.CommandText = "SELECT * from config WHERE key = @key";
                command.Parameters.AddWithValue("@key", key ?? string.Empty);
                command.Parameters.AddWithValue("@value", value.ToString());
                SqliteDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    reader.Close();
                    command.CommandText = "UPDATE config SET value=@value WHERE key = @key";
                    command.ExecuteNonQuery();
                }
                else
                {
                    reader.Close();
                    command.CommandText = "INSERT INTO config(key,value) VALUES (@key,@value)";
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// The unfiltered form. Empty strings skip all three filters, so every device is returned.
        /// </summary>
        public static List<EquipmentVo> GetSerialPorts()
        {
            return GetSerialPorts("", "", "");
        }


        /// <summary>
        /// Each non-blank argument adds an exact-match filter. There is no ORDER BY, so the rows
        /// come in whatever order SQLite returns them.
        /// </summary>
        public static List<EquipmentVo> GetSerialPorts(string portNumber, string equipmentType, string equipmentNumber)
        {
            List<EquipmentVo> result = new List<EquipmentVo>();
            InitConnection();
            StringBuilder str = new StringBuilder("SELECT port_number,equipment_type,equipment_number,equipment_name,baud_number from equipment_management where 1=1");
            if (!string.IsNullOrWhiteSpace(portNumber))
            {
                str.Append(" and port_number = @portNumber");
            }
            if (!string.IsNullOrWhiteSpace(equipmentType))
            {
                str.Append(" and equipment_type = @equipmentType");
            }
            if (!string.IsNullOrWhiteSpace(equipmentNumber))
            {
                str.Append(" and equipment_number = @equipmentNumber");
            }
            using (SqliteCommand command = new SqliteCommand(str.ToString(), connection))
            {
                command.Parameters.AddWithValue("@portNumber", portNumber);
                command.Parameters.AddWithValue("@equipmentType", equipmentType);
                command.Parameters.AddWithValue("@equipmentNumber", equipmentNumber);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // 处理查询结果
                        result.Add(new EquipmentVo
                        {
                            port_number = reader.GetString(0),
                            equipment_type = reader.GetString(1),
                            equipment_number = reader.GetString(2),
                            equipment_name = reader.GetString(3),
                            baud_number = reader.GetString(4)
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the name, baud rate and pattern of every preset, or only of the named one when
        /// name is non-blank. bandrate is read as a 16-bit integer, which holds the seeded rates of
        /// up to 9600.
        /// </summary>
        public static List<WeighVo> GetWeighDevice(string name = "")
        {
            List<WeighVo> result = new List<WeighVo>();
            InitConnection();
            StringBuilder str = new StringBuilder("SELECT name,bandrate,pattern from cfg_escale where 1=1");
            if (!string.IsNullOrWhiteSpace(name))
            {
                str.Append(" and name = @name");
            }
            using (SqliteCommand command = new SqliteCommand(str.ToString(), connection))
            {
                command.Parameters.AddWithValue("@name", name);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // 处理查询结果
                        result.Add(new WeighVo
                        {
                            name = reader.GetString(0),
                            bandrate = reader.GetInt16(1),
                            pattern = reader.GetString(2)
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// One scale model's row from cfg_escale with what reading it needs, or null when the model
        /// is not there.
        /// </summary>
        public static WeighVo GetWeighConfig(string name)
        {
            InitConnection();
            // Reads capture_id, ratio and reversed in addition to the columns GetWeighDevice
            // returns. A null name is searched as an empty string. When names are duplicated, the
            // first row found is used.
            using (SqliteCommand command = new SqliteCommand("SELECT name,bandrate,pattern,capture_id,ratio,reversed from cfg_escale where name = @name", connection))
            {
                command.Parameters.AddWithValue("@name", name ?? string.Empty);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // reversed is stored as TINYINT, and any nonzero value reads as true.
                    if (reader.Read())
                    {
                        return new WeighVo
                        {
                            name = reader.GetString(0),
                            bandrate = reader.GetInt32(1),
                            pattern = reader.GetString(2),
                            capture_id = reader.GetInt32(3),
                            ratio = reader.GetDecimal(4),
                            reversed = reader.GetInt32(5) != 0
                        };
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Takes the value first and the key second, the reverse of Set. Inside a property setter
        /// the key defaults to the property's name.
        /// </summary>
        public static void SetValue(string value, [CallerMemberName] string name = "")
        {
            Set(name, value);
        }
    }
}
