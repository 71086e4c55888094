/// <summary>
/// Declares a factory whose only member returns an IValueSource.
/// </summary>
internal interface IValueFactory
{
    IValueSource CreateSource();
}
