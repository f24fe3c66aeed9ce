/*
 * Service facade for deleting and reading workflow process records. Both delete methods build
 * three delete expressions: the process row by Id, then its node rows and its property rows by
 * ProcId. They append any caller-supplied items from trans and pass the whole list in a single
 * MappingFacade.UpdateList call, so other work can be submitted together with the deletion.
 * GetProc reads one process row that must match both its Id and its DataId.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Workflow.ComponentModel;
using Prisavia.Erp.Utilities;
using Prisavia.Utilities;
using Prisavia.Common.Surface;
using Prisavia.Common.Domain;
using Prisavia.Ormapping;

namespace Prisavia.Engine.Domain {

    /// <summary>
    /// Of the three public methods, only DelProc is marked with OperationContract.
    /// </summary>
    [ServiceContract(Name = "FlowProc", Namespace = "Engine")]
    public class FlowProcFacade : Function {

        /// <summary>
        /// 删除流程
        /// </summary>
        /// <param name="procIds"></param>
        /// <param name="trans"></param>
        public void DelProcs(List<string> procIds, IEnumerable trans) {
            GeneralMethod.VerifyNull(new object[] { procIds, "procIds" });

            // An empty list with no extra items returns at once; with items in trans they are
            // submitted, and the deletes match nothing.
            if (procIds.Count == 0 && trans == null)
                return;

            SqlExpression syntax = Factory.Queryable<SqlExpression>();

            FlowProcEntity proc = syntax.Qry<FlowProcEntity>();
            // Each lambda refers to the entity returned by syntax.Qry for its table; the process
            // rows are matched by Id against procIds, and the node and property rows by ProcId.
            WhereExpression<FlowProcEntity> proExp = syntax.Delete<FlowProcEntity>(_ => proc).Where(_ => procIds.Contains(proc.Id));

            FlowNodeEntity node = syntax.Qry<FlowNodeEntity>();
            WhereExpression<FlowNodeEntity> nodeExp = syntax.Delete<FlowNodeEntity>(_ => node).Where(_ => procIds.Contains(node.ProcId));

            FlowPropEntity prop = syntax.Qry<FlowPropEntity>();
            WhereExpression<FlowPropEntity> propExp = syntax.Delete<FlowPropEntity>(_ => prop).Where(_ => procIds.Contains(prop.ProcId));

            // The list order is process, nodes, properties, and then the trans items in their
            // enumeration order.
            List<object> list = new List<object>() { proExp, nodeExp, propExp };
            if (trans != null) {
                foreach (var item in trans)
                    list.Add(item);
            }

            MappingFacade.UpdateList(list);
        }

        /// <summary>
        /// 删除流程
        /// </summary>
        /// <param name="procId"></param>
        /// <param name="trans"></param>
        [OperationContract(Name = "DelProc")]
        public void DelProc(string procId, IEnumerable trans) {
            GeneralMethod.VerifyNull(new object[] { procId, "procId" });

            SqlExpression syntax = Factory.Queryable<SqlExpression>();

            FlowProcEntity proc = syntax.Qry<FlowProcEntity>();
            // Equality filters on one procId replace the list membership used by DelProcs; the
            // remaining steps are the same.
            WhereExpression<FlowProcEntity> proExp = syntax.Delete<FlowProcEntity>(_ => proc).Where(_ => proc.Id == procId);

            FlowNodeEntity node = syntax.Qry<FlowNodeEntity>();
            WhereExpression<FlowNodeEntity> nodeExp = syntax.Delete<FlowNodeEntity>(_ => node).Where(_ => node.ProcId == procId);

            FlowPropEntity prop = syntax.Qry<FlowPropEntity>();
            WhereExpression<FlowPropEntity> propExp = syntax.Delete<FlowPropEntity>(_ => prop).Where(_ => prop.ProcId == procId);

            List<object> list = new List<object>() { proExp, nodeExp, propExp };
            if (trans != null) {
                foreach (var item in trans)
                    list.Add(item);
            }

            MappingFacade.UpdateList(list);
        }

        /// <summary>
        /// 获取当前的流程实例，如果没有则返回null
        /// </summary>
        /// <param name="dataId">实体ID</param>
        /// <param name="procId">流程ID</param>
        /// <returns>所选的业务实体</returns>
        public FlowProcEntity GetProc(string dataId, string procId) {
            var syntax = Factory.Queryable<SqlExpression>();
            FlowProcEntity proc = syntax.Qry<FlowProcEntity>();
            // Only the listed columns are selected, and both Id and DataId must match, so a
            // correct Id paired with another record's DataId yields null.
            var exp = syntax.Select(_ => new {
                proc.AuthorId,
                proc.DataId,
                proc.DataStepName,
                proc.EndTime,
                proc.Handler,
                proc.Id,
                proc.InstanceId,
                proc.ProcName,
                proc.StartTime,
                proc.StepName,
                proc.UpdateTime
            }).From(_ => new { proc }).Where(_ => proc.Id == procId && proc.DataId == dataId);
            List<FlowProcEntity> list = exp.GetEntities().ConvertTo<FlowProcEntity>();
            FlowProcEntity result = null;
            // If several rows match, the first one returned is kept; with none, the method returns
            // null.
            if (list.Count > 0) {
                result = list[0];
            }
            return result;
        }
    }
}
