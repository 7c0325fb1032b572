// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which is Windows-only. It keeps the
// database in an SQLite file through Mono.Data.Sqlite: it takes the SQL Server Compact dialect that
// the project writes, gives values back typed as SQL Server Compact does, and emulates change
// tracking with hidden columns, triggers and the __sys* tables. Only the members the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
	public enum TrackingOptions { None = 0, Insert = 1, Update = 2, Delete = 4, All = 7 }
	public enum TrackingKeyType { PrimaryKey = 1 }
	public enum VerifyOption { Enhanced = 1 }
	public enum RepairOption { RecoverCorruptedRows = 1 }

	public class SqlCeError
	{
		internal SqlCeError(string message, int nativeError)
		{
			Message = message;
			NativeError = nativeError;
		}
		public string Source { get { return "SQL Server Compact ADO.NET Data Provider"; } }
		/// <summary>
		/// One fixed HRESULT for every error in this stub, where SQL Server Compact reports the
		/// code of the actual failure.
		/// </summary>
		public int HResult { get { return unchecked((int)0x80004005); } }
		public string Message { get; private set; }
		public int NativeError { get; private set; }
		/// <summary>
		/// Always three zeros here and, on the next line, three empty strings, where SQL Server
		/// Compact fills in the values its error message refers to.
		/// </summary>
		public int[] NumericErrorParameters { get { return new int[3]; } }
		public string[] ErrorParameters { get { return new string[] { string.Empty, string.Empty, string.Empty }; } }
	}

	public class SqlCeErrorCollection : List<SqlCeError> { }

	public class SqlCeException : Exception
	{
		/// <summary>25035: the file is locked by another process; 25501: any other engine error.</summary>
		internal SqlCeException(string message, int nativeError) : base(message)
		{
			Errors = new SqlCeErrorCollection();
			Errors.Add(new SqlCeError(message, nativeError));
		}
		public SqlCeErrorCollection Errors { get; private set; }
		public int NativeError { get { return Errors[0].NativeError; } }

		internal static SqlCeException From(SqliteException ex)
		{
			bool locked = ex.ErrorCode == SQLiteErrorCode.Busy || ex.ErrorCode == SQLiteErrorCode.Locked;
			return new SqlCeException(ex.Message, locked ? 25035 : 25501);
		}
	}

	public class SqlCeConnection : IDisposable
	{
		internal const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
		private readonly string database;
		private readonly List<SqlCeDataReader> readers = new List<SqlCeDataReader>();
		internal SqliteConnection Inner;

		static SqlCeConnection()
		{
			SqliteFunction.RegisterFunction(typeof(GetDateFunction));
			SqliteFunction.RegisterFunction(typeof(NewIdFunction));
			SqliteFunction.RegisterFunction(typeof(DateAddFunction));
			SqliteFunction.RegisterFunction(typeof(ConvertDateTimeFunction));
			SqliteFunction.RegisterFunction(typeof(ConvertGuidFunction));
			SqliteFunction.RegisterFunction(typeof(DataLengthFunction));
		}

		public SqlCeConnection(string connectionString)
		{
			// Only the Data Source keyword is read here, and every other keyword of the connection
			// string, such as a password, is ignored, whereas SQL Server Compact applies them.
			Match m = Regex.Match(connectionString ?? string.Empty, @"Data Source\s*=\s*([^;]*)", RegexOptions.IgnoreCase);
			database = m.Success ? m.Groups[1].Value.Trim() : string.Empty;
		}

		/// <summary>The database file as the connection string names it (a device path).</summary>
		public string Database { get { return database; } }

		/// <summary>The device path's backslashes are this host's slashes. The WAL journal lets readers and writers work at once.</summary>
		internal string HostPath { get { return database.Replace('\\', '/'); } }

		public void Open()
		{
			if (!File.Exists(HostPath))
				throw new SqlCeException(string.Format("The database file cannot be found. Check the path to the database. [ Data Source = {0} ]", database), 25046);
			Inner = new SqliteConnection("Data Source=" + HostPath + ";Journal Mode=WAL");
			try
			{
				Inner.Open();
				Execute("PRAGMA busy_timeout = 10000");
			}
			catch (SqliteException ex)
			{
				Close();
				throw SqlCeException.From(ex);
			}
		}

		public void Close()
		{
			foreach (SqlCeDataReader reader in readers.ToArray())
				reader.Close();
			if (Inner != null)
			{
				Inner.Dispose();
				Inner = null;
			}
		}

		public void Dispose()
		{
			Close();
		}

		internal void Track(SqlCeDataReader reader, bool add)
		{
			if (add) readers.Add(reader); else readers.Remove(reader);
		}

		internal int Execute(string sql)
		{
			using (SqliteCommand cmd = Inner.CreateCommand())
			{
				cmd.CommandText = sql;
				return cmd.ExecuteNonQuery();
			}
		}

		internal object Scalar(string sql)
		{
			using (SqliteCommand cmd = Inner.CreateCommand())
			{
				cmd.CommandText = sql;
				return cmd.ExecuteScalar();
			}
		}

		/// <summary>
		/// The INFORMATION_SCHEMA views of SQL Server Compact, as temporary views of this connection.
		/// DATA_TYPE of PROVIDER_TYPES is the OLE DB type code.
		/// </summary>
		internal void EnsureInformationSchema()
		{
			const string userTables = "main.sqlite_master m WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite\\_%' ESCAPE '\\' AND m.name NOT LIKE '\\_\\_sys%' ESCAPE '\\'";
			Execute("CREATE TEMP VIEW IF NOT EXISTS cx_is_TABLES AS SELECT m.name COLLATE NOCASE AS TABLE_NAME, 'TABLE' AS TABLE_TYPE FROM " + userTables);
			Execute("CREATE TEMP VIEW IF NOT EXISTS cx_is_COLUMNS AS SELECT m.name COLLATE NOCASE AS TABLE_NAME, c.name COLLATE NOCASE AS COLUMN_NAME, "
				+ "CASE WHEN instr(c.type, '(') > 0 THEN lower(trim(substr(c.type, 1, instr(c.type, '(') - 1))) WHEN upper(c.type) = 'INTEGER' THEN 'int' ELSE lower(c.type) END AS DATA_TYPE, "
				+ "CASE WHEN c.\"notnull\" OR c.pk > 0 THEN 'NO' ELSE 'YES' END AS IS_NULLABLE, c.cid + 1 AS ORDINAL_POSITION "
				+ "FROM main.sqlite_master m JOIN pragma_table_info(m.name) c WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite\\_%' ESCAPE '\\' AND m.name NOT LIKE '\\_\\_sys%' ESCAPE '\\'");
			Execute("CREATE TEMP VIEW IF NOT EXISTS cx_is_INDEXES AS SELECT m.name COLLATE NOCASE AS TABLE_NAME, c.name COLLATE NOCASE AS COLUMN_NAME, 1 AS PRIMARY_KEY "
				+ "FROM main.sqlite_master m JOIN pragma_table_info(m.name) c WHERE m.type = 'table' AND c.pk > 0 UNION ALL "
				+ "SELECT m.name, c.name, 0 FROM main.sqlite_master m JOIN pragma_index_list(m.name) l JOIN pragma_index_info(l.name) c WHERE m.type = 'table' AND l.origin <> 'pk'");
			Execute("CREATE TEMP VIEW IF NOT EXISTS cx_is_PROVIDER_TYPES(TYPE_NAME, DATA_TYPE) AS VALUES "
				+ "('smallint', 2), ('int', 3), ('real', 4), ('float', 5), ('money', 6), ('bit', 11), ('tinyint', 17), ('bigint', 20), "
				+ "('uniqueidentifier', 72), ('varbinary', 128), ('binary', 128), ('image', 128), ('rowversion', 128), "
				+ "('nvarchar', 130), ('nchar', 130), ('ntext', 130), ('numeric', 131), ('datetime', 135)");
		}
	}

	public class SqlCeParameter
	{
		public SqlCeParameter(string parameterName, object value)
		{
			ParameterName = parameterName;
			Value = value;
		}
		public string ParameterName { get; private set; }
		public object Value { get; private set; }

		/// <summary>Guids and dates are stored as text, as the engine's own functions write them.</summary>
		internal object HostValue
		{
			get
			{
				if (Value is Guid) return Value.ToString();
				if (Value is DateTime) return ((DateTime)Value).ToString(SqlCeConnection.DateFormat, CultureInfo.InvariantCulture);
				return Value ?? DBNull.Value;
			}
		}
	}

	public class SqlCeParameterCollection : List<SqlCeParameter>
	{
		public SqlCeParameter AddWithValue(string parameterName, object value)
		{
			SqlCeParameter p = new SqlCeParameter(parameterName, value);
			Add(p);
			return p;
		}
	}

	public class SqlCeCommand : IDisposable
	{
		public SqlCeCommand(string commandText, SqlCeConnection connection)
		{
			CommandText = commandText;
			Connection = connection;
			Parameters = new SqlCeParameterCollection();
		}
		/// <summary>
		/// Private in this stub, while SQL Server Compact exposes CommandText and Connection as
		/// public read-write properties.
		/// </summary>
		private string CommandText { get; set; }
		private SqlCeConnection Connection { get; set; }
		public SqlCeParameterCollection Parameters { get; private set; }

		private SqliteCommand Prepare()
		{
			if (Connection == null || Connection.Inner == null)
				throw new InvalidOperationException("The connection is not open.");
			string sql = SqlDialect.Translate(CommandText);
			if (sql.IndexOf("cx_is_", StringComparison.Ordinal) >= 0)
				Connection.EnsureInformationSchema();
			SqliteCommand cmd = Connection.Inner.CreateCommand();
			cmd.CommandText = sql;
			foreach (SqlCeParameter p in Parameters)
				cmd.Parameters.Add(new SqliteParameter(p.ParameterName, p.HostValue));
			return cmd;
		}

		public int ExecuteNonQuery()
		{
			using (SqliteCommand cmd = Prepare())
			{
				try { return cmd.ExecuteNonQuery(); }
				catch (SqliteException ex) { throw SqlCeException.From(ex); }
			}
		}

		public SqlCeDataReader ExecuteReader()
		{
			SqliteCommand cmd = Prepare();
			try { return new SqlCeDataReader(Connection, cmd, SqlDialect.CastAliases(CommandText)); }
			catch (SqliteException ex) { cmd.Dispose(); throw SqlCeException.From(ex); }
		}

		public object ExecuteScalar()
		{
			using (SqlCeDataReader reader = ExecuteReader())
			{
				return reader.Read() ? reader.GetValue(0) : null;
			}
		}

		/// <summary>
		/// Does nothing in this stub, where SQL Server Compact's command releases its resources.
		/// The SQLite commands are disposed instead by ExecuteNonQuery's using block or by the
		/// reader's Close.
		/// </summary>
		public void Dispose() { }
	}

	public class SqlCeDataReader : IDisposable
	{
		private static readonly Regex DateText = new Regex(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}(\.\d+)?$");
		private readonly SqlCeConnection connection;
		private readonly SqliteCommand command;
		private readonly Dictionary<string, string> castAliases;
		private SqliteDataReader inner;

		internal SqlCeDataReader(SqlCeConnection connection, SqliteCommand command, Dictionary<string, string> castAliases)
		{
			this.connection = connection;
			this.command = command;
			this.castAliases = castAliases;
			inner = command.ExecuteReader();
			connection.Track(this, true);
		}

		public bool IsClosed { get { return inner == null; } }
		public int FieldCount { get { return inner.FieldCount; } }
		public object this[string name] { get { return GetValue(GetOrdinal(name)); } }

		public bool Read()
		{
			try { return inner.Read(); }
			catch (SqliteException ex) { throw SqlCeException.From(ex); }
		}

		public string GetName(int i) { return inner.GetName(i); }
		public int GetOrdinal(string name)
		{
			int i = inner.GetOrdinal(name);
			if (i < 0)
				throw new IndexOutOfRangeException(name);
			return i;
		}
		public bool IsDBNull(int i) { return inner.IsDBNull(i); }

		/// <summary>
		/// Typed as SQL Server Compact gives them: the declared type decides; a computed column is
		/// int for whole numbers (bit or int where the statement casts it so) and datetime for
		/// date texts such as max(dtTimestamp).
		/// </summary>
		public object GetValue(int i)
		{
			object value = inner.GetValue(i);
			if (value is DBNull)
				return value;
			string declared = inner.GetDataTypeName(i);
			if (string.Equals(declared, "INTEGER", StringComparison.OrdinalIgnoreCase))
				return Convert.ToInt32(value);
			if (!string.IsNullOrEmpty(declared))
				return value;
			string cast;
			if (castAliases.TryGetValue(inner.GetName(i), out cast))
				return cast == "BIT" ? (object)Convert.ToBoolean(value) : Convert.ToInt32(value);
			if (value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue)
				return (int)(long)value;
			if (value is string && DateText.IsMatch((string)value))
				return DateTime.Parse((string)value, CultureInfo.InvariantCulture);
			return value;
		}

		public int GetInt32(int i) { return (int)GetValue(i); }
		public long GetInt64(int i) { return (long)GetValue(i); }
		public string GetString(int i) { return (string)GetValue(i); }
		public bool GetBoolean(int i) { return (bool)GetValue(i); }
		public DateTime GetDateTime(int i) { return (DateTime)GetValue(i); }
		public double GetDouble(int i) { return (double)GetValue(i); }

		public void Close()
		{
			if (inner == null)
				return;
			inner.Dispose();
			command.Dispose();
			inner = null;
			connection.Track(this, false);
		}

		public void Dispose() { Close(); }
	}

	public class SqlCeEngine : IDisposable
	{
		private readonly SqlCeConnection target;

		public SqlCeEngine(string connectionString)
		{
			target = new SqlCeConnection(connectionString);
		}

		/// <summary>Creates the file; fails when it exists.</summary>
		public void CreateDatabase()
		{
			if (File.Exists(target.HostPath))
				throw new SqlCeException(string.Format("The database file already exists. [ Data Source = {0} ]", target.Database), 25114);
			using (SqliteConnection conn = new SqliteConnection("Data Source=" + target.HostPath + ";Journal Mode=WAL"))
				conn.Open();
		}

		public bool Verify(VerifyOption option)
		{
			using (SqlCeConnection conn = new SqlCeConnection("Data Source=" + target.Database))
			{
				try
				{
					conn.Open();
					// The VerifyOption is ignored here, where SQL Server Compact uses it to choose
					// how thorough the check is.
					return "ok" == Convert.ToString(conn.Scalar("PRAGMA integrity_check"));
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// RecoverCorruptedRows: a new file takes the same tables and the rows that can still be read
		/// (indexes and triggers after them), then replaces the damaged file.
		/// </summary>
		public void Repair(string connectionString, RepairOption option)
		{
			// The connectionString and option arguments are ignored, and the file is always
			// repaired in place, whereas SQL Server Compact can write the repaired database to the
			// one its connectionString names.
			string repaired = target.HostPath + ".repair";
			File.Delete(repaired);
			try
			{
				using (SqliteConnection conn = new SqliteConnection("Data Source=" + repaired))
				{
					conn.Open();
					Run(conn, "ATTACH DATABASE '" + target.HostPath.Replace("'", "''") + "' AS damaged");
					List<string[]> objects = new List<string[]>();
					using (SqliteCommand cmd = conn.CreateCommand())
					{
						cmd.CommandText = "SELECT type, name, sql FROM damaged.sqlite_master WHERE sql IS NOT NULL AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\' ORDER BY type <> 'table'";
						using (SqliteDataReader r = cmd.ExecuteReader())
							while (r.Read())
								objects.Add(new string[] { r.GetString(0), r.GetString(1), r.GetString(2) });
					}
					// no transaction: a damaged page that is read rolls it back
					Run(conn, "PRAGMA synchronous = OFF");
					foreach (string[] o in objects)
					{
						Run(conn, o[2]);
						if (o[0] == "table")
							CopyRows(conn, "[" + o[1].Replace("]", "]]") + "]");
					}
				}
			}
			catch (SqliteException ex)
			{
				throw SqlCeException.From(ex);
			}
			File.Delete(target.HostPath + "-wal");
			File.Delete(target.HostPath + "-shm");
			File.Delete(target.HostPath);
			File.Move(repaired, target.HostPath);
		}

		/// <summary>Row by row, so that a damaged page loses only its own rows.</summary>
		private static void CopyRows(SqliteConnection conn, string table)
		{
			List<long> rowids = new List<long>();
			try
			{
				using (SqliteCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = "SELECT rowid FROM damaged." + table;
					using (SqliteDataReader r = cmd.ExecuteReader())
						while (r.Read())
							rowids.Add(r.GetInt64(0));
				}
			}
			catch (SqliteException)
			{
				// the rows behind a damaged page can't be reached
			}
			foreach (long rowid in rowids)
			{
				try { Run(conn, "INSERT INTO main." + table + " SELECT * FROM damaged." + table + " WHERE rowid = " + rowid); }
				catch (SqliteException) { } // a row that can't be read is lost
			}
		}

		private static void Run(SqliteConnection conn, string sql)
		{
			using (SqliteCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = sql;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>Rebuilds the file in place.</summary>
		public void Compact(string connectionString)
		{
			using (SqlCeConnection conn = new SqlCeConnection("Data Source=" + target.Database))
			{
				conn.Open();
				// The connectionString argument is ignored and VACUUM rebuilds the file in place,
				// whereas SQL Server Compact can compact into the new database that argument
				// names.
				try { conn.Execute("VACUUM"); }
				catch (SqliteException ex) { throw SqlCeException.From(ex); }
			}
		}

		/// <summary>
		/// Does nothing here, unlike SQL Server Compact's engine, which releases its resources on
		/// Dispose.
		/// </summary>
		public void Dispose() { }
	}

	/// <summary>
	/// Change tracking as SQL Server Compact keeps it: hidden bigint columns __sysChangeTxBsn and
	/// __sysInsertTxBsn, deleted rows in __sysOcsDeletedRows, one commit sequence number for each
	/// tracked change.
	/// </summary>
	public class SqlCeChangeTracking
	{
		private readonly SqlCeConnection connection;

		public SqlCeChangeTracking(SqlCeConnection connection)
		{
			this.connection = connection;
			Run("CREATE TABLE IF NOT EXISTS __sysTrackedObjects (name nvarchar(128) COLLATE NOCASE PRIMARY KEY, options int)");
			Run("CREATE TABLE IF NOT EXISTS __sysOcsDeletedRows (__sysTName nvarchar(128) COLLATE NOCASE, __sysDeleteTxBsn bigint, __sysRK nvarchar(4000))");
			Run("CREATE TABLE IF NOT EXISTS __sysTxCommitSequence (csn bigint)");
			Run("INSERT INTO __sysTxCommitSequence (csn) SELECT 0 WHERE NOT EXISTS (SELECT 1 FROM __sysTxCommitSequence)");
		}

		private int Run(string sql)
		{
			try { return connection.Execute(sql); }
			catch (SqliteException ex) { throw SqlCeException.From(ex); }
		}

		private static string Quote(string name) { return "[" + name.Replace("]", "]]") + "]"; }
		private static string Literal(string text) { return "'" + text.Replace("'", "''") + "'"; }

		public bool GetTrackingOptions(string tableName, out TrackingOptions options)
		{
			object o = connection.Scalar("SELECT options FROM __sysTrackedObjects WHERE name = " + Literal(tableName));
			options = o == null ? TrackingOptions.None : (TrackingOptions)Convert.ToInt32(o);
			return o != null;
		}

		public long GetLastCommittedCsn()
		{
			return Convert.ToInt64(connection.Scalar("SELECT csn FROM __sysTxCommitSequence"));
		}

		public void EnableTracking(string tableName, TrackingKeyType keyType, TrackingOptions options)
		{
			string t = Quote(tableName);
			string next = "UPDATE __sysTxCommitSequence SET csn = csn + 1; ";
			const string csn = "(SELECT csn FROM __sysTxCommitSequence)";
			List<string> keys = new List<string>();
			bool hasColumns = false;
			using (SqliteCommand cmd = connection.Inner.CreateCommand())
			{
				cmd.CommandText = "SELECT name, pk FROM pragma_table_info(" + Literal(tableName) + ") ORDER BY pk";
				using (SqliteDataReader r = cmd.ExecuteReader())
					while (r.Read())
					{
						hasColumns |= r.GetString(0) == "__sysChangeTxBsn";
						if (Convert.ToInt32(r.GetValue(1)) > 0) keys.Add("OLD." + Quote(r.GetString(0)));
					}
			}
			if (!hasColumns)
			{
				Run("ALTER TABLE " + t + " ADD COLUMN __sysChangeTxBsn bigint");
				Run("ALTER TABLE " + t + " ADD COLUMN __sysInsertTxBsn bigint");
			}
			// enabling is a committed change; rows already there take its number
			Run(next + "UPDATE " + t + " SET __sysChangeTxBsn = " + csn + ", __sysInsertTxBsn = " + csn);
			if ((options & TrackingOptions.Insert) != 0)
				Run("CREATE TRIGGER " + Quote("__sysIns_" + tableName) + " AFTER INSERT ON " + t + " BEGIN " + next
					+ "UPDATE " + t + " SET __sysChangeTxBsn = " + csn + ", __sysInsertTxBsn = " + csn + " WHERE rowid = NEW.rowid; END");
			if ((options & TrackingOptions.Update) != 0)
				Run("CREATE TRIGGER " + Quote("__sysUpd_" + tableName) + " AFTER UPDATE ON " + t
					+ " WHEN NEW.__sysChangeTxBsn IS OLD.__sysChangeTxBsn BEGIN " + next
					+ "UPDATE " + t + " SET __sysChangeTxBsn = " + csn + " WHERE rowid = NEW.rowid; END");
			if ((options & TrackingOptions.Delete) != 0)
				Run("CREATE TRIGGER " + Quote("__sysDel_" + tableName) + " AFTER DELETE ON " + t + " BEGIN " + next
					+ "INSERT INTO __sysOcsDeletedRows (__sysTName, __sysDeleteTxBsn, __sysRK) VALUES (" + Literal(tableName) + ", " + csn + ", "
					+ (keys.Count > 0 ? string.Join(" || '|' || ", keys.ToArray()) : "OLD.rowid") + "); END");
			Run("INSERT OR REPLACE INTO __sysTrackedObjects (name, options) VALUES (" + Literal(tableName) + ", " + (int)options + ")");
		}

		public void DisableTracking(string tableName)
		{
			TrackingOptions options;
			if (!GetTrackingOptions(tableName, out options))
				throw new SqlCeException("Change tracking is not enabled on table " + tableName + ".", 25501);
			string t = Quote(tableName);
			foreach (string prefix in new string[] { "__sysIns_", "__sysUpd_", "__sysDel_" })
				Run("DROP TRIGGER IF EXISTS " + Quote(prefix + tableName));
			if (Convert.ToInt64(connection.Scalar("SELECT COUNT(*) FROM pragma_table_info(" + Literal(tableName) + ") WHERE name = '__sysChangeTxBsn'")) > 0)
			{
				Run("ALTER TABLE " + t + " DROP COLUMN __sysChangeTxBsn");
				Run("ALTER TABLE " + t + " DROP COLUMN __sysInsertTxBsn");
			}
			Run("DELETE FROM __sysOcsDeletedRows WHERE __sysTName = " + Literal(tableName));
			Run("DELETE FROM __sysTrackedObjects WHERE name = " + Literal(tableName));
		}
	}

	/// <summary>Rewrites SQL Server Compact's dialect, outside string literals, into SQLite's.</summary>
	internal static class SqlDialect
	{
		private static readonly Regex Literals = new Regex(@"'(?:[^']|'')*'");
		private static readonly Regex CastAlias = new Regex(@"\bCAST\s*\(.*?\bAS\s+(BIT|INT)\s*\)\s+AS\s+\[?(\w+)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private static readonly KeyValuePair<Regex, string>[] Rules = new KeyValuePair<Regex, string>[]
		{
			Rule(@"(?<![\w'])N$", ""),
			Rule(@"^(\s*)DELETE\s+(?!FROM\b)", "$1DELETE FROM "),
			Rule(@"^(\s*)INSERT\s+(?!INTO\b)", "$1INSERT INTO "),
			Rule(@"\bdateadd\s*\(\s*(\w+)\s*,", "dateadd('$1',"),
			Rule(@"\bconvert\s*\(\s*datetime\s*,", "cx_datetime("),
			Rule(@"\bconvert\s*\(\s*uniqueidentifier\s*,", "cx_guid("),
			Rule(@"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+NOT\s+NULL)?\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT"),
			Rule(@"\bINFORMATION_SCHEMA\.(\w+)", "cx_is_$1"),
		};
		// SQL Server Compact compares texts without regard to case
		private static readonly Regex TextType = new Regex(@"\b(nvarchar|nchar|ntext)\b(\s*\(\s*\d+\s*\))?", RegexOptions.IgnoreCase);

		private static KeyValuePair<Regex, string> Rule(string pattern, string replacement)
		{
			return new KeyValuePair<Regex, string>(new Regex(pattern, RegexOptions.IgnoreCase), replacement);
		}

		public static string Translate(string sql)
		{
			bool ddl = Regex.IsMatch(sql, @"^\s*(CREATE|ALTER)\s+TABLE\b", RegexOptions.IgnoreCase);
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			int pos = 0;
			foreach (Match lit in Literals.Matches(sql))
			{
				sb.Append(Code(sql.Substring(pos, lit.Index - pos), pos == 0, lit.Success, ddl));
				sb.Append(lit.Value);
				pos = lit.Index + lit.Length;
			}
			sb.Append(Code(sql.Substring(pos), pos == 0, false, ddl));
			return sb.ToString();
		}

		private static string Code(string code, bool start, bool beforeLiteral, bool ddl)
		{
			foreach (KeyValuePair<Regex, string> rule in Rules)
			{
				string pattern = rule.Key.ToString();
				if ((pattern.StartsWith("^") && !start) || (pattern.EndsWith("N$") && !beforeLiteral))
					continue;
				code = rule.Key.Replace(code, rule.Value);
			}
			return ddl ? TextType.Replace(code, "$0 COLLATE NOCASE") : code;
		}

		/// <summary>Result columns named by `CAST(x AS BIT|INT) AS name`.</summary>
		public static Dictionary<string, string> CastAliases(string sql)
		{
			Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (Match m in CastAlias.Matches(sql))
				aliases[m.Groups[2].Value] = m.Groups[1].Value.ToUpperInvariant();
			return aliases;
		}
	}

	[SqliteFunction(Name = "getdate", Arguments = 0, FuncType = FunctionType.Scalar)]
	internal class GetDateFunction : SqliteFunction
	{
		public override object Invoke(object[] args)
		{
			return DateTime.Now.ToString(SqlCeConnection.DateFormat, CultureInfo.InvariantCulture);
		}
	}

	[SqliteFunction(Name = "newid", Arguments = 0, FuncType = FunctionType.Scalar)]
	internal class NewIdFunction : SqliteFunction
	{
		public override object Invoke(object[] args) { return Guid.NewGuid().ToString(); }
	}

	/// <summary>convert(datetime, x[, style]): a number counts days from 1900-01-01.</summary>
	[SqliteFunction(Name = "cx_datetime", Arguments = -1, FuncType = FunctionType.Scalar)]
	internal class ConvertDateTimeFunction : SqliteFunction
	{
		internal static object ToDate(object value)
		{
			if (value == null || value is DBNull)
				return DBNull.Value;
			if (value is long || value is double)
				return new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(value));
			return DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
		}

		public override object Invoke(object[] args)
		{
			object date = ToDate(args[0]);
			return date is DateTime ? (object)((DateTime)date).ToString(SqlCeConnection.DateFormat, CultureInfo.InvariantCulture) : date;
		}
	}

	[SqliteFunction(Name = "dateadd", Arguments = 3, FuncType = FunctionType.Scalar)]
	internal class DateAddFunction : SqliteFunction
	{
		public override object Invoke(object[] args)
		{
			object date = ConvertDateTimeFunction.ToDate(args[2]);
			if (!(date is DateTime))
				return date;
			if (!string.Equals(Convert.ToString(args[0]), "day", StringComparison.OrdinalIgnoreCase))
				throw new NotSupportedException("dateadd takes the unit day only");
			return ((DateTime)date).AddDays(Convert.ToDouble(args[1])).ToString(SqlCeConnection.DateFormat, CultureInfo.InvariantCulture);
		}
	}

	[SqliteFunction(Name = "cx_guid", Arguments = 1, FuncType = FunctionType.Scalar)]
	internal class ConvertGuidFunction : SqliteFunction
	{
		public override object Invoke(object[] args)
		{
			return args[0] == null || args[0] is DBNull ? (object)DBNull.Value : new Guid(Convert.ToString(args[0])).ToString();
		}
	}

	/// <summary>DATALENGTH: bytes of the value as SQL Server Compact stores it (texts are UTF-16).</summary>
	[SqliteFunction(Name = "datalength", Arguments = 1, FuncType = FunctionType.Scalar)]
	internal class DataLengthFunction : SqliteFunction
	{
		public override object Invoke(object[] args)
		{
			object v = args[0];
			if (v == null || v is DBNull) return DBNull.Value;
			if (v is string) return (long)((string)v).Length * 2;
			if (v is byte[]) return (long)((byte[])v).Length;
			return 8L;
		}
	}
}
