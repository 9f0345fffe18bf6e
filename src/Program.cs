using EvreNia.Core.Logger.web.Console;
using EvreNia.Core.Web;
using EvreNia.Core.Web.Hosting;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;

namespace EvreNia.Core.Web;

/// <summary>
/// Empty class in this namespace; the host setup is not declared here.
/// </summary>
public class Program
{
}
