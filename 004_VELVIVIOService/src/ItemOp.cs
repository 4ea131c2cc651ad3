/// <summary>
/// What is to be done with a queued file. The values are kept as integers in TallyQueue.Operation,
/// so a value, once given, must not change.
/// </summary>
enum ItemOp
{
    delete
}
