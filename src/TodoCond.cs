using Prisavia.Common.Domain;
using System;

namespace Prisavia.Engine.Domain
{
    /// <summary>
    /// Filter for loading to-do and consultation workflow items; the nullable flags let a filter
    /// leave out that state.
    /// </summary>
    public class TodoCond
    {
        /// <summary>
        /// 院区
        /// </summary>
        public string HosCode { get; set; }
        /// <summary>
        /// 新协议唯一标识
        /// </summary>
        public string DataId { get; set; }
        /// <summary>
        /// 加载人
        /// </summary>
        public string AuthorId { get; set; }
        /// <summary>
        /// 当前操作人
        /// </summary>
        public string CurStaffId { get; set; }
        /// <summary>
        /// 加载会诊安排结束时间起点
        /// </summary>
        public DateTime StartTime1 { get; set; }
        /// <summary>
        /// 加载会诊安排结束时间终点
        /// </summary>
        public DateTime StartTime2 { get; set; }
        /// <summary>
        /// 加载会诊结束时间起点
        /// </summary>
        public DateTime EndTime1 { get; set; }
        /// <summary>
        /// 加载会诊结束时间终点
        /// </summary>
        public DateTime EndTime2 { get; set; }
        /// <summary>
        /// 是否会诊结束 0:未结束 1：已结束
        /// </summary>
        public bool? IsTerm { get; set; }
        /// <summary>
        /// 是否已办理 0:未办理 1：已办理
        /// </summary>
        public bool? IsHandle { get; set; }
        /// <summary>
        /// 流程类型
        /// </summary>
        public string ProcName { get; set; }
        /// <summary>
        /// 作者
        /// </summary>
        public string Author { get; set; }
        /// <summary>
        /// 是否管理员
        /// </summary>
        public bool IsAdmin { get; set; }
    }
}
