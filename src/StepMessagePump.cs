/*
 * Serves the step messages of a state machine workflow instance. GetData and PostData both first
 * fill msg.Step through DefineStep, using the instance's current state and its possible
 * transitions, then hand msg to msg.Runner. PostData then moves the instance to msg.Step.NextStep
 * and runs it on the manual scheduler. The state changes only after the runner's PostData returns
 * without throwing.
 */
using System;
using System.Linq;
using System.Workflow.Activities;
using System.Workflow.Runtime.Hosting;
using Prisavia.Workflow;

namespace Prisavia.Engine.Domain
{
    /// <summary>
    /// 步骤消息泵：按实例的当前状态填写步骤定义，交给跑道取数或提交，并把实例移到下一步
    /// </summary>
    public class StepMessagePump : MessagePump
    {
        /// <summary>
        /// This is the read path, so the workflow state is left unchanged.
        /// </summary>
        public override FlowMsg GetData(Guid instanceId, FlowMsg msg)
        {
            DefineStep(new StateMachineWorkflowInstance(Runtime, instanceId), msg);
            return msg.Runner.GetData(msg);
        }

        public override object PostData(Guid instanceId, FlowMsg msg)
        {
            StateMachineWorkflowInstance instance = new StateMachineWorkflowInstance(Runtime, instanceId);
            DefineStep(instance, msg);
            InvokeEventArgs args = new InvokeEventArgs();
            args.FlowMsg = msg;
            // The step counts as the first step when the instance still sits in its initial state.
            args.IsFirstStep = instance.CurrentStateName == instance.StateMachineWorkflow.InitialStateName;
            // NextStep is compared as given here, while SetState below receives ClearRemark's form
            // of it.
            args.IsNextStepEnd = msg.Step.NextStep == instance.StateMachineWorkflow.CompletedStateName;
            // The message always sends when there is no ProcId. Otherwise the runner decides, and
            // IsSend is called only in that case.
            args.IsSend = string.IsNullOrEmpty(msg.Environ.ProcId) || msg.Runner.IsSend(msg);
            object result = msg.Runner.PostData(args);
            instance.SetState(StepNode.ClearRemark(msg.Step.NextStep));
            // The manual scheduler runs queued workflow work only when RunWorkflow is called, so
            // without this call the transition would not be processed.
            Runtime.GetService<ManualWorkflowSchedulerService>().RunWorkflow(instanceId);
            return result;
        }

        private static void DefineStep(StateMachineWorkflowInstance instance, FlowMsg msg)
        {
            StateMachineWorkflowActivity workflow = instance.StateMachineWorkflow;
            // The current node and one node per name from PossibleStateTransitions are built
            // through GetTokenNode.
            msg.Step.DefineCurStep = GetTokenNode(workflow, instance.CurrentState);
            msg.Step.DefineNextSteps = instance.PossibleStateTransitions
                .Select(name => GetTokenNode(workflow, workflow.States[name])).ToList();
            msg.Step.TriggerType.EndFunc = instance.CurrentState.Step == null ? null : instance.CurrentState.Step.EndFunc;
            // A CurStep already set by the caller is kept. It is filled from the state only when
            // null or empty.
            if (string.IsNullOrEmpty(msg.Step.CurStep))
                msg.Step.CurStep = instance.CurrentStateName;
        }

        private static TokenNode GetTokenNode(StateMachineWorkflowActivity workflow, StateActivity state)
        {
            TokenNode node = new TokenNode();
            node.Name = state.Name;
            // IsEnd marks only the workflow's completed state.
            node.IsEnd = state.Name == workflow.CompletedStateName;
            StepActivity step = state.Step;
            if (step != null)
            {
                node.EnabledControls = Split(step.EnabledControls);
                // Enum.Parse is case-sensitive and throws ArgumentException for a name that is not
                // a member. States without a step keep the node's defaults.
                if (!string.IsNullOrEmpty(step.PickedUsersType))
                    node.PickedUsers.Type = (PickedUsersType)Enum.Parse(typeof(PickedUsersType), step.PickedUsersType);
                node.PickedUsers.UserIds = Split(step.UserIds);
                node.PickedUsers.DeptIds = Split(step.DeptIds);
                node.PickedUsers.RoleIds = Split(step.RoleIds);
            }
            return node;
        }

        private static System.Collections.Generic.List<string> Split(string list)
        {
            // " a, ,b ," gives ["a", "", "b"]: RemoveEmptyEntries drops the trailing empty piece,
            // but " " is not empty and trims to "". Null gives an empty list.
            return (list ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
        }
    }
}
