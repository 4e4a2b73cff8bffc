using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>
/// The lock screen. A GET is only served when an app password is configured
/// and the app is still locked; otherwise it redirects home.
/// </summary>
public class UnlockModel : PageModel
{
    private readonly LockService _lockSvc;
    private readonly DataService _data;
    private readonly ILogger<UnlockModel> _log;
    public UnlockModel(LockService lockSvc, DataService data, ILogger<UnlockModel> log)
    { _lockSvc = lockSvc; _data = data; _log = log; }

    /// <summary>
    /// True while no app password is configured.
    /// </summary>
    public bool NeedsSetup => !_lockSvc.IsConfigured;

    public string? ErrorMessage { get; private set; }
    public string? FlashMessage { get; private set; }

    /// <summary>
    /// The data folder as plain text.
    /// </summary>
    public string DataFolder => _data.DataFolder;

    /// <summary>
    /// The app-password file in plain text.
    /// </summary>
    public string PasswordFilePath => Path.Combine(_data.HomeDataFolder, "app-password.dat");

    /// <summary>
    /// Why the password file could not be read, in plain English, when the
    /// reason is not an ordinary wrong password (CouldNotOpen / NotReadableHere).
    /// Null otherwise, so a normal wrong password keeps the standard message.
    /// Read straight off the lock service, so a fresh load of this page says the
    /// same thing as a failed unlock attempt.
    /// </summary>
    public string? UnreadableExplanation
    {
        get
        {
            // Only the two unreadable causes produce text. Every other cause, including an
            // ordinary wrong password, returns null so the page shows the standard message.
            return _lockSvc.PasswordFileUnreadableCause switch
            {
                LockService.PasswordFileProblem.CouldNotOpen =>
                    "BrimeMex can't read the file that holds your app-lock password "
                    + "right now, so it can't check a password. Close any program "
                    + "that might be using your data folder, then try again. If it "
                    + "still won't open, you can reset the lock with the steps "
                    + "below. The lock only guards these screens; your financial "
                    + "data isn't affected.",
                LockService.PasswordFileProblem.NotReadableHere =>
                    "BrimeMex can't read the file that holds your app-lock "
                    + "password, so it can't check a password against it. This "
                    + "happens when the password was set on another computer or "
                    + "user account, for example when a data folder is copied or "
                    + "synced from one, or when the file is damaged. Reset the "
                    + "lock with the steps below. The lock only guards these "
                    + "screens; your financial data isn't affected.",
                _ => null,
            };
        }
    }

    public IActionResult OnGet()
    {
        // If no password is set, or the app is already unlocked, there is nothing to enter here,
        // so the request goes home.
        if (!_lockSvc.IsConfigured || !_lockSvc.IsLocked) return Redirect("/");
        return Page();
    }

    public IActionResult OnPostUnlock(string? password)
    {
        // Empty input is rejected before Unlock is called, so a blank submit never reaches the
        // lock service.
        if (string.IsNullOrEmpty(password))
        {
            ErrorMessage = "Enter your password.";
            return Page();
        }

        var result = _lockSvc.Unlock(password);
        switch (result.Outcome)
        {
            case LockService.UnlockOutcome.Throttled:
                var wait = result.RetryAfter;
                // Both values are rounded up, so a wait of 61 seconds reads as "2 minutes" and a
                // wait of 0.2 seconds reads as "1 second". The seconds form is only used for waits
                // under one minute.
                var mins = (int)Math.Ceiling(wait.TotalMinutes);
                var secs = (int)Math.Ceiling(wait.TotalSeconds);
                ErrorMessage = wait.TotalMinutes >= 1
                    ? $"Too many wrong attempts. Try again in {mins} {(mins == 1 ? "minute" : "minutes")}."
                    : $"Too many wrong attempts. Try again in {secs} {(secs == 1 ? "second" : "seconds")}.";
                return Page();

            case LockService.UnlockOutcome.WrongPassword:
                ErrorMessage = "Wrong password. Try again, or see below if you've forgotten it.";
                return Page();

            // ErrorMessage stays null here, so the page shows the file explanation instead of a
            // wrong-password message.
            case LockService.UnlockOutcome.PasswordFileUnreadable:
                // UnreadableExplanation carries the message for this case.
                return Page();

            // Any other outcome counts as a successful unlock and goes home.
            default:
                return Redirect("/");
        }
    }

    /// <summary>
    /// First-time setup: sets the app password when none is configured yet.
    /// Needs no existing password, since there is nothing to unlock.
    /// </summary>
    public IActionResult OnPostSetup(string? password, string? confirm)
    {
        // Already configured means there is nothing to set up, and letting this
        // through would silently reset the existing password.
        if (_lockSvc.IsConfigured)
        {
            ErrorMessage = "An app password is already set. Enter it to unlock, or see below if you've forgotten it.";
            return Page();
        }

        // The length check counts UTF-16 characters, so 8 is the minimum number of code units, not
        // of visible symbols.
        if (string.IsNullOrEmpty(password) || password.Length < 8)
        {
            ErrorMessage = "Pick a password of at least 8 characters.";
            return Page();
        }
        // An ordinal compare of the two fields. A null confirm never matches, because password is
        // already known to be non-empty.
        if (password != confirm)
        {
            ErrorMessage = "The two passwords don't match.";
            return Page();
        }

        try
        {
            _lockSvc.SetPassword(password);
        }
        catch (Exception ex)
        {
            // A first-time setup that fails leaves no password set at all, so the
            // app stays unlocked. Log it and say so plainly.
            _log.LogWarning(ex, "First-time app-lock setup failed");
            ErrorMessage = ErrorCopy.CouldntFinish(
                "Setting your password",
                "Your financial data wasn't touched, and the app isn't locked, so you won't be shut out.",
                "Try again, or restart BrimeMex and set it up then.");
            return Page();
        }

        // A successful setup goes straight home without an unlock step.
        return Redirect("/");
    }
}
