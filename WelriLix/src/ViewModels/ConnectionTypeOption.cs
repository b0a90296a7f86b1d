/*
 * Holds one choice as display text paired with its string value.
 */
namespace WelriLix.ViewModels;

public record ConnectionTypeOption(string Display, string Value);
