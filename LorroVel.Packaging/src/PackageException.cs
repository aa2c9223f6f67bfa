/*
 * Package failure carrying a short code string as its IOException message.
 */
namespace LorroVel.Packaging;

public sealed class PackageException(string code) : IOException(code);
