/*
 * View model holding flags and URLs for starting or embedding payment and for showing terms of
 * service, plus warning messages.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.SveaCheckout.Models;

public record PaymentInfoModel : BaseNopModel
{
    public string RedirectionTip { get; set; }
    public bool StartsPaymentHere { get; set; }
    public string StartPaymentUrl { get; set; }
    public bool EmbedCheckout { get; set; }
    public string WidgetUrl { get; set; }
    public bool ExternalCheckoutPlugin { get; set; }
    public bool TermsOfServiceRequired { get; set; }
    public bool TermsOfServicePopup { get; set; }
    public string TermsOfServiceUrl { get; set; }
    public string TermsOfServicePopupUrl { get; set; }
    public IList<string> Warnings { get; set; }
    public PaymentInfoModel()
    {
        // Warnings is set to an empty list here, so it is not null unless reassigned.
        Warnings = new List<string>();
    }
}
