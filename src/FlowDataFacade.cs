/*
 * Compiles, stores and looks up workflow definitions held in FlowDataEntity records, and defines
 * the entity for workflow instance data. SaveFlowData raises the version and makes a new code,
 * then compiles local flows into an assembly whose file name comes from GetOutputAssemblyName. It
 * also removes old compiled files, saves the entity and refreshes the FlowData cache.
 * GetOutputAssemblyDataId turns such a file name back into the record id. The read methods build
 * SqlExpression queries over FlowDataEntity. FlowWfinstEntity properties raise SendPropertyChanged
 * only when a value really changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using Prisavia.Common.Domain;
using Prisavia.Common.Surface;
using Prisavia.Utilities;
using Prisavia.Ormapping;
using Prisavia.Workflow;
using Prisavia.Engine;

namespace Prisavia.Engine.Domain
{
    /// <summary>
    /// 流程数据
    /// </summary>
    [ServiceContractAttribute(Name = "FlowData", Namespace = "Engine")]
    public partial class FlowDataFacade : Function
    {
        #region 流程引擎相关
        /// <summary>
        /// 编译输出DLL程序集前缀
        /// </summary>
        private const string WFASSEMBLY_NAME = "Wfassembly";

        /// <summary>
        /// 根据实体获得编译出程序集名称
        /// </summary>
        /// <param name="flowData"></param>
        /// <returns></returns>
        internal static string GetOutputAssemblyName(FlowDataEntity flowData)
        {
            // Example: Id "A1", CodeVersion 3 and Code "abc" give "WfassemblyA1_3_abc.dll".
            // SaveFlowData changes both version and code before calling this, so each save gets
            // its own file name.
            return WFASSEMBLY_NAME + flowData.Id + "_" + flowData.CodeVersion + "_" + flowData.Code + ".dll";
        }

        internal static string GetOutputAssemblyDataId(string flowDataName)
        {
            // A name without the prefix is returned unchanged.
            if (flowDataName.Contains(WFASSEMBLY_NAME))
            {
                flowDataName = flowDataName.Replace(WFASSEMBLY_NAME, "");
                // After the prefix is removed, only the text before the first underscore is kept,
                // so "WfassemblyA1_3_abc.dll" becomes "A1". If no underscore follows, or it comes
                // first, the whole remainder is returned.
                if (flowDataName.IndexOf("_") > 0)
                    flowDataName = flowDataName.Substring(0, flowDataName.IndexOf("_"));
            }

            return flowDataName;
        }

        /// <summary>
        /// 刷新工作流缓存方法
        /// </summary>
        /// <param name="ids"></param>
        public void RefreshCache(List<string> ids)
        {
            // Reads every flow id from the database; the filter below then runs in memory.
            SqlExpression qry = Factory.Queryable<SqlExpression>();

            var subQry = qry.Qry<FlowDataEntity>();

            var entities = qry.Select(_ => new { subQry.Id }).From(_ => new { subQry }).GetEntities();

            // A null or empty list means every stored flow is refreshed.
            if (ids != null && ids.Count > 0)
                entities = entities.Where(x1 => ids.Contains(x1.Id)).ToList();

            foreach (var entity in entities)
            {
                FlowData.RefreshCache(entity.Id);
            }
        }

        /// <summary>
        /// 保存流程数据
        /// </summary>
        /// <param name="flowData"></param>
        [OperationContractAttribute(Name = "SaveFlowData")]
        public FlowDataEntity SaveFlowData(FlowDataEntity flowData)
        {
            // Checked before the try block, so this error is not rewrapped as a compile error.
            if (flowData == null)
                throw new ArgumentException("参数为空！");

            try
            {
                // A new entity needs its id before compiling, because the id is part of the output
                // file name.
                if (string.IsNullOrEmpty(flowData.Id))
                    flowData.OpenIdHolder();

                // Raising the version and making a fresh GUID code changes the output file name on
                // every save. These changes are made on the caller's object even if compiling
                // later fails.
                flowData.CodeVersion++;
                flowData.Code = Guid.NewGuid().ToString().Replace("-", "");

                bool isLocal = true;

                // Dntype "11" and "12" count as remote flows. They skip compiling, and FlowBytes
                // keeps whatever value it already had.
                if (flowData.Dntype == "11" || flowData.Dntype == "12")
                    isLocal = false;

                //远程流程不允许本地编译
                if (isLocal)
                {
                    //输出的文件名需要包含GUID（主要是为了解决文件名冲突）和编译输出的DLL的全路径名
                    string outputAssemblyFile = GetOutputAssemblyName(flowData); //输出编译的文件名（文件名格式：Wfassembly+ID_版本号_代码.dll）

                    //编译的工作流XOML和工作流规则文件
                    //编译输出的工作流
                    Assembly compileFlow = BlockCompiler.CompileWorkflow(flowData.FlowXoml, flowData.FlowRules
                        , "Prisavia.Workflow.CustomWorkflow1", outputAssemblyFile);

                    // The compiled binary is read from disk into the entity, so the saved record
                    // carries the assembly itself.
                    flowData.FlowBytes = File.ReadAllBytes(compileFlow.Location);
                }

                flowData.UpdateTime = GeneralMethod.CurrentSysDateTime;

                //判断编译目录是否存在过期的程序集，若存在则删除
                string[] files = Directory.GetFiles(BlockCompiler.GetCompileBaseDirectory());
                // Any file whose path contains the prefix and was created more than 30 days before
                // the current system time is deleted.
                foreach (string f in files)
                {
                    if (f.Contains(WFASSEMBLY_NAME))
                    {
                        DateTime dt = System.IO.File.GetCreationTime(f);
                        if (GeneralMethod.CurrentSysDateTime - dt > TimeSpan.FromDays(30))
                        {
                            // A file that cannot be deleted is skipped silently, so a locked file
                            // does not stop the save.
                            try
                            {
                                System.IO.File.Delete(f);
                            }
                            catch
                            { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in compiling, reading or cleanup ends here, and only the message is
                // kept. The entity is then not saved and the cache is not refreshed.
                throw new ArgumentException("编译时发生了错误，异常信息：" + ex.Message);
            }

            // Saving happens only after compiling succeeded, so the stored FlowBytes match the new
            // code and version.
            MappingFacade.UpdateList(new object[] { flowData });
            //保存完成后更新缓存，之后的调用读到新的定义
            FlowData.RefreshCache(flowData.Id);

            return flowData;
        }

        /// <summary>
        /// 获取流程数据实体
        /// </summary>
        /// <param name="flowDataId"></param>
        /// <returns></returns>
        [OperationContractAttribute(Name = "GetFlowData")]
        public FlowDataEntity GetFlowData(string flowDataId)
        {
            SqlExpression qry = Factory.Queryable<SqlExpression>();

            var subQry = qry.Qry<FlowDataEntity>();

            // Only the listed columns are loaded. Name, Code, UpdateTime and FlowBytes are among
            // those left unset on the returned entity.
            var entities = qry.Select(_ => new
                { subQry.Id, subQry.FormCode, subQry.FormXml, subQry.FlowCode, subQry.FlowLayout, subQry.FlowRules, subQry.FlowXoml, subQry.BusinessCode,
                subQry.RunnerName, subQry.CodeVersion, subQry.DocumentType, subQry.Dntype, subQry.SubSystemId, subQry.DisableCallback,
               subQry.DisableDelete, subQry.HosCode }).From(_ => new { subQry }).Where(_ => subQry.Id == flowDataId).GetEntities().ConvertTo<FlowDataEntity>();

            // Returns null when no record has this id.
            if (entities.Count > 0)
                return entities[0];
            else
                return null;
        }

        /// <summary>
        /// 根据业务单据类型获取流程数据列表
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public DataTable GetFlowDatas(string hosCode, string name, string type)
        {
            // Forwards to the overload below.
            return DoGetFlowDatas(hosCode, name, type, false);
        }

        /// <summary>
        /// 根据业务单据类型获取流程数据列表
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public DataTable DoGetFlowDatas(string hosCode, string name, string type, bool allDnType)
        {
            // Forwards with null sub-system, business code and document type, so only unit, name
            // and type can filter.
            return DoGetFlowDatas(hosCode, name, type, null, null, null);
        }

        /// <summary>
        /// 按单位、名称、类型、子系统、业务编号和文档类型筛选流程数据列表，空的条件不参与筛选
        /// </summary>
        public DataTable DoGetFlowDatas(string hosCode, string name, string type, string subSystemId, string businessCode, string documentType)
        {
            SqlExpression qry = Factory.Queryable<SqlExpression>();
            var subQry = qry.Qry<FlowDataEntity>();
            // The unit condition is always applied, even when hosCode is null or empty. The other
            // conditions below are added only when their value is non-empty.
            Expression condition = Factory.Where(_ => subQry.HosCode == hosCode);
            if (!string.IsNullOrEmpty(name))
                condition = qry.AndAlso(condition, _ => subQry.Name.Contains(name));
            if (!string.IsNullOrEmpty(type))
                condition = qry.AndAlso(condition, _ => subQry.Dntype == type);
            if (!string.IsNullOrEmpty(subSystemId))
                condition = qry.AndAlso(condition, _ => subQry.SubSystemId == subSystemId);
            if (!string.IsNullOrEmpty(businessCode))
                condition = qry.AndAlso(condition, _ => subQry.BusinessCode == businessCode);
            if (!string.IsNullOrEmpty(documentType))
                condition = qry.AndAlso(condition, _ => subQry.DocumentType == documentType);
            // Returns a table of summary columns, sorted by name.
            return qry.Select(_ => new
                { subQry.Id, subQry.Code, subQry.Name, subQry.Dntype, subQry.DocumentType, subQry.RunnerName, subQry.CodeVersion,
                subQry.SubSystemId, subQry.BusinessCode, subQry.UpdateTime }).From(_ => new { subQry }).Where(condition)
                .OrderBy(_ => new { subQry.Name }).GetTable();
        }
        #endregion
    }

    /// <summary>
    /// 工作流实例数据的实体定义
    /// </summary>
    [Serializable]
    public class FlowWfinstEntity : ErpEntityBase
    {
        /// <summary>
        /// 工作流接口标识
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                // The setter compares first, so assigning the same string raises no change
                // notification.
                if (_name != value)
                {
                    _name = value;
                    SendPropertyChanged("Name", typeof(string), value);
                }
            }
        }
        private string _name;

        /// <summary>
        /// 任务代码
        /// </summary>
        public string Code
        {
            get { return _code; }
            set
            {
                if (_code != value)
                {
                    _code = value;
                    SendPropertyChanged("Code", typeof(string), value);
                }
            }
        }
        private string _code;

        /// <summary>
        /// 工作步骤名
        /// </summary>
        public string EventStepName
        {
            get { return _eventStepName; }
            set
            {
                if (_eventStepName != value)
                {
                    _eventStepName = value;
                    SendPropertyChanged("EventStepName", typeof(string), value);
                }
            }
        }
        private string _eventStepName;

        /// <summary>
        /// 实例状态
        /// </summary>
        public string Status
        {
            get { return _status; }
            set
            {
                if (_status != value)
                {
                    _status = value;
                    SendPropertyChanged("Status", typeof(string), value);
                }
            }
        }
        private string _status;

        /// <summary>
        /// 实例快照内容
        /// </summary>
        public byte[] Content
        {
            get { return _content; }
            set
            {
                // For byte arrays the comparison is by reference. A new array with the same
                // contents still counts as a change and raises a notification.
                if (_content != value)
                {
                    _content = value;
                    SendPropertyChanged("Content", typeof(byte[]), value);
                }
            }
        }
        private byte[] _content;

        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime UpdateTime
        {
            get { return _updateTime; }
            set
            {
                // DateTime compares by value, so setting an equal time raises no notification.
                if (_updateTime != value)
                {
                    _updateTime = value;
                    SendPropertyChanged("UpdateTime", typeof(DateTime), value);
                }
            }
        }
        private DateTime _updateTime;

        /// <summary>
        /// 审核版本号
        /// </summary>
        public int CodeVersion
        {
            get { return _codeVersion; }
            set
            {
                // Notification fires only when the version number actually differs.
                if (_codeVersion != value)
                {
                    _codeVersion = value;
                    SendPropertyChanged("CodeVersion", typeof(int), value);
                }
            }
        }
        private int _codeVersion;
    }
}
