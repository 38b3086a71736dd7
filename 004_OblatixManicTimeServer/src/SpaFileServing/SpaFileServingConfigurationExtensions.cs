/*
 * Plugs a SpaFileProvider rooted at root into the SPA default-page static file options and returns
 * the same options for chaining.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SpaServices;

namespace Oblatix.ManicTime.Server.SpaFileServing
{
	public static class SpaFileServingConfigurationExtensions
	{
		public static SpaOptions ConfigureSpaFileServing(
			this SpaOptions options,
			IHttpContextAccessor httpContextAccessor,
			string root)
		{
			options.DefaultPageStaticFileOptions = new StaticFileOptions
			{
				FileProvider = new SpaFileProvider(root, httpContextAccessor)
			};

			return options;
		}
	}
}
