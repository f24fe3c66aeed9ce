/*
 * Covers the rule helpers: running a sequential workflow type with input values and reading its
 * outputs, marking repeated steps, building the closing nodes when a step is sent, mapping office
 * role names to WorkflowPolicy's roles, and recalling an ended document. Node writes FlowNode rows
 * directly under fresh GUID process ids, so step history can be set up without running a flow, and
 * Environ builds the matching environment that StepNode reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Workflow.ComponentModel;
using Prisavia.Engine.Domain;
using Prisavia.Utilities;
using Prisavia.Workflow;
using Xunit;

namespace Prisavia.Engine.Tests
{
    /// <summary>
    /// A minimal activity for StartFlow: A and B are filled from the input dictionary by property
    /// name, Execute writes Sum, and a negative A faults the run.
    /// </summary>
    public class SumWorkflow : Activity
    {
        public int A { get; set; }
        public int B { get; set; }
        public int Sum { get; set; }

        protected override void Execute()
        {
            if (A < 0) throw new InvalidOperationException("负数");
            Sum = A + B;
        }
    }

    public class RulesTests
    {
        private static FlowEnviron Environ(string procId)
        {
            // DataId is built from the process id exactly as Node builds it, so StepNode finds the
            // rows Node wrote.
            return new FlowEnviron { HosCode = "H1", DataId = "D-" + procId, ProcId = procId, StaffId = "u1", InstanceId = Guid.NewGuid().ToString() };
        }

        private static void Node(string procId, string sendStep, string receiveStep, string receiver, bool ended)
        {
            // EndTime is null for an open node and the current time for an ended one, while
            // StartTime comes from the database clock.
            Db.Execute("INSERT INTO FlowNode (FlowNodeId, HosCode, DataId, ProcId, SendStepName, ReceiveStepName, Receiver, StartTime, EndTime) "
                + "VALUES (@p0, 'H1', @p1, @p2, @p3, @p4, @p5, now(), @p6)",
                Guid.NewGuid().ToString(), "D-" + procId, procId, sendStep, receiveStep, receiver, ended ? (object)DateTime.Now : null);
        }

        [Fact]
        public void StartFlowReturnsTheWorkflowsOutputsOrRethrowsItsFault()
        {
            // Outputs are keyed by property name: 1 + 2 gives Sum 3.
            var outputs = SequentialWorkflowFacade.StartFlow(typeof(SumWorkflow), new Dictionary<string, object> { { "A", 1 }, { "B", 2 } });
            Assert.Equal(3, outputs["Sum"]);

            // The workflow's own exception type and message come back unwrapped.
            var error = Assert.Throws<InvalidOperationException>(() =>
                SequentialWorkflowFacade.StartFlow(typeof(SumWorkflow), new Dictionary<string, object> { { "A", -1 } }));
            Assert.Equal("负数", error.Message);
        }

        [Fact]
        public void ARepeatedStepGetsTheNextRepeatMark()
        {
            string procId = Guid.NewGuid().ToString();
            // History is 审核, then 审核$1; with false GetStepName gives the next mark, $2, and with
            // true the latest existing one, $1, while 结束 gets no mark.
            Node(procId, "起草", "审核", "u3", true);
            Node(procId, "起草$1", "审核$1", "u3", true);
            var step = new StepNode(Environ(procId));

            Assert.Equal("审核$2", step.GetStepName("审核", false));
            Assert.Equal("审核$1", step.GetStepName("审核", true));
            Assert.Equal("结束", step.GetStepName("结束", false));
            Assert.Equal("审核", StepNode.ClearRemark("审核$2"));

            // Eleven nodes, 审核 then $1 to $10, check that marks compare as numbers: next is $11
            // and latest is $10, whereas text order would rank $9 above $10.
            string many = Guid.NewGuid().ToString();
            for (int i = 0; i <= 10; i++)
                Node(many, "起草", i == 0 ? "审核" : "审核$" + i, "u3", true);
            Assert.Equal("审核$11", new StepNode(Environ(many)).GetStepName("审核", false));
            Assert.Equal("审核$10", new StepNode(Environ(many)).GetStepName("审核", true));
        }

        [Fact]
        public void TheFinalNodesFollowTheFirstStepAndEndStepBranches()
        {
            string procId = Guid.NewGuid().ToString();
            // The process has no nodes yet, as at the first send.
            var step = new StepNode(Environ(procId));

            // Sending from the first step 起草 straight to 结束 yields one node for u3 that is already
            // closed.
            List<FlowNodeEntity> firstToEnd = step.GetFinalNodes("起草", new List<string> { "u3" }, "结束", true, true, true).Cast<FlowNodeEntity>().ToList();
            Assert.Equal("u3", firstToEnd.Single().Receiver);
            Assert.All(firstToEnd, x => Assert.NotEqual(DateTime.MinValue, x.EndTime));

            // With an open 审核 node for u3 and no users picked, sending to 结束 still yields one
            // closed node.
            Node(procId, "起草", "审核", "u3", false);
            List<object> laterToEnd = step.GetFinalNodes("审核", new List<string>(), "结束", false, true, true);
            Assert.NotEqual(DateTime.MinValue, ((FlowNodeEntity)laterToEnd.Single()).EndTime);

            // Going back to 起草: with the last flag false the result is empty, and with it true an
            // empty user list is rejected.
            Assert.Empty(step.GetFinalNodes("审核", new List<string> { "u1" }, "起草", false, false, false));
            var error = Assert.Throws<ArgumentException>(() => step.GetFinalNodes("审核", new List<string>(), "起草", false, false, true));
            Assert.Equal("选定的用户不能为空！", error.Message);
        }

        [Fact]
        public void WorkflowPolicyMapsOfficeRolesToItsBuiltInRoles()
        {
            var policy = new WorkflowPolicy();
            // ShiftRole maps role names to built-in roles; an empty name maps outside GetAllRoles,
            // and GetAllIssuer gives one issuer per role in the same order.
            Assert.Equal(WorkflowPolicy.RolesClerk, policy.ShiftRole("公文输入员"));
            Assert.Equal(WorkflowPolicy.RolesAdministrator, policy.ShiftRole("公文管理员"));
            Assert.Equal(WorkflowPolicy.RolesUser, policy.ShiftRole("审核员"));
            Assert.DoesNotContain(policy.ShiftRole(""), policy.GetAllRoles());
            Assert.Equal(policy.GetAllRoles(), policy.GetAllIssuer().Select(x => x.Role));
            // u9 is among the staff that Db's static constructor writes, whichever test runs first.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Db).TypeHandle);
            // u9 holds R9, named 公文管理员, so its issuers are the administrator role alone.
            Assert.Equal(new[] { WorkflowPolicy.RolesAdministrator },
                new Prisavia.Common.Domain.IssuerFactory().GetUserIssuer(typeof(WorkflowPolicy), "u9"));
        }

        [Fact]
        public void AnEndedDocumentIsRecalledOnlyByAnAdministrator()
        {
            // u1 drafts and sends to u3, and u3 ends the process; u1 then tries to recall it.
            string dataId = Db.SaveDefinition("UnstructuredRunner").Id;
            string procId = FlowTests.Send(new FlowFacade().GetData(FlowTests.Msg(dataId, "u1")), "审核", "u3").Id;
            FlowTests.Send(new FlowFacade().GetData(FlowTests.Msg(dataId, "u3", procId)), "结束");
            FlowEnviron environ = FlowTests.Msg(dataId, "u1", procId).Environ;

            var error = Assert.Throws<CustomException>(() => new FlowFacade().Rollback(environ, null));
            Assert.Equal("公文已经结束，非系统管理员无法召回！", error.Message);
            // u9 is the administrator; the recall clears the process end time and leaves u3's 审核
            // node open again.
            environ.StaffId = "u9";
            new FlowFacade().Rollback(environ, null);
            Assert.Equal(DBNull.Value, Db.Scalar("SELECT EndTime FROM FlowProc WHERE FlowProcId = @p0", procId));
            Assert.Equal("u3", Db.Scalar("SELECT Receiver FROM FlowNode WHERE ProcId = @p0 AND EndTime IS NULL", procId));
        }
    }
}
