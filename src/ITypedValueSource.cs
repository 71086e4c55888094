/// <summary>
/// Declares a value source that can also be disposed and that adds a typed value getter.
/// </summary>
internal interface ITypedValueSource<T> : IValueSource, System.IDisposable
{
    [System.Runtime.CompilerServices.SpecialName]
    T GetValue();
}
