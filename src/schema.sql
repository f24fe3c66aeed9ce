-- Database of the engine (PostgreSQL). Schema gdaflow: the engine's tables; gdaphp: staff, departments,
-- roles, user groups and posts. Table = entity class name without "Entity"; its Id is <Table>Id.
CREATE SCHEMA gdaflow;
CREATE SCHEMA gdaphp;

-- Id generator behind the statement GetMultiGeneratorId: reserves VarEntityCount ids of a table.
CREATE TABLE gdaflow.IdGenerator (EntityName text PRIMARY KEY, LastId bigint NOT NULL);
CREATE FUNCTION gdaflow.GetMultiGeneratorId(INOUT VarEntityId bigint, VarEntityName text, VarEntityCount int)
AS $$
    INSERT INTO gdaflow.IdGenerator AS g (EntityName, LastId) VALUES (VarEntityName, VarEntityCount)
    ON CONFLICT (EntityName) DO UPDATE SET LastId = g.LastId + EXCLUDED.LastId
    RETURNING LastId - VarEntityCount + 1;
$$ LANGUAGE sql;

CREATE TABLE gdaflow.FlowData (
    FlowDataId text PRIMARY KEY, HosCode text, Code text, Name text, Dntype text, RunnerName text, FormCode text,
    FormXml text, FormBytes bytea, FlowCode text, FlowXoml text, FlowRules text, FlowLayout text, FlowBytes bytea,
    CodeVersion int NOT NULL DEFAULT 0, EditorId text, UpdateTime timestamp, DocumentType text, BusinessCode text,
    SubSystemId text, DisableCallback boolean NOT NULL DEFAULT false, DisableDelete boolean NOT NULL DEFAULT false);

CREATE TABLE gdaflow.FlowFunc (
    FlowFuncId text PRIMARY KEY, HosCode text, Code text, Name text, Content text, Description text, EditorId text,
    FuncType int NOT NULL DEFAULT 0, FuncExam text);

CREATE TABLE gdaflow.FlowProc (
    FlowProcId text PRIMARY KEY, HosCode text, DataId text, InstanceId text, ProcName text, AuthorId text,
    StepName text, DataStepName text, Handler text, StartTime timestamp, EndTime timestamp, UpdateTime timestamp);

CREATE TABLE gdaflow.FlowNode (
    FlowNodeId text PRIMARY KEY, HosCode text, DataId text, ProcId text, SendStepName text, ReceiveStepName text,
    Sender text, Receiver text, StartTime timestamp, EndTime timestamp, ReadTime timestamp);

CREATE TABLE gdaflow.FlowProp (
    FlowPropId text PRIMARY KEY, HosCode text, DataId text, ProcId text, StepName text, EleName text,
    EleDataPropertyName text, EleDataType text, EleValue text, EleContent text);

CREATE TABLE gdaflow.FlowTrace (
    FlowTraceId text PRIMARY KEY, HosCode text, DataId text, ProcId text, CurOperatorId text, Version text,
    EleName text, EleDataPropertyName text, EleDataType text, EleValue text, StepName text, EleContent text,
    UpdateTime timestamp);

CREATE TABLE gdaflow.FlowWfinst (
    FlowWfinstId text PRIMARY KEY, HosCode text, Name text, Code text, EventStepName text, Status text,
    Content bytea, UpdateTime timestamp, CodeVersion int NOT NULL DEFAULT 0);

CREATE TABLE gdaflow.FlowSoftdog (
    FlowSoftdogId text PRIMARY KEY, HosCode text, SerialNumber text, Password text, UserName text,
    RegisterTime timestamp, State int NOT NULL DEFAULT 0, Operator text, Manufacturers text, ProductModel text);

CREATE TABLE gdaflow.DocumentType (
    DocumentTypeId text PRIMARY KEY, HosCode text, Name text, State int NOT NULL DEFAULT 0,
    IsEncrypt int NOT NULL DEFAULT 0);

CREATE TABLE gdaphp.HspDepartment (HspDepartmentId text PRIMARY KEY, HosCode text, Name text);
CREATE TABLE gdaphp.HspRole (HspRoleId text PRIMARY KEY, HosCode text, Name text);
CREATE TABLE gdaphp.HspStaff (
    HspStaffId text PRIMARY KEY, HosCode text, Name text, OrderNum int NOT NULL DEFAULT 0,
    State int NOT NULL DEFAULT 1, DeptId text, RoleId text, EmpPositId text);
CREATE TABLE gdaphp.UserGroup (UserGroupId text PRIMARY KEY, HosCode text, Code text, Name text);
CREATE TABLE gdaphp.EmpPosit (EmpPositId text PRIMARY KEY, HosCode text, EmpPosit text);
CREATE TABLE gdaphp.PositLevel (PositLevelId text PRIMARY KEY, HosCode text, PositId text, PositLevel numeric);

-- StaffEntity reads the staff table under its own name.
CREATE VIEW gdaphp.Staff AS
    SELECT HspStaffId AS StaffId, HosCode, Name, State, EmpPositId FROM gdaphp.HspStaff;

-- The to-do steps that TodoListFacade.GetSimpleStayFlow reads: one row per received node.
CREATE VIEW gdaflow.Todo AS
    SELECT n.ProcId, p.ProcName, n.StartTime, n.EndTime, n.HosCode, n.Receiver, n.ReceiveStepName AS NodeName
    FROM gdaflow.FlowNode n JOIN gdaflow.FlowProc p ON p.FlowProcId = n.ProcId;
