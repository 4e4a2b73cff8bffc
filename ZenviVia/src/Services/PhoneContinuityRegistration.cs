/*
 * Registers the phone continuity key custodian and the Phone review inbox as singletons in the
 * dependency container.
 */
using ZenviVia.Core;
using Microsoft.Extensions.DependencyInjection;

namespace ZenviVia.Services;

/// <summary>Registration for the phone continuity user-file services.</summary>
public static class PhoneContinuityRegistration
{
    public static IServiceCollection AddPhoneContinuityUserFiles(this IServiceCollection services)
    {
        services.AddSingleton<ProtectedPhoneContinuityKeyCustodian>();
        // The interface resolves to the already registered concrete custodian, so both service
        // types share one instance instead of creating two.
        services.AddSingleton<IPhoneContinuityKeyCustodian>(provider =>
            provider.GetRequiredService<ProtectedPhoneContinuityKeyCustodian>());
        services.AddSingleton<PhoneReviewInboxService>();
        return services;
    }
}
