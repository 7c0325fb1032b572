/*
 * Shared constants for the sync code: configuration keys with their default values, the partner
 * column that synced tables must carry, the gateway's default port, the CAB installer's file and
 * registry names, and two enums. ESyncType classifies gateway files for GatewayData and the
 * file-type decision in TableHelper. DataTypeEnum holds the ADO type codes that TableHelper casts
 * schema DATA_TYPE values into.
 */
using System;

namespace ObvaZo.Mobile.CxSync
{
	public class Globals
	{
		//
		// CxAppConfigKeys
		// 
		internal const String KEY_FullSyncAfterDays = "FullSyncAfterDays";
		internal const Int32 DEFVAL_FullSyncAfterDays = 30;
		internal const String KEY_FullSyncAfterChanges = "FullSyncAfterChanges";
		/// <summary>
		/// CheckFullOrDelta uses this as the default limit on changes summed across tables before a
		/// full file is chosen.
		/// </summary>
		internal const Int32 DEFVAL_FullSyncAfterChanges = 1000;
		/// <summary>
		/// TableHelper's query builders match this name without regard to case and put the caller's
		/// partner id in place of its values.
		/// </summary>
		internal const String NEEDED_COLUMN_IN_SYNCED_TABLES = "strCxSyncPartner";
        internal const Int32 CXSYNCGATEWAY_DEFAULT_PORT = 9443;
		public const String CABFILE_PREFIX = "syncCabFile";
        public const String CABINSTALLER = "CxCabInstaller.exe";
        public const String CABUNINSTALLER = "CxCabUninstaller.exe";
        public const String REGKEY_CABINST = "Software\\ObvaZo.Mobile.CxCabInstaller";
		public const String REGKEY_CU_CABINST = "HKEY_CURRENT_USER\\Software\\ObvaZo.Mobile.CxCabInstaller";
		public const String REGKEY_CU_CABUNINST = "HKEY_CURRENT_USER\\Software\\ObvaZo.Mobile.CxCabUninstaller";
		//
		// Enumerations
		//
		public enum ESyncType
		{
			Undef = 0,
			FullFile_Mandatory = 1,
			FullFile_Optional = 2,
			DeltaFile = 3,
			/// <summary>
			/// GatewayData keeps only CABFile entries in its CAB list; all other values are treated
			/// as table files.
			/// </summary>
			CABFile = 4,
			DeltaFile_Optional = 5
		}
		//
		// copy of ADO DataTypeEnum constants converted to decimal
		//
		public enum DataTypeEnum
		{
			adEmpty = 0,
			adTinyInt = 16,
			adSmallInt = 2,
			adInteger = 3,
			adBigInt = 20,
			adUnsignedTinyInt = 17,
			adUnsignedSmallInt = 18,
			adUnsignedInt = 19,
			adUnsignedBigInt = 21,
			adSingle = 4,
			adDouble = 5,
			adCurrency = 6,
			adDecimal = 14,
			adNumeric = 131,
			adBoolean = 11,
			adError = 10,
			adUserDefined = 132,
			adVariant = 12,
			adIDispatch = 9,
			adIUnknown = 13,
			adGUID = 72,
			adDate = 7,
			adDBDate = 133,
			adDBTime = 134,
			adDBTimeStamp = 135,
			adBSTR = 8,
			adChar = 129,
			adVarChar = 200,
			adLongVarChar = 201,
			adWChar = 130,
			adVarWChar = 202,
			adLongVarWChar = 203,
			adBinary = 128,
			adVarBinary = 204,
			adLongVarBinary = 205,
			adChapter = 136,
			adFileTime = 64,
			adPropVariant = 138,
			adVarNumeric = 139,
			/// <summary>
			/// In ADO this is a flag combined with an element type, not a type on its own.
			/// </summary>
			adArray = 0x2000
		}
	}
}
