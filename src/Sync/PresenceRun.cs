namespace DalraRo.Sync;

/// <summary>
/// A run of presence samples that all say the same thing: how
/// PresenceClient remembers the previous sample between timer ticks.
/// </summary>
/// <param name="State">What the samples in this run said, if anything.</param>
/// <param name="Since">When this run began.</param>
internal readonly record struct PresenceRun(PresenceState? State, DateTimeOffset Since);
