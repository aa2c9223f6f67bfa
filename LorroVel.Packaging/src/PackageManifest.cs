/*
 * Records for a package id-version reference and a file's path, size and hash.
 */
using System.Security.Cryptography;

namespace LorroVel.Packaging;

public sealed record PackageReference(string Id, string Version);
public sealed record PackageFile(string Path, long Bytes, string Sha256);
