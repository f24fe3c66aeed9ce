/*
 * Holds one traced value of a workflow step as a serializable entity. It records the process
 * instance and template, the operator, the step name, the element's name, property name, type,
 * value and content, a version string and an update time. Every property compares the new value
 * with its field and, only when they differ, stores it and calls SendPropertyChanged with the
 * property name, its type and the new value.
 */
using System;
using Prisavia.Utilities;

namespace Prisavia.Engine.Domain
{
  /// <summary>
  /// 因为每个步骤进入某节点，Data在各个步骤时均不相同，涉及Undo/Redo操作以及沟通行为，
  /// 只存放FlowProcData在Tracking里，不仅数据文件大还无法检索，需要为Runner添加此步骤Entity的存储
  /// 每个步骤进入某节点，执行自定义的方法 [Function(UserItemName = "取明细")]时，Runner执行ShowTraceData
  /// 根据流程生成的Table定义来构造此Entity
  /// </summary>
  [Serializable]
  public class FlowTraceEntity : ErpEntityBase
  {
        /// <summary>
        /// Backing field for DataId; being private, it is changed within this class only through
        /// the setter, so change notifications are not skipped.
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
        // Assigning the same value again does nothing and sends no notification; string inequality
        // here is ordinal, and null equals null.
        if (_dataId != value)
        {
          _dataId = value;
          // The field is updated before SendPropertyChanged is called, so the getter already
          // returns the new value during that call.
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

        private string _curOperatorId;
    /// <summary>
    /// 当前操作人ID
    /// </summary>
    public string CurOperatorId
    {
      get { return _curOperatorId; }
      set
      {
        if (_curOperatorId != value)
        {
          _curOperatorId = value;
          SendPropertyChanged("CurOperatorId", typeof(string), value);
        }
      }
    }

        private string _version;
    /// <summary>
    /// 版本号，流程变迁则加1。文档中说明在Flow Trace Table增加[Version]列
    /// </summary>
    public string Version
    {
      // Version is held as text, so any increment happens outside this class; for example, "3" and
      // "03" compare unequal and both raise a change.
      get { return _version; }
      set
      {
        if (_version != value)
        {
          _version = value;
          SendPropertyChanged("Version", typeof(string), value);
        }
      }
    }

        private string _eleName;
    /// <summary>
    /// EleData Name
    /// </summary>
    public string EleName
    {
      get { return _eleName; }
      set
      {
        if (_eleName != value)
        {
          _eleName = value;
          SendPropertyChanged("EleName", typeof(string), value);
        }
      }
    }

        private string _eleDataPropertyName;
    /// <summary>
    /// 属性名
    /// </summary>
    public string EleDataPropertyName
    {
      get { return _eleDataPropertyName; }
      set
      {
        if (_eleDataPropertyName != value)
        {
          _eleDataPropertyName = value;
          SendPropertyChanged("EleDataPropertyName", typeof(string), value);
        }
      }
    }

        private string _eleDataType;
    /// <summary>
    /// EleData Type
    /// </summary>
    public string EleDataType
    {
      get { return _eleDataType; }
      set
      {
        if (_eleDataType != value)
        {
          _eleDataType = value;
          SendPropertyChanged("EleDataType", typeof(string), value);
        }
      }
    }

        private string _eleValue;
    /// <summary>
    /// EleData Value
    /// </summary>
    public string EleValue
    {
      // The element value is kept as text whatever EleDataType says, so any conversion back to a
      // typed value happens outside this entity.
      get { return _eleValue; }
      set
      {
        if (_eleValue != value)
        {
          _eleValue = value;
          SendPropertyChanged("EleValue", typeof(string), value);
        }
      }
    }

        private string _stepName;
    /// <summary>
    /// 步骤名
    /// </summary>
    public string StepName
    {
      get { return _stepName; }
      set
      {
        if (_stepName != value)
        {
          _stepName = value;
          SendPropertyChanged("StepName", typeof(string), value);
        }
      }
    }

        private string _eleContent;
    /// <summary>
    /// EleContent
    /// </summary>
    public string EleContent
    {
      get { return _eleContent; }
      set
      {
        if (_eleContent != value)
        {
          _eleContent = value;
          SendPropertyChanged("EleContent", typeof(string), value);
        }
      }
    }

        private DateTime _updateTime;
    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTime UpdateTime
    {
      get { return _updateTime; }
      set
      {
        // DateTime equality compares ticks only, so two values with equal ticks but a different
        // Kind count as the same and raise no notification.
        if (_updateTime != value)
        {
          _updateTime = value;
          SendPropertyChanged("UpdateTime", typeof(DateTime), value);
        }
      }
    }
  }
}
