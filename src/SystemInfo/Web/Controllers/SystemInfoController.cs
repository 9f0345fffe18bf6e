/*
 * Serves system information: the build's commit details, read from version.json next to the
 * binaries, and the enabled state of every feature flag.
 */
using EvreNia.Core.Helpers;
using EvreNia.Core.Web.SystemInfo.Web.Models;
using EvreNia.GitInfo;
using Microsoft.AspNetCore.Mvc;
using Microsoft.FeatureManagement;
using System.IO;
using System.Threading.Tasks;

namespace EvreNia.Core.Web.SystemInfo.Web.Controllers
{
    [Route("api/[controller]")]
	public class SystemInfoController: ControllerBase
	{
		private readonly IFeatureManager _featureManager;

		public SystemInfoController(IFeatureManager featureManager)
		{
			_featureManager = featureManager;
		}

		[HttpGet]
		public IActionResult Get()
		{
			var filePath = Path.Combine(BinDirectoryHelper.GetBinDirectory(), "version.json");
			var fileExists = System.IO.File.Exists(filePath);
			SystemInfoModel model = new()
			{
				VersionInfo = fileExists ? CommitInfo.GetCommitInfo(filePath).ToFrontendCommitInfo() : null,
			};
			return Ok(model);
		}

		[HttpGet("featureSettings")]
		public async Task<IActionResult> GetFeatureSettings()
		{
			var featureSettings = new Dictionary<string, bool>();
			await foreach (var featureName in _featureManager.GetFeatureNamesAsync())
			{
				// Each flag is evaluated again on every request, and the response maps flag names
				// to true or false.
				featureSettings.Add(featureName, await _featureManager.IsEnabledAsync(featureName));
			}

			return Ok(featureSettings);
		}
	}
}
