/*
 * Event kinds the report switches on: headers, data blocks, malformed input.
 */
namespace XEX26.Core;

public enum XexEventKind
{
    Header,
    Block,
    InvalidRange,
    IncompleteAddress,
    ExtraPointers
}
