namespace JumpKeys;

/// <summary>Usage counters: number of starts, total seconds and the last
/// time of use.</summary>
internal sealed class Usage
{
  public int Starts = 0;
  public long Seconds = 0;
  /// <summary>
  /// Stays default(DateTime) until a use is recorded.
  /// </summary>
  public DateTime Last;
}
