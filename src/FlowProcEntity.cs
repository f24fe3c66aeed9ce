/*
 * Holds one workflow process record: the data item and workflow instance it belongs to, its
 * author, its current flow and data steps, its handler and its timing. Each property setter writes
 * its backing field and raises SendPropertyChanged with the name, type and new value only when the
 * value actually changes, so assigning an equal value is silent. The class is marked Serializable,
 * so binary serialization stores its fields rather than going through the setters, and
 * deserializing raises no change notifications.
 */
using System;
using Prisavia.Utilities;

namespace Prisavia.Engine.Domain
{
    /// <summary>
    /// 流程引擎控制实体类
    /// </summary>
	[Serializable]
    public class FlowProcEntity : ErpEntityBase
    {
		#region Model

		/// <summary>
		/// The string fields start as null, so setting one to null on a fresh instance sends no
		/// notification because null equals null.
		/// </summary>
		private string _dataId;
        private string _instanceId;
        private string _procName;
        private string _authorId;
        private string _stepName;
        private string _dataStepName;
        private string _handler;
        /// <summary>
        /// The three DateTime fields start at DateTime.MinValue and stay there until assigned, so
        /// assigning MinValue to a new instance raises nothing.
        /// </summary>
        private DateTime _startTime;
        private DateTime _endTime;
        private DateTime _updateTime;

        /// <summary>
		/// 方案识别号
		/// </summary>
		public string DataId
		{
			set{ 
			    // The string != operator compares contents ordinally, so an equal string from
			    // another source triggers no notification, while a case-only change such as "a" to
			    // "A" does.
			    if (_dataId != value)
			    { 
			       _dataId = value;
                   SendPropertyChanged("DataId",typeof(string), value); 
			    }
			}
            get{return _dataId;}
		}
		
		
		/// <summary>
		/// 流程实例号
		/// </summary>
		public string InstanceId
		{
			set{ 
			    if (_instanceId != value)
			    { 
			       _instanceId = value;
                   SendPropertyChanged("InstanceId",typeof(string), value); 
			    }
			}
            get{return _instanceId;}
		}
		
		
		/// <summary>
		/// 方案的工作流名称
		/// </summary>
		public string ProcName
		{
			set{ 
			    if (_procName != value)
			    { 
			       _procName = value;
                   SendPropertyChanged("ProcName",typeof(string), value); 
			    }
			}
            get{return _procName;}
		}
		
		
		/// <summary>
		/// 作者编号
		/// </summary>
		public string AuthorId
		{
			set{ 
			    if (_authorId != value)
			    { 
			       _authorId = value;
                   SendPropertyChanged("AuthorId",typeof(string), value); 
			    }
			}
            get{return _authorId;}
		}
		
		
		/// <summary>
		/// 流程当前步骤
		/// </summary>
		public string StepName
		{
			set{ 
			    if (_stepName != value)
			    { 
			       _stepName = value;
                   SendPropertyChanged("StepName",typeof(string), value); 
			    }
			}
            get{return _stepName;}
		}
		
		
		
		
		/// <summary>
		/// 数据当前步骤
		/// </summary>
		public string DataStepName
		{
			set{ 
			    if (_dataStepName != value)
			    { 
			       _dataStepName = value;
                   SendPropertyChanged("DataStepName",typeof(string), value); 
			    }
			}
            get{return _dataStepName;}
		}
		
		
		
		
		/// <summary>
		/// 当前节点的处理人编号
		/// </summary>
		public string Handler
		{
			set{ 
			    if (_handler != value)
			    { 
			       _handler = value;
                   SendPropertyChanged("Handler",typeof(string), value); 
			    }
			}
            get{return _handler;}
		}
		
		
		
		
		/// <summary>
		/// 数据流当前步骤的起始时间
		/// </summary>
		public DateTime StartTime
		{
			set{ 
			    // DateTime inequality compares ticks only, so a value that differs only in Kind
			    // counts as unchanged and raises nothing.
			    if (_startTime != value)
			    { 
			       _startTime = value;
                   SendPropertyChanged("StartTime",typeof(DateTime), value); 
			    }
			}
            get{return _startTime;}
		}
		
		
		
		
		/// <summary>
		/// 数据流当前节点完成的时间
		/// </summary>
		public DateTime EndTime
		{
			set{ 
			    if (_endTime != value)
			    { 
			       _endTime = value;
                   SendPropertyChanged("EndTime",typeof(DateTime), value); 
			    }
			}
            get{return _endTime;}
		}
		
		
		
		
		/// <summary>
		/// 数据流当前数据最后更新时间
		/// </summary>
		public DateTime UpdateTime
		{
			set{ 
			    if (_updateTime != value)
			    { 
			       _updateTime = value;
                   SendPropertyChanged("UpdateTime",typeof(DateTime), value); 
			    }
			}
            get{return _updateTime;}
		}
		
		#endregion Model

	}
}
