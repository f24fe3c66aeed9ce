/*
 * Saves a workflow step's submission and keeps a versioned trace of its form properties, then
 * reads those properties back into a flow message. PostData gathers the final form, the step
 * nodes, the property rows and one trace row per property, and saves them all in one UpdateList
 * call. The trace rows for one save share a version number one higher than the highest already
 * stored for that step, which GetLastVersion finds. GetData uses Environ.ReserveProp1 to choose
 * between reading one stored trace version and reading the current property rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisavia.Common.Domain;
using Prisavia.Workflow;
using Prisavia.Ormapping;
using Prisavia.Common.Surface;

namespace Prisavia.Engine.Domain
{
    /// <summary>
    /// 非结构化流程运行对象，带流程追踪机制
    /// </summary>
    public class UnstructuredRunnerHasTrace : UnstructuredRunner
    {
        #region 数据处理

        /// <summary>
        /// 敲章处理
        /// </summary>
        /// <param name="args">Wf事件参数</param>
        /// <returns></returns>
        public override object PostData(InvokeEventArgs args)
        {
            //表单步骤实体
            FlowProcEntity entity = null; //本次通信的最终表单

            //通信消息体
            FlowMsg msg = args.FlowMsg;
            // Holds every row for the single save at the end: the form first, then the step nodes,
            // the properties and their traces.
            List<object> lst = new List<object>();//需要保存的到数据库的对象数据

            //保存表单处理
            entity = Doc.GetFinalDoc(msg.Step.NextStep, args.IsFirstStep, args.IsNextStepEnd);//获取下一步骤对应的最终表单

            // Defaults to the next step's name and is replaced by the form's own step name only
            // when a final form exists.
            string _workflowCompletedStepName = msg.Step.NextStep;
            string stepName = Step.GetStepName(args.FlowMsg.Step.CurStep, true);

            if (entity != null)
            {
                _workflowCompletedStepName = Doc.StepName;//表单采用表单的步骤名称
                entity.DataStepName = stepName;

                //获取表单当前处理人
                entity.Handler = Step.GetCurHandlers(args.FlowMsg.Step.PickedUsers.ResultUserIds);
                // The form is saved only when GetFinalDoc returned one; otherwise only nodes,
                // properties and traces are written.
                lst.Add(entity);
            }

            //保存步骤处理
            lst.AddRange(Step.GetFinalNodes(stepName, args.FlowMsg.Step.PickedUsers.ResultUserIds, _workflowCompletedStepName,
                args.IsFirstStep, args.IsNextStepEnd, args.IsSend));

            //保存属性处理
            FlowEnviron environ = args.FlowMsg.Environ;
            // The property rows are keyed by the current step name, which is also the key
            // GetLastVersion uses for the trace lookup.
            List<object> props = CreateProps(args.FlowMsg.Data, environ.HosCode, environ.DataId, environ.ProcId, stepName);
            lst.AddRange(props);

            //属性追踪保存处理
            string version = GetLastVersion(environ.HosCode, environ.DataId, environ.ProcId, stepName);
            // The first save for a step gets version 1; later saves get the stored maximum plus
            // one, so existing versions "1" and "2" give 3.
            int newVersion = 1;
            if (!String.IsNullOrEmpty(version))
                newVersion = int.Parse(version) + 1;

            List<object> propTraces = new List<object>();
            // Items in props that are not FlowPropEntity are still saved as properties but get no
            // trace row.
            for (int i = 0; i < props.Count; i++)
            {
                FlowPropEntity propEntity = props[i] as FlowPropEntity;
                if (propEntity != null)
                {
                    FlowTraceEntity trace = new FlowTraceEntity();
                    trace.CurOperatorId = args.FlowMsg.Environ.StaffId;
                    trace.DataId = propEntity.DataId;
                    trace.EleContent = propEntity.EleContent;
                    trace.EleDataPropertyName = propEntity.EleDataPropertyName;
                    trace.EleDataType = propEntity.EleDataType;
                    trace.EleName = propEntity.EleName;
                    trace.EleValue = propEntity.EleValue;
                    trace.HosCode = propEntity.HosCode;
                    trace.ProcId = propEntity.ProcId;
                    trace.StepName = propEntity.StepName;
                    // Every trace written by this call carries the same version, which groups them
                    // as one snapshot of the step.
                    trace.Version = newVersion.ToString();
                    trace.UpdateTime = GeneralMethod.CurrentSysDateTime;

                    propTraces.Add(trace);
                }
            }
            lst.AddRange(propTraces);

            //保存表单、步骤、属性、属性追踪到数据库
            base.MappingFacade.UpdateList(lst);
            // Returns null when no final form was found for the next step.
            return entity;
        }

        /// <summary>
        /// 取步骤已保存的最高版本号，没有时为空
        /// </summary>
        private static string GetLastVersion(string hosCode, string dataId, string procId, string stepName)
        {
            var queryable = Factory.Queryable<SqlExpression>();
            var entity = queryable.Qry<FlowTraceEntity>();
            // Reads every trace version stored for this host, data item, process and step.
            var versions = queryable.Select(_ => new { entity.Version }).From(_ => new { entity })
                .Where(_ => BussinessExtenstions.EqualsHosCode(entity.HosCode, hosCode)
                    && entity.DataId == dataId && entity.ProcId == procId && entity.StepName == stepName)
                .GetEntities();
            // An empty string, not null, marks "no earlier version", which PostData checks with
            // IsNullOrEmpty.
            if (versions.Count == 0)
                return "";
            // Versions are parsed and compared as integers, so "10" beats "9" where a string
            // comparison would not; a non-numeric version makes int.Parse throw.
            return versions.Max(x => int.Parse(x.Version)).ToString();
        }
        #endregion

        #region GetData
        /// <summary>
        /// Any non-null ReserveProp1 with a non-empty string form selects the trace path; otherwise
        /// the current property rows are read.
        /// </summary>
        public override FlowMsg GetData(FlowMsg msg)
        {
            string _version = "";
            if (msg.Environ.ReserveProp1 != null)
                _version = msg.Environ.ReserveProp1.ToString();

            if (!string.IsNullOrEmpty(_version))
                return GetDataFromTrace(msg);
            else
                return GetDataFromProp(msg);
        }

        /// <summary>
        /// 获取属性
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private static FlowMsg GetDataFromTrace(FlowMsg msg)
        {
            string _version = "";
            if (msg.Environ.ReserveProp1 != null)
                _version = msg.Environ.ReserveProp1.ToString();
            string _hosCode = msg.Environ.HosCode;
            string _procId = msg.Environ.ProcId;
            string _dataId = msg.Environ.DataId;
            // The step key here comes from CompletedStepName, not from the current step name used
            // when the traces were written.
            string _stepName = msg.Environ.CompletedStepName;

            var queryable = Factory.Queryable<SqlExpression>();
            // If any of the four keys is empty no query runs, and the message is returned with its
            // data unchanged.
            if (!string.IsNullOrEmpty(_hosCode) && !string.IsNullOrEmpty(_procId)
                && !string.IsNullOrEmpty(_dataId) && !string.IsNullOrEmpty(_stepName))
            {
                var entity = queryable.Qry<FlowTraceEntity>();
                System.Linq.Expressions.Expression expression = Factory.Where(_ => BussinessExtenstions.EqualsHosCode(entity.HosCode, _hosCode)
                    && entity.DataId == _dataId && entity.ProcId == _procId && entity.StepName == _stepName);

                if (!string.IsNullOrEmpty(_version))
                {
                    // The version filter is added only for a non-empty version; from GetData it is
                    // always present, so only that one snapshot is read.
                    expression = queryable.AndAlso(expression, _ => entity.Version == _version);
                }

                var select = queryable.Select(_ => new
                {
                    entity.EleContent,
                    entity.EleDataPropertyName,
                    entity.EleDataType,
                    entity.EleName,
                    entity.EleValue
                });
                var q = select.From(_ => new { entity }).Where(expression);
                var lst = q.GetEntities();
                if (lst.Count > 0)
                {
                    // Each stored row becomes a depth-1 child element appended to
                    // msg.Data.Children; existing children are kept.
                    foreach (var item in lst)
                    {
                        EleData data = new EleData();
                        data.DataPropName = item.EleDataPropertyName;
                        // Type.GetType returns null when the stored type name cannot be resolved,
                        // which leaves DataType unset.
                        if (item.EleDataType != null)
                            data.DataType = Type.GetType(item.EleDataType);
                        data.Depth = 1;
                        data.EleName = item.EleName;
                        // A non-empty EleValue wins over EleContent. It is converted with
                        // Convert.ChangeType only when data.EleType is set, and a value that does
                        // not fit that type throws.
                        if (!string.IsNullOrEmpty(item.EleValue))
                        {
                            if (data.EleType != null)
                                data.Value = Convert.ChangeType(item.EleValue, data.EleType);
                            else
                                data.Value = item.EleValue;
                        }
                        else if (!string.IsNullOrEmpty(item.EleContent))
                            data.Value = item.EleContent;
                        msg.Data.Children.Add(data);
                    }
                }
            }
            // Unlike GetDataFromProp, this path returns without calling SetControlState.
            return msg;
        }

        /// <summary>
        /// 获取属性
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private static FlowMsg GetDataFromProp(FlowMsg msg)
        {
            string _hosCode = msg.Environ.HosCode;
            string _procId = msg.Environ.ProcId;
            string _dataId = msg.Environ.DataId;
            var queryable = Factory.Queryable<SqlExpression>();
            // Host code and data id are required, and the query runs only when the process id is
            // also present.
            if (!string.IsNullOrEmpty(_hosCode) && !string.IsNullOrEmpty(_dataId))
            {
                if (!string.IsNullOrEmpty(_procId))
                {
                    var entity = queryable.Qry<FlowPropEntity>();
                    var select = queryable.Select(_ => new
                    {
                        entity.EleContent,
                        entity.EleDataPropertyName,
                        entity.EleDataType,
                        entity.EleName,
                        entity.EleValue
                    });
                    // There is no step filter, so properties saved by every step of this process
                    // instance are loaded.
                    var q = select.From(_ => new { entity }).Where(_ => BussinessExtenstions.EqualsHosCode(entity.HosCode, _hosCode)
                        && entity.DataId == _dataId && entity.ProcId == _procId);
                    var lst = q.GetEntities();
                    if (lst.Count > 0)
                    {
                        foreach (var item in lst)
                        {
                            EleData data = new EleData();
                            data.DataPropName = item.EleDataPropertyName;
                            if (item.EleDataType != null)
                                data.DataType = Type.GetType(item.EleDataType);
                            data.Depth = 1;
                            data.EleName = item.EleName;
                            // Values are mapped the same way as on the trace path: EleValue first,
                            // converted when EleType is set, otherwise EleContent.
                            if (!string.IsNullOrEmpty(item.EleValue))
                            {
                                if (data.EleType != null)
                                    data.Value = Convert.ChangeType(item.EleValue, data.EleType);
                                else
                                    data.Value = item.EleValue;
                            }
                            else if (!string.IsNullOrEmpty(item.EleContent))
                                data.Value = item.EleContent; 
                            msg.Data.Children.Add(data);
                        }
                    }
                }
            }
            //设置控件状态
            SetControlState(ref msg);
            // SetControlState runs before this return even when no properties were found or the
            // keys were empty.
            return msg;
        }
        #endregion
    }
}
