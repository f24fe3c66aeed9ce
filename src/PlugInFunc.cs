/*
 * Serves as the base for workflow plug-in functions by wrapping one flow message and exposing its
 * element data tree, engine environment, current step and operator details. The Msg property must
 * be assigned before any other member is used, because every accessor reads through it. The
 * element helpers search that tree depth-first by property name. InvokeFunc resolves another
 * plug-in type for the operator's hospital, gives it the same message and calls a method on it.
 * The query helpers return database results as a DataTable, or return a position level, falling
 * back to 1000 when no row matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisavia.Workflow;
using Prisavia.Ormapping;
using Prisavia.Utilities;
using Prisavia.Erp.HumanResources;


namespace Prisavia.Engine.Domain
{
    /// <summary>插件函数基类 </summary>
    public class PlugInFunc
    {
        #region 属性
        /// <summary>消息体</summary>
        Prisavia.Workflow.FlowMsg _msg;
        /// <summary>消息体</summary>
        public Prisavia.Workflow.FlowMsg Msg 
        {
            get 
            {
                return _msg;
            }
            set 
            {
                _msg = value;
            }
        }

        /// <summary> 元数据 </summary>
        protected EleData Data
        {
            // Each accessor reads the current message at call time, so assigning a new Msg changes
            // what all of them return.
            get { return _msg.Data; }
        }

        /// <summary> 引擎环境变量 </summary>
        protected FlowEnviron Environ
        {
            get { return _msg.Environ; }
        }

        /// <summary> 步骤信息 </summary>
        protected FlowStep Step
        {
            get { return _msg.Step; }
        }


        /// <summary>操作人员信息</summary>
        protected StaffEntity Staff 
        {
            // The operator-related properties below all come from the environment, so they
            // describe whoever the engine recorded for this message.
            get { return this.Environ.Staff; }
        }

        /// <summary>操作人员部门区划代码(部门区划表)</summary>
        protected string DeptCode
        { 
            get { return Environ.DeptCode; }
        }
        /// <summary>操作人员部门管理表ID(部门管理表)</summary>
        protected string DeptId
        { 
            get { return Environ.DeptId; }
        }

        /// <summary>操作人员部门名称(部门区划表)</summary>
        protected string DeptName
        { 
            get { return Environ.DeptName; }
        }

        /// <summary>操作人员医院代码</summary>
        protected string HosCode
        {
            get { return Environ.HosCode; }
        }
        /// <summary>操作人员角色代码(角色管理表)</summary>
        protected string RoleCode
        { 
            get { return Environ.RoleCode; }
        }

        /// <summary>操作人员角色ID(角色管理表)</summary>
        protected string RoleId
        { 
            get { return Environ.RoleId; }
        }

        /// <summary>操作人员角色名称(角色管理表)</summary>
        protected string RoleName
        { 
            get { return Environ.RoleName; }
        }

        /// <summary>操作人员工作证号(人员工作证表)</summary>
        protected string StaffCode
        {
            get { return Environ.StaffCode; }
        }

        /// <summary>操作人员ID</summary>
        protected string StaffId
        { 
            get { return Environ.StaffId; }
        }

        /// <summary>操作人员名称</summary>
        protected string StaffName
        { 
            get { return Environ.StaffName; }
        }
        #endregion
        #region 元数据操作

        public bool ContainsProp(string propName)
        {
            // The check stops the recursion from starting on an empty tree, because
            // RecursiveGetData dereferences its argument straight away.
            if (Data == null) throw new ArgumentException("Data数据不能为空！");
            EleData result = RecursiveGetData(Data, propName);
            return result != null;
        }

        public EleData GetProp(string propName)
        {
            if (Data == null) throw new ArgumentException("Data数据不能为空！");
            return RecursiveGetData(Data, propName);
        }

        public Object GetPropValue(string propName)
        {
            if (Data == null) throw new ArgumentException("Data数据不能为空！");
            EleData data = RecursiveGetData(Data, propName);
            return data == null ? null : data.Value;
        }

        /// <summary>
        /// If no node matches, nothing is updated and no error is raised. Only the first match
        /// found by the search is changed.
        /// </summary>
        public void SetPropValue(string propName, object value)
        {
            if (Data == null) throw new ArgumentException("Data数据不能为空！");
            EleData data = RecursiveGetData(Data, propName);
            if (data != null) data.Value = value;
        }

        /// <summary>
        /// Searches depth-first in pre-order, testing the node itself before its children, and
        /// returns the first match. For example, with root children B (which holds a C) and C, the
        /// C under B is returned because B's subtree is searched first.
        /// </summary>
        private static EleData RecursiveGetData(EleData data, string propName)
        {
            if (data.DataPropName == propName)
            {
                return data;
            }
            else
            {
                EleData result = null;
                foreach (EleData child in data.Children)
                {
                    // The first non-null result ends the loop, so later duplicates of the same
                    // name are never reached.
                    result = RecursiveGetData(child, propName);
                    if (result != null)
                        break;
                }
                return result;
            }
        }

        #endregion

        #region 插件调用
        /// <summary>
        /// 调用插件
        /// </summary>
        /// <param name="funcName">插件名称</param>
        /// <param name="parameters">参数列表</param>
        /// <returns>插件函数返回值</returns>
        public Object InvokeFunc(string funcName, params Object[] parameters)
        {
            Object result = null;
            // A null or empty name returns null without any lookup.
            if (!string.IsNullOrEmpty(funcName))
            {
                // The plug-in type is looked up by the operator's hospital code together with the
                // function name.
                Type type = FlowFuncFacade.GetDynamicFuncType(this.HosCode, funcName);
                PlugInFunc plugFunc = Activator.CreateInstance(type) as PlugInFunc;
                // The new instance shares this message, so it sees the same data tree and
                // environment, and changes it makes to the data are visible to the caller.
                plugFunc.Msg = this.Msg;
                // The first method that reflection lists for the type is called with the caller's
                // arguments passed through unchanged, so those arguments must match that method's
                // signature.
                result = type.GetMethods()[0].Invoke(plugFunc, parameters);
            }
            return result;
        }

        /// <summary>
        /// 查询sql,返回查询结果
        /// </summary>
        /// <param name="sql">查询sql</param>
        /// <returns>返回查询结果</returns>
        public System.Data.DataTable GetDbvalue(string sql)
        {
            // An empty parameter dictionary is passed, so the SQL text must be complete on its
            // own.
            ExpressTable et = Prisavia.Ormapping.MappingFacade.QueryExpressTable(sql, new Dictionary<string, object>());
            System.Data.DataTable table = new System.Data.DataTable();
            foreach (SimpleObjectPair<string, Type> t in et.Columns) 
            {
                // Columns are built from name/type pairs in order, and each row array added below
                // is matched to them by position.
                table.Columns.Add(t.FirstObject, t.SecondObject);
            }
            // BeginLoadData suspends notifications, index maintenance and constraints while the
            // rows are added, and EndLoadData restores them.
            table.BeginLoadData();
            foreach (object[] ts in et.Rows) 
            {
                table.Rows.Add(ts);
            }
            table.EndLoadData();
            // AcceptChanges marks every row as Unchanged, so the table reads as freshly loaded
            // rather than as pending inserts.
            table.AcceptChanges();
            return table;
        }

        /// <summary>
        /// 获取人员职务级别
        /// </summary>
        /// <param name="staffid">人员ID</param>
        /// <returns>人员职务级别</returns>
        public decimal GetPositLevel(string staffid)
        {
            SqlExpression sqlExpress = Factory.Queryable<SqlExpression>();
            StaffEntity qStaffEntity = sqlExpress.Qry<StaffEntity>();
            PositLevelEntity qPositLevelEntity = sqlExpress.Qry<PositLevelEntity>();
            // Joins staff to position level on hospital code and position ID, then filters by the
            // given staff ID.
            var wExpress = sqlExpress.Select(_ => new { qPositLevelEntity.PositLevel })
                .From(_ => new { qStaffEntity, qPositLevelEntity })
                .Where(_ => qStaffEntity.HosCode == qPositLevelEntity.HosCode && qStaffEntity.EmpPositId == qPositLevelEntity.PositId && qStaffEntity.Id == staffid);
            System.Data.DataTable temp = wExpress.GetTable();
            // 1000 is returned when the staff member has no matching level row.
            if (temp.Rows.Count == 0) { return 1000; }
            else
            {
                // Only the first row's first column is used, converted through its string form.
                // For example, a stored 3 becomes "3" and then 3m.
                return Convert.ToDecimal(temp.Rows[0][0].ToString());
            }
        }

        /// <summary>
        /// 通过职务ID获取职务级别
        /// </summary>
        /// <param name="postid">职务ID</param>
        /// <returns>人员职务级别</returns>
        public decimal GetPositLevelByPostid(string postid)
        {
            SqlExpression sqlExpress = Factory.Queryable<SqlExpression>();
            PositLevelEntity qPositLevelEntity = sqlExpress.Qry<PositLevelEntity>();
            var wExpress = sqlExpress.Select(_ => new { qPositLevelEntity.PositLevel })
                .From(_ => new { qPositLevelEntity })
                .Where(_ => qPositLevelEntity.HosCode == HosCode && qPositLevelEntity.PositId == postid);
            System.Data.DataTable temp = wExpress.GetTable();
            if (temp.Rows.Count == 0) { return 1000; }
            else
            {
                return Convert.ToDecimal(temp.Rows[0][0].ToString());
            }
        }

        /// <summary>
        /// 根据职务名称获取职务级别
        /// </summary>
        /// <param name="positName">职务名称</param>
        /// <returns>职务级别</returns>
        public decimal GetChiefPositLevel(string positName)
        {
            SqlExpression sqlExpress = Factory.Queryable<SqlExpression>();
            EmpPositEntity qEmpPositEntity = sqlExpress.Qry<EmpPositEntity>();
            PositLevelEntity qPositLevelEntity = sqlExpress.Qry<PositLevelEntity>();
            var wExpress = sqlExpress.Select(_ => new { qPositLevelEntity.PositLevel })
                .From(_ => new { qEmpPositEntity, qPositLevelEntity })
                .Where(_ => qEmpPositEntity.HosCode == qPositLevelEntity.HosCode && qEmpPositEntity.Id == qPositLevelEntity.PositId && qEmpPositEntity.EmpPosit == positName.Trim());
            System.Data.DataTable temp = wExpress.GetTable();
            if (temp.Rows.Count == 0) { return 1000; }
            else
            {
                return Convert.ToDecimal(temp.Rows[0][0].ToString());
            }
        }
        #endregion

        #region 解决方案相关操作
        /// <summary>
        /// 根据节点名称获取节点数据
        /// </summary>
        /// <param name="groupName">节点名称</param>
        /// <returns>节点数据</returns>
        public EleData GetEleDataByGroupName(string groupName)
        {
            // 第一级节点
            if (Data == null) throw new ArgumentException("Data数据不能为空！");
            // Only first-level children are examined. They are matched on EleName, not
            // DataPropName, and must also have a Value that converts to true. A null Value
            // converts to false, so that child is excluded.
            List<EleData> eleGroup = Data.Children.Where(x => x.EleName == groupName && Convert.ToBoolean(x.Value)).ToList<EleData>();
            // When several children qualify, the first in child order is returned.
            if (eleGroup.Count > 0) return eleGroup[0];
            else return null;
        }

        /// <summary>
        /// 下一步步骤是否是结束节点
        /// </summary>
        /// <returns>下一步步骤是否是结束节点</returns>
        public bool NextStepIsEnd()
        {
            // Finds the defined next step whose name equals the chosen NextStep. The result is
            // true as soon as a step with that name is marked as an end node.
            foreach (TokenNode tn in Step.DefineNextSteps)
            {
                if (tn.Name == Step.NextStep)
                {
                    if (tn.IsEnd)
                        return true;
                }
            }
            return false;
        }

        #endregion
    }
}
