/*
 * Persists workflow instances and completed activity contexts to a database table as serialized
 * bytes, one row per context guid, for the workflow runtime. Each save replaces the row by
 * deleting it and inserting it again inside one transaction. Each load reads the row's content
 * back by id and restores the activity from it. After a root activity is saved, its earliest
 * pending workflow timer arms a one-shot thread timer that reloads the instance when the timer is
 * due. The timers dictionary keeps one such timer per instance and is shared, under a lock,
 * between the save path and the timer callback.
 */
namespace Prisavia.Engine.Domain {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Threading;

    using Prisavia.Ormapping;
    using Prisavia.Workflow;

    using System.Workflow.ComponentModel;
    using System.Workflow.Runtime;
    using System.Workflow.Runtime.Hosting;
    using System.Workflow.Activities;

    /// <summary>
    /// 业务定义的数据库持久化服务引擎
    /// </summary>
    public class DataBasePersistenceService : System.Workflow.Runtime.Hosting.WorkflowPersistenceService {
        #region 成员

        // 自动重载标志
        private bool unloadOnIdle = false;

        // Armed reload timers by instance id, held until they fire so the collector cannot take them.
        private Dictionary<Guid, Timer> timers = new Dictionary<Guid, Timer>();
        #endregion

        #region 实现从获取父类的抽象属性

        /// <summary>
        /// UnloadOnIdle returns this flag for every activity except a token activity whose
        /// environment is in normal access mode.
        /// </summary>
        public DataBasePersistenceService(bool unloadOnIdle) {
            this.unloadOnIdle = unloadOnIdle;
        }

        /// <summary>
        /// 保存全部工作流实例化状态activity
        /// </summary>
        /// <param name="rootActivity">工作流实例的activity</param>
        /// <param name="unlock">是否重载</param>
        protected override void SaveWorkflowInstanceState(System.Workflow.ComponentModel.Activity rootActivity, bool unlock) {
            // The root activity's context guid is the row key, so repeated saves of one instance
            // overwrite the same row.
            Guid id = (Guid)rootActivity.GetValue(Activity.ActivityContextGuidProperty);
            Console.WriteLine("Saving instance: {0}\n", id);
            this.SerializeToDataBase(rootActivity, WorkflowPersistenceService.GetDefaultSerializedForm(rootActivity), id);

            // Peek returns the earliest pending subscription without removing it; when there is
            // none, no reload is scheduled.
            TimerEventSubscriptionCollection collection = (TimerEventSubscriptionCollection)rootActivity.GetValue(TimerEventSubscriptionCollection.TimerCollectionProperty);
            TimerEventSubscription next = collection.Peek();
            TimeSpan time;
            if (next != null) {

                TimerCallback callback = new TimerCallback(this.ReloadWorkflow);
                // Due time is measured against UTC: with ExpiresAt at 10:00:05 and now at 10:00:02
                // the timer waits 3 seconds, while an expiry already 2 seconds past gives a
                // negative span that is clamped to zero, so the callback runs at once.
                time = next.ExpiresAt - DateTime.UtcNow;
                // The period argument turns off repeating, so each timer fires only once and hands
                // the instance id to ReloadWorkflow.
                Timer timer = new Timer(callback, next.WorkflowInstanceId, (time < TimeSpan.Zero) ? TimeSpan.Zero : time, new TimeSpan(-1L));
                lock (timers) {
                    Timer older;
                    // A later save for the same instance replaces the earlier timer, and the
                    // earlier one is disposed so that only the latest schedule fires.
                    if (timers.TryGetValue(next.WorkflowInstanceId, out older))
                        older.Dispose();
                    timers[next.WorkflowInstanceId] = timer;
                }
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread when a timer fires; the dictionary entry is dropped first,
        /// then Load brings the instance back through LoadWorkflowInstanceState so the runtime can
        /// process the expired timer.
        /// </summary>
        private void ReloadWorkflow(object id) {
            lock (timers)
                timers.Remove((Guid)id);
            this.Runtime.GetWorkflow((Guid)id).Load();
        }

        /// <summary>
        /// 通过Activity的根Guid重载工作流实例
        /// </summary>
        protected override System.Workflow.ComponentModel.Activity LoadWorkflowInstanceState(Guid instanceId) {
            // A null outer activity restores the activity as the root of a workflow.
            byte[] workflowBytes = this.DeserializeFromDataBase(instanceId);
            System.Workflow.ComponentModel.Activity activity = WorkflowPersistenceService.RestoreFromDefaultSerializedForm(workflowBytes, null);
            return activity;
        }
        /// <summary>
        /// 解除当前工作流实例所有的Lock标识
        /// </summary>
        protected override void UnlockWorkflowInstanceState(System.Workflow.ComponentModel.Activity rootActivity) {
            // 不需要解锁
        }

        /// <summary>
        /// Completed context activities share the instance table, keyed by their own context guid,
        /// and go through the same delete-and-insert save.
        /// </summary>
        protected override void SaveCompletedContextActivity(System.Workflow.ComponentModel.Activity activity) {
            Guid id = (Guid)activity.GetValue(Activity.ActivityContextGuidProperty);
            Console.WriteLine("Saving completed activity context: {0}", id);
            this.SerializeToDataBase(activity, WorkflowPersistenceService.GetDefaultSerializedForm(activity), id);
        }


        /// <summary>
        /// 根据当前上下文定义Guid重载当前上下文activity
        /// </summary>
        protected override System.Workflow.ComponentModel.Activity LoadCompletedContextActivity(Guid scopeId, System.Workflow.ComponentModel.Activity outerActivity) {
            Console.WriteLine("Loading completed activity context: {0}", scopeId);
            byte[] workflowBytes = this.DeserializeFromDataBase(scopeId);
            // Passing the outer activity lets the restored context attach to its parent activity
            // tree.
            System.Workflow.ComponentModel.Activity activity = WorkflowPersistenceService.RestoreFromDefaultSerializedForm(workflowBytes, outerActivity);
            return activity;
        }

        /// <summary>
        /// 判断是否覆盖工作流实例状态模式
        /// </summary>
        /// <remarks>
        /// 如果activity是非生产状态将不进行持久化(不在库中看到任何记录)。
        /// 如果是生产状态将工作流实例的状态保存到数据库
        /// </remarks>
        protected override bool UnloadOnIdle(System.Workflow.ComponentModel.Activity activity) {
            // A token activity whose environment is in normal access mode is never unloaded when
            // idle, whatever flag the constructor received.
            if (activity is ITokenWorkflowActivity) {
                if (((ITokenWorkflowActivity)activity).Token.FlowMsg.Environ.Access == AccessMode.Normal) {
                    return false;// 非生产状态将不进行持久化;
                }
            }
            return this.unloadOnIdle;

        }
        #endregion

        #region 持久化工作流实例状态到DataBase

        private void SerializeToDataBase(System.Workflow.ComponentModel.Activity rootActivity, byte[] workflowBytes, Guid id) {
            // The connection, command and transaction are created on each call and released in the
            // finally block, whether the save succeeds or fails.
            Persistence db = new Persistence();
            IDbConnection cnn = db.GetConnection(Ormapping.MappingFacade.GetConnectionString());
            IDbCommand cmd = cnn.CreateCommand();
            IDbTransaction tran = null;
            try {
                //生成持久数据行
                List<string> fieldnames = new List<string> { 
                            "FLOWWFINSTID","HOSCODE","NAME","CODE",
                            "EVENTSTEPNAME","STATUS","CONTENT","UPDATETIME","CODEVERSION"
                        };
                string tablename = Ormapping.MappingFacade.GetFullTableName("FlowWfInst");
                string sqlText; // 更加参数情况指定sql
                // 1：先删除原有的工作流程

                sqlText = "DELETE FROM " + tablename +
                    " WHERE FlowWfInstID =";
                // The id is bound as a string parameter rather than joined into the SQL text; the
                // same string form is inserted and later queried.
                sqlText += db.GetParameterPrefix() + "FlowWfInstID";
                cmd.CommandText = sqlText;

                IDataParameter param = cmd.CreateParameter();
                param.DbType = DbType.AnsiString;
                param.Value = id.ToString();
                param.ParameterName = "FlowWfInstID";
                cmd.Parameters.Add(param);
                cnn.Open();

                // Delete and insert share one transaction, so a failure between them rolls back
                // and the previous row is kept.
                tran = cnn.BeginTransaction();
                cmd.Transaction = tran;
                cmd.ExecuteNonQuery();

                // The row is written again for every activity, token activity or not, so a later
                // load finds it.
                FlowWfinstEntity wfinst = this.CreateWfinst(rootActivity, workflowBytes, id);
                // CreateWfinst always returns a new entity, so this branch always performs the
                // insert.
                if (wfinst != null) {

                    // 2:在插入新工作流程
                    sqlText = "INSERT INTO " + tablename
                        + "(" + Persistence.WrapParameter(fieldnames) + ")"
                        + "VALUES(" + Persistence.WrapParameterPrefix(db, fieldnames) + ")";
                    cmd.CommandText = sqlText;
                    // The parameters are cleared because the same command object was used for the
                    // delete and still holds its parameter.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add(Persistence.CreateParameter(cmd, "FLOWWFINSTID", DbType.AnsiString, id.ToString()));
                    cmd.Parameters.Add(Persistence.CreateParameter(cmd, "HOSCODE", DbType.AnsiString, wfinst.HosCode));
                    cmd.Parameters.Add(Persistence.CreateParameter(cmd, "NAME", DbType.AnsiString, wfinst.Name));
                    cmd.Parameters.Add(Persistence.CreateParameter(cmd, "CODE", DbType.AnsiString, wfinst.Code));
                    cmd.Parameters.Add(Persistence.CreateParameter(cmd, "EVENTSTEPNAME", DbType.AnsiString, wfinst.EventStepName));
                    cmd.Parameters.Add(Persistence.CreateParameter(cmd, "STATUS", DbType.AnsiString, wfinst.Status));
                    // The serialized workflow bytes go into CONTENT, the only column
                    // DeserializeFromDataBase reads back.
                    cmd.Parameters.Add(Persistence.CreateParameter(cmd, "CONTENT", DbType.Object, wfinst.Content));
                    cmd.Parameters.Add(Persistence.CreateParameter(cmd, "UPDATETIME", DbType.DateTime, wfinst.UpdateTime));
                    cmd.Parameters.Add(Persistence.CreateParameter(cmd, "CodeVersion", DbType.String, wfinst.CodeVersion));
                    cmd.ExecuteNonQuery();
                }

                tran.Commit();
            } catch (Exception ex) {
                // A failure rolls back the transaction if one was started, and is rethrown as an
                // ArgumentException that carries only the original message.
                if (tran != null)
                    tran.Rollback();
                throw new ArgumentException("持久化工作流出错，异常信息：" + ex.Message);
            } finally {
                if (cnn.State == ConnectionState.Open)
                    cnn.Close();
                if (tran != null)
                    tran.Dispose();
                cmd.Dispose();
                cnn.Dispose();
            }
        }

        // 创建需要持久化的实体
        private FlowWfinstEntity CreateWfinst(System.Workflow.ComponentModel.Activity rootActivity, byte[] workflowBytes, Guid id) {
            // An activity without a token, such as a completed context activity, is saved without
            // the token's host code, data id and code version.
            ITokenWorkflowActivity token = rootActivity as ITokenWorkflowActivity;
            // Status is filled in only for state-machine workflows; any other activity keeps the
            // entity's default value.
            FlowWfinstEntity wfinst = new FlowWfinstEntity();
            wfinst.HosCode = token?.Token.FlowMsg.Environ.HosCode;
            StateMachineWorkflowActivity stateMachine = rootActivity as StateMachineWorkflowActivity;
            if (stateMachine != null) {
                wfinst.Status = stateMachine.CurrentStateName;
                // A state machine with no current state name has finished, so its row is stored
                // with a fixed end label.
                if (wfinst.Status == null)
                    wfinst.Status = "结束";
            }
            wfinst.EventStepName = "";
            wfinst.Name = rootActivity.Name;
            wfinst.Code = token?.Token.FlowMsg.Environ.DataId;
            wfinst.Content = workflowBytes;
            wfinst.UpdateTime = Common.Domain.GeneralMethod.CurrentSysDateTime;
            // Without a token the version falls back to 0; a token whose environment carries
            // version 3 stores 3.
            wfinst.CodeVersion = token?.Token.FlowMsg.Environ.CodeVersion ?? 0;
            wfinst.Id = id.ToString();
            return wfinst;
        }

      

        /// <summary>
        /// 通过工作流Guid获取对应的流程版本
        /// </summary>
        /// <param name="dataId"></param>
        /// <returns></returns>
        private static int GetFlowDataVersion(string dataId) {
            // Reads the code version of one flow data row by id, running the query inside a short
            // transaction and using the same error wrapping as the save.
            Persistence db = new Persistence();
            IDbConnection cnn = db.GetConnection(Ormapping.MappingFacade.GetConnectionString());
            IDbCommand cmd = cnn.CreateCommand();

            IDbTransaction tran = null;
            try {
                string tablename = Ormapping.MappingFacade.GetFullTableName("flowdata");
                string sqlText; // 更加参数情况指定sql

                sqlText = "select codeversion from gdaflow.flowdata where flowdataid = ";
                sqlText += db.GetParameterPrefix() + "flowdataid";
                cmd.CommandText = sqlText;

                IDataParameter param = cmd.CreateParameter();
                param.DbType = DbType.AnsiString;
                param.Value = dataId;
                param.ParameterName = "flowdataid";
                cmd.Parameters.Add(param);
                cnn.Open();

                tran = cnn.BeginTransaction();
                cmd.Transaction = tran;
                object codeVersion = cmd.ExecuteScalar();
                tran.Commit();
                // Convert.ToInt32 turns a null scalar, which is returned when no row matches, into
                // 0; a database null fails the conversion and surfaces as the ArgumentException
                // below.
                return Convert.ToInt32(codeVersion);
            } catch (Exception ex) {
                if (tran != null)
                    tran.Rollback();
                throw new ArgumentException("持久化工作流出错，异常信息：" + ex.Message);
            } finally {
                if (cnn.State == ConnectionState.Open)
                    cnn.Close();
                cmd.Dispose();
                if (tran != null)
                    tran.Dispose();
                cnn.Dispose();
            }
        }

        /// <summary>
        /// 通过Activity轮转ID重新加载实体的工作流
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private byte[] DeserializeFromDataBase(Guid id) {
            // Only the Content field of the entity is used; the other selected columns are ignored
            // here.
            FlowWfinstEntity wfinst = this.GetWfinstInfoById(id.ToString());
            return wfinst.Content;
        }

        /// <summary>
        /// 通过主键获取工作流实例
        /// </summary>
        /// <param name="wfinstId">工作流程实体Id</param>
        private FlowWfinstEntity GetWfinstInfoById(string wfinstId) {
            // Members of the query entity a name the selected columns and the filter, and the ORM
            // maps the returned rows back into FlowWfinstEntity objects.
            SqlExpression sql = Ormapping.Factory.Queryable<SqlExpression>();
            FlowWfinstEntity a = sql.Qry<FlowWfinstEntity>();
            var query = sql.Select(_ => new
                   {
                       a.Id,
                       a.HosCode,
                       a.Name,
                       a.Status,
                       a.UpdateTime,
                       a.Code,
                       a.Content,
                       a.EventStepName,
                       a.CodeVersion
                   }).From(_ => new { a }).Where(_ => a.Id == wfinstId);

            List<FlowWfinstEntity> result = query.GetTable().ToList<FlowWfinstEntity>();
            // The save deletes before it inserts, so one row per id is expected; the first row is
            // returned, or null when none matches.
            if (result.Count > 0)
                return result[0];
            else
                return null;
        }
        #endregion
    }
}
