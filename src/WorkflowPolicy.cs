/*
 * Builds on the default authorization policy with three fixed role strings. It returns them as a
 * list or as a claim set of roles, and maps role names from outside onto them.
 */
using System;
using System.Collections.Generic;
using Prisavia.Common.Domain;
using Prisavia.IdentityModel;

namespace Prisavia.Engine.Domain
{
    /// <summary>
    /// 工作流服务对Policy的处理
    /// </summary>
    public class WorkflowPolicy : DefaultAuthorizationPolicy
    {
        /// <summary>
        /// 角色：管理员
        /// </summary>
        public const string RolesAdministrator = "Administrator{B2F5D84F-F74F-43C7-83DE-4EFFCA641998}";
        /// <summary>
        /// 角色：用户
        /// </summary>
        public const string RolesUser = "User{D2462B0A-9639-498A-827A-AE5FB91A0AE8}";
        /// <summary>
        /// 角色：文员
        /// </summary>
        public const string RolesClerk = "Clerk{B7F5E633-3B12-4EB2-96E0-04A90BA48181}";

        /// <summary>
        /// 获取所有的角色
        /// </summary>
        /// <returns></returns>
        public override List<String> GetAllRoles()
        {
            // The field itself is returned, not a copy, so a caller's changes alter this policy's
            // roles.
            return this._roles;
        }

        /// <summary>
        /// 获取所有的角色的ClaimSet，用于资源判断
        /// </summary>
        /// <returns></returns>
        public override ClaimSet GetAllIssuer()
        {
            // A new set is built on each call, with one claim per role in list order and only Role
            // filled.
            ClaimSet result = new ClaimSet();
            foreach (string role in _roles)
            {
                result.Add(new Claim() { Role = role });
            }
            return result;

        }

        /// <summary>
        /// 将一个给定的角色名转成系统内置的角;
        /// </summary>
        /// <param name="originRole"></param>
        /// <returns></returns>
        public override string ShiftRole(string originRole)
        {
            // This initial value is what a null or empty originRole returns.
            string result = "XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX";
            // For example, "公文输入员" maps to RolesClerk and "公文管理员" to RolesAdministrator. Any other
            // non-empty name, including a name that is already a role constant, maps to RolesUser.
            switch (originRole)
            {
                case "公文输入员":
                    result = RolesClerk; break;
                case "公文管理员":
                    result = RolesAdministrator; break;
                default:
                    if (!String.IsNullOrEmpty(originRole))
                        result = RolesUser;
                    break;
            }
            return result;
        }

        /// <summary>
        /// 现有的角色
        /// </summary>
        private readonly List<string> _roles = new List<string>()
        {
            RolesAdministrator,
            RolesUser,
            RolesClerk
        };
    }
}
