/*
 * Carries a net worth reconciliation, with its lines, asset and liability totals, a Total and a
 * Headline figure, and derives their difference.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZenviVia.Core;


//	NetWorthTieOut
public sealed record NetWorthTieOut
{
	public required IReadOnlyList<NetWorthTieOutLine> Lines { get; init; }
	public required decimal AssetsTotal            { get; init; }
	public required decimal LiabilitiesTotal       { get; init; }
	public required decimal Total                  { get; init; }
	public required decimal Headline               { get; init; }
	public          int     AssetCount             { get; init; }
	public          int     LiabilityCount         { get; init; }

	/// <summary>
	/// Total 1000.50 against Headline 1000.00 gives 0.50.
	/// </summary>
	public decimal  Residual    =>  Total - Headline;
	/// <summary>
	/// Exact decimal equality with no tolerance.
	/// </summary>
	public bool     Reconciles  =>  this.Residual == default;
	/// <summary>
	/// Each enumeration filters Lines again on IsLiability.
	/// </summary>
	public IEnumerable<NetWorthTieOutLine>  Assets       =>  this.Lines.Where( l => ! l.IsLiability );
	public IEnumerable<NetWorthTieOutLine>  Liabilities  =>  this.Lines.Where( l => l.IsLiability );
	public bool HasLines => this.Lines.Count > 0;
}	//	public record NetWorthTieOut
