/*
 * Holds one value that is set when constructed and can only be read afterward.
 */
namespace MutantEndermanV81
{
    internal sealed class FixedConfigValue<T>
    {
        internal T Value { get; }

        internal FixedConfigValue(T value)
        {
            Value = value;
        }
    }
}
