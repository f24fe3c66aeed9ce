/*
 * Looks up staff, user groups, departments and roles for one HosCode, for service callers and for
 * workflow user picking. Two query styles are used. Raw SQL with "{n}" placeholders goes through
 * MappingFacade.QueryExpressTable, and its ExpressTable result is rebuilt into a DataTable by
 * ExpressToDataTable. SqlExpression builders are turned into entity lists with ConvertTo. The
 * list-returning lookups throw when hosCode is null or empty, and they return null rather than an
 * empty list when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Linq.Expressions;

using Prisavia.Common.Surface;
using Prisavia.Common.Domain;
using Prisavia.Workflow;
using Prisavia.Utilities;
using Prisavia.Ormapping;
using Prisavia.His.Utilities;

namespace Prisavia.Engine.Domain
{
    [ServiceContract(Name = "PickUsers", Namespace = "Engine")]
    public class PickUsersFacade : Function
    {
        public DataTable GetUsers(PickedUsers pickedUsers)
        {
            // Hands the whole selection to FlowData; DoGetUsers below is not called from here.
            return FlowData.GetDefineUserTable(pickedUsers); 
        }
        /// <summary>
        /// 按选人方式取单位内的人员：指定人员、部门的人员或角色的人员，结果含 Id 列
        /// </summary>
        public DataTable DoGetUsers(PickedUsers pickedUsers)
        {
            // Any Type other than Dept or Role falls through to matching staff ids, so the chosen
            // id list must be non-null or ToArray fails.
            List<string> ids = pickedUsers.UserIds;
            string column = "HspStaffId";
            if (pickedUsers.Type == PickedUsersType.Dept)
            {
                ids = pickedUsers.DeptIds;
                column = "DeptId";
            }
            else if (pickedUsers.Type == PickedUsersType.Role)
            {
                ids = pickedUsers.RoleIds;
                column = "RoleId";
            }
            // Only the fixed column literals are concatenated into the SQL; HosCode and the id
            // array go in as placeholder values, and ANY matches a row whose column equals any
            // array element, e.g. DeptIds ["D1","D2"] returns staff in either department.
            string sql = "SELECT HspStaffId AS \"Id\", Name AS \"Name\" FROM gdaphp.HspStaff WHERE HosCode = {0} AND " + column
                + " = ANY({1}) ORDER BY OrderNum";
            return this.ExpressToDataTable(this.MappingFacade.QueryExpressTable(sql, new Dictionary<string, object>
            {
                { "{0}", pickedUsers.HosCode },
                { "{1}", ids.ToArray() }
            }));
        }

        private DataTable ExpressToDataTable(ExpressTable express)
        {
            DataTable table = new DataTable();
            foreach (var column in express.Columns)
            {
                // FirstObject is used as the column name and SecondObject as the column type, so
                // each row's object array must follow the same column order.
                table.Columns.Add(column.FirstObject, column.SecondObject);
            }
            // Loading between BeginLoadData and EndLoadData suspends notifications, index upkeep
            // and constraint checks until all rows are in.
            table.BeginLoadData();
            foreach (object[] row in express.Rows)
            {
                table.Rows.Add(row);
            }
            table.EndLoadData();
            table.RemotingFormat = SerializationFormat.Binary;
            // Marks every loaded row Unchanged, so callers do not see the rows as pending
            // additions.
            table.AcceptChanges();
            return table;
        }
        public HspStaffEntity GetUserName(string userId)
        {
            SqlExpression qe = Factory.Queryable<SqlExpression>();
            var staffEntity = qe.Qry<HspStaffEntity>();
            // Only Name is selected, so the returned entity carries just the name, not the other
            // fields.
            var express = qe.Select(_ => new { staffEntity.Name })
                .From(_ => new { staffEntity })
                .Where(_ => staffEntity.Id == userId);
            HspStaffEntity staff = null;
            List<HspStaffEntity> staffList = express.GetEntities().ConvertTo<HspStaffEntity>();
            // Returns the first match, or null when no staff has that id.
            if (staffList.Count > 0)
                staff = staffList[0];
            return staff;
        }
        [OperationContract(Name = "GetAllUsers")]
        public List<HspStaffEntity> GetAllUsers(string hosCode)
        {
            SqlExpression qe = Factory.Queryable<SqlExpression>();
            var staff = qe.Qry<HspStaffEntity>();
            // Starts from an empty condition and ANDs the HosCode filter onto it; the else branch
            // throws before any query runs.
            Expression expression = Factory.Where();
            if (!string.IsNullOrEmpty(hosCode))
                expression = qe.AndAlso(expression, _ => staff.HosCode == hosCode);
            else
            {
                throw new Exception("单位编号丢失");
            }
            var express = qe.Select(_ => new { staff.Name, staff.Id })
                .From(_ => new { staff })
                .Where(expression)
                .OrderBy(_ => new { staff.OrderNum });
            List<HspStaffEntity> staffList = null;
            var convertedList = express.GetEntities().ConvertTo<HspStaffEntity>();
            // An empty result stays null, so callers must check for null rather than for Count ==
            // 0.
            if (convertedList.Count > 0)
                staffList = convertedList;
            return staffList;
        }
        [OperationContract(Name = "GetAllUserGroups")]
        public DataTable GetAllUserGroups(string hosCode)
        {
            // Unlike the entity lookups, hosCode is checked through GeneralMethod.VerifyNull and
            // the result is a DataTable built by ExpressToDataTable.
            GeneralMethod.VerifyNull(hosCode, "hosCode");
            string sql = "SELECT UserGroupId,Code,Name FROM gdaphp.UserGroup a where a.HosCode = {0}";
            return this.ExpressToDataTable(this.MappingFacade.QueryExpressTable(sql, new Dictionary<string, object> 
            { 
                { "{0}", hosCode }
            }));
        }
        [OperationContract(Name = "GetAllDept")]
        public List<HspDepartmentEntity> GetAllDept(string hosCode)
        {
            SqlExpression qe = Factory.Queryable<SqlExpression>();
            var dept = qe.Qry<HspDepartmentEntity>();
            Expression expression = Factory.Where();
            if (!string.IsNullOrEmpty(hosCode))
                expression = qe.AndAlso(expression, _ => dept.HosCode == hosCode);
            else
            {
                throw new Exception("单位编号丢失");
            }
            // Only Name and Id are filled on each department entity.
            var express = qe.Select(_ => new { dept.Name, dept.Id })
                .From(_ => new { dept })
                .Where(expression);
            List<HspDepartmentEntity> deptList = null;
            var convertedList = express.GetEntities().ConvertTo<HspDepartmentEntity>();
            if (convertedList.Count > 0)
                deptList = convertedList;
            return deptList;
        }
        [OperationContract(Name = "GetAllRole")]
        public List<HspRoleEntity> GetAllRole(string hosCode)
        {
            SqlExpression qe = Factory.Queryable<SqlExpression>();
            var role = qe.Qry<HspRoleEntity>();
            Expression expression = Factory.Where();
            if (!string.IsNullOrEmpty(hosCode))
                expression = qe.AndAlso(expression, _ => role.HosCode == hosCode);
            else
            {
                throw new Exception("单位编号丢失");
            }
            // Only Name and Id are filled on each role entity; as with departments and users, no
            // match yields null.
            var express = qe.Select(_ => new { role.Name, role.Id })
                .From(_ => new { role })
                .Where(expression);
            List<HspRoleEntity> roleList = null;
            var convertedList = express.GetEntities().ConvertTo<HspRoleEntity>();
            if (convertedList.Count > 0)
                roleList = convertedList;
            return roleList;
        }
    }
}
