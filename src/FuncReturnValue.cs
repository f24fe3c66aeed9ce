/*
 * Carries the result of a function call back to its caller: the function type, the flow message
 * context, an error description and the returned value.
 */
namespace Prisavia.Engine.Domain {
    using System;
    using Prisavia.Workflow;
    /// <summary>
    /// 返回
    /// </summary>
    public class FuncReturnValue {
        // 函数类型{方法名，函数名}
        private string funcType;
        public string FuncType {
            get { return funcType; }
            set { funcType = value; }
        }
        // 工作上下问
        private FlowMsg msg;
        public FlowMsg Msg {
            get { return msg; }
            set { msg = value; }
        }
        // 错误情况说明
        private string errorMsg;
        public string ErrorMsg {
            get { return errorMsg; }
            set { errorMsg = value; }
        }
        // 值
        private Object value;
        /// <summary>
        /// Typed as object, so callers cast it to whatever type the function produced.
        /// </summary>
        public Object Value {
            get { return this.value; }
            set { this.value = value; }
        }
    }
}
