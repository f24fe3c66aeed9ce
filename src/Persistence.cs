/*
 * Reads the "SqlMap.config" application setting once, in the constructor, to pick a database kind,
 * and keeps it in one private field. The instance methods pass that kind to private static
 * helpers, which turn it into a concrete connection (SqlConnection for MsSql, OracleConnection for
 * Oracle) or a parameter prefix ("@" or ":"). Static helpers join parameter names into
 * comma-separated lists, with or without that prefix. Another helper builds a parameter through a
 * command's own factory. A MySql setting gets past the constructor and yields "@" as its prefix,
 * but asking for a connection then throws.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.OracleClient;
using System.Data.SqlClient;
using Prisavia.Ormapping;

namespace Prisavia.Engine.Domain
{
    /// <summary>
    /// 数据库类型的设置
    /// </summary>
    public class Persistence
    {
        /// <summary>
        /// Set only by the constructor; nothing in this class changes it afterward.
        /// </summary>
        DataBaseType _databaseType;
        /// <summary>
        /// 此构造函数获取数据库类型.
        /// </summary>
        public Persistence()
        {
            // A missing setting becomes "" so the Contains checks below never see null and fall
            // through to the exception.
            string sqlMapConfig = System.Configuration.ConfigurationManager.AppSettings["SqlMap.config"] ?? "";

            // Matching is a case-sensitive substring test in the order Oracle, MsSql, MySql, so a
            // value containing both "Oracle" and "MsSql" selects Oracle.
            if (sqlMapConfig.Contains("Oracle"))
            {
               this._databaseType = DataBaseType.Oracle;
            }
            else if (sqlMapConfig.Contains("MsSql"))
            {
               this._databaseType = DataBaseType.MsSql;
            }
            else if (sqlMapConfig.Contains("MySql"))
            {
                this._databaseType = DataBaseType.MySql;
            }
            else
            {
                // Also thrown when the setting exists but contains none of the three names.
                throw new ArgumentNullException("SqlMap.config还没有配置！");
            }
        }

        /// <summary>
        /// 返回当前数据库的连接对象 ora ms mysql
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <returns></returns>
        public IDbConnection GetConnection(string connectionString)
        {
            // Each call creates a new connection that has not been opened; the caller opens and
            // disposes it.
            return GetConnection(this._databaseType, connectionString);
        }

        #region --> 获取参数的名称
        /// <summary>
        /// 获取参数的名称.
        /// </summary>
        /// <returns></returns>
        public string GetParameterPrefix()
        {
            return GetParameterPrefix(this._databaseType);
        }

        /// <summary>
        /// 包装参数
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static string WrapParameter(List<string> list)
        {
            string returnstring = "";

            // Example: ["a","b","c"] gives "a,b,c" with no spaces, and an empty list gives "".
            for (int i = 0; i < list.Count; i++)
            {
                returnstring += list[i];
                
                // Adds the comma only between items, never after the last one.
                if (i < (list.Count - 1))
                {
                    returnstring += ",";
                }
            }

            return returnstring;
        }

        /// <summary>
        /// 通过命令对象创建一个参数
        /// </summary>
        /// <param name="command"></param>
        /// <param name="parameterName"></param>
        /// <param name="dbtype"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static IDbDataParameter CreateParameter(IDbCommand command, string parameterName, DbType dbtype, object value)
        {
            // The command's own factory makes the parameter match the command's provider, whatever
            // _databaseType holds. The parameter is not added to command.Parameters, so the caller
            // must add it.
            IDbDataParameter parameter = command.CreateParameter();
            parameter.ParameterName = parameterName;
            parameter.DbType = dbtype;
            parameter.Value = value;
            return parameter;
        }

        /// <summary>
        /// 包装带前缀的参数名称.
        /// </summary>
        /// <returns>目前支持3种数据库格式</returns>
        public static string WrapParameterPrefix(Persistence ps, List<string> list)
        {
            string returnstring = "";

            for (int i = 0; i < list.Count; i++)
            {
                // Example: on an Oracle instance, ["id","name"] gives ":id,:name". The prefix is
                // looked up again for each item through the instance.
                returnstring += ps.GetParameterPrefix() + list[i];

                if (i < (list.Count - 1))
                {
                    returnstring += ",";
                }
            }

            return returnstring;
        }

        /// <summary>
        /// 获取参数的名称.
        /// </summary>
        /// <returns></returns>
        private static string GetParameterPrefix(DataBaseType databaseType)
        {
            // The "@" default is never what gets returned unchanged, because each branch below
            // either assigns a value or throws.
            string returnvalue = "@";
            if (databaseType == DataBaseType.MsSql)
            {
                returnvalue = "@";
            }
            else if (databaseType == DataBaseType.Oracle)
            {
                // Oracle names bind variables with a colon instead of "@".
                returnvalue = ":";
            }
            else if (databaseType == DataBaseType.MySql)
            {
                returnvalue = "@";
            }
            else
            {
                throw new ArgumentNullException("当前只支持三种数据库！");
            }

            return returnvalue;
        }

        /// <summary>
        /// 创建当前数据库类型的参数实例
        /// </summary>
        /// <returns></returns>
        private static IDbDataParameter GetDbDataParameter(DataBaseType databaseType)
        {
            // Returns a provider-specific parameter that is not attached to any command.
            IDbDataParameter returnvalue = null;

            if (databaseType == DataBaseType.MsSql)
            {
                returnvalue = new SqlParameter();
            }
            else if (databaseType == DataBaseType.Oracle)
            {
                returnvalue = new OracleParameter();
            }
            else if (databaseType == DataBaseType.MySql)
            {
                throw new ArgumentNullException("当前不支持Mysql数据库！");
            }
            else
            {
                throw new ArgumentNullException("当前只支持三种数据库！");
            }

            return returnvalue;
        }

        /// <summary>
        /// 获取数据库连接.
        /// 返回当前数据库对象 ora ms mysql
        /// </summary>
        /// <param name="databaseType">The database type.</param>
        /// <param name="connectionString">The connection string.</param>
        /// <returns></returns>
        private static IDbConnection GetConnection(DataBaseType databaseType, string connectionString)
        {
            IDbConnection returnvalue = null;

            // The branch order and the exceptions match GetDbDataParameter, so both helpers accept
            // the same database kinds.
            if (databaseType == DataBaseType.MsSql)
            {
                returnvalue = new SqlConnection(connectionString);
            }
            else if (databaseType == DataBaseType.Oracle)
            {
                returnvalue = new OracleConnection(connectionString);
            }
            else if (databaseType == DataBaseType.MySql)
            {
                throw new ArgumentNullException("当前不支持Mysql数据库！");
            }
            else
            {
                throw new ArgumentNullException("当前只支持三种数据库！");
            }

            return returnvalue;
        }

        #endregion
    }
}
