/*
 * Exposes a SQLite database to COM clients through one class whose settings and connection maps
 * are static, so every instance shares them. A client calls dbInitial first to store the file
 * path, encryption flag and password and to reset both maps. After that, executeQuery and execute
 * either open a short-lived connection per call or, given a uuid from beginTransaction, reuse that
 * transaction's connection until commit or rollback closes it and drops the uuid from both maps.
 * Query rows become one JSON object string each, wrapped in an outer object keyed by row index.
 * Failures are appended to a log file in the user profile folder and then rethrown.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Data.SQLite;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace SqliteCom2Dll
{
    /// <summary>
    /// COM contract for DBOperation2. Because the class uses ClassInterfaceType.None, no class
    /// interface is generated and clients bind through this interface.
    /// </summary>
    [Guid("064B987E-805F-4F82-87A9-53D53CBE43E1")]
    public interface DBOperationInterface2
    {
        /// <summary>
        /// Echoes its argument, which lets a client confirm that the COM binding works before
        /// touching the database.
        /// </summary>
        [DispId(1)]
        string sayHello(string message);

        string dbInitial(string databasebUrl, bool isEncrypted, string passpord);

        /// <summary>
        /// A null, blank or unknown uuid runs the query outside any transaction.
        /// </summary>
        string executeQuery(string querySql, string uuid);

        int execute(string nonQuerySql, string uuid);

        /// <summary>
        /// Returns the uuid that execute, executeQuery, commit and rollback take to address this
        /// transaction.
        /// </summary>
        string beginTransaction();

        Boolean commit(string uuid);

        void rollback(string uuid);
    }


    [Guid("DD71481C-BBD3-4F18-887E-9A96D1B41978"),
    ClassInterface(ClassInterfaceType.None),
    ComSourceInterfaces(typeof(DBOperationInterface2))
    ]
    public class DBOperation2 : DBOperationInterface2
    {
        /// <summary>
        /// Per-instance field, but every instance resolves the same path, so all instances append
        /// to one log file.
        /// </summary>
        private string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SqliteCom2Dll.log");

        // <uuid, sqlite connection>
        private static Dictionary<string, SQLiteConnection> connectionMap;

        // <uuid, sqlite transaction>
        private static Dictionary<string, SQLiteTransaction> transactionMap;

        /// <summary>
        /// These settings are static, so the most recent dbInitial call on any instance sets them
        /// for all instances.
        /// </summary>
        private static bool isEncrypted = false;
        private static string connectionStr;
        private static string databaseUrl;
        private static string password;

        // live instances: the shared connections are closed only when the last one is finalized
        private static int instanceCount = 0;
        /// <summary>
        /// Guards instanceCount, because the constructor and finalizers may run on different
        /// threads.
        /// </summary>
        private static readonly object instanceLock = new object();

        /// <summary>
        /// Counts live instances so the finalizer can tell when the last one is gone.
        /// </summary>
        public DBOperation2()
        {
            lock (instanceLock)
            {
                instanceCount++;
            }
        }

        /// <summary>
        /// Creates an unopened connection, registers it under a fresh GUID string, opens it and
        /// stores its transaction under the same key. The connectionMap is created here only if
        /// dbInitial has not already created it.
        /// </summary>
        public string beginTransaction()
        {
            if (connectionMap == null)
            {
                connectionMap = new Dictionary<string, SQLiteConnection>();
            }
            string uuid;
            try
            {
                SQLiteConnection newConnection = createConnection();
                uuid = Guid.NewGuid().ToString();
                connectionMap.Add(uuid, newConnection);
                newConnection.Open();
                transactionMap.Add(uuid, newConnection.BeginTransaction());
            }
            catch (Exception e)
            {
                printLog("(beginTransaction)开启事务失败，" + e.Message);
                throw e;
            }
            return uuid;
        }

        /// <summary>
        /// Returns true on success. Failures surface as exceptions carrying the inner message, and
        /// an unknown or blank uuid is refused before any work is done.
        /// </summary>
        public Boolean commit(string uuid)
        {
            if (string.IsNullOrWhiteSpace(uuid) || connectionMap == null || !connectionMap.ContainsKey(uuid))
            {
                printLog("(commit)提交事务失败，uuid " + uuid + "对应的连接不存在");
                throw new Exception("Failed to commit since connection is not exist");
            }
            try
            {
                
                // The commit runs while the connection is still open; the connection is closed and
                // both map entries removed only afterwards.
                transactionMap[uuid].Commit();


                SQLiteConnection connection = connectionMap[uuid];
                if (connection != null)
                {
                    connection.Close();
                    connectionMap.Remove(uuid);
                }
                // The transaction entry is removed even when the stored connection was null.
                transactionMap.Remove(uuid);
            }
            catch (Exception e)
            {
                printLog("(commit)提交事务失败，uuid=" + uuid + "\r\n");
                throw new Exception(e.Message);
            }
            
            return true;
        }

        /// <summary>
        /// The finally block closes the connection and removes both entries whether Rollback
        /// succeeded or threw, so the uuid cannot be used again either way.
        /// </summary>
        public void rollback(string uuid)
        {
            if (string.IsNullOrWhiteSpace(uuid) || connectionMap == null || !connectionMap.ContainsKey(uuid))
            {
                printLog("(rollback)提交事务失败，uuid " + uuid + "对应的连接不存在");
                throw new Exception("Failed to rollback since connection is not exist");
            }
            try
            {
                transactionMap[uuid].Rollback();
                printLog("(rollback)回滚事务成功，uuid=" + uuid + "\r\n");
            }
            catch (Exception e)
            {
                printLog("(rollback)回滚事务失败，uuid=" + uuid + "\r\n");
                throw new Exception(e.Message);
            }
            finally
            {
                SQLiteConnection connection = connectionMap[uuid];
                if (connection != null)
                {
                    connection.Close();
                    connectionMap.Remove(uuid);
                }
                transactionMap.Remove(uuid);
            }
        }

       /// <summary>
       /// Only when the count reaches zero does it close every open connection in the shared map.
       /// It iterates over a copy because removing from a Dictionary while enumerating it throws
       /// InvalidOperationException. Connections that are not Open stay in the map, and exceptions
       /// are logged rather than rethrown.
       /// </summary>
       ~DBOperation2()
        {
            lock (instanceLock)
            if (--instanceCount == 0 && connectionMap != null)
            {
                try
                {
                    foreach (KeyValuePair<string, SQLiteConnection> connectionPair in new List<KeyValuePair<string, SQLiteConnection>>(connectionMap))
                    {
                        if (connectionPair.Value != null && connectionPair.Value.State == System.Data.ConnectionState.Open)
                        {
                            connectionPair.Value.Close();
                            connectionMap.Remove(connectionPair.Key);
                        }
                    }
                }
                catch (Exception e)
                {
                    printLog("(~DBOperation2)析构函数异常" + e.Message);
                }
            }

        }

        /// <summary>
        /// Builds the connection string from the static settings. For example, databaseUrl "app.db"
        /// with encryption on and password "pw" gives "Data Source=app.db;Password=pw;", and
        /// without encryption gives "Data Source=app.db;".
        /// </summary>
        private string generateConnectStr()
        {
            string strResult;
            if (isEncrypted)
            {
                strResult = string.Format("Data Source={0};Password={1};", databaseUrl, password);
            }
            else
            {
                strResult = string.Format("Data Source={0};", databaseUrl);
            }
            return strResult;
        }

        /// <summary>
        /// Reuses the cached connectionStr and rebuilds it only when it is blank. Returns the
        /// connection unopened, so callers must call Open themselves.
        /// </summary>
        private SQLiteConnection createConnection()
        {
            if (string.IsNullOrWhiteSpace(connectionStr))
            {
                connectionStr = generateConnectStr();
            }
            if (string.IsNullOrWhiteSpace(connectionStr))
            {
                throw new Exception("Failed to get valid connection url when creating connection with DB!");
            }

            SQLiteConnection connection;
            try
            {
                connection = new SQLiteConnection(connectionStr);
            }
            catch (Exception e)
            {
                printLog("(createConnection)创建数据库连接异常, 数据库： " + databaseUrl + "， 异常： " + e.Message);
                throw e;
            }
            return connection;
        }

        /// <summary>
        /// Serializes each row as its own JSON object, with column names as property names, and
        /// returns null for a null reader. For example, a row with id 1 and name "a" gives
        /// {"id":1,"name":"a"}.
        /// </summary>
        private List<string> readJsonFromSqliteReader(SQLiteDataReader dataReader)
        {
            if(dataReader == null)
            {
                return null;
            }          
            List<string> listData = new List<string>();
            try
            {
                StringBuilder sb;
                StringWriter sw;
                JsonWriter jsonWriter;
                int fieldCount = dataReader.FieldCount;
                // One buffer is reused for all rows, since GetValues overwrites every slot up to
                // fieldCount on each row.
                object[] objReadOneRow = new object[fieldCount];
                while (dataReader.Read())
                {
                    sb = new StringBuilder();
                    sw = new StringWriter(sb);
                    jsonWriter = new JsonTextWriter(sw);

                    dataReader.GetValues(objReadOneRow);
                    jsonWriter.WriteStartObject();
                    for (int i = 0; i < fieldCount; i++)
                    {
                        jsonWriter.WritePropertyName(dataReader.GetName(i));
                        jsonWriter.WriteValue(objReadOneRow[i]);
                    }
                    jsonWriter.WriteEndObject();
                    listData.Add(sb.ToString());
                }
            }
            catch (Exception e)
            {
                printLog("(readJsonFromSqliteReader)读取数据异常, " + e.Message);
                throw(e);
            }
            return listData;        
        }

        /// <summary>
        /// Wraps the row strings in one object keyed "0", "1" and so on. Each row is written as a
        /// string value, so two rows give {"0":"{\"id\":1}","1":"{\"id\":2}"} and callers must
        /// parse twice. An empty list returns null, so a query with no rows yields null.
        /// </summary>
        private string list2JsonStr(List<string> listData)
        {
            if(listData.Count <= 0)
            {
                return null;
            }
            try
            {
                StringBuilder sb = new StringBuilder();
                StringWriter sw = new StringWriter(sb);
                JsonWriter jsonWriter = new JsonTextWriter(sw);
                jsonWriter.WriteStartObject();
                for (int i = 0; i < listData.Count; i++)
                {
                    jsonWriter.WritePropertyName(i.ToString());
                    jsonWriter.WriteValue(listData[i]);
                }
                jsonWriter.WriteEndObject();
                return sb.ToString();
            }
            catch (Exception e)
            {
                printLog("(list2JsonStr)数据转换异常" + e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Skips blank messages. Each entry is the local time, "--", the message and CRLF;
        /// AppendAllText creates the file if it does not exist.
        /// </summary>
        private void printLog(string log)
        {
            if(string.IsNullOrWhiteSpace(log))
            {
                return;
            }

            File.AppendAllText(path, DateTime.Now.ToString() + "--" + log + "\r\n");
        } 
        
        /// <summary>
        /// Rejects blank SQL and any text whose lowercase form has no "select" substring anywhere
        /// in it. Rows are read fully before the connection is released.
        /// </summary>
        public string executeQuery(string querySql, string uuid)
        {
            if (string.IsNullOrWhiteSpace(querySql))
            {
                printLog("(executeQuery) 执行查询操作检查，查询语句为空");
                throw new Exception("Null or empty string of paramter!");
            }

            if (!querySql.ToLowerInvariant().Contains("select"))
            {
                printLog("(executeQuery)执行查询操作检查，非select语句");
                throw new Exception("Invalid sql!");
            }
            SQLiteConnection connection = null;
            List<string> listResult = null;
           
            SQLiteDataReader dataReader = null;
            try
            {
                // A uuid found in the map borrows that transaction's connection, so the query sees
                // uncommitted changes made within that transaction.
                if(string.IsNullOrWhiteSpace(uuid) || !connectionMap.ContainsKey(uuid))
                {
                    connection = createConnection();
                    connection.Open();
                }
                else
                {
                    connection = connectionMap[uuid];
                }
                
                SQLiteCommand cmd =  connection.CreateCommand();
                cmd.CommandText = querySql;
                dataReader = cmd.ExecuteReader();
                listResult = readJsonFromSqliteReader(dataReader);
                return list2JsonStr(listResult);
            }
            catch(Exception e)
            {
                printLog("(executeQuery)执行查询操作失败, " + e.Message);
                throw e;
            }
            finally
            {
                // The same test as at the start decides who owns the connection. A borrowed
                // transaction connection stays open for later calls, and only the per-call
                // connection is closed here.
                if (string.IsNullOrWhiteSpace(uuid) || !connectionMap.ContainsKey(uuid))
                {
                    if (connection != null)
                    {
                        connection.Close();
                        connection = null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the affected-row count from ExecuteNonQuery. Connection choice and cleanup
        /// follow the same uuid rule as executeQuery.
        /// </summary>
        public int execute(string nonQuerySql, string uuid)
        {
            if(string.IsNullOrWhiteSpace(nonQuerySql))
            {
                printLog("(execute)执行查询操作检查， sql语句为空");
                throw new Exception("Null or empty string of paramter!");
            }
            // String.Contains is ordinal and case-sensitive here, so only the lowercase text
            // "select" is refused.
            if(nonQuerySql.Contains("select"))
            {
                printLog("(execute)执行查询操作检查， 不能为select sql语句");
                throw new Exception("Invalid sql!");
            }

            SQLiteConnection connection = null;
            try
            {
                if (string.IsNullOrWhiteSpace(uuid) || !connectionMap.ContainsKey(uuid))
                {
                    connection = createConnection();
                    connection.Open();
                }
                else
                {
                    connection = connectionMap[uuid];
                }

                SQLiteCommand cmd = connection.CreateCommand();
                cmd.CommandText = nonQuerySql;
                return cmd.ExecuteNonQuery();
                
            }
            catch(Exception e)
            {
                printLog("(execute)执行sql操作失败, " + e.Message);
                throw e;
            }
            finally
            {
                // Only a connection created for this call is closed; a transaction's connection is
                // left for commit or rollback.
                if (string.IsNullOrWhiteSpace(uuid) || !connectionMap.ContainsKey(uuid))
                {
                    if (connection != null)
                    {
                        connection.Close();
                        connection = null;
                    }
                }
            }
        }

        /// <summary>
        /// Requires a non-blank path to an existing file, then stores the settings statically and
        /// rebuilds the connection string. It replaces both maps with empty ones, so uuids issued
        /// earlier are no longer found. Returns "dburl: " followed by the connection string.
        /// </summary>
        public string dbInitial(string dbUrl_param,bool isEncrypted_param, string password_param)
        {
            if (string.IsNullOrWhiteSpace(dbUrl_param))
            {
                throw new Exception("the value of database url can't be null or black string!");
            }
            if (!File.Exists(dbUrl_param))
            {
                printLog("database file is not exist, url:" + dbUrl_param);
                throw new Exception("database file is not exist!");
            }
            databaseUrl = dbUrl_param;
            isEncrypted = isEncrypted_param;
            password = password_param;
            connectionStr = generateConnectStr();
            connectionMap = new Dictionary<string, SQLiteConnection>();
            transactionMap = new Dictionary<string, SQLiteTransaction>();
            printLog("initDBParameters: " + databaseUrl);
            return "dburl: " + connectionStr;
        }

        public string sayHello(string message)
        {
            return message;
        }
    }
}
