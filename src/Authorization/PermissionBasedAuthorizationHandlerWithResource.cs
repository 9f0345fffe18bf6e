/*
 * Applies the same permission-claim check as the plain handler, but to requirements evaluated
 * against an integer resource id. A permission is therefore granted per resource rather than
 * globally. On a match it succeeds the requirement; otherwise it only logs and audits the failure.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.Extensions.Logging;
using EvreNia.Core.AuditLogging;
using EvreNia.Core.User;

namespace EvreNia.Core.Web.Authorization
{
    /// <summary>
    /// Permission based authorization handler.
    /// </summary>
    public class PermissionBasedAuthorizationHandlerWithResource : AuthorizationHandler<OperationAuthorizationRequirement, int>
    {
        /// <summary>
        /// Uses the other handler's logger category, so entries from both handlers appear under one
        /// category.
        /// </summary>
        private readonly ILogger<PermissionBasedAuthorizationHandler> logger;
        private readonly IAuditLogService auditLogService;
        private readonly ICurrentUserProvider currentUserProvider;

        public PermissionBasedAuthorizationHandlerWithResource(ILogger<PermissionBasedAuthorizationHandler> logger, IAuditLogService auditLogService, ICurrentUserProvider currentUserProvider)
        {
            this.logger = logger;
            this.auditLogService = auditLogService;
            this.currentUserProvider = currentUserProvider;
        }

        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, OperationAuthorizationRequirement requirement, int resourceId)
        {
            // The claim value must be the name and the id joined by a pipe. For example,
            // requirement "Edit" on resource 42 needs the claim value "Edit|42"; a plain "Edit"
            // claim does not match.
            if (context.User.HasClaim(c => c.Type == "permission" && c.Value == $"{requirement.Name}|{resourceId}"))
            {
                context.Succeed(requirement);
            }
            else
            {
                // Any failure in logging or auditing is ignored. The context is never failed here,
                // which leaves the final decision to any other handlers.
                try
                {
                    logger.LogInformation("Authorization failed for " + requirement.Name + " with user " + this.currentUserProvider?.UserId);
                    auditLogService.CreateLog(AuditLogEventType.Create("AuthorizationFailed"), "Authorization failed for " + requirement.Name, userId: null, null);
                }
                catch
                {
                    // ignored
                }
            }
            return Task.CompletedTask;
        }
    }
}
