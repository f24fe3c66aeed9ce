/*
 * Looks up a document type's Id, Name and IsEncrypt for one unit, either by type id or by type
 * name, and returns the matching rows as a DataTable. Both methods throw ArgumentException on a
 * null or empty unit code or key before any query is built. Both also filter on HosCode, so types
 * that belong to other units never appear in the result.
 */
using System;
using System.Linq;
using Prisavia.Ormapping;
using Prisavia.Common.Domain;
using System.Data;

namespace Prisavia.Engine.Domain
{
    /// <summary>
    /// 公文类型相关方法
    /// </summary>
    public class DocumentTypeFacade:BaseFunc
    {
        /// <summary>
        /// 根据公文类型编号查询其名称及加密方式
        /// </summary>
        /// <param name="hosCode">单位编号</param>
        /// <param name="id">公文类型编号</param>
        /// <returns>返回查询到的数据</returns>
        public DataTable GetDocumentTypeInfoById(string hosCode, string id)
        {
            if (string.IsNullOrEmpty(hosCode))
                throw new ArgumentException("单位编号丢失");
            if (string.IsNullOrEmpty(id))
                throw new ArgumentException("公文类型编号丢失");
            // The query is built through the SqlExpression queryable from Factory, and the lambda
            // conditions become filters on HosCode and Id.
            var db = Factory.Queryable<SqlExpression>();
            var qry = db.Qry<DocumentTypeEntity>();
            var query = db.Select(_ => new
                            {
                                qry.Id,
                                qry.Name,
                                qry.IsEncrypt
                            })
                            .From(_ => new { qry })
                            .Where(_ => qry.HosCode == hosCode && qry.Id == id);
            return query.GetTable();
        }
        /// <summary>
        /// 根据公文类型名称查询公文类型及加密方式
        /// </summary>
        /// <param name="hosCode">单位编号</param>
        /// <param name="name">公文类型名称</param>
        /// <returns>返回查询到的数据</returns>
        public DataTable GetDocumentTypeInfoByName(string hosCode, string name)
        {
            if (string.IsNullOrEmpty(hosCode))
                throw new ArgumentException("单位编号丢失");
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("公文类型编号丢失");

            var db = Factory.Queryable<SqlExpression>();
            var qry = db.Qry<DocumentTypeEntity>();
            // Uses the same projection as the id lookup, so callers get identical columns
            // whichever key they pass; only the Name filter differs.
            var query =
                db.Select(_ => new
                 {
                     qry.Id,
                     qry.Name,
                     qry.IsEncrypt
                 })
                 .From(_ => new { qry })
                 .Where(_ => qry.HosCode == hosCode && qry.Name == name);
            return query.GetTable();
        } 
    }
}
