/*
 * Runs Windows Workflow Foundation workflows in two ways: restoring a state-machine workflow to a
 * step name read from a FlowProcEntity record, and running a sequential workflow synchronously
 * until it ends. WorkflowSerialize returns an instance already loaded in the given runtime.
 * Otherwise it creates one under the same id, optionally drives it through the manual scheduler,
 * and forces it into the stored state. SequentialWorkflowFacade keeps one shared runtime. Its
 * completion and termination handlers pass output parameters or the fault back to the blocked
 * caller through synchronized tables keyed by instance id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Workflow.Activities;
using System.Workflow.Runtime;
using System.Workflow.Runtime.Hosting;
using Prisavia.Ormapping;

namespace Prisavia.Engine.Domain
{
    class WorkflowSerialize
    {
        /// <summary>
        /// Fetched from the runtime on first use and reused by later calls on the same object, so
        /// it stays tied to the first runtime passed in.
        /// </summary>
        private ManualWorkflowSchedulerService _scheduler;
        private bool _isSerialize;
        public bool IsSerialize
        {
            get { return _isSerialize; }
            set { _isSerialize = value; }
        }

        private bool _isManualScheduler;
        public bool IsManualScheduler
        {
            get { return _isManualScheduler; }
            set { _isManualScheduler = value; }
        }

        public WorkflowSerialize()
        {
            // Manual scheduling is the default, so the workflow advances only when RunWorkflow is
            // called on the calling thread.
            IsManualScheduler= true;
        }

        /// <summary> 获取一个状态机工作流实例 </summary>
        /// <param name="workflowRuntime">工作流宿主环境</param>
        /// <param name="workflowType">工作流的类型</param>
        /// <param name="parameters">要传递给工作流填充的实例参数键值对</param>
        /// <param name="instanceId">工作流ID</param>
        public WorkflowInstance GetStateMachineWorkflow(WorkflowRuntime workflowRuntime, Type workflowType, Dictionary<string, object> parameters, Guid instanceId)
        {

            ReadOnlyCollection<WorkflowInstance> loadedworkflows = workflowRuntime.GetLoadedWorkflows();
            // Checked first, so an instance the runtime already holds is returned as is, without
            // re-reading the stored step or resetting its state.
            IEnumerable<WorkflowInstance> q = from x in loadedworkflows where x.InstanceId == instanceId select x;

            //查看是否workflowruntime中已经存在一个对应guid的实例了
            if (q.Count() > 0)
            {
                return workflowRuntime.GetWorkflow(q.First().InstanceId);
            }

            string _instanceId = instanceId.ToString();

            var engine = Prisavia.Ormapping.Factory.Queryable<SqlExpression>();
            var a = engine.Qry<FlowProcEntity>();

            var s = engine.Select(_ => new { StepName = a.StepName }).
                From(_ => new { a }).Where(_ => a.InstanceId == _instanceId).
                GetEntities();

            // Both checks run before anything is created, so a missing record or an empty step
            // leaves the runtime untouched.
            if (s.Count == 0) throw new ArgumentException("没有找到guid为" + _instanceId + "的工作流实例！");

            if (string.IsNullOrEmpty(s[0].StepName)) throw new ArgumentException("guid为" + _instanceId + "的工作流实例当前步骤为空！");

            // The instance is created under the caller's id, so the StateMachineWorkflowInstance
            // wrapper below finds it by that same Guid.
            WorkflowInstance wi = workflowRuntime.CreateWorkflow(workflowType, parameters, instanceId);
            wi.Start();

            if (IsManualScheduler)
            {
                if (_scheduler == null)
                    _scheduler = workflowRuntime.GetService<ManualWorkflowSchedulerService>();

                // Under the manual scheduler, Start only queues the instance; this run lets it
                // reach its initial state before SetState is applied.
                _scheduler.RunWorkflow(instanceId);
            }

            StateMachineWorkflowInstance smw = new StateMachineWorkflowInstance(workflowRuntime, instanceId);

            // SetState only queues the state change; the second RunWorkflow below carries it out
            // on this thread when manual scheduling is on.
            smw.SetState(StepNode.ClearRemark(s[0].StepName));

            if (IsManualScheduler)
                _scheduler.RunWorkflow(wi.InstanceId);
            else
            {
                workflowRuntime.GetWorkflow(instanceId);
            }

            return wi;
        }

    }

    public class SequentialWorkflowFacade
    {

        /// <summary>
        /// Guards only the one-time creation of the runtime; the three tables are synchronized
        /// because the event handlers write them from runtime threads while callers read them.
        /// </summary>
        static object _workflowSync = new object();
        static Hashtable _waitHandles = Hashtable.Synchronized(new Hashtable());
        static Hashtable _outDictionaries = Hashtable.Synchronized(new Hashtable());
        static Hashtable _outExceptions = Hashtable.Synchronized(new Hashtable());

        static WorkflowRuntime _workflowRuntime;

        public static Dictionary<string, object> StartFlow(Type workflowType, Dictionary<string, object> parameters)
        {
            if (_workflowRuntime == null)
            {
                lock (_workflowSync)
                {
                    // Second null check under the lock so concurrent first callers create and
                    // start only one runtime with the two handlers attached; the field is set last.
                    if (_workflowRuntime == null)
                    {
                        WorkflowRuntime workflowRuntime = new WorkflowRuntime();
                        workflowRuntime.WorkflowCompleted += new EventHandler<WorkflowCompletedEventArgs>(_workflowRuntime_WorkflowCompleted);
                        workflowRuntime.WorkflowTerminated += new EventHandler<WorkflowTerminatedEventArgs>(_workflowRuntime_WorkflowTerminated);
                        workflowRuntime.StartRuntime();
                        _workflowRuntime = workflowRuntime;
                    }
                }
            }

            WorkflowInstance instance = _workflowRuntime.CreateWorkflow(workflowType, parameters);
            AutoResetEvent waitHandle = new AutoResetEvent(false);
            // The handle is registered before Start, so a completion or termination event that
            // looks it up by instance id finds it even if it fires before WaitOne.
            _waitHandles.Add(instance.InstanceId, waitHandle);
            instance.Start();
            // Blocks with no timeout until one of the two handlers sets the handle.
            waitHandle.WaitOne();
            Dictionary<string, object> returnValues = new Dictionary<string, object>();
            // Only the completed handler fills this table; on termination returnValues stays an
            // empty dictionary and the fault is thrown instead.
            if (_outDictionaries.ContainsKey(instance.InstanceId))
            {
                returnValues = _outDictionaries[instance.InstanceId] as Dictionary<string, object>;
                _outDictionaries.Remove(instance.InstanceId);
            }
            Exception fault = null;
            if (_outExceptions.ContainsKey(instance.InstanceId)) 
            {
                fault = _outExceptions[instance.InstanceId] as Exception;
                _outExceptions.Remove(instance.InstanceId);
            }
            // Entries are removed so the static tables do not grow with every run.
            _waitHandles.Remove(instance.InstanceId);
            waitHandle.Dispose();
            if (fault != null) throw fault;
            return returnValues;
        }

        static void _workflowRuntime_WorkflowTerminated(object sender, WorkflowTerminatedEventArgs e)
        {
            // The fault is stored before Set, so StartFlow sees it as soon as WaitOne returns.
            _outExceptions.Add(e.WorkflowInstance.InstanceId, e.Exception);
            AutoResetEvent waitHandle = _waitHandles[e.WorkflowInstance.InstanceId] as AutoResetEvent;
            waitHandle.Set();
        }

        static void _workflowRuntime_WorkflowCompleted(object sender, WorkflowCompletedEventArgs e)
        {
            // Output parameters are stored before Set for the same reason, so the waiting
            // StartFlow can read them as soon as it wakes.
            _outDictionaries.Add(e.WorkflowInstance.InstanceId, e.OutputParameters);
            AutoResetEvent waitHandle = _waitHandles[e.WorkflowInstance.InstanceId] as AutoResetEvent;
            waitHandle.Set();
        }
    }
}
