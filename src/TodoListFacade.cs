using System;
using System.Collections.Generic;
using System.Linq;
using Prisavia.Common.Domain;
using Prisavia.Ormapping;
using Prisavia.Erp.Utilities;
using Prisavia.Common.Surface;
using System.Data;
using Prisavia.Utilities;

namespace Prisavia.Engine.Domain
{
    /// <summary>
    /// 待办门面
    /// </summary>
    [ServiceContract(Name = "TodoList", Namespace = "Engine")]
    public partial class TodoListFacade : Function
    {
        /// <summary>
        /// 获取流程步骤--wechat
        /// </summary>
        /// <param name="dataId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public Dictionary<string, DateTime> GetProcsByUsers(string dataId, string userId,
           out List<string> allProcIds, out List<string> untreatedProcIds)
        {
            var proceSteps = GetProcsByUsers(dataId, userId);
            allProcIds = proceSteps.Select(x1 => x1.Key).Distinct().ToList();
            // A value of DateTime.MinValue marks the user's latest node in that process as not yet
            // finished, so only those processes count as untreated.
            untreatedProcIds = proceSteps.Where(x1 => x1.Value == DateTime.MinValue).Select(x1 => x1.Key).Distinct().ToList();
            return proceSteps;
        }

        /// <summary>
        /// 取我的待办
        /// </summary>
        /// <returns></returns>
        [OperationContract(Name = "GetTodoList")]
        public DataTable GetStayFlow(string hosCode, string dataId, string authorId, string curStaffId,
            DateTime startTime1, DateTime startTime2, DateTime endTime1, DateTime endTime2, string isTerm, string isHandle, string procName, string author)
        {
            var para = new TodoCond();
            para.HosCode = hosCode;
            para.DataId = dataId;
            para.AuthorId = authorId;
            para.CurStaffId = curStaffId;
            para.StartTime1 = startTime1;
            para.StartTime2 = startTime2;
            para.EndTime1 = endTime1;
            para.EndTime2 = endTime2;

            // Only the exact lowercase strings "true" and "false" set the flag; any other text,
            // including "True", leaves it unset, so that filter is not applied.
            if (!string.IsNullOrEmpty(isTerm))
            {
                if (isTerm == "false")
                    para.IsTerm = false;
                else if (isTerm == "true")
                    para.IsTerm = true;
            }
            if (!string.IsNullOrEmpty(isHandle))
            {
                if (isHandle == "false")
                    para.IsHandle = false;
                else if (isHandle == "true")
                    para.IsHandle = true;
            }
            para.ProcName = procName;
            para.Author = author;
            return GetStayFlow(para);
        }

        /// <summary>
        /// 简易待办列表
        /// </summary>
        /// <returns></returns>
        public DataTable GetSimpleStayFlow(string hosCode, string staffId)
        {
            GeneralMethod.VerifyNull(hosCode, "HosCode", staffId, "StaffId");
            var querySql = Factory.Queryable<SqlExpression>();
            // The anonymous object acts as the query source in From, and its members are used in
            // the Select, Where and OrderBy lambdas that the builder reads as expressions.
            var todoEntity = new
            {
                ProcId = (string)null,
                ProcName = (string)null,
                StartTime = default(DateTime),
                EndTime = (string)null,
                HosCode = (string)null,
                Receiver = (string)null,
                NodeName = (string)null
            };
            // EndTime == null limits the list to items still open for this receiver in the given
            // hospital code.
            var condition = Factory.Where(x => todoEntity.HosCode == hosCode && todoEntity.Receiver == staffId && todoEntity.EndTime == null);
            return querySql.Select(x1 => new { todoEntity.ProcName, todoEntity.StartTime }).From(t => new { t = todoEntity }).Where(condition)
                         .OrderBy(x1 => new { todoEntity.StartTime }).GetTable();
        }

        /// <summary>
        /// 取我的文档
        /// </summary>
        /// <returns></returns>
        public DataTable GetMyDocument(string hosCode, string staffId)
        {
            GeneralMethod.VerifyNull(hosCode, "HosCode", staffId, "StaffId");
            var querySql = Factory.Queryable<SqlExpression>();
            FlowProcEntity procEntity = querySql.Qry<FlowProcEntity>();
            // Lists processes the staff member authored in the hospital code, oldest start time
            // first.
            return querySql.Select(x => new { procEntity.ProcName, procEntity.StartTime }).From(t => new { t = procEntity })
                .Where(x1 => procEntity.HosCode == hosCode && procEntity.AuthorId == staffId)
                .OrderBy(x1 => new { procEntity.StartTime }).GetTable();
        }

        /// <summary>
        /// 取我的待办：每个流程一行，按条件筛选
        /// </summary>
        public DataTable GetStayFlow(TodoCond cond)
        {
            var querySql = Factory.Queryable<SqlExpression>();
            FlowProcEntity proc = querySql.Qry<FlowProcEntity>();
            FlowNodeEntity node = querySql.Qry<FlowNodeEntity>();
            StaffEntity author = querySql.Qry<StaffEntity>();
            // The base condition joins each node to its process and each process to its author
            // staff row; every optional filter below is ANDed onto it.
            System.Linq.Expressions.Expression condition = Factory.Where(_ => node.ProcId == proc.Id && author.Id == proc.AuthorId);
            if (!string.IsNullOrEmpty(cond.HosCode))
                condition = querySql.AndAlso(condition, _ => proc.HosCode == cond.HosCode);
            if (!string.IsNullOrEmpty(cond.DataId))
                condition = querySql.AndAlso(condition, _ => proc.DataId == cond.DataId);
            if (!string.IsNullOrEmpty(cond.AuthorId))
                condition = querySql.AndAlso(condition, _ => proc.AuthorId == cond.AuthorId);
            if (!string.IsNullOrEmpty(cond.CurStaffId))
                condition = querySql.AndAlso(condition, _ => node.Receiver == cond.CurStaffId);
            // DateTime.MinValue means no bound; StartTime1 and StartTime2 give an inclusive range,
            // and either end may be left open.
            if (cond.StartTime1 != DateTime.MinValue)
                condition = querySql.AndAlso(condition, _ => proc.StartTime >= cond.StartTime1);
            if (cond.StartTime2 != DateTime.MinValue)
                condition = querySql.AndAlso(condition, _ => proc.StartTime <= cond.StartTime2);
            if (cond.EndTime1 != DateTime.MinValue)
                condition = querySql.AndAlso(condition, _ => proc.EndTime >= cond.EndTime1);
            if (cond.EndTime2 != DateTime.MinValue)
                condition = querySql.AndAlso(condition, _ => proc.EndTime <= cond.EndTime2);
            // IsTerm true keeps finished processes, false keeps unfinished ones, and unset keeps
            // both.
            if (cond.IsTerm == true)
                condition = querySql.AndAlso(condition, _ => proc.EndTime != null);
            else if (cond.IsTerm == false)
                condition = querySql.AndAlso(condition, _ => proc.EndTime == null);
            if (!string.IsNullOrEmpty(cond.ProcName))
                condition = querySql.AndAlso(condition, _ => proc.ProcName == cond.ProcName);
            if (!string.IsNullOrEmpty(cond.Author))
                condition = querySql.AndAlso(condition, _ => author.Name == cond.Author);
            // The join yields one row per node, so a process with three nodes gives three rows
            // until they are reduced below.
            DataTable dataTable = querySql.Select(_ => new
            {
                ProcId = proc.Id, proc.DataId, proc.ProcName, proc.StepName, proc.AuthorId, Author = author.Name, proc.StartTime, proc.EndTime,
                NodeId = node.Id, node.Receiver, NodeStartTime = node.StartTime, NodeEndTime = node.EndTime, node.ReadTime
            }).From(_ => new { proc, node, author }).Where(condition).OrderBy(_ => new { proc.StartTime }).GetTable();
            // ToList fixes the groups before RemoveTheSame deletes rows, so removing from
            // dataTable does not disturb the grouping being iterated.
            foreach (var rows in dataTable.AsEnumerable().GroupBy(x => x["ProcId"]).ToList())
                RemoveTheSame(dataTable, rows.ToList(), cond.IsHandle);
            return DistinctTable(dataTable, cond.IsHandle);
        }

        /// <summary>
        /// 用户在公文各流程中的最近节点完成时间，未办理的为 DateTime.MinValue
        /// </summary>
        public Dictionary<string, DateTime> GetProcsByUsers(string dataId, string userId)
        {
            var querySql = Factory.Queryable<SqlExpression>();
            FlowNodeEntity node = querySql.Qry<FlowNodeEntity>();
            // Ordering by node StartTime matters because later entries overwrite earlier ones in
            // the dictionary below.
            var nodes = querySql.Select(_ => new { node.ProcId, node.EndTime }).From(_ => new { node })
                .Where(_ => node.DataId == dataId && node.Receiver == userId).OrderBy(_ => new { node.StartTime }).GetEntities();
            Dictionary<string, DateTime> result = new Dictionary<string, DateTime>();
            foreach (var item in nodes)
                result[item.ProcId] = item.EndTime;
            return result;
        }

        /// <summary>
        /// 已结束的记录设为查看模式
        /// </summary>
        /// <param name="dataTable"></param>
        /// <param name="isHandle"></param>
        static DataTable DistinctTable(DataTable dataTable, bool? isHandle)
        {
            // The column is added without a default, so rows that match neither check below keep
            // DBNull in AccessMode.
            dataTable.Columns.Add("AccessMode");
            for (int i = dataTable.Rows.Count - 1; i > -1; i--)
            {
                DataRow row = dataTable.Rows[i];
                // Either a finished node or a finished process is enough to mark the row View.
                if (row.GetValue<DateTime>("NodeEndTime") != DateTime.MinValue)
                {
                    row["AccessMode"] = "View";
                }
                if (row.GetValue<DateTime>("EndTime") != DateTime.MinValue)
                {
                    row["AccessMode"] = "View";
                }
            }
            // Sets every remaining row's RowState to Unchanged, so the returned table reports no
            // pending edits.
            dataTable.AcceptChanges();
            return dataTable;
        }

        /// <summary>
        /// 1.去掉最开始的记录
        /// 2.去掉已经办理仍的记录
        /// </summary>
        /// <param name="dataTable"></param>
        /// <param name="rows"></param>
        private static void RemoveTheSame(DataTable dataTable, List<DataRow> rows, bool? isHandle)
        {
            if (rows.Count > 0)
            {
                // Keeps the row with the largest NodeStartTime; if several rows share that time,
                // First takes the earliest in table order. For example, node starts t1 < t2 keep
                // the t2 row.
                DataRow theRow = rows.Where(x => x.GetValue<DateTime>("NodeStartTime") == rows.Select(x1 => x1.GetValue<DateTime>("NodeStartTime")).Max()).First();
                // MinValue means the kept step is still unhandled.
                DateTime nodeEndTime = theRow.GetValue<DateTime>("NodeEndTime");

                //除掉其他的记录
                foreach (DataRow row in rows)
                {
                    // Rows are compared by reference, so only the chosen row survives, even if
                    // another row holds equal values.
                    if (row != theRow)
                        dataTable.Rows.Remove(row);
                }

                //已办理再出去
                if (nodeEndTime == DateTime.MinValue && isHandle == true ||
                   nodeEndTime != DateTime.MinValue && isHandle == false)
                {
                    // With isHandle true, processes whose newest node is still open are dropped.
                    // With false, those already handled are dropped, and with null both are kept.
                    dataTable.Rows.Remove(theRow);
                }
            }
        }

    }
}
