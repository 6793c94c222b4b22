/*
 * Parse outcomes; Program exits with 0 for Help and Version and with 255 for Error.
 */
namespace XEX26.Cli;

public enum ParseStatus
{
    Ok = 0,
    Help = 1,
    Version = 2,
    Error = 3,
}
