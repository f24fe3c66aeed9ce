/*
 * Base workflow runner that lazily builds a Document and a StepNode from the current FlowMsg's
 * Environ, caches them, and offers overridable hooks for checking steps, posting data and fetching
 * data. Msg must be assigned before Doc, Step or IsSend are used, because both helpers are built
 * from Msg.Environ on first read and then kept. SetControlState is a static helper that merges the
 * current step's enabled-control ids into the message's element list, with MyComparer matching
 * elements by DataPropName.
 */
using System.Collections.Generic;
using System.Linq;
using Prisavia.Common.Domain;
using Prisavia.Ormapping;
using Prisavia.Workflow;

namespace Prisavia.Engine.Domain {
    /// <summary>
    /// 工作流程运行流程
    /// </summary>
    public class BaseRunner : Function, IRunner {

        /// <summary>
        /// 文档
        /// </summary>
        protected Document Doc {
            get {
                // Built only once: later reads return the cached document even if Msg is replaced,
                // unless Doc is assigned directly; with Msg null this returns whatever was last
                // set, null by default.
                if (Msg != null && _doc == null)
                    _doc = new Document(Msg.Environ);
                return _doc;
            }
            set { _doc = value; }
        }

        /// <summary>
        /// 流程节点
        /// </summary>
        protected StepNode Step {
            get {
                // Same lazy caching as Doc, so the node reflects the Environ of whichever Msg was
                // present at the first read.
                if (Msg != null && _stepNode == null)
                    _stepNode = new StepNode(Msg.Environ);
                return _stepNode;
            }
            set { _stepNode = value; }
        }

        private Document _doc = null;
        private StepNode _stepNode = null;

        #region IRunner 成员

        private FlowMsg _msg;

        public FlowMsg Msg {
            get { return _msg; }
            set { _msg = value; }
        }
        /// <summary>
        /// 验证指定的节点是否符合设定的节点规则
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public virtual bool IsSend(FlowMsg msg) {
            // The step name comes from the argument's current step, while Step is built from the
            // Msg property, so both should describe the same flow; Msg must already be set or Step
            // is null here.
            return Step.IsSend(Step.GetStepName(msg.Step.CurStep, true));
        }

        /// <summary>
        /// 客户端表单运行时，运行本方法获取填写后的数据
        /// </summary>
        /// <returns>返回工作流的运行传递参数</returns>
        public virtual object PostData(InvokeEventArgs args) {
            return null;
        }

        /// <summary>
        /// 获取服务器端的数据文档
        /// </summary>
        /// <param name="msg">第一个参数为流程实例ID</param>
        /// <returns>返回数据请求的数据</returns>
        public virtual FlowMsg GetData(FlowMsg msg) {
            return msg;
        }

        #endregion

        /// <summary>
        /// 设置为可修改的控件
        /// </summary>
        protected static void SetControlState(ref FlowMsg msg) {
            List<EleData> list = new List<EleData>();
            List<string> ids = msg.Step.DefineCurStep.EnabledControls;
            // Example: Children A, B with ids B, C gives A unchanged, B enabled and a new enabled
            // C appended; existing elements are only switched on, never off.
            if (msg.Data.Children != null && ids != null) {
                foreach (EleData data in msg.Data.Children) {
                    foreach (string id in ids) {
                        if (data.DataPropName == id)
                            data.EleEnabled = true;
                    }
                    list.Add(data);
                }

                foreach (string id in ids) {
                    EleData data = new EleData();
                    data.DataPropName = id;
                    // An id already present by DataPropName, or added earlier in this loop, is
                    // skipped, so a duplicate id yields a single element.
                    if (!list.Contains(data, new MyComparer())) {
                        data.EleEnabled = true;
                        list.Add(data);
                    }
                }
            } else {
                // With no element list, a new enabled element is built for each id into a new
                // Children list.
                if (ids != null) {
                    msg.Data.Children = new List<EleData>();
                    foreach (string id in ids) {
                        EleData data = new EleData();
                        data.DataPropName = id;
                        data.EleEnabled = true;
                        list.Add(data);
                    }
                } else
                    return;
            }
            // Clearing and refilling keeps the same Children list object, with the original
            // elements first in their old order and the new ones after.
            msg.Data.Children.Clear();
            foreach (EleData data in list) {
                msg.Data.Children.Add(data);
            }
        }

        public class MyComparer : IEqualityComparer<EleData> {
            public bool Equals(EleData x, EleData y) {
                return (x.DataPropName == y.DataPropName);
            }

            public int GetHashCode(EleData obj) {
                return obj.DataPropName.GetHashCode();
            }
        }
    }
}
