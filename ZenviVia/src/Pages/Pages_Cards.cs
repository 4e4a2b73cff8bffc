/*
 * Writes HTML form fields for card and perk actions by sending literal markup and attribute values
 * to the writer reached as vdl.vcj. Each write method works in a fixed order: a literal that ends
 * just before a value attribute, then BeginWriteAttribute, one WriteAttributeValue and
 * EndWriteAttribute, then a literal that closes that tag and opens the next. PerkFormScope pairs
 * one CardPerk with a ban instance and reaches the writer through that instance, so both of its
 * fields must be set before any of its methods runs. Every perk form carries perkId and a last4
 * value taken from vdl.vcz(c). The forms differ only in one extra visible input and in the button
 * text.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using ZenviVia.Services;

namespace ZenviVia.Pages;

internal sealed partial class Pages_Cards
{
    private sealed partial class ban
    {
        /// <summary>
        /// Writes three hidden inputs and a danger-styled submit button, but no form element, so
        /// the surrounding markup has to open and close the form. The cardName and cardLast4 inputs
        /// take the name and last4 values directly. The third input is named last4 but takes its
        /// value from vdl.vcz(c), not from last4.
        /// </summary>
        internal async Task WriteRemoveCardFieldsAsync()
        {
            vdl.vcj.WriteLiteral("\r\n                            <input type=\"hidden\" name=\"cardName\"");
            // Begin, value and End must stay together and in this order. Begin writes the opening
            // ` value="` text and End writes the closing quote, so any literal written between
            // them would end up inside the attribute value.
            vdl.vcj.BeginWriteAttribute("value", " value=\"", 41277, "\"", 41290, 1);
            vdl.vcj.WriteAttributeValue("", 41285, name, 41285, 5, false);
            vdl.vcj.EndWriteAttribute();
            vdl.vcj.WriteLiteral(" />\r\n                            <input type=\"hidden\" name=\"cardLast4\"");
            vdl.vcj.BeginWriteAttribute("value", " value=\"", 41361, "\"", 41375, 1);
            vdl.vcj.WriteAttributeValue("", 41369, last4, 41369, 6, false);
            vdl.vcj.EndWriteAttribute();
            vdl.vcj.WriteLiteral(" />\r\n                            <input type=\"hidden\" name=\"last4\"");
            vdl.vcj.BeginWriteAttribute("value", " value=\"", 41442, "\"", 41461, 1);
            vdl.vcj.WriteAttributeValue("", 41450, vdl.vcz(c), 41450, 11, false);
            vdl.vcj.EndWriteAttribute();
            vdl.vcj.WriteLiteral(" />\r\n                            <button type=\"submit\" class=\"btn btn--sm btn--danger\">Yes, remove this card</button>\r\n                        ");
        }
    }

    /// <summary>
    /// Holds the state that all the per-perk writers share: the perk whose PerkId and figures are
    /// written, and the ban instance that gives access to vdl and c. There is no constructor, so a
    /// caller must assign card before calling any Write method, or the first access to card.vdl
    /// throws NullReferenceException.
    /// </summary>
    private sealed class PerkFormScope
    {
        public CardPerk perk;
        public ban card;

        /// <summary>
        /// Spend form. Besides the perkId and last4 hidden fields, it writes a number input
        /// prefilled with the perk's current SpendSoFar, so the user edits the logged total rather
        /// than starting from an empty box.
        /// </summary>
        internal async Task WriteSpendFieldsAsync()
        {
            card.vdl.vcj.WriteLiteral("\r\n                                                        <input type=\"hidden\" name=\"perkId\"");
            card.vdl.vcj.BeginWriteAttribute("value", " value=\"", 31109, "\"", 31126, 1);
            card.vdl.vcj.WriteAttributeValue("", 31117, perk.PerkId, 31117, 9, false);
            card.vdl.vcj.EndWriteAttribute();
            card.vdl.vcj.WriteLiteral(" />\r\n                                                        <input type=\"hidden\" name=\"last4\"");
            card.vdl.vcj.BeginWriteAttribute("value", " value=\"", 31221, "\"", 31240, 1);
            // Uses the same vdl.vcz(c) expression as the remove-card fields, reached through card.
            // Each perk form for a card therefore builds its last4 field the same way.
            card.vdl.vcj.WriteAttributeValue("", 31229, card.vdl.vcz(card.c), 31229, 11, false);
            card.vdl.vcj.EndWriteAttribute();
            card.vdl.vcj.WriteLiteral(" />\r\n                                                        <label>\r\n                                                            Spend logged\r\n                                                            <input type=\"number\" min=\"0\" step=\"0.01\" name=\"spendSoFar\"");
            card.vdl.vcj.BeginWriteAttribute("value", " value=\"", 31503, "\"", 31571, 1);
            // "0.00" with the invariant culture always uses a dot and exactly two decimals. For
            // example, 12.5 becomes "12.50" and 3 becomes "3.00", which matches step="0.01". A
            // culture that writes "12,50" would produce a value the number input does not accept.
            card.vdl.vcj.WriteAttributeValue("", 31511, perk.SpendSoFar.ToString("0.00", CultureInfo.InvariantCulture), 31511, 60, false);
            card.vdl.vcj.EndWriteAttribute();
            card.vdl.vcj.WriteLiteral(" />\r\n                                                        </label>\r\n                                                        <button type=\"submit\" class=\"btn btn--sm\">Save spend</button>\r\n                                                    ");
        }

        /// <summary>
        /// Posted form. It writes the same two hidden fields plus a date input preset to today, so
        /// submitting without a change sends the current local date as postedDate.
        /// </summary>
        internal async Task WritePostedFieldsAsync()
        {
            card.vdl.vcj.WriteLiteral("\r\n                                                        <input type=\"hidden\" name=\"perkId\"");
            card.vdl.vcj.BeginWriteAttribute("value", " value=\"", 32223, "\"", 32240, 1);
            card.vdl.vcj.WriteAttributeValue("", 32231, perk.PerkId, 32231, 9, false);
            card.vdl.vcj.EndWriteAttribute();
            card.vdl.vcj.WriteLiteral(" />\r\n                                                        <input type=\"hidden\" name=\"last4\"");
            card.vdl.vcj.BeginWriteAttribute("value", " value=\"", 32335, "\"", 32354, 1);
            card.vdl.vcj.WriteAttributeValue("", 32343, card.vdl.vcz(card.c), 32343, 11, false);
            card.vdl.vcj.EndWriteAttribute();
            card.vdl.vcj.WriteLiteral(" />\r\n                                                        <label>\r\n                                                            Posted\r\n                                                            <input type=\"date\" name=\"postedDate\"");
            card.vdl.vcj.BeginWriteAttribute("value", " value=\"", 32589, "\"", 32635, 1);
            // "yyyy-MM-dd" (four-digit year, two-digit month, two-digit day, joined by hyphens) is
            // the value format an HTML date input reads. DateTime.Today has no time part, so
            // nothing beyond the day is written.
            card.vdl.vcj.WriteAttributeValue("", 32597, DateTime.Today.ToString("yyyy-MM-dd"), 32597, 38, false);
            card.vdl.vcj.EndWriteAttribute();
            card.vdl.vcj.WriteLiteral(" />\r\n                                                        </label>\r\n                                                        <button type=\"submit\" class=\"btn btn--sm\">Mark posted</button>\r\n                                                    ");
        }

        /// <summary>
        /// Used form. It has only the two hidden fields and the Mark used button, with no extra
        /// input, so a submit carries just the perk and card identifiers.
        /// </summary>
        internal async Task WriteUsedFieldsAsync()
        {
            card.vdl.vcj.WriteLiteral("\r\n                                                    <input type=\"hidden\" name=\"perkId\"");
            card.vdl.vcj.BeginWriteAttribute("value", " value=\"", 33127, "\"", 33144, 1);
            card.vdl.vcj.WriteAttributeValue("", 33135, perk.PerkId, 33135, 9, false);
            card.vdl.vcj.EndWriteAttribute();
            card.vdl.vcj.WriteLiteral(" />\r\n                                                    <input type=\"hidden\" name=\"last4\"");
            card.vdl.vcj.BeginWriteAttribute("value", " value=\"", 33235, "\"", 33254, 1);
            card.vdl.vcj.WriteAttributeValue("", 33243, card.vdl.vcz(card.c), 33243, 11, false);
            card.vdl.vcj.EndWriteAttribute();
            card.vdl.vcj.WriteLiteral(" />\r\n                                                    <button type=\"submit\" class=\"btn btn--sm\">Mark used</button>\r\n                                                ");
        }

        /// <summary>
        /// Renew form. The nextDeadline date input starts at the perk's suggested next deadline and
        /// can be edited before it is submitted.
        /// </summary>
        internal async Task WriteRenewFieldsAsync()
        {
            card.vdl.vcj.WriteLiteral("\r\n                                                        <input type=\"hidden\" name=\"perkId\"");
            card.vdl.vcj.BeginWriteAttribute("value", " value=\"", 33795, "\"", 33812, 1);
            card.vdl.vcj.WriteAttributeValue("", 33803, perk.PerkId, 33803, 9, false);
            card.vdl.vcj.EndWriteAttribute();
            card.vdl.vcj.WriteLiteral(" />\r\n                                                        <input type=\"hidden\" name=\"last4\"");
            card.vdl.vcj.BeginWriteAttribute("value", " value=\"", 33907, "\"", 33926, 1);
            card.vdl.vcj.WriteAttributeValue("", 33915, card.vdl.vcz(card.c), 33915, 11, false);
            card.vdl.vcj.EndWriteAttribute();
            card.vdl.vcj.WriteLiteral(" />\r\n                                                        <label>\r\n                                                            Next deadline\r\n                                                            <input type=\"date\" name=\"nextDeadline\"");
            card.vdl.vcj.BeginWriteAttribute("value", " value=\"", 34170, "\"", 34231, 1);
            // Reading Value requires SuggestedNextDeadline to be set, so callers must invoke this
            // method only for perks that have a suggestion. The date uses the same yyyy-MM-dd
            // pattern as the posted form, so the date input can read it.
            card.vdl.vcj.WriteAttributeValue("", 34178, perk.SuggestedNextDeadline.Value.ToString("yyyy-MM-dd"), 34178, 53, false);
            card.vdl.vcj.EndWriteAttribute();
            card.vdl.vcj.WriteLiteral(" />\r\n                                                        </label>\r\n                                                        <button type=\"submit\" class=\"btn btn--sm\">Renew</button>\r\n                                                    ");
        }

        /// <summary>
        /// Hide form. It writes the same two hidden fields as the used form with a Hide button, so
        /// the two forms differ only in their button text and in where they are submitted.
        /// </summary>
        internal async Task WriteHideFieldsAsync()
        {
            card.vdl.vcj.WriteLiteral("\r\n                                                    <input type=\"hidden\" name=\"perkId\"");
            card.vdl.vcj.BeginWriteAttribute("value", " value=\"", 34715, "\"", 34732, 1);
            card.vdl.vcj.WriteAttributeValue("", 34723, perk.PerkId, 34723, 9, false);
            card.vdl.vcj.EndWriteAttribute();
            card.vdl.vcj.WriteLiteral(" />\r\n                                                    <input type=\"hidden\" name=\"last4\"");
            card.vdl.vcj.BeginWriteAttribute("value", " value=\"", 34823, "\"", 34842, 1);
            card.vdl.vcj.WriteAttributeValue("", 34831, card.vdl.vcz(card.c), 34831, 11, false);
            card.vdl.vcj.EndWriteAttribute();
            card.vdl.vcj.WriteLiteral(" />\r\n                                                    <button type=\"submit\" class=\"btn btn--sm\">Hide</button>\r\n                                                ");
        }

        /// <summary>
        /// Remove-perk form. It writes the same hidden perkId and last4 pair with a danger-styled
        /// button, matching the style of the remove-card button.
        /// </summary>
        internal async Task WriteRemovePerkFieldsAsync()
        {
            card.vdl.vcj.WriteLiteral("\r\n                                                    <input type=\"hidden\" name=\"perkId\"");
            card.vdl.vcj.BeginWriteAttribute("value", " value=\"", 36135, "\"", 36152, 1);
            card.vdl.vcj.WriteAttributeValue("", 36143, perk.PerkId, 36143, 9, false);
            card.vdl.vcj.EndWriteAttribute();
            card.vdl.vcj.WriteLiteral(" />\r\n                                                    <input type=\"hidden\" name=\"last4\"");
            card.vdl.vcj.BeginWriteAttribute("value", " value=\"", 36243, "\"", 36262, 1);
            card.vdl.vcj.WriteAttributeValue("", 36251, card.vdl.vcz(card.c), 36251, 11, false);
            card.vdl.vcj.EndWriteAttribute();
            card.vdl.vcj.WriteLiteral(" />\r\n                                                    <button type=\"submit\" class=\"btn btn--sm btn--danger\">Remove perk row</button>\r\n                                                ");
        }
    }
}
