/*
 * Pairs a parse status with the options collected up to that point.
 */
namespace XEX26.Cli;

using XEX26.Core;

public sealed record ParseResult(ParseStatus Status, FilterOptions Options);
