/*
 * String helpers for rendering text: one turns line breaks into HTML break tags, and the other
 * restores apostrophes written as the JSON escape sequence.
 */
using Microsoft.AspNetCore.Html;

namespace MelveVo.Plugin.Payments.SveaCheckout.Extentions;

public static class StringExtensions
{
    /// <summary>Converts line breaks in the text to HTML line breaks.</summary>
    public static IHtmlContent ConvertToHtmlString(this string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new HtmlString(string.Empty);

        // "\r\n" is replaced first so each Windows line break becomes a single tag with no stray
        // '\r' left before it.
        text = text
            .Replace("\r\n", "<br />")
            .Replace("\n", "<br />");

        return new HtmlString(text);
    }

    public static string FixIllegalJavaScriptChars(this string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text;

        text = text.Replace("\\u0027", "'");
        return text;
    }
}
