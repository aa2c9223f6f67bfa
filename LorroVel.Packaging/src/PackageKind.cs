/*
 * Package categories; a missing ProtectedHelper package stops the store from installing anything.
 */
namespace LorroVel.Packaging;

public enum PackageKind
{
    Base = 0,
    Module = 1,
    Shared = 2,
    ProtectedHelper = 3,
}
