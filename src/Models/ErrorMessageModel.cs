/*
 * View model for an error page carrying warning messages and a return link; Warnings starts as an
 * empty list rather than null.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.SveaCheckout.Models;

public record ErrorMessageModel : BaseNopModel
{
    public IList<string> Warnings { get; set; }
    public string ReturnUrl { get; set; }
    public string ReturnText { get; set; }
    public ErrorMessageModel()
    {
        Warnings = new List<string>();
    }
}
