/*
 * Hosts Windows Workflow Foundation state-machine workflows and routes flow messages through them.
 * Each workflow type is loaded from assembly bytes stored for a document type, keyed by dataId.
 * GetData and PostData both call Start. Start resolves the workflow type through a cached database
 * load and, on first use, creates one shared WorkflowRuntime with a manual scheduler and a message
 * pump. It then creates an instance, sets the instance's state from the proc's stored step or from
 * the initial state, and records it per type. The pump then serves the request, and Close aborts
 * the instance and drops it from its list. Static dictionaries, shared by all callers, cache
 * types, assemblies and live instances; RefreshCache and AbortWorkflowInstance evict entries, an
 * AssemblyResolve handler serves cached assemblies, and Rollback moves a document's current step
 * back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Data;
using System.Reflection;
using System.Workflow.Runtime;
using System.Workflow.Runtime.Hosting;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.Activities;
using Prisavia.Ormapping;
using Prisavia.Workflow;
using Prisavia.Utilities;
using Prisavia.Common.Domain;

namespace Prisavia.Engine.Domain
{
    public static partial class StateMachineWorkflowFacade
    {
        /// <summary>
        /// Lock that guards the one-time creation of _workflowRuntime in Start(Type, ...).
        /// </summary>
        static object _workflowSync = new object();
        static WorkflowRuntime _workflowRuntime = null;
        /// <summary>
        /// Read by instance Guid in Start(FlowMsg) to hand the message its AutoResetEvent; the
        /// synchronized wrapper serializes individual reads and writes.
        /// </summary>
        static Hashtable _waitHandles = Hashtable.Synchronized(new Hashtable());
        static Hashtable _outDictionaries = Hashtable.Synchronized(new Hashtable());
        static Hashtable _outExceptions = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// The same pump object is registered with the runtime as a service and is also called
        /// directly by GetData and PostData.
        /// </summary>
        static MessagePump _messagePump = new StepMessagePump();
        /// <summary>
        /// With the manual scheduler, a workflow advances only when RunWorkflow is called, and it
        /// runs on the calling thread; the scheduler is created together with the runtime.
        /// </summary>
        static ManualWorkflowSchedulerService _scheduler = null;

        /// <summary>
        /// Maps dataId to the first type of that document type's workflow assembly; GetWftype fills
        /// it and RefreshCache removes entries.
        /// </summary>
        static Dictionary<string, Type> _loadedWftypes = new Dictionary<string, Type>();
        /// <summary>
        /// Maps dataId to the loaded workflow assembly, so CurrentDomain_AssemblyResolve can return
        /// it by dataId.
        /// </summary>
        static Dictionary<string, Assembly> _loadedWfAssemblies = new Dictionary<string, Assembly>();
        /// <summary>
        /// Live instances grouped by workflow type; each list is locked on itself while it changes,
        /// and the dictionary is locked on itself when keys are added or removed.
        /// </summary>
        static Dictionary<Type, List<WorkflowInstance>> _loadedWorkflowInstances =
            new Dictionary<Type, List<WorkflowInstance>>();

        /// <summary>
        /// Does nothing for an empty dataId, for Guid.Empty, or when the type or its instance list
        /// is not cached; exceptions from Abort are swallowed so the remaining entries are still
        /// checked.
        /// </summary>
        public static void AbortWorkflowInstance(string dataId, Guid instanceId)
        {
            if (string.IsNullOrEmpty(dataId)) return;
            if (instanceId == Guid.Empty) return;

            if (_loadedWftypes.ContainsKey(dataId))
            {
                Type wfType = _loadedWftypes[dataId];
                if (_loadedWorkflowInstances.ContainsKey(wfType))
                {
                    List<WorkflowInstance> instances = _loadedWorkflowInstances[wfType];
                    lock (instances)
                    {
                        // Walking backward keeps the indexes of unvisited entries valid after the
                        // current one is removed.
                        for (int i = instances.Count - 1; i > -1; i--)
                        {
                            WorkflowInstance instance = instances[i];
                            try
                            {
                                if (instance.InstanceId == instanceId)
                                {
                                    instance.Abort();
                                    instances.Remove(instance);
                                }
                            }
                            catch
                            { }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Aborts every cached instance of this dataId's type, ignoring errors, and then forgets
        /// the type and assembly so the next GetWftype reloads them from the database.
        /// </summary>
        public static void RefreshCache(string dataId)
        {
            if (_loadedWftypes.ContainsKey(dataId))
            {
                Type wfType = _loadedWftypes[dataId];
                if (_loadedWorkflowInstances.ContainsKey(wfType))
                {
                    List<WorkflowInstance> instances = _loadedWorkflowInstances[wfType];
                    lock (instances)
                    {
                        foreach (WorkflowInstance instance in instances)
                        {
                            try { instance.Abort(); }
                            catch { }
                        }
                    }
                }
                // The instance list stays under the old Type key until HoldWorkflowInstance prunes
                // keys that no longer appear among _loadedWftypes values.
                _loadedWftypes.Remove(dataId);
            }
            if (_loadedWfAssemblies.ContainsKey(dataId))
            {
                _loadedWfAssemblies.Remove(dataId);
            }
        }

        public static FlowMsg GetData(FlowMsg msg)
        {
            FlowEnviron environ = msg.Environ;
            GeneralMethod.VerifyNull(environ.DataId, "dataId");

            // When a ProcId is given but InstanceId or AuthorId is missing, those fields and
            // IsTerminate are filled from the stored proc, and the current step is taken from
            // StepNode.
            if (!string.IsNullOrEmpty(environ.ProcId)
                && (string.IsNullOrEmpty(environ.InstanceId) || string.IsNullOrEmpty(environ.AuthorId)))
            {
                FlowProcEntity proc = new FlowProcFacade().GetProc(environ.DataId, environ.ProcId);
                if (proc != null)
                {
                    environ.InstanceId = proc.InstanceId;
                    // An EndTime equal to default(DateTime) means no end was recorded, so the
                    // document is still running.
                    environ.IsTerminate = proc.EndTime != default(DateTime);
                    environ.AuthorId = proc.AuthorId;
                }
                StepNode sn = new StepNode(environ);
                List<FlowNodeEntity> nodes = sn.GetCurStep();
                // With several current nodes, every receiver is added, but CurStep ends up as the
                // last node's step name.
                foreach (FlowNodeEntity curNode in nodes)
                {
                    msg.Step.CurStep = curNode.ReceiveStepName;
                    msg.Step.CurStepUserIds.Add(curNode.Receiver);
                }
            }

            // A terminated document is answered by msg.Runner without starting a workflow
            // instance.
            if (environ.IsTerminate)
            {
                msg = msg.Runner.GetData(msg);
                return msg;
            }

            // Start may write msg.Environ.InstanceId and msg.WaitHandle before the pump runs; the
            // instance exists only for this call and is closed in finally even if the pump throws.
            Guid instanceId = Start(msg);
            try
            {
                msg = _messagePump.GetData(instanceId, msg);
            }
            finally
            {
                Close(instanceId);
            }

            return msg;
        }

        /// <summary>
        /// Runs the same start, pump and close cycle as GetData, without its proc lookup or
        /// termination shortcut, and returns whatever the pump returns.
        /// </summary>
        public static object PostData(FlowMsg msg)
        {
            Guid instanceId = Start(msg);
            object result;
            try
            {
                result = _messagePump.PostData(instanceId, msg);
            }
            finally
            {
                Close(instanceId);
            }

            return result;
        }

        public static void Rollback(FlowEnviron environ, string stepName)
        {
            #region 获取结束标识
            Document doc = new Document(environ);
            // IsTerminate is re-read from the document here, not taken from the caller, because it
            // decides the permission branch below.
            environ.IsTerminate = doc.IsTerminate();
            #endregion

            #region 获取回退到步骤名称（Optional）
            // With no target step given, the document rolls back to StepNode's last step name; if
            // none is found, a CustomException is thrown.
            if (string.IsNullOrEmpty(stepName))
            {
                StepNode sn = new StepNode(environ);
                string lastStepName = sn.GetLastStepName(environ.IsTerminate);
                if (string.IsNullOrEmpty(lastStepName))
                    throw new CustomException("无法找到最后一个步骤的名称！");
                stepName = lastStepName;
            }
            #endregion

            #region 构建流程消息
            Guid instanceId = environ.FlowInstanceId;
            // GetWftype throws here if dataId has no stored FlowData row.
            Type wfType = StateMachineWorkflowFacade.GetWftype(environ.DataId);
            #endregion

            #region 没有结束那么修改流程节点的值
            var issuer = new IssuerFactory().GetUserIssuer(typeof(WorkflowPolicy), environ.StaffId);
            if (environ.IsTerminate)
            {
                // Only administrators may recall a terminated document; their persisted data is
                // removed before the step is rewritten.
                if (!issuer.Contains(WorkflowPolicy.RolesAdministrator))
                    throw new CustomException("公文已经结束，非系统管理员无法召回！");

                #region 清理相关数据
                doc.RemovePersist();
                #endregion
            }
            else
            {
                if (!issuer.Contains(WorkflowPolicy.RolesAdministrator))
                {
                    // GetSender returns null when the proc has no nodes, so a non-administrator
                    // with a StaffId is refused in that case.
                    string sender = GetSender(environ.HosCode, environ.DataId, environ.ProcId);
                    if (environ.StaffId != sender)
                        throw new CustomException("公文已被用户处理，无法召回！");
                }
            }
            #endregion

            // 更新至数据库记录
            doc.UpdateCurStep(stepName);
        }

        /// <summary>
        /// Double-checked cache: on a miss, under the lock, reads the FlowData row by Id, loads its
        /// FlowBytes as an assembly, and caches the assembly's first type along with the assembly.
        /// A missing row or an empty assembly throws ArgumentNullException carrying the message.
        /// </summary>
        private static Type GetWftype(string dataId)
        {
            Type wfType = null;
            if (!_loadedWftypes.TryGetValue(dataId, out wfType))
            {
                lock (_loadedWftypes)
                {
                    if (!_loadedWftypes.TryGetValue(dataId, out wfType))
                    {
                        #region Generate Activity
                        SqlExpression sql = Factory.Queryable<SqlExpression>();
                        FlowDataEntity qry = sql.Qry<FlowDataEntity>();
                        var qrytable = sql.Select(_ => new { qry.Id, qry.Code, qry.CodeVersion, qry.FlowBytes })
                            .From(_ => new { a = qry })
                            .Where(_ => qry.Id == dataId);
                        DataTable dt = qrytable.GetTable();
                        if (dt.Rows.Count == 0)
                            throw new ArgumentNullException(string.Format("DataId为{0}的公文类型不存在！", dataId));
                        FlowDataEntity flowData = new FlowDataEntity();
                        flowData.Id = dt.Rows[0]["Id"] as string;
                        flowData.Code = dt.Rows[0]["Code"] as string;
                        flowData.CodeVersion = Convert.ToInt32(dt.Rows[0]["CodeVersion"]);
                        flowData.FlowBytes = dt.Rows[0]["FlowBytes"] as byte[];
                        // Assembly.Load(byte[]) yields a new Assembly each time, so a reload after
                        // RefreshCache gives Type objects distinct from the earlier ones.
                        Assembly wfAssemble = Assembly.Load(flowData.FlowBytes);
                        #endregion
                        Type[] wftypes = wfAssemble.GetTypes();
                        if (wftypes.Length == 0)
                            throw new ArgumentNullException("程序集加载成功，但其包含的类型为空！");
                        wfType = wftypes[0];
                        _loadedWftypes.Add(dataId, wfType);
                        _loadedWfAssemblies.Add(dataId, wfAssemble);
                    }
                }
            }
            return wfType;
        }

        /// <summary>
        /// Validates dataId, then creates a fresh workflow instance for every call.
        /// </summary>
        private static Guid Start(FlowMsg msg)
        {
            string dataId = msg.Environ.DataId;
            if (string.IsNullOrEmpty(dataId))
                throw new ArgumentNullException("DataId不能为空！");

            Type wfType = GetWftype(dataId);

            Guid instanceId;
            // For an existing document, the instance gets no parameters and its state comes from
            // the proc row. The returned Guid is new and differs from Environ.InstanceId.
            if (!string.IsNullOrEmpty(msg.Environ.InstanceId))
            {
                instanceId = Start(wfType, null, msg.Environ.ProcId);
            }
            else
            {
                Token token = new Token();
                token.FlowMsg = msg;
                // For a new document, the message travels into the workflow inside a Token, and
                // the new instance id becomes Environ.InstanceId.
                Dictionary<string, object> wfParams = new Dictionary<string, object>();
                // CreateWorkflow binds each parameter to a public property of the same name on the
                // workflow type, so the type needs a Token property.
                wfParams.Add("Token", token);
                instanceId = Start(wfType, wfParams, msg.Environ.ProcId);
                msg.Environ.InstanceId = instanceId.ToString();
            }
            // The Hashtable indexer returns null for an unknown key, so WaitHandle is null when no
            // event was registered for this id.
            msg.WaitHandle = _waitHandles[instanceId] as AutoResetEvent;

            return instanceId;
        }

        /// <summary>
        /// Must follow at least one Start, because _workflowRuntime is still null before then.
        /// Removes each loaded instance with this id from the first per-type list that holds it,
        /// then aborts it, swallowing any error.
        /// </summary>
        public static void Close(Guid instanceId)
        {
            ReadOnlyCollection<WorkflowInstance> loadFlows = _workflowRuntime.GetLoadedWorkflows();

            List<WorkflowInstance> loadFlowInstances = loadFlows.Where(x => x.InstanceId == instanceId).ToList();

            foreach (WorkflowInstance loadFlowInstance in loadFlowInstances)
            {
                try
                {
                    // Locks are taken in this order: the dictionary first, then the list.
                    lock (_loadedWorkflowInstances)
                    {
                        foreach (KeyValuePair<Type, List<WorkflowInstance>> pair in _loadedWorkflowInstances)
                        {
                            lock (pair.Value)
                            {
                                if (pair.Value.Contains(loadFlowInstance))
                                {
                                    pair.Value.Remove(loadFlowInstance);
                                    // Leaves the loop over the types, since an instance belongs to
                                    // one list.
                                    break;
                                }
                            }
                        }
                    }
                    loadFlowInstance.Abort();
                }
                catch
                { }
            }
        }

        /// <summary>
        /// 启动指定任务的一个新工作流实例（进入工作流的入口）
        /// </summary>
        public static Guid Start(Type workflowType, Dictionary<string, object> parameters, string procId)
        {
            #region 启动工作流的运行时
            // The runtime is created once per process with double-checked locking; the services
            // must be added before StartRuntime, since a started runtime does not accept new
            // services, and the field is set only after that, so no other thread uses it earlier.
            if (_workflowRuntime == null)
            {
                lock (_workflowSync)
                {
                    if (_workflowRuntime == null)
                    {
                        WorkflowRuntime workflowRuntime = new WorkflowRuntime();
                        workflowRuntime.AddService(_messagePump);
                        _scheduler = new ManualWorkflowSchedulerService();
                        workflowRuntime.AddService(_scheduler);

                        workflowRuntime.WorkflowCompleted += new EventHandler<WorkflowCompletedEventArgs>(_workflowRuntime_WorkflowCompleted);
                        workflowRuntime.WorkflowTerminated += new EventHandler<WorkflowTerminatedEventArgs>(_workflowRuntime_WorkflowTerminated);
                        workflowRuntime.WorkflowIdled += new EventHandler<WorkflowEventArgs>(_workflowRuntime_WorkflowIdled);

                        workflowRuntime.StartRuntime();

                        // Byte-loaded assemblies are not found by normal probing, so references to
                        // them by name are resolved from the cache through this handler.
                        AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                        _workflowRuntime = workflowRuntime;
                    }
                }
            }
            #endregion

            // CreateWorkflow accepts null parameters; in that case, no properties are set.
            WorkflowInstance instance = _workflowRuntime.CreateWorkflow(workflowType, parameters);

            instance.Start();
            // This first run executes the instance until it idles in its initial state, so the
            // state machine can accept the SetState below.
            _scheduler.RunWorkflow(instance.InstanceId);

            StateMachineWorkflowInstance stateMachineInstance = new StateMachineWorkflowInstance(_workflowRuntime, instance.InstanceId);
            bool isGotStepNameFromProc = false;
            // For an existing proc, the workflow jumps to the proc's stored step;
            // StepNode.ClearRemark cleans the stored name before it is used as a state name, and
            // only the first row counts.
            if (!string.IsNullOrEmpty(procId))
            {
                SqlExpression procSql = Factory.Queryable<SqlExpression>();
                FlowProcEntity procQry = procSql.Qry<FlowProcEntity>();
                var procQryTable = procSql.Select(_ => new { StepName = procQry.StepName })
                    .From(_ => new { a = procQry })
                    .Where(_ => procQry.Id == procId);
                var stepNameDt = procQryTable.GetEntities();
                if (stepNameDt.Count != 0)
                {
                    if (!string.IsNullOrEmpty(stepNameDt[0].StepName))
                    {
                        stateMachineInstance.SetState(StepNode.ClearRemark(stepNameDt[0].StepName));
                        isGotStepNameFromProc = true;
                    }
                }
            }
            // New documents, missing proc rows and empty StepName values all start from the
            // workflow's initial state.
            if (!isGotStepNameFromProc)
                stateMachineInstance.SetState(stateMachineInstance.StateMachineWorkflow.InitialStateName);

            // SetState only queues the change; this second run applies it on the calling thread.
            _scheduler.RunWorkflow(instance.InstanceId);

            #region 保持工作流指定类型下实例的状态
            HoldWorkflowInstance(workflowType, instance);
            #endregion

            return instance.InstanceId;
        }

        /// <summary>
        /// Adds the instance to its type's list, creating the list if needed. It then drops
        /// instances the runtime no longer has loaded, such as ones already closed. Finally it
        /// removes type keys that are no longer cached, such as the old Type left behind after
        /// RefreshCache and a reload.
        /// </summary>
        private static void HoldWorkflowInstance(Type workflowType, WorkflowInstance instance)
        {
            List<WorkflowInstance> instances = null;
            if (!_loadedWorkflowInstances.TryGetValue(workflowType, out instances))
            {
                lock (_loadedWorkflowInstances)
                {
                    if (!_loadedWorkflowInstances.TryGetValue(workflowType, out instances))
                    {
                        instances = new List<WorkflowInstance>();
                        instances.Add(instance);
                        _loadedWorkflowInstances[workflowType] = instances;
                    }
                }
            }

            // When the list was just created it already holds the instance, so this check skips a
            // second add.
            if (!instances.Contains(instance))
            {
                lock (instances)
                {
                    if (!instances.Contains(instance))
                    {
                        instances.Add(instance);
                    }
                }
            }

            // GetLoadedWorkflows returns a snapshot taken at this moment, and the pruning below
            // compares against it.
            ReadOnlyCollection<WorkflowInstance> _loadFlows = _workflowRuntime.GetLoadedWorkflows();
            lock (instances)
                instances.RemoveAll(x => !_loadFlows.Contains(x));

            lock (_loadedWorkflowInstances)
            {
                var removeRefTypes = _loadedWorkflowInstances.Where(x1 => !_loadedWftypes.ContainsValue(x1.Key)).Select(x1 => x1.Key).ToList();
                foreach (var _key in removeRefTypes)
                {
                    _loadedWorkflowInstances.Remove(_key);
                }
            }
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            int commaIndex = args.Name.IndexOf(",");
            if (commaIndex > 0)
            {
                string lackingAssemblyName = args.Name.Substring(0, commaIndex);
                string _outputDataId = FlowDataFacade.GetOutputAssemblyDataId(lackingAssemblyName);
                Assembly theAssembly = null;
                if (_loadedWfAssemblies.TryGetValue(_outputDataId, out theAssembly))
                {
                    return theAssembly;
                }
            }

            return null;
        }

        /// <summary>
        /// 流程最近一个节点的发送人
        /// </summary>
        public static string GetSender(string hosCode, string dataId, string procId)
        {
            // Selects the Sender of the nodes that match hosCode, dataId and procId, ordered by
            // StartTime, and returns the last row's value, or null when no node matches.
            var qry = Factory.Queryable<SqlExpression>();
            var a = qry.Qry<FlowNodeEntity>();
            var nodes = qry.Select(_ => new { a.Sender })
                .From(_ => new { a })
                .Where(_ => a.HosCode.EqualsHosCode(hosCode) && a.DataId == dataId && a.ProcId == procId)
                .OrderBy(_ => new { a.StartTime })
                .GetEntities();
            return nodes.Count == 0 ? null : nodes[nodes.Count - 1].Sender;
        }

        /// <summary>
        /// These three handlers are attached when the runtime is created, and none of them performs
        /// any action.
        /// </summary>
        private static void _workflowRuntime_WorkflowIdled(object sender, WorkflowEventArgs e)
        {
        }

        private static void _workflowRuntime_WorkflowTerminated(object sender, WorkflowTerminatedEventArgs e)
        {
        }

        private static void _workflowRuntime_WorkflowCompleted(object sender, WorkflowCompletedEventArgs e)
        {
        }
    }
}
