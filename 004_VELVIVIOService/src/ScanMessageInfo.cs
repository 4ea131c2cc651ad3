/// <summary>
/// Bundles a ScanInfo with an ItemOp and an initial-scan flag. The two shorter constructors set the
/// flag to false. The one-argument constructor also sets the operation to ItemOp.delete.
/// </summary>
internal class ScanMessageInfo
    {
        public ScanInfo scanInfo;
        public ItemOp op;
        public bool initialScan;

        public ScanMessageInfo(ScanInfo sInfo, ItemOp itemOp, bool initial)
        {
            scanInfo = sInfo;
            op = itemOp;
            initialScan = initial;
        }

        public ScanMessageInfo(ScanInfo sInfo, ItemOp itemOp)
        {
            scanInfo = sInfo;
            op = itemOp;
            initialScan = false;
        }
        
        public ScanMessageInfo(ScanInfo sInfo)
        {
            scanInfo = sInfo;
            op = ItemOp.delete;
            initialScan = false;
        }
    }
