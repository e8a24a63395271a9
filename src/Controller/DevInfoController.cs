/*
 * Manages rows of WADeviceInfo: GET returns the whole table, POST inserts one row per item, PUT
 * rewrites the editable columns of existing rows, and DELETE removes one row by Dev_ID. POST and
 * PUT send all their statements through one transaction. PUT first confirms that every Dev_Id
 * exists, so a single unknown id rejects the batch. Each successful write calls
 * ZBAPI.ReloadAbsolute after committing; failures return the transaction's error text or a count
 * instead.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Web.Http;
using ZB_WorkAttendanceAPI.Helper;
using ZB_WorkAttendanceAPI.Model;

namespace ZB_WorkAttendanceAPI.Controller
{
    public class DevInfoController : ApiController
    {
        // GET: api/DevInfo
        public DataTable Get()
        {
            DataTable result = SQLiteHelper.SQLite.ExecuteQuery("select * from WADeviceInfo;");
            return result;
        }

        // POST: api/DevInfo
        public ResultModel Post(List<PostDevInfoJsonModel> devInfos)
        {
            if (devInfos == null) return new ResultModel { result = false, msg = "参数为空" };
            var sqls = new List<string>();
            foreach (var item in devInfos)
            {
                // The insert lists values by position, so it depends on the table's column order:
                // id, serial number, the fixed 0 and 1, name, IP, port, description, and a local
                // timestamp formatted yyyy-MM-dd HH:mm:ss.
                sqls.Add("insert into WADeviceInfo values('" + Escape(item.Dev_Id) + "','" + Escape(item.Dev_SerialNumber) + "', 0, 1, '" + Escape(item.Dev_Name) + "', '" + Escape(item.Dev_Ip) + "','" + Escape(item.Dev_Port) + "','" + Escape(item.Dev_Description) + "','" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "');");
            }
            var errText = string.Empty;
            if (SQLiteHelper.SQLite.ExecuteNonQueryWithTransaction(sqls, out errText))
            {
                ZBAPI.ReloadAbsolute();
                return new ResultModel { result = true, msg = string.Format("增加{0}条数据", devInfos.Count) };
            }
            else
            {
                return new ResultModel { result = false, msg = errText };
            }
        }

        // PUT: api/DevInfo
        public ResultModel Put(List<PostDevInfoJsonModel> devInfos)
        {
            if (devInfos == null) return new ResultModel { result = false, msg = "参数为空" };
            foreach (var item in devInfos)
            {
                // The existence check keys on Dev_Id, but the error message names the device by
                // Dev_Name.
                string checkSql = "select * from WADeviceInfo where Dev_ID = '" + Escape(item.Dev_Id) + "'";
                if (SQLiteHelper.SQLite.DataCount(checkSql) == 0)
                    return new ResultModel { result = false, msg = item.Dev_Name + "数据不存在" };
            }
            var sqls = new List<string>();
            foreach (var item in devInfos)
            {
                // Dev_SerialNumber is not part of this update, so PUT cannot change a device's
                // serial number; LastUpdateTime is stamped with the server's local time.
                sqls.Add("update WADeviceInfo set Dev_IP = '" + Escape(item.Dev_Ip) + "', Dev_Port = '" + Escape(item.Dev_Port) + "', Dev_Description = '" + Escape(item.Dev_Description) + "', LastUpdateTime = '" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "', Dev_Name = '" + Escape(item.Dev_Name) + "' where Dev_ID = '" + Escape(item.Dev_Id) + "';");
            }
            var errText = string.Empty;
            if (SQLiteHelper.SQLite.ExecuteNonQueryWithTransaction(sqls, out errText))
            {
                ZBAPI.ReloadAbsolute();
                return new ResultModel { result = true, msg = string.Format("修改{0}条数据", devInfos.Count) };
            }
            else
            {
                return new ResultModel { result = false, msg = errText };
            }

        }

        // DELETE: api/DevInfo
        [AllowAnonymous]
        [HttpDelete]
        public ResultModel Delete(string DevId)
        {
            if (string.IsNullOrWhiteSpace(DevId)) return new ResultModel { result = false, msg = "参数为空" };
            // The id is trimmed before both the check and the delete, so " 5 " matches the row
            // whose Dev_ID is "5".
            var checkSql = "select * from WADeviceInfo where Dev_ID = '" + Escape(DevId.Trim()) + "'";
            if (SQLiteHelper.SQLite.DataCount(checkSql) == 0)
                return new ResultModel { result = false, msg = DevId.Trim() + "数据不存在" };
            var sql = "delete from WADeviceInfo where Dev_ID = '" + Escape(DevId.Trim()) + "' ;";
            var count = SQLiteHelper.SQLite.ExecuteNonQuery(sql);
            // A zero count here means nothing was deleted even though the check found the row; no
            // reload is triggered in that case.
            if (count > 0)
            {
                ZBAPI.ReloadAbsolute();
                return new ResultModel { result = true, msg = string.Format("删除{0}条数据", count) };
            }
            else
            {
                return new ResultModel { result = false, msg = string.Format("删除{0}条数据", count) };
            }

        }

        /// <summary>
        /// Each ' becomes '' so the value fits inside a quoted SQL literal, and null stays null.
        /// </summary>
        private static string Escape(object value)
        {
            return value?.ToString().Replace("'", "''");
        }

    }
}
