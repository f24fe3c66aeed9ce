/*
 * Keeps the workflow node rows (FlowNodeEntity) for one business document's process, which are
 * keyed by HosCode, DataId and ProcId from the FlowEnviron given to the constructor. Each row
 * links a send step to a receive step for one receiver and carries start, end and read times. The
 * read methods load these rows, mostly ordered by StartTime, to find the current, previous or
 * rollback step. Step names may carry a "$n" repeat suffix, which ClearRemark strips and
 * GetStepName increments. Only UpdateReadTime writes directly; RollbackStep, GetFinalNodes,
 * CreateNodes and EndAllNodes return lists of objects for the caller to persist.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Prisavia.Ormapping;
using Prisavia.Common.Domain;
using Prisavia.Utilities;

namespace Prisavia.Engine.Domain {
    public class StepNode : Prisavia.Workflow.IStepNameProvider {
        /// <summary>
        /// Separates a base step name from its repeat number, as in "Audit$2". Everything from the
        /// first occurrence of this mark onward counts as the suffix.
        /// </summary>
        private const string RepeatStepMark = "$";

        /// <summary>
        /// Supplies HosCode, DataId, ProcId, StaffId and NodeId to every public method. The
        /// constructor does not check it, so missing values are caught by each method's own
        /// VerifyNull or empty check.
        /// </summary>
        private Prisavia.Workflow.FlowEnviron _environ;

        public StepNode(Prisavia.Workflow.FlowEnviron environ) {
            _environ = environ;
        }

        /// <summary>
        /// Cuts the name at the first "$", so "Audit$2" gives "Audit" and a name without the mark
        /// comes back unchanged. A null name throws, because Contains is called on it.
        /// </summary>
        public static string ClearRemark(string stepName) {
            if (stepName.Contains(RepeatStepMark))
                stepName = stepName.Substring(0, stepName.IndexOf(RepeatStepMark));
            return stepName;
        }

        /// <summary>
        /// 回滚步骤,返回需保存的实体列表
        /// </summary>
        /// <param name="stepName"></param>
        /// <returns></returns>
        public List<object> RollbackStep(string stepName) {
            // Both step comparisons below use exact names, so "Audit" does not match rows for
            // "Audit$1".
            GeneralMethod.VerifyNull(_environ.HosCode, "HosCode", _environ.DataId, "DataId", _environ.ProcId, "ProcId");

            var qry = Factory.Queryable<SqlExpression>();
            var a = qry.Qry<FlowNodeEntity>();
            var where = qry.Select(_ => new { a.Id, a.SendStepName, a.ReceiveStepName })
                .From(_ => new { a })
                .Where(_ => a.HosCode.EqualsHosCode(_environ.HosCode)
                    && a.DataId == _environ.DataId
                    && a.ProcId == _environ.ProcId);
            var entities = where.GetEntities();
            var entitysSaved = new List<object>();
            foreach (var flowNodeEntity in entities) {
                // Nodes sent from the step are collected by Id for deletion, nodes received at it
                // for reopening. Nodes not tied to the step are left out.
                if (flowNodeEntity.SendStepName == stepName) {
                    // Only Id and the delete mode are set, so the caller's save removes the row by
                    // key.
                    var entity = new FlowNodeEntity { Id = flowNodeEntity.Id };
                    entity.HitTestClip.ProcessMode = ProcessMode.Delete;
                    entitysSaved.Add(entity);
                } else if (flowNodeEntity.ReceiveStepName == stepName) {
                    var entity = new FlowNodeEntity { Id = flowNodeEntity.Id };
                    entity.EndTime = DateTime.MaxValue;
                    // EndTime ends up as DateTime.MinValue, the value that GetFinalNodes and the
                    // node-closing helpers treat as an open node.
                    entity.EndTime = DateTime.MinValue;
                    entitysSaved.Add(entity);
                }
            }
            return entitysSaved;
        }

        /// <summary>
        /// 更新阅读时间
        /// </summary>
        public void UpdateReadTime() {
            // Returns silently instead of throwing when any key is missing, so calling it without
            // a current node does nothing.
            if (string.IsNullOrEmpty(_environ.HosCode) || string.IsNullOrEmpty(_environ.DataId) || string.IsNullOrEmpty(_environ.ProcId) || string.IsNullOrEmpty(_environ.NodeId)) return;

            FlowNodeEntity flowNodeEntity = new FlowNodeEntity();
            flowNodeEntity.Id = _environ.NodeId;
            flowNodeEntity.HosCode = _environ.HosCode;
            flowNodeEntity.ReadTime = GeneralMethod.CurrentSysDateTime;
            // The entity carries only Id, HosCode and ReadTime, so the update is limited to those
            // fields as the mapping layer handles them.
            MappingFacade.UpdateList(new object[] { flowNodeEntity });
        }

        /// <summary>
        /// 判断当前业务单据是否正在跑该流程
        /// </summary>
        /// <returns></returns>
        public bool IsInProc() {
            // StaffId is also required because the check is per receiver.
            GeneralMethod.VerifyNull(_environ.HosCode, "HosCode", _environ.DataId, "DataId", _environ.ProcId, "ProcId", _environ.StaffId, "StaffId");

            var qry = Factory.Queryable<SqlExpression>();
            var a = qry.Qry<FlowNodeEntity>();
            var where = qry.Select(_ => new { a.Id })
                .From(_ => new { a })
                .Where(_ =>
                    a.HosCode.EqualsHosCode(_environ.HosCode)
                    && a.DataId == _environ.DataId
                    && a.ProcId == _environ.ProcId
                    && a.Receiver == _environ.StaffId);
            // True if any row for this document and process was received by the current staff
            // member, whether or not that row has ended.
            return where.GetEntities().Count > 0;
        }

        /// <summary>
        /// 获取当前步骤列表
        /// </summary>
        /// <returns></returns>
        public List<FlowNodeEntity> GetCurStep() {
            // Passing true selects the latest step, not the one before it.
            return GetLastStep(true);
        }

        /// <summary>
        /// 获取回退步骤列表
        /// </summary>
        /// <param name="curStepName">当前步骤</param>
        /// <param name="isTerminate"></param>
        /// <returns></returns>
        public List<FlowNodeEntity> GetBackStep(string curStepName, bool isTerminate) {
            // isTerminate does not change the result below.
            GeneralMethod.VerifyNull(_environ.HosCode, "HosCode", _environ.DataId, "DataId", _environ.ProcId, "ProcId");
            var qry = Factory.Queryable<SqlExpression>();
            var a = qry.Qry<FlowNodeEntity>();
            var orderBy = qry.Select(_ => new { a.SendStepName, a.ReceiveStepName, a.Receiver })
                .From(_ => new { a })
                .Where(_ => a.HosCode.EqualsHosCode(_environ.HosCode)
                    && a.DataId == _environ.DataId
                    && a.ProcId == _environ.ProcId)
                .OrderBy(_ => new { a.StartTime });
            // Rows come back in StartTime order, and the reverse scan below depends on that order.
            List<FlowNodeEntity> entities = orderBy.GetEntities().ConvertTo<FlowNodeEntity>();
            // Stays null when there are no rows, so callers get null rather than an empty list.
            List<FlowNodeEntity> entitiesBack = null;
            if (entities.Count > 0) {
                string _lastStepName = "";
                if (entities.Count == 1)
                    throw new CustomException("只处理了一个步骤，没有回退步骤！");
                // Takes the sender of the latest node, in StartTime order, whose receive step
                // matches curStepName once its suffix is removed.
                foreach (FlowNodeEntity _entity in Enumerable.Reverse(entities))
                    if (ClearRemark(_entity.ReceiveStepName) == curStepName) {
                        _lastStepName = _entity.SendStepName;
                        break;
                    }
                // An empty sender also ends up here, for example when the matched row is a start
                // node whose SendStepName is "".
                if (string.IsNullOrEmpty(_lastStepName))
                    throw new CustomException("找不到当前步骤为" + curStepName + "的信息！");
                // The sender name is matched exactly against receive names. If the latest row is
                // B→C$1 and curStepName is "C", the result is every row that received exactly "B".
                entitiesBack = entities.Where(_ => _.ReceiveStepName == _lastStepName).ToList();
                foreach (FlowNodeEntity _entity in entitiesBack) {
                    // Suffixes are stripped only after the matching, so callers see base names.
                    _entity.ReceiveStepName = ClearRemark(_entity.ReceiveStepName);
                }
            }
            return entitiesBack;
        }

        /// <summary>
        /// 获取最近步骤列表
        /// </summary>
        /// <param name="isTerminate">是否终止取到步骤</param>
        /// <returns></returns>
        public List<FlowNodeEntity> GetLastStep(bool isTerminate) {
            GeneralMethod.VerifyNull(_environ.HosCode, "HosCode", _environ.DataId, "DataId", _environ.ProcId, "ProcId");
            var qry = Factory.Queryable<SqlExpression>();
            var a = qry.Qry<FlowNodeEntity>();
            var orderBy = qry.Select(_ => new { a.ReceiveStepName, a.Receiver })
                .From(_ => new { a })
                .Where(_ => a.HosCode.EqualsHosCode(_environ.HosCode)
                    && a.DataId == _environ.DataId
                    && a.ProcId == _environ.ProcId)
                .OrderBy(_ => new { a.StartTime, a.EndTime });
            // Only ReceiveStepName and Receiver are selected, so the returned entities carry just
            // those two values.
            List<FlowNodeEntity> entities = orderBy.GetEntities().ConvertTo<FlowNodeEntity>();
            List<FlowNodeEntity> lastEntities = null;
            if (entities.Count > 0) {
                // Rows are ordered by StartTime, then EndTime. The last row is the current step,
                // and the last row of another step before it is the previous one, since the
                // current step can have several receivers.
                var _index = entities.Count - 1;
                if (isTerminate == false) {
                    // With no row of an earlier step, as with one row, the call fails instead of
                    // indexing at -1.
                    _index = entities.FindLastIndex(_ => _.ReceiveStepName != entities[entities.Count - 1].ReceiveStepName);
                    if (_index < 0)
                        throw new CustomException("只处理了一个步骤，没有最近步骤！");
                }
                var _lastStepName = entities[_index].ReceiveStepName;
                // Selects every row with that exact name, not only the adjacent ones, so an
                // earlier visit to the same step is included too.
                lastEntities = entities.Where(_ => _.ReceiveStepName == _lastStepName).ToList();
                foreach (FlowNodeEntity _entity in lastEntities) {
                    // Same stripping as ClearRemark, applied in place to the returned entities.
                    if (_entity.ReceiveStepName.Contains(RepeatStepMark))
                        _entity.ReceiveStepName = _entity.ReceiveStepName.Substring(0, _entity.ReceiveStepName.IndexOf(RepeatStepMark));
                }
            }
            return lastEntities;
        }

        /// <summary>
        /// 获取最近步骤名称
        /// </summary>
        /// <param name="isTerminate">是否终止取到步骤</param>
        /// <returns></returns>
        public string GetLastStepName(bool isTerminate) {
            GeneralMethod.VerifyNull(_environ.HosCode, "HosCode", _environ.DataId, "DataId", _environ.ProcId, "ProcId");
            var qry = Factory.Queryable<SqlExpression>();
            var a = qry.Qry<FlowNodeEntity>();
            var orderBy = qry.Select(_ => new { a.ReceiveStepName })
                .From(_ => new { a })
                .Where(_ => a.HosCode.EqualsHosCode(_environ.HosCode)
                    && a.DataId == _environ.DataId
                    && a.ProcId == _environ.ProcId)
                .OrderBy(_ => new { a.StartTime, a.EndTime });
            string _lastStepName = "";
            // The order is kept from the query, so with isTerminate false the second-to-last
            // element is taken as the previous step.
            var list = orderBy.GetEntities().Distinct().ToList();
            // With no rows, the empty string is returned.
            if (list.Count > 0) {
                var _index = list.Count - 1;
                if (isTerminate == false) {
                    if (list.Count == 1)
                        throw new CustomException("只处理了一个步骤，无法回退！");
                    _index = list.Count - 2;
                }
                // Unlike GetLastStep, the name is returned with any "$n" suffix still attached.
                _lastStepName = list[_index].ReceiveStepName;
            }
            return _lastStepName;
        }

        /// <summary>
        /// 获取步骤名称（用于取回退步骤名称）
        /// </summary>
        /// <param name="originName">原步骤名称（上一步为提交界面名称）</param>
        /// <param name="isReadOnly">是否获取当前步骤名称信息（只读，用户只是取到步骤名称，后续不再继续往下运行流程）</param>
        /// <returns></returns>
        public string GetStepName(string originName, bool isReadOnly) {
            GeneralMethod.VerifyNull(_environ.HosCode, "HosCode", _environ.DataId, "DataId", _environ.ProcId, "ProcId");

            var qry = Factory.Queryable<SqlExpression>();
            var a = qry.Qry<FlowNodeEntity>();
            var where = qry.Select(_ => new { a.Id, a.ReceiveStepName })
                .From(_ => new { a })
                .Where(_ => a.HosCode.EqualsHosCode(_environ.HosCode)
                    && a.DataId == _environ.DataId
                    && a.ProcId == _environ.ProcId);
            // Matching uses base names, so originName may carry a suffix or not.
            var realOriginName = ClearRemark(originName);
            // Sorting by length and then by text puts "B" before "B$1" and "B$9" before "B$10", so
            // the last element carries the highest repeat number.
            var stepExisted = where.GetEntities()
                .Where(x1 => ClearRemark(x1.ReceiveStepName) == realOriginName)
                .OrderBy(x1 => x1.ReceiveStepName.Length).ThenBy(x1 => x1.ReceiveStepName).Select(x1=>x1.ReceiveStepName).ToList();

            var stepName = originName;
            if (isReadOnly) {
                // Read-only mode returns the latest suffixed name only when more than one matching
                // row exists. Otherwise originName comes back as passed.
                if (stepExisted.Count > 1) {
                    stepName = stepExisted[stepExisted.Count - 1];
                }
            } else {
                if (stepExisted.Count > 0) {
                    var lastFlow = stepExisted[stepExisted.Count - 1];
                    if (lastFlow.Contains(RepeatStepMark)) {
                        // Example: a last name of "B$2" gives i = 3, so originName with "$3"
                        // appended is returned. Text after the mark that is not a number makes
                        // Convert.ToInt32 throw.
                        var i = Convert.ToInt32(lastFlow.Substring(lastFlow.IndexOf(RepeatStepMark) + 1)) + 1;
                        stepName = originName + RepeatStepMark + i;
                    } else {
                        // The step has been received only under its plain name so far, so the
                        // first repeat gets "$1".
                        stepName = originName + RepeatStepMark + 1;
                    }
                }

            }
            // With no matching rows, or in read-only mode with at most one, the name is returned
            // unchanged.
            return stepName;
        }


        /// <summary>
        /// 本步骤是否是发送方
        /// </summary>
        /// <param name="curStep"></param>
        /// <returns></returns>
        public bool IsSend(string curStep) {
            // Checks the arguments, then delegates to the overload that takes them explicitly.
            GeneralMethod.VerifyNull(_environ.HosCode, "HosCode", _environ.DataId, "DataId", _environ.ProcId, "ProcId", curStep, "CurStep", _environ.StaffId, "StaffId");
            return IsSend(_environ.HosCode, _environ.DataId, _environ.ProcId, curStep, _environ.StaffId);
        }

        private bool IsSend(string hosCode, string dataId, string procId, string curStep, string staffId) {
            var qry = Factory.Queryable<SqlExpression>();
            var a = qry.Qry<FlowNodeEntity>();
            var where = qry.Select(_ => new { a.Id })
                .From(_ => new { a })
                .Where(_ => a.HosCode.EqualsHosCode(hosCode)
                    && a.DataId == dataId
                    && a.ProcId == procId
                    && a.ReceiveStepName == curStep
                    && a.Receiver != staffId
                    && a.EndTime != null);
            // True when no row passes the filter, that is, no other receiver has a row at this
            // exact step name with EndTime not null.
            return where.GetEntities().Count == 0;
        }

        /// <summary>
        /// 获取当前处理人名称
        /// </summary>
        /// <param name="curPickedResultUserIds"></param>
        /// <returns></returns>
        public string GetCurHandlers(List<string> curPickedResultUserIds) {
            // Returns "" for an empty list without querying. A null list throws here.
            if (curPickedResultUserIds.Count == 0) return "";
            var qry = Factory.Queryable<SqlExpression>();
            var a = qry.Qry<StaffEntity>();
            var where = qry.Select(_ => new { a.Name })
                .From(_ => new { a })
                .Where(_ => curPickedResultUserIds.Contains(a.Id) && a.State == 1);
            var list = where.GetEntities();
            var handler = "";
            // Joins the names with commas in query order, for example "A,B,C" for three matches.
            for (var i = 0; i < list.Count; i++) {
                handler += list[i].Name;
                if (i < list.Count - 1)
                    handler += ",";
            }
            // Caps the text at 100 characters, which may cut a name in the middle.
            if (handler.Length > 100) handler = handler.Substring(0, 100);
            return handler;
        }

        /// <summary>
        /// 产生的节点实体列表
        /// </summary>
        /// <returns></returns>
        public List<object> GetFinalNodes(string curStep, List<string> curPickedResultUserIds, string nextStep,
            bool isFirstStep, bool isNextStepEnd, bool isSend) {
            List<object> entitiesSaved = new List<object>();
            if (isNextStepEnd) {
                if (isFirstStep) {
                    // When the first step goes straight to the end, the nodes are built and then
                    // filtered below instead of being returned whole.
                    var entitiesCreated = CreateNodes(curStep, curPickedResultUserIds, nextStep, isFirstStep);
                    FlowNodeEntity flowNodeEntity;
                    foreach (var entityCreated in entitiesCreated) {
                        flowNodeEntity = entityCreated as FlowNodeEntity;
                        if (flowNodeEntity != null) {
                            // Keeps only created nodes whose EndTime is still DateTime.MinValue
                            // and stamps them with the current time. The start node has EndTime
                            // equal to its StartTime, the closed nodes were just stamped, and the
                            // delete expression is not a FlowNodeEntity, so none of these are
                            // kept.
                            if (flowNodeEntity.EndTime == DateTime.MinValue) {
                                flowNodeEntity.EndTime = GeneralMethod.CurrentSysDateTime;
                                entitiesSaved.Add(flowNodeEntity);
                            }
                        }
                    }
                } else
                    entitiesSaved.AddRange(EndAllNodes());
            } else if (!isNextStepEnd && isSend) {
                entitiesSaved.AddRange(CreateNodes(curStep, curPickedResultUserIds, nextStep, isFirstStep));
            }
            return entitiesSaved;
        }

        /// <summary>
        /// 结束所有节点
        /// </summary>
        /// <returns></returns>
        public List<object> EndAllNodes() {
            GeneralMethod.VerifyNull(_environ.HosCode, "HosCode", _environ.DataId, "DataId", _environ.ProcId, "ProcId");
            // Closes open nodes for every step, since no step name is passed.
            return EndAllNodes(_environ.HosCode, _environ.DataId, _environ.ProcId);
        }

        /// <summary>
        /// 根据本步骤结果用户集合来创建节点（全部发送方时）
        /// </summary>
        /// <param name="curStep">当前步骤名称</param>
        /// <param name="pickedResultUserIds">本步骤判定结果选择的用户Id值</param>
        /// <param name="nextStep">下一步骤名称</param>
        /// <param name="isFirstStep"></param>
        /// <returns></returns>
        public List<object> CreateNodes(string curStep, List<string> pickedResultUserIds, string nextStep, bool isFirstStep) {
            GeneralMethod.VerifyNull(_environ.HosCode, "HosCode", _environ.DataId, "DataId", _environ.ProcId, "ProcId", nextStep, "NextStep", _environ.StaffId, "StaffId");
            // curStep is not checked here. A null or empty curStep removes the step filter in
            // GetThisNodes.
            if (pickedResultUserIds.Count == 0) throw new ArgumentException("选定的用户不能为空！");

            return CreateNodes(_environ.HosCode, _environ.DataId, _environ.ProcId, curStep, pickedResultUserIds, nextStep, _environ.StaffId, isFirstStep);
        }

        private static List<object> EndAllNodes(string hosCode, string dataId, string procId) {
            List<object> entitysSaved = new List<object>();
            // A null stepName means no step filter. GetThisNodes already filters on EndTime being
            // null in the query and loads only Id, and the DateTime.MinValue check below decides
            // which nodes get stamped.
            List<FlowNodeEntity> thisNodes = GetThisNodes(hosCode, dataId, procId, null);
            if (thisNodes.Count > 0) {
                foreach (FlowNodeEntity node in thisNodes) {
                    if (node.EndTime == DateTime.MinValue) {
                        node.EndTime = GeneralMethod.CurrentSysDateTime;
                        entitysSaved.Add(node);
                    }
                }
            }
            return entitysSaved;
        }

        private static List<object> CreateNodes(string hosCode, string dataId, string procId, string curStep,
            List<string> pickedResultUserIds, string nextStep, string staffId, bool isFirstStep) {
            List<object> entitysSaved = new List<object>();
            // First closes the open nodes received at the current step, so the work done there is
            // ended before it is passed on.
            List<FlowNodeEntity> thisNodes = GetThisNodes(hosCode, dataId, procId, curStep);
            if (thisNodes.Count > 0) {
                foreach (FlowNodeEntity node in thisNodes) {
                    if (node.EndTime == DateTime.MinValue) {
                        node.EndTime = GeneralMethod.CurrentSysDateTime;
                        entitysSaved.Add(node);
                    }
                }
            }
            var qry = Factory.Queryable<SqlExpression>();
            var a = qry.Qry<FlowNodeEntity>();

            // Deletes the nodes earlier sent from curStep. In the returned list it comes before
            // the new nodes sent from curStep, so resending replaces them rather than adding
            // duplicates.
            WhereExpression<FlowNodeEntity> whereExpression = qry.Delete<FlowNodeEntity>(_ => a)
                .Where(_ => a.HosCode.EqualsHosCode(hosCode)
                    && a.DataId == dataId
                    && a.ProcId == procId
                    && a.SendStepName == curStep);
            entitysSaved.Add(whereExpression);

            // A starter node is added only for a first step without a repeat suffix, so
            // re-entering a repeated first step does not add another.
            if (isFirstStep && !curStep.Contains(RepeatStepMark)) {
                FlowNodeEntity flowNodeInit = new FlowNodeEntity();
                EntityExtensions.OpenIdHolder(flowNodeInit);
                flowNodeInit.DataId = dataId;
                flowNodeInit.ProcId = procId;
                // Starts one second earlier so StartTime ordering puts it before the forwarding
                // nodes. Its EndTime and ReadTime equal its StartTime, so it is born closed and
                // read.
                flowNodeInit.StartTime = GeneralMethod.CurrentSysDateTime.AddSeconds(-1);
                flowNodeInit.EndTime = flowNodeInit.StartTime;
                flowNodeInit.ReadTime = flowNodeInit.StartTime;
                flowNodeInit.SendStepName = "";
                flowNodeInit.ReceiveStepName = curStep;
                flowNodeInit.Sender = "";
                flowNodeInit.Receiver = staffId;
                flowNodeInit.HosCode = hosCode;
                entitysSaved.Add(flowNodeInit);
            }

            // One node per picked user, in list order. A user id that appears twice gives two
            // nodes.
            foreach (string userId in pickedResultUserIds) {
                FlowNodeEntity flowNode = new FlowNodeEntity();
                EntityExtensions.OpenIdHolder(flowNode);
                flowNode.DataId = dataId;
                flowNode.ProcId = procId;
                flowNode.StartTime = GeneralMethod.CurrentSysDateTime;
                flowNode.SendStepName = curStep;
                flowNode.ReceiveStepName = nextStep;
                flowNode.Sender = staffId;
                flowNode.Receiver = userId;
                flowNode.HosCode = hosCode;
                entitysSaved.Add(flowNode);
            }
            // The list mixes FlowNodeEntity objects and a WhereExpression, and the caller must
            // persist them in this order.
            return entitysSaved;
        }

        /// <summary>
        /// 获取某步骤的所有相关节点
        /// </summary>
        /// <param name="hosCode"></param>
        /// <param name="dataId"></param>
        /// <param name="procId"></param>
        /// <param name="stepName"></param>
        /// <returns></returns>
        private static List<FlowNodeEntity> GetThisNodes(string hosCode, string dataId, string procId, string stepName) {
            var qry = Factory.Queryable<SqlExpression>();
            var a = qry.Qry<FlowNodeEntity>();


            System.Linq.Expressions.Expression expression = Factory.Where(_ => a.HosCode.EqualsHosCode(hosCode)
                    && a.DataId == dataId
                    && a.ProcId == procId
                    && a.EndTime == null);
            // A null or empty stepName leaves only the open-node filter, which EndAllNodes uses to
            // get every open node.
            if (!string.IsNullOrEmpty(stepName)) {
                expression = qry.AndAlso(expression, _ => a.ReceiveStepName == stepName);
            }

            var whereExpression = qry.Select(_ => new { a.Id })
                .From(_ => new { a })
                .Where(expression);
            // Only Id is selected, so the returned entities carry just their keys.
            return whereExpression.GetEntities().ConvertTo<FlowNodeEntity>();
        }
    }
}
