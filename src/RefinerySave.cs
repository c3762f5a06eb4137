/*
 * Saved state of one refinery: beaker and spare beaker counts, an output flag, the target quality
 * and an optional batch. RefineryBatch records inputs, output, quality, quantity, fractions,
 * processing timers and released trash.
 */
namespace BrateVo;

public sealed class RefinerySave
{
	public bool Beaker { get; set; }
	public int SpareBeakers { get; set; }
	public bool HasOutput { get; set; }
	public int TargetQuality { get; set; } = 2;
	public RefineryBatch Batch { get; set; }
}

public sealed class RefineryBatch
{
	public string InputId { get; set; } = "";
	public string OutputId { get; set; } = "";
	public bool ReusedReceiver { get; set; }
	public int Quality { get; set; }
	public int Quantity { get; set; }
	public float MethFraction { get; set; }
	public float ReagentFraction { get; set; }
	public bool Processing { get; set; }
	/// <summary>
	/// Remaining and total seconds both start at RefineryRules.Duration, so a new batch begins with
	/// a full timer.
	/// </summary>
	public float RemainingSeconds { get; set; } = RefineryRules.Duration;
	public float DurationSeconds { get; set; } = RefineryRules.Duration;
	public StationInputReceipt Inputs { get; set; }
	public int TrashBottlesReleased { get; set; }
	public int TrashBeakersReleased { get; set; }
	public string TrashToken { get; set; } = "";
}
