// Replacement for the maker's Prisavia.Common.Domain and Prisavia.Common.Surface: the service facade bases,
// the service contract attributes, the argument checks and the log.
using System;
using System.Collections.Generic;
using System.Linq;
using Prisavia.IdentityModel;
using Prisavia.Ormapping;

namespace Prisavia.Common.Domain
{
    /// <summary>Base of the service facades: the database handle and what the host hands on.</summary>
    public class Function
    {
        private readonly MappingContext _mappingFacade = new MappingContext();

        public MappingContext MappingFacade
        {
            get { return _mappingFacade; }
        }

        /// <summary>The host's request.</summary>
        public object Request { get; set; }

        /// <summary>The caller's roles.</summary>
        public List<string> Issuer { get; set; }

        /// <summary>Called by the host with an operation's exception.</summary>
        public virtual void OnException(ExceptionContext filterContext)
        {
            if (filterContext.Exception != null)
                Logger.Write(filterContext.Exception.Message);
        }
    }

    /// <summary>A facade whose operations also read the named values of the call's condition.</summary>
    public class BaseFunc : Function
    {
        public FuncCondition Cond { get; } = new FuncCondition();
    }

    public class FuncCondition
    {
        public Dictionary<string, FuncParameter> Parameters { get; } = new Dictionary<string, FuncParameter>();
    }

    public class FuncParameter
    {
        public object Value { get; set; }

        public override string ToString()
        {
            return Value == null ? null : Value.ToString();
        }
    }

    public class ExceptionContext
    {
        public Exception Exception { get; set; }
    }

    public static class Logger
    {
        public static void Write(string message)
        {
            System.Diagnostics.Trace.WriteLine(DateTime.Now.ToString("s") + " " + message);
        }
    }

    public static class GeneralMethod
    {
        public static DateTime CurrentSysDateTime
        {
            get { return DateTime.Now; }
        }

        /// <summary>Pairs of value and name: throws for the first value that is null.</summary>
        public static void VerifyNull(params object[] valuesAndNames)
        {
            for (int i = 0; i + 1 < valuesAndNames.Length; i += 2)
            {
                if (valuesAndNames[i] == null)
                    throw new ArgumentNullException(valuesAndNames[i + 1] as string, valuesAndNames[i + 1] + "不能为空！");
            }
        }
    }

    public class IssuerFactory
    {
        /// <summary>The staff member's role names as the policy's built-in roles.</summary>
        public List<string> GetUserIssuer(Type policyType, string staffId)
        {
            var policy = (DefaultAuthorizationPolicy)Activator.CreateInstance(policyType);
            ExpressTable roles = MappingFacade.QueryExpressTable(
                "SELECT r.Name FROM gdaphp.HspRole r JOIN gdaphp.HspStaff s ON s.RoleId = r.HspRoleId WHERE s.HspStaffId = {0}",
                new Dictionary<string, object> { { "{0}", staffId } });
            return roles.Rows.Select(r => policy.ShiftRole(r[0] as string)).ToList();
        }
    }
}

namespace Prisavia.Common.Surface
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public class ServiceContractAttribute : Attribute
    {
        public string Name { get; set; }
        public string Namespace { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class OperationContractAttribute : Attribute
    {
        public string Name { get; set; }
    }
}

namespace Prisavia.IdentityModel
{
    public abstract class DefaultAuthorizationPolicy
    {
        public abstract List<string> GetAllRoles();

        public abstract ClaimSet GetAllIssuer();

        public abstract string ShiftRole(string originRole);
    }

    public class ClaimSet : List<Claim>
    {
    }

    public class Claim
    {
        public string Role { get; set; }
    }
}
