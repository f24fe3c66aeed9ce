/*
 * Builds FlowProcEntity objects that describe a workflow process row for the FlowEnviron passed
 * in, and either saves them through MappingFacade or returns them to the caller. GetFinalDoc is
 * the main path: it resolves the step name through StepNode, fills in or reserves the process id,
 * writes ProcId, AuthorId and CompletedStepName back into the shared environ, and returns an
 * unsaved entity. UpdateCurStep and RemovePersist save straight away, and IsTerminate reads the
 * process row to see whether it has an end time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisavia.Common.Domain;
using Prisavia.Ormapping;
using Prisavia.Utilities;
using Prisavia.Workflow;

namespace Prisavia.Engine.Domain
{
    public class Document
    {
        /// <summary>
        /// Shared with the StepNode instances built here and changed by GetFinalDoc, so later calls
        /// on the same environ see the new ProcId and AuthorId.
        /// </summary>
        private FlowEnviron _environ;
        /// <summary>
        /// Null until GetFinalDoc runs; after that it holds the name returned by
        /// StepNode.GetStepName, not the raw argument.
        /// </summary>
        private string _stepName;
        public string StepName {
            get { return _stepName; }
        }

        public Document(FlowEnviron environ)
        {
            _environ = environ;
        }

        public void RemovePersist()
        {
            // Only the Id is set, taken from the instance id, so the delete targets the workflow
            // instance entity rather than the process entity.
            FlowWfinstEntity flowWfinstEntity = new FlowWfinstEntity { Id = _environ.InstanceId };
            flowWfinstEntity.ProcessMode = ProcessMode.Delete;
            MappingFacade.UpdateList(new object[] { flowWfinstEntity });
        }

        public void UpdateCurStep(string stepName)
        {
            // All three environ values are required because the update is keyed by ProcId; each
            // value is passed next to its name.
            GeneralMethod.VerifyNull(_environ.HosCode, "HosCode", _environ.DataId, "DataId", _environ.ProcId, "ProcId");

            FlowProcEntity flowProcEntity = new FlowProcEntity
            {
                Id = _environ.ProcId,
                StepName = stepName,
                Handler = _environ.StaffName,
                EndTime = DateTime.MaxValue
            };
            flowProcEntity.EndTime = DateTime.MinValue;  //清空值
            flowProcEntity.UpdateTime = GeneralMethod.CurrentSysDateTime;

            // The process update goes first, followed by whatever entities StepNode.RollbackStep
            // returns for the step, and the whole list is written in one UpdateList call.
            var list = new List<object> { flowProcEntity };
            var stepNode = new StepNode(_environ);
            list.AddRange(stepNode.RollbackStep(stepName));

            MappingFacade.UpdateList(list);
        }
        public bool IsTerminate()
        {
            GeneralMethod.VerifyNull(_environ.ProcId, "ProcId");

            var queryable = Factory.Queryable<SqlExpression>();
            var flowProcEntity = queryable.Qry<FlowProcEntity>();
            var sql = queryable.Select(_ => new { flowProcEntity.Id }).From(_ => new { flowProcEntity })
                .Where(_ => flowProcEntity.Id == _environ.ProcId && flowProcEntity.EndTime != null);
            // True only when the process row exists with an end time; a missing process also
            // gives false.
            return sql.GetEntities().Count > 0;
        }


        public FlowProcEntity GetFinalDoc(string stepName, bool isFirstStep, bool isNextStepEnd){
            return GetFinalDoc(stepName, isFirstStep,  isNextStepEnd, null);
        }
        public FlowProcEntity GetFinalDoc(string stepName, bool isFirstStep, bool isNextStepEnd, string preSetNewProcId)
        {
            GeneralMethod.VerifyNull(_environ.HosCode, "HosCode", _environ.DataId, "DataId");

            _stepName = stepName;
            FlowProcEntity curProc = null;
            
            var stepNode = new StepNode(_environ);
            if (isFirstStep)
            {
                // Records whether the id was created here, which decides below between an insert
                // and keeping the stored author; for example, an empty ProcId with preSetNewProcId
                // given takes that id and leads to an Insert with AuthorId set to StaffId.
                var isSetNewProcId = false;
                if (string.IsNullOrEmpty(_environ.ProcId)){
                    if(!string.IsNullOrEmpty(preSetNewProcId))
                        _environ.ProcId = preSetNewProcId;
                    else{
                        FlowProcEntity procEntity = new FlowProcEntity();
                        procEntity.OpenIdHolder();
                        _environ.ProcId = procEntity.Id;
                    }
                    isSetNewProcId = true;
                }
                //insert flowProc
                _stepName = stepNode.GetStepName(_stepName, false);
                curProc = CreateDocument(_environ.HosCode, _environ.DataId, _environ.ProcId, _environ.ProcName, _stepName, _environ.StaffId, _environ.InstanceId);
                if (isSetNewProcId)
                {
                    curProc.ProcessMode = ProcessMode.Insert;
                    curProc.IsOpenIdHolder = true;

                    _environ.AuthorId = _environ.StaffId;
                }
                else{
                    // For an existing process the author comes from the stored row; if none is
                    // found, the staffId that CreateDocument put in AuthorId stays.
                    FlowProcEntity stored = new FlowProcFacade().GetProc(_environ.DataId, _environ.ProcId);
                    if (stored != null)
                        curProc.AuthorId = stored.AuthorId;
                    _environ.AuthorId = curProc.AuthorId;
                }
                _environ.ProcId = curProc.Id;
                _environ.CompletedStepName = curProc.StepName;
            }
            else
            {
                _stepName = stepNode.GetStepName(_stepName, false);
                curProc = new FlowProcEntity { Id = _environ.ProcId, StepName = _stepName };
                //update flowProc
            }
            if (isNextStepEnd)
            {
                // The entity built above is replaced by one carrying only Id, EndTime and
                // StepName, while the environ changes made above are kept.
                curProc = EndDocument(_environ.ProcId, _stepName); //update flowProc and FlowWfinst
            }
            
            if (curProc != null){
                curProc.UpdateTime = GeneralMethod.CurrentSysDateTime;
            }
            return curProc;
        }

        /// <summary>
        /// Fills an unsaved entity; an empty procId makes it reserve a new id through OpenIdHolder,
        /// and StartTime is the current system time.
        /// </summary>
        private static FlowProcEntity CreateDocument(string hosCode, string dataId, string procId, string procName, string stepName, string staffId, string instanceId)
        {
            var procEntity = new FlowProcEntity();
            if (string.IsNullOrEmpty(procId))
            {
                procEntity.OpenIdHolder();
            }
            else
            {
                procEntity.Id = procId;
            }
            procEntity.HosCode = hosCode;
            procEntity.DataId = dataId;
            procEntity.ProcName = procName;
            procEntity.StartTime = GeneralMethod.CurrentSysDateTime;
            procEntity.StepName = stepName;
            procEntity.AuthorId = staffId;
            procEntity.InstanceId = instanceId;

            return procEntity;
        }

        private static FlowProcEntity EndDocument(string procId, string stepName)
        {
            var procEntity = new FlowProcEntity { Id = procId, EndTime = GeneralMethod.CurrentSysDateTime, StepName = stepName };
            return procEntity;
        }
    }
}
