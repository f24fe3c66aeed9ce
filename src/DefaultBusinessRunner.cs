/*
 * Persists a workflow step's business object as one FlowPropEntity row per property, and rebuilds
 * the object from those rows. SaveEleDataToTrans returns a list of ORM work items for the caller's
 * transaction: a delete of the process's old rows, then one new row per mapped property, then the
 * object itself when the next step is an end node. GetEleData reads back the rows for the current
 * ProcId and DataId and converts each stored string to its property's type. Both methods read
 * FlowData, ProcId, DataId, HosCode and FlowStep from the base runner.
 */
using System;
using System.Data;
using System.Reflection;
using System.Collections.Generic;
using Prisavia.Common.Domain;
using Prisavia.Ormapping;
using Prisavia.Utilities;
using Prisavia.Workflow;

namespace Prisavia.Engine.Domain
{
    /// <summary>
    /// 默认的业务运行器
    /// </summary>
    public class DefaultBusinessRunner : BusinessRunner
    {
        /// <summary>
        /// 保存工作的事件相关业务数据到事务中（如果需要将业务数据保存于数据库表中则必须重写此方法）
        /// </summary>
        /// <returns>返回事务中保存的业务数据</returns>
        public override object SaveEleDataToTrans()
        {
            EleData data = FlowData;
            if (data.Value == null)
                return null;
            List<object> entitys = new List<object>();
            var db = Factory.Queryable<SqlExpression>();
            var qry = db.Qry<FlowPropEntity>();
            // The delete filters on ProcId alone, so it covers rows written under any DataId for
            // this process, while GetEleData reads by both ProcId and DataId.
            var whereF = db.Delete<FlowPropEntity>(_ => qry).Where(_ => qry.ProcId == ProcId);
            entitys.Add(whereF);

            PropertyInfo[] pis = data.Value.GetType().GetProperties();
            foreach (PropertyInfo pi in pis)
            {
                // Only properties whose type EntityCommon.IsOrmContent accepts are stored, and
                // GetEleData applies the same test when reading back.
                if (!EntityCommon.IsOrmContent(pi.PropertyType))
                    continue;
                // Concatenating with "" turns a null property into an empty string instead of
                // throwing.
                string value = pi.GetValue(data.Value, null) + "";
                FlowPropEntity entity = new FlowPropEntity();
                entity.DataId = DataId;
                // Strings over 250 characters go to EleContent and the rest to EleValue, so a
                // 300-character text fills EleContent and a 250-character one fills EleValue;
                // GetEleData prefers EleContent whenever it is non-empty.
                if (value.Length > 250)
                    entity.EleContent = value;
                else
                    entity.EleValue = value;
                entity.EleDataPropertyName = pi.Name;
                entity.EleDataType = pi.PropertyType.ToString();
                entity.EleName = pi.Name;
                entity.HosCode = HosCode;
                entity.ProcId = ProcId;
                entity.StepName = FlowStep.CurStep;
                entitys.Add(entity);
            }
            var currentStep = FlowStep;
            foreach (TokenNode node in currentStep.DefineNextSteps)
            {
                // Only the definition matching the chosen NextStep is checked; for an end node,
                // the business object itself goes into the returned list beside its property rows.
                if (node.Name == currentStep.NextStep)
                {
                    if (node.IsEnd)
                        entitys.Add(data.Value);
                    break;
                }
            }
            if (entitys.Count > 0)
                return entitys;
            else
                return base.SaveEleDataToTrans();
        }
        /// <summary>
        /// 获取当前步骤的数据
        /// </summary>
        /// <returns>返回当前步骤的数据</returns>
        public override object GetEleData()
        {
            Type type = FlowData.DataType;
            if (type == null)
                return null;

            string _dataId = DataId;
            string _procId = ProcId;
            if (string.IsNullOrEmpty(_procId))
                return null;
            GeneralMethod.VerifyNull(_dataId, "dataId", _procId, "procId");
            var db = Factory.Queryable<SqlExpression>();
            var qry = db.Qry<FlowPropEntity>();
            var query =
                db.Select(_ => new
                 {
                     qry.EleDataPropertyName,
                     qry.EleDataType,
                     qry.EleValue,
                     qry.EleContent
                 })
                 .From(_ => new { qry })
                 .Where(_ => qry.ProcId == _procId && qry.DataId == _dataId);
            var list = query.GetEntities();
            // Needs a public parameterless constructor, and properties with no matching row keep
            // whatever values that constructor gives them.
            object entity = Activator.CreateInstance(type);
            PropertyInfo[] pis = type.GetProperties();
            foreach (PropertyInfo pi in pis)
            {
                if (!EntityCommon.IsOrmContent(pi.PropertyType))
                    continue;
                foreach (var prop in list)
                {
                    if (pi.Name == prop.EleDataPropertyName)
                    {
                        object value = prop.EleValue;
                        if (!string.IsNullOrEmpty(prop.EleContent))
                        {
                            value = prop.EleContent;
                        }
                        // A value that cannot convert becomes the type's default, so a stored
                        // "abc" for an int property yields 0 and a reference-typed property gets
                        // null.
                        try
                        {
                            value = Convert.ChangeType(value, pi.PropertyType);
                        }
                        catch
                        {
                            value = pi.PropertyType.IsValueType ? Activator.CreateInstance(pi.PropertyType) : null;
                        }
                        pi.SetValue(entity, value, null);
                        break;
                    }
                }

            }
            return entity;
        }

    }
}
