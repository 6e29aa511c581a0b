namespace CSharpx
{
    /// <summary>
    /// Just means a value is present; Nothing means none.
    /// </summary>
    enum MaybeType { Just, Nothing }
    enum EitherType { Left, Right }
}
