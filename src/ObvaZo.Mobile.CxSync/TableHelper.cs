/*
 * Reads one SQL Server Compact table's column schema and builds the SQL that exports the table's
 * data for sync. The constructor calls Fill, which loads each column's ADO type, key flag and
 * nullability into dictColumn and skips __sys tracking columns. Both query builders need that
 * dictionary to be filled and non-empty. GetTrackingInfo opens a connection and reads the change
 * tracking state, whose last committed value serves as the upper bound. The builders and
 * CheckFullOrDelta cover full exports, deltas between a synced value and that bound, and the
 * choice between the two.
 */
using System;
using System.Text;
using System.Data.SqlServerCe;

namespace ObvaZo.Mobile.CxSync
{
	public class TableHelper
	{
		private String tableName;
        private System.Collections.Generic.Dictionary<String, SColumnInfo> dictColumn;
		public struct SColumnInfo
		{
			public Globals.DataTypeEnum eAdoFieldType;
			public Boolean isPkey;
			public Boolean isNullable;
		}
        private Boolean autoCleanup;
        public Boolean AutoCleanup
        {
            get { return this.autoCleanup; }
            set { this.autoCleanup = value; }
        }
		/// <summary>
		/// Fill runs inside the constructor, so an empty name or a failing schema query throws
		/// during construction.
		/// </summary>
		public TableHelper(String tableName)
		{
			this.tableName = tableName;
			this.dictColumn = null;
			Fill();
		}
		public String GetTableName()
		{
			return this.tableName;
		}
		/// <summary>
		/// The result of TryGetValue is ignored, so an unknown or differently cased name yields a
		/// default SColumnInfo: adEmpty, not a key, not nullable.
		/// </summary>
		public SColumnInfo GetColumnInfo(String columnName)
		{
			try
			{
				SColumnInfo info;
				this.dictColumn.TryGetValue(columnName, out info);
				return info;
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
		public void GetTrackingInfo( out TrackingOptions existingTrackingOptions, out Int64 lastCommittedCsn )
		{
			existingTrackingOptions = TrackingOptions.None;
			lastCommittedCsn = -1;

			if (String.IsNullOrEmpty(this.tableName))
			{
				throw new ArgumentException("Invalid argument", "GetTrackingInfo() <tableName>");
			}

			try
			{
				using (SqlCeConnection myConn = ObvaZo.Mobile.CxPool.CxSqlCe.GetOpenSqlCeConnection())
				{
					SqlCeChangeTracking cti = new SqlCeChangeTracking(myConn);
					cti.GetTrackingOptions( this.tableName, out existingTrackingOptions );
					// GetLastCommittedCsn takes no table, so the bound is the same for every table
					// in the database.
					lastCommittedCsn = cti.GetLastCommittedCsn();
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
		public void Fill()
		{
			// dictColumn is nulled first, so a failure before the new dictionary is created leaves
			// it null, which the builders reject.
			this.dictColumn = null;

			if (String.IsNullOrEmpty(this.tableName))
			{
				throw new ArgumentException("Invalid argument", "Fill() <tableName>");
			}

			try
			{
				// DATA_TYPE of PROVIDER_TYPES is an ADO type code, cast straight into
				// Globals.DataTypeEnum. Only the primary key index is joined, so a column in other
				// indexes gives one row too; a column not in the key gets a null PRIMARY_KEY from
				// the left join and so reads as not a key.
				String strSql =
															"SELECT sysCol.COLUMN_NAME AS strColumnName,\r\n" +
																		"\t\t\t\t\t\t\t\t\t\t\t\tCAST(sysType.DATA_TYPE AS INT) AS eAdoFieldType,\r\n" +
																		"\t\t\t\t\t\t\t\t\t\t\t\tCAST(CASE sysIndex.PRIMARY_KEY WHEN 1 THEN 1 ELSE 0 END AS BIT) AS isPKey,\r\n" +
																		"\t\t\t\t\t\t\t\t\t\t\t\tCAST(CASE sysCol.IS_NULLABLE WHEN N'YES' THEN 1 ELSE 0 END AS BIT) AS isNullable\r\n" +
																		"\t\t\t\t\t\t\t\t\t\t\tFROM INFORMATION_SCHEMA.COLUMNS AS sysCol INNER JOIN INFORMATION_SCHEMA.PROVIDER_TYPES AS sysType ON (sysCol.DATA_TYPE = sysType.TYPE_NAME)\r\n" +
																		"\t\t\t\t\t\t\t\t\t\t\t\t\t\tLEFT JOIN INFORMATION_SCHEMA.INDEXES AS sysIndex ON ((sysCol.TABLE_NAME = sysIndex.TABLE_NAME) AND (sysCol.COLUMN_NAME = sysIndex.COLUMN_NAME) AND (sysIndex.PRIMARY_KEY = 1)) \r\n" +
																		"\t\t\t\t\t\t\t\t\t\t\tWHERE (sysCol.TABLE_NAME = @tableName)\r\n" +
																		"\t\t\t\t\t\t\t\t\t\t\tORDER BY sysCol.ORDINAL_POSITION ASC";
				using (SqlCeConnection myConn = ObvaZo.Mobile.CxPool.CxSqlCe.GetOpenSqlCeConnection())
				{
					using (SqlCeCommand cmd = new SqlCeCommand(strSql, myConn))
					{
                        cmd.Parameters.AddWithValue("@tableName", this.tableName);

                        this.dictColumn = new System.Collections.Generic.Dictionary<String, SColumnInfo>();

                        using (SqlCeDataReader r = cmd.ExecuteReader())
                        while (r.Read())
						{
                            SColumnInfo structItem;

							String strColumnName = (String)r["strColumnName"];

                            // internal tracking columns are not synced
                            if (strColumnName.StartsWith("__sys"))
                                continue;

							// The SQL casts DATA_TYPE to INT, so the boxed value unboxes directly
							// into the int-based enum.
							structItem.eAdoFieldType = (Globals.DataTypeEnum)r["eAdoFieldType"];
                            structItem.isPkey = (Boolean)r["isPKey"];
                            structItem.isNullable = (Boolean)r["isNullable"];

                            this.dictColumn.Add(strColumnName, structItem);
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
		/// <summary>
		/// Selects every row, tagged 'I' and versioned by __sysChangeTxBsn, with each column
		/// followed by its DATALENGTH as datalength_&lt;name&gt;. The partner column is replaced by
		/// the partner id as a literal, with quotes doubled, and by its character count. Example: a
		/// partner id of AB gives 'AB' AS [strCxSyncPartner], 2 AS [datalength_strCxSyncPartner].
		/// </summary>
		public String BuildFullQuery(String myPartnerID)
		{
			String strSqlQuery = String.Empty;

			if (String.IsNullOrEmpty(this.tableName))
			{
				throw new ArgumentException("Invalid argument", "BuildFullQuery() <tableName> ");
			}
			if (null == this.dictColumn)
			{
				throw new ArgumentException("Invalid argument", "BuildFullQuery() <dictColumn> ");
			}
			if (0 >= this.dictColumn.Count)
			{
				throw new ArgumentException("Invalid argument", "BuildFullQuery() <dictColumn,Count> ");
			}
			
			TrackingOptions eTrackingOptions;
			Int64 lLastCommitedBSN;
			GetTrackingInfo(out eTrackingOptions, out lLastCommitedBSN);

			StringBuilder sb = new StringBuilder("SELECT __sysChangeTxBsn AS __sysActSyncVersion, 'I' AS __sysSyncOp, ");
            foreach (System.Collections.Generic.KeyValuePair<String, SColumnInfo> item in this.dictColumn)
			{
                if (item.Key.ToLower().CompareTo("strCxSyncPartner".ToLower()) == 0)
				{
					// all data must be swaped to my partner ID!
                    sb.Append(String.Format("'{0}' AS [{1}], {2} AS [datalength_{1}],", myPartnerID.Replace("'", "''"), item.Key, myPartnerID.Length));
				}
				else
				{
                    sb.Append(String.Format("T.[{0}], DATALENGTH(T.[{0}]) AS [datalength_{0}],", item.Key));
				}
			}
			strSqlQuery = sb.ToString().Trim();
            // The loop always ends on a comma, and only that last one is removed; the non-empty
            // check above guarantees there is one.
            strSqlQuery = strSqlQuery.TrimEnd(new Char[] { ',' });
            strSqlQuery += " FROM " + this.tableName + " AS T";

			return strSqlQuery;
		}
		/// <summary>
		/// Builds two queries bounded by lastSyncedBsn and the last committed value: changed rows
		/// from the table, and deleted rows with their row key from __sysOcsDeletedRows. Example:
		/// with lastSyncedBsn 100 and a committed value of 250, both take the range 100 &lt; value
		/// &lt;= 250 in ascending order. A row inserted at 120 reads 'I', and a row inserted at 50
		/// and changed at 180 reads 'U'.
		/// </summary>
		public void BuildDeltaQuery( String myPartnerID, Int64 lastSyncedBsn, out String sqlInsertAndUpdate, out String sqlDelete )
		{
			sqlInsertAndUpdate = String.Empty;
			sqlDelete = String.Empty;

			if (String.IsNullOrEmpty(this.tableName))
			{
				throw new ArgumentException("Invalid argument", "BuildDeltaQuery() <tableName> ");
			}
			if (null == this.dictColumn)
			{
				throw new ArgumentException("Invalid argument", "BuildDeltaQuery() <dictColumn> ");
			}
			if (0 >= this.dictColumn.Count)
			{
				throw new ArgumentException("Invalid argument", "BuildDeltaQuery() <dictColumn,Count> ");
			}

			TrackingOptions eTrackingOptions;
			Int64 lLastCommitedBSN;
			GetTrackingInfo(out eTrackingOptions, out lLastCommitedBSN);

			// A row counts as an insert when it was inserted after the last synced version, so a
			// row inserted and updated again since then still goes as 'I': the partner lacks it.
			StringBuilder sb = new StringBuilder(String.Format("SELECT __sysChangeTxBsn AS __sysActSyncVersion, CASE WHEN (__sysInsertTxBsn > {0}) THEN 'I' ELSE 'U' END AS __sysSyncOp, ", lastSyncedBsn));

            foreach (System.Collections.Generic.KeyValuePair<String, SColumnInfo> item in this.dictColumn)
			{
				if (item.Key.ToLower().CompareTo("strCxSyncPartner".ToLower()) == 0)
				{
					// all data must be swaped to my partner ID!
					sb.Append(String.Format("'{0}' AS [{1}], {2} AS [datalength_{1}], ", myPartnerID.Replace("'", "''"), item.Key, myPartnerID.Length));
				}
				else
				{
					sb.Append(String.Format("T.[{0}], DATALENGTH(T.[{0}]) AS [datalength_{0}], ", item.Key));
				}
			}
			// Trim drops the space after the final separator so that TrimEnd can then remove its
			// comma.
			sqlInsertAndUpdate = sb.ToString().Trim();
            sqlInsertAndUpdate = sqlInsertAndUpdate.TrimEnd(new Char[] { ',' });
            sqlInsertAndUpdate += String.Format(
															"FROM {0} AS T \r\n" +
																"\t\t\t\t\t\t\t\t\t\t\t\t\tWHERE ((__sysChangeTxBsn <= {1}) AND (__sysChangeTxBsn > {2}))\r\n" +
																"\t\t\t\t\t\t\t\t\t\t\t\t\tORDER BY __sysChangeTxBsn ASC", this.tableName, lLastCommitedBSN, lastSyncedBsn );
            sqlDelete = String.Format(
													"SELECT __sysDeleteTxBsn AS __sysActSyncVersion, __sysDeleteTxBsn, __sysRK\r\n" +
																"\t\t\t\t\t\t\t\t\t\tFROM __sysOcsDeletedRows\r\n" +
																"\t\t\t\t\t\t\t\t\t\tWHERE ((__sysTName = N'{0}') AND (__sysDeleteTxBsn <= {1}) AND (__sysDeleteTxBsn > {2}))\r\n" +
																"\t\t\t\t\t\t\t\t\t\tORDER BY __sysDeleteTxBsn ASC", this.tableName.Replace("'", "''"), lLastCommitedBSN, lastSyncedBsn );
		}
		/// <summary>
		/// Chooses the type of the table's next file and passes a change count through changeCount.
		/// FullFile_Optional results when FullSyncAfterDays days have passed since dtLastFullFile,
		/// the default here being 1000. It also results when this table's changes plus the incoming
		/// count reach FullSyncAfterChanges. Otherwise the result is DeltaFile if there are changes
		/// and Undef if not. Example: 400 changes in, 700 in this table and a limit of 1000 give
		/// 1100 &gt;= 1000, so FullFile_Optional, and changeCount becomes 700.
		/// </summary>
		public void CheckFullOrDelta( Int64 lastSynchVersion, DateTime dtLastFullFile, out Globals.ESyncType eSyncType, ref Int32 changeCount )
		{
			eSyncType = Globals.ESyncType.Undef;

			if (String.IsNullOrEmpty(this.tableName))
			{
				throw new ArgumentException("Invalid argument", "CheckFullOrDelta() <tableName>");
			}
			// A value of 0 is allowed and counts every tracked change.
			if (0 > lastSynchVersion)
			{
				throw new ArgumentException("Invalid argument", "CheckFullOrDelta( <lastSynchVersion> )");
			}

			try
			{
				// check days since last full
				TimeSpan tsSinceLastFull = DateTime.Now - dtLastFullFile;
				Double dSinceLastFullFile = tsSinceLastFull.TotalDays;
				if( dSinceLastFullFile >= CxPool.CxAppConfig.GetSettingAsInt( Globals.KEY_FullSyncAfterDays, 1000 ) )
				{
					eSyncType = Globals.ESyncType.FullFile_Optional;
				}
				// check nr.changes on this table since last file
				TrackingOptions eTrackingOptions;
				Int64 lLastCommitedBsn = -1;
				GetTrackingInfo(out eTrackingOptions, out lLastCommitedBsn);

				Int32 changeCountThisTable = -1;
				using (SqlCeConnection myConn = ObvaZo.Mobile.CxPool.CxSqlCe.GetOpenSqlCeConnection())
				{
					// Changed rows and deleted rows in the range (lastSynchVersion, last
					// committed] are counted by one scalar query. The table name is formatted in
					// as an identifier and passed as a parameter for the deletion filter.
					String sql = String.Format( "SELECT (lCountInsertUpdate + lCountDelete) AS lChangeCount\r\n" +
																		"\t\t\t\t\t\t\t\t\t\t\t\tFROM(SELECT COUNT(*) AS lCountInsertUpdate\r\n" +
																					"\t\t\t\t\t\t\t\t\t\t\t\t\tFROM {0}\r\n" +
																					"\t\t\t\t\t\t\t\t\t\t\t\t\tWHERE ((__sysChangeTxBsn > {1}) AND (__sysChangeTxBsn <= {2}))) AS InsertAndUpdates,\r\n" +
																					"\t\t\t\t\t\t\t\t\t\t\t\t\t(SELECT COUNT(*) AS lCountDelete\r\n" +
																					"\t\t\t\t\t\t\t\t\t\t\t\t\tFROM __sysOcsDeletedRows\r\n" +
																					"\t\t\t\t\t\t\t\t\t\t\t\t\tWHERE ((__sysTName = @tableName) AND (__sysDeleteTxBsn > {1}) AND (__sysDeleteTxBsn <= {2}))) AS Deletions", this.tableName, lastSynchVersion, lLastCommitedBsn
									);
					using (SqlCeCommand cmd = new SqlCeCommand(sql, myConn))
					{
						cmd.Parameters.AddWithValue("@tableName", this.tableName);
						changeCountThisTable = (Int32)cmd.ExecuteScalar();
					}
				}
				if (0 < changeCountThisTable)
				{
					// check nr.changes on all tables
					int maxChanges = CxPool.CxAppConfig.GetSettingAsInt( Globals.KEY_FullSyncAfterChanges, Globals.DEFVAL_FullSyncAfterChanges );
					// A limit of 0 or below turns the change-count test off.
					if (0 < maxChanges)
					{
						if ((changeCountThisTable + changeCount) >= maxChanges)
						{
							eSyncType = Globals.ESyncType.FullFile_Optional;
						}
					}

					// if something is to sync, it will be at least a delta file
					if (Globals.ESyncType.Undef == eSyncType)
					{
						eSyncType = Globals.ESyncType.DeltaFile;
					}
					// The outgoing count is this table's count alone, not the sum just compared.
					changeCount = changeCountThisTable;
				}
				else
				{
					changeCount = 0;
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
	}
}
