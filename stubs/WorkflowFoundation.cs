// Plain stand-in for Windows Workflow Foundation 3 (System.Workflow.*), a whole engine that is not rebuilt.
// It reads the state-machine markup of the workflow classes that BlockCompiler writes, runs a state machine
// under the manual scheduler (SetState is applied by the next RunWorkflow) and any other workflow on the
// thread pool. The rules text is only checked to be well-formed XML and kept; WF rules are not evaluated.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.Runtime;
using System.Workflow.Runtime.Hosting;
using System.Xml.Linq;
using Prisavia.Workflow;

namespace System.Workflow.ComponentModel
{
    /// <summary>Root of a workflow: what it does when its instance first runs.</summary>
    public abstract class Activity
    {
        protected internal abstract void Execute();
    }
}

namespace System.Workflow.ComponentModel.Compiler
{
    public class WorkflowValidationFailedException : Exception
    {
        public WorkflowValidationFailedException(string message) : base(message) { }
    }
}

namespace System.Workflow.Activities
{
    public class StateActivity
    {
        public string Name { get; internal set; }
        public StepActivity Step { get; internal set; }
        public List<string> Transitions { get; } = new List<string>();
    }

    /// <summary>A state machine read from its markup.</summary>
    public class StateMachineWorkflowActivity : Activity
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        public Dictionary<string, StateActivity> States { get; } = new Dictionary<string, StateActivity>();

        protected StateMachineWorkflowActivity(string xoml, string rules)
        {
            XElement root = XDocument.Parse(xoml).Root;
            if (root.Name.LocalName != "StateMachineWorkflowActivity")
                throw new WorkflowValidationFailedException("工作流不是状态机：" + root.Name.LocalName);
            InitialStateName = (string)root.Attribute("InitialStateName");
            CompletedStateName = (string)root.Attribute("CompletedStateName");
            // Only part of the markup is read here: each state's name, the attributes of its
            // StepActivity, and the TargetStateName of SetStateActivity elements under its
            // EventDrivenActivity children. Every other activity is dropped, and states nested in
            // other states are collected as one flat list. WF, by contrast, builds and runs the
            // whole activity tree.
            foreach (XElement element in root.Descendants().Where(e => e.Name.LocalName == "StateActivity"))
            {
                var state = new StateActivity { Name = (string)element.Attribute(X + "Name") };
                XElement step = element.Elements().FirstOrDefault(e => e.Name.LocalName == "StepActivity");
                if (step != null)
                {
                    state.Step = new StepActivity
                    {
                        EnabledControls = (string)step.Attribute("EnabledControls"),
                        PickedUsersType = (string)step.Attribute("PickedUsersType"),
                        UserIds = (string)step.Attribute("UserIds"),
                        DeptIds = (string)step.Attribute("DeptIds"),
                        RoleIds = (string)step.Attribute("RoleIds"),
                        EndFunc = (string)step.Attribute("EndFunc")
                    };
                }
                state.Transitions.AddRange(element.Elements().Where(e => e.Name.LocalName == "EventDrivenActivity")
                    .SelectMany(e => e.Descendants().Where(d => d.Name.LocalName == "SetStateActivity"))
                    .Select(e => (string)e.Attribute("TargetStateName")));
                States.Add(state.Name ?? "", state);
            }
            foreach (string name in States.Values.SelectMany(s => s.Transitions).Concat(new[] { InitialStateName, CompletedStateName }))
            {
                if (name == null || !States.ContainsKey(name))
                    throw new WorkflowValidationFailedException("找不到状态：" + name);
            }
            if (!string.IsNullOrEmpty(rules))
                XDocument.Parse(rules);
            Rules = rules;
        }

        public string InitialStateName { get; private set; }
        public string CompletedStateName { get; private set; }
        public string Rules { get; private set; }

        internal string CurrentStateName { get; set; }

        protected internal override void Execute()
        {
            // Execute only records the initial state's name. Neither here nor on later moves does
            // any activity of a state run, unlike WF, which executes a state's initialization and
            // event-driven activities.
            CurrentStateName = InitialStateName;
        }
    }

    public class StateMachineWorkflowInstance
    {
        private readonly WorkflowInstance _instance;

        public StateMachineWorkflowInstance(System.Workflow.Runtime.WorkflowRuntime runtime, Guid instanceId)
        {
            _instance = runtime.GetWorkflow(instanceId);
        }

        public StateMachineWorkflowActivity StateMachineWorkflow
        {
            get { return (StateMachineWorkflowActivity)_instance.Root; }
        }

        public string CurrentStateName
        {
            get { return StateMachineWorkflow.CurrentStateName; }
        }

        public StateActivity CurrentState
        {
            get { return StateMachineWorkflow.States[CurrentStateName]; }
        }

        public ReadOnlyCollection<string> PossibleStateTransitions
        {
            get { return CurrentState.Transitions.AsReadOnly(); }
        }

        /// <summary>Queues the move to the state; the next run of the instance applies it.</summary>
        public void SetState(string targetStateName)
        {
            if (!StateMachineWorkflow.States.ContainsKey(targetStateName ?? ""))
                throw new ArgumentException("找不到状态：" + targetStateName);
            _instance.PendingState = targetStateName;
        }
    }
}

namespace System.Workflow.Runtime
{
    public class WorkflowEventArgs : EventArgs
    {
        public WorkflowEventArgs(WorkflowInstance instance) { WorkflowInstance = instance; }
        public WorkflowInstance WorkflowInstance { get; private set; }
    }

    public class WorkflowCompletedEventArgs : WorkflowEventArgs
    {
        public WorkflowCompletedEventArgs(WorkflowInstance instance, Dictionary<string, object> outputs) : base(instance) { OutputParameters = outputs; }
        public Dictionary<string, object> OutputParameters { get; private set; }
    }

    public class WorkflowTerminatedEventArgs : WorkflowEventArgs
    {
        public WorkflowTerminatedEventArgs(WorkflowInstance instance, Exception exception) : base(instance) { Exception = exception; }
        public Exception Exception { get; private set; }
    }

    public class WorkflowInstance
    {
        private readonly WorkflowRuntime _runtime;
        internal bool Executed;
        internal string PendingState;

        internal WorkflowInstance(WorkflowRuntime runtime, Guid instanceId, Activity root)
        {
            _runtime = runtime;
            InstanceId = instanceId;
            Root = root;
        }

        public Guid InstanceId { get; private set; }
        internal Activity Root { get; private set; }

        public void Start()
        {
            if (_runtime.GetService<ManualWorkflowSchedulerService>() == null)
                ThreadPool.QueueUserWorkItem(_ => _runtime.Run(this));
        }

        public void Abort()
        {
            // Abort only removes the instance from the loaded list and raises no event, unlike WF,
            // which raises WorkflowAborted.
            _runtime.Unload(this);
        }
    }

    public class WorkflowRuntime
    {
        private readonly List<object> _services = new List<object>();
        private readonly List<WorkflowInstance> _loaded = new List<WorkflowInstance>();

        public event EventHandler<WorkflowCompletedEventArgs> WorkflowCompleted;
        public event EventHandler<WorkflowTerminatedEventArgs> WorkflowTerminated;
        public event EventHandler<WorkflowEventArgs> WorkflowIdled;

        private bool _isStarted;

        public void AddService(object service)
        {
            if (_isStarted) throw new InvalidOperationException("运行时已启动，不能再添加服务");
            _services.Add(service);
            var runtimeService = service as WorkflowRuntimeService;
            if (runtimeService != null) runtimeService.Runtime = this;
        }

        public T GetService<T>()
        {
            return _services.OfType<T>().FirstOrDefault();
        }

        public void StartRuntime()
        {
            _isStarted = true;
        }

        public WorkflowInstance CreateWorkflow(Type workflowType, Dictionary<string, object> parameters)
        {
            return CreateWorkflow(workflowType, parameters, Guid.NewGuid());
        }

        /// <summary>Creates the workflow and sets its public properties from the parameters.</summary>
        public WorkflowInstance CreateWorkflow(Type workflowType, Dictionary<string, object> parameters, Guid instanceId)
        {
            var root = (Activity)Activator.CreateInstance(workflowType);
            foreach (var parameter in parameters ?? new Dictionary<string, object>())
            {
                var property = workflowType.GetProperty(parameter.Key);
                if (property == null) throw new ArgumentException("工作流没有参数：" + parameter.Key);
                property.SetValue(root, parameter.Value);
            }
            var instance = new WorkflowInstance(this, instanceId, root);
            lock (_loaded) _loaded.Add(instance);
            return instance;
        }

        public ReadOnlyCollection<WorkflowInstance> GetLoadedWorkflows()
        {
            lock (_loaded) return _loaded.ToList().AsReadOnly();
        }

        public WorkflowInstance GetWorkflow(Guid instanceId)
        {
            // Only instances still in memory are found, and any other id throws. WF would instead
            // try to load the instance through a persistence service.
            WorkflowInstance instance = GetLoadedWorkflows().FirstOrDefault(x => x.InstanceId == instanceId);
            if (instance == null) throw new InvalidOperationException("工作流实例未加载：" + instanceId);
            return instance;
        }

        internal void Unload(WorkflowInstance instance)
        {
            lock (_loaded) _loaded.Remove(instance);
        }

        /// <summary>Runs the instance: its first run executes the root, then a queued state is entered.
        /// A workflow that reaches its end (a state machine in its completed state) completes.</summary>
        internal void Run(WorkflowInstance instance)
        {
            var stateMachine = instance.Root as StateMachineWorkflowActivity;
            try
            {
                if (!instance.Executed)
                {
                    instance.Executed = true;
                    instance.Root.Execute();
                }
                if (stateMachine != null && instance.PendingState != null)
                {
                    stateMachine.CurrentStateName = instance.PendingState;
                    instance.PendingState = null;
                }
            }
            catch (Exception ex)
            {
                Unload(instance);
                if (WorkflowTerminated != null) WorkflowTerminated(this, new WorkflowTerminatedEventArgs(instance, ex));
                return;
            }
            if (stateMachine == null || stateMachine.CurrentStateName == stateMachine.CompletedStateName)
            {
                Unload(instance);
                var outputs = instance.Root.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(instance.Root));
                if (WorkflowCompleted != null) WorkflowCompleted(this, new WorkflowCompletedEventArgs(instance, outputs));
            }
            else if (WorkflowIdled != null)
                WorkflowIdled(this, new WorkflowEventArgs(instance));
        }
    }
}

namespace System.Workflow.Runtime.Hosting
{
    public abstract class WorkflowRuntimeService
    {
        public System.Workflow.Runtime.WorkflowRuntime Runtime { get; internal set; }
    }

    /// <summary>Nothing runs until RunWorkflow is called on the caller's thread.</summary>
    public class ManualWorkflowSchedulerService : WorkflowRuntimeService
    {
        public bool RunWorkflow(Guid workflowInstanceId)
        {
            var instance = Runtime.GetLoadedWorkflows().FirstOrDefault(x => x.InstanceId == workflowInstanceId);
            if (instance == null) return false;
            Runtime.Run(instance);
            return true;
        }
    }
}
