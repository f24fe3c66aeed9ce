/*
 * Caches, in static dictionaries, the runner name and code version read for each document data id,
 * and the users resolved for each picked-users selection. RegisterCache registers a clearing
 * delegate with CacheManager once per process. RefreshCache removes that cache entry and a related
 * one, asks the workflow facade to refresh, and empties the dictionaries.
 * GetRunnerNameAndCodeVersion fills a message from the cache or a query. The two public user
 * lookups share one routine, which builds a text key and stores the table and its id list together
 * under it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Prisavia.Common.Surface;
using Prisavia.Erp.Utilities;
using Prisavia.Ormapping;
using Prisavia.Utilities;
using Prisavia.Workflow;

namespace Prisavia.Engine.Domain
{
    /// <summary>
    /// 记录公文数据的类
    /// </summary>
    public class FlowData
    {
        /// <summary>
        /// 在缓冲中的FlowDataInfo的key
        /// </summary>
        private const string FlowDataInfoCacheKey = "Prisavia.Engine.Domain.FlowData(公文模板缓冲)";
        /// <summary>
        /// 缓冲是否已经初始化过
        /// </summary>
        private static bool _isInitCache;

        /// <summary>
        /// 初始化的异步锁
        /// </summary>
        private static Object _syncInitObj = new Object();

        /// <summary>
        /// 已经加载过的FlowData的集合
        /// </summary>
        private static ConcurrentDictionary<string, FlowDataEntity> _loadedFlowDatas = new ConcurrentDictionary<string, FlowDataEntity>();

        /// <summary>
        /// 已经被缓冲的PickedUsers集合,其中string为PickedUsers对所包含的值.
        /// </summary>
        private static ConcurrentDictionary<string, List<string>> _loadedPickedUserIds = new ConcurrentDictionary<string, List<string>>();

        /// <summary>
        /// 已经被缓冲的PickedUsers集合,其中string为PickedUsers对所包含的值.
        /// </summary>
        private static ConcurrentDictionary<string, DataTable> _loadedPickedUserTables = new ConcurrentDictionary<string, DataTable>();

        /// <summary>
        /// 对缓冲进行初始化
        /// </summary>
        private static void RegisterCache()
        {
            // The outer check skips the lock once registration is done, and the inner check stops
            // two threads that both passed it from registering twice.
            if (!_isInitCache)
            {
                lock (_syncInitObj)
                {
                    if (!_isInitCache)
                    {
                        // The delegate empties all three dictionaries, so whatever CacheManager
                        // does with this key resets every cached lookup at once.
                        CacheManager.AddCache(FlowDataInfoCacheKey, null, delegate
                        {
                            _loadedFlowDatas.Clear();
                            _loadedPickedUserIds.Clear();
                            _loadedPickedUserTables.Clear();
                        });
                        //_isInitCache是false时才进行缓冲的初始化程序，然后标为已经初始化
                        _isInitCache = true;
                    }

                }
            }
        }

        /// <summary>
        /// The data id is used only by the workflow facade; the local dictionaries are emptied as a
        /// whole, not per id, and are cleared here directly as well.
        /// </summary>
        public static void RefreshCache(string dataId)
        {
            CacheManager.RemoveCache(FlowDataInfoCacheKey);
            CacheManager.RemoveCache(FlowFuncFacade.LoadedFuncTypeCacheName);
            StateMachineWorkflowFacade.RefreshCache(dataId);
            _loadedFlowDatas.Clear();
            _loadedPickedUserTables.Clear();
            _loadedPickedUserIds.Clear();
        }

        /// <summary>
        /// 从FlowData表加载runnerName,并赋回FlowMsg
        /// </summary>
        /// <param name="msg"></param>
        /// <returns>返回加载了RunnerName的FlowMsg.</returns>
        public static FlowMsg GetRunnerNameAndCodeVersion(FlowMsg msg)
        {
            RegisterCache();
            // Loading happens only while the runner name is null or empty; if it is already set,
            // the code version is left as it is too.
            if (String.IsNullOrEmpty(msg.Document.RunnerName))
            {
                FlowDataEntity flow;
                if (!_loadedFlowDatas.TryGetValue(msg.Environ.DataId, out flow))
                {
                    lock (_loadedFlowDatas)
                    {
                        // The entry is checked again under the lock, so only one thread queries
                        // and adds a given DataId.
                        if (!_loadedFlowDatas.TryGetValue(msg.Environ.DataId, out flow))
                        {
                            var _dataId = msg.Environ.DataId;
                            var query = Factory.Queryable<SqlExpression>();
                            var a = query.Qry<FlowDataEntity>();
                            var q = query.Select(_ => new { a.RunnerName, a.CodeVersion })
                              .From(_ => new { a })
                              .Where(_ => a.Id == _dataId);
                            var result = q.GetEntities().ConvertTo<FlowDataEntity>();
                            // When no row is found nothing is cached, so every later call for that
                            // id queries again and throws again.
                            if (result.Count == 0)
                                throw new CustomException("检查模板数据的RunnerName和CodeVersion时出错");

                            // Only the first row is used, and the message is filled from the
                            // cached entity on later calls.
                            flow = result[0];
                            _loadedFlowDatas[_dataId] = flow;
                        }
                    }
                }
                msg.Document.RunnerName = flow.RunnerName;
                msg.Environ.CodeVersion = flow.CodeVersion;
            }
            return msg;
        }

        /// <summary>
        /// The id list is the cached instance itself, so a caller that changes it changes what
        /// later callers get.
        /// </summary>
        public static List<string> GetDefineUserIds(PickedUsers pickedUsers)
        {
            DataTable table = null;
            return DoGetDefineUserIds(pickedUsers, out table);
        }

        /// <summary>
        /// It returns the same table that GetDefineUserIds caches, and builds it on the first call
        /// for a key from either method.
        /// </summary>
        public static DataTable GetDefineUserTable(PickedUsers pickedUsers)
        {
            DataTable table = null;
            DoGetDefineUserIds(pickedUsers, out table);
            return table;
        }

        private static List<string> DoGetDefineUserIds(PickedUsers pickedUsers, out DataTable table)
        {
            //为找到的得到的PickedUsers设置一个新的Key值
            string key = pickedUsers.Type.ToString();
            // Key example: type A, users u1,u2, no depts, role r1, value v gives "AUu1.Uu2.Rr1.v".
            // The ids are tagged by kind, so the same ids under a different grouping give another
            // key.
            foreach (string id in pickedUsers.UserIds)
                key += "U" + id + ".";
            foreach (string id in pickedUsers.DeptIds)
                key += "D" + id + ".";
            foreach (string id in pickedUsers.RoleIds)
                key += "R" + id + ".";
            // Value is appended with no separator after the last id.
            key += pickedUsers.Value;

            List<string> result = null;
            if (!_loadedPickedUserIds.TryGetValue(key, out result))
            {
                lock (_loadedPickedUserIds)
                {
                    if (!_loadedPickedUserIds.TryGetValue(key, out result))
                    {
                        PickUsersFacade fPickUsers = new PickUsersFacade();
                        DataTable _table = fPickUsers.DoGetUsers(pickedUsers);
                        // Each row's Id column becomes text, in the table's row order.
                        result = _table.AsEnumerable().ToList().Select(_ => _["Id"].ToString()).ToList();
                        _loadedPickedUserTables[key] = _table;
                        _loadedPickedUserIds[key] = result;
                    }
                }
            }
            // The table is read by key outside the lock. This relies on both dictionaries being
            // filled together, the table first.
            table = _loadedPickedUserTables[key];
            // On a cache hit, result comes from the first lookup and no database work is done.
            return result;
        }
    }
}
