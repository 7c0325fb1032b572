/*
 * Writes one row per call into syncCxDataLogger through CxSqlCe.ExecSQL. The four public methods
 * differ only in the severity stored in lType.
 */
using System;
using System.Data.SqlServerCe;

namespace ObvaZo.Mobile.CxPool
{
    public class CxDataLogger
    {
        private enum ESeverity
        {
            /// <summary>
            /// Single-bit values, so lType holds 1 for success, 2 for info, 4 for warning and 8 for
            /// error.
            /// </summary>
            CxDL_SUCCESS = 1 << 0,
            CxDL_INFO = 1 << 1,
            CxDL_WARNING = 1 << 2,
            CxDL_ERROR = 1 << 3,
            CxDL_HASH = 1 << 4,
        };

        private static void Log(ESeverity type, Guid id, String msg)
        {
            // The message passes through CxCommon.PSQL with 4000 before it is placed inside
            // N'...'; the timestamp comes from getdate() in the statement.
            String str = String.Format(@"INSERT INTO syncCxDataLogger (guidID, lType, strMessage, dtTimestamp)
								VALUES('{0}',  {1},   N'{2}',     getdate())", 
                            id, (int)type, CxCommon.PSQL(msg, 4000));
            CxSqlCe.ExecSQL(str);
        }

        public static void LogSuccess(Guid id, String msg)
        {
            CxDataLogger.Log(ESeverity.CxDL_SUCCESS, id, msg);
        }

        public static void LogInfo(Guid id, String msg)
        {
            CxDataLogger.Log(ESeverity.CxDL_INFO, id, msg);
        }

        public static void LogWarning(Guid id, String msg)
        {
            CxDataLogger.Log(ESeverity.CxDL_WARNING, id, msg);
        }

        public static void LogError(Guid id, String msg)
        {
            CxDataLogger.Log(ESeverity.CxDL_ERROR, id, msg);
        }


    }
}
