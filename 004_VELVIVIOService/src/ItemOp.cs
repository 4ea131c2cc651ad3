/// <summary>
/// What is to be done with a queued file. The values are kept as integers in TallyQueue.Operation,
/// so a value, once given, must not change.
/// </summary>
enum ItemOp
{
    delete,
    // The file is there: tally compares it with the manifest (new, changed or the same).
    update
}
