/*
 * Base runner that lets a business module feed data into a workflow step and persist the step's
 * result. GetData stores the incoming message in Msg, asks the subclass for one object through
 * GetEleData and wraps it in the message's EleData. PostData calls GetTrans to build the flow
 * document and step nodes, appends whatever SaveEleDataToTrans returns, and passes the whole list
 * to MappingFacade.UpdateList in one call. The protected shortcut properties read through Msg and
 * its Environ on every access, so they reflect whichever message was stored last. FlowProc and
 * FlowNodes stay null until GetTrans has run.
 */
using System;
using System.Collections.Generic;
using Prisavia.Workflow;
using Prisavia.Ormapping;
using Prisavia.Utilities;
using Prisavia.Common.Surface;


namespace Prisavia.Engine.Domain
{
    public class BusinessRunner : BaseRunner
    {
        /// <summary>
        /// 当前流程
        /// </summary>
        protected FlowProcEntity FlowProc { get; private set; }
        /// <summary>
        /// 当前流程结点
        /// </summary>
        protected List<object> FlowNodes { get; private set; }
        /// <summary>
        /// 当前流程数据
        /// </summary>
        protected EleData FlowData { get { return Msg.Data; } }
        /// <summary>
        /// 当前流程环境
        /// </summary>
        protected FlowEnviron FlowEnviron { get { return Msg.Environ; } }
        /// <summary>
        /// 当前流程步骤
        /// </summary>
        protected FlowStep FlowStep { get { return Msg.Step; } }
        /// <summary>
        /// 当前流程用户
        /// </summary>
        protected StaffEntity Staff { get { return FlowEnviron.Staff; } }
        /// <summary>
        /// 当前数据Id
        /// </summary>
        protected string DataId { get { return FlowEnviron.DataId; } }
        /// <summary>
        /// 当前流程ID
        /// </summary>
        protected string ProcId { get { return FlowEnviron.ProcId; } }
        /// <summary>
        /// 当前科室代码
        /// </summary>
        protected string DeptCode { get { return FlowEnviron.DeptCode; } }
        /// <summary>
        /// 当前科室ID
        /// </summary>
        protected string DeptId { get { return FlowEnviron.DeptId; } }
        /// <summary>
        /// 当前科室名称
        /// </summary>
        protected string DeptName { get { return FlowEnviron.DeptName; } }
        /// <summary>
        /// 当前医院代码
        /// </summary>
        protected string HosCode { get { return FlowEnviron.HosCode; } }
        /// <summary>
        /// 当前角色代码
        /// </summary>
        protected string RoleCode { get { return FlowEnviron.RoleCode; } }
        /// <summary>
        /// 当前角色ID
        /// </summary>
        protected string RoleId { get { return FlowEnviron.RoleId; } }
        /// <summary>
        /// 当前角色名称
        /// </summary>
        protected string RoleName { get { return FlowEnviron.RoleName; } }
        /// <summary>
        /// 当前用户代码
        /// </summary>
        protected string StaffCode { get { return FlowEnviron.StaffCode; } }
        /// <summary>
        /// 当前用户ID
        /// </summary>
        protected string StaffId { get { return FlowEnviron.StaffId; } }
        /// <summary>
        /// 当前用户名称
        /// </summary>
        protected string StaffName { get { return FlowEnviron.StaffName; } }

        /// <summary>
        /// 获取新的流程ID,用于处理异步处理,可以获取一个不重复的流程ID
        /// </summary>
        /// <returns>不重复的字符串类型的流程ID</returns>
        public virtual string GetNewProcId()
        {
            // Stays empty when the environment already carries a process ID, so callers get an
            // empty string rather than a second ID for a running process.
            var procId = "";
            if (string.IsNullOrEmpty(Msg.Environ.ProcId))
            {
                // With ForciblyUseModelId the ID is built from a type name and a value from
                // GetEntitiesIds; otherwise a fresh FlowProcEntity supplies the number.
                if (FlowEnviron.Wrapper.ForciblyUseModelId)
                {
                    var type = FlowEnviron.Wrapper.ModelType;
                    if (type == null)
                    {
                        // Without a model type, the runner's own concrete type names the ID.
                        type = GetType();
                    }
                    // Every occurrence of "Entity" is removed from the type name, so a type named
                    // OrderEntity yields "Order_" followed by what GetEntitiesIds returns for that
                    // type with a count of 1.
                    procId = type.Name.Replace("Entity", "") + "_" + MappingFacade.GetEntitiesIds(type, 1);
                }
                else
                {
                    var procEntity = new FlowProcEntity();
                    // OpenIdHolder is called before Id is read; this method uses the entity only
                    // for its Id and does not save it.
                    procEntity.OpenIdHolder();
                    procId = "Flow" + procEntity.Id;
                }
            }
            return procId;
        }
        /// <summary>
        /// 还原字符串类型的流程ID
        /// </summary>
        /// <param name="procId">字符串类型的流程ID,新生成的带指定类名称的ID</param>
        /// <returns></returns>
        public static string UnWrapProcId(string procId)
        {
            // Returns the argument unchanged; no prefix or suffix is stripped.
            return procId;
        }
        /// <summary>
        /// 获取流程单据
        /// </summary>
        /// <param name="args">流程执行参数</param>
        /// <returns>要保存的对象集合</returns>
        protected virtual List<object> GetTrans(InvokeEventArgs args)
        {
            FlowProcEntity doc = null;
            FlowMsg msg = args.FlowMsg;
            List<object> list = new List<object>();
            string procId = null;
            // A new ID is requested only for a process that has none yet; otherwise procId stays
            // null when it is passed to GetFinalDoc.
            if (string.IsNullOrEmpty(Msg.Environ.ProcId))
            {
                procId = GetNewProcId();
            }
            // A null result from GetFinalDoc means no document is added, and the list then holds
            // only nodes.
            doc = Doc.GetFinalDoc(msg.Step.NextStep, args.IsFirstStep, args.IsNextStepEnd, procId);
            string nextStepName = msg.Step.NextStep;
            string step = Step.GetStepName(args.FlowMsg.Step.CurStep, true);
            if (doc != null)
            {
                // When a document exists, Doc.StepName replaces the message's NextStep as the name
                // passed on to GetFinalNodes.
                nextStepName = Doc.StepName;
                doc.DataStepName = step;
                doc.Handler = Step.GetCurHandlers(args.FlowMsg.Step.PickedUsers.ResultUserIds);
                list.Add(doc);
            }
            // The list is ordered with the document first, if any, followed by the nodes built for
            // the picked user IDs.
            var nodes = Step.GetFinalNodes(step, args.FlowMsg.Step.PickedUsers.ResultUserIds, nextStepName,
                args.IsFirstStep, args.IsNextStepEnd, args.IsSend);
            list.AddRange(nodes);
            // FlowProc, FlowNodes and Msg are assigned only after both parts are built, so
            // overrides that read them must call this method first.
            FlowProc = doc;
            FlowNodes = nodes;
            Msg = args.FlowMsg;
            return list;
        }
        /// <summary>
        /// 流程执行成功时,将流程数据保存成具体业务数据
        /// </summary>
        /// <param name="args">包含流程执行成功后的数据</param>
        /// <returns>当前执行的单据</returns>
        public override object PostData(InvokeEventArgs args)
        {
            var list = GetTrans(args);
            // The subclass result may be a single object, a collection or null; null adds nothing.
            var eleData = SaveEleDataToTrans();
            if (eleData != null)
            {
                var en = eleData as System.Collections.IEnumerable;
                if (en != null)
                {
                    var ite = en.GetEnumerator();
                    // Null elements of a returned collection are skipped; every other element is
                    // appended after the document and nodes.
                    while (ite.MoveNext())
                    {
                        if (ite.Current != null)
                        {
                            list.Add(ite.Current);
                        }
                    }
                }
                else
                    list.Add(eleData);
            }
            // Document, nodes and business objects go to UpdateList together in one list.
            this.MappingFacade.UpdateList(list);
            // Returns the document captured by GetTrans, which is null when GetFinalDoc returned
            // none.
            return FlowProc;
        }


        /// <summary>
        /// 接受流程数据，保存至业务数据
        /// </summary>
        public virtual object SaveEleDataToTrans()
        {
            // Returns null by default, so PostData saves only the flow document and nodes unless a
            // subclass overrides this.
            return null;
        }
        /// <summary>
        /// 流程获取数据时，为流程提供数据
        /// </summary>
        /// <param name="msg">具体单据的数据</param>
        /// <returns>主流程传回的流程信息，可传入或覆盖数据、环境参数</returns>
        public override FlowMsg GetData(FlowMsg msg)
        {
            // Msg is set before GetEleData runs, so an override can already use shortcut
            // properties such as DataId or Staff.
            Msg = msg;
            // A fresh EleData always replaces msg.Data, even when GetEleData returns null and the
            // wrapper stays empty.
            var data = new EleData();
            var eleData = GetEleData();
            if (eleData != null)
            {
                // The runtime type of the returned object supplies both names: an OrderEntity
                // instance gives DataPropName "OrderEntity" and DataType OrderEntity.
                data.DataPropName = eleData.GetType().Name;
                data.DataType = eleData.GetType();
                data.Value = eleData;
            }
            msg.Data = data;
            return msg;
        }

        /// <summary>
        /// 获取流程数据
        /// </summary>
        /// <returns></returns>
        public virtual object GetEleData()
        {
            // Returns null by default, which leaves msg.Data as an empty EleData.
            return null;
        }

        /// <summary>
        /// 获取流程参数,包括 当前用户,当前数据,当前环境参数等
        /// </summary>
        /// <typeparam name="T">类型</typeparam>
        /// <param name="inst">要赋值的实体</param>
        /// <returns>赋好值的实体</returns>
        public T GetParameters<T>(T inst) where T : class
        {
            // Values come from the environment wrapper's serialized parameters and are copied onto
            // inst by FillAnonymousTypeData, whose result is returned.
            var paras = FlowEnviron.Wrapper.GetSerializeParameters();
            return inst.FillAnonymousTypeData(paras);
        }
    }
}
