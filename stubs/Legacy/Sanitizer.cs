/* Stand-in for AntiXSS (Microsoft.Security.Application.Sanitizer), which is not served:
   GetSafeHtml hands on to HtmlSanitizer, which keeps safe markup and strips scripts and handlers. */
namespace Microsoft.Security.Application
{
    public static class Sanitizer
    {
        private static readonly Ganss.Xss.HtmlSanitizer Html = new Ganss.Xss.HtmlSanitizer();

        public static string GetSafeHtml(string input) => input == null ? null : Html.Sanitize(input);
    }
}
