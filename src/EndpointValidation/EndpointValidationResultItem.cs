/*
 * Describes one controller action found in an assembly, together with the attributes on the action
 * and on its controller, and works out whether the endpoint requires authorization. IsProtected
 * gives a yes or no answer. ProtectionSource runs similar checks and returns a text label along
 * with the matched AuthorizeAttribute and IAsyncAuthorizationFilter instances. Some attributes are
 * matched by simple type name and others by being assignable to AuthorizeAttribute or
 * IAsyncAuthorizationFilter.
 */
using System.Reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Filters;

namespace EvreNia.Core.Web.EndpointValidation;

public class EndpointValidationResultItem
{
    public Assembly Assembly;
    public string ControllerName;
    /// <summary>
    /// This and ActionAttributes must be non-null because both methods call Any on them; an empty
    /// sequence means there are no attributes at that level.
    /// </summary>
    public IEnumerable<Attribute> ControllerAttributes;
    public string ActionName;
    public IEnumerable<Attribute> ActionAttributes;
    public string Url;

    /// <summary>
    /// Returns true in three cases: the action carries an Authorize-derived attribute or an
    /// IAsyncAuthorizationFilter and no AllowAnonymousAttribute; only the controller carries one
    /// and neither level has AllowAnonymousAttribute; or the action has AuthorizedByAttribute.
    /// Every other case returns false. Example: a controller with [Authorize] and an action with
    /// [AllowAnonymous] fails the first two checks, so the result is false unless
    /// AuthorizedByAttribute is present.
    /// </summary>
    public bool IsProtected()
    {
        // The match is by simple type name, so any attribute class named AllowAnonymousAttribute
        // counts, whatever its namespace.
        if (!ActionAttributes.Any(a => a.GetType().Name == "AllowAnonymousAttribute"))
        {
            if (ActionAttributes.Any(a =>
                    a.GetType().IsAssignableTo(typeof(AuthorizeAttribute)) ||
                    a.GetType().IsAssignableTo(typeof(IAsyncAuthorizationFilter))))
            {
                return true;
            }
        }

        // Controller-level authorization applies only when the action has none of its own. An
        // action carrying both Authorize and AllowAnonymous therefore falls through this check as
        // well as the one above.
        if (!ActionAttributes.Any(a =>
                a.GetType().IsAssignableTo(typeof(AuthorizeAttribute)) ||
                a.GetType().IsAssignableTo(typeof(IAsyncAuthorizationFilter))))
        {
            if (ControllerAttributes.Any(a =>
                    a.GetType().IsAssignableTo(typeof(AuthorizeAttribute)) ||
                    a.GetType().IsAssignableTo(typeof(IAsyncAuthorizationFilter))))
            {
                if (!ActionAttributes.Any(a => a.GetType().Name == "AllowAnonymousAttribute"))
                {
                    if (!ControllerAttributes.Any(a => a.GetType().Name == "AllowAnonymousAttribute"))
                    {
                        return true;
                    }
                }
            }
        }

        if (ActionAttributes.Any(a => a.GetType().Name == "AuthorizedByAttribute"))
        {
            return true;
        }

        if (ActionAttributes.Any(a => a.GetType().Name == "UnauthorizedAccessEnabledAttribute"))
        {
            return false;
        }

        if (ControllerAttributes.Any(a => a.GetType().Name == "UnauthorizedAccessEnabledAttribute"))
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Returns a label, the first AuthorizeAttribute-derived attribute and the first
    /// IAsyncAuthorizationFilter from the level that matched; either object is null when only the
    /// other kind is present. The first two branches follow the same conditions as IsProtected.
    /// After them, UnauthorizedAccessEnabledAttribute is checked on the action and then on the
    /// controller, before AuthorizedByAttribute. When nothing matches, the result is an empty
    /// string and two nulls.
    /// </summary>
    public (string, AuthorizeAttribute, IAsyncAuthorizationFilter) ProtectionSource()
    {
        if (!ActionAttributes.Any(a => a.GetType().Name == "AllowAnonymousAttribute"))
        {
            if (ActionAttributes.Any(a =>
                    a.GetType().IsAssignableTo(typeof(AuthorizeAttribute)) ||
                    a.GetType().IsAssignableTo(typeof(IAsyncAuthorizationFilter))))
            {
                // The two lookups search the action attributes separately, so a single attribute
                // that is both kinds fills both tuple slots.
                var authorizeAttribute =
                    ActionAttributes.FirstOrDefault(a => a.GetType().IsAssignableTo(typeof(AuthorizeAttribute))) as
                        AuthorizeAttribute;
                var asyncAuthorizationFilter =
                    ActionAttributes.FirstOrDefault(a =>
                        a.GetType().IsAssignableTo(typeof(IAsyncAuthorizationFilter))) as IAsyncAuthorizationFilter;
                return
                    ("Authorize on method", authorizeAttribute, asyncAuthorizationFilter);
            }
        }

        if (!ActionAttributes.Any(a =>
                a.GetType().IsAssignableTo(typeof(AuthorizeAttribute)) ||
                a.GetType().IsAssignableTo(typeof(IAsyncAuthorizationFilter))))
        {
            if (ControllerAttributes.Any(a =>
                    a.GetType().IsAssignableTo(typeof(AuthorizeAttribute)) ||
                    a.GetType().IsAssignableTo(typeof(IAsyncAuthorizationFilter))))
            {
                if (!ActionAttributes.Any(a => a.GetType().Name == "AllowAnonymousAttribute"))
                {
                    if (!ControllerAttributes.Any(a => a.GetType().Name == "AllowAnonymousAttribute"))
                    {
                        var authorizeAttribute =
                            ControllerAttributes.FirstOrDefault(a => a.GetType().IsAssignableTo(typeof(AuthorizeAttribute))) as
                                AuthorizeAttribute;
                        var asyncAuthorizationFilter =
                            ControllerAttributes.FirstOrDefault(a =>
                                a.GetType().IsAssignableTo(typeof(IAsyncAuthorizationFilter))) as IAsyncAuthorizationFilter;
                        return ("Authorize on controller", authorizeAttribute, asyncAuthorizationFilter);
                    }
                }
            }
        }

        if (ActionAttributes.Any(a => a.GetType().Name == "UnauthorizedAccessEnabledAttribute"))
        {
            // First cannot throw here because Any above found a match. If Reason is null, string
            // concatenation leaves just the label prefix.
            return ("Unauthorized access explicitly enabled on action, reason: " +
                    ((UnauthorizedAccessEnabledAttribute)
                        ActionAttributes.First(a => a.GetType().Name == "UnauthorizedAccessEnabledAttribute"))?.Reason,
                null, null);
        }

        if (ControllerAttributes.Any(a => a.GetType().Name == "UnauthorizedAccessEnabledAttribute"))
        {
            return ("Unauthorized access explicitly enabled on controller, reason: " +
                    ((UnauthorizedAccessEnabledAttribute)
                        ControllerAttributes.First(a =>
                            a.GetType().Name == "UnauthorizedAccessEnabledAttribute"))?.Reason, null,
                null);
        }

        if (ActionAttributes.Any(a => a.GetType().Name == "AuthorizedByAttribute"))
        {
            return ("Authorized by: " +
                    ((AuthorizedByAttribute)
                        ActionAttributes.First(a => a.GetType().Name == "AuthorizedByAttribute"))?.Reason, null, null);
        }

        return ("", null, null);
    }
}
