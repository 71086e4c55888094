/// <summary>
/// Declares stepping, reading and resetting members for a source of values.
/// </summary>
internal interface IValueSource
{
    bool Advance();
    object GetValue();
    void Reset();
}
