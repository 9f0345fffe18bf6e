/*
 * Method attribute, allowed once per method and not inherited by overrides, that stores a reason
 * string; EndpointValidationResultItem counts its presence on an action as protection.
 */
namespace EvreNia.Core.Web.EndpointValidation;

[AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
public sealed class AuthorizedByAttribute : Attribute
{
    private readonly string reason;

    public AuthorizedByAttribute(string reason)
    {
        this.reason = reason;
    }

    public string Reason
    {
        get { return reason; }
    }
}
