namespace ZenviVia.Services;

public partial class DataService
{
    // The stored values behind ConnectedDisposition's explicit properties (DataService.EncMarkerModel),
    // taken from its positional parameters (DataService.Connections).
    private sealed partial record ConnectedDisposition
    {
        private readonly string ent = Kind;
        private readonly AccountSourceBindingRecord? enu = Planned;
        private readonly AccountSourceBindingRecord? enw = Current;
        private readonly AccountSourceBindingRecord? enx = Replaced;
    }

    // The one value DatedLotRefresh carries (equality and Deconstruct in DataService.ImportReviewEvidence):
    // whether a statement refresh replaced a positive cost basis.
    private readonly partial struct DatedLotRefresh
    {
        private readonly bool eqa;

        public DatedLotRefresh(bool basisReplaced) => eqa = basisReplaced;

        public bool BasisReplaced => eqa;

        public override bool Equals(object? obj) => obj is DatedLotRefresh other && Equals(other);

        public override int GetHashCode() => eqa.GetHashCode();
    }
}
