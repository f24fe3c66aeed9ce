/*
 * Looks up one softdog record by its id within a given hosCode and returns it, or null when
 * nothing matches. Both arguments are required: an empty hosCode or softdogId throws an exception
 * before any query runs. The two conditions are joined with AndAlso onto an empty starting
 * condition, and only the listed columns are selected before the rows are converted to
 * FlowSoftdogEntity.
 */
using System.Collections.Generic;
using Prisavia.Ormapping;

namespace Prisavia.Engine.Domain
{
    /// <summary>
    /// 工作流中间层
    /// </summary>
    public class FlowSoftdogFacade
    {
        /// <summary>
        /// 根据加密狗标识取加密狗信息
        /// </summary>
        /// <param name="softdogId">加密狗标识</param>
        /// <param name="hosCode">单位编号</param>
        /// <returns>加密狗信息</returns>
        public FlowSoftdogEntity GetSoftdogInfoById(string softdogId, string hosCode)
        {
            var queryable = Factory.Queryable<SqlExpression>();
            var softdogEntity = queryable.Qry<FlowSoftdogEntity>();
            var condition = Factory.Where();
            // The throw ends this if statement, so the braced block below always runs and adds the
            // hosCode filter.
            if (string.IsNullOrEmpty(hosCode)) throw new System.Exception("单位编号不能丢失");
            {
                condition = queryable
                    .AndAlso(condition, _ => softdogEntity.HosCode == hosCode);
            }
            if (!string.IsNullOrEmpty(softdogId))
            {
                condition = queryable
                    .AndAlso(condition, _ => softdogEntity.Id == softdogId);
            }
            else
                throw new System.Exception("ID丢失");
            var sql = queryable.Select(_ => new
                                            {
                                                softdogEntity.Id,
                                                softdogEntity.HosCode,
                                                softdogEntity.Operator,
                                                softdogEntity.RegisterTime,
                                                softdogEntity.SerialNumber,
                                                softdogEntity.State,
                                                softdogEntity.UserName,
                                                softdogEntity.Manufacturers,
                                                softdogEntity.ProductModel
                                            })
                                    .From(_ => new { softdogEntity })
                                    .Where(condition);

            //执行数据库操作
            IList<FlowSoftdogEntity> fse = sql.GetEntities().ConvertTo<FlowSoftdogEntity>();
            //返回加密狗信息
            if (fse.Count > 0){
                // With several matching rows only the first is returned, and the query sets no
                // order.
                return fse[0];
            }
            return null;
        }
    }
}
