// Stand-in for nopCommerce: IWebHelper, INopUrlHelper, IThemeContext and INopFileProvider, from the current request.
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Helpers;
using Nop.Services.Themes;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.StandIn
{
    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStoreContext _storeContext;

        public WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeContext = storeContext;
        }

        private HttpRequest Request => _httpContextAccessor.HttpContext?.Request;

        public string GetCurrentIpAddress()
        {
            var address = _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress;
            if (address is null)
                return string.Empty;

            if (IPAddress.IsLoopback(address))
                return IPAddress.Loopback.ToString();

            return (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
        }

        public bool IsCurrentConnectionSecured() => Request?.IsHttps ?? false;

        public string GetCurrentRequestProtocol() => IsCurrentConnectionSecured() ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;

        /// <summary>scheme://host/ of the request (with its path base), else the current store's URL.</summary>
        public string GetStoreLocation(bool? useSsl = null)
        {
            if (Request is null)
            {
                var url = _storeContext.GetCurrentStoreAsync().GetAwaiter().GetResult()?.Url ?? string.Empty;
                return url.EndsWith('/') ? url : url + "/";
            }

            var scheme = useSsl ?? IsCurrentConnectionSecured() ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
            return $"{scheme}://{Request.Host}{Request.PathBase}/";
        }

        public string GetThisPageUrl(bool includeQueryString, bool? useSsl = null, bool lowercaseUrl = false)
        {
            if (Request is null)
                return string.Empty;

            var url = GetStoreLocation(useSsl).TrimEnd('/') + Request.Path + (includeQueryString ? Request.QueryString.ToString() : string.Empty);
            return lowercaseUrl ? url.ToLowerInvariant() : url;
        }

        public bool IsLocalRequest(HttpRequest req)
        {
            var connection = req.HttpContext.Connection;
            if (connection.RemoteIpAddress is null)
                return true;

            return connection.LocalIpAddress is not null ? connection.RemoteIpAddress.Equals(connection.LocalIpAddress) || IPAddress.IsLoopback(connection.RemoteIpAddress)
                : IPAddress.IsLoopback(connection.RemoteIpAddress);
        }

        public string GetUrlReferrer() => Request?.Headers.Referer.ToString() ?? string.Empty;
    }

    /// <summary>Generates URLs of named routes with the host's LinkGenerator (absolute when a protocol or host is given).</summary>
    public class NopUrlHelper : INopUrlHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly LinkGenerator _linkGenerator;

        public NopUrlHelper(IHttpContextAccessor httpContextAccessor, LinkGenerator linkGenerator)
        {
            _httpContextAccessor = httpContextAccessor;
            _linkGenerator = linkGenerator;
        }

        public string RouteUrl(string routeName, object values = null, string protocol = null, string host = null, string fragment = null)
        {
            var httpContext = _httpContextAccessor.HttpContext;
            var fragmentString = string.IsNullOrEmpty(fragment) ? default : new FragmentString("#" + fragment);

            if (httpContext is null)
                return _linkGenerator.GetPathByRouteValues(routeName, values, fragment: fragmentString);

            if (string.IsNullOrEmpty(protocol) && string.IsNullOrEmpty(host))
                return _linkGenerator.GetPathByRouteValues(httpContext, routeName, values, fragment: fragmentString);

            return _linkGenerator.GetUriByRouteValues(httpContext, routeName, values, protocol ?? httpContext.Request.Scheme,
                string.IsNullOrEmpty(host) ? httpContext.Request.Host : new HostString(host), fragment: fragmentString);
        }

        /// <summary>The topic route (NopRoutingDefaults.RouteName.Generic.Topic) with SeName = the topic's system name in lower case.</summary>
        public Task<string> RouteTopicUrlAsync(string systemName, string protocol = null, string host = null, string fragment = null) =>
            Task.FromResult(RouteUrl(NopRoutingDefaults.RouteName.Generic.Topic, new { SeName = systemName?.ToLowerInvariant() }, protocol, host, fragment));
    }

    public class ThemeContext : IThemeContext
    {
        public const string DefaultThemeName = "DefaultClean";

        /// <summary>
        /// Always answers DefaultClean in this stub, whereas nopCommerce's ThemeContext takes the
        /// working theme from the customer's saved choice when customers may pick themes, else from
        /// the store's default theme setting.
        /// </summary>
        public Task<string> GetWorkingThemeNameAsync() => Task.FromResult(DefaultThemeName);
    }

    /// <summary>Maps "~/..." and "/..." paths below the content root.</summary>
    public class NopFileProvider : INopFileProvider
    {
        public NopFileProvider(string root)
        {
            Root = root;
        }

        public string Root { get; }

        public bool FileExists(string filePath) => File.Exists(filePath);

        public string MapPath(string path)
        {
            path = path.Replace("~/", string.Empty).TrimStart('/');
            return Path.Combine(Root, path.Replace('/', Path.DirectorySeparatorChar)) + (path.EndsWith('/') ? Path.DirectorySeparatorChar.ToString() : string.Empty);
        }
    }
}
