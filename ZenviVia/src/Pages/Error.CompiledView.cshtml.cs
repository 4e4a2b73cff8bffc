/*
 * Renders an error page from an ErrorModel. The page sets a title, then writes fixed markup around
 * the model's error type, message, reference, optional page path and a logged-details note. A
 * Scripts section embeds five model values as JSON in a script. That script shows the resulting
 * report in a preview block and posts it only when the user clicks the send button. Model and the
 * helpers used here come from the page context and from injected properties, and both must be in
 * place before ExecuteAsync runs.
 */
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(ZenviVia.Pages.Pages_Error), "mvc.1.0.razor-page", "/src/Pages/Error.cshtml")]
namespace ZenviVia.Pages
{
    /// <summary>
    /// Links this class to the "/Pages/Error.cshtml" identifier, which is how the page is matched
    /// to its route at startup.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadata("Identifier", "/Pages/Error.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdate]
    internal sealed class Pages_Error : Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        /// <summary>
        /// Output is built strictly in call order: WriteLiteral emits markup unchanged, while Write
        /// HTML-encodes each model value. Reordering calls reorders the page.
        /// </summary>
        public override async System.Threading.Tasks.Task ExecuteAsync()
        {
            // Puts the title under the shared "Title" key, where any view that reads that key can
            // use it.
            ViewData["Title"] = "Something went wrong";

            WriteLiteral(@"
<section class=""hero"">
    <div class=""hero__inner"">
        <p class=""hero__eyebrow"" style=""color: rgba(255,255,255,.7);"">Error</p>
        <h1 class=""hero__title"">Something went wrong.</h1>
        <p class=""hero__lead"">
            The app hit an unexpected error and couldn't finish what you asked for.
            For core BrimeMex financial files, saves use a temp file and atomic rename, so a failed save should leave the previous file in place.
            Other operations may have their own recovery step.
        </p>
        <p style=""margin:18px 0 0;"">
            <a href=""/"" class=""btn btn--primary"">Back to overview</a>
        </p>
    </div>
</section>

<section class=""container"">
    <div class=""panel"">
        <h2 class=""panel__title"">What happened</h2>
        <div style=""background:var(--panel-warm);border:1px solid var(--line);border-radius:8px;padding:14px 18px;font-family:Consolas, Menlo, monospace;font-size:14px;line-height:1.5;color:var(--ink-2);"">
            <div><strong style=""color:var(--red);"">");

            // Write encodes the value, so a type name containing "<" or "&" is shown as text
            // rather than parsed as markup.
            Write(Model.ErrorType);

            WriteLiteral("</strong>: ");

            // The message goes through the same encoding, so the text appears exactly as the model
            // holds it.
            Write(Model.SafeErrorMessage);

            WriteLiteral("</div>\r\n            <div style=\"margin-top:6px;color:var(--ink-3);\">Reference <code>");

            // The reference is shown here and also sent in the report payload, so a user can match
            // the two.
            Write(Model.ErrorReference);

            WriteLiteral("</code></div>\r\n");
            // Null, empty or whitespace-only paths drop the whole "on ..." line. For example, "  "
            // writes nothing, while "/Budget" writes one line.
            if (!string.IsNullOrWhiteSpace(Model.PagePath))
            {
                WriteLiteral("                <div style=\"margin-top:6px;color:var(--ink-3);\">on <code>");

                Write(Model.PagePath);

                WriteLiteral("</code></div>\r\n");
            }

            WriteLiteral(@"        </div>
        <details style=""margin-top:14px;"">
            <summary style=""cursor:pointer;font-size:14px;font-weight:600;color:var(--ink-2);"">Show what is available here</summary>
            <pre style=""margin-top:10px;padding:14px;background:var(--panel-warm);border:1px solid var(--line);border-radius:8px;font-size:12px;line-height:1.45;overflow:auto;max-height:300px;color:var(--ink-2);"">");

            // Inside the pre block the encoded note keeps its line breaks. This note never appears
            // in the report payload below.
            Write(Model.LoggedDetailsNote);

            WriteLiteral(@"</pre>
        </details>
    </div>

    <div class=""panel"" style=""border-left:3px solid var(--accent);"">
        <h2 class=""panel__title"">Want to send this to support?</h2>
        <p style=""font-size:14px;color:var(--ink-2);line-height:1.6;margin:0 0 14px;"">
            We can fix it faster with the error type, the page that failed, and a stack trace. <strong>Nothing about your accounts,
            balances, or transactions is sent, and every file path is stripped from the stack trace</strong> &mdash; only code file names and line numbers remain. The report below is exactly what would go to us if you click Send.
        </p>
        <details style=""margin-bottom:14px;"">
            <summary style=""cursor:pointer;font-size:14px;font-weight:600;color:var(--ink-2);"">Preview the report content</summary>
            <pre id=""error-payload"" style=""margin-top:10px;padding:14px;background:var(--panel-warm);border:1px solid var(--line);border-radius:8px;font-size:12px;line-height:1.45;overflow:auto;max-height:240px;color:var(--ink-2);""></pre>
        </details>
        <div style=""display:flex;gap:10px;align-items:center;flex-wrap:wrap;"">
            <button type=""button"" id=""error-send-btn"" class=""btn btn--primary"">Send report to support</button>
            <a href=""/"" class=""btn"">Back to overview</a>
            <span id=""error-send-status"" style=""font-size:14px;""></span>
        </div>
    </div>
</section>

");

            // The delegate's output is stored under the name "Scripts" rather than written here.
            // It appears only where a layout renders that section.
            DefineSection("Scripts", async() => {
                WriteLiteral(@"
<script>
    (function () {
        // Build the payload that goes to api.support-desk.example/error-report. Surfacing
        // this in the page (via JSON.stringify into the <pre>) before the user clicks
        // is what makes this opt-in honest — they can see exactly what leaves their PC.
        var payload = {
            error_type:    ");

                // Json.Serialize turns the value into a JavaScript literal, and Html.Raw keeps its
                // quotes unencoded. For example, Io becomes "Io", and null becomes null.
                Write(Html.Raw(Json.Serialize(Model.ErrorType)));

                WriteLiteral(",\r\n            error_reference: ");

                Write(Html.Raw(Json.Serialize(Model.ErrorReference)));

                WriteLiteral(",\r\n            stack_trace:   ");

                // The payload uses SafeStackTrace, a separate property from the details note shown
                // in the panel above.
                Write(Html.Raw(Json.Serialize(Model.SafeStackTrace)));

                WriteLiteral(",\r\n            page_path:     ");

                // PagePath goes into the payload even when it is empty, unlike the conditional
                // line in the panel.
                Write(Html.Raw(Json.Serialize(Model.PagePath)));

                WriteLiteral(",\r\n            app_version:   ");

                Write(Html.Raw(Json.Serialize(Model.AppVersion)));

                // The preview uses textContent, so the JSON is displayed as text. On click, the
                // button is disabled for the whole request. Any non-OK status or network error
                // re-enables it and shows the failure text. On success it stays disabled, and the
                // status shows the returned id, or nothing if the response has none.
                WriteLiteral(@",
        };
        document.getElementById('error-payload').textContent = JSON.stringify(payload, null, 2);

        var btn = document.getElementById('error-send-btn');
        var status = document.getElementById('error-send-status');
        btn.addEventListener('click', function () {
            btn.disabled = true;
            status.textContent = 'Sending...';
            status.style.color = '';
            fetch('https://api.support-desk.example/error-report', {
                method: 'POST',
                headers: { 'Content-Type': 'application/json' },
                body: JSON.stringify(payload),
            }).then(function (r) {
                if (!r.ok) throw new Error('HTTP ' + r.status);
                return r.json();
            }).then(function (data) {
                status.textContent = '✓ Sent. Reference: ' + (data.id || '');
                status.style.color = 'var(--green)';
            }).catch(function (err) {
                console.warn('BrimeMex error report send failed:', err);
                btn.disabled = false;
                status.textContent = ""Couldn't confirm the report was sent. No financial data was included; email help@support-desk.example if you want help."";
                status.style.color = 'var(--red)';
            });
        });
    })();
</script>
");
            }
            );
        }
        /// <summary>
        /// Injected properties are filled in by the page activator before execution. Their private
        /// setters keep the page itself from replacing them.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        /// <summary>
        /// Json backs every payload field in the script section.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<ErrorModel> Html { get; private set; }
        /// <summary>
        /// The cast gives typed access to the page's view data. With no PageContext, the result is
        /// null.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<ErrorModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<ErrorModel>)PageContext?.ViewData;
        /// <summary>
        /// Every Write above reads through this property, so all of them depend on ViewData holding
        /// the ErrorModel.
        /// </summary>
        public ErrorModel Model => ViewData.Model;
    }
}
