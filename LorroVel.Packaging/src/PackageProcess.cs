/*
 * Names three process roles, each with a fixed numeric value.
 */
namespace LorroVel.Packaging;

public enum PackageProcess
{
    Host = 0,
    Shell = 1,
    Worker = 2,
}
