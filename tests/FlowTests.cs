/*
 * Drives documents through the workflow facade end to end against the database. GetData opens or
 * reopens a document, PostData (through Send) moves it to a chosen next step and receivers, Back
 * and Rollback move it backwards, and ViewData and ShowTraceData read it. The helpers build a
 * FlowMsg for one staff member, optionally tied to an existing process, so most tests first Draft
 * a document from u1 to u3 at 审核 and then act on it as another user. Leave and LeaveForm are the
 * types that the business and structured runners save. Assertions read the FlowProc, FlowNode and
 * FlowProp rows directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Prisavia.Engine.Domain;
using Prisavia.Utilities;
using Prisavia.Workflow;
using Xunit;

namespace Prisavia.Engine.Tests
{
    /// <summary>
    /// Business entity for the default business runner test; Title reports each change through
    /// SendPropertyChanged, while Amount is a plain auto-property.
    /// </summary>
    public class Leave : ErpEntityBase
    {
        private string _title;
        public string Title
        {
            get { return _title; }
            set { _title = value; SendPropertyChanged("Title", typeof(string), value); }
        }
        public int Amount { get; set; }
    }

    /// <summary>
    /// Row type for the structured runner test, matching the LeaveForm table created there with
    /// columns Title and Amount.
    /// </summary>
    public class LeaveForm : CallbackEntityBase
    {
        public string Title { get; set; }
        public int? Amount { get; set; }
    }

    public class FlowTests
    {
        /// <summary>
        /// Created once, when the class is first used, and shared by every test that opens the
        /// unstructured definition.
        /// </summary>
        private static readonly string Unstructured = Db.SaveDefinition("UnstructuredRunner").Id;

        /// <summary>
        /// Builds a message at H1 for staffId. StaffName is the id followed by 名, and a null procId
        /// means a new document. FuncTests also uses this helper.
        /// </summary>
        public static FlowMsg Msg(string dataId, string staffId, string procId = null)
        {
            var msg = new FlowMsg();
            msg.Environ.HosCode = "H1";
            msg.Environ.DataId = dataId;
            msg.Environ.StaffId = staffId;
            msg.Environ.StaffName = staffId + "名";
            msg.Environ.ProcId = procId;
            return msg;
        }

        /// <summary>
        /// Sets the target step, appends the given receivers to any already picked, and posts; the
        /// cast assumes PostData returns the process entity.
        /// </summary>
        public static FlowProcEntity Send(FlowMsg msg, string nextStep, params string[] users)
        {
            msg.Step.NextStep = nextStep;
            msg.Step.PickedUsers.ResultUserIds.AddRange(users);
            return (FlowProcEntity)new FlowFacade().PostData(msg);
        }

        /// <summary>
        /// When data is given it replaces the message's Data before GetData runs, which is how the
        /// business runner tests pass their DataType.
        /// </summary>
        private static FlowMsg Open(string dataId, string staffId, string procId = null, EleData data = null)
        {
            FlowMsg msg = Msg(dataId, staffId, procId);
            if (data != null) msg.Data = data;
            return new FlowFacade().GetData(msg);
        }

        private static EleData Fields(string title)
        {
            var data = new EleData();
            data.Children.Add(new EleData { DataPropName = "Title", Value = title });
            return data;
        }

        /// <summary>A new document sent from 起草 to 审核 (u3) by u1.</summary>
        private static string Draft(string dataId, string title = "T1")
        {
            FlowMsg msg = Open(dataId, "u1");
            msg.Data = Fields(title);
            return Send(msg, "审核", "u3").Id;
        }

        /// <summary>
        /// Counts FlowNode rows of one process; where is pasted into the SQL as written, so callers
        /// pass literal conditions.
        /// </summary>
        private static object NodeCount(string procId, string where)
        {
            return Db.Scalar("SELECT count(*) FROM FlowNode WHERE ProcId = @p0 AND " + where, procId);
        }

        /// <summary>
        /// Reads the facade's private static _workflowRuntime by reflection to count the workflows
        /// held in memory, which lets a test check that a refused post leaves none behind.
        /// </summary>
        private static int LoadedWorkflows()
        {
            var runtime = (System.Workflow.Runtime.WorkflowRuntime)typeof(StateMachineWorkflowFacade)
                .GetField("_workflowRuntime", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return runtime.GetLoadedWorkflows().Count;
        }

        [Fact]
        public void GetDataOpensANewDocumentAtTheInitialStep()
        {
            FlowMsg msg = Open(Unstructured, "u1");

            // Step 起草 allows editing Title and Amount, picks receivers by role, and offers only
            // 审核, which is not an end, as the next step; its candidate users are u2 and u3.
            Assert.Equal("起草", msg.Step.DefineCurStep.Name);
            Assert.Equal(new[] { "Title", "Amount" }, msg.Step.DefineCurStep.EnabledControls);
            Assert.Equal(PickedUsersType.Role, msg.Step.DefineCurStep.PickedUsers.Type);
            Assert.Equal("审核", msg.Step.DefineNextSteps.Single().Name);
            Assert.False(msg.Step.DefineNextSteps.Single().IsEnd);
            Assert.Equal(new[] { "u2", "u3" }, msg.Step.DefineCurStepUserIds);
        }

        [Fact]
        public void PostDataSavesTheProcessTheNodesAndTheFormTogether()
        {
            FlowMsg msg = Open(Unstructured, "u1");
            msg.Data = Fields("T1");
            FlowProcEntity proc = Send(msg, "审核", "u3");

            // One PostData call writes the FlowProc row with u1 as author and 审核 as step, a start
            // node for u1 with an empty SendStepName, an open node for u3 sent from 起草, and the
            // Title value in FlowProp.
            Assert.Equal("u1", Db.Scalar("SELECT AuthorId FROM FlowProc WHERE FlowProcId = @p0", proc.Id));
            Assert.Equal("审核", Db.Scalar("SELECT StepName FROM FlowProc WHERE FlowProcId = @p0", proc.Id));
            Assert.Equal("王五", Db.Scalar("SELECT Handler FROM FlowProc WHERE FlowProcId = @p0", proc.Id));
            Assert.Equal(1L, NodeCount(proc.Id, "SendStepName = '' AND Receiver = 'u1'"));
            Assert.Equal(1L, NodeCount(proc.Id, "SendStepName = '起草' AND Receiver = 'u3' AND EndTime IS NULL"));
            Assert.Equal("T1", Db.Scalar("SELECT EleValue FROM FlowProp WHERE ProcId = @p0", proc.Id));

            // Sending with no receivers is refused with the empty-selection message, and the
            // loaded workflow count shows that the failed attempt leaves no workflow in memory.
            int loaded = LoadedWorkflows();
            Assert.Equal("选定的用户不能为空！", Assert.Throws<ArgumentException>(() => Send(Open(Unstructured, "u1"), "审核")).Message);
            Assert.Equal(loaded, LoadedWorkflows());
        }

        [Fact]
        public void TheReceiverFindsTheStepItsReceiversAndTheData()
        {
            string procId = Draft(Unstructured);
            string nodeId = (string)Db.Scalar("SELECT FlowNodeId FROM FlowNode WHERE ProcId = @p0 AND Receiver = 'u3'", procId);
            FlowMsg msg = Msg(Unstructured, "u3", procId);
            // Passing the receiver's NodeId makes GetData mark that node as read, which the
            // ReadTime check at the end confirms.
            msg.Environ.NodeId = nodeId;
            msg = new FlowFacade().GetData(msg);

            Assert.Equal("审核", msg.Step.CurStep);
            Assert.Equal(new[] { "u3" }, msg.Step.CurStepUserIds);
            Assert.Equal("u1", msg.Environ.AuthorId);
            // From 审核 the only next step is an end.
            Assert.True(msg.Step.DefineNextSteps.Single().IsEnd);
            Assert.Equal("T1", msg.Data.Children.Single(x => x.DataPropName == "Title").Value);
            Assert.NotNull(Db.Scalar("SELECT ReadTime FROM FlowNode WHERE FlowNodeId = @p0", nodeId) as DateTime?);
        }

        [Fact]
        public void BackReturnsTheDocumentToItsSenderWithARepeatMark()
        {
            string procId = Draft(Unstructured);
            // When u3 sends the document back, the step becomes 起草$1, the repeat mark of a step
            // entered again, and a new open node goes to u1.
            new FlowFacade().Back(Open(Unstructured, "u3", procId));

            Assert.Equal("起草$1", Db.Scalar("SELECT StepName FROM FlowProc WHERE FlowProcId = @p0", procId));
            Assert.Equal(1L, NodeCount(procId, "SendStepName = '审核' AND ReceiveStepName = '起草$1' AND Receiver = 'u1' AND EndTime IS NULL"));
            // GetLastStep for u1 returns exactly one node: the one u3 received at 审核.
            List<FlowNodeEntity> last = new FlowFacade().GetLastStep(Msg(Unstructured, "u1", procId).Environ);
            Assert.Equal("审核", last.Single().ReceiveStepName);
            Assert.Equal("u3", last.Single().Receiver);

            FlowMsg again = Open(Unstructured, "u1", procId);
            // On reopening, CurStep shows the plain name without the mark, yet posting to 审核 again
            // stores 审核$1.
            Assert.Equal("起草", again.Step.CurStep);
            Send(again, "审核", "u3");
            Assert.Equal("审核$1", Db.Scalar("SELECT StepName FROM FlowProc WHERE FlowProcId = @p0", procId));
        }

        [Fact]
        public void ARepeatedStepWithTwoReceiversIsSentOnFromItsOwnPass()
        {
            string procId = Send(Open(Unstructured, "u1"), "审核", "u2", "u3").Id;
            List<FlowNodeEntity> last = new FlowFacade().GetLastStep(Msg(Unstructured, "u1", procId).Environ);
            // Before any back, the last step u1 sees is the 起草 node.
            Assert.Equal("起草", last.Single().ReceiveStepName);
            new FlowFacade().Back(Open(Unstructured, "u3", procId));
            Send(Open(Unstructured, "u1", procId), "审核", "u2", "u3");
            new FlowFacade().Back(Open(Unstructured, "u3", procId));

            // After two back passes made by u3 with receivers u2 and u3, no node of the repeated
            // pass 审核$1 is left open and u1 holds a single open node at 起草$2.
            Assert.Equal(0L, NodeCount(procId, "ReceiveStepName = '审核$1' AND EndTime IS NULL"));
            Assert.Equal(1L, NodeCount(procId, "ReceiveStepName = '起草$2' AND Receiver = 'u1' AND EndTime IS NULL"));
        }

        [Fact]
        public void AfterAnotherRoundBackGoesToTheLatestSenderAndTheAuthorStays()
        {
            // Builds a definition from Db.Markup with an extra state 会签, inserted before 结束, whose
            // event leads back to 审核.
            string dataId = new FlowDataFacade().SaveFlowData(new FlowDataEntity { Name = "会签", HosCode = "H1", RunnerName = "UnstructuredRunner",
                FlowXoml = Db.Markup.Replace("{0}", "").Replace("<StateActivity x:Name=\"结束\" />", "<StateActivity x:Name=\"会签\"><EventDrivenActivity x:Name=\"会签_送审\">"
                    + "<SetStateActivity TargetStateName=\"审核\" /></EventDrivenActivity></StateActivity><StateActivity x:Name=\"结束\" />") }).Id;
            // Path: u1 drafts to u3, u3 backs to u1, u2 sends to 会签 for u9, u9 sends to 审核 for u3,
            // and u3 backs again.
            string procId = Draft(dataId);
            new FlowFacade().Back(Open(dataId, "u3", procId));
            Send(Open(dataId, "u2", procId), "会签", "u9");
            Send(Open(dataId, "u9", procId), "审核", "u3");
            new FlowFacade().Back(Open(dataId, "u3", procId));

            // The second back goes to u9 at 会签$1, the latest sender, not to u1, while AuthorId
            // stays u1.
            Assert.Equal("u1", Db.Scalar("SELECT AuthorId FROM FlowProc WHERE FlowProcId = @p0", procId));
            Assert.Equal("会签$1", Db.Scalar("SELECT StepName FROM FlowProc WHERE FlowProcId = @p0", procId));
            Assert.Equal(1L, NodeCount(procId, "ReceiveStepName = '会签$1' AND Receiver = 'u9' AND EndTime IS NULL"));
        }

        [Fact]
        public void PostDataToTheCompletedStateEndsTheDocument()
        {
            string procId = Draft(Unstructured);
            // Posting to 结束 with no receivers is accepted. It stamps the process EndTime and
            // closes every node. Reopening then reports IsTerminate and still reads the saved
            // Title.
            Send(Open(Unstructured, "u3", procId), "结束");

            Assert.NotNull(Db.Scalar("SELECT EndTime FROM FlowProc WHERE FlowProcId = @p0", procId) as DateTime?);
            Assert.Equal(0L, NodeCount(procId, "EndTime IS NULL"));
            FlowMsg ended = Open(Unstructured, "u3", procId);
            Assert.True(ended.Environ.IsTerminate);
            Assert.Equal("T1", ended.Data.Children.Single(x => x.DataPropName == "Title").Value);
        }

        [Fact]
        public void ViewDataIsRefusedToAStaffMemberOutsideTheProcess()
        {
            string procId = Draft(Unstructured);
            // u3 is a receiver of the process and may view it; u2 has no node in it and is refused
            // with the not-in-process message.
            FlowMsg view = new FlowFacade().ViewData(Msg(Unstructured, "u3", procId));
            Assert.Equal("T1", view.Data.Children.Single().Value);

            var error = Assert.Throws<ArgumentException>(() => new FlowFacade().ViewData(Msg(Unstructured, "u2", procId)));
            Assert.Equal("当前用户不处于流程之中，访问为非法！", error.Message);
        }

        [Fact]
        public void ShowTraceDataReadsASavedVersion()
        {
            // This definition keeps a copy of the data for each pass. v1 comes from the draft and
            // v2 from the resubmit, read back by ReserveProp1 with CompletedStepName 起草; with no
            // version given, v2 is returned.
            string dataId = Db.SaveDefinition("UnstructuredRunnerHasTrace").Id;
            string procId = Draft(dataId, "v1");
            FlowMsg resubmit = Msg(dataId, "u1", procId);
            // CurStep is set by hand, so u1 posts again without calling GetData first.
            resubmit.Step.CurStep = "起草";
            resubmit.Data = Fields("v2");
            Send(resubmit, "审核", "u3");

            foreach (string version in new[] { "1", "2" })
            {
                FlowMsg msg = Msg(dataId, "u3", procId);
                msg.Environ.ReserveProp1 = version;
                msg.Environ.CompletedStepName = "起草";
                Assert.Equal("v" + version, new FlowFacade().ShowTraceData(msg).Data.Children.Single().Value);
            }
            Assert.Equal("v2", new FlowFacade().ShowTraceData(Msg(dataId, "u3", procId)).Data.Children.Single().Value);
            Assert.Throws<ArgumentException>(() => new FlowFacade().ShowTraceData(Msg(dataId, "u2", procId)));

            FlowMsg open = Msg(dataId, "u1");
            // With Children set to null, GetData rebuilds the field list from the definition,
            // giving Title then Amount.
            open.Data.Children = null;
            Assert.Equal(new[] { "Title", "Amount" }, new FlowFacade().GetData(open).Data.Children.Select(x => x.DataPropName));
        }

        [Fact]
        public void RollbackIsForTheSenderOrAnAdministrator()
        {
            string procId = Draft(Unstructured);
            // The environment comes from u2 opening the document. As u2 the rollback is refused.
            // As u1, the sender, it moves the process back to 起草, leaving no closed node at 起草 and
            // no node sent from it.
            FlowEnviron environ = Open(Unstructured, "u2", procId).Environ;

            var error = Assert.Throws<CustomException>(() => new FlowFacade().Rollback(environ, null));
            Assert.Equal("公文已被用户处理，无法召回！", error.Message);

            environ.StaffId = "u1";
            new FlowFacade().Rollback(environ, null);
            Assert.Equal("起草", Db.Scalar("SELECT StepName FROM FlowProc WHERE FlowProcId = @p0", procId));
            Assert.Equal(0L, NodeCount(procId, "ReceiveStepName = '起草' AND EndTime IS NOT NULL"));
            Assert.Equal(0L, NodeCount(procId, "SendStepName = '起草'"));

            environ.StaffId = "u9";
            // As u9, a rollback with the explicit target 审核 succeeds; the test name ties this case
            // to an administrator.
            new FlowFacade().Rollback(environ, "审核");
            Assert.Equal("审核", Db.Scalar("SELECT StepName FROM FlowProc WHERE FlowProcId = @p0", procId));
        }

        [Fact]
        public void TheDefaultBusinessRunnerSavesTheBusinessTypeAndReadsItBack()
        {
            // The Leave table is created if missing, and a Guid title singles out this run's row
            // among earlier ones.
            Db.Execute("CREATE TABLE IF NOT EXISTS gdaflow.Leave (LeaveId text, HosCode text, Title text)");
            string title = Guid.NewGuid().ToString();
            string dataId = Db.SaveDefinition("BusinessRunner").Id;
            // The DataType Leave is set on the data passed to GetData, both when opening and when
            // reading back.
            FlowMsg msg = Open(dataId, "u1", null, new EleData { DataType = typeof(Leave) });
            msg.Data = new EleData { DataType = typeof(Leave), Value = new Leave { Title = title, Amount = 3 } };
            string procId = Send(msg, "审核", "u3").Id;
            // Process ids from this runner start with Flow.
            Assert.StartsWith("Flow", procId);

            FlowMsg read = Open(dataId, "u3", procId, new EleData { DataType = typeof(Leave) });
            Assert.Equal(title, ((Leave)read.Data.Value).Title);
            Assert.Equal(3, ((Leave)read.Data.Value).Amount);
            Send(read, "结束");
            // After the document reaches 结束, exactly one Leave row has this title and its LeaveId
            // is not empty.
            Assert.Equal(1L, Db.Scalar("SELECT count(*) FROM gdaflow.Leave WHERE Title = @p0", title));
            Assert.NotEqual("", Db.Scalar("SELECT LeaveId FROM gdaflow.Leave WHERE Title = @p0", title));
        }

        [Fact]
        public void TheReserveDataRunnerSavesTheFieldsAndReadsThemBack()
        {
            string dataId = Db.SaveDefinition("BusinessRunner").Id;
            FlowMsg msg = Msg(dataId, "u1");
            // The runner type is set on the message's wrapper before GetData, both for the sender
            // and for the reader.
            msg.Environ.Wrapper.BusinessRunnerType = typeof(ReserveDataBusinessRunner);
            msg = new FlowFacade().GetData(msg);
            // The field sits inside the group 组, and reading back returns it as the single child.
            msg.Data = new EleData { Children = { new EleData { EleName = "组", Children = { new EleData { DataPropName = "Title", Value = "R1" } } } } };
            string procId = Send(msg, "审核", "u3").Id;
            Assert.StartsWith("F", procId);
            // A FlowProp row with another DataId under the same process is added here; the final
            // check shows that ending the document leaves it in place.
            Db.Execute("INSERT INTO FlowProp (FlowPropId, HosCode, DataId, ProcId, EleValue) VALUES (@p0, 'H1', 'other', @p1, 'kept')", procId + "o", procId);

            FlowMsg read = Msg(dataId, "u3", procId);
            read.Environ.Wrapper.BusinessRunnerType = typeof(ReserveDataBusinessRunner);
            read = new FlowFacade().GetData(read);
            Assert.Equal("R1", read.Data.Children.Single().Value);
            Send(read, "结束");
            Assert.Equal("kept", Db.Scalar("SELECT EleValue FROM FlowProp WHERE ProcId = @p0 AND DataId = 'other'", procId));
        }

        [Fact]
        public void TheStructuredRunnerSavesARowOfItsTableAndReadsItBack()
        {
            Db.Execute("CREATE TABLE IF NOT EXISTS gdaflow.LeaveForm (LeaveFormId text, Title text, Amount int)");
            string dataId = Db.SaveDefinition("StructuredRunner").Id;
            FlowMsg msg = Open(dataId, "u1");
            // SpecificTableName names the table the structured runner writes to; it is set on both
            // the sending and the reading message.
            msg.Document.SpecificTableName = "LeaveForm";
            msg.Data = new EleData { DataType = typeof(LeaveForm), Value = new LeaveForm { Title = "出差", Amount = 2 } };
            string procId = Send(msg, "审核", "u3").Id;

            FlowMsg read = Msg(dataId, "u3", procId);
            read.Document.SpecificTableName = "LeaveForm";
            read.Data.DataType = typeof(LeaveForm);
            var form = (LeaveForm)new FlowFacade().GetData(read).Data.Value;
            Assert.Equal("出差", form.Title);
            Assert.Equal(2, form.Amount);
        }
    }
}
