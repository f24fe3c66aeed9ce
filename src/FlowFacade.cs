/*
 * Exposes the workflow engine as a service contract. Each operation takes a FlowMsg or
 * FlowEnviron, fills in the runner name and code version, and builds a runner for the document
 * kind. It then hands the message either to StateMachineWorkflowFacade or straight to that runner.
 * GetData, PostData and Back go through the state machine. ViewData and ShowTraceData first check
 * that the caller is in the process and then read through the runner alone. GetRunnerInstance is
 * the single place that maps a runner name to a runner object; each operation calls it after
 * GetRunnerNameAndCodeVersion, reading Document.RunnerName from the message that call returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisavia.Common.Domain;
using Prisavia.Common.Surface;
using Prisavia.Workflow;

namespace Prisavia.Engine.Domain
{
  /// <summary>
  /// 工作流服务的外观
  /// </summary>
  [ServiceContract(Name = "Flow", Namespace = "Engine")]
  public class FlowFacade : Function
  {
    /// <summary>
    /// 捕获异常
    /// </summary>
    /// <param name="filterContext"></param>
    public override void OnException(ExceptionContext filterContext)
    {
      // Only the stack trace is logged, not the message, and base handling runs whether or not an
      // exception is present.
      if (filterContext.Exception != null)
        Logger.Write(filterContext.Exception.StackTrace);
      base.OnException(filterContext);
    }

    /// <summary>
    /// 操作的Function，与WCF看到的服务契约无关（因为都不一样）
    /// 取得数据
    /// </summary>
    /// <param name="msg">需要取得的类型由 FlowMsg 中 DataMappingType 的 Data 属性控制</param>
    /// <returns></returns>
    [OperationContract(Name = "GetData")]
    public FlowMsg GetData(FlowMsg msg)
    {
      StepNode stepBiz = new StepNode(msg.Environ);
      // The read time is updated before any data is loaded, so it is recorded even if a later step
      // throws.
      stepBiz.UpdateReadTime();

      msg = FlowData.GetRunnerNameAndCodeVersion(msg);
      // 整个算法的配置项设置
      msg.Runner = GetRunnerInstance(msg.Document.RunnerName, msg);
      // The state machine receives a message that already carries its runner, and the message it
      // returns replaces msg.
      msg = StateMachineWorkflowFacade.GetData(msg);

      // 如果流程没有终止，就会取一下下一个步骤，为下一步查找人做前置查找
      if (!msg.Environ.IsTerminate)
      {
        // The hospital code is copied onto the picked users first, because GetDefineUserIds
        // receives only PickedUsers.
        msg.Step.DefineCurStep.PickedUsers.HosCode = msg.Environ.HosCode;
        // Clearing before AddRange keeps repeated GetData calls on the same message from piling up
        // duplicate user ids.
        msg.Step.DefineCurStepUserIds.Clear();
        msg.Step.DefineCurStepUserIds.AddRange(FlowData.GetDefineUserIds(msg.Step.DefineCurStep.PickedUsers));
      }
      return msg;
    }

    /// <summary>
    /// 取得最近的一个步骤
    /// </summary>
    /// <param name="environ"></param>
    /// <returns></returns>
    [OperationContract(Name = "GetLastStep")]
    public List<FlowNodeEntity> GetLastStep(FlowEnviron environ)
    {
      StepNode stepBiz = new StepNode(environ);
      return stepBiz.GetLastStep(environ.IsTerminate);
    }

    /// <summary>
    /// 操作的Function，与WCF看到的服务契约无关（因为都不一样）
    /// 上传数据
    /// </summary>
    /// <param name="msg">需要上传的数据类型由 FlowMsg 中 DataMappingType 的 Data 属性控制</param>
    /// <returns></returns>
    [OperationContract(Name = "PostData")]
    public object PostData(FlowMsg msg)
    {
      msg = FlowData.GetRunnerNameAndCodeVersion(msg);
      // 整个算法的配置项设置
      msg.Runner = GetRunnerInstance(msg.Document.RunnerName, msg);

      // 执行终端步骤的方法。
      if (!string.IsNullOrEmpty(msg.Step.TriggerType.EndFunc))
      {
        // A non-empty EndFunc is run through FlowFuncFacade before the post, so any change it
        // makes to msg reaches the state machine; a null or empty name skips it.
        new FlowFuncFacade().Invoke(msg, msg.Step.TriggerType.EndFunc);
      }
      return StateMachineWorkflowFacade.PostData(msg);
    }


    /// <summary>
    /// 退回上一步
    /// </summary>
    /// <param name="msg"></param>
    /// <returns></returns>
    [OperationContract(Name = "Back")]
    public object Back(FlowMsg msg)
    {
      msg = FlowData.GetRunnerNameAndCodeVersion(msg);
      // 整个算法的配置项设置
      msg.Runner = GetRunnerInstance(msg.Document.RunnerName, msg);

      // 执行终端步骤的方法。
      if (!string.IsNullOrEmpty(msg.Step.TriggerType.EndFunc))
      {
        new FlowFuncFacade().Invoke(msg, msg.Step.TriggerType.EndFunc);
      }

      // When the caller did not name the current step, the defined current step's name becomes the
      // starting point for finding the previous step.
      if (string.IsNullOrEmpty(msg.Step.CurStep))
        msg.Step.CurStep = msg.Step.DefineCurStep.Name;

      StepNode stepBiz = new StepNode(msg.Environ);
      List<FlowNodeEntity> nodes = stepBiz.GetBackStep(msg.Step.CurStep, msg.Environ.IsTerminate);
      // An empty back-step list means there is nowhere to return to, so the call fails before
      // anything is posted.
      if (nodes.Count == 0) throw new ArgumentException("找不到上一个步骤的信息！");
      msg.Step.CurHandle = "Back";
      // Only the first node's ReceiveStepName becomes the target step, while the receivers of
      // every node are collected on the next line.
      msg.Step.NextStep = nodes[0].ReceiveStepName;
      // Distinct receivers are appended to any ids already in ResultUserIds rather than replacing
      // them; for receivers u1, u2, u1 the list gains u1 and u2.
      msg.Step.PickedUsers.ResultUserIds.AddRange(nodes.Select(x1 => x1.Receiver).Distinct());

      // A back move is posted through the same state-machine path as a forward post, told apart by
      // CurHandle being Back.
      return StateMachineWorkflowFacade.PostData(msg);
    }

    /// <summary>
    /// 查看单据
    /// </summary>
    /// <param name="msg"></param>
    /// <returns></returns>
    [OperationContract(Name = "ViewData")]
    public FlowMsg ViewData(FlowMsg msg)
    {
      StepNode nodeBiz = new StepNode(msg.Environ);
      // Access is refused before any data is loaded when the current user is not in the process.
      if (!nodeBiz.IsInProc())
        throw new ArgumentException("当前用户不处于流程之中，访问为非法！");

      msg = FlowData.GetRunnerNameAndCodeVersion(msg);
      msg.Runner = GetRunnerInstance(msg.Document.RunnerName, msg);
      // Data is read directly by the runner, without going through StateMachineWorkflowFacade.
      msg = msg.Runner.GetData(msg);
      return msg;
    }

    /// <summary>
    /// 查看单据的变迁过程
    /// </summary>
    /// <param name="msg"></param>
    /// <returns></returns>
    [OperationContract(Name = "ShowTraceData")]
    public FlowMsg ShowTraceData(FlowMsg msg)
    {
      if (!new StepNode(msg.Environ).IsInProc())
        throw new ArgumentException("当前用户不处于流程之中，访问为非法！");

      msg = FlowData.GetRunnerNameAndCodeVersion(msg);
      msg.Runner = GetRunnerInstance(msg.Document.RunnerName, msg);
      msg = msg.Runner.GetData(msg);
      return msg;
    }

    /// <summary>
    /// 回滚，由人主动调用回滚
    /// </summary>
    /// <param name="environ"></param>
    public void Rollback(FlowEnviron environ)
    {
      // Delegates with a null step name; only the two-argument overload carries OperationContract,
      // so this one is reachable only from code.
      StateMachineWorkflowFacade.Rollback(environ, null);
    }

    /// <summary>
    /// 回滚操作。不加流程权限控制，就取当前流程实例的当前步骤，回滚到上一个步骤
    /// 加流程控制，可以回滚到流程中具体某一个步骤
    /// 不加权限控制，必要性很强。例如会发生这么几种情况
    /// A 处理节点，事务被吊销，但此时流程实例已经 UpdateStepTime
    /// B 审批节点，事务被吊销，但此时不需要 UpdateStepTime
    /// </summary>
    /// <param name="environ"></param>
    /// <param name="stepName"></param>
    [OperationContract(Name = "Rollback")]
    public void Rollback(FlowEnviron environ, string stepName)
    {
      StateMachineWorkflowFacade.Rollback(environ, stepName);
    }

    /// <summary>
    /// 跑道工厂
    /// </summary>
    /// <param name="runnerName">跑道工厂名称</param>
    /// <param name="msg">流程消息</param>
    /// <returns></returns>
    private IRunner GetRunnerInstance(string runnerName, FlowMsg msg)
    {
      BaseRunner result = null;
      // Runner names are matched against simple class names; for example, "StructuredRunner"
      // creates a StructuredRunner. Any other value, including null or empty, falls through to
      // UnstructuredRunner.
      if (runnerName == typeof(BusinessRunner).Name)
      {
        // 业务方如果不设置，就等于是默认的业务方处理结构
        if (msg.Environ.Wrapper.BusinessRunnerType == null)
          msg.Environ.Wrapper.BusinessRunnerType = typeof(DefaultBusinessRunner);

        // 业务方设置为自己的类型结构，然后返回给Engine使用
        result = Activator.CreateInstance(msg.Environ.Wrapper.BusinessRunnerType) as BusinessRunner;
        // When no business runner type was set, DefaultBusinessRunner is written back onto the
        // wrapper, so it stays set for later calls with the same environ. Activator.CreateInstance
        // needs a parameterless constructor, and the as cast yields null for a type that is not a
        // BusinessRunner, which turns into this error.
        if (result == null)
          throw new System.ArgumentException("客户端设置的BusinessRunnerType类型出错,并不是BusinessRunner的子类型！");
      }
      else if (runnerName == typeof(StructuredRunner).Name)
      {
        result = new StructuredRunner();
      }
      else if (runnerName == typeof(UnstructuredRunnerHasTrace).Name)
      {
        result = new UnstructuredRunnerHasTrace();
      }
      else
      {
        result = new UnstructuredRunner();
      }
      // Every runner leaves with the message of this call and this facade's request and issuer
      // attached.
      result.Msg = msg;
      result.Request = this.Request;
      result.Issuer = this.Issuer;
      return result;
    }
  }
}
