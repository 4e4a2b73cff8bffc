/*
 * Plain data records for page view models: a card's name and last four digits, plus display and
 * action text for two kinds of cards.
 */
namespace ZenviVia.Pages;

public record CardOption(string Name, string Last4);
public record BtNextCheck(string Tone, string Kicker, string Title, string Body, string Href, string ActionLabel, decimal Amount, string AmountCaption);
public record BtPayoffMove(string Tone, string Title, string Body, decimal Amount, string AmountCaption, string Href, string ActionLabel);
