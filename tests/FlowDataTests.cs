/*
 * Tests the flow definition store. Saving compiles the workflow markup into an assembly and writes
 * a FlowData row, and saving again raises CodeVersion and replaces Code. A definition whose markup
 * or rules do not compile is refused and no row is written. Reads go through GetFlowData,
 * GetFlowDatas and a cached runner lookup that RefreshCache clears. Each test creates its own
 * definition through the Db helper and checks the results directly against the FlowData table, so
 * no test relies on rows made by another.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Prisavia.Engine.Domain;
using Prisavia.Workflow;
using Xunit;

namespace Prisavia.Engine.Tests
{
    public class FlowDataTests
    {
        [Fact]
        public void SaveFlowDataCompilesTheMarkupAndStoresANewDefinition()
        {
            FlowDataEntity saved = Db.SaveDefinition("UnstructuredRunner");

            Assert.Equal(1, saved.CodeVersion);
            Assert.Equal(32, saved.Code.Length);
            // The compiled assembly must exist in the compile base directory under the name
            // Wfassembly + Id + _1_ + Code + .dll, so any change to that naming breaks this check.
            Assert.True(File.Exists(Path.Combine(BlockCompiler.GetCompileBaseDirectory(), "Wfassembly" + saved.Id + "_1_" + saved.Code + ".dll")));
            // The FlowBytes handed back to the caller must match the stored column byte for byte.
            Assert.Equal(saved.FlowBytes, (byte[])Db.Scalar("SELECT FlowBytes FROM FlowData WHERE FlowDataId = @p0", saved.Id));
        }

        [Fact]
        public void SavingAgainRaisesTheVersionAndARemoteTypeIsNotCompiled()
        {
            FlowDataEntity saved = Db.SaveDefinition("UnstructuredRunner");
            string firstCode = saved.Code;
            // Saving the same entity a second time takes the update path: the stored version
            // becomes 2 and a new Code replaces the first one.
            saved = new FlowDataFacade().SaveFlowData(saved);
            Assert.Equal(2, (int)Db.Scalar("SELECT CodeVersion FROM FlowData WHERE FlowDataId = @p0", saved.Id));
            Assert.NotEqual(firstCode, (string)Db.Scalar("SELECT Code FROM FlowData WHERE FlowDataId = @p0", saved.Id));

            // With Dntype 11 the save skips compilation, which the test name ties to a remote
            // type: the invalid markup raises nothing, FlowBytes stays null and the version starts
            // at 1.
            var remote = new FlowDataEntity { Name = "远程", HosCode = "H1", Dntype = "11", FlowXoml = "not markup", RunnerName = "UnstructuredRunner" };
            remote = new FlowDataFacade().SaveFlowData(remote);
            Assert.Null(remote.FlowBytes);
            Assert.Equal(1, (int)Db.Scalar("SELECT CodeVersion FROM FlowData WHERE FlowDataId = @p0", remote.Id));

            var msg = new FlowMsg();
            msg.Environ.DataId = remote.Id;
            // This lookup runs before the runner name changes, so the final assertion shows that
            // saving a definition makes the lookup return the new runner name instead of the one
            // it returned here.
            FlowData.GetRunnerNameAndCodeVersion(msg);
            remote.RunnerName = "StructuredRunner";
            new FlowDataFacade().SaveFlowData(remote);
            // The runner name on the message is cleared so that the value asserted next is the one
            // this lookup writes.
            msg.Document.RunnerName = null;
            Assert.Equal("StructuredRunner", FlowData.GetRunnerNameAndCodeVersion(msg).Document.RunnerName);
        }

        [Theory]
        [InlineData("<StateMachineWorkflowActivity InitialStateName=\"A\" CompletedStateName=\"B\" />", "<RuleDefinitions />")]
        [InlineData(Db.Markup, "<RuleDefinitions>")]
        public void MarkupOrRulesThatDoNotCompileAreRefusedAndNothingIsSaved(string xoml, string rules)
        {
            // A fresh Guid name lets the row count below prove that this attempt alone wrote
            // nothing.
            string name = Guid.NewGuid().ToString();
            // The first case is a state machine whose named initial and completed states have no
            // matching states. The second uses Db.Markup with an unclosed rules document.
            // Replacing {0} with nothing fills the placeholder in Db.Markup.
            var flowData = new FlowDataEntity { Name = name, HosCode = "H1", FlowXoml = xoml.Replace("{0}", ""), FlowRules = rules };

            // The failure surfaces as an ArgumentException whose message starts with the
            // compile-error prefix.
            var error = Assert.Throws<ArgumentException>(() => new FlowDataFacade().SaveFlowData(flowData));
            Assert.StartsWith("编译时发生了错误", error.Message);
            Assert.Equal(0L, (long)Db.Scalar("SELECT count(*) FROM FlowData WHERE Name = @p0", name));
        }

        [Fact]
        public void GetFlowDataAndGetFlowDatasReadTheSavedDefinitions()
        {
            FlowDataEntity saved = Db.SaveDefinition("StructuredRunner");
            var facade = new FlowDataFacade();

            FlowDataEntity read = facade.GetFlowData(saved.Id);
            Assert.Equal("StructuredRunner", read.RunnerName);
            Assert.Equal(saved.FlowXoml, read.FlowXoml);
            // An unknown id yields null rather than an exception.
            Assert.Null(facade.GetFlowData("none"));

            // The definition saved here must be listed for H1, 请 and 1, while the same query with
            // 2, or with HosCode H2 and no other filter, returns no rows.
            DataTable list = facade.GetFlowDatas("H1", "请", "1");
            Assert.Contains(list.AsEnumerable(), row => (string)row["Id"] == saved.Id);
            Assert.Equal(0, facade.GetFlowDatas("H1", "请", "2").Rows.Count);
            Assert.Equal(0, facade.GetFlowDatas("H2", null, null).Rows.Count);
        }

        [Fact]
        public void RefreshCacheMakesTheNextStartReadTheNewVersion()
        {
            FlowDataEntity saved = Db.SaveDefinition("UnstructuredRunner");
            var msg = new FlowMsg();
            msg.Environ.DataId = saved.Id;
            // The first lookup reads version 1 from the table.
            Assert.Equal(1, FlowData.GetRunnerNameAndCodeVersion(msg).Environ.CodeVersion);

            // Changing the row directly bypasses the facade, and the next lookup still reports
            // version 1, showing the value is kept between calls.
            Db.Execute("UPDATE FlowData SET CodeVersion = 7, RunnerName = 'StructuredRunner' WHERE FlowDataId = @p0", saved.Id);
            msg.Document.RunnerName = null;
            Assert.Equal(1, FlowData.GetRunnerNameAndCodeVersion(msg).Environ.CodeVersion);

            // RefreshCache takes a list of definition ids; afterwards the next lookup sees both
            // version 7 and the new runner name.
            new FlowDataFacade().RefreshCache(new List<string> { saved.Id });
            msg.Document.RunnerName = null;
            FlowData.GetRunnerNameAndCodeVersion(msg);
            Assert.Equal(7, msg.Environ.CodeVersion);
            Assert.Equal("StructuredRunner", msg.Document.RunnerName);
        }
    }
}
