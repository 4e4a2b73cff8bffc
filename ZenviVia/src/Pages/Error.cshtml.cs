using System.Reflection;
using System.Text.RegularExpressions;
using ZenviVia.Services;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Pages;

/// <summary>
/// Error page that shows the exception type and a path-masked stack, while the raw exception goes
/// only to the log.
/// </summary>
public class ErrorModel : PageModel
{
	private readonly ILogger<ErrorModel> _log;

	public ErrorModel(ILogger<ErrorModel> log)
	{
		_log = log;
	}

	// One safe status shape keeps a rare server fault from reading like a failed
	// import while preserving the page's plain-language retry/troubleshooting path.
	public string ErrorType { get; private set; } = "Unknown";
	public string SafeErrorMessage { get; private set; } = "BrimeMex couldn't finish that request.";
	public string LoggedDetailsNote { get; private set; } = "Raw exception details were logged locally instead of shown here.";
	public string PagePath { get; private set; } = "";
	public string AppVersion { get; private set; } = "dev";
	public string ErrorReference { get; private set; } = "";
	public string SafeStackTrace { get; private set; } = "";

	public void OnGet()
	{
		AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "dev";
		// The trace identifier is shown to the user and written to the log, so a report can be
		// matched to its log entry.
		ErrorReference = HttpContext.TraceIdentifier;
		IExceptionHandlerPathFeature? exceptionFeature = HttpContext.Features.Get<IExceptionHandlerPathFeature>();
		// The feature is absent when the page is requested directly, and then the generic defaults
		// stay in place.
		if (exceptionFeature is not null)
		{
			Exception ex = exceptionFeature.Error;
			ErrorType = ex.GetType().Name;
			PagePath = exceptionFeature.Path ?? "";
			SafeStackTrace = MaskStackPaths(ex.StackTrace);

			// The two user-actionable phone-balance review faults (the ledger's own
			// safety messages) are honest, safe messages the user can act on. Surface
			// just these two into SafeErrorMessage verbatim; every other fault keeps
			// the generic message.
			if (ex.Message == DataService.ContinuityDecisionUnfinishedRefusal
				|| ex.Message == DataService.ContinuityInboxUnreadableRefusal)
			{
				SafeErrorMessage = ex.Message;
			}

			_log.LogError(ex, "Unhandled exception on {Path}. Error reference: {ErrorReference}", PagePath, ErrorReference);
		}
	}

	private static readonly char[] PathSeparators = { '/', '\\' };

	// Keeps filenames and line numbers but drops source trees and user home folders.
	public static string MaskStackPaths(string? stack)
	{
		if (string.IsNullOrEmpty(stack))
		{
			return "";
		}

		// Each " in <path>:line N" frame is cut down to its file name, e.g.
		// "C:\src\App\Foo.cs:line 12" becomes "Foo.cs:line 12".
		string redacted = Regex.Replace(
			stack,
			@" in (?<path>[^\r\n]+?):line (?<n>\d+)",
			m =>
			{
				string path = m.Groups["path"].Value;
				int idx = path.LastIndexOfAny(PathSeparators);
				string file = idx >= 0 ? path[(idx + 1)..] : path;
				return $" in {file}:line {m.Groups["n"].Value}";
			});

		// This catches Windows home folders left anywhere outside frame locations, such as inside
		// exception text.
		redacted = Regex.Replace(redacted, @"[A-Za-z]:\\Users\\[^\\\r\n]+", "<home>");
		// This does the same for Unix and macOS home folders, replacing "/home/name" or
		// "/Users/name" with <home>.
		redacted = Regex.Replace(redacted, @"/(?:Users|home)/[^/\r\n]+", "<home>");
		return redacted.Trim();
	}
}
