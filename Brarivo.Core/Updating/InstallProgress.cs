/*
 * Reports install progress: current stage, optional transfer snapshot, and done/total counts.
 */
using Brarivo.Core.Networking;
namespace Brarivo.Core.Updating;
public sealed record InstallProgress(InstallStage Stage, TransferSnapshot? Transfer = null, int Done = 0, int Total = 0);
public enum InstallStage { Preparing, Downloading, Installing, Verifying, Done }
