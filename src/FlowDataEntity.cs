/*
 * Adds four change-tracked fields on top of FlowDataTraceEntity. Each setter stores the new value
 * and calls SendPropertyChanged with the property name, its type and the value, but only when the
 * value differs from the stored one. Assigning the same value again therefore reports nothing.
 */
using System;

namespace Prisavia.Engine.Domain
{
    /// <summary>
    /// 流程定义：数据访问链的字段，加上业务编号、子系统和回调、删除的开关
    /// </summary>
    [Serializable]
    public class FlowDataEntity : FlowDataTraceEntity
    {
        private string _businessCode;
        private string _subSystemId;
        private bool _disableCallback;
        private bool _disableDelete;

        /// <summary>
        /// 业务编号属性
        /// </summary>
        public string BusinessCode {
            get { return _businessCode; }
            set {
                // String != compares text, so an equal string from another instance reports no
                // change. Going from null to "" does count as a change.
                if (_businessCode != value) {
                    _businessCode = value;
                    SendPropertyChanged("BusinessCode", typeof(string), value);
                }
            }
        }

        /// <summary>
        /// 子系统属性
        /// </summary>
        public string SubSystemId {
            get { return _subSystemId; }
            set {
                if (_subSystemId != value) {
                    _subSystemId = value;
                    SendPropertyChanged("SubSystemId", typeof(string), value);
                }
            }
        }

        /// <summary>
        /// 禁用回调属性
        /// </summary>
        public bool DisableCallback {
            get { return _disableCallback; }
            set {
                // For the bool flags, only a flip between true and false reports a change. A new
                // object starts at false.
                if (_disableCallback != value) {
                    _disableCallback = value;
                    SendPropertyChanged("DisableCallback", typeof(bool), value);
                }
            }
        }

        /// <summary>
        /// 禁止删除属性
        /// </summary>
        public bool DisableDelete {
            get { return _disableDelete; }
            set {
                if (_disableDelete != value) {
                    _disableDelete = value;
                    SendPropertyChanged("DisableDelete", typeof(bool), value);
                }
            }
        }
    }
}
