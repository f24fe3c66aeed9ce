/*
 * Tests user functions stored in FlowFunc. SaveFunc compiles C# method text and stores it under a
 * code together with a call example. Invoke runs calls written as Code(args), several separated by
 * semicolons, and helper methods available inside that text read and change the FlowMsg. Save and
 * Invoke always use HosCode H1, and each function gets a fresh code so tests do not collide. The
 * last test shows a step's end function running before PostData and Back, either changing the data
 * or stopping the action.
 */
using System;
using System.Linq;
using Prisavia.Engine.Domain;
using Prisavia.Ormapping;
using Prisavia.Utilities;
using Prisavia.Workflow;
using Xunit;

namespace Prisavia.Engine.Tests
{
    public class FuncTests
    {
        /// <summary>Saves a function under a new code and returns the code.</summary>
        private static string Save(string content)
        {
            // A Guid in N form gives a unique code; a null Error means the compile succeeded.
            var func = new FlowFuncEntity { HosCode = "H1", Code = "F" + Guid.NewGuid().ToString("N"), Content = content };
            Assert.Null(new FlowFuncFacade().SaveFunc(func).Error);
            return func.Code;
        }

        private static object Invoke(string command, FlowMsg msg = null)
        {
            // A new message is used when none is given, and HosCode is forced to H1, so calls for
            // another HosCode go to the facade directly.
            msg = msg ?? new FlowMsg();
            msg.Environ.HosCode = "H1";
            return new FlowFuncFacade().Invoke(msg, command).Value;
        }

        [Fact]
        public void SaveFuncStoresTheFunctionWithItsCallExampleAndInvokeRunsIt()
        {
            var func = new FlowFuncEntity { HosCode = "H1", Code = "F" + Guid.NewGuid().ToString("N"), Content = "public int Add(int a, int b) { return a + b; }" };
            FuncCompileMsg result = new FlowFuncFacade().SaveFunc(func);

            // The call example is the method name with its parameter names, here Add(a,b).
            Assert.Equal("Add(a,b)", result.FuncExam);
            Assert.Equal(3, Invoke(func.Code + "(1,2)"));
            Assert.Equal("Add(a,b)", new FlowFuncFacade().GetFuncById("H1", func.Id).FuncExam);

            // Setting ProcessMode.Remove turns the save into a delete; it returns null and the
            // function can no longer be read.
            func.HitTestClip.ProcessMode = ProcessMode.Remove;
            Assert.Null(new FlowFuncFacade().SaveFunc(func));
            Assert.Null(new FlowFuncFacade().GetFuncById("H1", func.Id));
        }

        [Fact]
        public void CodeThatDoesNotCompileReportsTheErrorAndIsNotStored()
        {
            var func = new FlowFuncEntity { HosCode = "H1", Code = "F" + Guid.NewGuid().ToString("N"), Content = "public int Bad( { }" };
            // Compiler errors come back in Error with their error CS code, and no row is written.
            Assert.Contains("error CS", new FlowFuncFacade().SaveFunc(func).Error);
            Assert.Equal(0L, Db.Scalar("SELECT count(*) FROM FlowFunc WHERE Code = @p0", func.Code));

            // CompileCode reports the method name, return type and parameter names in order,
            // without storing anything.
            FuncCompileMsg compiled = new FlowFuncFacade().CompileCode("public string Echo(string text, int times) { return text; }");
            Assert.Equal("Echo", compiled.FuncName);
            Assert.Equal(typeof(string), compiled.ReturnType);
            Assert.Equal(new[] { "text", "times" }, compiled.Parameters.Select(p => p.Name));

            var facade = new FlowFuncFacade();
            // CompileCodeForSurface reads the code from Cond.Parameters under Content and returns
            // a string for code that does not compile.
            facade.Cond.Parameters["Content"] = new Prisavia.Common.Domain.FuncParameter { Value = "public int Bad( { }" };
            Assert.IsType<string>(facade.CompileCodeForSurface());
        }

        [Fact]
        public void InvokeRunsSeveralFunctionsAndConvertsTheirArguments()
        {
            string none = Save("public object None(int a) { return null; }");
            string join = Save("public string Join(string separator, int[] items) { return separator + string.Join(\",\", items); }");

            // The two calls are separated by a semicolon; None returns null and the result shown
            // is Join's. Arguments are text converted to the parameter types: - stays a string,
            // and 1, 2 and x fill the int array, with x becoming 0, so the result is - followed by
            // 1,2,0.
            Assert.Equal("-1,2,0", Invoke(none + "(1);" + join + "(-,1,2,x)"));
        }

        [Fact]
        public void InvokeFailsWithTheMessageOfAnUnknownOrFailingFunction()
        {
            // An unknown code fails with the not-found ArgumentException. A CustomException thrown
            // inside the function reaches the caller unchanged, while any other exception comes
            // back as an InvalidOperationException with the same message.
            var unknown = Assert.Throws<ArgumentException>(() => Invoke("NoSuchFunction()"));
            Assert.Equal("没有从数据库中找到当前的函数的配置信息", unknown.Message);

            string custom = Save("public int Fail() { throw new CustomException(\"自定义错误\"); }");
            Assert.Equal("自定义错误", Assert.Throws<CustomException>(() => Invoke(custom + "()")).Message);

            string other = Save("public int Fail() { throw new DivideByZeroException(\"除零\"); }");
            Assert.Equal("除零", Assert.Throws<InvalidOperationException>(() => Invoke(other + "()")).Message);
        }

        [Fact]
        public void AFunctionSavedAgainRunsInItsNewForm()
        {
            var func = new FlowFuncEntity { HosCode = "H1", Code = "F" + Guid.NewGuid().ToString("N"), Content = "public int V() { return 1; }" };
            new FlowFuncFacade().SaveFunc(func);
            Assert.Equal(1, Invoke(func.Code + "()"));

            // A direct table update is not seen by Invoke, which keeps returning 1, while
            // TestInvoke picks up the changed text and returns 2.
            Db.Execute("UPDATE FlowFunc SET Content = 'public int V() { return 2; }' WHERE FlowFuncId = @p0", func.Id);
            Assert.Equal(1, Invoke(func.Code + "()"));
            var msg = new FlowMsg();
            msg.Environ.HosCode = "H1";
            Assert.Equal(2, new FlowFuncFacade().TestInvoke(msg, func.Code + "()").Value);

            func.Content = "public int V() { return 3; }";
            // Saving through the facade makes Invoke use the new form at once.
            new FlowFuncFacade().SaveFunc(func);
            Assert.Equal(3, Invoke(func.Code + "()"));

            // The same code saved for H2 is kept apart: H1 still gets 3 and H2 gets 9.
            new FlowFuncFacade().SaveFunc(new FlowFuncEntity { HosCode = "H2", Code = func.Code, Content = "public int V() { return 9; }" });
            Assert.Equal(3, Invoke(func.Code + "()"));
            msg.Environ.HosCode = "H2";
            Assert.Equal(9, new FlowFuncFacade().Invoke(msg, func.Code + "()").Value);
        }

        [Fact]
        public void PlugInHelpersWorkOnTheMessage()
        {
            // Position data for the helpers: P1 named 处长, with level 3 under H1 and level 5 under
            // E001.
            Db.Execute(@"INSERT INTO EmpPosit VALUES ('P1', 'H1', '处长') ON CONFLICT DO NOTHING;
                INSERT INTO PositLevel VALUES ('PL1', 'H1', 'P1', 3), ('PL2', 'E001', 'P1', 5) ON CONFLICT DO NOTHING;");
            string add = Save("public int Add(int a, int b) { return a + b; }");
            // Probe calls each helper in turn and joins the results with |, so the expected string
            // lists them in the same order.
            string probe = Save("public string Probe() { SetPropValue(\"Title\", \"新\"); return GetPropValue(\"Title\") + \"|\" + ContainsProp(\"Missing\")"
                + " + \"|\" + GetProp(\"Amount\").Value + \"|\" + GetEleDataByGroupName(\"组\").DataPropName + \"|\" + NextStepIsEnd()"
                + " + \"|\" + InvokeFunc(\"" + add + "\", 2, 3) + \"|\" + GetDbvalue(\"SELECT 7\").Rows[0][0]"
                + " + \"|\" + GetPositLevel(\"u1\") + \"|\" + GetPositLevel(\"u2\") + \"|\" + GetChiefPositLevel(\" 处长 \") + \"|\" + GetPositLevelByPostid(\"P1\"); }");
            var msg = new FlowMsg();
            msg.Data.Children.Add(new EleData { DataPropName = "Title", Value = "旧" });
            msg.Data.Children.Add(new EleData { DataPropName = "Amount", Value = 5 });
            msg.Data.Children.Add(new EleData { DataPropName = "G", EleName = "组", Value = "true" });
            msg.Step.NextStep = "结束";
            msg.Step.DefineNextSteps.Add(new TokenNode { Name = "结束", IsEnd = true });

            // Reading the parts in order: Title is now 新, Missing is absent, Amount is 5, group 组
            // resolves to element G, next step 结束 is an end, Add(2,3) gives 5, the query gives 7,
            // and the position helpers give 3, 1000, 3 and 3.
            Assert.Equal("新|False|5|G|True|5|7|3|1000|3|3", Invoke(probe + "()", msg));
            // The change made by SetPropValue is visible on the message passed in.
            Assert.Equal("新", msg.Data.Children[0].Value);
        }

        [Fact]
        public void TheStepsEndFuncRunsBeforePostDataAndBack()
        {
            string mark = Save("public bool Mark() { SetPropValue(\"Title\", \"marked\"); return true; }");
            // The definition uses mark() as its step's end function, so PostData runs it first and
            // the stored Title is marked rather than T.
            string dataId = Db.SaveDefinition("UnstructuredRunner", mark + "()").Id;
            FlowMsg msg = FlowTests.Msg(dataId, "u1");
            msg.Data.Children.Add(new EleData { DataPropName = "Title", Value = "T" });
            msg = new FlowFacade().GetData(msg);
            string procId = FlowTests.Send(msg, "审核", "u3").Id;
            Assert.Equal("marked", Db.Scalar("SELECT EleValue FROM FlowProp WHERE ProcId = @p0", procId));

            FlowMsg back = new FlowFacade().GetData(FlowTests.Msg(dataId, "u3", procId));
            // An end function set on the message for this Back throws, so Back fails with its
            // message and the process stays at 审核.
            back.Step.TriggerType.EndFunc = Save("public int Stop() { throw new CustomException(\"不可退回\"); }") + "()";
            Assert.Equal("不可退回", Assert.Throws<CustomException>(() => new FlowFacade().Back(back)).Message);
            Assert.Equal("审核", Db.Scalar("SELECT StepName FROM FlowProc WHERE FlowProcId = @p0", procId));
        }
    }
}
