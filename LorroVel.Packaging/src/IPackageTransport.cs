/*
 * Contract for copying a package archive from a URI into a stream under a byte cap.
 */
namespace LorroVel.Packaging;

public interface IPackageTransport
{
    Task CopyAsync(Uri source, Stream destination, long maximumBytes,
        CancellationToken cancellationToken);
}
