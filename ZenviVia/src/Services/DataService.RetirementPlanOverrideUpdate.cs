/*
 * Applies a saved retirement plan's field overrides in two passes. The first pass checks every
 * non-null value against the current retirement inputs and fails, before anything changes, if a
 * retirement or Social Security claim age would fall in the past. The second pass removes
 * overrides whose value is null and stores clamped values, noting each one clamping changed. It
 * then stamps the update time and writes every plan back.
 */
using ZenviVia.FinanceCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace ZenviVia.Services;

public partial class DataService
{
    private sealed class RetirementPlanOverrideUpdate
    {
        public DataService service;
        public string id;
        public IReadOnlyDictionary<string, decimal?> values;
        public DateTime? nowUtc;

        internal RetirementPlanSaveResult SaveOverrides()
        {
            var plans = service.LoadRetirementPlans().ToList();
            var plan = plans.FirstOrDefault(p => DataService.SamePlanId(p.Id, id));
            // A plan that is gone fails without writing anything.
            if (plan is null)
                return RetirementPlanSaveResult.Fail("That plan no longer exists.");

            var inputs = service.LoadRetirementInputs();
            foreach (var (key, value) in values)
            {
                // A null value clears its override, so it has nothing to check.
                if (!value.HasValue)
                    continue;
                var field = RetirementPlanFields.Find(key);
                // Keys RetirementPlanFields doesn't know are ignored in both passes.
                if (field is null)
                    continue;
                // The clamped value is what gets checked; the int cast drops any fraction, and
                // non-age fields get 0.
                int age = field.Unit == RetirementPlanFieldUnit.Age ? (int)field.Clamp(value.Value) : 0;
                // The spouse retirement check is skipped for a single household, while the spouse
                // claim check below has no such guard.
                if (field.Key == "PrimaryRetirementAge" && !RetirementClaimOptions.AllowsRetirement(inputs.PrimaryCurrentAge, inputs.PrimaryRetirementAge, age)
                    || field.Key == "SpouseRetirementAge" && !inputs.IsSingle && !RetirementClaimOptions.AllowsRetirement(inputs.SpouseCurrentAge, inputs.SpouseRetirementAge, age))
                    return RetirementPlanSaveResult.Fail("A saved plan cannot change retirement decisions in the past. Choose a remaining future retirement age, or clear the override to follow current inputs.");
                if (field.Key == "PrimarySsClaimAge" && !RetirementClaimOptions.AllowsPrimary(inputs, age)
                    || field.Key == "SpouseSsClaimAge" && !RetirementClaimOptions.AllowsSpouse(inputs, age))
                    return RetirementPlanSaveResult.Fail("A saved plan cannot change a recorded past Social Security claim. Choose a remaining future claim age, or clear the override to follow current inputs.");
            }

            var notes = new List<string>();
            // This pass runs only after every value has passed, so a failed save leaves the plan
            // untouched.
            foreach (var (key, value) in values)
            {
                var field = RetirementPlanFields.Find(key);
                if (field is null)
                    continue;
                if (!value.HasValue)
                {
                    plan.Overrides.Remove(field.Key);
                    continue;
                }
                decimal clamped = field.Clamp(value.Value);
                // The note shows both the stored and the entered value.
                if (clamped != value.Value)
                    notes.Add($"{field.Label} set to {field.Format(clamped)} (entered {value.Value.ToString("0.##", CultureInfo.InvariantCulture)})");
                plan.Overrides[field.Key] = clamped;
            }

            // A caller-supplied time makes the stamp fixed; a value whose Kind is Unspecified is
            // treated as local by ToUniversalTime.
            plan.UpdatedAtUtc = (nowUtc ?? DateTime.UtcNow).ToUniversalTime();
            // The whole list is written, including the plans that were not edited.
            service.WriteRetirementPlans(plans);
            return RetirementPlanSaveResult.Ok(plan, string.Concat("Updated “", plan.Name, "”."), notes);
        }
    }
}
