namespace EvreNia.Core.Web.EndpointValidation;

/// <summary>
/// Several notes may be attached to one method.
/// </summary>
[AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = true)]
public sealed class AuthorizationTodoAttribute : Attribute
{
    private readonly string todo;

    /// <summary>
    /// Free-text note stored as given.
    /// </summary>
    public AuthorizationTodoAttribute(string todo)
    {
        this.todo = todo;
    }

    public string Todo
    {
        get { return todo; }
    }
}
