/*
 * Builds the preset values sent with a Svea checkout order from the billing address and the
 * customer: email, phone number, postal code and a company flag. Each value goes through
 * AddPresetValue together with the plugin settings.
 */
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Xml.Serialization;
using MelveVo.Plugin.Payments.SveaCheckout.Domain;
using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

/// <summary>
/// Represents the Svea checkout manager
/// </summary>
public partial class SveaCheckoutManager : ISveaCheckoutManager
{
    /// <summary>
    /// Prepares Svea preset values for the checkout order.
    /// </summary>
    /// <param name="settings">Plugin settings</param>
    /// <param name="billingAddress">Billing address</param>
    /// <param name="customer">Customer</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains list of preset values
    /// </returns>
    protected static async Task<List<SveaPresetValue>> PreparePresetValuesAsync(SveaCheckoutSettings settings, Address billingAddress, Customer customer)
    {
        var values = new List<SveaPresetValue>();

        // The billing email is preferred. The customer's email is used when it is blank or
        // invalid, and the result is added only if valid and its trimmed length is within
        // EmailMaxLength.
        var presetEmail = billingAddress?.Email;
        if (string.IsNullOrWhiteSpace(presetEmail) || !CommonHelper.IsValidEmail(presetEmail))
            presetEmail = customer?.Email;
        if (!string.IsNullOrWhiteSpace(presetEmail) && CommonHelper.IsValidEmail(presetEmail) && presetEmail.Trim().Length <= SveaCheckoutDefaults.EmailMaxLength)
            AddPresetValue(SveaPresetType.EmailAddress, presetEmail, values, settings);

        // Keeps only digits, '+', space and '-' and then trims; for example "(070) 123-45" becomes
        // "070 123-45", 10 characters, which fits the 1 to 18 range.
        var phoneNumber = new string((billingAddress?.PhoneNumber ?? "").Where(c => char.IsDigit(c) || c == '+' || c == ' ' || c == '-').ToArray()).Trim();
        if (phoneNumber.Length is >= 1 and <= 18)
            AddPresetValue(SveaPresetType.PhoneNumber, phoneNumber, values, settings);

        AddPresetValue(SveaPresetType.PostalCode, billingAddress?.ZipPostalCode, values, settings);

        // The company flag is only sent when there is a billing address, and is "true" when its
        // Company field is not blank.
        if (billingAddress != null)
            AddPresetValue(SveaPresetType.IsCompany, string.IsNullOrWhiteSpace(billingAddress.Company) ? "false" : "true", values, settings);

        return values;
    }
}
