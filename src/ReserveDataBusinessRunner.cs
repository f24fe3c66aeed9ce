/*
 * Turns a workflow's element-data tree into per-property rows and loads them back as element data.
 * PostData gathers the transaction list from GetTrans, adds what SaveEleDataToTrans builds, and
 * either writes the whole list through MappingFacade or, in reserve mode, leaves it in TransData
 * for the caller. SaveEleDataToTrans flattens FlowData through the recursive EleDataToProps, then
 * puts a delete of the old rows ahead of the new ones. GetEleData reads the rows for the current
 * ProcId and DataId back as a flat list of children under one root.
 */
using System.Collections.Generic;
using System.Linq;
using Prisavia.Workflow;
using System.ComponentModel.Design;
using Prisavia.Common.Domain;
using Prisavia.Ormapping;
using System.Collections;

namespace Prisavia.Engine.Domain
{
    public class ReserveDataBusinessRunner:BusinessRunner
    {
        /// <summary>
        /// When true, PostData only collects the transaction list and writes nothing.
        /// </summary>
        bool _isReserve;
        private List<object> _transData = new List<object>();
        public List<object> TransData { get { return _transData; }}
        public ReserveDataBusinessRunner()
        {
        }

        public ReserveDataBusinessRunner(bool isReserve)
        {
            _isReserve = isReserve;
        }

        /// <summary>
        /// 产生一个流程--流程可以不必预置，不必由用户管理
        /// 由平台自动产生。
        /// </summary>
        public override string GetNewProcId()
        {
            // A new id is made only when the environment carries no process id; otherwise the
            // empty string is returned.
            string procId = "";
            if (string.IsNullOrEmpty(Msg.Environ.ProcId))
            {
                FlowProcEntity proc = new FlowProcEntity();
                proc.OpenIdHolder();
                procId = "F" + proc.Id ;
            }
            return procId;
        }

        /// <summary>
        /// 数据提交处理
        /// </summary>
        /// <param name="args"></param>
        public override object PostData(InvokeEventArgs args)
        {
            // Each call replaces the list, so TransData holds only the latest submission.
            _transData = GetTrans(args);
            //处理EleData
            object t = SaveEleDataToTrans();
            if (t != null)
            {
                // A returned collection is flattened into the list with its null items dropped;
                // any other single object is added as is.
                IEnumerable list = t as IEnumerable;
                if (list != null)
                {
                    IEnumerator e = list.GetEnumerator();
                    while (e.MoveNext())
                    {
                        if (e.Current != null)
                        {
                            _transData.Add(e.Current);
                        }
                    }
                }
                else
                    _transData.Add(t);
            }
            if (!_isReserve)
            {
                MappingFacade.UpdateList(_transData);
                // Non-reserve mode returns the process after writing; reserve mode returns the
                // runner so TransData can be read and written later.
                return FlowProc;
            }
            return this;
        }


        public override FlowMsg GetData(FlowMsg msg)
        {
            //流程数据节点
            Msg = msg;
            EleData ele = null;
            //处理EleData
            object t = GetEleData();
            if (t != null)
            {
                ele = t as EleData;
            }
            msg.Data = ele;
            return msg;
        }

        private void EleDataToProps(EleData ele, List<FlowPropEntity> props)
        {
            if (ele == null)
                return;

            FlowPropEntity prop;
            foreach (EleData ed in ele.Children)
            {
                if (string.IsNullOrEmpty(ed.DataPropName))
                {
                    EleDataToProps(ed, props);
                    continue;
                }

                if (ed.Value == null)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(ed.Value.ToString()))
                {
                    continue;
                }
                prop = new FlowPropEntity();
                prop.DataId = DataId;
                if (ed.Value != null && !string.IsNullOrEmpty(ed.Value.ToString()))
                {
                    // Long values go to EleContent and short ones to EleValue; a 150-character
                    // value fills only EleContent, and GetEleData reads it back from there because
                    // EleValue is empty.
                    if (ed.Value.ToString().Length > 100)
                    {
                        prop.EleContent = ed.Value.ToString();
                    }
                    else
                        prop.EleValue = ed.Value.ToString();
                }
                prop.EleDataPropertyName = ed.DataPropName;
                if (ed.DataType != null)
                    prop.EleDataType = ed.DataType.ToString();
                prop.EleName = ed.EleName;
                prop.HosCode = HosCode;
                prop.StepName = FlowStep.CurStep;
                prop.ProcId = ProcId;

                props.Add(prop);
               
                // Children are visited depth-first. A node with no property name (a group) is not
                // stored but its children are; a node with an empty value is skipped along with its
                // whole subtree.
                EleDataToProps(ed, props);
            }
        }
        /// <summary>
        /// 保存数据处理
        /// </summary>
        public override object SaveEleDataToTrans()
        {
            EleData eleData = FlowData;
            List<FlowPropEntity> props = new List<FlowPropEntity>();
            EleDataToProps(eleData, props);
            object ret = null;
            if (props.Count == 0) ret = null;
            else
            {
                List<object> os = new List<object>();
                var sql = Factory.Queryable<SqlExpression>();
                var qry = sql.Qry<FlowPropEntity>();
                // The delete comes first in the list so older records for this process are removed
                // before the new ones are added; it matches on ProcId and DataId, so the records of
                // other data ids under the process stay.
                WhereExpression<FlowPropEntity> exp = sql.Delete<FlowPropEntity>(_ => qry).Where(_ => qry.ProcId == ProcId && qry.DataId == DataId);
                os.Add(exp);
                foreach (var pr in props)
                {
                    os.Add(pr);
                }
                FlowStep step = FlowStep;
                // Only the defined step whose name matches NextStep is checked, and the loop stops
                // at the first match.
                foreach (TokenNode nd in step.DefineNextSteps)
                {
                    if (nd.Name == step.NextStep)
                    {
                        // When the next step ends the flow, the root's business value is added
                        // after the property rows so it is submitted in the same batch.
                        if (nd.IsEnd)
                            os.Add(eleData.Value);//提交数据
                        break;
                    }
                }
                
                if (os.Count > 0)
                    ret = os;//提交业务数据
                else
                    ret=base.SaveEleDataToTrans();//提交流程数据保存
            }
            return ret;
        }

        public override object GetEleData()
        {
            string dataId = DataId;
            string procId = ProcId;
            // With no process id there is nothing stored to look up, so null is returned before
            // dataId is checked.
            if (string.IsNullOrEmpty(procId))
                return null;

            GeneralMethod.VerifyNull(dataId, "dataId", procId, "procId");

            var sql = Factory.Queryable<SqlExpression>();
            var qry = sql.Qry<FlowPropEntity>();

            var exp = sql.Select(_ => new
                {
                    EleDataPropertyName=qry.EleDataPropertyName,
                    EleDataType=qry.EleDataType,
                    EleValue=qry.EleValue, 
                    EleContent=qry.EleContent,
                    EleName=qry.EleName
                }).From(_ => new { qry }).Where(_ => qry.ProcId == procId&&qry.DataId==dataId);
            // Each selected row becomes one child; nesting present when saving is not rebuilt, so
            // children that were under groups come back directly under the root.
            var dos=exp.GetEntities();
            EleData d = new EleData();
            foreach (var c in dos)
            {
                var dd = new EleData();
                dd.DataPropName = c.EleDataPropertyName;
                dd.EleTypeName = c.EleDataType;
                // An empty EleValue means the text was long and was kept in EleContent.
                dd.Value = string.IsNullOrEmpty(c.EleValue)?c.EleContent:c.EleValue;
                dd.EleName=c.EleName;

                d.Children.Add(dd);
            }
            return d;
         }

    }
}
