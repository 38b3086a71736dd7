/*
 * Authorized version 3 endpoint at api/tagCombinationList that passes all work to
 * TagCombinationListControllerHelper and returns the helper's result as the response. GET sends
 * the optional getAll flag, the current HttpContext and the cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Handlers.Api;
using Oblatix.ManicTime.Server.Resources.V3;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.Api.V3
{
	[Route( "api/tagCombinationList" )]
	[Microsoft.AspNetCore.Authorization.Authorize]
	public class V3TagCombinationListController : Controller
	{
		private readonly TagCombinationListControllerHelper	_combinationListControllerHelper;

		public V3TagCombinationListController( TagCombinationListControllerHelper combinationListControllerHelper )
		{
			_combinationListControllerHelper = combinationListControllerHelper;
		}

		[HttpGet]
		[ApiVersion(MajorVersions.Version3)]
		public async Task<IActionResult> Get( bool? getAll, CancellationToken cancellationToken)
		{
			return await _combinationListControllerHelper.GetTagCombinationListAsync( getAll, HttpContext, cancellationToken );
		}

		[HttpPost]
		[ApiVersion(MajorVersions.Version3)]
		public async Task<IActionResult> Post( [FromBody]V3TagCombinationListResource tagCombinationList )
		{
			return await _combinationListControllerHelper.SetTagCombinationListAsync( tagCombinationList );
		}
	}
}
