/*
 * Registers the plugin's endpoints with the host's endpoint routing, each one dispatched to the
 * SveaCheckout controller. The four server callback routes (push, validation and their cart
 * variants) are mapped on fixed paths. The five storefront routes are prefixed with the language
 * route pattern from BaseRouteProvider. Every route name and path is read from
 * SveaCheckoutDefaults, so a path change belongs there rather than here.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Payments.SveaCheckout;

public class RouteProvider : BaseRouteProvider, IRouteProvider
{
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        // The slash is appended here because the storefront URLs in SveaCheckoutDefaults carry no
        // leading slash. If the language pattern is empty, the prefix is just "/".
        var languageRoutePattern = GetLanguageRoutePattern() + "/";

        endpointRouteBuilder.MapControllerRoute(
            name: SveaCheckoutDefaults.PushRoute,
            pattern: SveaCheckoutDefaults.PushUrl,
            defaults: new { controller = "SveaCheckout", action = "Push" });

        endpointRouteBuilder.MapControllerRoute(
            name: SveaCheckoutDefaults.ValidationRoute,
            pattern: SveaCheckoutDefaults.ValidationUrl,
            defaults: new { controller = "SveaCheckout", action = "Validation" });

        // The route named PushCart dispatches to the Callback action, not to an action named
        // PushCart. Renaming either side must keep this mapping in step.
        endpointRouteBuilder.MapControllerRoute(
            name: SveaCheckoutDefaults.PushCartRoute,
            pattern: SveaCheckoutDefaults.PushCartUrl,
            defaults: new { controller = "SveaCheckout", action = "Callback" });

        endpointRouteBuilder.MapControllerRoute(
            name: SveaCheckoutDefaults.ValidationCartRoute,
            pattern: SveaCheckoutDefaults.ValidationCartUrl,
            defaults: new { controller = "SveaCheckout", action = "ValidationCart" });

        // Start and Widget both derive from SveaCheckoutProvider.PayButtonUrl, and the widget path
        // only adds "-widget" to it.
        endpointRouteBuilder.MapControllerRoute(
            name: SveaCheckoutDefaults.StartRoute,
            pattern: languageRoutePattern + SveaCheckoutDefaults.StartUrl,
            defaults: new { controller = "SveaCheckout", action = "Start" });

        endpointRouteBuilder.MapControllerRoute(
            name: SveaCheckoutDefaults.WidgetRoute,
            pattern: languageRoutePattern + SveaCheckoutDefaults.WidgetUrl,
            defaults: new { controller = "SveaCheckout", action = "Widget" });

        endpointRouteBuilder.MapControllerRoute(
            name: SveaCheckoutDefaults.CheckoutRoute,
            pattern: languageRoutePattern + SveaCheckoutDefaults.CheckoutUrl,
            defaults: new { controller = "SveaCheckout", action = "Checkout" });

        endpointRouteBuilder.MapControllerRoute(
            name: SveaCheckoutDefaults.ConfirmationRoute,
            pattern: languageRoutePattern + SveaCheckoutDefaults.ConfirmationUrl,
            defaults: new { controller = "SveaCheckout", action = "Confirmation" });

        endpointRouteBuilder.MapControllerRoute(
            name: SveaCheckoutDefaults.TermsRoute,
            pattern: languageRoutePattern + SveaCheckoutDefaults.TermsUrl,
            defaults: new { controller = "SveaCheckout", action = "Terms" });
    }

    public int Priority => -100;
}
