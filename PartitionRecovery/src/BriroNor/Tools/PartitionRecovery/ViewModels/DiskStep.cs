namespace BriroNor.Tools.PartitionRecovery.ViewModels;

/// <summary>The screens of the tool in order; Scanning, Loading and Saving are the waits between them.</summary>
public enum DiskStep
{
    Source,
    Scanning,
    Partitions,
    Loading,
    Files,
    Save,
    Saving,
    Done,
}
