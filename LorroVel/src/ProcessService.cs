/*
 * Declares an async contract that runs an executable with arguments and returns its exit code and
 * output, plus a three-state presence enum.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LorroVel;
public interface ICommandRunner { Task<(int Code,string Output)> RunAsync(string executable, IReadOnlyList<string> args, CancellationToken cancellationToken); }

/// <summary>
/// Unknown is the first member, so it is the default value of an unassigned PackagePresence.
/// </summary>
public enum PackagePresence { Unknown, Present, Missing }
