/*
 * Immutable record pairing a value with its display text, compared by value.
 */
namespace SabioAPI.Services;

public record SelectOption(string Value, string Text);
