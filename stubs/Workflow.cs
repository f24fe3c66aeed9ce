// Replacement for the maker's Prisavia.Workflow: the message that the facades, the runners and the message
// pump pass around, and the step element of the workflow markup.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Workflow.Runtime.Hosting;

namespace Prisavia.Workflow
{
    public class FlowMsg
    {
        public FlowEnviron Environ { get; set; } = new FlowEnviron();
        public FlowStep Step { get; set; } = new FlowStep();
        public EleData Data { get; set; } = new EleData();
        public FlowDocument Document { get; set; } = new FlowDocument();

        [IgnoreDataMember]
        public IRunner Runner { get; set; }

        [IgnoreDataMember]
        public AutoResetEvent WaitHandle { get; set; }
    }

    public class FlowEnviron
    {
        public string HosCode { get; set; }
        public string DataId { get; set; }
        public string ProcId { get; set; }
        public string ProcName { get; set; }
        public string InstanceId { get; set; }

        public Guid FlowInstanceId
        {
            get { return string.IsNullOrEmpty(InstanceId) ? Guid.Empty : new Guid(InstanceId); }
        }

        public string AuthorId { get; set; }
        public string CompletedStepName { get; set; }
        public bool IsTerminate { get; set; }
        public int CodeVersion { get; set; }
        public string NodeId { get; set; }
        public object ReserveProp1 { get; set; }
        public Prisavia.Utilities.StaffEntity Staff { get; set; }
        public string StaffId { get; set; }
        public string StaffCode { get; set; }
        public string StaffName { get; set; }
        public string DeptId { get; set; }
        public string DeptCode { get; set; }
        public string DeptName { get; set; }
        public string RoleId { get; set; }
        public string RoleCode { get; set; }
        public string RoleName { get; set; }
        public Wrapper Wrapper { get; set; } = new Wrapper();
    }

    /// <summary>What the business side sets for its runner.</summary>
    public class Wrapper
    {
        public Type BusinessRunnerType { get; set; }
        public Type ModelType { get; set; }
        public bool ForciblyUseModelId { get; set; }

        /// <summary>The wrapper's settings by name.</summary>
        public Dictionary<string, object> GetSerializeParameters()
        {
            return GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(this));
        }
    }

    public class FlowStep
    {
        public string CurStep { get; set; }
        public string NextStep { get; set; }
        public string CurHandle { get; set; }
        public List<string> CurStepUserIds { get; set; } = new List<string>();
        public TokenNode DefineCurStep { get; set; } = new TokenNode();
        public List<TokenNode> DefineNextSteps { get; set; } = new List<TokenNode>();
        public List<string> DefineCurStepUserIds { get; set; } = new List<string>();
        public PickedUsers PickedUsers { get; set; } = new PickedUsers();
        public TriggerType TriggerType { get; set; } = new TriggerType();
    }

    /// <summary>What a step runs: the function called when it is sent on.</summary>
    public class TriggerType
    {
        public string EndFunc { get; set; }
    }

    public class TokenNode
    {
        public string Name { get; set; }
        public bool IsEnd { get; set; }
        public List<string> EnabledControls { get; set; } = new List<string>();
        public PickedUsers PickedUsers { get; set; } = new PickedUsers();
    }

    public enum PickedUsersType
    {
        User, Dept, Role
    }

    public class PickedUsers
    {
        public PickedUsersType Type { get; set; }
        public List<string> UserIds { get; set; } = new List<string>();
        public List<string> DeptIds { get; set; } = new List<string>();
        public List<string> RoleIds { get; set; } = new List<string>();
        public string Value { get; set; }
        public string HosCode { get; set; }
        public List<string> ResultUserIds { get; set; } = new List<string>();
    }

    public class EleData
    {
        public string DataPropName { get; set; }
        public string EleName { get; set; }
        public Type DataType { get; set; }

        /// <summary>The element's type; the same as DataType.</summary>
        public Type EleType
        {
            get { return DataType; }
            set { DataType = value; }
        }

        public string EleTypeName { get; set; }
        public object Value { get; set; }
        public List<EleData> Children { get; set; } = new List<EleData>();
        public int Depth { get; set; }
        public bool EleEnabled { get; set; }
    }

    public class FlowDocument
    {
        public string RunnerName { get; set; }
        public string SpecificTableName { get; set; }
        public string EntityName { get; set; }
    }

    public interface IRunner
    {
        bool IsSend(FlowMsg msg);
        object PostData(InvokeEventArgs args);
        FlowMsg GetData(FlowMsg msg);
    }

    public class InvokeEventArgs : EventArgs
    {
        public FlowMsg FlowMsg { get; set; }
        public bool IsFirstStep { get; set; }
        public bool IsNextStepEnd { get; set; }
        public bool IsSend { get; set; }
    }

    /// <summary>The parameter that carries the message into a workflow instance.</summary>
    public class Token
    {
        public FlowMsg FlowMsg { get; set; } = new FlowMsg();
    }

    public interface ITokenWorkflowActivity
    {
        Token Token { get; set; }
    }

    /// <summary>Runtime service that exchanges a message with a workflow instance.</summary>
    public abstract class MessagePump : WorkflowRuntimeService
    {
        public abstract FlowMsg GetData(Guid instanceId, FlowMsg msg);

        public abstract object PostData(Guid instanceId, FlowMsg msg);
    }

    public interface IStepNameProvider
    {
        string GetStepName(string originName, bool isReadOnly);
    }

    /// <summary>Base of business entities that the engine calls back; its members are not business columns.</summary>
    [Serializable]
    public class CallbackEntityBase : Prisavia.Utilities.ErpEntityBase
    {
    }

    /// <summary>The StepActivity element of a state in the markup: the step's controls, pick and end function.</summary>
    public class StepActivity
    {
        public string EnabledControls { get; set; }
        public string PickedUsersType { get; set; }
        public string UserIds { get; set; }
        public string DeptIds { get; set; }
        public string RoleIds { get; set; }
        public string EndFunc { get; set; }
    }
}
