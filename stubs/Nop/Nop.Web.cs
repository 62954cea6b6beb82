// Stand-in for nopCommerce: Nop.Web and Nop.Web.Framework (controllers, models, attributes, routing, admin models).
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;
using Nop.Services.Localization;
using Nop.Web.Framework;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework
{
    public static partial class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract partial class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract partial class BaseController : Controller
    {
        protected JsonResult ErrorJson(object error) => Json(new { error });

        protected virtual async Task AddLocalesAsync<TLocalizedModelLocal>(ILanguageService languageService,
            IList<TLocalizedModelLocal> locales, Func<TLocalizedModelLocal, int, Task> configure)
            where TLocalizedModelLocal : ILocalizedLocaleModel, new()
        {
            foreach (var language in await languageService.GetAllLanguagesAsync(true))
            {
                var locale = new TLocalizedModelLocal { LanguageId = language.Id };

                if (configure != null)
                    await configure(locale, locale.LanguageId);

                locales.Add(locale);
            }
        }
    }

    public abstract partial class BasePluginController : BaseController
    {
    }

    public abstract partial class BasePaymentController : BasePluginController
    {
    }

    /// <summary>Selects the action when the posted form holds one of the given keys (the button that was pressed).</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public partial class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames)
        {
            _submitButtonNames = submitButtonNames;
        }

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            // This stub only requires form content. nopCommerce's attribute first rejects any
            // request that is not a POST.
            if (!request.HasFormContentType)
                return false;

            return _submitButtonNames.Any(name => request.Form.Keys.Any(key => key.Equals(name, StringComparison.InvariantCultureIgnoreCase)));
        }
    }
}

namespace Nop.Web.Framework.Models
{
    public partial record BaseNopModel
    {
    }

    public partial interface ILocalizedModel
    {
    }

    public partial interface ILocalizedModel<TLocalizedModel> : ILocalizedModel
    {
        IList<TLocalizedModel> Locales { get; set; }
    }

    public partial interface ILocalizedLocaleModel
    {
        int LanguageId { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc
{
    public partial class NullJsonResult : JsonResult
    {
        public NullJsonResult() : base(null)
        {
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public partial class CheckPermissionAttribute : Attribute
    {
        /// <summary>
        /// In this stub the attribute only stores the names, so nothing enforces them.
        /// nopCommerce's version is a filter attribute that checks the current customer against
        /// these permissions before the action runs.
        /// </summary>
        public CheckPermissionAttribute(params string[] permissionSystemNames)
        {
            PermissionSystemNames = permissionSystemNames;
        }

        public string[] PermissionSystemNames { get; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    public partial class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public string ResourceKey { get; set; }

        /// <summary>The resource's text in the working language (the key when there is none).</summary>
        public override string DisplayName =>
            Nop.Core.Infrastructure.EngineContext.Current.Resolve<ILocalizationService>()?.GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public partial class NoTrimAttribute : Attribute
    {
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public partial interface INopUrlHelper
    {
        string RouteUrl(string routeName, object values = null, string protocol = null, string host = null, string fragment = null);

        Task<string> RouteTopicUrlAsync(string systemName, string protocol = null, string host = null, string fragment = null);
    }

    public partial interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);

        int Priority { get; }
    }

    public static partial class NopRoutingDefaults
    {
        public static partial class RouteName
        {
            public static partial class Generic
            {
                public static string Topic => "Topic";
            }
        }
    }

    public abstract partial class BaseRouteProvider
    {
        /// <summary>The route pattern of the language segment; empty while SEO-friendly language URLs are off.</summary>
        protected string GetLanguageRoutePattern() => string.Empty;
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(AreaNames.ADMIN)]
    [AutoValidateAntiforgeryToken]
    public abstract partial class BaseAdminController : Nop.Web.Framework.Controllers.BaseController
    {
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Recommendation,
        CopyrightRemovalKey,
        Warning,
        Fail
    }

    public partial record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public partial class SystemWarningCreatedEvent
    {
        public SystemWarningCreatedEvent()
        {
            SystemWarnings = new List<SystemWarningModel>();
        }

        public IList<SystemWarningModel> SystemWarnings { get; }
    }
}

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static partial class HttpContextExtensions
    {
    }
}

namespace Nop.Web.Areas.Admin.Factories
{
    public partial interface IBaseAdminModelFactory
    {
    }
}

namespace Nop.Web.Controllers
{
    public abstract partial class BasePublicController : Nop.Web.Framework.Controllers.BaseController
    {
    }
}

namespace Nop.Web.Factories
{
    public partial interface ICheckoutModelFactory
    {
    }

    public partial interface IShoppingCartModelFactory
    {
    }
}

namespace Nop.Web.Infrastructure
{
    public partial class GenericUrlRouteProvider : Nop.Web.Framework.Mvc.Routing.BaseRouteProvider
    {
    }
}

namespace Nop.Web.Models.Checkout
{
    public partial record CheckoutCompletedModel : BaseNopModel
    {
        public int OrderId { get; set; }
    }
}

namespace Nop.Web.Models.ShoppingCart
{
    public partial record ShoppingCartModel : BaseNopModel
    {
    }
}
