/*
 * Copies Social Security fields from a posted form onto a RetirementInputs or Partner model and
 * records each field's exact submitted text in model state, so a redisplayed form shows what was
 * typed. Amount and Receipt do the shared work for every field. Each skips an absent key, replaces
 * the model-state entry with the raw text, parses it, hands the value and any rejected text to a
 * per-field setter, and adds a model error when the text was rejected. DisplayValue reads that
 * recorded text back for rendering.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>
/// Binds Social Security form text into model state without silently treating a typo as a valid blank.
/// </summary>
public static class SocialSecurityFormInput
{
    /// <summary>
    /// Returns the recorded text for key, or fallback when the key has no entry or its attempted
    /// value is null. After Amount or Receipt has run, that text is the raw submission, even when
    /// it failed to parse.
    /// </summary>
    public static string DisplayValue(ModelStateDictionary state, string key, string fallback)
        => state.TryGetValue(key, out var entry) ? entry.AttemptedValue ?? fallback : fallback;

    public static void Bind(IFormCollection form, ModelStateDictionary state, RetirementInputs i)
    {
        // The full-retirement benefit fields store 0 when no amount parsed and set a separate
        // known flag, so a blank field is told apart from an entered 0. The current-benefit fields
        // below stay nullable instead.
        Amount(form, state, "Inputs.PrimarySsMonthly", (v, raw) =>
        {
            i.PrimarySsMonthly = v ?? 0m;
            i.PrimarySsPiaKnown = v.HasValue;
            i.PrimarySsMonthlyInvalidRaw = raw;
        });
        Amount(form, state, "Inputs.SpouseSsMonthly", (v, raw) =>
        {
            i.SpouseSsMonthly = v ?? 0m;
            i.SpouseSsPiaKnown = v.HasValue;
            i.SpouseSsMonthlyInvalidRaw = raw;
        });
        Amount(form, state, "Inputs.PrimaryCurrentSsMonthly", (v, raw) =>
        {
            i.PrimaryCurrentSsMonthly = v;
            i.PrimaryCurrentSsMonthlyInvalidRaw = raw;
        });
        Amount(form, state, "Inputs.SpouseCurrentSsMonthly", (v, raw) =>
        {
            i.SpouseCurrentSsMonthly = v;
            i.SpouseCurrentSsMonthlyInvalidRaw = raw;
        });
        Amount(form, state, "Inputs.PrimaryCurrentSsDelayedCreditsMonthly", (v, raw) =>
        {
            i.PrimaryCurrentSsDelayedCreditsMonthly = v;
            i.PrimaryCurrentSsDelayedCreditsMonthlyInvalidRaw = raw;
        });
        Amount(form, state, "Inputs.SpouseCurrentSsDelayedCreditsMonthly", (v, raw) =>
        {
            i.SpouseCurrentSsDelayedCreditsMonthly = v;
            i.SpouseCurrentSsDelayedCreditsMonthlyInvalidRaw = raw;
        });
        Receipt(form, state, "Inputs.PrimarySsAlreadyReceiving", (v, raw) =>
        {
            i.PrimarySsAlreadyReceiving = v;
            i.PrimarySsReceivingInvalidRaw = raw;
        });
        Receipt(form, state, "Inputs.SpouseSsAlreadyReceiving", (v, raw) =>
        {
            i.SpouseSsAlreadyReceiving = v;
            i.SpouseSsReceivingInvalidRaw = raw;
        });
    }

    public static void Bind(IFormCollection form, ModelStateDictionary state, Partner p)
    {
        Amount(form, state, "Edit.SsMonthlyAtFra", (v, raw) =>
        {
            p.SsMonthlyAtFra = v ?? 0m;
            p.SsPiaKnown = v.HasValue;
            p.SsMonthlyAtFraInvalidRaw = raw;
        });
        Amount(form, state, "Edit.CurrentSsMonthly", (v, raw) =>
        {
            p.CurrentSsMonthly = v;
            p.CurrentSsMonthlyInvalidRaw = raw;
        });
        Amount(form, state, "Edit.CurrentSsDelayedCreditsMonthly", (v, raw) =>
        {
            p.CurrentSsDelayedCreditsMonthly = v;
            p.CurrentSsDelayedCreditsMonthlyInvalidRaw = raw;
        });
        Receipt(form, state, "Edit.SsAlreadyReceiving", (v, raw) =>
        {
            p.SsAlreadyReceiving = v;
            p.SsReceivingInvalidRaw = raw;
        });
    }

    /// <summary>
    /// Binds the edit dialog's yearly retirement savings amount. A blank value stores $0 and marks the amount
    /// as not known; a negative amount is kept but reported as a model error so it cannot be saved unnoticed.
    /// </summary>
    public static void BindAnnualContribution(IFormCollection form, ModelStateDictionary state, Partner p)
        => Amount(form, state, "Edit.AnnualContribution",
            (v, raw) =>
            {
                // A parsed value is stored as entered, even when negative, so the form redisplays
                // it beside the error. When no value parsed, as with a blank field, $0 is stored
                // and the known flag is cleared.
                if (v.HasValue)
                {
                    var value = v.Value;
                    p.AnnualContribution = value;
                    if (value < 0)
                        state.AddModelError("Edit.AnnualContribution",
                            "Yearly retirement savings cannot be negative. Enter 0 or more, or leave it blank if not known.");
                }
                else
                {
                    p.AnnualContribution = 0m;
                    p.AnnualContributionKnown = false;
                }
            },
            "Enter a yearly dollar amount, or leave it blank if not known.");

    private static void Amount(IFormCollection form, ModelStateDictionary state, string key, Action<decimal?, string?> set,
        string invalidMessage = "Enter a monthly dollar amount, or leave it blank if unknown.")
    {
        if (!form.TryGetValue(key, out var raw)) return; // field not rendered at all — leave defaults untouched

        // StringValues joins repeated form values with commas, e.g. "1" and "2" become "1,2",
        // which then goes through the same parse.
        var rawText = raw.ToString();
        // Removing the entry first drops any value or errors left by earlier binding for this key,
        // so only the raw text and this method's own error remain.
        state.Remove(key);
        state.SetModelValue(key, rawText, rawText);

        var parsed = SocialSecurityInputValidation.ParseAmount(rawText);
        set(parsed.Value, parsed.InvalidRaw);
        // The setter runs before the error is added, so the model keeps the rejected text even
        // when the field is invalid.
        if (parsed.InvalidRaw is not null)
            state.AddModelError(key, invalidMessage);
    }

    private static void Receipt(IFormCollection form, ModelStateDictionary state, string key, Action<bool, string?> set)
    {
        if (!form.TryGetValue(key, out var raw)) return;

        var rawText = raw.ToString();
        state.Remove(key);
        state.SetModelValue(key, rawText, rawText);

        // The shared control always submits true/false. Unlike HTML checkbox submitted values, a present but
        // unexpected receipt value must not become false and silently discard an entered Social Security amount.
        if (bool.TryParse(rawText, out var receiving))
            set(receiving, null);
        else
        {
            set(false, rawText);
            // bool.TryParse ignores case and surrounding spaces, so " True " binds as true. Text
            // such as "on" or "yes" stores false and the raw text, and adds this error.
            state.AddModelError(key, "Choose whether this person is already receiving their own benefit.");
        }
    }
}
