// Replacement for the maker's Prisavia.His.Utilities and Prisavia.Erp.HumanResources entities (staff,
// departments, roles, posts and post levels), with the members the engine reads.
using System;
using Prisavia.Utilities;

namespace Prisavia.His.Utilities
{
    [Serializable]
    public class HspStaffEntity : ErpEntityBase
    {
        public string Name { get; set; }
        public int OrderNum { get; set; }
    }

    [Serializable]
    public class HspDepartmentEntity : ErpEntityBase
    {
        public string Name { get; set; }
    }

    [Serializable]
    public class HspRoleEntity : ErpEntityBase
    {
        public string Name { get; set; }
    }
}

namespace Prisavia.Erp.HumanResources
{
    [Serializable]
    public class PositLevelEntity : ErpEntityBase
    {
        public string PositId { get; set; }
        public decimal PositLevel { get; set; }
    }

    [Serializable]
    public class EmpPositEntity : ErpEntityBase
    {
        public string EmpPosit { get; set; }
    }
}
