/*
 * Marks a controller or an action with a required reason for allowing unauthorized access. It can
 * appear at most once per target and is not inherited by subclasses or overrides.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Filters;

namespace EvreNia.Core.Web.EndpointValidation
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public sealed class UnauthorizedAccessEnabledAttribute : Attribute
    {
        private readonly string reason;

        public UnauthorizedAccessEnabledAttribute(string reason)
        {
            this.reason = reason;
        }

        public string Reason => reason;
    }
}
