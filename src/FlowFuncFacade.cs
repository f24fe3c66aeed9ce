/*
 * Stores, compiles and runs user-written functions whose source text is kept in FlowFuncEntity
 * records. SetNamespace wraps the text in a class Class1 deriving from PlugInFunc, BlockCompiler
 * compiles it, and reflection takes the first method it lists as the function. SaveFunc compiles
 * to check the code and build a call sample before persisting. Invoke splits a command on ';' and
 * hands each call to DoInvoke, which resolves the compiled type, converts the textual arguments
 * through ParasChangeType and invokes the method. Resolved types are cached per unit code and
 * function name in a static dictionary, and SaveFunc clears that cache through CacheManager.
 */
using System;
using System.Text;
using System.Collections.Concurrent;
using Prisavia.Common.Domain;
using Prisavia.Common.Surface;
using Prisavia.Workflow;
using System.Reflection;
using Prisavia.Utilities;
using System.Collections.Generic;
using Prisavia.Erp.Utilities.Domain;
using Prisavia.Ormapping;
using Prisavia.His.Utilities;
using System.Linq;

namespace Prisavia.Engine.Domain
{

    [ServiceContract(Name="FlowFunc", Namespace="Engine")]
    public class FlowFuncFacade : BaseFunc
    {

        /// <summary>
        /// DoInvoke registers _loadedFuncTypes with CacheManager under this name, with a callback
        /// that clears the dictionary, and SaveFunc removes the cache entry under the same name.
        /// </summary>
        internal const string LoadedFuncTypeCacheName = "Prisavia.Engine.Domain.FlowFuncFacade._loadedFuncTypes(已经被加载的动态方法)";
        private Dictionary<string, string> _funcExamCollection = new Dictionary<string, string>();        


        /// <summary>
        /// Records not marked for removal are compiled first, and they are persisted only when
        /// compilation reports no error; on an error the message is returned and nothing is saved.
        /// Records in Remove mode are passed straight to UpdateList, and the method returns null.
        /// </summary>
        public FuncCompileMsg SaveFunc(FlowFuncEntity flowFunc)
        {
            // This runs before any branch, so removals and failed compiles also drop the cached
            // types.
            CacheManager.RemoveCache(LoadedFuncTypeCacheName);

            if (flowFunc.HitTestClip.ProcessMode!= ProcessMode.Remove)
            {
                FuncCompileMsg fcm = CompileCode(flowFunc.Content);

                if (String.IsNullOrEmpty(fcm.Error))
                {
                    string funcName = fcm.FuncName;
                    // Builds the call sample from the parameter names: a function Add with
                    // parameters a and b gives "Add(a,b)", and one with no parameters gives
                    // "Add()".
                    int parasCount = fcm.Parameters.Count();
                    if (parasCount > 0)
                    {
                        funcName += "(";
                        for (int i = 0; i < parasCount; i++)
                        {
                            // Puts a comma after every name except the last, so the sample has no
                            // trailing comma.
                            if (i != (parasCount - 1))
                                funcName += fcm.Parameters[i].Name + ",";
                            else
                                funcName += fcm.Parameters[i].Name;
                        }
                        funcName += ")";
                    }
                    else
                    {
                        funcName += "()";
                    }
                    //存储

                    flowFunc.FuncExam = funcName;

                    // The sample is copied onto the returned message as well, so the caller can
                    // show what was stored.
                    fcm.FuncExam = funcName;

                    this.MappingFacade.UpdateList(new object[] { flowFunc });
                } 

                return fcm;
            }
            else
            {
                this.MappingFacade.UpdateList(new object[] { flowFunc });

                return null;
            }
        }

        /// <summary>
        /// The content is placed inside the class body, so it must consist of member declarations
        /// such as a method, not a whole class or namespace.
        /// </summary>
        private static string SetNamespace(string funcContent)
        {
            StringBuilder sbContent = new StringBuilder();

            sbContent.AppendLine(@"using System;");
            sbContent.AppendLine(@"using System.Data;");
            sbContent.AppendLine(@"using System.Collections.Generic;");
            sbContent.AppendLine(@"using System.Linq;");
            sbContent.AppendLine(@"using Prisavia.Common.Domain;");
            sbContent.AppendLine(@"using Prisavia.Common.Surface;");
            sbContent.AppendLine(@"using Prisavia.Workflow;");
            sbContent.AppendLine(@"using Prisavia.Utilities;");
            sbContent.AppendLine(@"using Prisavia.Ormapping;");
            sbContent.AppendLine(@"using Prisavia.His.Utilities;");

            sbContent.AppendLine(@"namespace Prisavia.Engine.Domain");
            sbContent.AppendLine(@"{");
            // This namespace and class name must match the "Prisavia.Engine.Domain.Class1" lookups
            // in CompileCode and GetDynamicType.
            sbContent.AppendLine(@"    public class Class1 : PlugInFunc");
            sbContent.AppendLine(@"    {");
            sbContent.Append(funcContent);
            sbContent.AppendLine(@"    }");
            sbContent.AppendLine(@"}");
            return sbContent.ToString();
        }

        /// <summary>
        /// 编译代码
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public FuncCompileMsg CompileCode(string content)
        {
            // Failures are not thrown; any compile or reflection exception ends up as the Error
            // text of the returned message.
            FuncCompileMsg fcm = new FuncCompileMsg();

            try
            {
                Assembly assembly = BlockCompiler.GetCompiledAssembly(SetNamespace(content));
            
                // GetMethods also returns public methods inherited from PlugInFunc and object, and
                // the method reflection lists first is taken as the function. If the type is
                // missing, the resulting exception is caught below and reported as Error.
                MethodInfo[] methods = assembly.GetType("Prisavia.Engine.Domain.Class1").GetMethods();
                if (methods.Count() > 0)
                {
                    fcm.FuncName = methods[0].Name;

                    fcm.ReturnType = methods[0].ReturnType;

                    fcm.Parameters = methods[0].GetParameters();
                }
            }
            catch (Exception ex)
            {
                fcm.Error = ex.Message;
            }

            return fcm;
        }

        /// <summary>
        /// Reads the source from the Content condition parameter. On success it returns the
        /// compiled Assembly, and on failure it returns the exception message as a string, so
        /// callers must check which type they received.
        /// </summary>
        public object CompileCodeForSurface()
        {
            string content = "";

            if (Cond.Parameters["Content"].Value != null)
                content = Cond.Parameters["Content"].ToString();

            try
            {
                return BlockCompiler.GetCompiledAssembly(SetNamespace(content));
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

        }

        /// <summary>
        /// Shared by all instances and keyed by "hosCode/funcName", because each unit has its own
        /// functions.
        /// </summary>
        private static ConcurrentDictionary<string, Type> _loadedFuncTypes = new ConcurrentDictionary<string, Type>();
        /// <summary>
        /// 取得动态方法类型
        /// </summary>
        /// <param name="hosCode"></param>
        /// <param name="funcName"></param>
        /// <returns></returns>
        public static Type GetDynamicFuncType(string hosCode,string funcName)
        {
            Type funcType = null;
            // Each unit has its own functions, so the cache key holds the unit code too.
            string key = hosCode + "/" + funcName;

            // Double-checked lookup: the lock-free read serves the common hit. The second read
            // inside the lock stops two threads from compiling the same function, for example
            // "H01/Add", at once. If GetDynamicType throws, nothing is stored for the key.
            if (!_loadedFuncTypes.TryGetValue(key, out funcType))
            {
                lock (_loadedFuncTypes)
                {
                    if (!_loadedFuncTypes.TryGetValue(key, out funcType))
                    {
                        funcType = FlowFuncFacade.GetDynamicType(hosCode ,funcName);
                        _loadedFuncTypes[key] = funcType;
                    }
                }
            }

            return funcType;
        }
        


        /// <summary>
        /// 执行动态方法
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="command"></param>
        /// <returns></returns>
        public FuncReturnValue Invoke(FlowMsg msg, string command)
        {
            if (String.IsNullOrEmpty(command))
                throw new CustomException("方法不能为空！");

            List<FuncReturnValue> listFuncRet = new List<FuncReturnValue>();

            //可使用;分隔符 执行多个函数
            string[] funcArray = command.Split(';').Where(item => !String.IsNullOrEmpty(item)).ToArray();
            if (funcArray.Length == 0)
                throw new CustomException("没有找到可以使用的方法！");

            for (int i = 0; i < funcArray.Length; i++)
            {
                listFuncRet.Add(DoInvoke(msg,funcArray[i]));
            }

            if (listFuncRet.Count == 0)
                throw new CustomException("解释后没有找到有效的脚本！");

            foreach (FuncReturnValue item in listFuncRet)
            {
                if (item.Value != null)
                    return item;
            }

            return listFuncRet[0];
        }

        #region Public Methods

        /// <summary>
        /// Skips the type cache, so each call reads the function from the database and compiles it
        /// again. There is no ';' splitting here, so a multi-call command is rejected by DoInvoke.
        /// </summary>
        public FuncReturnValue TestInvoke(FlowMsg msg, string command)
        {
            return DoInvoke(msg, command, false);
        }

        #endregion

        /// <summary>
        /// 执行单个动态方法
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="command"></param>
        /// <param name="isCache"></param>
        /// <returns></returns>
        private static FuncReturnValue DoInvoke(FlowMsg msg,string command,bool isCache=true)
        {
            FuncReturnValue result = new FuncReturnValue();
            result.Msg = msg;
            Type type = null;
            if (string.IsNullOrEmpty(command))
                throw new ArgumentException("方法为空！");
            //1.验证格式
            if (command.Split(';').Length > 1)
                throw new ArgumentException("方法格式有误！");
            string[] sstrFunc = command.Split(new char[] { '(' }, StringSplitOptions.RemoveEmptyEntries);
            if (sstrFunc.Length == 0)
                throw new ArgumentException("方法funcName为空！");
            string funcName = sstrFunc[0];
            if (string.IsNullOrEmpty(funcName))
                throw new ArgumentException("方法funcName为空！");
            if (isCache)
            {
                // The cached path reads from or fills _loadedFuncTypes, and then registers the
                // dictionary with CacheManager on every call, using a callback that empties it.
                type = FlowFuncFacade.GetDynamicFuncType(msg.Environ.HosCode, funcName);

                CacheManager.AddCache(LoadedFuncTypeCacheName, _loadedFuncTypes, () =>
                {
                    _loadedFuncTypes.Clear();
                });
            }
            else
            {
                // The uncached path queries the database and compiles again on every call.
                type = GetDynamicType(msg.Environ.HosCode, funcName);
            }


            //3.执行方法
            try
            {
                // A new instance is created for each call, and Msg is set before invoking so the
                // function body can read the flow message.
                PlugInFunc func = Activator.CreateInstance(type) as PlugInFunc;

                func.Msg = msg;

                // Uses the same first-listed method rule as CompileCode, so the method chosen at
                // save time and at run time is determined the same way.
                MethodInfo method = type.GetMethods()[0];

                ParameterInfo[] parsInfo = method.GetParameters();


                if (parsInfo.Count() != 0)
                {
                    object[] paras = ParasChangeType(msg, parsInfo, command);

                    result.Value = method.Invoke(func, paras);
                }
                else
                {
                    result.Value = method.Invoke(func, null);
                }
            }
            catch (Exception ex)
            {
                // Reflection wraps exceptions thrown inside the function in an outer exception. A
                // CustomException raised by the function is passed on as it is, and any other
                // inner exception becomes an InvalidOperationException carrying only its message.
                if (ex.InnerException != null)
                {
                    if (ex.InnerException is CustomException)
                    {
                        throw ex.InnerException;
                    }
                    throw new InvalidOperationException(ex.InnerException.Message);
                }
                throw new InvalidOperationException(ex.Message);
            }
            return result;
        }


        /// <summary>
        /// 按方法参数类型转换输入参数
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="funcParas"></param>
        /// <param name="command"></param>
        /// <returns></returns>
        private static object[] ParasChangeType(FlowMsg msg, ParameterInfo[] funcParas, string command)
        {
            try
            {
                //command重新拆分获取参数列表
                string[] inputParas = command.Split('(')[1].Replace(")", "").Split(',');

                // Parameters that are neither value types, strings nor arrays are left null.
                object[] paras = new object[funcParas.Length];

                for (int i = 0; i < funcParas.Length; i++)
                {
                    Type pt = funcParas[i].ParameterType;
                    if (pt.IsValueType || pt == typeof(string))//值类型和string型
                    {
                        // A value that fails to convert becomes the type's default, for example 0
                        // for int or null for string. A missing argument becomes the default as
                        // well, since reading past the end of inputParas throws inside this try.
                        try
                        {
                            paras[i] = Convert.ChangeType(inputParas[i], pt);
                        }
                        catch
                        {
                            paras[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
                        }
                    }
                    else if (pt.IsArray)
                    {
                        Type et = pt.GetElementType();

                        // An array parameter takes all remaining inputs from position i onward.
                        // For example, f(string s, int[] n) called as "f(x,1,2)" gets n = {1,2}.
                        Object array = Activator.CreateInstance(pt, inputParas.Length - i);

                        MethodInfo setMethod = array.GetType().GetMethod("Set");
                        for (int j = i; j < inputParas.Length; j++)
                        {
                            object obj = null;
                            try
                            {
                                obj = Convert.ChangeType(inputParas[j], et);
                            }
                            catch
                            {
                                // An element that fails to convert becomes the element type's
                                // default value.
                                obj = Activator.CreateInstance(et);
                            }
                            setMethod.Invoke(array, new Object[] { j - i, obj });
                        }
                        paras[i] = array;
                    }
                }
                return paras;
            }
            catch
            {
                // Any other failure, such as a command with parameters but no '(' so that index 1
                // does not exist, is reported as one generic error.
                throw new Exception("参数集合出错");
            }
        }


        /// <summary>
        /// 获取动态类型
        /// </summary>
        /// <param name="hosCode"></param>
        /// <param name="funcName"></param>
        /// <returns></returns>
        private static Type GetDynamicType(string hosCode, string funcName)
        {
            SqlExpression q = Prisavia.Ormapping.Factory.Queryable<SqlExpression>();
            FlowFuncEntity a = q.Qry<FlowFuncEntity>();
            var query = q
                .Select(_ => new
                {
                    a.Content,a.FuncType
                })
                .From(_ => new { a })
                .Where(_ => a.HosCode == hosCode && a.Code == funcName);

            FlowFuncEntity flowFunc = null;

            List<FlowFuncEntity> listFlowFunc =query.GetEntities().ConvertTo<FlowFuncEntity>();

            if (listFlowFunc.Count > 0)
                flowFunc = listFlowFunc[0];

            //执行代码构造并获取
            if (flowFunc == null)
                throw new ArgumentException("没有从数据库中找到当前的函数的配置信息");

            if (string.IsNullOrEmpty(flowFunc.Content))
                throw new ArgumentException("没有找个当前方法的内容");

            try
            {
                Assembly assembly = BlockCompiler.GetCompiledAssembly(SetNamespace(flowFunc.Content));
                return assembly.GetType("Prisavia.Engine.Domain.Class1");
            }
            catch (Exception ex)
            {
                throw new ArgumentException("加载类型出错，异常信息：" + ex.Message);
            }
        }

        /// <summary>
        /// 根据funcID获取该方法的实体
        /// </summary>
        /// <param name="hosCode"></param>
        /// <param name="funcId"></param>
        /// <returns></returns>
        public FlowFuncEntity GetFuncById(string hosCode,string funcId)
        {
            SqlExpression q = Factory.Queryable<SqlExpression>();
            FlowFuncEntity a = q.Qry<FlowFuncEntity>();
            var query = q
                .Select(_ => new
                {
                    a.Code,a.Content,a.Description,a.EditorId,a.FuncType,a.Id,a.HosCode,a.Name,a.FuncExam
                })
                .From(_ => new { a })
                .Where(_ => a.HosCode == hosCode && a.Id == funcId);

            List<FlowFuncEntity> listFlowFunc = query.GetEntities().ConvertTo<FlowFuncEntity>();

            if (listFlowFunc.Count > 0)
                return listFlowFunc[0];
            else
                return null;
        }
    }
}
