/*
 * Stores and reads traffic samples in a Jet (.mdb) database found through LocalNet.dataFile. Each
 * Access instance opens one OleDbConnection in its constructor and keeps it until Close. Callers
 * create an instance, run inserts, deletes or queries on it, then close it, as the sampling loop
 * does once per flush. Writes go to the NetWork table. getData returns the stored per-second rates
 * in a time range, while getFind turns the stored cumulative byte counters into per-hour megabyte
 * totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.OleDb;

namespace NetService
{
    class Access
    {
        /// <summary>
        /// Opened in the constructor and shared by every command of this instance; nothing reopens
        /// it after Close.
        /// </summary>
        private OleDbConnection conn;
        public Access()
        {
            conn = getConn();
            conn.Open();
        }
        public OleDbConnection getConn()
        {
            // Uses the Jet 4.0 OLE DB provider; the returned connection is not yet open.
            string mConnectionString = "Provider=Microsoft.Jet.OleDB.4.0;";
            mConnectionString += "Data Source=" + LocalNet.dataFile;
            OleDbConnection mConnection = new OleDbConnection(mConnectionString);
            return mConnection;
        }
        public bool insertData(network note)
        {
            bool isok = false;
            try
            {
                // OLE DB binds the ? placeholders by position, so the Add calls below must follow
                // the column order; the @ names play no part in matching.
                string sql = "INSERT INTO NetWork(up, down, total_up, total_down, addtime) VALUES (?, ?, ?, ?, ?)";
                OleDbCommand coms = new OleDbCommand(sql, conn);
                coms.Parameters.AddWithValue("@up", note.up);
                coms.Parameters.AddWithValue("@down", note.down);
                coms.Parameters.AddWithValue("@total_up", note.total_up);
                coms.Parameters.AddWithValue("@total_down", note.total_down);
                coms.Parameters.Add("@addtime", OleDbType.Date).Value = note.addtime;
                coms.ExecuteNonQuery();
                isok = true;
            }
            catch (Exception ex)
            {
                // Any failure is rethrown with a prefixed message, so the method either returns
                // true or throws; false is never returned.
                throw new Exception("数据库出错:" + ex.Message);
            }
            return isok;
        }

        public bool deleteData(string where)
        {
            bool isok = false;
            try
            {
                string sql = "DELETE FROM NetWork WHERE "+where;
                OleDbCommand coms = new OleDbCommand(sql, conn);
                coms.ExecuteNonQuery();
                isok = true;
            }
            catch (Exception ex)
            {
                throw new Exception("数据库出错:" + ex.Message);
            }
            return isok;
        }

        public List<chartData> getData(DateTime time1, DateTime time2)
        {
            //根据天查找
            string tableName = "NetWork";
            // Both ends of the range are inclusive, and rows come oldest first.
            string SQString = "select up,down,addtime from " + tableName + " where addtime>=? and addtime<=? order by addtime asc";
            OleDbDataAdapter OledbDataAdapter = new OleDbDataAdapter();
            OleDbCommand OleDbComm = new OleDbCommand(SQString, conn);
            OleDbComm.Parameters.Add("@time1", OleDbType.Date).Value = time1;
            OleDbComm.Parameters.Add("@time2", OleDbType.Date).Value = time2;
            OledbDataAdapter.SelectCommand = OleDbComm;
            DataTable dataTable = new DataTable();
            OledbDataAdapter.Fill(dataTable);
            List<chartData> list = new List<chartData>();
            chartData row;
            foreach (DataRow dr in dataTable.Rows)
            {
                row = new chartData();
                // Columns are read by position, matching the select list (0 up, 1 down, 2
                // addtime); the same timestamp text fills both time fields.
                row.up = Convert.ToDouble(dr[0]);
                row.down = Convert.ToDouble(dr[1]);
                row.uptime = Convert.ToString(dr[2]);
                row.downtime = Convert.ToString(dr[2]);
                list.Add(row);
            }
            return list;
        }
        public List<chartData> getFind(DateTime startTime, DateTime endTime)
        {
            List<chartData> result = new List<chartData>();
            OleDbDataAdapter OledbDataAdapter = new OleDbDataAdapter();
            string tableName = "NetWork";
            int timeNum;
            //计算相差天数
            System.TimeSpan ts = endTime.Subtract(startTime);
            //相差的天时分秒
            timeNum = ts.Days;
            // Window count examples: a 2-day 5-hour span gives 2*24+5+1 = 54 windows. A same-day
            // 3h30m span gives 3+1 = 4 windows.
            if (timeNum > 0)
            {
                timeNum = timeNum * 24 + (endTime - startTime).Hours + 1;
            }
            else
            {
                timeNum = (endTime - startTime).Hours + 1;
            }
            //时间的结束时间,初始为开始时间后一小时
            endTime = startTime.AddHours(1);
            for (int i = 0; i < timeNum; i++)
            {
                //按小时查找
                string SQString = "select addtime,total_up,total_down from " + tableName + " where addtime>=? and addtime<=? order by addtime asc";
                OleDbCommand OleDbComm = new OleDbCommand(SQString, conn);
                OleDbComm.Parameters.Add("@startTime", OleDbType.Date).Value = startTime;
                OleDbComm.Parameters.Add("@endTime", OleDbType.Date).Value = endTime;
                OledbDataAdapter.SelectCommand = OleDbComm;
                DataTable dataTable = new DataTable();
                OledbDataAdapter.Fill(dataTable);
                // Hours without rows add nothing, so the result can have fewer entries than
                // windows; an hour with a single row yields 0.
                if (dataTable.Rows.Count > 0)
                {
                    chartData row = new chartData();
                    // Column 1 is total_up: the last counter minus the first in the hour, in
                    // bytes, scaled to MB. Example: 31,457,280 - 10,485,760 = 20,971,520 bytes, /
                    // 1024 / 1024 = 20.00.
                    row.up = Math.Round((Convert.ToDouble(dataTable.Rows[dataTable.Rows.Count - 1][1]) - Convert.ToDouble(dataTable.Rows[0][1])) / 1024 / 1024, 2);
                    row.uptime = startTime.ToString();
                    row.down = Math.Round((Convert.ToDouble(dataTable.Rows[dataTable.Rows.Count - 1][2]) - Convert.ToDouble(dataTable.Rows[0][2])) / 1024 / 1024, 2);
                    row.downtime = startTime.ToString();
                    result.Add(row);
                }
                //下次循环对下一个小时处理
                startTime = startTime.AddHours(1);
                endTime = endTime.AddHours(1);
            }
            return result;
        }
        public void Close()
        {
            conn.Close();
        }

        public object getSql(string sql)
        {
            return null;
        }
    }
}
