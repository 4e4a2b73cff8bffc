/*
 * Signals a stale recurring-plan save, with a fixed user-facing message.
 */
namespace ZenviVia.Services;

public sealed class PersonalRecurringConflictException()
    : InvalidOperationException("The recurring plan changed after you opened this page. Your changes have not been saved. Reload the plan and try again.");
