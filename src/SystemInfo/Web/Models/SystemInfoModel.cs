/*
 * Response body of SystemInfoController.Get; VersionInfo is null when version.json is absent.
 */
using EvreNia.GitInfo;

namespace EvreNia.Core.Web.SystemInfo.Web.Models
{
	public class SystemInfoModel
	{
		public FrontendCommitInfo VersionInfo { get; set; }
	}
}
