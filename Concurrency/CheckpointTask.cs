namespace Concurrency;

/// <summary>A pause point that tests can hand to the code under test; by itself it never pauses.</summary>
public class CheckpointTask
{
    /// <summary>
    /// Completes at once, so awaiting it continues without pausing.
    /// </summary>
    public virtual Task CheckInAsync() => Task.CompletedTask;
}
