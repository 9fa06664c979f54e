/*
 * Immutable record struct holding a line, a position and two doubles named Re and Im.
 */
namespace Pelrenia.Objects.Crystallography
{
    public readonly record struct PositionTerm(int Line, int Position, double Re, double Im);
}
