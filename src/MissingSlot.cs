namespace JumpKeys;

/// <summary>One manual icon-row slot whose program now lives somewhere else on disk.</summary>
sealed record MissingSlot(string Section, string Key, string Where, SlotData Slot)
{
    /// <summary>
    /// Stays null until the program is located on disk again.
    /// </summary>
    public string? Found;   // where we found it now, or null
}
