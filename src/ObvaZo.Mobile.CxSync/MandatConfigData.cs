/*
 * Keeps the sync account settings in memory: the constructor sets defaults and then loads row 1 of
 * CxSyncMandat and row 1 of syncCxSyncPartner over one open connection. SaveData writes both rows
 * back and then compares the saved values with the last loaded or saved ones to decide whether
 * export and import must be reinitialized. IntervalIndex is the value stored in the table, and
 * Interval holds the matching minutes derived from it. GetAdress turns Url and Port into the
 * gateway API base address.
 */
using System;
using System.Data.SqlServerCe;
using System.Text;

using ObvaZo.Mobile.CxPool;

namespace ObvaZo.Mobile.CxSync
{
	/// <summary>
	/// Holds the single settings row (id 1) of CxSyncMandat plus the device's own partner id from
	/// syncCxSyncPartner, and remembers the account, password and target as loaded or last saved so
	/// SaveData can tell what changed.
	/// </summary>
	public class MandatConfigData
	{
		private string mandat;
		private string alias;
		private string password;
		private string myAlias;
		private string myPartnerID;
		private string toPartnerID;
		private string url;
		private int port;
		private int interval;
		/// <summary>
		/// intervalIndex is what goes into eSyncInterval; interval is only ever derived from it by
		/// SetInterval.
		/// </summary>
		private int intervalIndex;
		// for watching changes
		private string lastMandat;
		private string lastToPartnerID;
		private string lastPassword;

		public string Mandat { get { return this.mandat; } set { this.mandat = value; } }
		public string Alias { get { return this.alias; } set { this.alias = value; } }
		public string Password { get { return this.password; } set { this.password = value; } }
		public string MyAlias { get { return this.myAlias; } set { this.myAlias = value; } }
		public string MyPartnerID { get { return this.myPartnerID; } set { this.myPartnerID = value; } }
		public string ToPartnerID { get { return this.toPartnerID; } set { this.toPartnerID = value; } }
		public string Url { get { return this.url; } set { this.url = value; } }
		public int Port { get { return this.port; } set { this.port = value; } }
		/// <summary>
		/// No setter, so the minutes can only change through IntervalIndex and always match the
		/// index.
		/// </summary>
		public int Interval { get { return this.interval; } }
		public int IntervalIndex
		{
			get { return this.intervalIndex; }
			// Routing through SetInterval keeps intervalIndex and interval in step.
			set { SetInterval( value ); }
		}

		#region ctor & init
		/// <summary>
		/// don't allow public creation
		/// </summary>
		internal MandatConfigData()
		{
			// Init runs first so every string is non-null even when LoadData finds no row or
			// fails; LoadData reports errors through HandleError instead of throwing.
			this.Init();
			this.LoadData();
		}

		/// <summary>
		/// init safe values
		/// </summary>
		private void Init()
		{
			this.mandat = string.Empty;
			this.alias = string.Empty;
			this.password = string.Empty;
			this.myAlias = string.Empty;
			this.myPartnerID = string.Empty;
			this.toPartnerID = string.Empty;
			this.url = string.Empty;
			this.port = Globals.CXSYNCGATEWAY_DEFAULT_PORT;
			// The baseline starts equal to the current values, so saving unchanged data triggers
			// no reinitialization.
			this.lastMandat = this.mandat;
			this.lastToPartnerID = this.toPartnerID;
			this.lastPassword = this.password;
		}
		#endregion

		#region data management
		/// <summary>
		/// load settings from db
		/// </summary>
		public void LoadData()
		{
			try
			{
				using ( SqlCeConnection conn = CxSqlCe.GetOpenSqlCeConnection() )
				{
					string sql = @"SELECT strMandat, strAlias, strPassword, strMyAlias, strToPartnerID, strCxSyncGatewayURL, lCxSyncGatewayPort, eSyncInterval
								FROM CxSyncMandat 
								WHERE lCxSyncMandatID = 1";
					using ( SqlCeCommand cmd = new SqlCeCommand( sql, conn ) )
					{
						using ( SqlCeDataReader reader = cmd.ExecuteReader() )
						if ( reader.Read() )
						{
							// A NULL column makes its cast throw; the catch below reports it, and
							// the fields not yet read keep their earlier values.
							this.mandat = (string)reader["strMandat"];
							this.alias = (string)reader["strAlias"];
							string pw = (string)reader["strPassword"];
							this.myAlias = (string)reader["strMyAlias"];
							this.toPartnerID = (string)reader["strToPartnerID"];
							this.url = (string)reader["strCxSyncGatewayURL"];
							this.port = (int)reader["lCxSyncGatewayPort"];
							// Set through the property so Interval gets its minutes from the
							// stored index.
							this.IntervalIndex = (int)reader["eSyncInterval"];
							// An empty stored password stays empty and is never passed to Decrypt.
							if ( pw != string.Empty )
							{
								this.password = CxCrypt.Decrypt( pw );
							}
							else
							{
								this.password = string.Empty;
							}
							// default values
							this.lastMandat = this.mandat;
							this.lastToPartnerID = this.toPartnerID;
							this.lastPassword = this.password;
						}
					}
					// Runs on the same connection even when the settings row was missing.
					sql = @"SELECT strCxSyncPartner
							FROM syncCxSyncPartner 
							WHERE lsyncCxSyncPartnerID = 1";
					using ( SqlCeCommand cmd = new SqlCeCommand( sql, conn ) )
					{
						using ( SqlCeDataReader reader = cmd.ExecuteReader() )
						if ( reader.Read() )
						{
							this.myPartnerID = (string)reader["strCxSyncPartner"];
							// An empty partner column falls back to the device id, and SaveData
							// later writes that id back to both tables.
							if ( string.IsNullOrEmpty( this.myPartnerID ) )
							{
								this.myPartnerID = CxCommon.GetDeviceID();
							}
						}
					}
				}
			}
			catch ( Exception ex )
			{
				CxCommon.HandleError( this, ex );
			}
		}

		/// <summary>
		/// save settings to database
		/// </summary>
		public void SaveData()
		{
			// Trimmed values are the ones stored and the ones compared with the baseline below.
			this.mandat = this.mandat.Trim();
			this.toPartnerID = this.toPartnerID.Trim();
			this.password = this.password.Trim();
			string pw = CxCrypt.Encrypt( this.password );
			try
			{
				// Each value passes through PSQL with a limit of 254 before it is placed into the
				// SQL text.
				string sql = string.Format( @"UPDATE syncCxSyncPartner SET strAlias = N'{0}', strCxSyncPartner = N'{1}' 
											WHERE lsyncCxSyncPartnerID = 1",
											CxCommon.PSQL( this.myAlias, 254 ),
											CxCommon.PSQL( this.myPartnerID, 254 ) );
				// Anything other than exactly one affected row counts as failure, and the throw
				// skips the second update and both reinitialization checks.
				if ( 1 != CxSqlCe.ExecSQL( sql ) )
				{
					throw new Exception( "UPDATE syncCxSyncPartner... failed, none or to many records affected !" );
				}

				sql = string.Format( @"UPDATE CxSyncMandat SET strMandat = N'{0}', strPassword = N'{1}', strMyAlias = N'{2}', strMyPartnerID = N'{3}', strToPartnerID = N'{4}', strCxSyncGatewayURL = N'{5}', lCxSyncGatewayPort = {6}, eSyncInterval = {7}, strAlias = N'{8}' 
									WHERE lCxSyncMandatID = 1",
									CxCommon.PSQL( this.mandat, 254 ),
									CxCommon.PSQL( pw, 254 ),
									CxCommon.PSQL( this.myAlias, 254 ),
									CxCommon.PSQL( this.myPartnerID, 254 ),
									CxCommon.PSQL( this.toPartnerID, 254 ),
									CxCommon.PSQL( this.url, 254 ),
									this.port,
									this.intervalIndex,
									CxCommon.PSQL( this.alias, 254 ) );
				if ( 1 != CxSqlCe.ExecSQL( sql ) )
				{
					throw new Exception( "UPDATE CxSyncMandat... failed, none or to many records affected !" );
				}

				// Export is reinitialized when the account, password or target changes; account
				// and target are compared ignoring case, and the password is compared exactly.
				if ( !string.Equals( lastMandat, this.mandat, StringComparison.OrdinalIgnoreCase ) || // validity change
						 !string.Equals( lastPassword, this.password, StringComparison.Ordinal ) || // validity change
						 !string.Equals( lastToPartnerID, this.toPartnerID, StringComparison.OrdinalIgnoreCase ) ) // target change
				{
					CxPool.CxSync.ReinitializeExport( "" );
				}
				// Import depends only on account and target, so a change to the password alone
				// leaves import untouched.
				if ( !string.Equals( lastMandat, this.mandat, StringComparison.OrdinalIgnoreCase ) || // validity change
						 !string.Equals( lastToPartnerID, this.toPartnerID, StringComparison.OrdinalIgnoreCase ) ) // service change
				{
					CxPool.CxSync.ReinitializeImport( "" );
				}
				// the saved values are the baseline of the next save
				this.lastMandat = this.mandat;
				this.lastToPartnerID = this.toPartnerID;
				this.lastPassword = this.password;

			}
			catch ( Exception ex )
			{
				// On failure the baseline is not updated, so the next successful save still sees
				// the changes and reinitializes.
				CxCommon.HandleError( this, ex, "MandatConfigData::SaveData()" );
			}
		}
		#endregion

		#region utilities
		/// <summary>
		/// retrieves interval value (in minutes) from given index
		/// </summary>
		private void SetInterval( int index )
		{
			// save new index
			this.intervalIndex = index;
			// An index outside 0 to 12 matches no case: intervalIndex takes the new value while
			// interval keeps its previous minutes. For example, index 4 gives 10 minutes.
			switch ( this.intervalIndex )
			{
				case 0: this.interval = 0; break; // off
				case 1: this.interval = 1; break;
				case 2: this.interval = 2; break;
				case 3: this.interval = 5; break;
				case 4: this.interval = 10; break;
				case 5: this.interval = 30; break;
				case 6: this.interval = 60; break;
				case 7: this.interval = 120; break;
				case 8: this.interval = 240; break;
				case 9: this.interval = 480; break;
				case 10: this.interval = 720; break; // 12 hours
				case 11: this.interval = 1440; break; // 24 hours
				case 12: this.interval = 2880; break; // 48 hours
			}
		}

		/// <summary>
		/// concatenates http://url:port/cxsyncapi/ so it can be consumed by any other class
		/// </summary>
		/// <returns>well, a http://url:port/cxsyncapi/ string</returns>
		internal string GetAdress()
		{
			System.Text.StringBuilder builder = new StringBuilder();
			if ( !this.Url.ToLower().StartsWith( "http" ) )
			{
				builder.Append( "http://" );
			}
			builder.Append( this.Url );
			// The port is always appended, even when Url already contains one.
			builder.Append( ":" );
			builder.Append( this.Port );
			builder.Append( '/' );
			builder.Append( "cxsyncapi" );
			builder.Append( '/' );
			return builder.ToString();
		}
		#endregion

	}

}
