// Stand-in for nopCommerce's Nop.Web.Framework and the parts of Nop.Web that the plug-in uses: only the types and
// members it names, written from its callers.
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework
{
    public static class AreaNames { public const string ADMIN = "Admin"; }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
        protected Task<IViewComponentResult> ViewAsync(string viewName) => Task.FromResult<IViewComponentResult>(View(viewName));
        protected Task<IViewComponentResult> ViewAsync<TModel>(string viewName, TModel model) => Task.FromResult<IViewComponentResult>(View(viewName, model));
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller { }
    public abstract class BasePaymentController : BaseController { }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(Framework.AreaNames.ADMIN)]
    public abstract class BaseAdminController : Framework.Controllers.BaseController { }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel { CopyrightRemovalKey }

    public class SystemWarningModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    /// <summary>Published when the admin's system warnings are built, so that plug-ins can add their own.</summary>
    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class PublicWidgetZones { public static string BodyEndHtmlTagBefore => "body_end_html_tag_before"; }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel { }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Names the permission an admin action needs. The stand-in host has no sign-in, so every visitor is the admin.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public class CheckPermissionAttribute : Attribute
    {
        public CheckPermissionAttribute(string permission) { }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    public interface ISettingsModel { int ActiveStoreScopeConfiguration { get; set; } }

    /// <summary>A display name read from the locale resources.</summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) { ResourceKey = resourceKey; }
        public string ResourceKey { get; }
        public override string DisplayName =>
            EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }

    public abstract class BaseRouteProvider
    {
        /// <summary>The route prefix for the language; the host has no language URLs, so none.</summary>
        protected string GetLanguageRoutePattern() => string.Empty;
    }

    public interface INopUrlHelper { string RouteUrl(string routeName, object values = null, string protocol = null); }
}
