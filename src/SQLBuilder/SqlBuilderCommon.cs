/*
 * Turns calendar items into SQL text through Calendar.SQLGenerator, using the device connection
 * given at construction, and runs that text over a caller-supplied OleDb connection. Each write
 * returns 1 on success, or -1 after logging the exception through DebugPrint. The factory returns
 * an instance already initialized with the same device connection.
 */
using System;
using System.Data.OleDb;
using MSC.Thunder.Services.DeviceDataServiceImpl;
using Evvinor.Common.DeviceServiceLib.Interface.Common;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;

using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data.Filter;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data.Helpers;


namespace Evvinor.Plugin.SyncProviderLib.SQLBuilder
{
    internal class SqlBuilderCommon : SQLBuilderBase
    {
        /// <summary>
        /// Device connection passed to the SQL generator on every insert and update; it is set
        /// once, in the constructor.
        /// </summary>
        IDeviceConnection _devCon;
        public SqlBuilderCommon(IDeviceConnection devCon)
        {
            _devCon = devCon;
        }

        protected override int InsertAppointment(OleDbConnection conn, CalendarItem c)
        {
            // An empty suid is forwarded, so both insert overloads share one code path.
            return InsertAppointment(conn, c, "");
        }

        protected override int InsertAppointment(OleDbConnection conn, CalendarItem c, String sSuid)
        {
            String insertDateStr = Calendar.SQLGenerator.GenerateCalendarAddQuery(_devCon, c, sSuid);

            OleDbCommand ocmd = new OleDbCommand(insertDateStr, conn);
            try
            {
                // Any failure during execution is caught, logged and turned into -1 rather than
                // thrown; the affected row count is not checked, so a statement that touches no
                // rows still returns 1.
                ocmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                DebugPrint(e.ToString());
                return -1;
            }

            return 1;
        }

        protected override int UpdateAppointment(OleDbConnection conn, CalendarItem c, String Uri)
        {
            String sqlString = Calendar.SQLGenerator.GenerateCalendarUpdatenQuery(_devCon, c, Uri);

            OleDbCommand ocmd = new OleDbCommand(sqlString, conn);
            try
            {
                ocmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                DebugPrint(e.ToString());
                return -1;
            }

            return 1;
        }
    }

    internal class SQLBuilderFactory
    {
        static public SQLBuilderBase GetSQLBuidler(IDeviceConnection devCon)
        {
            SQLBuilderBase sqlBuilder = null;

            sqlBuilder = new SqlBuilderCommon(devCon);

            if (sqlBuilder != null)
            {
                // Initialize receives the same device connection that the constructor stored.
                sqlBuilder.Initialize(devCon);
            }
            return sqlBuilder;
        }
    }
}
