/*
 * Mutable record of one tracked draft: its card, optional waiting path, target path and count of
 * missed target polls.
 */
namespace DraftManager.Models;

public sealed class ActiveDraftState
{
    public required DraftCardVm Vm { get; set; }

    public string? WaitingPath { get; set; }

    public required string TargetPath { get; set; }

    public int MissingTargetPolls { get; set; }
}
