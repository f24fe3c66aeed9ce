/*
 * Persists and reads structured workflow documents whose business data lives in its own table,
 * keyed by the unwrapped process id. PostData gathers the final document and flow nodes and saves
 * them through MappingFacade.UpdateList. It then runs a queued delete of the old business row,
 * followed in the same list by an insert of the current data. GetData reads that row back into an
 * instance of the message's data type. SQL text is assembled from names checked by
 * CheckIdentifier, while values travel as "#guid#" keyed parameters in a dictionary paired with
 * each command. FlowNodeEntity records one sender-to-receiver hop between steps, with its send,
 * arrival and read times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisavia.Workflow;
using System.Data;
using Prisavia.Ormapping;
using System.Data.SqlTypes;
using System.Reflection;
using Prisavia.Utilities;

namespace Prisavia.Engine.Domain
{
  /// <summary>
  /// 结构化文档的跑道实现
  /// </summary>
  public class StructuredRunner : BaseRunner
  {
    #region IRunner Members

    public override object PostData(InvokeEventArgs args)
    {
      FlowProcEntity doc = null;
      FlowMsg msg = args.FlowMsg;
      List<object> postObjs = new List<object>();
      // When a final document exists, its StepName overrides nextStep for node building and for
      // the end check below.
      doc = Doc.GetFinalDoc(msg.Step.NextStep, args.IsFirstStep, args.IsNextStepEnd);
      string nextStep = msg.Step.NextStep;
      string curStep = Step.GetStepName(args.FlowMsg.Step.CurStep, true);
      if (doc != null)
      {
        nextStep = Doc.StepName;
        doc.DataStepName = curStep;
        // The document is stamped with the current step and with handlers derived from the picked
        // users before it joins the objects to save.
        doc.Handler = Step.GetCurHandlers(args.FlowMsg.Step.PickedUsers.ResultUserIds);
        postObjs.Add(doc);
      }

      //每个后面的下一步都要做一个节点
      List<object> finalNodes = Step.GetFinalNodes(curStep, args.FlowMsg.Step.PickedUsers.ResultUserIds,
        nextStep, args.IsFirstStep, args.IsNextStepEnd, args.IsSend);
      // The nodes are saved together with the document, and the same list later decides whether a
      // business row is inserted.
      postObjs.AddRange(finalNodes);
      string tableName = msg.Document.SpecificTableName;
      // Without an explicit EntityName, one is built from the table name; for example, table Leave
      // gives Prisavia.Workflow.LeaveEntity.
      string entityName = "";
      if (string.IsNullOrEmpty(msg.Document.EntityName))
        entityName = "Prisavia.Workflow." + tableName + "Entity";
      else
        entityName = msg.Document.EntityName;
      List<string> cols = new List<string>();
      PropertyInfo[] propInfos = msg.Data.DataType.GetProperties();
      // Any data-type property whose name matches a CallbackEntityBase property is left out, so
      // only the remaining properties become columns.
      List<string> callbackNames =
            typeof(CallbackEntityBase).GetProperties().Select(x => x.Name).ToList();
      foreach (PropertyInfo p in propInfos)
      {
        if (!callbackNames.Contains(p.Name))
        {
          cols.Add(p.Name);
        }
      }

      // Commands are queued as pairs of SQL text and parameter dictionary; the delete for this
      // process id is added before the insert in the same list.
      List<SimpleObjectPair<string, Dictionary<string, object>>> objs = new List<SimpleObjectPair<string, Dictionary<string, object>>>();

      // 删除旧数据
      if (!string.IsNullOrEmpty(args.FlowMsg.Environ.ProcId))
        objs.AddRange(GetDeleteCommands(tableName, BusinessRunner.UnWrapProcId(args.FlowMsg.Environ.ProcId)));
      bool isEnd = false;
      // Reaching the end step lets the insert proceed even when no node has a sender.
      if (nextStep == "结束") isEnd = true;
      objs.AddRange(GetInsertCommands(msg, tableName, entityName, cols, finalNodes, isEnd));
      // Document and nodes are saved before the queued delete and insert run; the returned doc is
      // null when no final document exists.
      MappingFacade.UpdateList(postObjs);
      MappingFacade.Execute(objs);
      return doc;
    }

    /// <summary>
    /// Asks GetMultiGeneratorId for one id for the entity name and reads the result back from the
    /// same dictionary, so the query must write VARENTITYID there; if it stays 0 the method returns
    /// "0".
    /// </summary>
    public string GetEntityId(string entityName)
    {
      Dictionary<string, object> parms = new Dictionary<string, object>();
      parms.Add("VARENTITYID", 0);
      parms.Add("VARENTITYNAME", entityName);
      parms.Add("VARENTITYCOUNT", 1);
      MappingFacade.QueryForObject("GetMultiGeneratorId", parms);
      return Convert.ToInt32(parms["VARENTITYID"]).ToString();
    }

    /// <summary>
    /// 构造Where条件
    /// </summary>
    /// <param name="sql">要构造的 sql</param>
    /// <param name="colName">列名</param>
    /// <param name="value">参数值</param>
    /// <param name="dict">参数字典</param>
    private static void AddQueryParams(ref string sql, string colName, object value, Dictionary<string, object> dict)
    {
      // The column name goes into the SQL text, so it is checked first. The value never enters the
      // text; it goes only into the dictionary under a fresh "#guid#" key, which keeps keys unique
      // when one dictionary collects several parameters.
      CheckIdentifier(colName);
      // 随机的参数名，防止相同
      string param = "#" + Guid.NewGuid().ToString() + "#";
      sql += colName + " = " + param;
      dict.Add(param, value);
    }

    /// <summary>
    /// 校验表名或列名只由字母、数字和下划线组成
    /// </summary>
    /// <param name="name">表名或列名</param>
    private static void CheckIdentifier(string name)
    {
      // char.IsLetterOrDigit accepts any Unicode letter or digit, so names like leave_2 and
      // non-Latin names pass. Empty names, or names holding spaces, dots, brackets or quotes,
      // throw.
      if (string.IsNullOrEmpty(name) || !name.All(c => char.IsLetterOrDigit(c) || c == '_'))
        throw new ArgumentException("表名或列名不合法：" + name);
    }

    /// <summary>
    /// 构造插入 values 子句
    /// </summary>
    /// <param name="sql">要构造的 sql</param>
    /// <param name="isFirst">第一个列标识，会影响 sql 中是否加 , 号</param>
    /// <param name="value">插入值</param>
    /// <param name="dict">参数列表</param>
    private static void AddInsertValues(ref string sql, bool isFirst, object value, Dictionary<string, object> dict)
    {
      // 随机的参数名，防止相同
      string param = "#" + Guid.NewGuid().ToString() + "#";
      // The first value gets no leading comma and later ones do, so three calls produce
      // #a#,#b#,#c#.
      if (isFirst)
        sql += param;
      else
        sql += "," + param;
      dict.Add(param, value);
    }

    /// <summary>
    /// 构造插入操作
    /// </summary>
    /// <param name="msg">流程消息，从中取得 Data.Value</param>
    /// <param name="tableName">持久化表名</param>
    /// <param name="entityName">实体名</param>
    /// <param name="cols">插入影响的列</param>
    /// <param name="nodes">流程节点。非空且节点属性Sender不空时，才插入数据</param>
    /// <param name="isEnd">是否为结束节点，是的话，会插入历史数据</param>
    /// <returns>返回插入命令和参数列表</returns>
    internal List<SimpleObjectPair<string, Dictionary<string, object>>> GetInsertCommands(FlowMsg msg, string tableName, string entityName, List<string> cols, List<object> nodes, bool isEnd)
    {
      List<SimpleObjectPair<string, Dictionary<string, object>>> objs =
        new List<SimpleObjectPair<string, Dictionary<string, object>>>();
      // The table name and every column are checked before any text is built, so a bad name throws
      // and returns no commands.
      CheckIdentifier(tableName);
      foreach (string col in cols)
        CheckIdentifier(col);
      // Of these fixed names, the loop below writes only the first, the lowercased table name plus
      // id, paired with the single fixed value, the process id.
      List<string> fixedCols = new List<string> { tableName.ToLower() + "id", "dataid", "procid", "nodeid" };
      foreach (object obj in nodes)
      {
        FlowNodeEntity fn = obj as FlowNodeEntity;
        // A node qualifies as a FlowNodeEntity with a sender, or as any FlowNodeEntity when the
        // flow is ending. The break at the end produces at most one insert however many nodes
        // qualify; with none, only the delete gets queued.
        if (fn != null && (!string.IsNullOrEmpty(fn.Sender) || isEnd))
        {
          string sql = " INSERT INTO " + MappingFacade.GetFullTableName(tableName) + " (";
          for (int i = 0; i < 1; i++)
          {
            if (i != 0)
              sql += ", ";
            sql += fixedCols[i];
          }
          if (cols.Count > 0)
          {
            for (int j = 0; j < cols.Count; j++)
            {
              sql += ", ";
              sql += cols[j];
            }
          }
          sql += ") VALUES (";
          SimpleObjectPair<string, Dictionary<string, object>> pair = new SimpleObjectPair<string, Dictionary<string, object>>();
          Dictionary<string, object> parms = new Dictionary<string, object>();
          // 插入固定的值，流程实例id
          AddInsertValues(ref sql, true, BusinessRunner.UnWrapProcId(msg.Environ.ProcId), parms);

          // 插入每一个列的值
          PropertyInfo[] properties = msg.Data.DataType.GetProperties();
          // In PostData the columns come from the same data type's properties, matched here
          // case-insensitively, so each finds a value and the counts stay equal. For table Leave
          // with columns Days and Reason, the text becomes INSERT INTO full-name (leaveid, Days,
          // Reason) VALUES (#g1#,#g2#,#g3#).
          foreach (string col in cols)
          {
            // 这个对象的属性可能会比表中字段多，所以只挑表中字段
            foreach (PropertyInfo p in properties)
            {
              if (col.ToLower() != p.Name.ToLower()) continue;
              // 取得业务对象中的属性值，要插入的值
              object val = p.GetValue(msg.Data.Value, null) == null ? DBNull.Value : p.GetValue(msg.Data.Value, null);

              // Null property values are sent as DBNull.Value, and the getter runs twice: once for
              // the null test and once for the value.
              AddInsertValues(ref sql, false, val, parms);
              break;
            }
          }

          sql += ")";

          pair.FirstObject = sql;
          pair.SecondObject = parms;

          objs.Add(pair);
          break;
        }
      }
      return objs;
    }

    /// <summary>
    /// 构造删除sql
    /// </summary>
    /// <param name="tableName">持久化表名</param>
    /// <param name="procId">删除条件的值，流程实例Id</param>
    /// <returns>返回删除命令和参数列表</returns>
    internal List<SimpleObjectPair<string, Dictionary<string, object>>> GetDeleteCommands(string tableName, string procId)
    {
      List<SimpleObjectPair<string, Dictionary<string, object>>> objs =
        new List<SimpleObjectPair<string, Dictionary<string, object>>>();

      SimpleObjectPair<string, Dictionary<string, object>> pair = new SimpleObjectPair<string, Dictionary<string, object>>();
      Dictionary<string, object> parms = new Dictionary<string, object>();
      CheckIdentifier(tableName);
      string deleteSql = " DELETE FROM " + MappingFacade.GetFullTableName(tableName);
      deleteSql += " WHERE ";
      // The condition compares the table name plus id with the process id; for example, DELETE
      // FROM full-name WHERE Leaveid = #guid#.
      AddQueryParams(ref deleteSql, tableName + "id", procId, parms);

      pair.FirstObject = deleteSql;
      pair.SecondObject = parms;
      objs.Add(pair);

      return objs;
    }

    public override FlowMsg GetData(FlowMsg msg)
    {
      string entityTableName = msg.Document.SpecificTableName;

      EleData data = new EleData();
      // The query runs only when the table name, process id and data id are all present. Otherwise
      // msg.Data becomes an empty EleData, which also drops the DataType it carried.
      if (!string.IsNullOrEmpty(entityTableName) && !string.IsNullOrEmpty(msg.Environ.ProcId) && !string.IsNullOrEmpty(msg.Environ.DataId))
      {
        // msg.Data.DataType is read here, before msg.Data is replaced below.
        data = GetEleData(entityTableName, BusinessRunner.UnWrapProcId(msg.Environ.ProcId), msg.Environ.DataId, msg.Data.DataType);
      }
      msg.Data = data;

      return msg;
    }

    internal EleData GetEleData(string tableName, string procId, string dataId, Type dataType)
    {
      // A null data type yields an empty EleData with neither type nor value set.
      if (dataType == null) return new EleData();

      PropertyInfo[] properties = dataType.GetProperties();
      // A fresh instance is created by full name from the type's own assembly, so the type needs a
      // public parameterless constructor.
      object returnValue = dataType.Assembly.CreateInstance(dataType.FullName);

      CheckIdentifier(tableName);
      string sql = "SELECT *  FROM " + MappingFacade.GetFullTableName(tableName);
      Dictionary<string, object> parms = new Dictionary<string, object>();
      sql += " WHERE ";
      AddQueryParams(ref sql, tableName + "id", procId, parms);

      ExpressTable table = MappingFacade.QueryExpressTable(sql, parms);

      EleData data = new EleData();
      data.EleType = dataType;
      // With no row, the result carries the type but no Value; with rows, only the first row is
      // read.
      if (table.Rows.Count > 0)
      {
        // 填充所有同名属性值，支持 dataset 返回 dbnull 的情况
        foreach (PropertyInfo p in properties)
        {
          for (int i = 0; i < table.Columns.Count; i++)
          {
            // Column names match property names case-insensitively, so a LEAVEID column fills a
            // LeaveId property.
            if (table.Columns[i].FirstObject.ToLower() == p.Name.ToLower())
            {
              // DBNull becomes null, and other values are converted to the property type or the
              // type inside Nullable; for example, a decimal 5 sets an int? property to 5.
              p.SetValue(returnValue, (table.Rows[0][i] is DBNull) ? null : Convert.ChangeType(table.Rows[0][i], Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType), null);
            }
          }
        }

        data.Value = returnValue;
      }

      return data;
    }

    /// <summary>
    /// 不使用视图，更改为只取业务表
    /// </summary>
    private EleData GetEleData(string tableName, string procId, string dataId)
    {
      // Unlike the typed overload, this one needs no data type and returns the first row as a flat
      // list of named text children.
      CheckIdentifier(tableName);
      string sql = "SELECT *  FROM " + MappingFacade.GetFullTableName(tableName);
      Dictionary<string, object> parms = new Dictionary<string, object>();
      sql += " WHERE ";
      AddQueryParams(ref sql, tableName + "id", procId, parms);

      ExpressTable table = MappingFacade.QueryExpressTable(sql, parms);

      EleData data = new EleData();

      if (table.Rows.Count > 0)
      {
        for (int i = 0; i < table.Columns.Count; i++)
        {
          EleData childEle = new EleData();
          childEle.DataPropName = table.Columns[i].FirstObject;
          // Each column becomes a child holding its name and the first row's value as text, with
          // DBNull turned into an empty string.
          childEle.Value = table.Rows[0][i].ToString();
          data.Children.Add(childEle);
        }
      }
      return data;
    }

    #endregion

  }

  /// <summary>
  /// 运行路线的实现，可以很容易知道当前在哪个地方。
  /// 可以看作为一种申请单，可以看到申请人应该在什么地方，有什么交互等等。
  /// </summary>
  [Serializable]
  public class FlowNodeEntity : ErpEntityBase
  {
        /// <summary>
        /// FlowNodeEntity's fields follow the same notify-on-change setter pattern as
        /// FlowTraceEntity.
        /// </summary>
        private string _dataId;
    /// <summary>
    /// 流程实例ID
    /// </summary>
    public string DataId
    {
      get { return _dataId; }
      set
      {
        if (_dataId != value)
        {
          _dataId = value;
          SendPropertyChanged("DataId", typeof(string), value);
        }
      }
    }

        private string _procId;
    /// <summary>
    /// 流程模板ID
    /// </summary>
    public string ProcId
    {
      get { return _procId; }
      set
      {
        if (_procId != value)
        {
          _procId = value;
          SendPropertyChanged("ProcId", typeof(string), value);
        }
      }
    }

        private string _sendStepName;
    /// <summary>
    /// 发送的步骤名
    /// </summary>
    public string SendStepName
    {
      get { return _sendStepName; }
      set
      {
        if (_sendStepName != value)
        {
          _sendStepName = value;
          SendPropertyChanged("SendStepName", typeof(string), value);
        }
      }
    }

        private string _receiveStepName;
    /// <summary>
    /// 接受的步骤名
    /// </summary>
    public string ReceiveStepName
    {
      get { return _receiveStepName; }
      set
      {
        if (_receiveStepName != value)
        {
          _receiveStepName = value;
          SendPropertyChanged("ReceiveStepName", typeof(string), value);
        }
      }
    }

        private string _sender;
    /// <summary>
    /// 发送人Id
    /// </summary>
    public string Sender
    {
      // An empty Sender keeps the node from producing a business-row insert in GetInsertCommands
      // unless the flow is ending.
      get { return _sender; }
      set
      {
        if (_sender != value)
        {
          _sender = value;
          SendPropertyChanged("Sender", typeof(string), value);
        }
      }
    }

        private string _receiver;
    /// <summary>
    /// 接受人Id
    /// </summary>
    public string Receiver
    {
      // FlowFacade.Back adds the Receiver values of the nodes returned by GetBackStep to the
      // picked user ids.
      get { return _receiver; }
      set
      {
        if (_receiver != value)
        {
          _receiver = value;
          SendPropertyChanged("Receiver", typeof(string), value);
        }
      }
    }

        private DateTime _startTime;
    /// <summary>
    /// 发送时间
    /// </summary>
    public DateTime StartTime
    {
      get { return _startTime; }
      set
      {
        if (_startTime != value)
        {
          _startTime = value;
          SendPropertyChanged("StartTime", typeof(DateTime), value);
        }
      }
    }

        private DateTime _endTime;
    /// <summary>
    /// 到达时间
    /// </summary>
    public DateTime EndTime
    {
      get { return _endTime; }
      set
      {
        if (_endTime != value)
        {
          _endTime = value;
          SendPropertyChanged("EndTime", typeof(DateTime), value);
        }
      }
    }

        private DateTime _readTime;
    /// <summary>
    /// 阅读时间
    /// </summary>
    public DateTime ReadTime
    {
      // DateTime is a value type, so an unset time reads as DateTime.MinValue rather than null.
      get { return _readTime; }
      set
      {
        if (_readTime != value)
        {
          _readTime = value;
          SendPropertyChanged("ReadTime", typeof(DateTime), value);
        }
      }
    }
  }
}
