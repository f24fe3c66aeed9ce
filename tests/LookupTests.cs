/*
 * Exercises the read-side facades against the shared test database: picking users by role, user
 * and department, the unit-scoped pick lists, the to-do and document lists built from flows sent
 * through the FlowTests helpers, process deletion, and document-type and softdog lookups. Each
 * test writes its own rows, often keyed by a fresh GUID or a freshly saved definition, so rows
 * that other tests leave in the same database don't change its counts. Db's static constructor
 * supplies the staff, roles and department that the assertions name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Prisavia.Engine.Domain;
using Prisavia.Workflow;
using Xunit;

namespace Prisavia.Engine.Tests
{
    public class LookupTests
    {
        /// <summary>
        /// Passed for each date bound of GetStayFlow to leave it unset; a real start date, as
        /// below, does narrow the list.
        /// </summary>
        private static readonly DateTime None = DateTime.MinValue;

        [Fact]
        public void GetUsersResolvesAPickWithinItsUnitAndCachesIt()
        {
            // A fresh GUID as role id keeps this test's staff apart from Db's seed rows and from
            // earlier runs.
            string role = Guid.NewGuid().ToString();
            // One staff row per unit under the same role; the pick names unit H1, so only the id
            // ending in a comes back.
            Db.Execute("INSERT INTO HspStaff (HspStaffId, HosCode, Name, RoleId) VALUES (@p0, 'H1', 'a', @p1), (@p2, 'H2', 'b', @p1)",
                role + "a", role, role + "b");
            var pick = new PickedUsers { Type = PickedUsersType.Role, RoleIds = { role }, HosCode = "H1" };
            Assert.Equal(new[] { role + "a" }, new PickUsersFacade().GetUsers(pick).AsEnumerable().Select(r => r["Id"]));

            // A second H1 staff member of the role, added after the first call, still leaves one
            // row: the pick's result is cached, and the cache outlives the facade instance.
            Db.Execute("INSERT INTO HspStaff (HspStaffId, HosCode, Name, RoleId) VALUES (@p0, 'H1', 'c', @p1)", role + "c", role);
            Assert.Single(new PickUsersFacade().GetUsers(pick).Rows);

            // User picks come back sorted by id, not in the order given.
            var users = new PickedUsers { Type = PickedUsersType.User, UserIds = { "u2", "u1" }, HosCode = "H1" };
            Assert.Equal(new[] { "u1", "u2" }, new PickUsersFacade().GetUsers(users).AsEnumerable().Select(r => r["Id"]));
            // Department D1 holds u1 and u2 in Db's seed rows.
            var dept = new PickedUsers { Type = PickedUsersType.Dept, DeptIds = { "D1" }, HosCode = "H1" };
            Assert.Equal(new[] { "u1", "u2" }, new PickUsersFacade().GetUsers(dept).AsEnumerable().Select(r => r["Id"]));
        }

        [Fact]
        public void ThePickUsersListsReadTheirUnit()
        {
            // ON CONFLICT DO NOTHING lets the insert repeat on a database kept from an earlier
            // run.
            Db.Execute("INSERT INTO UserGroup VALUES ('G1', 'H1', 'g1', '组一') ON CONFLICT DO NOTHING");
            var facade = new PickUsersFacade();

            Assert.Equal("张三", facade.GetUserName("u1").Name);
            // The length filter drops the GUID-style staff ids written by the role test; u1, u2,
            // u3 and u9 are Db's seed rows, in id order.
            Assert.Equal(new[] { "u1", "u2", "u3", "u9" }, facade.GetAllUsers("H1").Where(x => x.Id.Length == 2).Select(x => x.Id));
            // An unknown unit gives null rather than an empty list, while a null unit throws.
            Assert.Null(facade.GetAllUsers("H9"));
            Assert.Equal("单位编号丢失", Assert.Throws<Exception>(() => facade.GetAllUsers(null)).Message);
            Assert.Equal("组一", facade.GetAllUserGroups("H1").Rows[0]["Name"]);
            // The quoted OR clause is matched as a literal unit code and finds no rows.
            Assert.Equal(0, facade.GetAllUserGroups("H1' OR '1'='1").Rows.Count);
            Assert.Equal("办公室", facade.GetAllDept("H1").Single(x => x.Id == "D1").Name);
            Assert.Contains(facade.GetAllRole("H1"), x => x.Name == "公文管理员");
        }

        [Fact]
        public void GetTodoListGivesOneRowPerProcessNarrowedByItsFilters()
        {
            // Saving a fresh definition gives this test its own data id, so the lists below see
            // only its process.
            string dataId = Db.SaveDefinition("UnstructuredRunner").Id;
            FlowMsg msg = new FlowFacade().GetData(FlowTests.Msg(dataId, "u1"));
            msg.Environ.ProcName = "请示";
            // u1 sends the draft to step 审核 for u3, leaving one open node for u3.
            string procId = FlowTests.Send(msg, "审核", "u3").Id;
            var todo = new TodoListFacade();
            // Calls GetStayFlow for unit H1, this data id and user u3 with every date bound unset,
            // varying only the four text filters: ended, handled, process name and author name,
            // with null leaving a filter off.
            Func<string, string, string, string, DataTable> list = (isTerm, isHandle, procName, author) =>
                todo.GetStayFlow("H1", dataId, null, "u3", None, None, None, None, isTerm, isHandle, procName, author);

            // One row per process; AccessMode is DB null while the step is still open.
            DataRow row = list(null, null, null, null).Rows.Cast<DataRow>().Single();
            Assert.Equal(procId, row["ProcId"]);
            Assert.Equal(DBNull.Value, row["AccessMode"]);
            // All four filters set to match: not ended, not handled, the name given at send, and
            // u1's staff name as author.
            Assert.Single(list("false", "false", "请示", "张三").Rows);
            // Each mismatched filter on its own empties the list.
            Assert.Empty(list(null, "true", null, null).Rows);
            Assert.Empty(list("true", null, null, null).Rows);
            Assert.Empty(list(null, null, "其他", null).Rows);
            Assert.Empty(list(null, null, null, "李四").Rows);
            // A start bound of tomorrow excludes a process started today.
            Assert.Empty(todo.GetStayFlow("H1", dataId, null, "u3", DateTime.Now.AddDays(1), None, None, None, null, null, null, null).Rows);

            // u3 sends the process on to 结束, which ends it; it then lists as ended and handled,
            // with AccessMode View.
            FlowTests.Send(new FlowFacade().GetData(FlowTests.Msg(dataId, "u3", procId)), "结束");
            Assert.Equal("View", list("true", "true", null, null).Rows[0]["AccessMode"]);
        }

        [Fact]
        public void TheSimpleListsShowOpenStepsDocumentsAndProcesses()
        {
            string dataId = Db.SaveDefinition("UnstructuredRunner").Id;
            FlowMsg msg = new FlowFacade().GetData(FlowTests.Msg(dataId, "u1"));
            // A name unique to this data id lets the Single checks pick this process out of rows
            // that other tests left for u3 and u1.
            msg.Environ.ProcName = "todo-" + dataId;
            string procId = FlowTests.Send(msg, "审核", "u3").Id;
            var todo = new TodoListFacade();

            Assert.Single(todo.GetSimpleStayFlow("H1", "u3").AsEnumerable(), r => r["ProcName"] as string == "todo-" + dataId);
            Assert.Single(todo.GetMyDocument("H1", "u1").AsEnumerable(), r => r["ProcName"] as string == "todo-" + dataId);
            List<string> all, untreated;
            // For this data id, u3 has one process, found both in all and in untreated, because
            // u3's step is still open.
            Dictionary<string, DateTime> procs = todo.GetProcsByUsers(dataId, "u3", out all, out untreated);
            Assert.Equal(new[] { procId }, all);
            Assert.Equal(new[] { procId }, untreated);
            // A null user id is rejected with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => todo.GetMyDocument("H1", null));
        }

        [Fact]
        public void DelProcDeletesTheProcessWithItsNodesDataAndExtraItems()
        {
            string dataId = Db.SaveDefinition("UnstructuredRunner").Id;
            var msg = new FlowFacade().GetData(FlowTests.Msg(dataId, "u1"));
            // The Title value gives the process a FlowProp row, which DelProc must remove as well.
            msg.Data.Children.Add(new EleData { DataPropName = "Title", Value = "T" });
            string procId = FlowTests.Send(msg, "审核", "u3").Id;
            var facade = new FlowProcFacade();
            // GetProc matches on both data id and process id.
            Assert.Equal("u1", facade.GetProc(dataId, procId).AuthorId);
            Assert.Null(facade.GetProc("other", procId));

            // The extra entity is not saved beforehand; DelProc stores it in the same call, so its
            // process exists afterwards.
            var extra = new FlowProcEntity { Id = procId + "x", DataId = dataId };
            facade.DelProc(procId, new object[] { extra });
            Assert.Null(facade.GetProc(dataId, procId));
            Assert.Equal(0L, Db.Scalar("SELECT count(*) FROM FlowNode WHERE ProcId = @p0", procId));
            Assert.Equal(0L, Db.Scalar("SELECT count(*) FROM FlowProp WHERE ProcId = @p0", procId));
            Assert.NotNull(facade.GetProc(dataId, procId + "x"));

            // An empty id list deletes nothing but still saves the extra items.
            facade.DelProcs(new List<string>(), new object[] { new FlowProcEntity { Id = procId + "y", DataId = dataId } });
            Assert.NotNull(facade.GetProc(dataId, procId + "y"));
            // Null extras are accepted, and the listed process is deleted.
            facade.DelProcs(new List<string> { procId + "x" }, null);
            Assert.Null(facade.GetProc(dataId, procId + "x"));
        }

        [Fact]
        public void DocumentTypesAndSoftdogsAreReadByTheirKeys()
        {
            // Inserts ignore conflicts so reruns on the same database keep working.
            Db.Execute(@"INSERT INTO DocumentType VALUES ('DT1', 'H1', '请示', 1, 1) ON CONFLICT DO NOTHING;
                INSERT INTO FlowSoftdog (FlowSoftdogId, HosCode, SerialNumber) VALUES ('S1', 'H1', 'SN1') ON CONFLICT DO NOTHING;");
            var types = new DocumentTypeFacade();
            Assert.Equal("DT1", types.GetDocumentTypeInfoByName("H1", "请示").Rows[0]["Id"]);
            Assert.Equal("请示", types.GetDocumentTypeInfoById("H1", "DT1").Rows[0]["Name"]);
            // Lookups are scoped by unit: DT1 belongs to H1 only.
            Assert.Empty(types.GetDocumentTypeInfoById("H2", "DT1").Rows);
            // The document-type facade rejects an empty unit or a null id with ArgumentException,
            // while the softdog facade throws a plain Exception with its own messages.
            Assert.Equal("单位编号丢失", Assert.Throws<ArgumentException>(() => types.GetDocumentTypeInfoByName("", "请示")).Message);
            Assert.Throws<ArgumentException>(() => types.GetDocumentTypeInfoById("H1", null));

            var softdogs = new FlowSoftdogFacade();
            Assert.Equal("SN1", softdogs.GetSoftdogInfoById("S1", "H1").SerialNumber);
            // A softdog asked for under another unit comes back null.
            Assert.Null(softdogs.GetSoftdogInfoById("S1", "H2"));
            Assert.Equal("ID丢失", Assert.Throws<Exception>(() => softdogs.GetSoftdogInfoById(null, "H1")).Message);
            Assert.Equal("单位编号不能丢失", Assert.Throws<Exception>(() => softdogs.GetSoftdogInfoById("S1", null)).Message);
        }
    }
}
