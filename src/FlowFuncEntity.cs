/*
 * Holds a plugin function's record on ErpEntityBase in seven private fields. Each field sits
 * behind a property whose setter calls SendPropertyChanged only when the new value differs from
 * the stored one. Each call passes the property's name as a string literal together with its
 * declared type, so renaming a property also means changing that literal.
 */
using System;
using Prisavia.Utilities;

namespace Prisavia.Engine.Domain
{
    /// <summary>
    /// 插件函数：代码、名称、内容和调用示例
    /// </summary>
    [Serializable]
    public class FlowFuncEntity : ErpEntityBase
    {
        private string _code;
        private string _name;
        private string _content;
        private string _description;
        private string _editorId;
        private FuncType _funcType;
        private string _funcExam;

        /// <summary>
        /// 函数编号，调用时所用的名称
        /// </summary>
        public string Code {
            get { return _code; }
            set {
                // Text is compared by value, so setting the same code again sends no notification.
                if (_code != value) {
                    _code = value;
                    // This name must match the property name exactly, since the literal is what
                    // the change report carries.
                    SendPropertyChanged("Code", typeof(string), value);
                }
            }
        }

        /// <summary>
        /// 函数名称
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
        /// 函数的代码
        /// </summary>
        public string Content {
            get { return _content; }
            set {
                // The content is only stored here, and nothing in this setter checks whether it
                // compiles.
                if (_content != value) {
                    _content = value;
                    SendPropertyChanged("Content", typeof(string), value);
                }
            }
        }

        /// <summary>
        /// 说明
        /// </summary>
        public string Description {
            get { return _description; }
            set {
                if (_description != value) {
                    _description = value;
                    SendPropertyChanged("Description", typeof(string), value);
                }
            }
        }

        /// <summary>
        /// 编辑者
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
        /// 函数类型
        /// </summary>
        public FuncType FuncType {
            get { return _funcType; }
            set {
                // Enum values compare by value. Until set, the field holds the enum's zero value,
                // and assigning that value sends no notification.
                if (_funcType != value) {
                    _funcType = value;
                    SendPropertyChanged("FuncType", typeof(FuncType), value);
                }
            }
        }

        /// <summary>
        /// 调用示例，如 Add(a,b)
        /// </summary>
        public string FuncExam {
            get { return _funcExam; }
            set {
                if (_funcExam != value) {
                    _funcExam = value;
                    // Like every setter here, the notification carries the new value, which may be
                    // null.
                    SendPropertyChanged("FuncExam", typeof(string), value);
                }
            }
        }
    }
}
