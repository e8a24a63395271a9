/*
 * Exposes the WAServiceConfig name/value table over HTTP: GET returns every row, and PUT changes
 * the Value of rows that already exist by Name. PUT checks every Name first and only then builds
 * one update statement per item. It runs them in a single transaction so that either all or none
 * apply, and calls ZBAPI.ReloadAbsolute only after that commit succeeds.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Web.Http;
using ZB_WorkAttendanceAPI.Helper;
using ZB_WorkAttendanceAPI.Model;

namespace ZB_WorkAttendanceAPI.Controller
{
    public class ConfigController : ApiController
    {
        // GET: api/Config
        public List<WAServiceConfig> Get()
        {
            var configs = SQLiteHelper.SQLite.ExecuteQuery<WAServiceConfig>("select * from WAServiceConfig;");
            return configs;
        }

        // PUT: api/Config
        public ResultModel Put(List<WAServiceConfig> wAServices)
        {
            if (wAServices == null) return new ResultModel { result = false, msg = "参数为空" };
            // A single unknown Name rejects the whole request before anything is written, and PUT
            // never inserts new rows.
            foreach (var item in wAServices)
            {
                string checkSql = "select * from WAServiceConfig where Name = '" + Escape(item.Name) + "'";
                if (SQLiteHelper.SQLite.DataCount(checkSql) == 0)
                    return new ResultModel { result = false, msg = item.Name + "数据不存在" };
            }
            var sqls = new List<string>();
            foreach (var item in wAServices)
            {
                sqls.Add("update WAServiceConfig set Value = '" + Escape(item.Value) + "' where Name = '" + Escape(item.Name) + "';");
            }
            var errText = string.Empty;
            if (SQLiteHelper.SQLite.ExecuteNonQueryWithTransaction(sqls, out errText))
            {
                ZBAPI.ReloadAbsolute();
                return new ResultModel { result = true, msg = string.Format("修改{0}条数据", wAServices.Count) };
            }
            else
            {
                return new ResultModel { result = false, msg = errText };
            }

        }

        /// <summary>
        /// Doubles each single quote so the text can sit inside a quoted SQL literal, e.g. it's
        /// becomes it''s; a null value yields null, which concatenates as an empty string.
        /// </summary>
        private static string Escape(object value)
        {
            return value?.ToString().Replace("'", "''");
        }
    }
}
