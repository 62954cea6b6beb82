/*
 * Action filter that resolves the current customer through the request's service container. If
 * that customer is a system account, the request ends with HTTP 403 before the action runs;
 * otherwise the action proceeds.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;

namespace MelveVo.Plugin.Payments.SveaCheckout.Controllers;

/// <summary>
/// Denies the action to system accounts (search engine, background task).
/// </summary>
public sealed class DenySystemAccountsAttribute : ActionFilterAttribute
{
    public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var customer = await context.HttpContext.RequestServices.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync();
        // A null customer is not treated as a system account, so the action runs.
        if (customer?.IsSystemAccount == true)
        {
            context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
            return;
        }

        await next();
    }
}
