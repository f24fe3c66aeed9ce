/*
 * Runner that persists a flow's data tree as generic text rows rather than a business entity.
 * PostData builds the flow document and step nodes as BusinessRunner.GetTrans does. CreateProps
 * then flattens the message's EleData tree into FlowPropEntity rows, preceded by a delete
 * expression for the same hospital, data and process, and everything goes to UpdateList together.
 * GetData reads those rows back and attaches each one as a direct child of msg.Data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisavia.Ormapping;
using Prisavia.Workflow;

namespace Prisavia.Engine.Domain
{
    public class UnstructuredRunner : BaseRunner
    {
        public override object PostData(InvokeEventArgs args)
        {
            FlowProcEntity doc = null;
            FlowMsg msg = args.FlowMsg;
            List<object> list = new List<object>();
            // No process ID is passed here and no FlowProc is set; the document, possibly null, is
            // what this method returns.
            doc = this.Doc.GetFinalDoc(msg.Step.NextStep, args.IsFirstStep, args.IsNextStepEnd);
            string nextStepName = msg.Step.NextStep;
            string step = Step.GetStepName(args.FlowMsg.Step.CurStep, true);
            if (doc != null)
            {
                nextStepName = this.Doc.StepName;
                doc.DataStepName = step;
                doc.Handler = this.Step.GetCurHandlers(args.FlowMsg.Step.PickedUsers.ResultUserIds);
                list.Add(doc);
            }
            list.AddRange(this.Step.GetFinalNodes(step, args.FlowMsg.Step.PickedUsers.ResultUserIds, nextStepName,
                args.IsFirstStep, args.IsNextStepEnd, args.IsSend));
            FlowEnviron env = args.FlowMsg.Environ;

            // Property rows come after the document and nodes, and use the hospital, data and
            // process IDs from the message environment plus the current step name.
            list.AddRange(CreateProps(args.FlowMsg.Data, env.HosCode, env.DataId, env.ProcId, step));

            this.MappingFacade.UpdateList(list);

            return doc;
        }

        protected static List<object> CreateProps(EleData data,  string hosCode, string dataId, string procId, string curStep)
        {
            var list = new List<object>();
            var datas = new List<EleData> { data };
            // datas begins with the root itself, so the root element is stored too when it has a
            // name and a value.
            GetEleDatas(data, datas);
            var sqlq = Factory.Queryable<SqlExpression>();
            var qry = sqlq.Qry<FlowPropEntity>();
            // The delete expression is the first item returned, ahead of any new rows, and targets
            // every FlowPropEntity row matching this hospital, data and process.
            var qrycondition = sqlq.Delete<FlowPropEntity>(_ => qry).Where(_ => qry.HosCode.EqualsHosCode(hosCode) && qry.DataId == dataId && qry.ProcId == procId);
            list.Add(qrycondition);
            foreach (var eleData in datas)
            {
                // An element is skipped when it has no DataPropName, a null Value, or a Value
                // whose text is empty.
                if(string.IsNullOrEmpty(eleData.DataPropName))
                    continue;
                if (eleData.Value == null)
                    continue;
                if (string.IsNullOrEmpty(eleData.Value.ToString()))
                    continue;
                var prop = new FlowPropEntity();
                prop.DataId = dataId;
                if(eleData.Value != null)
                {
                    // A 150-character note fills EleContent and leaves EleValue null, while "abc"
                    // goes to EleValue.
                    if (eleData.Value.ToString().Length > 100)
                    {
                        prop.EleContent = eleData.Value.ToString();
                    }
                    else
                        prop.EleValue = eleData.Value.ToString();
                }
                prop.EleDataPropertyName = eleData.DataPropName;
                if(eleData.DataType!=null)
                    prop.EleDataType = eleData.DataType.ToString();
                prop.EleName = eleData.EleName;
                prop.HosCode = hosCode;
                prop.StepName = curStep;
                prop.ProcId = procId;
                list.Add(prop);
            }
            return list;
        }
        protected static void GetEleDatas(EleData eleData, List<EleData> newList)
        {
            // Children are appended depth first, each before its own descendants: a root with
            // children A (holding A1) and B adds A, A1, B after the root.
            if (eleData.Children.Count > 0)
            {
                foreach (var child in eleData.Children)
                {
                    newList.Add(child);
                    GetEleDatas(child, newList);
                }
            }
        }

        public override FlowMsg GetData(FlowMsg msg)
        {
            var hosCode = msg.Environ.HosCode;
            var procId = msg.Environ.ProcId;
            var dataId = msg.Environ.DataId;
            // Nothing is read unless hospital code, process ID and data ID are all non-empty;
            // otherwise msg is returned unchanged.
            if (!string.IsNullOrEmpty(hosCode) && !string.IsNullOrEmpty(procId) && !string.IsNullOrEmpty(dataId))
            {
                var q = Factory.Queryable<SqlExpression>();
                var prop = q.Qry<FlowPropEntity>();
                var qry =
                    q.Select(_ => new { prop.EleContent, prop.EleDataPropertyName, prop.EleDataType, prop.EleName, prop.EleValue })
                    .From(_ => new { prop })
                    .Where(_ => prop.HosCode.EqualsHosCode(hosCode) && prop.DataId == dataId && prop.ProcId == procId);
                var entities = qry.GetEntities();
                foreach (var entity in entities)
                {
                    var eleData = new EleData();
                    eleData.DataPropName = entity.EleDataPropertyName;
                    if(entity.EleDataType != null)
                        eleData.DataType = Type.GetType(entity.EleDataType);
                    // Every row comes back at Depth 1 directly under msg.Data, so a nested tree
                    // saved by CreateProps is returned flat.
                    eleData.Depth = 1;
                    eleData.EleName = entity.EleName;
                    // EleValue is used when present and converted with Convert.ChangeType if
                    // EleType is set; otherwise EleContent is used as a plain string.
                    if (!string.IsNullOrEmpty(entity.EleValue))
                    {
                        if (eleData.EleType != null)
                            eleData.Value = Convert.ChangeType(entity.EleValue, eleData.EleType);
                        else
                            eleData.Value = entity.EleValue;
                    }
                    else if(!string.IsNullOrEmpty(entity.EleContent))
                        eleData.Value = entity.EleContent;
                    msg.Data.Children.Add(eleData);
                }
            }

            return msg;
        }
    }

}
