/*
 * Renders a Razor view with a model to a string outside any real HTTP request. It creates a
 * service scope from the web host's provider and builds a bare HttpContext and action context over
 * it. The view is then rendered into a StringWriter.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Mailing
{
    public class RazorViewToStringRenderer
    {
        /// <summary>
        /// This must be set to the web host's services before any render. While it is null,
        /// RenderViewToString throws InvalidOperationException.
        /// </summary>
        public static IServiceProvider WebServices { get; set; }

        public string RenderViewToString<TModel>(string viewName, TModel model)
        {
            // The scope is disposed when the method returns, so scoped services used by the view
            // live only for this one render.
            using var scope = (WebServices ?? throw new InvalidOperationException("The web host has not started.")).CreateScope();
            var services = scope.ServiceProvider;
            var actionContext = new ActionContext(new DefaultHttpContext { RequestServices = services }, new RouteData(), new ActionDescriptor());
            // isMainPage is false. A view the engine cannot find throws with its name instead of
            // returning null.
            var view = services.GetRequiredService<IRazorViewEngine>().FindView(actionContext, viewName, false).View
                ?? throw new InvalidOperationException($"The mail view '{viewName}' was not found.");
            using var writer = new StringWriter();
            var viewContext = new ViewContext(actionContext, view,
                new ViewDataDictionary<TModel>(new EmptyModelMetadataProvider(), new ModelStateDictionary()) { Model = model },
                new TempDataDictionary(actionContext.HttpContext, services.GetRequiredService<ITempDataProvider>()), writer, new HtmlHelperOptions());
            // The async render is waited on synchronously, so the writer holds the complete output
            // before ToString is read.
            view.RenderAsync(viewContext).GetAwaiter().GetResult();
            return writer.ToString();
        }
    }
}
