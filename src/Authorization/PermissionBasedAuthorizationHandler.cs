/*
 * Decides an operation requirement by looking for a "permission" claim whose value equals the
 * requirement's name. On a match it marks the requirement as met. Otherwise it logs and audits the
 * failure but never calls Fail, so another handler for the same requirement can still succeed it.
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
    public class PermissionBasedAuthorizationHandler : AuthorizationHandler<OperationAuthorizationRequirement>
    {
        private readonly ILogger<PermissionBasedAuthorizationHandler> logger;
        private readonly IAuditLogService auditLogService;
        private readonly ICurrentUserProvider currentUserProvider;

        public PermissionBasedAuthorizationHandler(ILogger<PermissionBasedAuthorizationHandler> logger, IAuditLogService auditLogService, ICurrentUserProvider currentUserProvider)
        {
            this.logger = logger;
            this.auditLogService = auditLogService;
            this.currentUserProvider = currentUserProvider;
        }

        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, OperationAuthorizationRequirement requirement)
        {
            // A null requirement name is compared as an empty string, so it only matches a
            // permission claim whose value is empty.
            if (context.User.HasClaim(c => c.Type == "permission" && c.Value == (requirement.Name ?? "")))
            {
                context.Succeed(requirement);
            }
            else
            {
                // Errors from logging or auditing are swallowed, so a broken log sink cannot turn
                // a denied check into an exception. The audit entry records no user id, only the
                // requirement name.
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
