/*
 * Shared fixtures: the flow markup, a three-state machine 起草 → 审核 → 结束; seed rows for two roles, a
 * department and four staff; and helpers that run one SQL statement with positional parameters.
 * SaveDefinition stores a definition of that markup through FlowDataFacade, and the flow tests run
 * against it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Npgsql;
using Prisavia.Engine.Domain;
using Prisavia.Ormapping;
using Xunit;

// The engine keeps static caches and one database: test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prisavia.Engine.Tests
{
    /// <summary>The test database and the flow definition of DESIGN.md that the tests share.</summary>
    public static class Db
    {
        /// <summary>
        /// {0} is replaced by SaveDefinition's end function; 起草 enables Title and Amount and picks
        /// role R1, while 审核 picks user u3.
        /// </summary>
        public const string Markup = @"<StateMachineWorkflowActivity x:Class=""Prisavia.Workflow.CustomWorkflow1""
    InitialStateName=""起草"" CompletedStateName=""结束""
    xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/workflow""
    xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
  <StateActivity x:Name=""起草"">
    <StepActivity EnabledControls=""Title,Amount"" PickedUsersType=""Role"" RoleIds=""R1"" EndFunc=""{0}"" />
    <EventDrivenActivity x:Name=""起草_送审""><SetStateActivity TargetStateName=""审核"" /></EventDrivenActivity>
  </StateActivity>
  <StateActivity x:Name=""审核"">
    <StepActivity PickedUsersType=""User"" UserIds=""u3"" />
    <EventDrivenActivity x:Name=""审核_通过""><SetStateActivity TargetStateName=""结束"" /></EventDrivenActivity>
  </StateActivity>
  <StateActivity x:Name=""结束"" />
</StateMachineWorkflowActivity>";

        /// <summary>
        /// Runs once, before Db's first use, and ON CONFLICT keeps it repeatable on a database that
        /// already holds these rows.
        /// </summary>
        static Db()
        {
            Execute(@"INSERT INTO HspRole VALUES ('R1','H1','审核员'),('R9','H1','公文管理员') ON CONFLICT DO NOTHING;
                INSERT INTO HspDepartment VALUES ('D1','H1','办公室') ON CONFLICT DO NOTHING;
                INSERT INTO HspStaff VALUES ('u1','H1','张三',1,1,'D1',NULL,'P1'),('u2','H1','李四',2,1,'D1','R1',NULL),
                    ('u3','H1','王五',3,1,NULL,'R1',NULL),('u9','H1','管理员',9,1,NULL,'R9',NULL) ON CONFLICT DO NOTHING;");
        }

        public static int Execute(string sql, params object[] values)
        {
            // Returns the number of rows affected.
            return Run(command => command.ExecuteNonQuery(), sql, values);
        }

        public static object Scalar(string sql, params object[] values)
        {
            return Run(command => command.ExecuteScalar(), sql, values);
        }

        private static T Run<T>(Func<NpgsqlCommand, T> work, string sql, object[] values)
        {
            // Each call opens and disposes its own connection, so no state carries over between
            // statements.
            using (var conn = new NpgsqlConnection(MappingFacade.GetConnectionString()))
            {
                conn.Open();
                using (var command = new NpgsqlCommand(sql, conn))
                {
                    // Values bind to @p0, @p1 and so on by position, and null becomes DBNull so it
                    // is written as SQL NULL.
                    for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
                    return work(command);
                }
            }
        }

        /// <summary>Saves a definition of the shared markup, as a designer would.</summary>
        public static FlowDataEntity SaveDefinition(string runnerName, string endFunc = "")
        {
            // With the default empty endFunc, the markup's EndFunc attribute is left empty.
            var flowData = new FlowDataEntity
            {
                Name = "请示", HosCode = "H1", RunnerName = runnerName, Dntype = "1",
                FlowXoml = Markup.Replace("{0}", endFunc), FlowRules = "<RuleDefinitions />"
            };
            return new FlowDataFacade().SaveFlowData(flowData);
        }
    }
}
