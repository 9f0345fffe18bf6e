/*
 * Builds an inventory of MVC controller actions and records how each one is authorized, as a CSV
 * report. ValidateEndpoints starts at the entry assembly and walks its references depth-first. It
 * collects every public instance method declared on a ControllerBase subclass, with its attributes
 * and a route rebuilt from the Route and HTTP-verb attributes. SaveResultToCsvAsync then writes
 * each item as one row, taking the protection state and Authorize details from the item's own
 * methods. The two calls are independent, so the caller passes the list from the first to the
 * second.
 */
using System.Reflection;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Filters;

namespace EvreNia.Core.Web.EndpointValidation
{
    public class EndpointValidator
    {
        /// <summary>
        /// Simple assembly names whose controllers are skipped. Their referenced assemblies are
        /// still walked.
        /// </summary>
        private string[] assembliesNotToCheck = new string[] { "Microsoft.AspNetCore.Mvc.Core", "Microsoft.AspNetCore.Mvc.ViewFeatures", "Microsoft.Data.SqlClient" };
        public EndpointValidator()
        {

        }
        public EndpointValidator(params string[] extendedAssembliesNotToCheck)
        {
            // Union already drops duplicates. The extra names are added to the defaults rather
            // than replacing them.
            assembliesNotToCheck = assembliesNotToCheck.Union(extendedAssembliesNotToCheck).Distinct().ToArray();
        }

        public List<EndpointValidationResultItem> ValidateEndpoints()
        {
            var entryAssembly = Assembly.GetEntryAssembly();

            // One visited list is shared by the whole recursion, so each assembly in the reference
            // graph is inspected once even when several assemblies reference it.
            List<Assembly> ignoredAssemblies = new List<Assembly>();
            return ValidateAssembly(entryAssembly, ignoredAssemblies);
        }

        private string GetUrlFromAttributes(Type type, string actionName, IEnumerable<Attribute> controllerAttributes, IEnumerable<Attribute> actionAttributes)
        {
            string controllerUrl = string.Empty;
            // Only the first controller attribute whose exact type is RouteAttribute is used, so
            // subclasses of it are ignored. Without one, the prefix stays empty.
            foreach (var attr in controllerAttributes)
            {
                if (attr.GetType() == typeof(RouteAttribute))
                {
                    controllerUrl = (attr as RouteAttribute)!.Template;
                    break;
                }
            }
            // The controller token is the class name with "Controller" removed, for example
            // OrdersController gives "Orders" in "api/[controller]"; the action token is the method
            // name without "Async", and the area token the controller's Area.
            controllerUrl = AttributeRouteModel.ReplaceTokens(controllerUrl, new Dictionary<string, string>() { { "controller", type.Name.Replace("Controller", string.Empty) },
                { "action", actionName.EndsWith("Async") ? actionName[..^5] : actionName }, { "area", controllerAttributes.OfType<AreaAttribute>().FirstOrDefault()?.RouteValue ?? string.Empty } });

            // The first exact HttpGet, HttpPost, HttpPut or HttpDelete attribute decides the
            // route. CombineTemplates joins the prefix and the action template, so "api/Orders"
            // and "{id}" give "api/Orders/{id}".
            foreach (var attr in actionAttributes)
            {
                if (attr.GetType() == typeof(HttpGetAttribute))
                {
                    return AttributeRouteModel.CombineTemplates(controllerUrl, (attr as HttpGetAttribute)!.Template);
                }
                if (attr.GetType() == typeof(HttpPostAttribute))
                {
                    return AttributeRouteModel.CombineTemplates(controllerUrl, (attr as HttpPostAttribute)!.Template);
                }
                if (attr.GetType() == typeof(HttpPutAttribute))
                {
                    return AttributeRouteModel.CombineTemplates(controllerUrl, (attr as HttpPutAttribute)!.Template);
                }
                if (attr.GetType() == typeof(HttpDeleteAttribute))
                {
                    return AttributeRouteModel.CombineTemplates(controllerUrl, (attr as HttpDeleteAttribute)!.Template);
                }
            }
            // Actions with none of those four verb attributes, such as HttpPatch-only actions or
            // methods without any verb attribute, get an empty URL.
            return string.Empty;
        }

        private List<EndpointValidationResultItem> ValidateAssembly(Assembly assembly, List<Assembly> ignoredAssemblies)
        {
            // Returning early for an already visited assembly stops cycles and repeated work in
            // the reference graph.
            if (ignoredAssemblies.Contains(assembly))
            {
                return new List<EndpointValidationResultItem>();
            }
            ignoredAssemblies.Add(assembly);

            // Excluded assemblies add no items here. DeclaredOnly keeps inherited ControllerBase
            // members out, compiler-generated methods are filtered out, and each assembly's items
            // are sorted by controller and then by action.
            var result = !assembliesNotToCheck.Contains(assembly.GetName().Name) ? assembly.GetTypes()
                .Where(type => typeof(ControllerBase).IsAssignableFrom(type))
                .SelectMany(type => type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public))
                .Where(m => !m.GetCustomAttributes(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), true).Any())
                .Select(ma => new EndpointValidationResultItem
                {
                    Assembly = assembly,
                    ControllerName = ma.DeclaringType!.Name,
                    ControllerAttributes = ma.DeclaringType.GetCustomAttributes(),
                    ActionName = ma.Name,
                    ActionAttributes = ma.GetCustomAttributes(),
                    Url = GetUrlFromAttributes(ma.DeclaringType, ma.Name, ma.DeclaringType.GetCustomAttributes(), ma.GetCustomAttributes())
                })
                .OrderBy(x => x.ControllerName).ThenBy(x => x.ActionName).ToList() : new List<EndpointValidationResultItem>();

            AssemblyName[] dependencies = assembly.GetReferencedAssemblies();

            foreach (AssemblyName assemblyName in dependencies)
            {
                // Assembly.Load throws if a reference cannot be resolved, and the exception
                // escapes ValidateEndpoints. Each loaded assembly's items are appended after the
                // current assembly's items.
                Assembly referencedAssembly = Assembly.Load(assemblyName);

                result.AddRange(ValidateAssembly(referencedAssembly, ignoredAssemblies));
            }
            return result;
        }

        public async Task SaveResultToCsvAsync(string resultFileName, List<EndpointValidationResultItem> actionList)
        {
            var directory = Path.GetDirectoryName(resultFileName);

            // GetDirectoryName is empty for a bare file name. In that case the file goes to the
            // current directory and no folder is created.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // CsvHelper takes the delimiter from the current culture, so the separator can differ
            // between machines.
            CsvConfiguration config = new CsvConfiguration(System.Globalization.CultureInfo.CurrentCulture);

            // Passing false for append overwrites any existing file.
            using (var writer = new StreamWriter(resultFileName, false, Encoding.UTF8))
            using (var csv = new CsvWriter(writer, config))
            {
                await csv.WriteRecordsAsync(
                    actionList.Select
                    (
                        a =>
                        {
                            // The authorize attribute and the filter from the tuple are treated as
                            // possibly null below, and a null one becomes an empty column.
                            var (protectionSource, authorizeAttribute, authorizationFilter) = a.ProtectionSource();
                            // Reason comes from the first AuthorizedByAttribute on the action, and
                            // every AuthorizationTodoAttribute is joined with "; ". Both are
                            // matched by type name, and only the action's own attributes are read,
                            // not the controller's.
                            return new
                            {
                                Assembly = a.Assembly.GetName().Name,
                                Controller = a.ControllerName,
                                Action = a.ActionName,
                                Url = a.Url,
                                Protection = a.IsProtected() ? PROTECTED_TEXT : NOT_PROTECTED_TEXT,
                                ProtectionSource = protectionSource,
                                AuthorizeAttribute = authorizeAttribute?.GetType().Name ?? string.Empty,
                                AuthorizationFilter = authorizationFilter?.GetType().Name ?? string.Empty,
                                AuthenticationSchemes = authorizeAttribute?.AuthenticationSchemes,
                                Policy = authorizeAttribute?.Policy ?? string.Empty,
                                Roles = authorizeAttribute?.Roles ?? string.Empty,
                                Reason = a.ActionAttributes.Any(r => r.GetType().Name == nameof(AuthorizedByAttribute)) ? ((AuthorizedByAttribute)a.ActionAttributes.First(s => s.GetType().Name == nameof(AuthorizedByAttribute))).Reason : string.Empty,
                                Todo = a.ActionAttributes.Any(u => u.GetType().Name == nameof(AuthorizationTodoAttribute)) ? string.Join("; ", a.ActionAttributes.Where(x => x.GetType().Name == nameof(AuthorizationTodoAttribute)).Select(todo => ((AuthorizationTodoAttribute)todo).Todo)) : string.Empty
                            };
                        }
                    )
                );
                // Flushing inside the using blocks pushes buffered rows to the file before the
                // writers are disposed.
                await csv.FlushAsync();
            }
        }

        /// <summary>
        /// Values written to the Protection column.
        /// </summary>
        public const string PROTECTED_TEXT = "Protected";
        public const string NOT_PROTECTED_TEXT = "Not protected";

    }
}
