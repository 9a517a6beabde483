/*
 * Declares two public named constants: Boot is zero, Logon is one.
 */
namespace DorvaRo.Application.Cli;

public enum EngineTrigger
{
    Boot,
    Logon,
}
