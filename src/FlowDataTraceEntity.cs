/*
 * Serializable entity holding a flow definition record: code, name and type strings, the form as
 * XML and bytes, the flow as XOML, rules, layout and bytes, plus a version number, an editor id
 * and an update time. Every property follows one pattern: the setter compares the new value with
 * its backing field and, only when they differ, stores it and calls SendPropertyChanged with the
 * property name, its declared type and the new value. Assigning an equal value is therefore
 * silent, and a fresh instance starts with null strings and arrays, version zero and
 * DateTime.MinValue.
 */
using System;
using Prisavia.Utilities;
using Prisavia.Ormapping;

namespace Prisavia.Engine.Domain
{
    /// <summary>
    /// 数据访问链
    ///</summary>
    [Serializable()]
    public class FlowDataTraceEntity : ErpEntityBase
    {
        /// <summary>
        /// The backing fields are used only inside the properties below; writing a field directly
        /// would store the value without any change notification.
        /// </summary>
        private string _code;
        private string _name;
        private string _dntype;
        private string _runnerName;
        private string _formCode;
        private string _formXml;
        private byte[] _formBytes;
        private string _flowCode;
        private string _flowXoml;
        private string _flowRules;
        private string _flowLayout;
        private byte[] _flowBytes;
        /// <summary>
        /// An int field defaults to 0, so a new record reports version 0 until CodeVersion is set.
        /// </summary>
        private int _codeVersion;
        private string _editorId;
        private DateTime _updateTime;
        private string _documentType;

        /// <summary>
        /// 编号属性
        /// </summary>
        public string Code {
            get { return _code; }
            set {
                // String comparison is by value, so reassigning equal text raises nothing; the
                // name string passed is the property's own name, so renaming the property means
                // updating it here as well.
                if (_code != value) {
                    _code = value;
                    // The declared type is passed explicitly, so it is known even when value is
                    // null.
                    SendPropertyChanged("Code", typeof(string), value);
                }
            }
        }

        /// <summary>
        /// 名称属性
        /// </summary>
        public string Name {
            get { return _name; }
            set {
                if (_name != value) {
                    _name = value;
                    SendPropertyChanged("Name", typeof(string), value);
                }
            }
        }

        /// <summary>
        /// 文档类型属性
        /// </summary>
        public string Dntype {
            get { return _dntype; }
            set {
                if (_dntype != value) {
                    _dntype = value;
                    SendPropertyChanged("Dntype", typeof(string), value);
                }
            }
        }

        /// <summary>
        /// 流程运行程序名属性
        /// </summary>
        public string RunnerName {
            get { return _runnerName; }
            set {
                if (_runnerName != value) {
                    _runnerName = value;
                    SendPropertyChanged("RunnerName", typeof(string), value);
                }
            }
        }

        /// <summary>
        /// 窗体识别码属性
        /// </summary>
        public string FormCode {
            get { return _formCode; }
            set {
                if (_formCode != value) {
                    _formCode = value;
                    SendPropertyChanged("FormCode", typeof(string), value);
                }
            }
        }

        /// <summary>
        /// 窗体的XML定义属性
        /// </summary>
        public string FormXml {
            get { return _formXml; }
            set {
                if (_formXml != value) {
                    _formXml = value;
                    SendPropertyChanged("FormXml", typeof(string), value);
                }
            }
        }

        /// <summary>
        /// 窗体的字节定义属性
        /// </summary>
        public byte[] FormBytes {
            get { return _formBytes; }
            set {
                // Arrays compare by reference: a new array with the same bytes still notifies,
                // while bytes changed inside the current array raise nothing.
                if (_formBytes != value) {
                    _formBytes = value;
                    SendPropertyChanged("FormBytes", typeof(byte[]), value);
                }
            }
        }

        /// <summary>
        /// 流程的识别码属性
        /// </summary>
        public string FlowCode {
            get { return _flowCode; }
            set {
                if (_flowCode != value) {
                    _flowCode = value;
                    SendPropertyChanged("FlowCode", typeof(string), value);
                }
            }
        }

        /// <summary>
        /// 流程的Xoml定义属性
        /// </summary>
        public string FlowXoml {
            get { return _flowXoml; }
            set {
                // The XOML, rules and layout are kept as plain strings; nothing here parses or
                // checks their content.
                if (_flowXoml != value) {
                    _flowXoml = value;
                    SendPropertyChanged("FlowXoml", typeof(string), value);
                }
            }
        }

        /// <summary>
        /// 流程的规则属性
        /// </summary>
        public string FlowRules {
            get { return _flowRules; }
            set {
                if (_flowRules != value) {
                    _flowRules = value;
                    SendPropertyChanged("FlowRules", typeof(string), value);
                }
            }
        }

        /// <summary>
        /// 流程的布局属性
        /// </summary>
        public string FlowLayout {
            get { return _flowLayout; }
            set {
                if (_flowLayout != value) {
                    _flowLayout = value;
                    SendPropertyChanged("FlowLayout", typeof(string), value);
                }
            }
        }

        /// <summary>
        /// 二进制的工作流代码属性
        /// </summary>
        public byte[] FlowBytes {
            get { return _flowBytes; }
            set {
                // The same reference rule as FormBytes applies to the flow bytes.
                if (_flowBytes != value) {
                    _flowBytes = value;
                    SendPropertyChanged("FlowBytes", typeof(byte[]), value);
                }
            }
        }

        /// <summary>
        /// 指定工作流的代码的版本，对一个流程定义，完成一次改变相应系统应自动增加版本值。
        /// 如果新版本完全可以复制全部实例的当前状态到新编辑好的版本中， 这样可以提高灵活性，使流程按新流程走。但要注意一条，流程走过的流水线是不可能变动的。
        /// </summary>
        public int CodeVersion {
            get { return _codeVersion; }
            set {
                // The setter stores whatever number it is given; nothing here increments the
                // version, so any increment must be made by the caller.
                if (_codeVersion != value) {
                    _codeVersion = value;
                    SendPropertyChanged("CodeVersion", typeof(int), value);
                }
            }
        }

        /// <summary>
        /// 编辑者属性
        /// </summary>
        public string EditorId {
            get { return _editorId; }
            set {
                if (_editorId != value) {
                    _editorId = value;
                    SendPropertyChanged("EditorId", typeof(string), value);
                }
            }
        }

        /// <summary>
        /// 更新时间属性
        /// </summary>
        public DateTime UpdateTime {
            get { return _updateTime; }
            set {
                // DateTime equality compares ticks, so setting DateTime.MinValue on a new instance
                // raises no notification.
                if (_updateTime != value) {
                    _updateTime = value;
                    SendPropertyChanged("UpdateTime", typeof(DateTime), value);
                }
            }
        }

        /// <summary>
        /// 当前数据实例文档类型属性
        /// </summary>
        public string DocumentType {
            get { return _documentType; }
            set {
                if (_documentType != value) {
                    _documentType = value;
                    SendPropertyChanged("DocumentType", typeof(string), value);
                }
            }
        }
    }
}
